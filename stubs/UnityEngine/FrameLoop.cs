// Stand-in for Unity's player loop, Time and coroutines. FrameLoop is this stand-in's own entry
// point: the host (and the tests) call Step() once a frame; everything else is Unity's API.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class FrameLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();

        // Seconds one frame lasts; FixedUpdate runs once a frame with the same step.
        public static float FrameSeconds = 0.02f;

        /// <summary>Raised at the start of every frame, before the behaviours update.</summary>
        public static event Action BeforeFrame;

        internal static void Register(MonoBehaviour mb) => s_behaviours.Add(mb);

        internal static void ScheduleDestroy(Object obj, float delay) =>
            s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));

        public static void Step()
        {
            Time.Advance(FrameSeconds);
            BeforeFrame?.Invoke();
            s_behaviours.RemoveAll(b => !b);
            var current = s_behaviours.ToArray();
            foreach (var mb in current)
                if (mb.m_awoken && !mb.m_started && mb.isActiveAndEnabled)
                {
                    mb.m_started = true;
                    Lifecycle.Call(mb, "Start");
                }
            Time.inFixedTimeStep = true;
            Run(current, "FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Time.inFixedTimeStep = false;
            Run(current, "Update");
            foreach (var mb in current)
            {
                if (!mb || !mb.gameObject.activeInHierarchy) continue;
                RunInvokes(mb);
                foreach (var co in mb.m_coroutines.ToArray()) if (mb) co.Step();
            }
            Run(current, "LateUpdate");
            DestroyDue();
        }

        /// <summary>Runs frames until the given game seconds have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameSeconds));
            for (int i = 0; i < frames; i++) Step();
        }

        private static void Run(MonoBehaviour[] current, string message)
        {
            foreach (var mb in current)
                if (mb.m_started && mb.isActiveAndEnabled && Lifecycle.Has(mb, message)) Lifecycle.Call(mb, message);
        }

        private static void RunInvokes(MonoBehaviour mb)
        {
            foreach (var inv in mb.m_invokes.ToArray())
            {
                if (Time.time < inv.At) continue;
                if (inv.Rate > 0) inv.At += inv.Rate; else mb.m_invokes.Remove(inv);
                Lifecycle.Call(mb, inv.Method);
                if (!mb) return;
            }
        }

        private static void DestroyDue()
        {
            foreach (var p in s_pendingDestroy.ToArray())
            {
                if (p.Value > Time.time) continue;
                s_pendingDestroy.Remove(p);
                if (p.Key) p.Key.DestroyNow();
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float fixedUnscaledTime => unscaledTime;
        /// <summary>
        /// Unity smooths this over recent frames; here it equals deltaTime.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Unity's realtime clock keeps running between frames; here it moves only in Advance, by
        /// whole frames.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double timeAsDouble => time;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static float timeSinceLevelLoad => time;
        public static bool inFixedTimeStep { get; internal set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            // Unity keeps fixedDeltaTime as set; here every frame overwrites it with the scaled
            // frame step, so a value set by code lasts only until the next frame.
            fixedDeltaTime = deltaTime;
            time += deltaTime;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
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
        private float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                return Time.realtimeSinceStartup < m_until;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        /// <summary>
        /// Only 0 or 1 here; Unity reports partial progress while loading.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_wait;
        private float m_until;
        private int m_frame = -1;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            m_done = true;
            m_owner.m_coroutines.Remove(this);
        }

        // Resumes the routine once what it waits for is over, then runs it to its next yield.
        internal void Step()
        {
            // A routine runs at most once a frame: one started this frame resumes on the next.
            if (m_done || m_frame == Time.frameCount || Waiting()) return;
            m_frame = Time.frameCount;
            m_wait = null;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (m_done) return;
                if (!more) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { m_stack.Push(nested); continue; }
                m_wait = y;
                if (y is WaitForSeconds w) m_until = Time.time + w.m_Seconds;
                if (y is Coroutine c && c.m_done) continue;
                if (y is AsyncOperation op && op.isDone) continue;
                return;
            }
            Stop();
        }

        private bool Waiting()
        {
            switch (m_wait)
            {
                case WaitForSeconds _: return Time.time < m_until;
                case CustomYieldInstruction c: return c.keepWaiting;
                case Coroutine co: return !co.m_done;
                case AsyncOperation op: return !op.isDone;
                // WaitForEndOfFrame, WaitForFixedUpdate and null all end up here, so each resumes
                // in the next frame's coroutine pass after Update; Unity resumes the first two at
                // the end of the same frame or after FixedUpdate.
                default: return false;
            }
        }
    }
}
