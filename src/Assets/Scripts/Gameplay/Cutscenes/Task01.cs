/*
 * Runs the first tutorial cutscene in three phases: a scripted morning intro, a customer order at
 * the counter, and a reward that raises the player's jump height. PlayCutscene plays them in that
 * order, and the reward plays only when the order phase returns true. Player input is blocked
 * while the character is moved by script and unblocked before the player has to act. The door and
 * counter colliders stay disabled until the intro is over. FastForwardToMorning drives the
 * DayNightController hour by hand each frame and then restores whether its time was running.
 */
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using GamePlay;
using UnityEngine;

public class Task01 : AbstractCutscene
{
    [Header("Morning Intro")]
    [SerializeField] private DayNightController dayNightController;
    /// <summary>
    /// Hours in the 0–24 range used as the start and end of the lerp in FastForwardToMorning; the
    /// duration is clamped again at runtime so the division there is never by zero.
    /// </summary>
    [SerializeField, Range(0f, 24f)] private float nightStartHour = 3f;
    [SerializeField, Range(0f, 24f)] private float workdayStartHour = 7f;
    [SerializeField, Min(0.1f)] private float morningFastForwardDuration = 3f;
    [Header("Initial Fade")]
    [SerializeField, Min(0f)] private float initialFadeDuration = 1f;

    [Header("Customer")]
    [SerializeField] private AbstractCharacter customerHorse;

    [Header("Points")]
    public Transform pointStart;
    public Transform pointFirstInForge;
    public Transform pointLadderBottom;
    public Transform pointLadderUp;
    public Transform pointNearLongbeard;
    public Transform pointOrderCounter;

    [Header("Colliders")]
    public BoxCollider2D doorBoxCollider;
    public BoxCollider2D counterBoxCollider;

    [Header("Buildings")]
    public Building Lamp;
    public Building Ladder;

    /// <summary>
    /// Hex colours placed into rich-text &lt;color&gt; tags in the dialogue: HighlightColor marks
    /// key items and ActionColor marks what the player must do.
    /// </summary>
    private const string HighlightColor = "#F2C94C";
    private const string ActionColor = "#6FCF97";

    protected override async UniTask PlayCutscene()
    {
        await PlayIntro();

        // If no customer is assigned or the counter refuses the customer, the cutscene ends here
        // and no reward is given.
        if (!await PlayHorseOrder())
        {
            return;
        }

        await GiveBootsReward();
    }

    private async UniTask PlayIntro()
    {
        // The counter is closed and both colliders are disabled for the whole intro, so the player
        // cannot use them before the intro reopens them at its end.
        OrderCounter.I.IsOpen = false;
        CharacterActions.I.transform.position = pointStart.position;
        PlayerInputController.I.SetBlockInput(true,true);
        CharacterActions.I.Stop();

        doorBoxCollider.enabled = false;
        counterBoxCollider.enabled = false;

        await Cutscene.Wait(2f);

        // When no UIFade instance exists, the fade is skipped and the intro goes on.
        if (UIFade.I != null)
        {
            await UIFade.I.FadeFromBlack(initialFadeDuration);
        }

        await FastForwardToMorning();
        await CharacterActions.I.MoveTo(pointFirstInForge);
        await DialogueService.I.Say(Actor.Oakling, "Бродач! Твой ученик готов к работе!");
        await CharacterActions.I.MoveTo(pointLadderBottom);
        await CharacterActions.I.ClimbTo(pointLadderUp);
        await CharacterActions.I.MoveTo(pointNearLongbeard);

        await DialogueService.I.Say(Actor.Oakling, "Бродач?.. Просыпайся.");
        await DialogueService.I.Say(Actor.Longbeard, "А-а!?.. Уже утро?");
        await DialogueService.I.Say(Actor.Longbeard, "К работе? Получается... я тебя всё-таки нанял?");
        await DialogueService.I.Say(Actor.Oakling, "Я тоже рад тебя видеть.");

        await DialogueService.I.Say(Actor.Longbeard,
            $"Слушай внимательно. В шахту без <color={HighlightColor}>лестниц</color> и <color={HighlightColor}>фонарей</color> не лезь.");
        await DialogueService.I.Say(Actor.Longbeard,
            $"<color={HighlightColor}>Лестница</color> вернёт тебя наверх, а без света копать не получится.");
        await DialogueService.I.Say(Actor.Oakling, "Глубокая мысль.");

        HUD.I.ExpandStocks();

        await DialogueService.I.Say(Actor.Longbeard,
            $"На первый раз возьмешь мои, но потом <color={ActionColor}>пополняй сам</color>.");
        // Grants 10 ladders and 5 lamps.
        BuildingPlayer.I.AddBuilding(Ladder, 10);
        BuildingPlayer.I.AddBuilding(Lamp, 5);
        SoundManager.I.PlaySound(SoundID.Quest);

        await DialogueService.I.Say(Actor.Oakling, "А ты что будешь делать?");
        await DialogueService.I.Say(Actor.Longbeard,
            $"Руководить. А ты <color={ActionColor}>открой кузню</color> и <color={ActionColor}>прими заказ</color> у первого клиента.");
        await DialogueService.I.Say(Actor.Oakling, "Руководить лёжа?");
        await DialogueService.I.Say(Actor.Longbeard, "Не отвлекай начальство.");

        // Reverses the earlier route: walk to the top of the ladder, climb down, then go to the
        // order counter.
        await CharacterActions.I.MoveTo(pointLadderUp);
        await CharacterActions.I.ClimbTo(pointLadderBottom);
        await CharacterActions.I.MoveTo(pointOrderCounter);
        await CharacterActions.I.Jump(0,3f);
        // The counter and colliders are enabled only after the character reaches the counter, and
        // input is unblocked last, so the player gets control with everything already usable.
        OrderCounter.I.OpenForTutorial();
        doorBoxCollider.enabled = true;
        counterBoxCollider.enabled = true;
        PlayerInputController.I.SetBlockInput(false,true);
    }

    /// <summary>
    /// Returns false when the customer is unassigned or ReceiveCustomer fails. Otherwise it
    /// highlights the counter until the customer's cutscene is playing or finished, waits for it to
    /// finish, and returns true. Both waits poll each frame and throw OperationCanceledException if
    /// this component is destroyed.
    /// </summary>
    private async UniTask<bool> PlayHorseOrder()
    {
        if (customerHorse == null)
        {
            return false;
        }

        if (!await OrderCounter.I.ReceiveCustomer(customerHorse))
        {
            return false;
        }

        using (TutorialObjectHighlight.Show(OrderCounter.I))
        {
            await UniTask.WaitUntil(
                () => customerHorse.CurrentCutscene != null &&
                      (customerHorse.CurrentCutscene.IsPlaying || customerHorse.CurrentCutscene.IsFinished),
                cancellationToken: destroyCancellationToken);
        }

        await UniTask.WaitUntil(
            () => customerHorse.CurrentCutscene != null &&
                  customerHorse.CurrentCutscene.IsFinished,
            cancellationToken: destroyCancellationToken);
        // The release is fire-and-forget, so the reward starts without waiting for the customer to
        // leave.
        OrderCounter.I.ReleaseCustomer(customerHorse).Forget();
        return true;
    }

    private async UniTask GiveBootsReward()
    {
        PlayerInputController.I.SetBlockInput(true,true);
        CharacterActions.I.Stop();

        await CharacterActions.I.MoveTo(pointLadderBottom);
        await CharacterActions.I.ClimbTo(pointLadderUp);
        await CharacterActions.I.MoveTo(pointNearLongbeard);

        await DialogueService.I.Say(Actor.Longbeard,
            "Первый заказ готов, клиент заплатил, а кузня всё ещё стоит. Неплохо.");
        await DialogueService.I.Say(Actor.Longbeard,
            "Держи награду: мои старые сапоги-высокопрыги.");
        await DialogueService.I.Say(Actor.Oakling, "Зачем мне твои сапоги? Они на тридцать семь размеров больше!");
        await DialogueService.I.Say(Actor.Longbeard,
            "Зато прыгать будешь выше. В шахте пригодятся.");

        // Called twice, so the jump height gets two upgrade steps.
        CharacterMain.I.UpgradeJumpHeight();
        CharacterMain.I.UpgradeJumpHeight();
        SoundManager.I.PlaySound(SoundID.Quest);

        await DialogueService.I.Say(Actor.Longbeard,
            "А рудничный фонарь я, кажется, потерял. Его завалило справа от лестницы в шахте.");
        await DialogueService.I.Say(Actor.Oakling, "То есть мне ещё и фонарь твой откапывать?");
        await DialogueService.I.Say(Actor.Longbeard, "Если хочешь ходить глубже — придётся.");
        PlayerInputController.I.SetBlockInput(false,true);
    }

    /// <summary>
    /// When the field is unset, falls back to the first DayNightController in the scene and caches
    /// it. If there is none, it returns without changing the time.
    /// </summary>
    private async UniTask FastForwardToMorning()
    {
        if (dayNightController == null)
        {
            dayNightController = FindFirstObjectByType<DayNightController>();
        }

        if (dayNightController == null)
        {
            return;
        }

        // The clock's running state is saved and time is stopped while hours are set by hand; the
        // finally block restores that state even when the loop is interrupted.
        bool wasTimeRunning = dayNightController.IsTimeRunning;
        float duration = Mathf.Max(0.1f, morningFastForwardDuration);
        float elapsed = 0f;
        dayNightController.SetTimeRunning(false);
        dayNightController.SetHour(nightStartHour);
        try
        {
            // Example: with night 3, workday 7 and duration 3 s, after 1.5 s alpha is 0.5 and the
            // hour is 5. Clamp01 stops the last frame from going past 1. With night greater than
            // workday, Lerp moves the hour downward instead of across midnight.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float alpha = Mathf.Clamp01(elapsed / duration);
                dayNightController.SetHour(Mathf.Lerp(nightStartHour, workdayStartHour, alpha));
                await UniTask.Yield();
            }

            // Sets the exact end hour, because the last frame's interpolated value comes from
            // accumulated deltaTime.
            dayNightController.SetHour(workdayStartHour);
        }
        finally
        {
            dayNightController.SetTimeRunning(wasTimeRunning);
        }
    }
}
