// Stand-in for Spine's AnimationState: tracks play their animations over frames and raise Event and Complete.
using System.Collections.Generic;

namespace Spine
{
    public delegate void TrackEntryDelegate(TrackEntry trackEntry);
    public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Event e);

    public class TrackEntry
    {
        internal TrackEntry Next;
        internal float TrackTime;
        internal float Delay;
        internal bool Loop;

        public Animation Animation { get; internal set; }
        public int TrackIndex { get; internal set; }
        public float TimeScale { get; set; } = 1f;
        /// <summary>
        /// Stored but never used, so entries switch with no crossfade, while Spine mixes animations
        /// over this duration.
        /// </summary>
        public float MixDuration { get; set; }
    }

    public class AnimationState
    {
        private readonly List<TrackEntry> tracks = new();

        public event TrackEntryEventDelegate Event;
        public event TrackEntryDelegate Complete;

        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            while (tracks.Count <= trackIndex) tracks.Add(null);
            var entry = new TrackEntry { Animation = animation, TrackIndex = trackIndex, Loop = loop };
            tracks[trackIndex] = entry;
            return entry;
        }

        /// Queues the animation to start once the track's previous entry has played for `delay` seconds.
        public TrackEntry AddAnimation(int trackIndex, Animation animation, bool loop, float delay)
        {
            if (trackIndex >= tracks.Count || tracks[trackIndex] == null)
            {
                return SetAnimation(trackIndex, animation, loop);
            }

            TrackEntry last = tracks[trackIndex];
            while (last.Next != null) last = last.Next;
            // The delay counts from the start of the previous entry as given, so 0 switches on the
            // next Update, while Spine measures a delay of 0 or less from the end of the previous
            // animation.
            last.Next = new TrackEntry { Animation = animation, TrackIndex = trackIndex, Loop = loop, Delay = delay };
            return last.Next;
        }

        public void Update(float delta)
        {
            for (int i = 0; i < tracks.Count; i++)
            {
                TrackEntry entry = tracks[i];
                if (entry == null) continue;

                if (entry.Next != null && entry.TrackTime >= entry.Next.Delay)
                {
                    tracks[i] = entry = entry.Next;
                }

                Advance(entry, delta * entry.TimeScale);
            }
        }

        // Fires the events whose times the entry passes, and Complete at each end of the animation.
        private void Advance(TrackEntry entry, float delta)
        {
            float from = entry.TrackTime;
            float to = from + delta;
            float duration = entry.Animation.Duration;
            entry.TrackTime = to;

            if (!entry.Loop || duration <= 0f)
            {
                if (Fire(entry, from, to) && (from < duration || from == 0f) && to >= duration)
                {
                    Complete?.Invoke(entry);
                }

                return;
            }

            for (float start = (float)System.Math.Floor(from / duration) * duration; start < to; start += duration)
            {
                if (!Fire(entry, from - start, to - start)) return;
                if (start + duration > from && start + duration <= to)
                {
                    Complete?.Invoke(entry);
                    if (tracks[entry.TrackIndex] != entry) return;
                }
            }
        }

        // Raises the events timed in [from, to); false once a handler has replaced the entry.
        private bool Fire(TrackEntry entry, float from, float to)
        {
            foreach ((float time, Event e) in entry.Animation.Events)
            {
                if (time < from || time >= to || time > entry.Animation.Duration) continue;
                Event?.Invoke(entry, e);
                if (tracks[entry.TrackIndex] != entry) return false;
            }

            return true;
        }
    }
}
