// Stand-in for Spine's skeleton data: animations with durations and timed events, filled in by the host.
using System.Collections.Generic;

namespace Spine
{
    public class SkeletonData
    {
        private readonly Dictionary<string, Animation> animations = new();

        public Animation FindAnimation(string animationName)
        {
            return animations.TryGetValue(animationName, out Animation animation) ? animation : null;
        }

        /// For the host: adds an animation of the given length whose events fire at the given times.
        public Animation AddAnimation(string name, float duration, params (float time, string eventName)[] events)
        {
            var animation = new Animation(name, duration);
            foreach ((float time, string eventName) in events)
            {
                animation.Events.Add((time, new Event(new EventData(eventName))));
            }

            animations[name] = animation;
            return animation;
        }
    }

    public class Animation
    {
        internal readonly List<(float time, Event e)> Events = new();

        internal Animation(string name, float duration)
        {
            Name = name;
            Duration = duration;
        }

        public string Name { get; }
        public float Duration { get; }
    }

    public class Event
    {
        internal Event(EventData data)
        {
            Data = data;
        }

        public EventData Data { get; }
    }

    public class EventData
    {
        internal EventData(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Skeleton
    {
        internal Skeleton(SkeletonData data)
        {
            Data = data;
        }

        public SkeletonData Data { get; }
        public float ScaleX { get; set; } = 1f;
    }
}
