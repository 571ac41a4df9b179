/*
 * Drives a HUD dial from a DayNightController every frame, updating the day and clock labels, the
 * hand's rotation, the shared orbit position of the sun and moon markers, and a crossfade between
 * them. Labels are rewritten only when the day or the whole minute changes. The -1 starting values
 * never match real time, and OnEnable forces a full refresh anyway. Without a timeSource nothing
 * is touched.
 */
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace GamePlay
{
    public sealed class DayNightDial : MonoBehaviour
    {
        [SerializeField]
        [Min(1f)]
        private float orbitRadius = 82f;
        [SerializeField]
        private DayNightController timeSource;
        [SerializeField]
        private TMPro.TMP_Text dayLabel;
        [SerializeField]
        private TMPro.TMP_Text timeLabel;
        [SerializeField]
        private RectTransform timeHand;
        [SerializeField]
        private RectTransform sunMarker;
        [SerializeField]
        private RectTransform moonMarker;
        [SerializeField]
        private CanvasGroup sunCanvasGroup;
        [SerializeField]
        private CanvasGroup moonCanvasGroup;

        private int displayedMinute = -1;
        private int displayedDay = -1;

        private void OnEnable()
        {
            Refresh(true);
        }

        private void Update()
        {
            Refresh(false);
        }

        public void Refresh(bool force)
        {
            if (timeSource == null)
            {
                return;
            }

            // Hour 13.5 gives 810 minutes, shown as 13:30; the modulo wraps Hour 24 back to 00:00.
            int minute = Mathf.FloorToInt(timeSource.Hour * 60f) % 1440;
            if (force || displayedDay != timeSource.CurrentDay)
            {
                displayedDay = timeSource.CurrentDay;
                dayLabel.SetText("День {0}", displayedDay);
            }

            if (force || displayedMinute != minute)
            {
                displayedMinute = minute;
                timeLabel.SetText("{0:00}:{1:00}", displayedMinute / 60, displayedMinute % 60);
            }

            // NormalizedTime 0 gives 180 degrees, pointing the hand down; 0.5 points it up, and
            // rising time turns it clockwise.
            float handAngle = 180f - timeSource.NormalizedTime * 360f;
            var handRotation = Quaternion.Euler(0f, 0f, handAngle);
            Vector2 orbitPosition = handRotation * Vector2.up * orbitRadius;
            timeHand.localRotation = handRotation;
            sunMarker.anchoredPosition = orbitPosition;
            // Both markers sit at the same spot; only their alphas decide which one is seen.
            moonMarker.anchoredPosition = orbitPosition;

            // The wave is 0 at hours 6 and 18, 1 at noon and -1 at midnight; InverseLerp clamps it
            // so the sun fades in only while the wave is between -0.15 and 0.15.
            float dayWave = Mathf.Sin((timeSource.Hour - 6f) / 12f * Mathf.PI);
            sunCanvasGroup.alpha = Mathf.InverseLerp(-0.15f, 0.15f, dayWave);
            moonCanvasGroup.alpha = 1f - sunCanvasGroup.alpha;
        }
    }
}
