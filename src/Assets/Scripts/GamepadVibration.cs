/*
 * Plays short rumble effects on whichever gamepad InputIconService reports as current, through a
 * hidden VibrationRunner that persists across scenes and updates motor speeds every frame. Each
 * public Play method picks motor speeds, a duration and a priority. The private Play drops the
 * request when the setting is off or no gamepad is current. The runner holds one effect at a time
 * and shapes its strength with an optional pulse and a closing fade. It ends the effect on
 * timeout, when the setting turns off, when the current gamepad changes, or on pause, focus loss,
 * disable or destroy.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Global controller rumble service for game feedback. It follows the most
/// recently used gamepad and stops automatically when that gamepad disconnects.
/// </summary>
public static class GamepadVibration
{
    private const string EnabledKey = "gamepad_vibration";
    /// <summary>
    /// A running effect can only be replaced by an equal or higher number, so a block-mined rumble
    /// (1) ignores pickaxe impacts (0) until it ends, while a secret-room reveal (2) cuts in.
    /// </summary>
    private const int PickaxeImpactPriority = 0;
    private const int MinigameShakePriority = PickaxeImpactPriority;
    private const int BlockedPickaxeImpactPriority = 1;
    private const int BlockMinedPriority = BlockedPickaxeImpactPriority;
    private const int SecretRoomPriority = 2;

    private static VibrationRunner runner;

    /// <summary>
    /// A missing key reads as 1, so vibration stays on until SetEnabled(false) stores 0.
    /// </summary>
    public static bool Enabled => PlayerPrefs.GetInt(EnabledKey, 1) != 0;

    /// <summary>
    /// Drops any runner reference left from an earlier play session; Initialize then builds a fresh
    /// runner before the first scene.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        runner = null;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Initialize()
    {
        EnsureRunner();
    }

    public static void SetEnabled(bool enabled)
    {
        PlayerPrefs.SetInt(EnabledKey, enabled ? 1 : 0);
        // Turning vibration off also silences a rumble already playing; turning it on only affects
        // later requests.
        if (!enabled)
        {
            Stop();
        }
    }

    public static void PlayPickaxeImpact()
    {
        Play(0.025f, 0.06f, 0.045f, PickaxeImpactPriority);
    }

    public static void PlayBlockMined()
    {
        Play(0.25f, 0.38f, 0.16f, BlockMinedPriority);
    }

    public static void PlayBlockedPickaxeImpact()
    {
        Play(0.36f, 1f, 0.07f, BlockedPickaxeImpactPriority);
    }

    public static void PlayMinigameShake(float intensity, float duration = 0.08f)
    {
        // Intensity 0 plays nothing; 0.5 gives motor speeds 0.18 and 0.315, and durations under
        // 0.04 s are raised to 0.04 s.
        intensity = Mathf.Clamp01(intensity);
        if (intensity <= 0f)
        {
            return;
        }

        Play(
            Mathf.Lerp(0.04f, 0.32f, intensity),
            Mathf.Lerp(0.08f, 0.55f, intensity),
            Mathf.Max(0.04f, duration),
            MinigameShakePriority);
    }

    public static void PlaySecretRoomReveal(float duration)
    {
        // A requested 0.1 s becomes 0.25 s, the minimum for this pulsing effect.
        Play(0.55f, 0.75f, Mathf.Max(0.25f, duration), SecretRoomPriority, pulse: true);
    }

    public static void Stop()
    {
        if (runner != null)
        {
            runner.StopEffect();
        }
        else
        {
            ResetAllGamepads();
        }
    }

    private static void Play(
        float lowFrequency,
        float highFrequency,
        float duration,
        int priority,
        bool pulse = false)
    {
        // Requests are dropped, not queued, while disabled or while keyboard and mouse are
        // current.
        if (!Enabled || !TryGetCurrentGamepad(out Gamepad gamepad))
        {
            return;
        }

        EnsureRunner().Play(gamepad, lowFrequency, highFrequency, duration, priority, pulse);
    }

    private static bool TryGetCurrentGamepad(out Gamepad gamepad)
    {
        gamepad = null;
        return InputIconService.I != null && InputIconService.I.TryGetCurrentGamepad(out gamepad);
    }

    private static VibrationRunner EnsureRunner()
    {
        if (runner != null)
        {
            return runner;
        }

        // Hidden from the hierarchy and kept across scene loads, so one runner serves the whole
        // session.
        GameObject go = new GameObject("[GamepadVibration]")
        {
            hideFlags = HideFlags.HideInHierarchy
        };
        Object.DontDestroyOnLoad(go);
        runner = go.AddComponent<VibrationRunner>();
        return runner;
    }

    private static void ResetAllGamepads()
    {
        foreach (Gamepad gamepad in Gamepad.all)
        {
            gamepad.ResetHaptics();
        }
    }

    private sealed class VibrationRunner : MonoBehaviour
    {
        private Gamepad activeGamepad;
        private float lowFrequency;
        private float highFrequency;
        private float duration;
        private float elapsed;
        private int priority;
        private bool pulse;

        public void Play(
            Gamepad gamepad,
            float lowMotor,
            float highMotor,
            float effectDuration,
            int effectPriority,
            bool usePulse)
        {
            // A lower priority is refused only while the current effect still has time left; after
            // it ends or is stopped, any request plays.
            if (activeGamepad != null && elapsed < duration && effectPriority < priority)
            {
                return;
            }

            // Otherwise the previous controller would keep its last motor speeds.
            if (activeGamepad != null && activeGamepad != gamepad)
            {
                activeGamepad.ResetHaptics();
            }

            activeGamepad = gamepad;
            lowFrequency = lowMotor;
            highFrequency = highMotor;
            duration = effectDuration;
            elapsed = 0f;
            priority = effectPriority;
            pulse = usePulse;
            ApplyMotors();
        }

        public void StopEffect()
        {
            if (activeGamepad != null)
            {
                activeGamepad.ResetHaptics();
            }

            activeGamepad = null;
            duration = 0f;
            elapsed = 0f;
            priority = 0;
            pulse = false;
            // Resets every connected gamepad, not only the active one.
            GamepadVibration.ResetAllGamepads();
        }

        private void Update()
        {
            if (activeGamepad == null)
            {
                return;
            }

            if (!Enabled
                || !TryGetCurrentGamepad(out Gamepad currentGamepad)
                || currentGamepad != activeGamepad)
            {
                StopEffect();
                return;
            }

            // Unscaled time lets effects end on schedule even when Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            if (elapsed >= duration)
            {
                StopEffect();
                return;
            }

            ApplyMotors();
        }

        private void ApplyMotors()
        {
            if (activeGamepad == null)
            {
                return;
            }

            float envelope = 1f;
            if (pulse)
            {
                // Swings strength between 78% and 100% following sin(elapsed*24), one cycle about
                // every 0.26 s.
                envelope = Mathf.Lerp(0.78f, 1f, (Mathf.Sin(elapsed * 24f) + 1f) * 0.5f);
            }

            // The final min(0.12 s, duration/4) ramps linearly to zero: for a 0.06 s effect the
            // fade spans the last 0.015 s, and with 0.0075 s left the envelope is 0.5.
            float fadeOut = Mathf.Min(0.12f, duration * 0.25f);
            if (duration - elapsed < fadeOut)
            {
                envelope *= Mathf.Clamp01((duration - elapsed) / fadeOut);
            }

            activeGamepad.SetMotorSpeeds(lowFrequency * envelope, highFrequency * envelope);
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                StopEffect();
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus)
            {
                StopEffect();
            }
        }

        private void OnDisable()
        {
            StopEffect();
        }

        private void OnDestroy()
        {
            StopEffect();
            // Clears the static only if it still points here, so EnsureRunner builds a new runner
            // on the next request.
            if (GamepadVibration.runner == this)
            {
                GamepadVibration.runner = null;
            }
        }
    }
}
