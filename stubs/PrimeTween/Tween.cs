// Stand-in for PrimeTween's shake: moves a transform around its start, decaying over the duration, run by the frames.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrimeTween
{
    public struct ShakeSettings
    {
        public Vector3 strength;
        public float duration;
        public float frequency;

        public ShakeSettings(Vector3 strength, float duration, float frequency = 10f)
        {
            this.strength = strength;
            this.duration = duration;
            this.frequency = frequency;
        }
    }

    public struct Tween
    {
        private static readonly List<Shake> Running = new();

        static Tween()
        {
            EngineLoop.AfterUpdatePhase += Step;
            EngineLoop.Resetting += Running.Clear;
        }

        public static Tween ShakeLocalPosition(Transform target, ShakeSettings settings)
        {
            var shake = new Shake { Target = target, Start = target.localPosition, Settings = settings };
            Running.Add(shake);
            // Returns an empty handle, so the caller cannot stop or check the shake, unlike
            // PrimeTween, which returns a handle to the running tween.
            return default;
        }

        private static void Step()
        {
            foreach (Shake shake in Running.ToArray())
            {
                if (shake.Target == null)
                {
                    Running.Remove(shake);
                    continue;
                }

                shake.Elapsed += Time.deltaTime;
                float left = 1f - shake.Elapsed / Mathf.Max(shake.Settings.duration, 1e-5f);
                if (left <= 0f)
                {
                    Running.Remove(shake);
                    shake.Target.localPosition = shake.Start;
                    continue;
                }

                float phase = 2f * MathF.PI * shake.Settings.frequency * shake.Elapsed;
                Vector3 s = shake.Settings.strength * left;
                shake.Target.localPosition = shake.Start + new Vector3(
                    s.x * MathF.Sin(phase), s.y * MathF.Sin(phase * 1.3f + 1f), s.z * MathF.Sin(phase * 0.7f + 2f));
            }
        }

        private class Shake
        {
            public Transform Target;
            public Vector3 Start;
            public ShakeSettings Settings;
            public float Elapsed;
        }
    }
}
