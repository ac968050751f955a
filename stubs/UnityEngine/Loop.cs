// Stand-in for the Unity engine: the player loop, MonoBehaviour and its messages, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (m_destroyed || !m_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineLoop.s_coroutines.Add(c);
            c.Resume();
            return c;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in EngineLoop.s_coroutines) if (ReferenceEquals(c.m_owner, this)) c.m_done = true;
        }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EngineLoop.s_invokes.Add(new EngineLoop.Invocation { owner = this, method = methodName, at = Time.time + time, repeat = repeatRate });
    }

    /// <summary>A running coroutine: a stack of nested enumerators and what the top one waits for (a next frame
    /// or another coroutine).</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        object m_wait;
        int m_waitFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal bool Ready() => !m_done && (m_wait is Coroutine c ? c.m_done : Time.frameCount > m_waitFrame);

        internal void Resume()
        {
            while (!m_done)
            {
                IEnumerator top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; return; }
                if (!moved)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) m_done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = y;
                m_waitFrame = Time.frameCount;
                return;
            }
        }
    }

    /// <summary>Finds and calls the engine's messages (Awake, Update, ...): any instance method with that name and no
    /// parameters, private ones included, cached per type.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return s_cache[(type, name)] = m;
        }

        internal static object Send(MonoBehaviour mb, string name) => SendAny(mb, name);

        internal static object SendAny(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            return m == null ? null : Call(target, m);
        }

        /// <summary>Calls; an exception is logged and the loop goes on, as the engine does.</summary>
        internal static object Call(object target, MethodInfo m)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }
    }

    /// <summary>The player loop. The host calls Step once a frame.</summary>
    public static class EngineLoop
    {
        internal struct Invocation { public MonoBehaviour owner; public string method; public float at, repeat; }

        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> s_invokes = new List<Invocation>();
        static readonly List<(Object obj, float at)> s_destroy = new List<(Object, float)>();

        internal static void Register(MonoBehaviour mb) => s_behaviours.Add(mb);
        internal static void QueueDestroy(Object obj, float t) => s_destroy.Add((obj, t <= 0 ? float.NegativeInfinity : Time.time + t));

        /// <summary>Runs one frame of deltaTime seconds (unscaled): Time, Input, Start, Update, Invoke,
        /// coroutines, Animators, LateUpdate, OnGUI (Layout and Repaint), then pending Destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            s_behaviours.RemoveAll(b => b.m_destroyed);
            MonoBehaviour[] all = s_behaviours.ToArray();

            foreach (MonoBehaviour mb in all)
            {
                if (mb.m_started || !mb.isActiveAndEnabled) continue;
                mb.m_started = true;
                if (Messages.Send(mb, "Start") is IEnumerator e) mb.StartCoroutine(e);
            }
            Run(all, "Update", true);
            RunInvokes();
            RunCoroutines();
            Animator.StepAll(Time.deltaTime);
            Run(all, "LateUpdate", true);
            GUI.RunFrame(() =>
            {
                foreach (MonoBehaviour mb in s_behaviours.ToArray())
                {
                    MethodInfo m = Messages.Find(mb.GetType(), "OnGUI");
                    if (m == null || !mb.isActiveAndEnabled) continue;
                    GUI.BeginCall();
                    Messages.Call(mb, m);
                }
            });

            for (int i = 0; i < s_destroy.Count; i++)
            {
                if (s_destroy[i].at > Time.time) continue;
                Object o = s_destroy[i].obj;
                s_destroy.RemoveAt(i--);
                if (!o.m_destroyed) Object.DestroyNow(o);
            }
        }

        /// <summary>Destroys every object (calling OnDisable/OnDestroy), drops pending work and lets go of all keys,
        /// so a host can boot a fresh world in the same process.</summary>
        public static void Reset()
        {
            foreach (Object o in new List<Object>(Object.s_live))
                if (o is GameObject go && !go.m_destroyed && (object)go.transform.m_parent == null) Object.DestroyNow(go);
            foreach (Object o in Object.s_live) o.m_destroyed = true;
            Object.s_live.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_invokes.Clear();
            s_destroy.Clear();
            Input.Reset();
        }

        static void Run(MonoBehaviour[] list, string message, bool startedOnly)
        {
            foreach (MonoBehaviour mb in list)
            {
                if (!mb.isActiveAndEnabled || (startedOnly && !mb.m_started)) continue;
                MethodInfo m = Messages.Find(mb.GetType(), message);
                if (m != null) Messages.Call(mb, m);
            }
        }

        static void RunInvokes()
        {
            foreach (Invocation inv in s_invokes.ToArray())
            {
                if (inv.at > Time.time) continue;
                int i = s_invokes.IndexOf(inv);
                if (i < 0) continue;
                if (inv.owner.m_destroyed) { s_invokes.RemoveAt(i); continue; }
                if (inv.repeat > 0) s_invokes[i] = new Invocation { owner = inv.owner, method = inv.method, at = inv.at + inv.repeat, repeat = inv.repeat };
                else s_invokes.RemoveAt(i);
                MethodInfo m = Messages.Find(inv.owner.GetType(), inv.method);
                if (m != null) Messages.Call(inv.owner, m);
                else Debug.LogError($"Trying to Invoke method: {inv.owner.GetType().Name}.{inv.method} couldn't be called.");
            }
        }

        static void RunCoroutines()
        {
            s_coroutines.RemoveAll(c => c.m_done || c.m_owner.m_destroyed);
            foreach (Coroutine c in s_coroutines.ToArray())
                if (!c.m_owner.m_destroyed && c.m_owner.m_go.activeInHierarchy && c.Ready()) c.Resume();
        }
    }
}
