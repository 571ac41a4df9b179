/*
 * Runs a workbench crafting session: it hands recipes and title texts to the shared CraftUI
 * window, and once a craft starts it plays a balance minigame in which the player steers a marker
 * along a 0..1 track to keep it inside a centered zone. Open binds a Workbench and blocks player
 * input, CraftUI then calls CanStart, TryStart and OnCraftStarted, and Update waits for a fresh
 * primary-action press before feeding horizontal navigation into AdvanceBalance every frame.
 * Balance time grows inside the zone and decays outside it. Reaching BalanceDuration shows a
 * result window after a delay and then calls workbench.CompleteCraft with a quality score, and
 * ResetSession undoes the session state, input block and feedback.
 */
using System.Collections;
using System.Collections.Generic;
using Core.Foundation;
using Core.Infrastructure.Foundation;
using GamePlay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Single-window workbench UI delegated to <see cref="CraftUI"/>.
/// </summary>
public class WorkbenchUI : Singleton<WorkbenchUI>, ICraftUIClient
{
    /// <summary>
    /// Scales only the panel's positional shake in RefreshBalanceFeedback; the gamepad vibration
    /// amount is computed without it.
    /// </summary>
    private const float ScreenShakeStrengthMultiplier = 2f;

    [Header("Balance Minigame")]
    [SerializeField] private GameObject balanceWindow;
    [SerializeField] private TMP_Text balanceTitle;
    [SerializeField] private TMP_Text balanceStatusText;
    [SerializeField] private TMP_Text balanceProgressText;
    [SerializeField] private RectTransform successZone;
    [SerializeField] private RectTransform marker;
    [SerializeField] private Image progressFill;

    [Header("Balance Settings")]
    [SerializeField, Min(0.1f)] private float balanceDuration = 5f;
    /// <summary>
    /// Read through SuccessZoneWidth and centered on 0.5: a width of 0.28 makes positions from 0.36
    /// to 0.64 count as inside the zone.
    /// </summary>
    [SerializeField, Range(0.05f, 0.9f)] private float successZoneWidth = 0.28f;
    /// <summary>
    /// With 1.25, one full second outside the zone removes 1.25 seconds of accumulated balance
    /// time.
    /// </summary>
    [SerializeField, Min(0f), Tooltip("Сколько секунд накопленного баланса теряется за одну секунду вне золотой зоны.")] private float balanceDecaySpeed = 1.25f;
    [SerializeField, Min(0f)] private float controlAcceleration = 1.35f;
    /// <summary>
    /// Multiplies the marker's distance from the center into an acceleration pointing away from it,
    /// so the further the marker strays, the harder it falls.
    /// </summary>
    [SerializeField, Min(0f)] private float instability = 1.1f;
    /// <summary>
    /// Applied along driftDirection, so even a marker sitting exactly at the center keeps being
    /// pushed to one side.
    /// </summary>
    [SerializeField, Min(0f), Tooltip("Минимальная сила, которая постоянно заваливает маркер в одну из сторон.")]
    private float minimumDriftForce = 0.2f;
    [SerializeField, Min(0f)] private float wobbleStrength = 0.32f;
    [SerializeField, Min(0.01f)] private float wobbleFrequency = 0.8f;
    /// <summary>
    /// Speed limit in track units per second: at 0.65, crossing the whole track takes at least
    /// about 1.5 seconds.
    /// </summary>
    [SerializeField, Min(0.05f)] private float maximumMarkerSpeed = 0.65f;
    /// <summary>
    /// Subtracted from the speed each second after acceleration is added, pulling the velocity
    /// toward zero.
    /// </summary>
    [SerializeField, Min(0f)] private float velocityDamping = 0.2f;
    /// <summary>
    /// Starting speed of each session; OnCraftStarted picks its sign at random.
    /// </summary>
    [SerializeField, Min(0f)] private float initialDriftSpeed = 0.16f;
    /// <summary>
    /// Realtime seconds between completion and the result window, long enough for CompletionPulse
    /// to play.
    /// </summary>
    [SerializeField, Min(0f)] private float completionDelay = 0.65f;

    [Header("Balance Feedback")]
    [SerializeField] private RectTransform balancePanel;
    /// <summary>
    /// Used with InverseLerp: at 0.35 the shake and tension sound start from zero at 35% progress
    /// and reach full strength at 100%.
    /// </summary>
    [SerializeField, Range(0f, 1f), Tooltip("С какой доли прогресса начинается нарастающая дрожь панели.")]
    private float holdShakeStartProgress = 0.35f;
    [SerializeField, Min(0f)] private float maximumHoldShakeStrength = 4f;
    [SerializeField, Min(0.01f)] private float holdShakeFrequency = 18f;
    /// <summary>
    /// Extra shake added at the moment the marker leaves the zone, fading linearly to nothing over
    /// zoneExitKickDuration.
    /// </summary>
    [SerializeField, Min(0f)] private float zoneExitKickStrength = 10f;
    [SerializeField, Min(0.01f)] private float zoneExitKickDuration = 0.18f;
    [SerializeField] private Color balanceLossColor = new Color(0.9f, 0.25f, 0.12f, 1f);
    /// <summary>
    /// The danger tick countdown restarts with this interval, floored at 0.05 seconds.
    /// </summary>
    [SerializeField, Min(0.05f)] private float dangerTickInterval = 0.45f;
    [SerializeField, Range(0f, 1f)] private float dangerTickVolume = 0.65f;
    [SerializeField, Range(0f, 1f), Tooltip("Максимальная громкость зацикленного звука напряжения при полном прогрессе.")]
    private float tensionLoopMaximumVolume = 0.55f;
    [SerializeField, Range(0.01f, 3f)] private float tensionLoopMinimumPitch = 0.85f;
    [SerializeField, Range(0.01f, 3f)] private float tensionLoopMaximumPitch = 1.18f;
    [SerializeField, Min(0.01f)] private float completionPulseDuration = 0.25f;
    [SerializeField, Min(1f)] private float completionPulseScale = 1.04f;

    private Workbench workbench;
    private Item resultItem;
    /// <summary>
    /// Normalized track position: 0 and 1 are the ends and 0.5 is the zone center.
    /// </summary>
    private float markerPosition = 0.5f;
    /// <summary>
    /// Always +1 or -1; it keeps its last value while both the offset and the velocity are inside
    /// the 0.005 dead zone.
    /// </summary>
    private float driftDirection = 1f;
    private bool isBalancing;
    private bool isWaitingForStart;
    /// <summary>
    /// Set when the session opens so that a button still held from the confirm that started the
    /// craft does not also start the minigame.
    /// </summary>
    private bool waitForStartInputRelease;
    /// <summary>
    /// Starts true because the marker begins at 0.5, inside any allowed zone width, so the first
    /// frame outside counts as an exit.
    /// </summary>
    private bool wasInsideZone;
    private float markerVelocity;
    /// <summary>
    /// Accumulated progress, held between 0 and BalanceDuration.
    /// </summary>
    private float balanceTime;
    /// <summary>
    /// Total active balancing time inside and outside the zone; GetCurrentQualityScore compares it
    /// with BalanceDuration.
    /// </summary>
    private float sessionTime;
    private float insideZoneTime;
    private float outsideZoneTime;
    private int zoneExitCount;
    private float wobbleSeed;
    private float zoneExitKickTimeRemaining;
    private float dangerTickTimer;
    private Vector2 balancePanelStartPosition;
    private Vector3 balancePanelStartScale;
    private Color progressFillStartColor;
    /// <summary>
    /// Once true, the panel position, scale and fill color are never read again, so later resets
    /// always return to the first cached values.
    /// </summary>
    private bool feedbackDefaultsCached;
    /// <summary>
    /// Holds the result of StartLoopingSound, so a failed start is retried on the next frame.
    /// </summary>
    private bool isTensionLoopPlaying;
    private InputPromptText balanceStatusPrompt;
    private GameObject startOverlay;
    /// <summary>
    /// Shared empty list returned by Recipes when no workbench is bound.
    /// </summary>
    private static readonly IReadOnlyList<CraftRecipe> NoRecipes = new List<CraftRecipe>();
    public bool IsBalancing => isBalancing;
    public bool IsInsideZone => IsMarkerInsideZone();
    public float MarkerPosition => markerPosition;
    public float BalanceTime => balanceTime;
    public float BalanceDuration => Mathf.Max(0.1f, balanceDuration);
    public float SuccessZoneWidth => Mathf.Clamp(successZoneWidth, 0.05f, 0.9f);
    public float BalanceDecaySpeed => Mathf.Max(0f, balanceDecaySpeed);

    public IReadOnlyList<CraftRecipe> Recipes => workbench != null ? workbench.Recipes : NoRecipes;
    public string WindowTitle => "ВЕРСТАК";
    public string WindowSubtitle => "Выберите изделие и подготовьте детали для сборки";
    /// <summary>
    /// The 0.# format drops a zero fraction: 5 becomes "5" and 5.5 stays "5.5".
    /// </summary>
    public string ReadyStatusText => $"Удерживайте стрелку в зоне {BalanceDuration:0.#} сек.";
    public string StartButtonText => "НАЧАТЬ СБОРКУ";

    /// <summary>
    /// Makes sure the status text carries an InputPromptText, which SetBalanceStatus prefers for
    /// its texts with input tokens, and caches feedback defaults before creating the overlay and
    /// hiding the window.
    /// </summary>
    private void Start()
    {
        if (balanceStatusText != null)
        {
            balanceStatusPrompt = balanceStatusText.GetComponent<InputPromptText>();
            if (balanceStatusPrompt == null)
            {
                balanceStatusPrompt = balanceStatusText.gameObject.AddComponent<InputPromptText>();
            }
        }
        CacheFeedbackDefaults();
        startOverlay = MinigameStartOverlay.Create(balancePanel, balanceTitle);
        balanceWindow.SetActive(false);
    }

    private void Update()
    {
        if (!isBalancing)
        {
            return;
        }

        // While waiting, the player first has to release the primary action and then press it
        // again; only that new press starts balancing.
        if (isWaitingForStart)
        {
            if (waitForStartInputRelease)
            {
                if (!InputS.IsPrimaryActionHeld())
                {
                    waitForStartInputRelease = false;
                }
                return;
            }
            if (InputS.WasPrimaryActionPressed())
            {
                BeginBalancing();
            }
            return;
        }

        Vector2 navigationInput = InputS.GetHeldNavigationDirection();
        // Only the horizontal axis steers. Physics uses scaled deltaTime, while the wobble and
        // shake noise sample unscaled time.
        AdvanceBalance(navigationInput.x, Time.deltaTime);
    }

    /// <summary>
    /// ResetSession runs whether or not CraftUI was still open for this client, so input is
    /// unblocked when the object is destroyed.
    /// </summary>
    protected override void OnDestroy()
    {
        if (CraftUI.I != null)
        {
            CraftUI.I.Close(this);
        }

        ResetSession();
        base.OnDestroy();
    }

    /// <summary>
    /// Fails when the target is null or busy, or when there is no CraftUI. An earlier session is
    /// closed first, and input is blocked before CraftUI.Open, so on failure ResetSession unblocks
    /// it and clears the workbench again.
    /// </summary>
    public bool Open(Workbench target)
    {
        if (target == null || target.IsBusy || CraftUI.I == null)
        {
            return false;
        }
        if (workbench != null)
        {
            Close();
        }

        workbench = target;
        isBalancing = false;
        balanceWindow.SetActive(false);
        SetPlayerInputBlocked(true);

        if (CraftUI.I.Open(this))
        {
            return true;
        }

        ResetSession();
        return false;
    }

    public void Close()
    {
        Close(null);
    }

    /// <summary>
    /// A null target closes whatever session is bound; a non-null target closes only its own
    /// session. When CraftUI shows this client, closing goes through CraftUI; otherwise the session
    /// is reset directly.
    /// </summary>
    public void Close(Workbench target)
    {
        if (target != null && workbench != target)
        {
            return;
        }

        if (CraftUI.I != null && CraftUI.I.IsOpenFor(this))
        {
            CraftUI.I.Close(this);
        }
        else
        {
            ResetSession();
        }
    }

    public bool CanStart(CraftRecipe recipe)
    {
        return workbench != null && workbench.CanStart(recipe);
    }

    public bool TryStart(CraftRecipe recipe)
    {
        return workbench != null && workbench.TryStart(recipe);
    }

    /// <summary>
    /// Called after a craft has started. If the workbench is missing or not busy, or the recipe is
    /// null, the session is torn down instead of opening the minigame.
    /// </summary>
    public void OnCraftStarted(CraftRecipe recipe)
    {
        if (workbench == null || !workbench.IsBusy || recipe == null)
        {
            ResetSession();
            return;
        }

        balanceWindow.SetActive(true);
        isBalancing = true;
        isWaitingForStart = true;
        waitForStartInputRelease = true;
        wasInsideZone = true;
        markerPosition = 0.5f;
        // Random sign: the marker starts drifting left or right with equal chance, and
        // driftDirection follows it.
        markerVelocity = Random.value < 0.5f ? -initialDriftSpeed : initialDriftSpeed;
        driftDirection = Mathf.Sign(markerVelocity);
        balanceTime = 0f;
        sessionTime = 0f;
        insideZoneTime = 0f;
        outsideZoneTime = 0f;
        zoneExitCount = 0;
        resultItem = recipe.Result;
        // Selects a row of Perlin noise so each session wobbles differently; the panel shake
        // samples rows 17 and 53 further along the same seed.
        wobbleSeed = Random.Range(0f, 100f);
        zoneExitKickTimeRemaining = 0f;
        dangerTickTimer = 0f;
        CacheFeedbackDefaults();
        ResetVisualFeedback();
        balanceTitle.text = "СБОРКА: " + recipe.Result.Title;
        SetBalanceStatus("Нажмите {input:Confirm} или {input:Confirm_Info}, чтобы начать");
        MinigameStartOverlay.SetVisible(startOverlay, true);
        RefreshSuccessZone();
        RefreshMarker();
        RefreshProgress();
        // Passes Close as a callback, so leaving the window through navigation ends the whole
        // session.
        UIKeyboardNavigation.Open(this, balanceWindow, Close, null, false);
    }

    /// <summary>
    /// Ignored unless a session is active and still waiting for its start press.
    /// </summary>
    private void BeginBalancing()
    {
        if (!isBalancing || !isWaitingForStart)
        {
            return;
        }
        isWaitingForStart = false;
        MinigameStartOverlay.SetVisible(startOverlay, false);
        SetBalanceStatus("Удерживайте стрелку в золотой зоне {input:NavigateLeft} / {input:NavigateRight}");
    }

    public void OnCraftUIClosed()
    {
        ResetSession();
    }

    /// <summary>
    /// Steps the simulation by one frame. It does nothing when idle, while waiting for the start
    /// press, or when deltaTime is not positive. Input is clamped to -1..1.
    /// </summary>
    public void AdvanceBalance(float input, float deltaTime)
    {
        if (!isBalancing || isWaitingForStart || deltaTime <= 0f)
        {
            return;
        }

        float controlInput = Mathf.Clamp(input, -1f, 1f);
        sessionTime += deltaTime;

        // PerlinNoise returns roughly 0..1, and the remap centers it on -1..1 so the wobble pushes
        // both ways.
        float perlinWobble = Mathf.PerlinNoise(wobbleSeed, Time.unscaledTime * wobbleFrequency) * 2f - 1f;
        float centeredMarkerPosition = markerPosition - 0.5f;
        // Within 0.005 of the center the direction comes from the velocity instead. If both are
        // that small, the previous direction is kept.
        if (Mathf.Abs(centeredMarkerPosition) > 0.005f)
        {
            driftDirection = Mathf.Sign(centeredMarkerPosition);
        }
        else if (Mathf.Abs(markerVelocity) > 0.005f)
        {
            driftDirection = Mathf.Sign(markerVelocity);
        }

        // Example: at position 0.6 with instability 1.1 the offset term is 0.11, and a drift of
        // +0.2 makes 0.31 of outward acceleration.
        float instabilityForce =
            (centeredMarkerPosition * instability) +
            (driftDirection * minimumDriftForce);

        // Full left input contributes -1.35 with the default controlAcceleration, which outweighs
        // the 0.31 outward force from that example.
        float acceleration =
            (controlInput * controlAcceleration) +
            instabilityForce +
            (perlinWobble * wobbleStrength);
        markerVelocity += acceleration * deltaTime;

        // Damping runs after the acceleration and before the speed clamp, so the clamp has the
        // final word.
        markerVelocity = Mathf.MoveTowards(markerVelocity, 0f, velocityDamping * deltaTime);
        markerVelocity = Mathf.Clamp(markerVelocity, -maximumMarkerSpeed, maximumMarkerSpeed);

        markerPosition += markerVelocity * deltaTime;
        // Reaching either end pins the marker there and kills its velocity, so it does not keep
        // pressing outward.
        if (markerPosition <= 0f || markerPosition >= 1f)
        {
            markerPosition = Mathf.Clamp01(markerPosition);
            markerVelocity = 0f;
        }

        bool isInsideZone = IsMarkerInsideZone();
        if (isInsideZone)
        {
            insideZoneTime += deltaTime;
            // Balance grows at real time rate while inside the zone, capped at the duration.
            balanceTime = Mathf.Min(BalanceDuration, balanceTime + deltaTime);
            dangerTickTimer = 0f;

            if (!wasInsideZone)
            {
                SetBalanceStatus("Баланс восстановлен — удерживайте позицию");
            }
        }
        else
        {
            outsideZoneTime += deltaTime;

            // Counted once per exit, on the first outside frame; the shake kick and tick countdown
            // are armed at the same moment.
            if (wasInsideZone)
            {
                zoneExitCount++;
                SetBalanceStatus("Баланс уходит — верните стрелку в золотую зону!");
                zoneExitKickTimeRemaining = zoneExitKickDuration;
                dangerTickTimer = Mathf.Max(0.05f, dangerTickInterval);
            }

            // Example: 3 seconds of balance, decay 1.25 and a 0.1 second frame leave 2.875
            // seconds.
            balanceTime = Mathf.Max(0f, balanceTime - BalanceDecaySpeed * deltaTime);
            UpdateDangerTick(deltaTime);
        }

        // Stored before the refreshes, so the next frame compares against this frame's state.
        wasInsideZone = isInsideZone;
        RefreshMarker();
        RefreshProgress();
        RefreshBalanceFeedback(isInsideZone, deltaTime);

        // Checked after the refreshes, so the bar is drawn full on the completing frame.
        if (balanceTime >= BalanceDuration)
        {
            CompleteBalance();
        }
    }

    /// <summary>
    /// The score is taken before the storage check. Without room for the result, progress drops to
    /// zero and isBalancing stays true, so the player has to fill the bar again.
    /// </summary>
    private void CompleteBalance()
    {
        float qualityScore = GetCurrentQualityScore();
        if (workbench == null || SingletonMono<Storage>.I == null || !SingletonMono<Storage>.I.CanAdd(resultItem, 1))
        {
            balanceTime = 0f;
            SetBalanceStatus("В хранилище нет места для результата");
            ResetContinuousFeedback();
            RefreshProgress();
            return;
        }

        // Stops Update from stepping the simulation; the workbench stays bound until
        // FinalizeCraft.
        isBalancing = false;
        SetBalanceStatus("СБОРКА ЗАВЕРШЕНА!");
        ResetContinuousFeedback();
        PlaySound(SoundID.WorkbenchWin);
        StartCoroutine(CompletionPulse());

        var resultData = new MinigameResultData(
            ForgeMinigameType.Workbench,
            resultItem,
            qualityScore,
            new List<MinigameResultStat>
            {
                new MinigameResultStat("Время прохождения", $"{sessionTime:0.0} сек"),
                new MinigameResultStat("В золотой зоне", $"{insideZoneTime:0.0} сек"),
                new MinigameResultStat("Вне золотой зоны", $"{outsideZoneTime:0.0} сек"),
                new MinigameResultStat("Срывы баланса", zoneExitCount.ToString())
            });
        StartCoroutine(ShowResultsAfterCompletion(resultData, qualityScore));
    }

    /// <summary>
    /// The boundary is inclusive: a marker exactly half a zone width from the center counts as
    /// inside.
    /// </summary>
    private bool IsMarkerInsideZone()
    {
        float halfZoneWidth = SuccessZoneWidth * 0.5f;
        return Mathf.Abs(markerPosition - 0.5f) <= halfZoneWidth;
    }

    private void SetBalanceStatus(string value)
    {
        if (balanceStatusPrompt != null)
        { balanceStatusPrompt.SetText(value); return; }
        if (balanceStatusText != null) balanceStatusText.text = value;
    }

    /// <summary>
    /// Sets the zone's horizontal anchors from the width, its vertical anchors to 0.1..0.9, and
    /// zero offsets so the rect matches its anchors exactly.
    /// </summary>
    private void RefreshSuccessZone()
    {
        float halfZoneWidth = SuccessZoneWidth * 0.5f;
        successZone.anchorMin = new Vector2(0.5f - halfZoneWidth, 0.1f);
        successZone.anchorMax = new Vector2(0.5f + halfZoneWidth, 0.9f);
        successZone.offsetMin = Vector2.zero;
        successZone.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Point-anchors the marker at markerPosition along the parent's width, with a fixed offset and
    /// size.
    /// </summary>
    private void RefreshMarker()
    {
        marker.anchorMin = new Vector2(markerPosition, 0.5f);
        marker.anchorMax = new Vector2(markerPosition, 0.5f);
        marker.anchoredPosition = new Vector2(0f, 48f);
        marker.sizeDelta = new Vector2(50f, 52f);
    }

    private void RefreshProgress()
    {
        float ratio = BalanceDuration > 0f ? Mathf.Clamp01(balanceTime / BalanceDuration) : 0f;
        progressFill.fillAmount = ratio;
        balanceProgressText.text = $"БАЛАНС  {balanceTime:0.0}/{BalanceDuration:0.0} СЕК";
    }

    /// <summary>
    /// Example: a 5 second duration finished in 8 seconds of session time scores 5/8 = 0.625.
    /// Session time only reaches the duration if the marker never leaves the zone, which scores 1.
    /// </summary>
    private float GetCurrentQualityScore()
    {
        return Mathf.Clamp01(BalanceDuration / Mathf.Max(BalanceDuration, sessionTime));
    }

    /// <summary>
    /// A countdown that restarts whenever it runs out and is cleared once balance reaches zero.
    /// </summary>
    private void UpdateDangerTick(float deltaTime)
    {
        if (balanceTime <= 0f)
        {
            dangerTickTimer = 0f;
            return;
        }

        dangerTickTimer -= deltaTime;
        if (dangerTickTimer > 0f)
        {
            return;
        }

        dangerTickTimer = Mathf.Max(0.05f, dangerTickInterval);
    }

    private void RefreshBalanceFeedback(bool isInsideZone, float deltaTime)
    {
        if (!feedbackDefaultsCached) CacheFeedbackDefaults();

        float progress = Mathf.Clamp01(balanceTime / BalanceDuration);
        // Maps progress onto 0..1 starting at holdShakeStartProgress; below that threshold the
        // result is zero.
        float hold = Mathf.InverseLerp(holdShakeStartProgress, 1f, progress);

        if (balancePanel != null)
        {
            float holdShakeStrength = maximumHoldShakeStrength * hold;
            if (zoneExitKickTimeRemaining > 0f)
            {
                // Example: 0.09 seconds left of a 0.18 second kick adds half of
                // zoneExitKickStrength, so 5 with the default of 10.
                float exit = Mathf.Clamp01(zoneExitKickTimeRemaining / Mathf.Max(0.01f, zoneExitKickDuration));
                holdShakeStrength += zoneExitKickStrength * exit;
                zoneExitKickTimeRemaining = Mathf.Max(0f, zoneExitKickTimeRemaining - deltaTime);
            }

            float noiseTime = Time.unscaledTime * holdShakeFrequency;
            Vector2 panelOffset = new Vector2(
                Mathf.PerlinNoise(wobbleSeed + 17f, noiseTime) * 2f - 1f,
                Mathf.PerlinNoise(wobbleSeed + 53f, noiseTime) * 2f - 1f);
            // The offset is always applied to the cached start position, so the shake never adds
            // up across frames.
            balancePanel.anchoredPosition = balancePanelStartPosition + (panelOffset * holdShakeStrength * ScreenShakeStrengthMultiplier);

            // Normalized by the largest possible sum of hold and kick strength, with a divisor of
            // at least 1: with 4 and 10, a strength of 7 vibrates at 0.5.
            GamepadVibration.PlayMinigameShake(holdShakeStrength / Mathf.Max(
                1f,
                maximumHoldShakeStrength + zoneExitKickStrength), 0.08f);
        }

        if (progressFill != null)
            progressFill.color = isInsideZone ? progressFillStartColor : balanceLossColor;

        UpdateTensionSound(hold);
    }

    /// <summary>
    /// Silent while intensity is zero. Otherwise the loop is started once, if the sound exists, and
    /// later frames only change its volume and pitch.
    /// </summary>
    private void UpdateTensionSound(float intensity)
    {
        intensity = Mathf.Clamp01(intensity);
        if (intensity <= 0f)
        {
            StopTensionSound();
            return;
        }

        SoundManager soundManager = SoundManager.I;
        if (soundManager == null) return;

        float volume = tensionLoopMaximumVolume * intensity;
        float pitch = Mathf.Lerp(tensionLoopMinimumPitch, tensionLoopMaximumPitch, intensity);
        if (!isTensionLoopPlaying)
        {
            if (!soundManager.HasSound(SoundID.WorkbenchTensionLoop)) return;
            isTensionLoopPlaying = soundManager.StartLoopingSound(SoundID.WorkbenchTensionLoop, volume, pitch);
            return;
        }

        soundManager.SetLoopingSoundParameters(volume, pitch);
    }

    private void StopTensionSound()
    {
        if (!isTensionLoopPlaying) return;
        if (SoundManager.I != null) SoundManager.I.StopLoopingSound();
        isTensionLoopPlaying = false;
    }

    /// <summary>
    /// Scales the panel along a sine arch, from 1 to completionPulseScale and back, over unscaled
    /// time, then restores the cached scale exactly.
    /// </summary>
    private IEnumerator CompletionPulse()
    {
        if (balancePanel == null) yield break;

        float duration = Mathf.Max(0.01f, completionPulseDuration);
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            float pulse = Mathf.Sin(elapsed / duration * Mathf.PI);
            float scale = Mathf.Lerp(1f, completionPulseScale, pulse);
            balancePanel.localScale = balancePanelStartScale * scale;
            yield return null;
        }

        balancePanel.localScale = balancePanelStartScale;
    }

    /// <summary>
    /// Runs once. Falls back to the first child of balanceWindow when no panel is assigned.
    /// </summary>
    private void CacheFeedbackDefaults()
    {
        if (feedbackDefaultsCached) return;

        if (balancePanel == null && balanceWindow != null && balanceWindow.transform.childCount > 0)
            balancePanel = balanceWindow.transform.GetChild(0) as RectTransform;

        if (balancePanel != null)
        {
            balancePanelStartPosition = balancePanel.anchoredPosition;
            balancePanelStartScale = balancePanel.localScale;
        }

        if (progressFill != null)
            progressFillStartColor = progressFill.color;

        feedbackDefaultsCached = true;
    }

    /// <summary>
    /// Resets per-frame effects: the kick, the tick timer, the tension loop, the panel position and
    /// the fill color. The panel scale is left alone.
    /// </summary>
    private void ResetContinuousFeedback()
    {
        zoneExitKickTimeRemaining = 0f;
        dangerTickTimer = 0f;
        StopTensionSound();
        if (balancePanel != null) balancePanel.anchoredPosition = balancePanelStartPosition;
        if (progressFill != null) progressFill.color = progressFillStartColor;
    }

    /// <summary>
    /// Also restores the panel scale, which CompletionPulse may have left mid-animation when it was
    /// stopped.
    /// </summary>
    private void ResetVisualFeedback()
    {
        if (!feedbackDefaultsCached) CacheFeedbackDefaults();
        ResetContinuousFeedback();
        if (balancePanel != null) balancePanel.localScale = balancePanelStartScale;
    }

    private static void PlaySound(SoundID soundId, float volume = 1f)
    {
        if (SoundManager.I != null && SoundManager.I.HasSound(soundId))
        {
            SoundManager.I.PlaySound(soundId, volume);
        }
    }

    /// <summary>
    /// The delay uses realtime. The craft is completed when the result window's callback runs, or
    /// at once when there is no result window.
    /// </summary>
    private IEnumerator ShowResultsAfterCompletion(MinigameResultData resultData, float qualityScore)
    {
        yield return new WaitForSecondsRealtime(completionDelay);
        UIKeyboardNavigation.Close(this);
        balanceWindow.SetActive(false);

        if (MinigameResultWindow.I != null)
            MinigameResultWindow.I.Show(resultData, () => FinalizeCraft(qualityScore));
        else
            FinalizeCraft(qualityScore);
    }

    /// <summary>
    /// CompleteCraft runs only if the workbench is still busy; the session is reset either way.
    /// </summary>
    private void FinalizeCraft(float qualityScore)
    {
        if (workbench != null && workbench.IsBusy) workbench.CompleteCraft(qualityScore);
        ResetSession();
    }

    /// <summary>
    /// Stops the pending pulse and result coroutines first, so none of them acts on a session that
    /// has already ended.
    /// </summary>
    private void ResetSession()
    {
        StopAllCoroutines();
        isBalancing = false;
        isWaitingForStart = false;
        waitForStartInputRelease = false;
        UIKeyboardNavigation.Close(this);
        ResetVisualFeedback();
        if (balanceWindow != null) balanceWindow.SetActive(false);
        MinigameStartOverlay.SetVisible(startOverlay, false);
        workbench = null;
        resultItem = null;
        SetPlayerInputBlocked(false);
    }

    private static void SetPlayerInputBlocked(bool blocked)
    {
        if (PlayerInputController.I != null) PlayerInputController.I.SetBlockInput(blocked, true);
        if (blocked && CharacterMain.I != null) CharacterMain.I.Stop();
    }
}
