/*
 * Runs the bellows smelting minigame for one busy Oven at a time, driving a BellowsMinigameState
 * from held input and mirroring its values onto bars and texts. Open binds an oven, creates fresh
 * state, shows the window with a start overlay and blocks player input. Update then waits for a
 * fresh primary press; after that, each frame it feeds the pump flag and unscaled delta time into
 * the state, pushes progress to the oven and refreshes the view. On completion, it either reports
 * that storage is full or builds result stats, then waits completionDelay and finally calls
 * oven.CompleteSmelting with the quality score. ResetSession is the shared teardown that clears
 * every session field and unblocks input.
 */
using Core.Foundation;
using Core.Infrastructure.Foundation;
using GamePlay;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

public sealed class BellowsUI : Singleton<BellowsUI>
{
    /// <summary>
    /// Extra factor on the shake offset in ShakePanel. With mistakeShakeStrength 12, the first
    /// frame offsets the panel by up to 24 units.
    /// </summary>
    private const float ScreenShakeStrengthMultiplier = 2f;

    private static readonly Color TextColor = Color.white;
    private static readonly Color ReadyColor = new Color(0.35f, 0.85f, 0.35f, 1f);
    private static readonly Color ColdColor = new Color(0.35f, 0.65f, 1f, 1f);
    private static readonly Color HotColor = new Color(1f, 0.25f, 0.12f, 1f);

    [Header("Bellows Minigame")]
    [SerializeField] private GameObject smeltingWindow = null;
    [SerializeField] private RectTransform smeltingPanel = null;
    [SerializeField] private TMP_Text titleText = null;
    [SerializeField] private TMP_Text statusText = null;
    [SerializeField] private TMP_Text progressText = null;
    /// <summary>
    /// Keeps references that were serialized under the old field name, so renaming the field does
    /// not drop them.
    /// </summary>
    [FormerlySerializedAs("qualityText")]
    [SerializeField] private TMP_Text airText = null;
    [SerializeField] private TMP_Text mistakeText = null;
    [SerializeField] private Image heatFill = null;
    [SerializeField] private RectTransform safeZone = null;
    [SerializeField] private RectTransform leftBoundary = null;
    [SerializeField] private RectTransform rightBoundary = null;
    [SerializeField] private Image progressFill = null;
    [FormerlySerializedAs("qualityFill")]
    [SerializeField] private Image airFill = null;
    [SerializeField] private Button pumpButton = null;

    [Header("Feedback")]
    [SerializeField, Min(0f)] private float mistakeShakeStrength = 12f;
    [SerializeField, Min(0.01f)] private float mistakeShakeDuration = 0.2f;
    [SerializeField, Min(1f)] private float pumpPulseScale = 1.08f;
    [SerializeField, Min(0.01f)] private float pumpPulseDuration = 0.14f;
    /// <summary>
    /// Realtime seconds to wait after completion before closing or showing results.
    /// </summary>
    [SerializeField, Min(0f)] private float completionDelay = 0.65f;

    private Oven oven = null;
    private Item resultItem = null;
    private BellowsMinigameState state = null;
    /// <summary>
    /// True from Open until the first fresh primary press. Pumping is ignored during this time.
    /// </summary>
    private bool isWaitingForStart = false;
    private bool isCompleting = false;
    /// <summary>
    /// Set on Open so that the press which opened the oven, if still held, neither starts the
    /// session nor pumps. It clears once the primary action is released.
    /// </summary>
    private bool waitForInteractionKeyRelease = false;
    /// <summary>
    /// Tracks a pointer hold on pumpButton. It is set on PointerDown and cleared on PointerUp,
    /// PointerExit and OnDisable.
    /// </summary>
    private bool screenPumpHeld = false;
    /// <summary>
    /// Baseline panel transform that pulse and shake animate around and restore to.
    /// </summary>
    private Vector2 panelStartPosition;
    private Vector3 panelStartScale;
    private Coroutine feedbackCoroutine = null;
    private GameObject startOverlay = null;

    /// <summary>
    /// Also requires oven.IsBusy. If the oven stops being busy elsewhere, Update stops advancing,
    /// but the session fields stay until Close or ResetSession.
    /// </summary>
    public bool IsSmelting => state != null && oven != null && oven.IsBusy;
    public BellowsMinigameState State => state;

    private void Start()
    {
        CacheFeedbackDefaults();
        startOverlay = MinigameStartOverlay.Create(smeltingPanel, titleText);
        if (smeltingWindow != null) smeltingWindow.SetActive(false);
        ConfigureHoldButton();
    }

    private void Update()
    {
        // While isCompleting is set, input is frozen so the state stops changing during the
        // completion delay.
        if (!IsSmelting || isCompleting) return;

        bool isPrimaryActionHeld = InputS.IsPrimaryActionHeld();

        if (isWaitingForStart)
        {
            // In the start phase, a held key must first be released. Only a later press counts as
            // the start.
            if (waitForInteractionKeyRelease)
            {
                if (!isPrimaryActionHeld) waitForInteractionKeyRelease = false;
                return;
            }

            if (InputS.WasPrimaryActionPressed())
            {
                BeginSmelting();
            }
            return;
        }

        if (waitForInteractionKeyRelease && !isPrimaryActionHeld)
        {
            waitForInteractionKeyRelease = false;
        }

        // Keyboard or gamepad pumping only counts after the release wait has cleared. The
        // on-screen button hold is ORed in below.
        bool isPumping = !waitForInteractionKeyRelease && isPrimaryActionHeld;

        // Snapshots are taken before Advance so that edges can be detected. For example, a
        // MistakeCount of 2 before and 3 after triggers one shake.
        int mistakeCount = state.MistakeCount;
        bool wasPumping = state.IsPumping;
        state.SetPumping(isPumping || screenPumpHeld);
        // Unscaled time keeps the minigame running even when Time.timeScale is 0.
        state.Advance(Time.unscaledDeltaTime);

        oven.SetSmeltingProgress(state.ProgressNormalized);

        // The sound and pulse fire only on the frame pumping starts, not on every held frame.
        if (!wasPumping && state.IsPumping)
        {
            PlaySound(SoundID.Bellows);
            PlayPumpFeedback();
        }
        if (state.MistakeCount > mistakeCount) PlayMistakeFeedback();

        RefreshView();

        // Checked after RefreshView, so the final bar values are drawn before completion freezes
        // the view.
        if (state.IsComplete) CompleteSmelting();
    }

    protected override void OnDestroy()
    {
        ResetSession();
        base.OnDestroy();
    }

    /// <summary>
    /// Returns false for a null or idle oven or a missing window. If a session is already running,
    /// it returns true only for the same oven and changes nothing; any other oven is refused.
    /// </summary>
    public bool Open(Oven target)
    {
        if (target == null || !target.IsBusy || smeltingWindow == null) return false;
        if (IsSmelting) return oven == target;

        oven = target;
        // resultItem stays null when there is no active recipe. The storage check in
        // CompleteSmelting then receives null.
        resultItem = target.ActiveRecipe != null ? target.ActiveRecipe.Result : null;
        state = new BellowsMinigameState(target.MinigameSettings);
        isWaitingForStart = true;
        isCompleting = false;
        waitForInteractionKeyRelease = true;
        screenPumpHeld = false;

        // Captures the panel's current transform as the baseline for pulse and shake.
        CacheFeedbackDefaults();
        RestorePanelTransform();
        target.SetSmeltingProgress(0f);
        smeltingWindow.SetActive(true);

        string metalName = target.ActiveRecipe != null && target.ActiveRecipe.Result != null
            ? target.ActiveRecipe.Result.Title
            : "МЕТАЛЛ";
        titleText.text = "ПЛАВКА: " + metalName;
        if (pumpButton != null) pumpButton.interactable = true;
        if (leftBoundary != null) leftBoundary.gameObject.SetActive(false);
        if (rightBoundary != null) rightBoundary.gameObject.SetActive(false);
        if (safeZone != null && safeZone.TryGetComponent(out Image zoneImage))
        {
            zoneImage.color = new Color(0.2f, 0.85f, 0.28f, 0.38f);
        }
        if (airFill != null) airFill.color = new Color(0.28f, 0.7f, 1f, 1f);
        // RefreshView writes a zone status, so the start prompt below has to come after it to
        // overwrite it.
        RefreshView();
        statusText.text = "Нажмите E или Space, чтобы начать плавку";
        statusText.color = TextColor;

        MinigameStartOverlay.SetVisible(startOverlay, true);
        SetPlayerInputBlocked(true);
        // IgnoreCancel, an empty method, is passed as the callback argument.
        UIKeyboardNavigation.Open(this, smeltingWindow, IgnoreCancel, pumpButton, false);

        return true;
    }

    private void BeginSmelting()
    {
        if (!IsSmelting || !isWaitingForStart) return;
        isWaitingForStart = false;
        waitForInteractionKeyRelease = false;
        MinigameStartOverlay.SetVisible(startOverlay, false);
        RefreshView();
    }

    /// <summary>
    /// Pointer presses are ignored before the start press and during completion, so the button
    /// cannot pump in those phases.
    /// </summary>
    private void BeginScreenPump(BaseEventData eventData)
    {
        if (!IsSmelting || isWaitingForStart || isCompleting) return;
        screenPumpHeld = true;
    }

    private void EndScreenPump(BaseEventData eventData)
    {
        screenPumpHeld = false;
    }

    /// <summary>
    /// A null target closes whatever session is open. A different oven is ignored.
    /// </summary>
    public void Close(Oven target)
    {
        if (target != null && oven != target) return;
        ResetSession();
    }

    private void CompleteSmelting()
    {
        if (isCompleting) return;
        isCompleting = true;
        if (pumpButton != null) pumpButton.interactable = false;
        // When there is no oven, no storage, or no room, it shows a message and later resets
        // without building results and without calling oven.CompleteSmelting.
        if (oven == null || Storage.I == null || !Storage.I.CanAdd(resultItem, 1))
        {
            statusText.text = "В хранилище нет места для результата";
            statusText.color = HotColor;
            StartCoroutine(CloseAfterCompletion());
            return;
        }

        statusText.text = "МЕТАЛЛ РАСПЛАВЛЕН!";
        statusText.color = TextColor;
        PlayPumpFeedback();
        
        List<MinigameResultStat> stats = new List<MinigameResultStat>();
        stats.Add(new MinigameResultStat("Всего сбоев", state.MistakeCount.ToString()));
        stats.Add(new MinigameResultStat("Перегревы", state.OverheatCount.ToString()));
        stats.Add(new MinigameResultStat("Воздух закончился", state.ExhaustionCount.ToString()));
        stats.Add(new MinigameResultStat("Затухания", state.ExtinguishCount.ToString()));

        MinigameResultData resultData = new MinigameResultData(ForgeMinigameType.Bellows, resultItem, state.QualityScore, stats);

        // The quality score is passed by value because ResetSession clears state before the result
        // callback can run.
        StartCoroutine(ShowResultsAfterCompletion(resultData, state.QualityScore));
    }

    private void RefreshView()
    {
        if (state == null) return;

        SetHorizontalFill(heatFill, state.Heat);
        SetHorizontalFill(progressFill, state.ProgressNormalized);
        SetHorizontalFill(airFill, state.Air);
        SetHorizontalRange(safeZone, state.WorkingHeatMinimum, state.WorkingHeatMaximum);
        progressText.text = $"ПЛАВКА  {state.Progress:0.0}/" +
            $"{state.Settings.Duration:0.0} СЕК";
        airText.text = $"ВОЗДУХ  {state.Air * 100f:0}%";
        mistakeText.text = $"СБОИ  {state.MistakeCount}";

        // The bars and counters above still update, but the status line is left alone so the
        // completion message stays visible.
        if (isCompleting) return;

        // Priority is air lock first, then extinguished fire, then the heat zone.
        if (state.IsAirLocked)
        {
            statusText.text = "МЕХИ НАПОЛНЯЮТСЯ — подача включится автоматически";
            statusText.color = HotColor;
        }
        else if (state.IsExtinguished)
        {
            statusText.text = "ОГОНЬ ПОГАС — зажмите мехи для розжига";
            statusText.color = ColdColor;
        }
        else
        {
            switch (state.Zone)
            {
                case BellowsHeatZone.Cold:
                    // In the cold zone, the message depends on whether the working zone was
                    // reached before; if not, on whether the bellows are pumping; and if not, on
                    // whether HeatInertia is above 0.05.
                    statusText.text = state.HasReachedWorkingZone
                        ? "ОСТЫВАНИЕ — верните жар в зелёную зону"
                        : state.IsPumping
                            ? "РАЗОГРЕВ — держите кнопку"
                            : state.HeatInertia > 0.05f
                                ? "ЖАР ЕЩЁ РАСТЁТ"
                                : "ЗАЖМИТЕ КНОПКУ ДЛЯ РАЗОГРЕВА";
                    statusText.color = ColdColor;
                    break;
                case BellowsHeatZone.Hot:
                    statusText.text = "ПЕРЕГРЕВ — ждите, пока жар спадёт!";
                    statusText.color = HotColor;
                    break;
                default:
                    statusText.text = "РАБОЧАЯ ТЕМПЕРАТУРА — удерживайте жар";
                    statusText.color = ReadyColor;
                    break;
            }
        }
    }

    private void PlayPumpFeedback()
    {
        StartFeedback(PulsePanel());
    }

    private void PlayMistakeFeedback()
    {
        // Strength is normalized to 0..1. The default 12 gives 12/15 = 0.8, and any value of 15 or
        // more clamps to 1.
        GamepadVibration.PlayMinigameShake(
            Mathf.Clamp01(mistakeShakeStrength / 15f),
            mistakeShakeDuration);
        StartFeedback(ShakePanel());
    }

    /// <summary>
    /// Stops the running pulse or shake and restores the baseline first, so overlapping effects
    /// cannot leave the panel offset or scaled.
    /// </summary>
    private void StartFeedback(IEnumerator routine)
    {
        if (feedbackCoroutine != null) StopCoroutine(feedbackCoroutine);
        RestorePanelTransform();
        feedbackCoroutine = StartCoroutine(routine);
    }

    private IEnumerator PulsePanel()
    {
        float duration = Mathf.Max(0.01f, pumpPulseDuration);
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            // The sine over 0..π rises and falls back. With duration 0.14, at elapsed 0.07 t is 1
            // and the scale is 1.08 times the baseline.
            float t = Mathf.Sin(elapsed / duration * Mathf.PI);
            smeltingPanel.localScale = panelStartScale * Mathf.Lerp(1f, pumpPulseScale, t);
            yield return null;
        }
        smeltingPanel.localScale = panelStartScale;
        feedbackCoroutine = null;
    }

    private IEnumerator ShakePanel()
    {
        float duration = Mathf.Max(0.01f, mistakeShakeDuration);
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            // Amplitude fades linearly from full strength at the start to zero at the end of the
            // duration.
            float strengthMultiplier = 1f - (elapsed / duration);
            float amplitude = mistakeShakeStrength * strengthMultiplier;
            smeltingPanel.anchoredPosition = panelStartPosition + UnityEngine.Random.insideUnitCircle * amplitude * ScreenShakeStrengthMultiplier;
            yield return null;
        }
        smeltingPanel.anchoredPosition = panelStartPosition;
        feedbackCoroutine = null;
    }

    private IEnumerator CloseAfterCompletion()
    {
        yield return new WaitForSecondsRealtime(completionDelay);
        ResetSession();
    }
    
    private IEnumerator ShowResultsAfterCompletion(MinigameResultData resultData, float qualityScore)
    {
        yield return new WaitForSecondsRealtime(completionDelay);
        UIKeyboardNavigation.Close(this);
        smeltingWindow.SetActive(false);

        if (MinigameResultWindow.I != null)
        {
            // The oven is finalized after the result window calls back, or immediately if there is
            // no result window.
            MinigameResultWindow.I.Show(resultData, () => 
            {
                FinalizeSmelting(qualityScore);
            });
        }
        else
        {
            FinalizeSmelting(qualityScore);
        }
    }

    private void FinalizeSmelting(float qualityScore)
    {
        // The IsBusy check stops completion from being applied to an oven that has already
        // finished or stopped.
        if (oven != null && oven.IsBusy) oven.CompleteSmelting(qualityScore);
        ResetSession();
    }

    private void ResetSession()
    {
        // This also cancels pending completion coroutines, so a Close during the delay prevents
        // finalization.
        StopAllCoroutines();
        feedbackCoroutine = null;
        UIKeyboardNavigation.Close(this);
        RestorePanelTransform();
        if (smeltingWindow != null) smeltingWindow.SetActive(false);
        MinigameStartOverlay.SetVisible(startOverlay, false);
        oven = null;
        resultItem = null;
        state = null;
        isWaitingForStart = false;
        isCompleting = false;
        waitForInteractionKeyRelease = false;
        screenPumpHeld = false;
        SetPlayerInputBlocked(false);
    }

    private void OnDisable()
    {
        // Clears the pointer hold so it does not persist across a disable.
        screenPumpHeld = false;
    }

    private void ConfigureHoldButton()
    {
        if (pumpButton == null) return;

        // The label is searched including inactive children. The text placeholders are handled by
        // InputPromptText.
        TMP_Text label = pumpButton.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            InputPromptText prompt = label.GetComponent<InputPromptText>();
            if (prompt == null)
            {
                prompt = label.gameObject.AddComponent<InputPromptText>();
            }
            prompt.SetText("ЗАЖАТЬ МЕХИ  {input:Confirm} / {input:Confirm_Info}");
        }

        EventTrigger trigger = pumpButton.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = pumpButton.gameObject.AddComponent<EventTrigger>();
        }
        if (trigger.triggers == null) trigger.triggers = new List<EventTrigger.Entry>();
        // Existing entries are cleared so that repeated setup does not add duplicate pump
        // listeners. PointerExit also ends the hold when the pointer slides off the button.
        trigger.triggers.Clear();

        AddTrigger(trigger, EventTriggerType.PointerDown, BeginScreenPump);
        AddTrigger(trigger, EventTriggerType.PointerUp, EndScreenPump);
        AddTrigger(trigger, EventTriggerType.PointerExit, EndScreenPump);
    }

    private static void AddTrigger(EventTrigger trigger, EventTriggerType type, UnityEngine.Events.UnityAction<BaseEventData> callback)
    {
        EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(callback);
        trigger.triggers.Add(entry);
    }

    private void CacheFeedbackDefaults()
    {
        if (smeltingPanel == null) return;
        panelStartPosition = smeltingPanel.anchoredPosition;
        panelStartScale = smeltingPanel.localScale;
    }

    private void RestorePanelTransform()
    {
        if (smeltingPanel == null) return;
        smeltingPanel.anchoredPosition = panelStartPosition;
        smeltingPanel.localScale = panelStartScale;
    }

    /// <summary>
    /// Width is set through anchorMax.x: an amount of 0.5 covers the left half of the parent. Below
    /// 0.001 the image is disabled so no sliver shows. Zero offsets make the rect match its anchors
    /// exactly.
    /// </summary>
    private static void SetHorizontalFill(Image fill, float amount)
    {
        if (fill == null) return;
        RectTransform rect = fill.rectTransform;
        fill.enabled = amount > 0.001f;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = new Vector2(Mathf.Clamp01(amount), 1f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Spans the given fractions of the parent width. A minimum of 0.4 and a maximum of 0.7 cover
    /// 40% to 70%. Values are clamped into 0..1.
    /// </summary>
    private static void SetHorizontalRange(RectTransform rect, float minimum, float maximum)
    {
        if (rect == null) return;
        rect.anchorMin = new Vector2(Mathf.Clamp01(minimum), 0f);
        rect.anchorMax = new Vector2(Mathf.Clamp01(maximum), 1f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    private static void PlaySound(SoundID soundId)
    {
        // Plays only when a SoundManager exists and has this sound, so a missing sound is silently
        // skipped.
        if (SoundManager.I != null && SoundManager.I.HasSound(soundId)) SoundManager.I.PlaySound(soundId, 0.7f);
    }

    private static void SetPlayerInputBlocked(bool blocked)
    {
        if (PlayerInputController.I != null) PlayerInputController.I.SetBlockInput(blocked, true);
        // The character is stopped only when blocking. Unblocking does not restart any movement.
        if (blocked && CharacterMain.I != null) CharacterMain.I.Stop();
    }

    private static void IgnoreCancel()
    {
    }
}
