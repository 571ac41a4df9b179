/*
 * Fades a full-screen image to black or back to clear over unscaled time, blocking clicks during
 * the fade and while any darkness remains.
 */
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class UIFade : Singleton<UIFade>
{
    [SerializeField] private Image image;

    public UniTask FadeToBlack(float seconds) => Fade(1f, seconds);

    public UniTask FadeFromBlack(float seconds) => Fade(0f, seconds);

    private async UniTask Fade(float alpha, float seconds)
    {
        // Starting from the current alpha lets a new fade continue from wherever an earlier one
        // stopped.
        float from = image.color.a;
        image.raycastTarget = true;
        for (float elapsed = 0f; elapsed < seconds; elapsed += Time.unscaledDeltaTime)
        {
            SetAlpha(Mathf.Lerp(from, alpha, elapsed / seconds));
            await UniTask.Yield();
        }

        // With zero seconds the loop does not run and the target alpha is set at once.
        SetAlpha(alpha);
        image.raycastTarget = alpha > 0f;
    }

    private void SetAlpha(float alpha)
    {
        Color color = image.color;
        color.a = alpha;
        image.color = color;
    }
}
