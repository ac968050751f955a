using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;

// One world at a time: the engine, the game and the plug-in are static, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SnakewaySurfer.Tests
{
    /// <summary>
    /// Starts the plug-in through the start's own boot code (Example.Host) and catches everything
    /// it prints: console output, messages to the player and the plug-in's log lines.
    /// </summary>
    internal static class Play
    {
        static readonly StringWriter s_out = new StringWriter();

        /// <summary>
        /// A fresh world in a fresh folder. With <paramref name="config"/> (`Key = Value` lines) the
        /// first start writes the .cfg, the lines go into it, and the world starts again with them.
        /// </summary>
        public static Player Fresh(params string[] config)
        {
            string root = Path.Combine(Path.GetTempPath(), "surf-tests", Guid.NewGuid().ToString("N"));
            Boot(root);
            if (config.Length == 0) return Host.Player;
            WriteConfig(root, config);
            return Boot(root);
        }

        /// <summary>Boots again in the same folder, as a second start of the program would.</summary>
        public static Player Boot(string root)
        {
            System.Console.SetOut(s_out);
            s_out.GetStringBuilder().Clear();
            Host.Reboot(root);
            // The same draws every time, so a run goes the same way in every test run.
            UnityEngine.Random.InitState(1);
            return Host.Player;
        }

        public static string ConfigPath(string root) => Path.Combine(root, "BepInEx", "config", global::SnakewaySurfer.Plugin.PluginGUID + ".cfg");

        /// <summary>
        /// Sets `Key = Value` lines of a .cfg that a start has written; a `[Section]` line makes
        /// the keys after it be looked for from that section on.
        /// </summary>
        public static void WriteConfig(string root, params string[] lines)
        {
            string path = ConfigPath(root);
            string[] text = File.ReadAllLines(path);
            int from = 0;
            foreach (string line in lines)
            {
                if (line.StartsWith("["))
                {
                    from = Array.IndexOf(text, line);
                    Assert.True(from >= 0, "no section " + line);
                    continue;
                }
                string key = line.Split('=')[0].Trim();
                int at = Array.FindIndex(text, from, l => !l.StartsWith("#") && l.Split('=')[0].Trim() == key);
                Assert.True(at >= 0, "no setting " + key);
                text[at] = line;
            }
            File.WriteAllLines(path, text);
        }

        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>A field of an object of src/, private ones too; without an object, of the run.</summary>
        public static object Get(object o, string field) => o.GetType().GetField(field, Any).GetValue(o);
        public static object Get(string field) => Get(SurfGame.Active, field);
        public static void Set(string field, object value) => typeof(SurfGame).GetField(field, Any).SetValue(SurfGame.Active, value);
        public static object Call(string method, params object[] args) => typeof(SurfGame).GetMethod(method, Any).Invoke(SurfGame.Active, args);

        /// <summary>Everything printed since the last call.</summary>
        public static string Take()
        {
            string s = s_out.ToString();
            s_out.GetStringBuilder().Clear();
            return s;
        }

        /// <summary>Types a line at the start's console and returns what it printed.</summary>
        public static string Type(string line)
        {
            Take();
            Host.RunLine(line);
            return Take();
        }

        /// <summary>Runs frames, holding the given keys down throughout.</summary>
        public static string Frames(int n, params KeyCode[] held)
        {
            foreach (KeyCode k in held) Input.HostSetKey(k, true);
            Host.Frames(n);
            foreach (KeyCode k in held) Input.HostSetKey(k, false);
            return Take();
        }
    }
}
