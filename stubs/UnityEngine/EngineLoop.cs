// Stand-in for Unity's player loop: runs one frame at a time for the host and the tests.
using System;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        /// Devices take the host's input (first thing in a frame).
        public static event Action InputPhase;
        /// After every FixedUpdate: the 2D physics step and its trigger/collision messages.
        public static event Action PhysicsPhase;
        /// After every Update: UniTask continuations (coroutines run in the same phase, before them).
        public static event Action AfterUpdatePhase;
        /// After LateUpdate: end of frame (WaitForEndOfFrame continuations).
        public static event Action EndOfFramePhase;
        /// Called by Reset so each stand-in can drop its static state (tests start each from nothing).
        public static event Action Resetting;

        internal static void RaiseInput() => InputPhase?.Invoke();
        internal static void RaisePhysics() => PhysicsPhase?.Invoke();
        internal static void RaiseAfterUpdate() => AfterUpdatePhase?.Invoke();
        internal static void RaiseEndOfFrame() => EndOfFramePhase?.Invoke();
        internal static void RaiseResetting() => Resetting?.Invoke();
    }
}
