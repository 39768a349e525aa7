// Stand-in for Unity's MonoBehaviour, coroutines and the player loop (UnityEngine), stepped by the test host via EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineLoop.s_coroutines.Add(co);
            co.Advance();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)EngineLoop.Send(this, methodName));
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in EngineLoop.s_coroutines) if (c.m_owner == this && c.m_root == routine) c.m_done = true;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in EngineLoop.s_coroutines) if (c.m_owner == this) c.m_done = true;
        }

        public void Invoke(string methodName, float time) => StartInvoke(methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StartInvoke(methodName, time, repeatRate);
        void StartInvoke(string methodName, float time, float rate) => StartCoroutine(InvokeRoutine(methodName, time, rate)).m_invoke = methodName;
        IEnumerator InvokeRoutine(string methodName, float time, float rate)
        {
            if (time > 0) yield return new WaitForSeconds(time); else yield return null;
            while (true)
            {
                EngineLoop.Send(this, methodName);
                if (rate < 0) yield break;
                yield return new WaitForSeconds(rate);
            }
        }
        public void CancelInvoke()
        {
            foreach (Coroutine c in EngineLoop.s_coroutines) if (c.m_owner == this && c.m_invoke != null) c.m_done = true;
        }
        public void CancelInvoke(string methodName)
        {
            foreach (Coroutine c in EngineLoop.s_coroutines) if (c.m_owner == this && c.m_invoke == methodName) c.m_done = true;
        }
        public bool IsInvoking(string methodName) => EngineLoop.s_coroutines.Any(c => c.m_owner == this && !c.m_done && c.m_invoke == methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_seconds; public WaitForSeconds(float seconds) { m_seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// This stub has no fixed-step handling for WaitForFixedUpdate. Coroutine.Ready falls to its
    /// default case for it, so it resumes after Update on a later frame like yield return null.
    /// Unity instead resumes it after the next FixedUpdate.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new();
        internal bool m_done;
        internal string m_invoke;
        object m_wait;
        float m_resumeAt;
        int m_frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_root = routine; if (routine != null) m_stack.Push(routine); else m_done = true; }

        internal bool Ready(bool endOfFrame)
        {
            if (m_done) return false;
            if (m_owner == null || !m_owner.gameObject.activeInHierarchy) { m_done = true; return false; }
            return m_wait switch
            {
                WaitForEndOfFrame => endOfFrame,
                WaitForSeconds => !endOfFrame && Time.time >= m_resumeAt,
                Coroutine c => !endOfFrame && c.m_done,
                _ => !endOfFrame && m_frame != Time.frameCount,
            };
        }

        internal void Advance()
        {
            m_frame = Time.frameCount;
            while (!m_done)
            {
                if (m_stack.Count == 0) { m_done = true; return; }
                IEnumerator top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { m_done = true; EngineLoop.Report(e); return; }
                if (!moved) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                if (y is WaitForSeconds w) m_resumeAt = Time.time + w.m_seconds;
                m_wait = y;
                return;
            }
        }
    }

    public static class Time
    {
        static float s_deltaTime;
        internal static double s_time, s_fixedTime;
        // Inside FixedUpdate Unity reports the fixed clock and step.
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixedTimeStep ? s_fixedTime : s_time;
        public static float deltaTime { get => inFixedTimeStep ? fixedDeltaTime : s_deltaTime; internal set => s_deltaTime = value; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime => (float)s_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This returns the scaled fixed clock, so it follows timeScale. In Unity,
        /// fixedUnscaledTime ignores timeScale.
        /// </summary>
        public static float fixedUnscaledTime => fixedTime;
        /// <summary>
        /// This is the raw deltaTime with no smoothing over frames, unlike Unity's smoothed value.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        /// <summary>
        /// EngineLoop.Step never reads this value, so a large step is not capped and runs every
        /// fixed step that fits into it. Unity caps deltaTime at maximumDeltaTime.
        /// </summary>
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static float timeSinceLevelLoad => time;
        public static bool inFixedTimeStep { get; internal set; }
    }

    // Host-side player loop: not Unity API. The test host steps frames with EngineLoop.Step.
    public static class EngineLoop
    {
        public static readonly List<Exception> Errors = new();
        internal static readonly List<MonoBehaviour> s_behaviours = new();
        internal static readonly List<Coroutine> s_coroutines = new();
        internal static readonly List<(Object obj, float due)> s_pendingDestroy = new();
        static readonly Dictionary<(Type, string, bool), MethodInfo> s_methods = new();
        static readonly Dictionary<Type, int> s_order = new();

        public static void Step(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.s_time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartupAsDouble += deltaTime;
            Time.frameCount++;

            MonoBehaviour[] list = s_behaviours.OrderBy(b => OrderOf(b.GetType())).ToArray();
            foreach (MonoBehaviour b in list)
                if (b.isActiveAndEnabled && !b.m_started)
                {
                    b.m_started = true;
                    if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
                }
            // As many fixed steps as fit into the time that passed, like Unity's fixed-update loop.
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-6)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                try { Run(list, "FixedUpdate"); }
                finally { Time.inFixedTimeStep = false; }
            }
            Run(list, "Update");
            RunCoroutines(false);
            Run(list, "LateUpdate");
            RunCoroutines(true);
            RunDueDestroys();
        }

        public static void Reset()
        {
            foreach (GameObject go in Object.AllOfType<GameObject>()) if (go.transform.m_parent is null) Object.DestroyImmediate(go);
            foreach (Object o in Object.s_live.Values.ToArray()) Object.DestroyImmediate(o);
            s_behaviours.Clear(); s_coroutines.Clear(); s_pendingDestroy.Clear(); Physics.s_colliders.Clear(); Errors.Clear();
            Time.s_time = Time.s_fixedTime = 0;
            Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.realtimeSinceStartupAsDouble = 0; Time.frameCount = 0; Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f;
            Physics.queriesHitTriggers = true; Random.InitState(12345);
        }

        public static IReadOnlyList<Object> LiveObjects => Object.s_live.Values.ToList();

        static void Run(MonoBehaviour[] list, string message)
        {
            foreach (MonoBehaviour b in list)
                if (b.m_started && b.isActiveAndEnabled && Find(b.GetType(), message) != null) Send(b, message);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in s_coroutines.ToArray()) if (c.Ready(endOfFrame)) c.Advance();
            s_coroutines.RemoveAll(c => c.m_done);
        }

        public static void RunDueDestroys()
        {
            while (true)
            {
                int i = s_pendingDestroy.FindIndex(p => p.due <= Time.time);
                if (i < 0) return;
                Object o = s_pendingDestroy[i].obj;
                s_pendingDestroy.RemoveAt(i);
                if (o) o.DestroyNow();
            }
        }

        static int OrderOf(Type t)
        {
            if (!s_order.TryGetValue(t, out int order))
                s_order[t] = order = (t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order) ?? 0;
            return order;
        }

        // Engine messages take no parameter; SendMessage may also pass one value.
        internal static MethodInfo Find(Type type, string name, bool withArg = false)
        {
            if (s_methods.TryGetValue((type, name, withArg), out MethodInfo mi)) return mi;
            for (Type t = type; t != null && mi == null; t = t.BaseType)
                mi = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.GetParameters().Length <= (withArg ? 1 : 0) && !m.IsGenericMethodDefinition)
                    .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            return s_methods[(type, name, withArg)] = mi;
        }

        // Calls a Unity message (private or public) on target; exceptions are logged like Unity does and kept in Errors.
        internal static object Send(object target, string name, object arg = null, bool withArg = false)
        {
            MethodInfo mi = Find(target.GetType(), name, withArg);
            if (mi == null) return null;
            try { return mi.Invoke(target, mi.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); return null; }
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }
    }
}
