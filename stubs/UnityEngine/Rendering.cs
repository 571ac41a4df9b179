// Stand-in for Unity's renderers, sprites, particles, camera, animator, sorting groups, URP's Light2D and profiler markers: plain holders, nothing is drawn.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
    }

    public class Sprite : Object
    {
        /// Local bounds around the pivot at the centre.
        public Bounds bounds { get; private set; }

        /// A blank sprite named after what it stands for, for the host's scenes and data assets.
        public static Sprite Placeholder(string name, float width = 1f, float height = 1f) =>
            new() { name = name, bounds = new Bounds(Vector3.zero, new Vector3(width, height, 0f)) };
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public class ParticleSystem : Component
    {
        private const float Lifetime = 1f;
        [NonSerialized] private float _aliveUntil = float.NegativeInfinity;

        public void Play(bool withChildren = true) => _aliveUntil = Time.time + Lifetime;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => _aliveUntil = float.NegativeInfinity;

        public bool IsAlive(bool withChildren = true) => Time.time < _aliveUntil;
    }

    /// Renders nothing; Camera.main is the first enabled camera.
    public sealed class Camera : Behaviour
    {
        public static Camera main => FindFirstObjectByType<Camera>();
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        [NonSerialized] private int _state;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// Deterministic (FNV-1a) so hashes match across runs.
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => _state = stateNameHash;
    }
}

namespace UnityEngine.Rendering
{
    public class SortingGroup : Behaviour
    {
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class Light2D : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float pointLightOuterRadius { get; set; } = 1f;
        public float pointLightInnerRadius { get; set; }
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }

        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
