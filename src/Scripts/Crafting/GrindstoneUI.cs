/*
 * Runs the grindstone sharpening minigame, in which a cursor sweeps a ring of coloured segments
 * and the player holds the primary action or the on-screen hold button while the cursor is in
 * green, releases it in red, and may do either in yellow. Open passes the station to CraftUI,
 * which calls back through the ICraftUIClient members. OnCraftStarted builds the ring, randomises
 * the zones and waits for a fresh press before BeginSharpening starts the sweep. Each Update then
 * samples the cursor's zone and feeds input scoring, feedback, status text and bars. Once enough
 * green hold time builds up, CompleteAfterFeedback shows the results and FinalizeCraft completes
 * the craft, while ResetSession is the shared teardown for every exit.
 */
using System.Collections;
using System.Collections.Generic;
using Core.Foundation;
using Core.Infrastructure.Foundation;
using GamePlay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class GrindstoneUI : Singleton<GrindstoneUI>, ICraftUIClient
{
    /// <summary>
    /// Immutable result of SampleAngle that carries only the zone under an angle.
    /// </summary>
    private readonly struct ZoneSample
    {
        public CursorZone Zone { get; }
        public ZoneSample(CursorZone zone) { Zone = zone; }
    }

    private enum CursorZone { Red = 0, Yellow = 1, Green = 2 }

    /// <summary>
    /// Scales the Perlin offset in ApplyShake, so the panel moves up to twice the shake strength in
    /// UI units.
    /// </summary>
    private const float ScreenShakeStrengthMultiplier = 2f;

    [Header("Static Window")]
    [SerializeField] private GameObject sharpenWindow;
    [SerializeField] private RectTransform circularScaleRoot;
    [SerializeField] private TMP_Text sharpenTitle;
    [SerializeField] private TMP_Text statusText;
    [SerializeField] private TMP_Text progressText;
    [SerializeField] private TMP_Text mistakeText;
    [SerializeField] private Image progressFill;
    [SerializeField] private GrindstoneHoldButton holdButton;
    [SerializeField] private Button holdButtonSelectable;

    [Header("Feedback")]
    [SerializeField] private RectTransform feedbackPanel;
    [SerializeField, Min(0f)] private float correctShakeStrength = 1.75f;
    /// <summary>
    /// Besides driving the panel shake, this value is the divisor that normalises gamepad vibration
    /// in ApplyShake.
    /// </summary>
    [SerializeField, Min(0f)] private float wrongShakeStrength = 13f;
    [SerializeField, Min(1f)] private float shakeFrequency = 28f;
    [Header("Hold Audio")]
    [SerializeField] private AudioSource holdLoopSource;
    [SerializeField] private SoundID correctHoldSound = SoundID.WorkbenchZoneEnter;
    [SerializeField, Range(0.01f, 5f)] private float correctHoldPitch = 1f;
    [SerializeField] private SoundID wrongHoldSound = SoundID.WorkbenchZoneExit;
    [SerializeField, Range(0.01f, 5f)] private float wrongHoldPitch = 1f;
    [SerializeField, Range(0f, 1f)] private float correctSoundVolume = 0.55f;
    [SerializeField, Range(0f, 1f)] private float wrongSoundVolume = 0.9f;
    [Header("Audio")]
    [SerializeField] private SoundID rotationLoopSound = SoundID.GrindstoneNormal;
    [SerializeField, Range(0f, 1f)] private float rotationLoopVolume = 0.45f;
    [SerializeField, Range(0.01f, 3f)] private float rotationLoopPitch = 1f;
    [SerializeField] private SoundID victorySound = SoundID.GrindstoneWin;
    [SerializeField, Range(0f, 1f)] private float victorySoundVolume = 0.9f;

    [Header("Dynamic Circular Scale")]
    [SerializeField, Range(60, 240)] private int ringSegmentCount = 144;
    [SerializeField, Min(20f)] private float ringRadius = 176f;
    [SerializeField] private Vector2 ringSegmentSize = new Vector2(8f, 28f);

    [Header("Cursor")]
    [SerializeField, Min(1f)] private float cursorWidth = 16f;
    [SerializeField, Min(1f)] private float cursorHeight = 40f;
    [SerializeField] private Color cursorColor = new Color(1f, 0.31f, 0.16f);
    /// <summary>
    /// Seconds of unscaled real time between the victory feedback and the result window.
    /// </summary>
    [SerializeField, Min(0f)] private float completionDelay = 0.75f;
    /// <summary>
    /// Filled once by EnsureCircularScale and reused for every later session.
    /// </summary>
    private readonly List<Image> ringSegments = new List<Image>();

    private static readonly Color RedColor = new Color(0.49f, 0.16f, 0.16f);
    private static readonly Color GreenColor = new Color(0.31f, 0.76f, 0.38f);
    private static readonly Color YellowColor = new Color(0.92f, 0.7f, 0.2f);
    private static readonly Color TextColor = new Color(0.94f, 0.86f, 0.69f);
    /// <summary>
    /// Returned by Recipes when no station is attached, so callers never receive null.
    /// </summary>
    private static readonly IReadOnlyList<CraftRecipe> NoRecipes = new List<CraftRecipe>();

    private Grindstone grindstone;
    private Item resultItem;
    private RectTransform cursor;
    private GrindstoneMinigameSettings settings;
    private bool isSharpening;
    private bool isWaitingForStart;
    /// <summary>
    /// Set at craft start so that the press which started the craft cannot also dismiss the start
    /// overlay, and cleared once the action is released.
    /// </summary>
    private bool waitForStartInputRelease;
    private bool isCompleting;
    /// <summary>
    /// Makes a continuous hold inside red count as one mistake instead of one per frame.
    /// </summary>
    private bool wasHeldInRed;
    /// <summary>
    /// After BeginSharpening the starting key may still be down, so keyboard hold is ignored until
    /// it is released once.
    /// </summary>
    private bool waitForInteractionKeyRelease;
    private bool isRotationLoopPlaying;
    private bool isHoldLoopPlaying;
    private bool holdLoopIsWrong;
    /// <summary>
    /// Makes one pass of the cursor through green without holding count as a single missed-green
    /// mistake.
    /// </summary>
    private bool wasMissingGreen;
    /// <summary>
    /// Angular offset in degrees of the first green zone centre, randomised per session.
    /// </summary>
    private float zonePhase;
    private float cursorAngle;
    /// <summary>
    /// Seconds held while in green, clamped to settings.RequiredGreenHoldTime.
    /// </summary>
    private float greenProgress;
    /// <summary>
    /// Starts at 1 each session and is lowered only through the settings penalty methods.
    /// </summary>
    private float qualityScore;
    private float feedbackNoiseSeed;
    private int mistakeCount;
    private int redPressMistakeCount;
    private int missedGreenMistakeCount;
    /// <summary>
    /// Rest position of the feedback panel, restored whenever shaking stops.
    /// </summary>
    private Vector2 feedbackPanelStartPosition;
    private GameObject startOverlay;

    public IReadOnlyList<CraftRecipe> Recipes => grindstone != null ? grindstone.Recipes : NoRecipes;
    public string WindowTitle => "ТОЧИЛЬНЫЙ КРУГ";
    public string WindowSubtitle => "Выберите предмет, который нужно заточить";
    public string ReadyStatusText => "Зажимайте в зелёном и отпускайте в красном. Жёлтый — безопасный допуск";
    public string StartButtonText => "НАЧАТЬ ЗАТОЧКУ";

    /// <summary>
    /// Caches the panel before the start overlay is created on it, and hides the sharpening window
    /// until a craft actually begins.
    /// </summary>
    private void Start()
    {
        CacheFeedbackPanel();
        startOverlay = MinigameStartOverlay.Create(feedbackPanel, sharpenTitle);
        sharpenWindow.SetActive(false);
    }

    private void Update()
    {
        // Nothing runs outside a session, and nothing runs once completion has started, which also
        // keeps the completion coroutine from being started twice.
        if (!isSharpening || isCompleting) return;
        if (isWaitingForStart)
        {
            // The overlay stays up until the action is released and then pressed again.
            if (waitForStartInputRelease)
            {
                if (!InputS.IsPrimaryActionHeld()) waitForStartInputRelease = false;
                return;
            }
            if (InputS.WasPrimaryActionPressed()) BeginSharpening();
            return;
        }

        // Uses unscaled time so that the cursor and hold timing keep running when Time.timeScale
        // is changed.
        float dt = Time.unscaledDeltaTime;
        // The angle wraps into 0..360, for example 359 + 90 deg/s × 0.02 s = 360.8, which becomes
        // 0.8.
        cursorAngle = Mathf.Repeat(cursorAngle + settings.CursorSpeed * dt, 360f);
        RefreshCursor();
        bool isHeld = InputS.IsPrimaryActionHeld();
        // The keyboard or primary hold is suppressed until released, but the on-screen hold button
        // is ORed in afterwards and is not gated.
        if (waitForInteractionKeyRelease)
        {
            if (!isHeld) waitForInteractionKeyRelease = false;
            isHeld = false;
        }
        isHeld |= holdButton.IsHeld;
        ZoneSample sample = SampleAngle(cursorAngle);
        ApplyInput(isHeld, sample, dt);
        RefreshFeedback(isHeld, sample);
        RefreshStatus(isHeld, sample);
        RefreshBars();
        // StartCoroutine runs the coroutine synchronously up to its first yield, which sets
        // isCompleting and so stops later Updates. It also runs its storage check at that moment.
        if (greenProgress >= settings.RequiredGreenHoldTime) StartCoroutine(CompleteAfterFeedback());
    }

    protected override void OnDestroy()
    {
        // Detaches from CraftUI before tearing down, and the teardown cancels any craft in
        // progress.
        if (CraftUI.I != null) CraftUI.I.Close(this);
        ResetSession(true);
        base.OnDestroy();
    }

    /// <summary>
    /// Rejects a null or busy station and a missing CraftUI. It closes any station already attached
    /// and blocks player input before asking CraftUI to open. If CraftUI refuses, it resets without
    /// cancelling and unblocks input.
    /// </summary>
    public bool Open(Grindstone target)
    {
        if (target == null || target.IsBusy || CraftUI.I == null) return false;
        if (grindstone != null) Close();
        grindstone = target;
        sharpenWindow.SetActive(false);
        SetPlayerInputBlocked(true);
        if (CraftUI.I.Open(this)) return true;
        ResetSession(false);
        return false;
    }

    public void Close() => Close(null);
    /// <summary>
    /// A call for a different station is ignored. While CraftUI has this client open, closing goes
    /// through CraftUI rather than resetting here; otherwise the session resets and its craft is
    /// cancelled.
    /// </summary>
    public void Close(Grindstone target)
    {
        if (target != null && grindstone != target) return;
        if (CraftUI.I != null && CraftUI.I.IsOpenFor(this)) { CraftUI.I.Close(this); return; }
        ResetSession(true);
    }

    public bool CanStart(CraftRecipe recipe) => grindstone != null && grindstone.CanStart(recipe);
    public bool TryStart(CraftRecipe recipe) => grindstone != null && grindstone.TryStart(recipe);

    public void OnCraftStarted(CraftRecipe recipe)
    {
        // A craft must already be running on the station, otherwise the session is torn down and
        // the craft cancelled.
        if (grindstone == null || !grindstone.IsBusy || recipe == null)
        {
            ResetSession(true);
            return;
        }
        StopHoldSound();
        EnsureCircularScale();
        // Settings are read once per session and used by sampling, scoring and the bars until the
        // reset.
        settings = grindstone.MinigameSettings;
        isSharpening = true;
        isWaitingForStart = true;
        waitForStartInputRelease = true;
        isCompleting = false;
        wasHeldInRed = false;
        wasMissingGreen = false;
        waitForInteractionKeyRelease = false;
        // The zone layout and the cursor start are independent, so the cursor may start inside a
        // green zone.
        zonePhase = Random.Range(0f, 360f);
        cursorAngle = Random.Range(0f, 360f);
        greenProgress = 0f;
        qualityScore = 1f;
        feedbackNoiseSeed = Random.Range(0f, 1000f);
        mistakeCount = 0;
        redPressMistakeCount = 0;
        missedGreenMistakeCount = 0;
        resultItem = recipe.Result;
        // The panel's rest position is re-read here, after the previous session restored it, and
        // then reapplied.
        CacheFeedbackPanel();
        RestoreFeedbackPanelPosition();
        holdButton.ResetHold();
        holdButtonSelectable.interactable = true;
        sharpenWindow.SetActive(true);
        sharpenTitle.text = "ЗАТОЧКА: " + recipe.Result.Title;
        statusText.text = "Нажмите E или Space, чтобы начать заточку";
        statusText.color = TextColor;
        MinigameStartOverlay.SetVisible(startOverlay, true);
        RefreshRing();
        RefreshCursor();
        RefreshBars();
        SetPlayerInputBlocked(true);
        // Keyboard navigation focuses the hold button, and cancel is given a no-op handler so it
        // does not close the window.
        UIKeyboardNavigation.Open(this, sharpenWindow, IgnoreCancel, holdButtonSelectable, false);
    }

    private void BeginSharpening()
    {
        if (!isSharpening || !isWaitingForStart) return;
        isWaitingForStart = false;
        // Without this flag, the key that just started the sweep would immediately count as
        // holding.
        waitForInteractionKeyRelease = true;
        MinigameStartOverlay.SetVisible(startOverlay, false);
        statusText.text = "Зелёный — зажать, красный — отпустить, жёлтый — допуск";
        statusText.color = TextColor;
        StartRotationSound();
    }

    public void OnCraftUIClosed() => ResetSession(false);

    /// <summary>
    /// Builds the ring only when it does not exist yet. Segment i sits at i×360/count degrees
    /// clockwise from the top, since x uses sin and y uses cos, and it is rotated by -angle so it
    /// points outward. With 144 segments each step is 2.5°, and segment 36 lands at (radius, 0).
    /// The cursor is a full-size child rotated as a whole, with its marker at the top, so a
    /// rotation of -cursorAngle places it on the same angle convention as the segments.
    /// </summary>
    private void EnsureCircularScale()
    {
        if (ringSegments.Count > 0 && cursor != null) return;
        ringSegments.Clear();
        int count = Mathf.Max(12, ringSegmentCount);
        float radius = Mathf.Max(20f, ringRadius);
        for (int i = 0; i < count; i++)
        {
            float angle = i * 360f / count;
            float radians = angle * Mathf.Deg2Rad;
            GameObject go = CreateUIObject(string.Format("Segment_{0:000}", i), circularScaleRoot);
            RectTransform rect = go.GetComponent<RectTransform>();
            SetRect(rect, ringSegmentSize, new Vector2(Mathf.Sin(radians) * radius, Mathf.Cos(radians) * radius));
            rect.localRotation = Quaternion.Euler(0f, 0f, -angle);
            Image image = go.AddComponent<Image>();
            image.color = RedColor;
            image.raycastTarget = false;
            ringSegments.Add(image);
        }
        cursor = CreateUIObject("Cursor", circularScaleRoot).GetComponent<RectTransform>();
        Stretch(cursor);
        GameObject marker = CreateUIObject("Marker", cursor);
        SetRect(marker.GetComponent<RectTransform>(), new Vector2(Mathf.Max(1f, cursorWidth), Mathf.Max(1f, cursorHeight)), new Vector2(0f, radius));
        Image markerImage = marker.AddComponent<Image>();
        markerImage.color = cursorColor;
        markerImage.raycastTarget = false;
    }

    /// <summary>
    /// When released, a miss counts once per green pass through wasMissingGreen. When held, green
    /// adds progress, yellow is neutral, and red applies the red penalty every frame, flagging only
    /// the first frame of a hold as a new mistake.
    /// </summary>
    private void ApplyInput(bool isHeld, ZoneSample sample, float deltaTime)
    {
        if (!isHeld)
        {
            wasHeldInRed = false;
            if (sample.Zone == CursorZone.Green)
            {
                if (!wasMissingGreen)
                {
                    mistakeCount++;
                    missedGreenMistakeCount++;
                    // The penalty math lives in the settings, and here it is applied only on the
                    // first frame of the pass.
                    qualityScore = settings.ApplyMissedGreenPenalty(qualityScore);
                }
                wasMissingGreen = true;
            }
            else wasMissingGreen = false;
            return;
        }
        wasMissingGreen = false;
        switch (sample.Zone)
        {
            case CursorZone.Green:
                // The clamp keeps progress from overshooting the completion threshold.
                greenProgress = Mathf.Min(settings.RequiredGreenHoldTime, greenProgress + deltaTime);
                wasHeldInRed = false;
                break;
            case CursorZone.Yellow:
                wasHeldInRed = false;
                break;
            case CursorZone.Red:
                bool isNewMistake = !wasHeldInRed;
                if (isNewMistake)
                {
                    mistakeCount++;
                    redPressMistakeCount++;
                }
                // The settings receive deltaTime and whether this is a new mistake, so the penalty
                // can scale with both the time spent in red and the count of mistakes.
                qualityScore = settings.ApplyRedPenalty(qualityScore, deltaTime, isNewMistake);
                wasHeldInRed = true;
                break;
        }
    }

    /// <summary>
    /// Green zones are spaced evenly from zonePhase, and each one is tested for green and then for
    /// its yellow margin. For example, with 2 zones, phase 30, width 20 and yellow 10, the centres
    /// are 30 and 210, and angle 45 is 15° from 30, which is over 10 but within 20, so it is
    /// Yellow. The first zone that matches decides the result.
    /// </summary>
    private ZoneSample SampleAngle(float angle)
    {
        float halfGreen = settings.GreenZoneWidth * 0.5f;
        for (int i = 0; i < settings.GreenZoneCount; i++)
        {
            float center = zonePhase + i * 360f / settings.GreenZoneCount;
            float delta = Mathf.Abs(Mathf.DeltaAngle(angle, center));
            if (delta <= halfGreen) return new ZoneSample(CursorZone.Green);
            if (delta <= halfGreen + settings.YellowToleranceWidth) return new ZoneSample(CursorZone.Yellow);
        }
        return new ZoneSample(CursorZone.Red);
    }

    /// <summary>
    /// Uses the same SampleAngle as gameplay, so the colours drawn are exactly the zones that get
    /// scored.
    /// </summary>
    private void RefreshRing()
    {
        for (int i = 0; i < ringSegments.Count; i++)
        {
            float angle = i * 360f / ringSegments.Count;
            ZoneSample sample = SampleAngle(angle);
            ringSegments[i].color = GetZoneColor(sample.Zone);
        }
    }

    private void RefreshCursor()
    {
        if (cursor == null) return;
        cursor.localRotation = Quaternion.Euler(0f, 0f, -cursorAngle);
    }

    private void RefreshStatus(bool isHeld, ZoneSample sample)
    {
        // Releasing over green is reported first as an error, ahead of the general released
        // messages.
        if (!isHeld && sample.Zone == CursorZone.Green)
        {
            statusText.text = "ОШИБКА — зажмите кнопку в зелёном!"; statusText.color = RedColor;
            return;
        }
        if (!isHeld)
        {
            statusText.text = sample.Zone == CursorZone.Green ? "ЗЕЛЁНАЯ ЗОНА — ЗАЖИМАЙТЕ!" : sample.Zone == CursorZone.Yellow ? "ЖЁЛТАЯ ЗОНА — приготовьтесь" : "Ждите зелёную зону";
            statusText.color = sample.Zone == CursorZone.Green ? GreenColor : sample.Zone == CursorZone.Yellow ? YellowColor : TextColor;
            return;
        }
        switch (sample.Zone)
        {
            case CursorZone.Green: statusText.text = "ТОЧИМ — максимальная точность!"; statusText.color = GreenColor; break;
            case CursorZone.Yellow: statusText.text = "ДОПУСК — прогресса и штрафа нет"; statusText.color = YellowColor; break;
            default: statusText.text = "ОШИБКА — отпустите кнопку!"; statusText.color = new Color(1f, 0.35f, 0.3f); break;
        }
    }

    private void RefreshFeedback(bool isHeld, ZoneSample sample)
    {
        // Releasing over green plays the wrong loop and the strong shake. Released elsewhere, or
        // held in yellow, silences the hold loop and resets the panel. Held in green or red
        // restarts the loop only when its wrong or correct kind changes, so the clip is not
        // restarted every frame.
        if (!isHeld && sample.Zone == CursorZone.Green)
        {
            if (!isHoldLoopPlaying || !holdLoopIsWrong)
            {
                StartHoldSound(true);
            }

            ApplyShake(wrongShakeStrength);
            return;
        }

        if (!isHeld)
        {
            StopHoldSound();
            RestoreFeedbackPanelPosition();
            return;
        }

        if (sample.Zone == CursorZone.Yellow)
        {
            StopHoldSound();
            RestoreFeedbackPanelPosition();
            return;
        }

        bool wrongMoment = sample.Zone == CursorZone.Red;
        if (!isHoldLoopPlaying || holdLoopIsWrong != wrongMoment)
        {
            StartHoldSound(wrongMoment);
        }

        float strength = wrongMoment ? wrongShakeStrength : correctShakeStrength;
        ApplyShake(strength);
    }

    /// <summary>
    /// Vibration intensity is the strength relative to wrongShakeStrength, so with the defaults a
    /// correct shake gives 1.75/13 ≈ 0.13 and a wrong one gives 1. The two Perlin samples are
    /// mapped to -1..1 and use different seed offsets so the axes move independently, which gives
    /// an offset of up to ±26 units at strength 13.
    /// </summary>
    private void ApplyShake(float strength)
    {
        strength = Mathf.Max(0f, strength);
        GamepadVibration.PlayMinigameShake(strength / Mathf.Max(1f, wrongShakeStrength), 0.08f);

        float t = Time.unscaledTime * shakeFrequency;
        Vector2 noise = new Vector2(
            Mathf.PerlinNoise(feedbackNoiseSeed + 17f, t) * 2f - 1f,
            Mathf.PerlinNoise(feedbackNoiseSeed + 53f, t) * 2f - 1f);

        if (feedbackPanel != null)
        {
            feedbackPanel.anchoredPosition =
                feedbackPanelStartPosition + noise * strength * ScreenShakeStrengthMultiplier;
        }
    }

    /// <summary>
    /// The hold loop is always stopped and reconfigured before playing. If the clip cannot be
    /// found, the loop is stopped and its state is marked as not playing.
    /// </summary>
    private void StartHoldSound(bool isWrong)
    {
        if (holdLoopSource == null) return;
        SoundManager sound = SoundManager.I;
        if (sound == null) return;

        SoundID soundId = isWrong ? wrongHoldSound : correctHoldSound;
        float volume = isWrong ? wrongSoundVolume : correctSoundVolume;
        float pitch = isWrong ? wrongHoldPitch : correctHoldPitch;
        if (!sound.TryGetClip(soundId, out AudioClip clip))
        {
            StopHoldSound();
            return;
        }

        holdLoopSource.Stop();
        holdLoopSource.clip = clip;
        holdLoopSource.volume = volume;
        holdLoopSource.pitch = pitch;
        holdLoopSource.loop = true;
        holdLoopSource.Play();
        isHoldLoopPlaying = true;
        holdLoopIsWrong = isWrong;
    }

    private void StopHoldSound()
    {
        if (holdLoopSource != null)
        {
            holdLoopSource.Stop();
            holdLoopSource.clip = null;
            holdLoopSource.loop = false;
        }

        isHoldLoopPlaying = false;
    }

    /// <summary>
    /// Records whether SoundManager actually started the loop, so that StopRotationSound calls
    /// StopLoopingSound only for a loop this class started.
    /// </summary>
    private void StartRotationSound()
    {
        SoundManager sound = SoundManager.I;
        if (sound == null || !sound.HasSound(rotationLoopSound))
        {
            isRotationLoopPlaying = false;
            return;
        }

        isRotationLoopPlaying = sound.StartLoopingSound(rotationLoopSound, rotationLoopVolume, rotationLoopPitch);
    }

    private void StopRotationSound()
    {
        if (!isRotationLoopPlaying) return;
        if (SoundManager.I != null) SoundManager.I.StopLoopingSound();
        isRotationLoopPlaying = false;
    }

    private void PlayVictorySound()
    {
        SoundManager sound = SoundManager.I;
        if (sound != null && sound.HasSound(victorySound)) sound.PlaySound(victorySound, victorySoundVolume);
    }

    private static Color GetZoneColor(CursorZone zone) => zone == CursorZone.Green ? GreenColor : zone == CursorZone.Yellow ? YellowColor : RedColor;

    /// <summary>
    /// Falls back to the parent of the ring root when no panel is assigned, and snapshots its
    /// current position as the rest point for shaking.
    /// </summary>
    private void CacheFeedbackPanel()
    {
        if (feedbackPanel == null && circularScaleRoot != null)
        {
            feedbackPanel = circularScaleRoot.parent as RectTransform;
        }

        if (feedbackPanel != null)
        {
            feedbackPanelStartPosition = feedbackPanel.anchoredPosition;
        }
    }

    private void RestoreFeedbackPanelPosition()
    {
        if (feedbackPanel != null)
        {
            feedbackPanel.anchoredPosition = feedbackPanelStartPosition;
        }
    }

    /// <summary>
    /// Progress is the green time over the required time, for example 1.5 / 3 = 0.5, which shows as
    /// 50%.
    /// </summary>
    private void RefreshBars()
    {
        float progress = Mathf.Clamp01(greenProgress / settings.RequiredGreenHoldTime);
        SetHorizontalFill(progressFill, progress);
        progressText.text = string.Format("ПРОГРЕСС  {0:0}%", progress * 100f);
        mistakeText.text = string.Format("ОШИБКИ  {0}", mistakeCount);
    }

    private IEnumerator CompleteAfterFeedback()
    {
        // Guards against re-entry, since the flag is set before any yield.
        if (isCompleting) yield break;
        isCompleting = true;
        StopHoldSound();
        StopRotationSound();
        holdButton.ResetHold();
        holdButtonSelectable.interactable = false;
        RestoreFeedbackPanelPosition();
        // If storage cannot take the result, completion is undone. Progress drops to 0.25 s short
        // of the goal, for example 3 becomes 2.75, so the player must hold green again briefly
        // before the next try, and the rotation sound restarts.
        if (grindstone == null || Storage.I == null || !Storage.I.CanAdd(resultItem, 1))
        {
            isCompleting = false;
            holdButtonSelectable.interactable = true;
            greenProgress = Mathf.Max(0f, settings.RequiredGreenHoldTime - 0.25f);
            statusText.text = "В хранилище нет места для острого меча"; statusText.color = RedColor;
            StartRotationSound();
            yield break;
        }
        PlayVictorySound();
        statusText.text = "ОСТРЫЙ МЕЧ ГОТОВ!"; statusText.color = GreenColor;
        List<MinigameResultStat> stats = new List<MinigameResultStat>
        {
            new MinigameResultStat("Всего ошибок", mistakeCount.ToString()),
            new MinigameResultStat("Нажатия в красной зоне", redPressMistakeCount.ToString()),
            new MinigameResultStat("Пропуски зелёной зоны", missedGreenMistakeCount.ToString())
        };
        var resultData = new MinigameResultData(
            ForgeMinigameType.Grindstone,
            resultItem,
            qualityScore,
            stats);
        // Real-time wait, so the delay is independent of Time.timeScale.
        yield return new WaitForSecondsRealtime(completionDelay);
        UIKeyboardNavigation.Close(this);
        sharpenWindow.SetActive(false);
        // The craft completes only when the result window invokes FinalizeCraft, or immediately
        // when no window exists.
        if (MinigameResultWindow.I != null)
        {
            MinigameResultWindow.I.Show(resultData, FinalizeCraft);
        }
        else
        {
            FinalizeCraft();
        }
    }
    private void FinalizeCraft()
    {
        // Passes the final quality and mistake count to the station only while its craft is still
        // running, and then resets without cancelling.
        if (grindstone != null && grindstone.IsBusy) grindstone.CompleteCraft(qualityScore, mistakeCount);
        ResetSession(false);
    }
    private void ResetSession(bool cancelCraft)
    {
        // Stopping coroutines first keeps a pending completion from finalising after the reset.
        // The station is captured before the field is cleared so that it can still be cancelled
        // below.
        StopAllCoroutines();
        UIKeyboardNavigation.Close(this);
        StopHoldSound();
        StopRotationSound();
        Grindstone activeStation = grindstone;
        isSharpening = false; isWaitingForStart = false; waitForStartInputRelease = false;
        isCompleting = false; wasHeldInRed = false; wasMissingGreen = false; waitForInteractionKeyRelease = false;
        grindstone = null; resultItem = null;
        RestoreFeedbackPanelPosition();
        if (holdButton != null) holdButton.ResetHold();
        if (sharpenWindow != null) sharpenWindow.SetActive(false);
        MinigameStartOverlay.SetVisible(startOverlay, false);
        if (cancelCraft && activeStation != null) activeStation.CancelCraft();
        SetPlayerInputBlocked(false);
    }

    /// <summary>
    /// Fills by stretching the right anchor to the amount and inset by 2 units. It hides the image
    /// near zero so that an empty bar leaves no sliver.
    /// </summary>
    private static void SetHorizontalFill(Image fill, float amount)
    {
        RectTransform rect = fill.rectTransform;
        fill.enabled = amount > 0.001f;
        rect.anchorMax = new Vector2(Mathf.Clamp01(amount), 1f);
        rect.offsetMax = new Vector2(-2f, -2f);
    }

    private static GameObject CreateUIObject(string name, Transform parent)
    {
        // The new object takes its parent's layer, and is parented without keeping world position
        // so that it adopts the parent's local space.
        GameObject go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        return go;
    }
    private static void SetRect(RectTransform rect, Vector2 size, Vector2 position)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
    }
    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
    /// <summary>
    /// Cancel handler for keyboard navigation that intentionally does nothing during the minigame.
    /// </summary>
    private static void IgnoreCancel() { }
    private static void SetPlayerInputBlocked(bool blocked)
    {
        // Forwards the block to the player input controller and, when blocking, also stops the
        // character.
        if (PlayerInputController.I != null) PlayerInputController.I.SetBlockInput(blocked, true);
        if (blocked && CharacterMain.I != null) CharacterMain.I.Stop();
    }
}
