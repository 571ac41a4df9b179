/*
 * Models a bellows minigame as a time-stepped simulation with no scene objects. A settings struct
 * sanitizes the tuning values, and a state class moves air, heat, heat zone, progress and quality
 * forward each time Advance is called. Input arrives through SetPumping: each press costs air
 * once, holding drains air, and running out locks pumping until air refills to a recovery level.
 * Pumping builds inertia that raises heat, and where heat sits against the working band decides
 * whether progress grows or shrinks or quality drains. Mistakes are counted on entering a bad
 * zone, on running out of air and on the fire dropping to the extinguish threshold.
 */
using UnityEngine;

public readonly struct BellowsMinigameSettings
{
    public float Duration { get; }
    public float InitialHeat { get; }
    public float WorkingHeatMinimum { get; }
    public float WorkingHeatMaximum { get; }
    public float HeatingRate { get; }
    public float CoolingRate { get; }
    public float AirDrainRate { get; }
    public float PumpPressAirCost { get; }
    public float AirRefillRate { get; }
    public float InertiaBuildDuration { get; }
    public float InertiaDecayDuration { get; }
    public float ExhaustionRecoveryAir { get; }
    public float ColdProgressLossPerSecond { get; }
    public float CoolingEntryQualityPenalty { get; }
    public float OverheatEntryQualityPenalty { get; }
    public float OverheatQualityLossPerSecond { get; }
    public float ExtinguishThreshold { get; }

    public BellowsMinigameSettings(
        float duration,
        float initialHeat,
        float workingHeatMinimum,
        float workingHeatMaximum,
        float heatingRate,
        float coolingRate,
        float airDrainRate,
        float pumpPressAirCost,
        float airRefillRate,
        float inertiaBuildDuration,
        float inertiaDecayDuration,
        float exhaustionRecoveryAir,
        float coldProgressLossPerSecond,
        float coolingEntryQualityPenalty,
        float overheatEntryQualityPenalty,
        float overheatQualityLossPerSecond,
        float extinguishThreshold)
    {
        // These lower bounds keep divisors positive, because Duration divides in
        // ProgressNormalized and the inertia durations divide each step's inertia change.
        Duration = Mathf.Max(0.1f, duration);
        InitialHeat = Mathf.Clamp01(initialHeat);
        WorkingHeatMinimum = Mathf.Clamp01(workingHeatMinimum);
        // Keeps the working band at least 0.02 wide above its minimum.
        WorkingHeatMaximum = Mathf.Clamp(workingHeatMaximum, WorkingHeatMinimum + 0.02f, 1f);
        HeatingRate = Mathf.Max(0.01f, heatingRate);
        CoolingRate = Mathf.Max(0f, coolingRate);
        AirDrainRate = Mathf.Max(0.01f, airDrainRate);
        PumpPressAirCost = Mathf.Clamp01(pumpPressAirCost);
        AirRefillRate = Mathf.Max(0.01f, airRefillRate);
        InertiaBuildDuration = Mathf.Max(0.01f, inertiaBuildDuration);
        InertiaDecayDuration = Mathf.Max(0.01f, inertiaDecayDuration);
        ExhaustionRecoveryAir = Mathf.Clamp01(exhaustionRecoveryAir);
        ColdProgressLossPerSecond = Mathf.Max(0f, coldProgressLossPerSecond);
        CoolingEntryQualityPenalty = Mathf.Clamp01(coolingEntryQualityPenalty);
        OverheatEntryQualityPenalty = Mathf.Clamp01(overheatEntryQualityPenalty);
        OverheatQualityLossPerSecond = Mathf.Clamp01(overheatQualityLossPerSecond);
        // The extinguish level never sits above the start of the working band.
        ExtinguishThreshold = Mathf.Clamp(extinguishThreshold, 0f, WorkingHeatMinimum);
    }
}

public sealed class BellowsMinigameState
{
    private readonly BellowsMinigameSettings settings;
    /// <summary>
    /// Air and quality both start full at 1, and heat starts at the configured initial value.
    /// </summary>
    private float air = 1f;
    private float heat;
    private float heatInertia;
    private float progress;
    private BellowsHeatZone zone;
    private bool pumpHeld;
    private float qualityScore = 1f;
    private bool wasExtinguished;

    public BellowsMinigameState(BellowsMinigameSettings settings)
    {
        this.settings = settings;
        heat = settings.InitialHeat;
        zone = SampleZone();
        // Seeded from the starting heat, so a game that begins at or below the threshold is not
        // counted as extinguished on the first step.
        wasExtinguished = IsExtinguished;
    }

    public BellowsMinigameSettings Settings => settings;
    public float Heat => heat;
    public float Air => air;
    public float HeatInertia => heatInertia;
    public float WorkingHeatMinimum => settings.WorkingHeatMinimum;
    public float WorkingHeatMaximum => settings.WorkingHeatMaximum;
    public float Progress => progress;
    public float ProgressNormalized => Mathf.Clamp01(progress / settings.Duration);
    public float QualityScore => qualityScore;
    public int MistakeCount { get; private set; }
    public int CoolingMistakeCount { get; private set; }
    public int OverheatCount { get; private set; }
    public int ExhaustionCount { get; private set; }
    public int ExtinguishCount { get; private set; }
    public BellowsHeatZone Zone => zone;
    public bool PumpHeld => pumpHeld;
    public bool IsPumping { get; private set; }
    public bool IsAirLocked { get; private set; }
    public bool IsComplete => progress >= settings.Duration;
    public bool HasReachedWorkingZone { get; private set; }
    public bool IsExtinguished => heat <= settings.ExtinguishThreshold;

    public void SetPumping(bool held)
    {
        bool wasPumpHeld = pumpHeld;
        // Holding after completion is ignored.
        pumpHeld = held && !IsComplete;
        // Only the press edge costs air, and a press during the air lock costs nothing. For
        // example, a cost of 0.1 with 0.05 air left drops air to 0, locks pumping and counts an
        // exhaustion.
        if (pumpHeld && !wasPumpHeld && !IsAirLocked)
            ConsumePumpPressAir();
    }

    private void ConsumePumpPressAir()
    {
        air = Mathf.Max(0f, air - settings.PumpPressAirCost);
        if (air <= 0f)
        {
            IsAirLocked = true;
            IsPumping = false;
            ExhaustionCount++;
            MistakeCount++;
        }
    }

    public void Advance(float deltaTime)
    {
        if (IsComplete || deltaTime <= 0f)
            return;

        // Order matters: heat uses the pumping state that UpdateAir sets, and progress uses the
        // zone just refreshed from the new heat.
        UpdateAir(deltaTime);
        UpdateHeat(deltaTime);
        RefreshZone();
        UpdateProgressAndQuality(deltaTime);
    }

    private void UpdateAir(float deltaTime)
    {
        IsPumping = pumpHeld && !IsAirLocked && air > 0f;
        if (IsPumping)
        {
            air = Mathf.Max(0f, air - settings.AirDrainRate * deltaTime);
            if (air <= 0f)
            {
                IsAirLocked = true;
                IsPumping = false;
                ExhaustionCount++;
                MistakeCount++;
            }
            return;
        }

        // While locked, air refills even if the button is held. With a refill rate of 0.5 per
        // second and a recovery level of 0.4, the lock ends 0.8 seconds after air runs out.
        if (IsAirLocked)
        {
            air = Mathf.Min(1f, air + settings.AirRefillRate * deltaTime);
            if (air >= settings.ExhaustionRecoveryAir)
                IsAirLocked = false;
            return;
        }

        if (!pumpHeld)
            air = Mathf.Min(1f, air + settings.AirRefillRate * deltaTime);
    }

    private void UpdateHeat(float deltaTime)
    {
        float targetInertia = IsPumping ? 1f : 0f;
        float inertiaDuration = IsPumping ? settings.InertiaBuildDuration : settings.InertiaDecayDuration;
        // Inertia moves linearly toward 1 while pumping and toward 0 otherwise. With a build
        // duration of 2 seconds it rises by 0.5 per second.
        heatInertia = Mathf.MoveTowards(heatInertia, targetInertia, deltaTime / inertiaDuration);

        // For example, heating 0.5 and cooling 0.1 give +0.4 per second at full inertia and -0.1
        // per second at none.
        float heatDelta = settings.HeatingRate * heatInertia - settings.CoolingRate;
        heat = Mathf.Clamp01(heat + heatDelta * deltaTime);

        bool extinguished = IsExtinguished;
        // Fires only when heat crosses down to the threshold. Setting heat to 0 keeps it
        // extinguished until heat climbs back above the threshold, so each drop counts once and
        // wipes all progress.
        if (extinguished && !wasExtinguished)
        {
            heat = 0f;
            progress = 0f;
            ExtinguishCount++;
            MistakeCount++;
        }
        wasExtinguished = extinguished;
    }

    private void UpdateProgressAndQuality(float deltaTime)
    {
        switch (zone)
        {
            case BellowsHeatZone.Safe:
                // Progress grows in real seconds only inside the band and is capped at Duration,
                // which marks the game complete.
                progress = Mathf.Min(settings.Duration, progress + deltaTime);
                break;
            case BellowsHeatZone.Cold:
                progress = Mathf.Max(0f, progress - settings.ColdProgressLossPerSecond * deltaTime);
                break;
            case BellowsHeatZone.Hot:
                // Overheating pauses progress and drains quality continuously, on top of the entry
                // penalty.
                qualityScore = Mathf.Max(0f, qualityScore - settings.OverheatQualityLossPerSecond * deltaTime);
                break;
        }
    }

    private void RefreshZone()
    {
        BellowsHeatZone nextZone = SampleZone();
        // Latches once, so warming up from a cold start is not counted as a cooling mistake.
        if (nextZone == BellowsHeatZone.Safe)
            HasReachedWorkingZone = true;

        if (nextZone == BellowsHeatZone.Cold && zone != BellowsHeatZone.Cold && HasReachedWorkingZone)
        {
            CoolingMistakeCount++;
            MistakeCount++;
            qualityScore = Mathf.Max(0f, qualityScore - settings.CoolingEntryQualityPenalty);
        }

        // Entry penalties apply only on the transition, while staying Hot costs quality through
        // the per-second drain instead.
        if (nextZone == BellowsHeatZone.Hot && zone != BellowsHeatZone.Hot)
        {
            OverheatCount++;
            MistakeCount++;
            qualityScore = Mathf.Max(0f, qualityScore - settings.OverheatEntryQualityPenalty);
        }

        zone = nextZone;
    }

    private BellowsHeatZone SampleZone()
    {
        // The band includes both ends: with a band of 0.4 to 0.7, heat 0.7 is Safe, 0.71 is Hot
        // and 0.39 is Cold.
        if (heat > settings.WorkingHeatMaximum)
            return BellowsHeatZone.Hot;
        return heat >= settings.WorkingHeatMinimum ? BellowsHeatZone.Safe : BellowsHeatZone.Cold;
    }
}
