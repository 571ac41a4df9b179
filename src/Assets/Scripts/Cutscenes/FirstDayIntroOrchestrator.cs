/*
 * Runs the first-day intro as the PlayCutscene step of AbstractCutscene, so it plays at most once
 * and concurrent PlayWait callers share the same run. It first locks the scene: the order counter
 * is closed, input is blocked, and the door and counter colliders are disabled. It then fades in,
 * fast-forwards the day-night clock and walks the character between scene points, awaiting each
 * dialogue line in turn. Lamps and ladders are granted partway through. Only after the final jump
 * does it open the counter for the tutorial and release the colliders and input.
 */
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using GamePlay;
using UnityEngine;

public class FirstDayIntroOrchestrator : AbstractCutscene
{
    [Header("Morning Intro")]
    [SerializeField] private DayNightController dayNightController;
    /// <summary>
    /// The clock is set to nightStartHour and then lerped to workdayStartHour. With the defaults (3
    /// to 7 over 3 seconds), it advances about 1.33 hours per second.
    /// </summary>
    [SerializeField, Range(0f, 24f)] private float nightStartHour = 3f;
    [SerializeField, Range(0f, 24f)] private float workdayStartHour = 7f;
    [SerializeField, Min(0.1f)] private float morningFastForwardDuration = 3f;

    [Header("Initial Fade")]
    [SerializeField, Min(0f)] private float initialFadeDuration = 1f;

    /// <summary>
    /// Waypoints consumed in order by PlayCutscene. pointStart is read for its position
    /// immediately, so it must be assigned before the cutscene plays.
    /// </summary>
    public Transform pointStart; 
    public Transform pointFirstInForge;
    
    public Transform pointLadderBottom;
    public Transform pointLadderUp;
    
    public Transform pintNearLongbeard;
    
    public Transform pointOrderCounter;
    
    /// <summary>
    /// Both colliders stay disabled for the whole cutscene and are re-enabled only in its last
    /// steps.
    /// </summary>
    public BoxCollider2D doorBoxCollider;
    public BoxCollider2D counterBoxCollider;
    /// <summary>
    /// Building assets handed to BuildingPlayer with counts 5 (Lamp) and 10 (Ladder).
    /// </summary>
    public Building Lamp;

    public Building Ladder;
    
    protected override async UniTask PlayCutscene()
    {
        // Lock everything before the fade, so the first visible frame already shows the character
        // at pointStart with input blocked.
        OrderCounter.I.IsOpen = false;
        Singleton<CharacterActions>.I.transform.position = pointStart.position;
        Singleton<PlayerInputController>.I.SetBlockInput(true);
        Singleton<CharacterActions>.I.Stop();
        doorBoxCollider.enabled = false;
        counterBoxCollider.enabled = false;

        // The fade is optional; without a UIFade instance the scene appears at once.
        if (UIFade.I != null)
            await UIFade.I.FadeFromBlack(initialFadeDuration);

        // The clock finishes its fast-forward before the character starts walking.
        await FastForwardToMorning();
        await Singleton<CharacterActions>.I.MoveTo(pointFirstInForge);
        
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Тут кто-нибудь есть?.. <shake>Бродач!</shake> Я на работу пришёл!");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Никогда не думал, что придётся кричать эту фразу.");
        
        // Going up to Longbeard uses MoveTo to reach the ladder base, then ClimbTo for the climb
        // itself.
        await Singleton<CharacterActions>.I.MoveTo(pointLadderBottom);
        
        await Singleton<CharacterActions>.I.ClimbTo(pointLadderUp);
        
        await Singleton<CharacterActions>.I.MoveTo(pintNearLongbeard);
        
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Бродач?.. Просыпайся.");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "<wave>М-м?.. Уже утро?</wave>");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Вообще-то я пришёл. Ты вчера сказал выходить на работу.");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "А... Значит, я тебя всё-таки нанял.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Ты не помнишь?");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "Я помню главное. Кузня моя. Ты работаешь.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Удобно.");
        
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "Слушай внимательно. В шахту без <color=#F2C94C>лестниц</color> и <color=#F2C94C>фонарей</color> не лезь.");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "Без <color=#F2C94C>лестницы</color> <color=#EB5757>не выберешься</color>.");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "А без <color=#F2C94C>фонаря</color> хотя бы не увидишь, что не выберешься.");
        
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "...Успокоил.");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "Для начала возьми мои остатки. Потом <color=#6FCF97>пополняй сам</color>.");
        
        // Granted right after Longbeard's line offering his leftovers, before the dialogue
        // continues.
        Singleton<BuildingPlayer>.I.AddBuilding(Lamp, 5);
        Singleton<BuildingPlayer>.I.AddBuilding(Ladder, 10);
        
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "А ты чем займёшься?");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "Руководством.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Лёжа?");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "У хорошего руководителя работа поставлена так, чтобы он мог лежать.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "<wiggle>Впечатляет.</wiggle>");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "Давай, <color=#6FCF97>открывай кузню</color> — если до вывески дотянешься. Кто придёт — <color=#6FCF97>принимай заказ</color>.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "А если спросят хозяина?");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "Скажи, что он занят.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Чем?");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "<wave>Восстановлением производства...</wave>");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Ты сейчас про себя?");
        await Singleton<DialogueService>.I.Say(Actor.Longbeard, "...Закрой дверь с той стороны.");

        // The return trip uses the same ladder points in reverse order.
        await Singleton<CharacterActions>.I.MoveTo(pointLadderUp);
        await Singleton<CharacterActions>.I.ClimbTo(pointLadderBottom);
        
        await Singleton<CharacterActions>.I.MoveTo(pointOrderCounter);
        await Singleton<CharacterActions>.I.Jump(0,3f);

        // These steps undo the locks from the start of the cutscene, and they run only after the
        // final jump has completed.
        OrderCounter.I.OpenForTutorial();
        doorBoxCollider.enabled = true;
        counterBoxCollider.enabled = true;
        Singleton<PlayerInputController>.I.SetBlockInput(false);
    }

    /// <summary>
    /// Drives the clock by hand, one frame at a time, and restores its previous running state
    /// afterwards.
    /// </summary>
    private async UniTask FastForwardToMorning()
    {
        // The scene lookup happens only while the field is empty, and the result is cached. If no
        // controller exists, the fast-forward is skipped silently.
        if (dayNightController == null)
            dayNightController = FindFirstObjectByType<DayNightController>();

        if (dayNightController == null)
            return;

        // Remembered so the finally block can restore it even if an await throws.
        var wasTimeRunning = dayNightController.IsTimeRunning;
        // The Min attribute only constrains the inspector, so Mathf.Max enforces the minimum at
        // runtime. This keeps the division below from hitting zero.
        var duration = Mathf.Max(0.1f, morningFastForwardDuration);
        var elapsed = 0f;

        dayNightController.SetTimeRunning(false);
        dayNightController.SetHour(nightStartHour);

        try
        {
            // Example: at 60 fps with duration 3, elapsed grows by about 0.0167 per frame, and t
            // reaches 1 after about 180 frames. Clamp01 absorbs any overshoot on the last frame.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                var t = Mathf.Clamp01(elapsed / duration);
                dayNightController.SetHour(Mathf.Lerp(nightStartHour, workdayStartHour, t));
                await UniTask.Yield(PlayerLoopTiming.Update);
            }

            dayNightController.SetHour(workdayStartHour);
        }
        finally
        {
            // Hands control back to the controller in whatever running state it had before.
            dayNightController.SetTimeRunning(wasTimeRunning);
        }
    }
}
