// Stand-in for the Unity engine: Time, Input and KeyCode, Screen, Cursor, Debug, Resources and SceneManagement.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        static float s_delta, s_unscaledDelta;

        public static float time { get; private set; }
        public static float deltaTime => s_delta;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime => s_unscaledDelta;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>Seconds of frames stepped so far (the host's clock, not the machine's).</summary>
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            s_unscaledDelta = dt;
            s_delta = dt * timeScale;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            time += s_delta;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>Keys as the host sets them; a frame sees the state at its start.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_now = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>();

        // ---- the host's side ----
        public static void HostSetKey(KeyCode key, bool down) { if (down) s_held.Add(key); else s_held.Remove(key); }

        internal static void Reset()
        {
            s_held.Clear();
            s_now.Clear();
            s_down.Clear();
            mousePosition = Vector3.zero;
        }

        internal static void BeginFrame()
        {
            var prev = s_now;
            s_now = new HashSet<KeyCode>(s_held);
            s_down = new HashSet<KeyCode>(s_now);
            s_down.ExceptWith(prev);
        }

        // ---- the game's side ----
        public static Vector3 mousePosition { get; private set; }
        public static bool GetKey(KeyCode key) => s_now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>"Horizontal"/"Vertical" from arrows and WASD; the mouse axes stay 0 (the host moves no mouse).
        /// Like the engine, an axis nobody defined throws.</summary>
        public static float GetAxis(string axis)
        {
            switch (axis)
            {
                // Returns the raw -1, 0 or 1 at once, as Unity's GetAxisRaw would, while Unity's
                // GetAxis smooths toward that value over several frames. Opposite keys held
                // together give 0.
                case "Horizontal":
                    return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical":
                    return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                case "Mouse X": case "Mouse Y":
                    return 0f;
            }
            throw new ArgumentException($"Input Axis {axis} is not setup.");
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, whereas Unity reports the real window or render size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>Writes to the console (errors and exceptions to standard error).</summary>
    public static class Debug
    {
        static string Text(object message) => message?.ToString() ?? "Null";
        public static void LogWarning(object message) => Console.WriteLine(Text(message));
        public static void LogError(object message) => Console.Error.WriteLine(Text(message));
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public static class Resources
    {
        /// <summary>All live objects of the type: inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (Object o in new List<Object>(Object.s_live)) if (o is T t && !o.m_destroyed) l.Add(t);
            return l.ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    internal static class NamespaceMarker { }
}
