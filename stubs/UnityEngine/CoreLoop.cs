// Stand-in for Unity's frame loop, Time and coroutines with their yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        /// <summary>
        /// Runs each frame at a fixed 1/60 second. The first call resets everything, and then Start
        /// calls, up to eight fixed steps, Update, coroutines, LateUpdate, end-of-frame coroutines,
        /// due destroys and any pending scene load follow in that order. Each coroutine keeps a
        /// stack of nested routines and resumes according to the instruction it last yielded.
        /// </summary>
        private static bool initialized;

        /// Drops every object and all static state, then runs the game's [RuntimeInitializeOnLoadMethod]s.
        public static void Reset()
        {
            foreach (var go in Objects.All.ToArray()) Objects.DestroyNow(go);
            Objects.Reset();
            Lifecycle.Reset();
            Coroutines.Reset();
            Time.Reset();
            Application.QuitRequested = false;
            SceneManager.Reset();
            RaiseResetting();
            // SubsystemRegistration methods run first, and every other load type runs straight
            // after them as one group, unlike Unity, which calls the load types at separate
            // points, such as before and after the first scene loads.
            foreach (var method in AppDomain.CurrentDomain.GetAssemblies()
                         .Where(a => a.GetName().Name == "Assembly-CSharp")
                         .SelectMany(a => a.GetTypes())
                         .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                         .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethod>()))
                         .Where(p => p.a != null)
                         .OrderBy(p => p.a.loadType == RuntimeInitializeLoadType.SubsystemRegistration ? 0 : 1)
                         .Select(p => p.m))
            {
                method.Invoke(null, null);
            }
            initialized = true;
        }

        /// Runs one frame: input, FixedUpdate and physics, Update, coroutines and UniTask, LateUpdate, end of frame.
        public static void RunFrame()
        {
            if (!initialized) Reset();
            Time.BeginFrame();
            RaiseInput();
            Lifecycle.RunStarts();
            Time.fixedAccumulator += Time.deltaTime;
            int steps = 0;
            while (Time.fixedAccumulator >= Time.fixedDeltaTime - 1e-6f && steps++ < 8)
            {
                Time.fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                Lifecycle.Broadcast("FixedUpdate");
                RaisePhysics();
                Coroutines.Step(Coroutines.Phase.FixedUpdate);
                Time.inFixedStep = false;
            }
            Lifecycle.RunStarts();
            Lifecycle.Broadcast("Update");
            Coroutines.Step(Coroutines.Phase.Update);
            RaiseAfterUpdate();
            Lifecycle.Broadcast("LateUpdate");
            Coroutines.Step(Coroutines.Phase.EndOfFrame);
            RaiseEndOfFrame();
            Objects.ProcessDestroy();
            SceneManager.ProcessLoad();
        }
    }

    public static class Time
    {
        public const float FrameTime = 1f / 60f;
        internal static float fixedAccumulator;
        internal static bool inFixedStep;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : unscaledDeltaTime;
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = FrameTime;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Reset()
        {
            fixedDeltaTime = FrameTime;
            time = unscaledTime = unscaledDeltaTime = fixedAccumulator = 0f;
            frameCount = 0;
        }

        internal static void BeginFrame()
        {
            frameCount++;
            // Every frame lasts exactly FrameTime, and time advances by it unscaled, unlike Unity,
            // which measures the real elapsed time and scales time by Time.timeScale; that
            // property does not exist in this stub.
            unscaledDeltaTime = FrameTime;
            unscaledTime += unscaledDeltaTime;
            time += unscaledDeltaTime;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) => until = Time.unscaledTime + time;
        public override bool keepWaiting => Time.unscaledTime < until - 1e-5f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal float waitUntil;
        internal int waitFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    internal static class Coroutines
    {
        public enum Phase { FixedUpdate, Update, EndOfFrame }
        private static readonly List<Coroutine> running = new List<Coroutine>();

        public static void Reset() => running.Clear();

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                co.done = true;
                return co;
            }
            running.Add(co);
            Advance(co);
            return co;
        }

        public static void Stop(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            running.Remove(co);
        }

        public static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in running.Where(c => c.owner == owner).ToList()) Stop(co);
        }

        private static bool Ready(Coroutine co, Phase phase)
        {
            if (phase == Phase.Update && Time.frameCount <= co.waitFrame) return false;
            switch (co.waitingOn)
            {
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == Phase.FixedUpdate;
                case WaitForSeconds _: return phase == Phase.Update && Time.time >= co.waitUntil - 1e-5f;
                case Coroutine other: return phase == Phase.Update && other.done;
                case IEnumerator custom: return phase == Phase.Update && !custom.MoveNext();
                default: return phase == Phase.Update;
            }
        }

        public static void Step(Phase phase)
        {
            foreach (var co in running.ToArray())
            {
                if (co.done || !co.owner || !co.owner.gameObject.activeInHierarchy) continue;
                if (Ready(co, phase)) Advance(co);
            }
            running.RemoveAll(c => c.done);
        }

        private static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitingOn = current;
                co.waitFrame = Time.frameCount;
                if (current is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                return;
            }
        }
    }
}
