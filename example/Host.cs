// The host's start: boots the stand-in engine, loads the world and the plug-in, and runs frames and typed lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The one place the start lives: Program and the tests call Boot once, then RunLine and Frame.
    /// </summary>
    public static class Host
    {
        public const float FrameTime = 1f / 30f;

        public static World World { get; private set; }
        public static MonoBehaviour Plugin { get; private set; }
        public static Player Player { get; private set; }
        public static string Root { get; private set; }
        public static bool Booted { get; private set; }
        /// <summary>Set by `quit` (and by Program at the end of input).</summary>
        public static bool QuitRequested { get; set; }
        /// <summary>Frames keep to 30 a second when set (Program), as fast as they go when not (tests).</summary>
        public static bool RealTime { get; set; }
        /// <summary>Where the host's own answers go (stdout unless a test catches them).</summary>
        public static Action<string> Out = s => System.Console.WriteLine(s);

        static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        static DateTime s_nextFrame = DateTime.UtcNow;

        /// <summary>
        /// Starts everything: the plug-in as BepInEx loads it, then the world as the game loads it
        /// (ObjectDB.Awake, ZNetScene.Awake), the terminal, the local player, one first frame.
        /// </summary>
        public static void Boot(string worldFile = null, string rootFolder = null)
        {
            if (Booted) return;
            Booted = true;
            Root = Path.GetFullPath(rootFolder ?? AppContext.BaseDirectory);
            worldFile ??= Path.Combine(AppContext.BaseDirectory, "world.txt");
            Directory.CreateDirectory(Root);
            BepInEx.Paths.BepInExRootPath = Path.Combine(Root, "BepInEx");

            LoadPlugin();

            World = World.Load(worldFile);
            foreach (string problem in World.Problems) Out("[world] " + problem);

            // The game's managers, as its main scene has them.
            Make<ZNet>("ZNet").m_worldName = World.Name;
            new WorldGenerator(World.Seed);
            Make<Game>("Game");
            EnvMan env = Make<EnvMan>("EnvMan");
            GameObject sun = new GameObject("Sun");
            Light light = sun.AddComponent<Light>();
            light.type = LightType.Directional;
            env.m_dirLight = light;
            env.m_environments.AddRange(World.Envs);
            env.m_biomes.AddRange(World.BiomeEnvs);
            Make<ZoneSystem>("ZoneSystem").m_locations.AddRange(World.Locations);
            DungeonDB.m_rooms.Clear();
            DungeonDB.m_rooms.AddRange(World.Rooms);
            foreach (var (key, text) in World.Words) Localization.instance.AddWord(key, text);

            GameObject spawners = new GameObject("SpawnSystemList");
            spawners.SetActive(false);
            spawners.AddComponent<SpawnSystemList>().m_spawners.AddRange(World.Spawns);

            // Filled while still inactive, so Awake sees the lists as the game's does.
            GameObject dbGo = new GameObject("ObjectDB");
            dbGo.SetActive(false);
            dbGo.AddComponent<ObjectDB>().m_items.AddRange(World.Items);
            dbGo.SetActive(true);
            GameObject sceneGo = new GameObject("ZNetScene");
            sceneGo.SetActive(false);
            sceneGo.AddComponent<ZNetScene>().m_prefabs.AddRange(World.Scene);
            sceneGo.SetActive(true);

            Make<Menu>("Menu");
            Make<Chat>("Chat");
            Make<Hud>("Hud");
            Make<MessageHud>("MessageHud");
            Make<global::Console>("Console");

            GameObject camGo = new GameObject("Main Camera");
            camGo.tag = "MainCamera";
            camGo.AddComponent<Camera>();
            camGo.AddComponent<GameCamera>();

            GameObject playerGo = new GameObject("Player");
            Player = playerGo.AddComponent<Player>();
            Player.m_localPlayer = Player;
            playerGo.transform.position = new Vector3(0f, Ground(Vector3.zero), 0f);
            foreach (var (item, count) in World.Start) Give(item, count);
            if (World.Wear != null) Player.m_helmetItem = Give(World.Wear, 1);

            Frame();
        }

        /// <summary>
        /// A fresh start in the same process (for the tests): the plug-in's patches are removed,
        /// every object goes, and Boot runs again with the given root (whose config file stays).
        /// </summary>
        public static void Reboot(string rootFolder = null, string worldFile = null)
        {
            if (Booted)
            {
                new HarmonyLib.Harmony(s_pluginId).UnpatchAll(s_pluginId);
                foreach (KeyCode k in s_pressed) Input.HostSetKey(k, false);
                s_pressed.Clear();
                EngineLoop.Reset();
                // The plug-in's lookups of the old world's prefabs, which are gone now.
                Plugin?.GetType().Assembly.GetType("SnakewaySurfer.Pictures")?.GetMethod("ClearCaches")?.Invoke(null, null);
                Booted = false;
                QuitRequested = false;
                World = null;
                Player = null;
                Plugin = null;
            }
            Boot(worldFile, rootFolder);
        }

        static string s_pluginId;

        static T Make<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        /// <summary>As BepInEx does: the [BepInPlugin] class of SnakewaySurfer.dll on a kept object.</summary>
        static void LoadPlugin()
        {
            Assembly asm = Assembly.Load("SnakewaySurfer");
            foreach (Type t in asm.GetTypes())
            {
                BepInEx.BepInPlugin attr = t.GetCustomAttribute<BepInEx.BepInPlugin>();
                if (attr == null || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                GameObject manager = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(manager);
                Out($"[host] loading {attr.Name} {attr.Version} ({attr.GUID})");
                s_pluginId = attr.GUID;
                Plugin = (MonoBehaviour)manager.AddComponent(t);
                return;
            }
            throw new Exception("No [BepInPlugin] class in SnakewaySurfer.dll");
        }

        static float Ground(Vector3 at)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h, 1000) ? h : 0f;
        }

        /// <summary>The ground as the game has it: a Heightmap a 64 m zone, on the zones around the point, with the terrain material.</summary>
        static void LayTerrain(Vector3 at)
        {
            if (World.Terrain == null) return;
            const int n = 8;
            for (int zx = -1; zx <= 1; zx++)
                for (int zz = -1; zz <= 1; zz++)
                {
                    Vector3 c = new Vector3((Mathf.Round(at.x / 64f) + zx) * 64f, 0f, (Mathf.Round(at.z / 64f) + zz) * 64f);
                    if (Heightmap.FindHeightmap(c) != null) continue;
                    GameObject go = new GameObject("Heightmap");
                    go.transform.position = c;
                    go.AddComponent<Heightmap>().m_material = World.Terrain;
                    // Its mesh: the world's heights on an 8 m grid.
                    Vector3[] v = new Vector3[(n + 1) * (n + 1)];
                    int[] tri = new int[n * n * 6];
                    for (int i = 0, k = 0; i <= n; i++)
                        for (int j = 0; j <= n; j++)
                        {
                            Vector3 local = new Vector3(j * 8f - 32f, 0f, i * 8f - 32f);
                            v[i * (n + 1) + j] = new Vector3(local.x, Ground(c + local), local.z);
                            if (i == n || j == n) continue;
                            int a = i * (n + 1) + j;
                            foreach (int d in new[] { 0, n + 1, 1, 1, n + 1, n + 2 }) tri[k++] = a + d;
                        }
                    Mesh mesh = new Mesh { name = "Heightmap", vertices = v, triangles = tri };
                    mesh.RecalculateNormals();
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterial = World.Terrain;
                }
        }

        /// <summary>One frame of the player loop; a pressed key goes up after it.</summary>
        public static void Frame()
        {
            if (RealTime)
            {
                TimeSpan wait = s_nextFrame - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) System.Threading.Thread.Sleep(wait);
                s_nextFrame = (wait > TimeSpan.Zero ? s_nextFrame : DateTime.UtcNow) + TimeSpan.FromSeconds(FrameTime);
            }
            if (Player != null) LayTerrain(Player.transform.position);
            EngineLoop.Step(FrameTime);
            foreach (KeyCode k in s_pressed) Input.HostSetKey(k, false);
            s_pressed.Clear();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n && !QuitRequested; i++) Frame();
        }

        /// <summary>Applies one typed line: a host word, else a console command.</summary>
        public static void RunLine(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return;
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string arg = a.Length > 1 ? a[1] : "";
            switch (a[0].ToLowerInvariant())
            {
                case "quit": QuitRequested = true; return;
                case "press": if (Key(arg, out KeyCode pk)) { Input.HostSetKey(pk, true); s_pressed.Add(pk); } return;
                case "hold": if (Key(arg, out KeyCode hk)) Input.HostSetKey(hk, true); return;
                case "release": if (Key(arg, out KeyCode rk)) Input.HostSetKey(rk, false); return;
                case "screen": Out(Screen()); return;
                case "player": Out(Describe()); return;
                case "walk": Walk(Num(arg, 5f)); return;
                case "turn":
                    Player.transform.rotation = Quaternion.Euler(0f, Num(arg, 90f), 0f) * Player.transform.rotation;
                    Out($"[host] facing {Player.transform.eulerAngles.y:0} degrees");
                    return;
                case "use": Use(); return;
                case "build": Build(arg); return;
                case "sleep": Sleep(); return;
                case "frames": Frames((int)Num(arg, 1f)); return;
            }
            global::Console.instance.TryRunCommand(line);
        }

        static float Num(string s, float fallback)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;
        }

        static bool Key(string name, out KeyCode key)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            if (Enum.TryParse(name, true, out key)) return true;
            Out("[host] no key " + name);
            return false;
        }

        /// <summary>What the last frame drew with GUI, one drawn thing a line.</summary>
        public static string Screen()
        {
            StringBuilder sb = new StringBuilder("[screen]");
            foreach (var d in GUI.LastFrame) sb.Append("\n  ").Append(d);
            return sb.ToString();
        }

        /// <summary>The player's state: position, health, stamina, foods, skills, inventory, helmet shown.</summary>
        public static string Describe()
        {
            Player p = Player;
            Vector3 pos = p.transform.position;
            StringBuilder sb = new StringBuilder();
            sb.Append(CultureInfo.InvariantCulture, $"[player] {p.GetPlayerName()} at ({pos.x:0.0}, {pos.y:0.0}, {pos.z:0.0}) facing {p.transform.eulerAngles.y:0}");
            sb.Append(CultureInfo.InvariantCulture, $"\n  health {p.GetHealth():0}/{p.GetMaxHealth():0}, stamina {p.GetStamina():0}/{p.GetMaxStamina():0}");
            sb.Append("\n  foods: ").Append(string.Join(", ", p.m_foods.Select(f => $"{L(f.m_name)} ({f.m_time:0} s)")));
            sb.Append("\n  skills: ").Append(string.Join(", ", p.m_skills.m_skillData.Values.Select(s => $"{s.m_info.m_skill} {s.m_level:0.##}")));
            sb.Append("\n  inventory: ").Append(string.Join(", ", p.GetInventory().GetAllItems().Select(i => $"{L(i.m_shared.m_name)} x{i.m_stack}")));
            int helmet = p.m_visEquipment.m_currentHelmetItemHash;
            sb.Append("\n  helmet shown: ").Append(helmet == 0 ? "none" : ObjectDB.instance.GetItemPrefab(helmet)?.name ?? helmet.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        static string L(string s) => Localization.instance != null ? Localization.instance.Localize(s) : s;

        /// <summary>Forward through the player's own controls until the distance is covered or a frame limit passes.</summary>
        static void Walk(float metres)
        {
            Vector3 from = Player.transform.position;
            int limit = 60 + (int)(Mathf.Abs(metres) * 30f), n = 0;
            Player.m_hostMove = new Vector3(0f, 0f, Mathf.Sign(metres));
            try
            {
                for (; n < limit && !QuitRequested; n++)
                {
                    Vector3 d = Player.transform.position - from;
                    if (new Vector2(d.x, d.z).magnitude >= Mathf.Abs(metres)) break;
                    Frame();
                }
            }
            finally { Player.m_hostMove = Vector3.zero; }
            Vector3 moved = Player.transform.position - from;
            Out($"[host] walked {new Vector2(moved.x, moved.z).magnitude:0.0} m in {n} frames");
        }

        /// <summary>The nearest thing to use within 4 m in front of the player.</summary>
        static void Use()
        {
            Interactable best = null;
            float bestD = 4f;
            foreach (MonoBehaviour m in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!(m is Interactable i) || m.gameObject == Player.gameObject) continue;
                Vector3 d = m.transform.position - Player.transform.position;
                d.y = 0f;
                if (d.magnitude < bestD && Vector3.Dot(d.normalized, Player.transform.forward) > 0.3f) { best = i; bestD = d.magnitude; }
            }
            if (best == null) { Out("[host] nothing to use in front of you"); return; }
            Out($"[host] use {((Component)best).name}: {(Player.Interact(((Component)best).gameObject, false, false) ? "done" : "nothing happens")}");
        }

        /// <summary>A piece from the hammer's table, placed 3 m in front, its cost taken as the game does.</summary>
        static void Build(string name)
        {
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            PieceTable table = hammer?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            GameObject prefab = table?.m_pieces.FirstOrDefault(g => g != null && (g.name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || L(g.GetComponent<Piece>().m_name).Replace(" ", "").Equals(name.Replace("_", ""), StringComparison.OrdinalIgnoreCase)));
            if (prefab == null)
            {
                Out("[host] the hammer builds: " + string.Join(", ", table?.m_pieces.Where(g => g != null).Select(g => g.name) ?? new string[0]));
                return;
            }
            if (Player.GetInventory().CountItems("$item_hammer") == 0 && Player.GetInventory().CountItems(hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) == 0)
            {
                Out("[host] you need a hammer");
                return;
            }
            Vector3 at = Player.transform.position + Player.transform.forward * 3f;
            at.y = Ground(at);
            Quaternion rot = Quaternion.LookRotation(-Player.transform.forward, Vector3.up);
            Out($"[host] build {prefab.name}: {(Player.PlacePiece(prefab.GetComponent<Piece>(), at, rot) ? "placed" : "not placed")}");
        }

        /// <summary>Into a bed (the nearest, or a free one put down in front), sleep, wake next morning.</summary>
        static void Sleep()
        {
            Bed bed = Object.FindObjectsOfType<Bed>().OrderBy(b => Vector3.Distance(b.transform.position, Player.transform.position)).FirstOrDefault();
            if (bed == null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("bed");
                if (prefab == null) { Out("[host] no bed"); return; }
                // Beside the player, off the way ahead (where a built piece may stand).
                Vector3 at = Player.transform.position + Player.transform.right * 2.5f;
                at.y = Ground(at);
                bed = Object.Instantiate(prefab, at, Player.transform.rotation).GetComponent<Bed>();
                Frame();
            }
            // The game's own sleep (Game.Update): asleep after a moment, up next morning.
            if (!Player.Interact(bed.gameObject, false, false) && !Player.InBed()) { Out("[host] can't get into the bed"); return; }
            Out("[host] in bed");
            bool slept = false;
            for (int n = 0; n < 30 * 30 && Player.InBed() && !QuitRequested; n++)
            {
                Frame();
                slept |= Player.IsSleeping();
            }
            if (!slept) Out("[host] didn't fall asleep");
            Out($"[host] woke on day {(int)(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec)}");
        }

        /// <summary>Puts the named item into the player's inventory.</summary>
        public static ItemDrop.ItemData Give(string item, int count)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null) { Out("[host] no item " + item); return null; }
            return Player.GetInventory().AddItem(prefab, count);
        }
    }
}
