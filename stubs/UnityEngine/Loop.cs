// Stand-in for the Unity engine: the player loop, MonoBehaviour and its messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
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
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> s_destroy = new List<(Object, float)>();

        internal static void Register(MonoBehaviour mb) => s_behaviours.Add(mb);
        internal static void QueueDestroy(Object obj, float t) => s_destroy.Add((obj, t <= 0 ? float.NegativeInfinity : Time.time + t));

        /// <summary>Runs one frame of deltaTime seconds (unscaled): Time, Input, Start, Update,
        /// Animators, LateUpdate, OnGUI (Layout and Repaint), then pending Destroys.</summary>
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
                Messages.Send(mb, "Start");
            }
            Run(all, "Update", true);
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
    }
}
