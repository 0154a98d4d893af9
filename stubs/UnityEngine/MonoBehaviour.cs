// Stand-in for Unity's Behaviour and MonoBehaviour: the message methods (Awake, OnEnable, Start,
// Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy), coroutines and Invoke, run by FrameLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        [SerializeField] internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (value == m_Enabled) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy && mb.m_awoken)
                    Lifecycle.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => this && m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        internal readonly List<Invocation> m_invokes = new List<Invocation>();

        public bool useGUILayout { get; set; } = true;

        /// <summary>
        /// This starts the routine whatever the object's state, but Unity refuses to start a
        /// coroutine on an inactive game object: it logs an error and returns null.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            co.Step();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) =>
            StartCoroutine((IEnumerator)Lifecycle.Method(GetType(), methodName).Invoke(this, null));
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in m_coroutines.ToArray()) if (co.m_root == routine) co.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (var co in m_coroutines.ToArray()) co.Stop();
        }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            m_invokes.Add(new Invocation { Method = methodName, At = Time.time + time, Rate = repeatRate });
        public void CancelInvoke() => m_invokes.Clear();
        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.Method == methodName);
        public bool IsInvoking(string methodName) => m_invokes.Exists(i => i.Method == methodName);
        public bool IsInvoking() => m_invokes.Count > 0;

        /// <summary>
        /// Unlike Lifecycle.Call, this does not catch an exception thrown by the message, so the
        /// caller gets it wrapped in TargetInvocationException. Unity logs exceptions from message
        /// methods and carries on.
        /// </summary>
        internal void CallMessage(string method, object arg)
        {
            var m = Lifecycle.Method(GetType(), method);
            if (m == null) return;
            m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { arg });
        }

        public static void print(object message) => Debug.Log(message);

        internal class Invocation
        {
            public string Method;
            public float At, Rate;
        }
    }

    // Calls the message methods at the moments Unity does.
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Method(Type type, string name)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name), out var m)) return m;
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var c in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (c.Name == name && c.GetParameters().Length <= 1) { m = c; break; }
                return s_methods[(type, name)] = m;
            }
        }

        internal static bool Has(MonoBehaviour mb, string name) => Method(mb.GetType(), name) != null;

        internal static void Call(MonoBehaviour mb, string name)
        {
            var m = Method(mb.GetType(), name);
            if (m == null || m.GetParameters().Length != 0) return;
            object result;
            try { result = m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return; }
            if (result is IEnumerator routine && mb) mb.StartCoroutine(routine);
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                Call(mb, "Awake");
            }
            if (mb && mb.m_Enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && mb) Awake(mb);
            foreach (var child in go.transform.m_children.ToArray())
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && mb && mb.m_awoken && mb.m_Enabled)
                {
                    Call(mb, "OnDisable");
                    foreach (var co in mb.m_coroutines.ToArray()) co.Stop();
                }
            foreach (var child in go.transform.m_children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        internal static void Destroyed(MonoBehaviour mb)
        {
            foreach (var co in mb.m_coroutines.ToArray()) co.Stop();
            mb.m_invokes.Clear();
            if (mb.m_awoken) Call(mb, "OnDestroy");
        }
    }
}
