/*
 * Keeps the game clock as a day number and an hour in [0, 24). Update advances it in batches of at
 * least 0.05 s of real time, with fullDayDuration real seconds making one 24-hour day, sped up
 * while the acceleration input is held. AdvanceHours, SetHour, SetTime and StartNextDay all wrap
 * the hour and relight the surface and night lights from inspector curves sampled at hour/24. Each
 * also tries the once-per-day rooster at 7:00 and raises TimeChanged, plus DayChanged when the day
 * number moved.
 */
using System;
using Core.Foundation;
using Core.Infrastructure.Foundation;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GamePlay
{
    public class DayNightController : MonoBehaviour
    {
        /// <summary>
        /// Time is advanced in batches of real time, so lighting and the TimeChanged listeners are
        /// updated at most about 20 times a second rather than every frame.
        /// </summary>
        private const float TimeUpdateInterval = 0.05f;

        [Header("Time")]
        [SerializeField]
        [Min(1)]
        private int currentDay = 1;
        [SerializeField]
        [Range(0f, 24f)]
        private float hour = 12f;
        [SerializeField]
        [Min(1f)]
        private float fullDayDuration = 300f;
        [SerializeField]
        [Min(1f)]
        private float timeAccelerationMultiplier = 10f;
        [SerializeField]
        private bool playTime = true;

        [Header("Night Lights")]
        [SerializeField]
        private AnimationCurve nightLightsIntensity;
        [SerializeField]
        private DayNightLight[] nightLights;

        [Header("Surface Light")]
        [SerializeField]
        private Light2D surfaceLight;
        [SerializeField]
        private Gradient surfaceColor;
        [SerializeField]
        private AnimationCurve surfaceIntensity;

        private float timeUpdateAccumulator;
        /// <summary>
        /// The value -1 means the rooster has not played on any day yet.
        /// </summary>
        private int lastRoosterDay = -1;

        private const float RoosterHour = 7f;

        /// <summary>
        /// Вызывается, когда настала новая игровая дата.
        /// Передаёт номер нового дня.
        /// </summary>
        public event Action<int> DayChanged;

        /// <summary>
        /// Вызывается при изменении игрового времени суток.
        /// Передаёт текущее время в часах.
        /// </summary>
        public event Action<float> TimeChanged;

        public int CurrentDay => currentDay;
        public float Hour => hour;
        public float NormalizedTime => hour / 24f;
        public bool IsTimeRunning => playTime;

        private void Update()
        {
            if (!playTime)
            {
                return;
            }

            timeUpdateAccumulator += Time.deltaTime;
            if (timeUpdateAccumulator < TimeUpdateInterval)
            {
                return;
            }

            // The whole accumulated time is used, so no real time is lost between batches.
            float elapsed = timeUpdateAccumulator;
            timeUpdateAccumulator = 0f;

            float acceleration = InputS.IsTimeAccelerationHeld() ? timeAccelerationMultiplier : 1f;
            // Example: with fullDayDuration 300 and 0.05 s elapsed, the clock advances 0.05 × 24 /
            // 300 = 0.004 hours, or 0.04 hours with a multiplier of 10.
            AdvanceHours(elapsed * acceleration * 24f / fullDayDuration);
        }

        /// <summary>
        /// Editor-side clamps mirror the runtime rules, and relighting previews the chosen hour in
        /// the scene.
        /// </summary>
        private void OnValidate()
        {
            currentDay = Mathf.Max(1, currentDay);
            hour = Mathf.Repeat(hour, 24f);
            fullDayDuration = Mathf.Max(1f, fullDayDuration);
            timeAccelerationMultiplier = Mathf.Max(1f, timeAccelerationMultiplier);
            UpdateLighting();
        }

        public void SetHour(float value)
        {
            float previousHour = hour;
            // The hour wraps, so 25 becomes 1, but the day never changes here, so no DayChanged is
            // raised.
            hour = Mathf.Repeat(value, 24f);
            UpdateLighting();
            TryPlayRooster(previousHour, currentDay);

            TimeChanged?.Invoke(hour);
        }

        public void SetTime(int day, float value)
        {
            int previousDay = currentDay;
            float previousHour = hour;
            currentDay = Mathf.Max(1, day);
            hour = Mathf.Repeat(value, 24f);
            UpdateLighting();
            // Passing the previous day lets a jump to a later day at or after 7:00 still play the
            // rooster.
            TryPlayRooster(previousHour, previousDay);

            if (previousDay != currentDay)
            {
                DayChanged?.Invoke(currentDay);
            }

            TimeChanged?.Invoke(hour);
        }

        /// <summary>
        /// Синхронно продвигает игровое время на указанное число часов:
        /// положительное число двигает время вперёд, отрицательное — назад.
        /// </summary>
        public void AdvanceHours(float hours)
        {
            // NaN, infinite and near-zero steps are ignored, and no events fire for them.
            if (!float.IsFinite(hours) || Mathf.Approximately(hours, 0f))
            {
                return;
            }

            int previousDay = currentDay;
            float previousHour = hour;

            float totalHour = hour + hours;
            // Flooring also handles going backwards. Hour 2 plus -5 gives a total of -3, so the
            // offset is -1 and the hour is 21. Hour 22 plus 5 gives 27, so the offset is 1 and the
            // hour is 3.
            int dayOffset = Mathf.FloorToInt(totalHour / 24f);
            hour = Mathf.Repeat(totalHour, 24f);

            if (dayOffset != 0)
            {
                // The day never drops below 1. Stepping back from day 1 keeps day 1, and then the
                // inequality check suppresses DayChanged.
                currentDay = Mathf.Max(1, currentDay + dayOffset);
                if (previousDay != currentDay)
                {
                    DayChanged?.Invoke(currentDay);
                }
            }

            UpdateLighting();
            TryPlayRooster(previousHour, previousDay);
            TimeChanged?.Invoke(hour);
        }

        public void SetTimeRunning(bool shouldRun)
        {
            playTime = shouldRun;
            // Clearing the accumulator stops real time gathered before a pause from being added
            // when the clock resumes.
            timeUpdateAccumulator = 0f;
        }

        /// <summary>
        /// Завершает текущий день и начинает следующий с указанного часа.
        /// </summary>
        public void StartNextDay(float startHour = 6f)
        {
            int previousDay = currentDay;
            float previousHour = hour;

            currentDay++;
            // Exactly one day is always added, even when startHour is earlier than the current
            // hour.
            hour = Mathf.Repeat(startHour, 24f);
            UpdateLighting();
            TryPlayRooster(previousHour, previousDay);

            DayChanged?.Invoke(currentDay);
            TimeChanged?.Invoke(hour);
        }

        /// <summary>
        /// Обновляет яркость и цвет освещения в зависимости от текущего времени дня.
        /// Опирается на кривые, чтобы настраивать плавный переход в инспекторе.
        /// </summary>
        private void UpdateLighting()
        {
            if (surfaceLight == null)
            {
                return;
            }

            float normalized = hour / 24f;

            // Цвет и яркость освещения поверхности.
            surfaceLight.color = surfaceColor.Evaluate(normalized);
            surfaceLight.intensity = surfaceIntensity.Evaluate(normalized);

            // Яркость ночных светильников.
            float nightIntensity = nightLightsIntensity.Evaluate(normalized);
            foreach (var nightLight in nightLights)
            {
                if (nightLight != null)
                {
                    nightLight.SetFactor(nightIntensity);
                }
            }
        }

        /// <summary>
        /// Проигрывает крик петуха на поверхности один раз за день,
        /// когда время переходит через утренний час.
        /// </summary>
        private void TryPlayRooster(float previousHour, int previousDay)
        {
            // Limits the rooster to once per day number.
            if (lastRoosterDay == currentDay)
            {
                return;
            }

            // On the same day, only an upward pass over 7:00 counts, such as 6.9 to 7.1. Across
            // days, only a later day with hour at least 7 counts, so going from day 3 at 22:00 to
            // day 4 at 6:00 stays silent, while landing on day 4 at 8:00 plays.
            bool crossedRoosterHour = previousDay == currentDay
                ? previousHour < RoosterHour && hour >= RoosterHour
                : currentDay > previousDay && hour >= RoosterHour;
            if (!crossedRoosterHour)
            {
                return;
            }

            // The sound only plays on the surface, but the day is marked either way, so being in
            // the mine at 7:00 skips that day's rooster.
            if (GameModeController.I.Area.State == AreaMode.Surface)
            {
                SoundManager.I.PlaySound(SoundID.Rooster, 0.5f);
            }

            lastRoosterDay = currentDay;
        }
    }
}
