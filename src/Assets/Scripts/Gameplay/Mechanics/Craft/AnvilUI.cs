/*
 * Runs a timing minigame for an anvil craft. A marker sweeps across a normalized 0..1 track, and
 * each press is scored by its distance from a randomly placed success zone. Open binds an anvil
 * and registers with the shared CraftUI window. When a recipe starts, OnCraftStarted resets the
 * counters and waits for a first press. From then on, Update drives the phase machine on unscaled
 * time, and each scored press or full unpressed sweep goes through ResolveAttempt. Once the
 * anvil's required count is reached and storage has room, a results step runs and FinalizeCraft
 * passes the average quality to the anvil. ResetSession is the shared teardown that clears state
 * and unblocks player input.
 */
using Core.Infrastructure.Foundation;
using System.Collections;
using System.Collections.Generic;
using GamePlay;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;
using Random = UnityEngine.Random;

/// <summary>
/// Интерфейс кузнечной игры. Управляет окном создания предметов.
/// </summary>
public class AnvilUI : Singleton<AnvilUI>, ICraftUIClient
{
    /// <summary>
    /// Update moves the marker only in Sweeping; the two transition phases are timed by
    /// phaseTimeRemaining and then chain back to Sweeping.
    /// </summary>
    private enum ForgingPhase
    {
        Inactive,
        AwaitingStart,
        Sweeping,
        ShowingResult,
        PreviewingNextHit
    }

    /// <summary>
    /// Used only to bump the matching counter, which feeds the stats list shown in the results.
    /// </summary>
    private enum AttemptResult
    {
        Perfect,
        Good,
        Miss
    }

    /// <summary>
    /// Scales the panel offset in ShakeForgePanel: with missShakeStrength 12, the first-frame
    /// jitter radius reaches up to 24 units.
    /// </summary>
    private const float ScreenShakeStrengthMultiplier = 2f;

    [Header("Forging Minigame")]
    [FormerlySerializedAs("window")]
    [SerializeField] private GameObject forgeWindow;
    [SerializeField] private GameObject forgePanel;
    [SerializeField] private TMP_Text forgeTitle;
    [SerializeField] private TMP_Text forgeStatusText;
    [SerializeField] private TMP_Text forgeProgressText;
    [SerializeField] private RectTransform successZone;
    [SerializeField] private RectTransform marker;
    [SerializeField] private Button hitButton;
    /// <summary>
    /// Measured in track fractions per second of unscaled time; at 0.8, one edge-to-edge pass takes
    /// 1.25 seconds.
    /// </summary>
    [SerializeField, Min(0.05f)] private float markerSpeed = 0.8f;
    [FormerlySerializedAs("initialSuccessZoneWidth")]
    [SerializeField, Range(0.05f, 0.9f)] private float minimumSuccessZoneWidth = 0.14f;
    [SerializeField, Range(0.05f, 0.9f)] private float maximumSuccessZoneWidth = 0.22f;
    /// <summary>
    /// PrepareNextHit clamps this to 0..0.45, so the usable track stays at least 0.1 wide.
    /// </summary>
    [SerializeField, Range(0f, 0.45f), Tooltip("Minimum gap between the success zone and either track edge.")] private float successZoneEdgePadding = 0.05f;
    /// <summary>
    /// This is a requested distance between successive zone centres; when the track cannot fit it,
    /// GetNextSuccessZonePosition falls back to the farthest edge.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float minimumSuccessZoneMove = 0.3f;
    /// <summary>
    /// Length of the ShowingResult phase, during which the status text shows the outcome before a
    /// new zone is rolled.
    /// </summary>
    [SerializeField, Min(0f)] private float attemptFeedbackDelay = 0.24f;
    /// <summary>
    /// Length of the PreviewingNextHit phase, during which the new zone is visible and the marker
    /// waits at its start edge.
    /// </summary>
    [SerializeField, Min(0f)] private float nextHitPreviewDelay = 0.18f;
    /// <summary>
    /// Realtime wait after the final attempt before the forge window is hidden and results appear.
    /// </summary>
    [SerializeField, Min(0f)] private float completionDelay = 0.65f;

    [Header("Feedback"), SerializeField, Min(0f)] private float missShakeDuration = 0.22f;
    /// <summary>
    /// Divided by 15 for gamepad vibration intensity, so 12 gives 0.8; anything at or above 15
    /// saturates at 1.
    /// </summary>
    [SerializeField, Min(0f)] private float missShakeStrength = 12f;
    [SerializeField, Min(0f)] private float hitPulseDuration = 0.16f;
    [SerializeField, Min(1f)] private float hitPulseScale = 1.18f;

    private Anvil anvil;
    private Item resultItem;
    /// <summary>
    /// True only from OnCraftStarted until the final attempt or a reset; Update, TryHit and
    /// ResolveAttempt all refuse to act when it is false.
    /// </summary>
    private bool isForging;
    private ForgingPhase forgingPhase = ForgingPhase.Inactive;
    private float phaseTimeRemaining;
    private float markerPosition;
    /// <summary>
    /// +1 moves right and -1 moves left; it flips between attempts, so consecutive sweeps alternate
    /// direction.
    /// </summary>
    private float markerDirection = 1f;
    private float successZonePosition = 0.5f;
    private float successZoneWidth;
    /// <summary>
    /// False at the start of each session, so the first zone is placed uniformly and later zones
    /// are pushed away from the previous centre.
    /// </summary>
    private bool hasPreparedSuccessZone;
    /// <summary>
    /// Counts every resolved attempt, misses included, and is compared against the anvil's required
    /// count.
    /// </summary>
    private int resolvedHits;
    private int perfectHitCount;
    private int goodHitCount;
    private int missCount;
    /// <summary>
    /// Sum of clamped per-attempt scores; a miss adds 0 but still counts in resolvedHits, which
    /// lowers the average.
    /// </summary>
    private float qualityTotal;
    /// <summary>
    /// Holds the frame of the last accepted press, so a button click and a key press in the same
    /// frame count only once.
    /// </summary>
    private int lastPrimaryActionFrame = -1;
    /// <summary>
    /// Kept so that starting a new hit or miss effect stops the running one first.
    /// </summary>
    private Coroutine feedbackCoroutine;
    private GameObject startOverlay;
    private Vector2 forgePanelStartPosition;
    private Vector3 markerStartScale;
    private Vector3 successZoneStartScale;

    public bool IsForging => isForging;
    public int SuccessfulHits => resolvedHits;
    public float MarkerPosition => markerPosition;
    public float SuccessZonePosition => successZonePosition;
    public float SuccessZoneWidth => successZoneWidth;
    /// <summary>
    /// Shared empty list returned while no anvil is bound, so callers never receive null.
    /// </summary>
    private static readonly IReadOnlyList<CraftRecipe> NoRecipes = new List<CraftRecipe>();
    public IReadOnlyList<CraftRecipe> Recipes => anvil != null ? anvil.Recipes : NoRecipes;
    public string WindowTitle => "НАКОВАЛЬНЯ";
    public string WindowSubtitle => "Выберите рецепт и загрузите ресурсы из хранилища";
    public string ReadyStatusText => anvil != null
        ? $"Сделайте {anvil.SuccessfulHitsRequired} ударов — точность определит качество"
        : string.Empty;
    public string StartButtonText => "НАЧАТЬ КОВКУ";

    /// <summary>
    /// Captures the rest position and scales before any feedback coroutine can change them, because
    /// StopFeedback and the effects restore to these values.
    /// </summary>
    private void Start()
    {
        if (forgePanel.transform is RectTransform panelTransform)
            forgePanelStartPosition = panelTransform.anchoredPosition;

        markerStartScale = marker.localScale;
        successZoneStartScale = successZone.localScale;
        startOverlay = MinigameStartOverlay.Create(forgePanel.transform as RectTransform, forgeTitle);
        forgeWindow.SetActive(false);
        forgePanel.SetActive(false);
        hitButton.onClick.AddListener(() => TryHit());
    }

    private void Update()
    {
        if (!isForging)
            return;

        // Transition phases return before input is polled, so presses during the feedback and
        // preview delays are never read here.
        if (forgingPhase == ForgingPhase.ShowingResult ||
            forgingPhase == ForgingPhase.PreviewingNextHit)
        {
            AdvanceRoundTransition();
            return;
        }

        // Input is polled before the marker moves, so a press is judged against the position drawn
        // last frame; in AwaitingStart this first press calls BeginForging.
        if (InputS.WasPrimaryActionPressed())
            TryHit();

        // In AwaitingStart the marker stays parked at its start edge until the first press.
        if (forgingPhase != ForgingPhase.Sweeping)
            return;

        // For example, at speed 0.8 a 16 ms frame advances the marker by about 0.0128.
        markerPosition += markerDirection * markerSpeed * Time.unscaledDeltaTime;

        // Only reaching the edge in the direction of travel counts, which means the player let a
        // whole sweep pass without pressing; that counts as a miss.
        if (markerDirection > 0f ? markerPosition >= 1f : markerPosition <= 0f)
        {
            // Snaps any overshoot back to the edge so the marker is not drawn past the track.
            markerPosition = markerDirection > 0f ? 1f : 0f;
            RefreshMarker();
            PlayMissFeedback();
            ResolveAttempt(0f, "Цель пропущена! Качество снизилось", AttemptResult.Miss);
            return;
        }

        RefreshMarker();
    }

    protected override void OnDestroy()
    {
        // ResetSession still runs afterwards, so input is unblocked even when CraftUI is absent.
        if (CraftUI.I != null)
            CraftUI.I.Close(this);

        ResetSession();
        base.OnDestroy();
    }

    /// <summary>
    /// Fails for a busy anvil or a missing CraftUI, and closes any previously bound anvil first.
    /// Input is blocked before CraftUI.Open, so the ResetSession on failure also unblocks it.
    /// </summary>
    public bool Open(Anvil target)
    {
        if (target == null || target.IsBusy || CraftUI.I == null)
            return false;

        if (anvil != null)
            Close();

        anvil = target;
        isForging = false;
        forgeWindow.SetActive(false);
        forgePanel.SetActive(false);
        SetPlayerInputBlocked(true);

        if (!CraftUI.I.Open(this))
        {
            ResetSession();
            return false;
        }

        return true;
    }

    public void Close() => Close(null);

    /// <summary>
    /// When a target is given, this acts only if that anvil is the bound one. While CraftUI holds
    /// this client it closes through CraftUI; otherwise it resets directly.
    /// </summary>
    public void Close(Anvil target)
    {
        if (target != null && anvil != target)
            return;

        if (CraftUI.I != null && CraftUI.I.IsOpenFor(this))
            CraftUI.I.Close(this);
        else
            ResetSession();
    }

    /// <summary>
    /// Обрабатывает удар по маркеру.
    /// </summary>
    public bool TryHit()
    {
        if (!isForging || anvil == null || !anvil.IsBusy)
            return false;

        // Same-frame guard shared by the button listener and the polling in Update.
        if (lastPrimaryActionFrame == Time.frameCount)
            return false;

        lastPrimaryActionFrame = Time.frameCount;

        // The first accepted press only starts the sweep and is not scored.
        if (forgingPhase == ForgingPhase.AwaitingStart)
        {
            BeginForging();
            return true;
        }

        // Presses during ShowingResult or PreviewingNextHit are ignored and return false.
        if (forgingPhase != ForgingPhase.Sweeping)
            return false;

        // The hit test is inclusive: with the zone at 0.5 and width 0.2, a marker at 0.6 still
        // hits, while one at 0.61 misses.
        float halfWidth = SuccessZoneWidth * 0.5f;
        float distance = Mathf.Abs(markerPosition - successZonePosition);
        bool hit = distance <= halfWidth;

        if (!hit)
        {
            PlayMissFeedback();
            return ResolveAttempt(0f, "Мимо! Изделие получится грубее", AttemptResult.Miss);
        }

        // Край зоны даёт 65% качества, а точный центр — полное качество.
        float precisionScore = halfWidth > 0f
            ? 1f - Mathf.Clamp01(distance / halfWidth)
            : 1f;
        // Worked example: distance 0.08 with half-width 0.1 gives a precision of 0.2 and a quality
        // of 0.65 + 0.35 × 0.2 = 0.72, which counts as Good. Perfect needs a precision of 0.7 or
        // more, which means a quality of at least 0.895.
        float qualityScore = Mathf.Lerp(0.65f,
            1f,
            precisionScore);
        PlayHitFeedback();
        return ResolveAttempt(qualityScore,
            precisionScore >= 0.7f ? "Идеальный удар!" : "Хороший удар!",
            precisionScore >= 0.7f ? AttemptResult.Perfect : AttemptResult.Good);
    }

    /// <summary>
    /// Both this and TryStart delegate to the bound anvil and report false while none is bound.
    /// </summary>
    public bool CanStart(CraftRecipe recipe)
    {
        return anvil != null && anvil.CanStart(recipe);
    }

    public bool TryStart(CraftRecipe recipe)
    {
        return anvil != null && anvil.TryStart(recipe);
    }

    /// <summary>
    /// If the anvil is not actually busy, the session is torn down instead of shown. Otherwise
    /// every counter is zeroed and the session waits in AwaitingStart.
    /// </summary>
    public void OnCraftStarted(CraftRecipe recipe)
    {
        if (anvil == null || !anvil.IsBusy || recipe == null)
        {
            ResetSession();
            return;
        }

        forgeWindow.SetActive(true);
        forgePanel.SetActive(true);
        isForging = true;
        forgingPhase = ForgingPhase.AwaitingStart;
        phaseTimeRemaining = 0f;
        resolvedHits = 0;
        perfectHitCount = 0;
        goodHitCount = 0;
        missCount = 0;
        qualityTotal = 0f;
        resultItem = recipe.Result;
        markerPosition = 0f;
        markerDirection = 1f;
        // Marks this frame as used, so a press landing in the same frame as the craft start cannot
        // also begin forging.
        lastPrimaryActionFrame = Time.frameCount;
        hitButton.interactable = true;
        forgeTitle.text = $"КОВКА: {recipe.Result.Title}";
        forgeStatusText.gameObject.SetActive(true);
        forgeStatusText.text = "Нажмите E или Space, чтобы начать ковку";
        MinigameStartOverlay.SetVisible(startOverlay, true);

        RefreshForgeProgress();
        // The zone is rolled before the first sweep, so it is already visible while the start
        // overlay is up.
        PrepareNextHit();
        RefreshMarker();
        UIKeyboardNavigation.Open(this, forgeWindow, Close, hitButton, false);
    }

    private void BeginForging()
    {
        if (forgingPhase != ForgingPhase.AwaitingStart)
            return;

        forgingPhase = ForgingPhase.Sweeping;
        MinigameStartOverlay.SetVisible(startOverlay, false);
        forgeStatusText.text = "Ударьте, когда маркер окажется в золотой области";
    }

    public void OnCraftUIClosed()
    {
        ResetSession();
    }

    private void RefreshForgeProgress()
    {
        // Falls back to 1 only for display when no anvil is bound.
        int requiredHits = anvil != null ? anvil.SuccessfulHitsRequired : 1;
        forgeProgressText.text = $"УДАРЫ  {resolvedHits}/{requiredHits}";
    }

    /// <summary>
    /// Worked example: padding 0.05 leaves 0.9 of usable track; a width of 0.2 gives a half-width
    /// of 0.1, so the centre can range from 0.15 to 0.85.
    /// </summary>
    private void PrepareNextHit()
    {
        float edgePadding = Mathf.Clamp(successZoneEdgePadding, 0f, 0.45f);
        float availableTrackWidth = 1f - edgePadding * 2f;
        // The configured bounds are ordered with Min and Max, then clamped to 0.05 and the usable
        // width; the maximum is kept no lower than the minimum.
        float minimumWidth = Mathf.Clamp(Mathf.Min(minimumSuccessZoneWidth, maximumSuccessZoneWidth),
            0.05f,
            availableTrackWidth);
        float maximumWidth = Mathf.Clamp(Mathf.Max(minimumSuccessZoneWidth, maximumSuccessZoneWidth),
            minimumWidth,
            availableTrackWidth);

        successZoneWidth = Random.Range(minimumWidth, maximumWidth);
        float halfWidth = successZoneWidth * 0.5f;
        float minimumPosition = edgePadding + halfWidth;
        float maximumPosition = 1f - edgePadding - halfWidth;

        if (!hasPreparedSuccessZone)
        {
            successZonePosition = Random.Range(minimumPosition, maximumPosition);
            hasPreparedSuccessZone = true;
        }
        else
        {
            successZonePosition = GetNextSuccessZonePosition(minimumPosition, maximumPosition);
        }

        RefreshSuccessZone();
    }

    /// <summary>
    /// Picks uniformly from the union of [min, centre − d] and [centre + d, max]. Example: centre
    /// 0.5, d 0.3 and range 0.15..0.85 give two spans of 0.05 each; an offset of 0.07 falls in the
    /// upper span, so the result is 0.8 + 0.07 − 0.05 = 0.82.
    /// </summary>
    private float GetNextSuccessZonePosition(float minimumPosition, float maximumPosition)
    {
        float requestedMinimumDistance = Mathf.Clamp01(minimumSuccessZoneMove);
        // The bounds are capped to the allowed range, which keeps the spans valid even when a new
        // width has moved the range past the old centre.
        float lowerBound = Mathf.Min(maximumPosition,
            successZonePosition - requestedMinimumDistance);
        float upperBound = Mathf.Max(minimumPosition,
            successZonePosition + requestedMinimumDistance);
        float lowerSpan = Mathf.Max(0f, lowerBound - minimumPosition);
        float upperSpan = Mathf.Max(0f, maximumPosition - upperBound);
        float totalSpan = lowerSpan + upperSpan;

        // When neither side fits the requested distance, the zone jumps to the farther end.
        // Example: centre 0.5, d 0.4 and range 0.15..0.85 give equal distances, so the maximum,
        // 0.85, is chosen.
        if (totalSpan <= 0f)
        {
            float distanceToMinimum = successZonePosition - minimumPosition;
            float distanceToMaximum = maximumPosition - successZonePosition;
            return distanceToMinimum > distanceToMaximum
                ? minimumPosition
                : maximumPosition;
        }

        float randomOffset = Random.Range(0f, totalSpan);
        return randomOffset < lowerSpan
            ? minimumPosition + randomOffset
            : upperBound + randomOffset - lowerSpan;
    }

    /// <summary>
    /// Two timed steps: when ShowingResult expires, a new zone is rolled and the marker is parked;
    /// when PreviewingNextHit expires, sweeping resumes. Even with zero delays, each step still
    /// takes one Update.
    /// </summary>
    private void AdvanceRoundTransition()
    {
        phaseTimeRemaining = Mathf.Max(0f, phaseTimeRemaining - Time.unscaledDeltaTime);

        if (phaseTimeRemaining > 0f)
            return;

        if (forgingPhase == ForgingPhase.ShowingResult)
        {
            PrepareNextHit();
            markerDirection *= -1f;
            // After the flip, the marker starts at 0 when heading right and at 1 when heading
            // left, which is the edge it was last moving toward.
            markerPosition = markerDirection > 0f ? 0f : 1f;
            RefreshMarker();
            forgingPhase = ForgingPhase.PreviewingNextHit;
            phaseTimeRemaining = Mathf.Max(0f, nextHitPreviewDelay);
            forgeStatusText.text = "Приготовьтесь к следующему удару";
            return;
        }

        if (forgingPhase == ForgingPhase.PreviewingNextHit)
        {
            forgingPhase = ForgingPhase.Sweeping;
            forgeStatusText.text = "Ударьте, когда маркер окажется в золотой области";
        }
    }

    /// <summary>
    /// Returns true only for a scoring hit. Example: five required attempts scoring 1, 0.72, 0, 0.9
    /// and 0.65 total 3.27, for an average of 0.654.
    /// </summary>
    private bool ResolveAttempt(float qualityScore, string status, AttemptResult attemptResult)
    {
        if (!isForging || anvil == null || !anvil.IsBusy)
            return false;

        qualityScore = Mathf.Clamp01(qualityScore);

        resolvedHits += 1;
        qualityTotal += qualityScore;
        AddAttempt(attemptResult, 1);
        RefreshForgeProgress();

        if (resolvedHits < anvil.SuccessfulHitsRequired)
        {
            ScheduleNextHit(status);
            return qualityScore > 0f;
        }

        float averageQuality = qualityTotal / resolvedHits;

        // If storage has no room for the result, or no storage exists, the final attempt is fully
        // undone and replayed, so the player must hit again.
        if (Storage.I == null || !Storage.I.CanAdd(resultItem, 1))
        {
            resolvedHits -= 1;
            qualityTotal -= qualityScore;
            AddAttempt(attemptResult, -1);
            RefreshForgeProgress();
            ScheduleNextHit("В хранилище нет места для результата");
            return false;
        }

        // Forging stops before the completion coroutine starts, so Update and TryHit ignore input
        // during completionDelay.
        isForging = false;
        forgingPhase = ForgingPhase.Inactive;
        hitButton.interactable = false;
        UIKeyboardNavigation.Refresh(this, null);
        forgeStatusText.text = "ИЗДЕЛИЕ ГОТОВО!";
        PlaySound(SoundID.AnvilWin);
        var resultData = new MinigameResultData(
            ForgeMinigameType.Anvil,
            resultItem,
            averageQuality,
            new List<MinigameResultStat>
            {
                new("Всего попыток", resolvedHits.ToString()),
                new("Идеальные удары", perfectHitCount.ToString()),
                new("Хорошие удары", goodHitCount.ToString()),
                new("Промахи", missCount.ToString())
            });
        StartCoroutine(ShowResultsAfterCompletion(resultData, averageQuality));
        return qualityScore > 0f;
    }

    /// <summary>
    /// Also used for the storage-full retry, which then re-enters the normal transition into a new
    /// zone.
    /// </summary>
    private void ScheduleNextHit(string status)
    {
        forgingPhase = ForgingPhase.ShowingResult;
        phaseTimeRemaining = Mathf.Max(0f, attemptFeedbackDelay);
        forgeStatusText.text = status;
    }

    private void RefreshSuccessZone()
    {
        float halfWidth = SuccessZoneWidth * 0.5f;
        // Example: a zone at 0.5 with width 0.2 gets anchors from 0.4 to 0.6, inset 5 units top
        // and bottom.
        successZone.anchorMin = new Vector2(successZonePosition - halfWidth, 0f);
        successZone.anchorMax = new Vector2(successZonePosition + halfWidth, 1f);
        successZone.offsetMin = new Vector2(0f, 5f);
        successZone.offsetMax = new Vector2(0f, -5f);
    }

    private void RefreshMarker()
    {
        marker.anchorMin = new Vector2(markerPosition, 0f);
        marker.anchorMax = new Vector2(markerPosition, 1f);
        marker.anchoredPosition = Vector2.zero;
        // Zero-width anchors at the marker position plus this size give a marker 10 units wide and
        // 12 shorter than the track.
        marker.sizeDelta = new Vector2(10f, -12f);
    }

    /// <summary>
    /// Uses realtime waiting so a zero time scale does not stall completion. With a result window,
    /// finalizing waits for its callback; without one, it happens at once.
    /// </summary>
    private IEnumerator ShowResultsAfterCompletion(MinigameResultData resultData, float qualityScore)
    {
        yield return new WaitForSecondsRealtime(completionDelay);

        UIKeyboardNavigation.Close(this);
        forgeWindow.SetActive(false);
        forgePanel.SetActive(false);

        if (MinigameResultWindow.I != null)
        {
            MinigameResultWindow.I.Show(
                resultData,
                () => FinalizeCraft(qualityScore));
        }
        else
        {
            FinalizeCraft(qualityScore);
        }
    }

    private void FinalizeCraft(float qualityScore)
    {
        // The craft is completed only while the anvil is still busy, but the session is reset in
        // every case.
        if (anvil != null && anvil.IsBusy)
            anvil.CompleteCraft(qualityScore);

        ResetSession();
    }

    /// <summary>
    /// Called with -1 to undo the counters when the final attempt is rolled back.
    /// </summary>
    private void AddAttempt(AttemptResult attemptResult, int amount)
    {
        switch (attemptResult)
        {
            case AttemptResult.Perfect:
                perfectHitCount += amount;
                break;
            case AttemptResult.Good:
                goodHitCount += amount;
                break;
            case AttemptResult.Miss:
                missCount += amount;
                break;
        }
    }

    private void PlayHitFeedback()
    {
        PlaySound(SoundID.AnvilSuccess);
        GamepadVibration.PlayMinigameShake(0.65f, hitPulseDuration);
        StartFeedback(HitPulse());
    }

    private void PlayMissFeedback()
    {
        PlaySound(SoundID.AnvilFail);
        GamepadVibration.PlayMinigameShake(
            Mathf.Clamp01(missShakeStrength / 15f),
            missShakeDuration);
        StartFeedback(ShakeForgePanel());
    }

    private static void PlaySound(SoundID soundId)
    {
        if (SoundManager.I != null)
            SoundManager.I.PlaySound(soundId);
    }

    /// <summary>
    /// StopFeedback restores the rest transforms first, so the new effect never starts from a
    /// displaced panel or scaled marker.
    /// </summary>
    private void StartFeedback(IEnumerator routine)
    {
        StopFeedback();
        feedbackCoroutine = StartCoroutine(routine);
    }

    private IEnumerator HitPulse()
    {
        // The 0.01 floor keeps the division below from dividing by zero. The sine goes 0→1→0, so
        // the peak scale lands at half the duration.
        float duration = Mathf.Max(0.01f, hitPulseDuration);

        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            float normalizedTime = elapsed / duration;
            float pulse = Mathf.Sin(normalizedTime * Mathf.PI);
            float scale = Mathf.Lerp(1f, hitPulseScale, pulse);
            marker.localScale = markerStartScale * scale;
            successZone.localScale = successZoneStartScale * scale;
            yield return null;
        }

        marker.localScale = markerStartScale;
        successZone.localScale = successZoneStartScale;
        feedbackCoroutine = null;
    }

    private IEnumerator ShakeForgePanel()
    {
        if (!(forgePanel.transform is RectTransform panel))
            yield break;

        float duration = Mathf.Max(0.01f, missShakeDuration);

        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            // The shake radius falls linearly to zero, with a fresh random offset each frame.
            float remaining = 1f - elapsed / duration;
            panel.anchoredPosition = forgePanelStartPosition +
                Random.insideUnitCircle * missShakeStrength * remaining * ScreenShakeStrengthMultiplier;
            yield return null;
        }

        panel.anchoredPosition = forgePanelStartPosition;
        feedbackCoroutine = null;
    }

    private void StopFeedback()
    {
        if (feedbackCoroutine != null)
        {
            StopCoroutine(feedbackCoroutine);
            feedbackCoroutine = null;
        }

        // The null checks let this run during teardown from OnDestroy as well.
        if (forgePanel != null && forgePanel.transform is RectTransform panel)
            panel.anchoredPosition = forgePanelStartPosition;

        if (marker != null)
            marker.localScale = markerStartScale;

        if (successZone != null)
            successZone.localScale = successZoneStartScale;
    }

    private void ResetSession()
    {
        StopFeedback();
        // This also stops a pending ShowResultsAfterCompletion, so resetting during
        // completionDelay ends the session without calling CompleteCraft.
        StopAllCoroutines();
        isForging = false;
        forgingPhase = ForgingPhase.Inactive;
        phaseTimeRemaining = 0f;
        markerDirection = 1f;
        lastPrimaryActionFrame = -1;
        UIKeyboardNavigation.Close(this);
        forgeWindow.SetActive(false);
        forgePanel.SetActive(false);
        MinigameStartOverlay.SetVisible(startOverlay, false);

        if (forgeStatusText != null)
            forgeStatusText.gameObject.SetActive(false);

        anvil = null;
        resultItem = null;
        // Cleared so the next session places its first zone uniformly.
        hasPreparedSuccessZone = false;
        SetPlayerInputBlocked(false);
    }

    private static void SetPlayerInputBlocked(bool blocked)
    {
        if (PlayerInputController.I != null)
            PlayerInputController.I.SetBlockInput(blocked, true);

        // Only when blocking: the character is also stopped so it does not keep moving under the
        // open window.
        if (blocked && CharacterMain.I != null)
            CharacterMain.I.Stop();
    }
}
