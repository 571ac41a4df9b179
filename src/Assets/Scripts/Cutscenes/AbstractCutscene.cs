using Cysharp.Threading.Tasks;
using UnityEngine;

public abstract class AbstractCutscene : MonoBehaviour
{
    // Храним только Task для возврата через PlayWait; вызывающая сторона сама решает, нужен ли AttachExternalCancellation/Forget.
    private UniTask _playTask;

    public bool IsPlaying { get; private set; }
    public bool IsFinished { get; private set; }

    public void Play()
    {
        if (IsPlaying || IsFinished)
            return;

        // Никакое внешнее отменение не прикрепляется
        PlayWait().Forget();
    }

    // Если уже идёт — возвращаем текущий Task (вызовы в любом месте синхронизируются)
    public UniTask PlayWait()
    {
        if (IsFinished) return UniTask.CompletedTask;
        if (IsPlaying) return _playTask;

        _playTask = PlayInternal().Preserve();
        return _playTask;
    }

    private async UniTask PlayInternal()
    {
        IsPlaying = true;
        IsFinished = false;

        try
        {
            await PlayCutscene();
            IsFinished = true;
        }
        finally
        {
            IsPlaying = false;
        }
    }

    protected abstract UniTask PlayCutscene();
}
