/*
 * Drives the player's lantern light in the mine. While the player owns a lantern and is in the
 * mine, a countdown of 30, 60 or 90 seconds by level drains every frame. The Light2D radii and
 * intensity shrink from their authored values toward fixed emergency values as the charge runs
 * out. Entering the mine, receiving the lantern or upgrading it refills the timer. ApplyState is
 * the one place that pushes state to the light and the HUD, and it limits HUD updates to
 * whole-second changes.
 */
using Core.Foundation;
using Core.Infrastructure.Foundation;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GamePlay
{
    public class PlayerLantern : MonoBehaviour
    {
        public const int MaxLanternLevel = 3;
        /// <summary>
        /// These are the radii the light shrinks to at zero charge. The light stays on at this size
        /// rather than switching off.
        /// </summary>
        private const float EmergencyOuterRadius = 1.2f;
        private const float EmergencyInnerRadius = 0.25f;

        [SerializeField]
        private Light2D playerLight;
        [SerializeField]
        [Range(1, MaxLanternLevel)]
        private int lanternLevel = 1;
        [SerializeField]
        private bool hasLantern;

        [Header("Intensity")]
        [SerializeField]
        private float minIntensity = 0.15f;
        [SerializeField]
        private float maxIntensity = 1f;

        private float remainingSeconds;
        /// <summary>
        /// Last whole-second value sent to the HUD. The value -1 forces the next ApplyState to
        /// send, since the ceiling of a non-negative time is never negative.
        /// </summary>
        private int displayedSeconds = -1;
        /// <summary>
        /// The authored radii, captured in Awake, are the full-charge end of the interpolation.
        /// </summary>
        private float fullOuterRadius;
        private float fullInnerRadius;

        public bool HasLantern => hasLantern;
        public bool HasLight => hasLantern && remainingSeconds > 0f;
        public int LanternLevel => lanternLevel;
        public float RemainingSeconds => remainingSeconds;
        public int DurationSeconds => hasLantern ? GetDurationSecondsForLevel(lanternLevel) : 0;

        private void Awake()
        {
            if (playerLight == null)
            {
                playerLight = GetComponentInChildren<Light2D>(true);
            }

            if (playerLight != null)
            {
                // These are read before any ApplyState runs, so they hold the scene's values
                // rather than already-shrunk ones.
                fullOuterRadius = playerLight.pointLightOuterRadius;
                fullInnerRadius = playerLight.pointLightInnerRadius;
            }

            remainingSeconds = hasLantern ? DurationSeconds : 0f;
        }

        private void Start()
        {
            // Area changes are only followed if the controller exists by Start; OnDestroy removes
            // the handler again.
            if (GameModeController.I != null)
            {
                GameModeController.I.Area.Changed += OnAreaChanged;
            }

            if (IsInMine())
            {
                Refill();
            }
            else
            {
                ApplyState();
            }
        }

        private void Update()
        {
            // The timer drains only in the mine and stops at zero. After that, Update no longer
            // calls ApplyState, and the light stays at its emergency size.
            if (!IsInMine() || remainingSeconds <= 0f)
            {
                return;
            }

            // The clamp keeps the last frame from pushing the timer below zero.
            remainingSeconds = Mathf.Max(0f, remainingSeconds - Time.deltaTime);
            ApplyState();
        }

        private void OnDestroy()
        {
            if (GameModeController.I != null && GameModeController.I.Area != null)
            {
                GameModeController.I.Area.Changed -= OnAreaChanged;
            }
        }

        /// <summary>
        /// An upgrade fails without a lantern or at level 3; otherwise it refills to the new,
        /// longer duration.
        /// </summary>
        public bool UpgradeLantern()
        {
            if (!hasLantern || lanternLevel >= MaxLanternLevel)
            {
                return false;
            }

            lanternLevel++;
            Refill();
            return true;
        }

        public bool GiveLantern()
        {
            if (hasLantern)
            {
                return false;
            }

            hasLantern = true;
            // The clamp keeps an out-of-range serialized level from producing the 150-second
            // default duration.
            lanternLevel = Mathf.Clamp(lanternLevel, 1, MaxLanternLevel);
            Refill();
            return true;
        }

        public void Refill()
        {
            if (!hasLantern)
            {
                remainingSeconds = 0f;
                ApplyState();
                return;
            }

            // Resetting displayedSeconds makes the HUD redraw even when the refilled whole-second
            // count matches the one last shown.
            remainingSeconds = DurationSeconds;
            displayedSeconds = -1;
            ApplyState();
        }

        public void RefreshHUD()
        {
            // Forces the next HUD push even if the seconds value has not changed, for callers that
            // need the lantern widget redrawn.
            displayedSeconds = -1;
            ApplyState();
        }

        /// <summary>
        /// Leaving the mine keeps the remaining charge and only reapplies state, which disables the
        /// light and hides the HUD lantern.
        /// </summary>
        private void OnAreaChanged(AreaMode previous, AreaMode current)
        {
            // При входе в шахту лампа заряжается полностью.
            if (hasLantern && current == AreaMode.Mine)
            {
                Refill();
            }
            else
            {
                ApplyState();
            }
        }

        private void ApplyState()
        {
            bool inMine = IsInMine();
            bool lightActive = hasLantern && inMine;
            if (playerLight != null)
            {
                playerLight.enabled = lightActive;

                if (lightActive)
                {
                    // Example: at level 2 with 45 s left, progress is 0.75, so the outer radius is
                    // 1.2 + (full − 1.2) × 0.75 and the intensity is three quarters of the way to
                    // maxIntensity.
                    float lanternProgress = DurationSeconds > 0
                        ? Mathf.Clamp01(remainingSeconds / DurationSeconds)
                        : 0f;
                    playerLight.pointLightOuterRadius =
                        Mathf.Lerp(EmergencyOuterRadius, fullOuterRadius, lanternProgress);
                    playerLight.pointLightInnerRadius =
                        Mathf.Lerp(EmergencyInnerRadius, fullInnerRadius, lanternProgress);
                    playerLight.intensity = Mathf.Lerp(minIntensity, maxIntensity, lanternProgress);
                }
            }

            // The light itself is still updated when no HUD exists.
            if (HUD.I == null)
            {
                return;
            }

            if (!lightActive)
            {
                HUD.I.HideLantern();
                return;
            }

            // Rounding up means 0.2 s shows as 1, and 29.4 s shows as 30, so the display only
            // reads 0 when the charge is empty.
            int seconds = Mathf.CeilToInt(remainingSeconds);
            if (seconds == displayedSeconds)
            {
                return;
            }

            displayedSeconds = seconds;
            float remainingProgress = DurationSeconds > 0 ? remainingSeconds / DurationSeconds : 0f;
            HUD.I.ShowLantern(remainingProgress, seconds, lanternLevel);
        }

        private bool IsInMine()
        {
            return GameModeController.I != null &&
                   GameModeController.I.Area != null &&
                   GameModeController.I.Area.State == AreaMode.Mine;
        }

        /// <summary>
        /// Levels 1 to 3 map to 30, 60 and 90 seconds; any other level, including 0 or values above
        /// the maximum, returns 150.
        /// </summary>
        public static int GetDurationSecondsForLevel(int level)
        {
            switch (level)
            {
                case 1: return 30;
                case 2: return 60;
                case 3: return 90;
                default: return 150;
            }
        }
    }
}
