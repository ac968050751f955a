// The host's world loader: builds the game's prefabs, spawn tables, environments and words from world.txt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Reads the world file: one thing a line, `kind Name key=value ...`. A key names a game field
    /// without its m_ (`health=40` sets m_health) on the prefab's components, its ItemData or
    /// SharedData; `a.b=v` reaches into a field's object; `@path` names a child of the prefab.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// The name the world line sets; it stays "Example" when the file has no world line.
        /// </summary>
        public string Name = "Example";
        public int Seed = 12345;
        /// <summary>
        /// Every prefab by its name, in any letter case. A later line with the same name replaces
        /// the entry, but the earlier object stays under Holder and in Scene.
        /// </summary>
        public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only objects of the item kind, in file order.
        /// </summary>
        public readonly List<GameObject> Items = new List<GameObject>();
        /// <summary>
        /// Every prefab made from a line, except locations and rooms.
        /// </summary>
        public readonly List<GameObject> Scene = new List<GameObject>();
        public readonly List<EnvSetup> Envs = new List<EnvSetup>();
        public readonly List<BiomeEnvSetup> BiomeEnvs = new List<BiomeEnvSetup>();
        public readonly List<SpawnSystem.SpawnData> Spawns = new List<SpawnSystem.SpawnData>();
        public readonly List<DungeonDB.RoomData> Rooms = new List<DungeonDB.RoomData>();
        public readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();
        public readonly List<(string key, string text)> Words = new List<(string, string)>();
        public readonly List<(string item, int count)> Start = new List<(string, int)>();
        /// <summary>The helmet the player starts wearing (`wear <item>`).</summary>
        public string Wear;
        /// <summary>
        /// Messages from lines and keys that failed. A failing line or key is skipped and loading
        /// goes on, so the caller reads this list instead of catching exceptions.
        /// </summary>
        public readonly List<string> Problems = new List<string>();
        public readonly Dictionary<string, RuntimeAnimatorController> Animators = new Dictionary<string, RuntimeAnimatorController>();
        /// <summary>The ground's material: the host lays Heightmaps with it around the player.</summary>
        public Material Terrain;
        /// <summary>
        /// The inactive parent of every made object. Components added under it are not woken as
        /// long as it stays inactive.
        /// </summary>
        public GameObject Holder;

        /// <summary>
        /// Prefab keys kept until every line has been read. Apply runs them in the second pass of
        /// Load.
        /// </summary>
        readonly List<(GameObject go, string kind, List<(string k, string v)> keys)> m_todo = new List<(GameObject, string, List<(string, string)>)>();
        /// <summary>
        /// Spawn entries whose prefab and fields wait for the second pass, because the prefab may
        /// be defined further down the file.
        /// </summary>
        readonly List<(SpawnSystem.SpawnData sd, string prefab, List<(string k, string v)> keys)> m_spawnTodo = new List<(SpawnSystem.SpawnData, string, List<(string, string)>)>();

        /// <summary>
        /// Makes three passes. First every line is read and its object made, then the queued prefab
        /// keys are applied, then the spawn entries are resolved. Each pass depends on the one
        /// before it having filled Prefabs and Animators.
        /// </summary>
        public static World Load(string file)
        {
            World w = new World();
            w.Holder = new GameObject("WorldPrefabs");
            // The holder is made inactive before any child is added, so each prefab is already
            // inactive in the hierarchy when it gets its components.
            w.Holder.SetActive(false);
            Object.DontDestroyOnLoad(w.Holder);
            int n = 0;
            foreach (string raw in File.ReadAllLines(file))
            {
                // Blank lines and comment lines are counted too, so "line n" in a problem is the
                // line's number in the file.
                n++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // An exception here, such as a missing name after the kind, drops only this line.
                try { w.Read(Split(line)); }
                catch (Exception e) { w.Problems.Add($"line {n}: {e.Message}"); }
            }
            // Fields are set once every prefab exists, so lines may name prefabs further down.
            foreach (var (go, kind, keys) in w.m_todo)
                foreach (var (k, v) in keys)
                {
                    // Each key is tried on its own, so a bad key does not stop the other keys of
                    // the same prefab. An exception that wraps another reports the inner message.
                    try { w.Apply(go, kind, k, v); }
                    catch (Exception e) { w.Problems.Add($"{go.name} {k}: {e.InnerException?.Message ?? e.Message}"); }
                }
            // Unlike the prefab keys, one failing key here ends the rest of that spawn's keys. The
            // SpawnData was already added to Spawns while the line was read.
            foreach (var (sd, prefab, keys) in w.m_spawnTodo)
            {
                try
                {
                    sd.m_prefab = w.Find(prefab);
                    foreach (var (k, v) in keys)
                    {
                        // Every key except group goes to a SpawnData field, with no owner for @
                        // paths or icon names.
                        if (k != "group") { w.SetField(sd, k, v, null); continue; }
                        // "3-5" gives min 3 and max 5. A plain "4" gives one part, so g[^1] is
                        // g[0] and both are 4.
                        string[] g = v.Split('-');
                        sd.m_groupSizeMin = int.Parse(g[0]);
                        sd.m_groupSizeMax = int.Parse(g[^1]);
                    }
                }
                catch (Exception e) { w.Problems.Add($"spawn {prefab}: {e.Message}"); }
            }
            return w;
        }

        /// <summary>
        /// Splits on spaces outside double quotes and drops the quote marks. For example, word hi
        /// "a  b" gives [word, hi, a  b]. Runs of spaces make no empty parts, and "" adds nothing.
        /// </summary>
        static List<string> Split(string line)
        {
            List<string> parts = new List<string>();
            System.Text.StringBuilder cur = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; continue; }
                // A space inside quotes is kept as part of the token.
                if (c == ' ' && !quoted) { if (cur.Length > 0) parts.Add(cur.ToString()); cur.Clear(); continue; }
                cur.Append(c);
            }
            if (cur.Length > 0) parts.Add(cur.ToString());
            return parts;
        }

        /// <summary>
        /// Turns tokens from index from on into key/value pairs.
        /// </summary>
        static List<(string, string)> Keys(List<string> p, int from)
        {
            List<(string, string)> keys = new List<(string, string)>();
            for (int i = from; i < p.Count; i++)
            {
                int eq = p[i].IndexOf('=');
                // A bare token becomes the value "true". Only the first '=' splits, so "a=b=c"
                // gives ("a", "b=c").
                keys.Add(eq < 0 ? (p[i], "true") : (p[i].Substring(0, eq), p[i].Substring(eq + 1)));
            }
            return keys;
        }

        /// <summary>
        /// p[0] picks the kind. The fixed kinds are handled at once and return, and every other
        /// kind falls through to make a prefab.
        /// </summary>
        void Read(List<string> p)
        {
            string kind = p[0];
            switch (kind)
            {
                case "world":
                    Name = p[1];
                    // The seed is optional; without it, Seed keeps its earlier value.
                    if (p.Count > 2) Seed = int.Parse(p[2], CultureInfo.InvariantCulture);
                    return;
                // The rest of the tokens are joined with one space each, so spacing inside a
                // quoted token is kept but runs of spaces between tokens are not.
                case "word": Words.Add((p[1], string.Join(" ", p.GetRange(2, p.Count - 2)))); return;
                case "give":
                    // give Wood gives count 1, and give Wood 20 gives count 20.
                    Start.Add((p[1], p.Count > 2 ? int.Parse(p[2], CultureInfo.InvariantCulture) : 1));
                    return;
                case "wear":
                    Wear = p[1];
                    return;
                case "env":
                    EnvSetup env = new EnvSetup { m_name = p[1] };
                    // Environment fields are set right away, not deferred, and have no owner
                    // prefab.
                    foreach (var (k, v) in Keys(p, 2)) SetField(env, k, v, null);
                    Envs.Add(env);
                    return;
                case "biomeenv":
                    // biomeenv <Biome> <env>[:weight] ...
                    BiomeEnvSetup bes = new BiomeEnvSetup();
                    // The biome goes through SetField, so its name is parsed as the enum type of
                    // m_biome, in any case.
                    SetField(bes, "biome", p[1], null);
                    for (int i = 2; i < p.Count; i++)
                    {
                        string[] ew = p[i].Split(':');
                        // "Clear:2" gives weight 2. A bare "Rain" gives weight 1.
                        bes.m_environments.Add(new EnvEntry { m_environment = ew[0], m_weight = ew.Length > 1 ? F(ew[1]) : 1f });
                    }
                    BiomeEnvs.Add(bes);
                    return;
                case "spawn":
                    // spawn <Biome> <Prefab> key=value ... (the SpawnData fields)
                    SpawnSystem.SpawnData sd = new SpawnSystem.SpawnData { m_enabled = true };
                    // The biome is set now, and everything that needs the prefab waits for the
                    // spawn pass of Load.
                    SetField(sd, "biome", p[1], null);
                    // p[2] is only a name here. Load's third pass turns it into a prefab.
                    m_spawnTodo.Add((sd, p[2], Keys(p, 3)));
                    Spawns.Add(sd);
                    return;
                case "terrain":
                    // terrain <material> <shader> _Prop=v ...: a float, or colours r,g,b;r,g,b;... as a texture array.
                    Terrain = new Material(Shader.Find(p[2])) { name = p[1] };
                    // A value with ';' becomes a texture array of one 16x16 layer per colour, and
                    // any other value is parsed as a float. For example, _Layers=1,0,0;0,1,0 makes
                    // a 2-layer array.
                    foreach (var (k, v) in Keys(p, 3))
                        if (v.Contains(';')) Terrain.SetTexture(k, Layers(k, v.Split(';')));
                        else Terrain.SetFloat(k, F(v));
                    return;
                case "animator":
                    // animator <Name> clips=name:seconds[@blow],... params=name:Type,...: a controller whose clips are its
                    // states (the first the entry); a Trigger starts the clip of its name, which plays once.
                    RuntimeAnimatorController ctrl = new RuntimeAnimatorController { name = p[1] };
                    // params and clips may come in either order, because looping is decided only
                    // after every key has been read.
                    foreach (var (k, v) in Keys(p, 2))
                        if (k == "params")
                        {
                            // Each entry "name:Type" is split at ':', and the Type is parsed as a
                            // parameter type by its exact name.
                            ctrl.parameters = Array.ConvertAll(v.Split(','), s => new AnimatorControllerParameter
                            { name = s.Split(':')[0], type = Enum.Parse<AnimatorControllerParameterType>(s.Split(':')[1]) });
                            // Each Trigger parameter maps to the state with its own name.
                            foreach (var par in ctrl.parameters)
                                if (par.type == AnimatorControllerParameterType.Trigger) ctrl.triggerStates[par.name] = par.name;
                        }
                        else ctrl.animationClips = Array.ConvertAll(v.Split(','), Clip);
                    foreach (AnimationClip c in ctrl.animationClips) c.isLooping = !ctrl.triggerStates.ContainsKey(c.name);
                    Animators[p[1]] = ctrl;
                    return;
            }
            // The prefab is made at once, so later lines and the second pass can find it by name.
            GameObject go = Make(kind, p[1], Keys(p, 2));
            // Keys is called again, so the queued list is separate from the one Make read.
            m_todo.Add((go, kind, Keys(p, 2)));
        }

        /// <summary>A prefab: an object under the inactive holder with the kind's components and a box mesh.</summary>
        GameObject Make(string kind, string name, List<(string k, string v)> keys)
        {
            // Its parent is set before any component is added, keeping it inactive in the
            // hierarchy from the start.
            GameObject go = new GameObject(name);
            go.transform.SetParent(Holder.transform, false);
            Prefabs[name] = go;
            Vector3 size = Vector3.one;
            Color color = new Color(0.6f, 0.6f, 0.6f);
            // The keys are read in line order, so height sets only y after a size. "height=2
            // size=1,1,1" ends with y 1, while "size=1,1,1 height=2" ends with y 2.
            foreach (var (k, v) in keys)
            {
                if (k == "size") size = V3(v);
                if (k == "color") color = Col(v);
                if (k == "height") size = new Vector3(size.x, F(v), size.z);
            }
            string mesh = "Model";
            switch (kind)
            {
                case "creature":
                case "boss":
                case "trader":
                    mesh = "Visual";
                    // The capsule fits the box. With size 1,2,0.6, height is 2, radius is 0.5
                    // (half the larger of x and z), and the centre is at y 1, so the bottom sits
                    // on the origin.
                    CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
                    // Direction 1 is the Y axis in Unity, so the capsule stands upright.
                    cc.direction = 1;
                    cc.height = size.y;
                    cc.radius = Mathf.Max(size.x, size.z) * 0.5f;
                    cc.center = new Vector3(0f, size.y * 0.5f, 0f);
                    go.AddComponent<Rigidbody>();
                    go.AddComponent<ZNetView>();
                    go.AddComponent<Humanoid>();
                    if (kind == "trader")
                    {
                        go.AddComponent<Trader>();
                        go.AddComponent<NpcTalk>();
                    }
                    else go.AddComponent<MonsterAI>();
                    // This reads a Character from the object, so one of the components added above
                    // has to be found as a Character.
                    if (kind == "boss") go.GetComponent<Character>().m_boss = true;
                    break;
                case "raven":
                    mesh = "Visual";
                    go.AddComponent<Raven>();
                    break;
                case "item":
                    mesh = "attach";
                    go.AddComponent<ZNetView>();
                    ItemDrop drop = go.AddComponent<ItemDrop>();
                    // An item's drop prefab is the item object itself.
                    drop.m_itemData.m_dropPrefab = go;
                    Items.Add(go);
                    break;
                case "piece":
                    go.AddComponent<ZNetView>();
                    go.AddComponent<Piece>();
                    break;
                case "portal":
                    go.AddComponent<ZNetView>();
                    go.AddComponent<Piece>();
                    go.AddComponent<TeleportWorld>();
                    break;
                case "bed":
                    go.AddComponent<ZNetView>();
                    go.AddComponent<Piece>();
                    go.AddComponent<Bed>();
                    break;
                case "sound":
                    // Sound, fx and room objects get no box child.
                    mesh = null;
                    go.AddComponent<AudioSource>();
                    go.AddComponent<ZSFX>();
                    break;
                case "fx":
                    mesh = null;
                    go.AddComponent<ParticleSystem>();
                    break;
                case "location":
                    break;
                case "room":
                    mesh = null;
                    go.AddComponent<Room>();
                    break;
                case "thing":
                    go.AddComponent<ZNetView>();
                    break;
                default:
                    throw new Exception("unknown kind " + kind);
            }
            // Types named in with are added after the kind's own components, and a type already
            // present is not added twice.
            foreach (var (k, v) in keys)
                if (k == "with")
                    foreach (string type in v.Split(','))
                        if (go.GetComponent(TypeOf(type)) == null) go.AddComponent(TypeOf(type));
            // Locations and rooms stay out of Scene. They are listed through their biome and theme
            // keys instead.
            if (kind != "location" && kind != "room") Scene.Add(go);
            // The child's name depends on the kind: Visual for creatures and ravens, attach for
            // items, and Model for the others.
            if (mesh != null) Box(go, mesh, size, color);
            return go;
        }

        /// <summary>A child with a box mesh of the given size standing on the object's origin.</summary>
        static void Box(GameObject go, string child, Vector3 s, Color color)
        {
            GameObject m = new GameObject(child);
            m.transform.SetParent(go.transform, false);
            Mesh mesh = new Mesh { name = go.name + "_box" };
            Vector3[] v = new Vector3[8];
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z. For example, i=3 gives (0.5·x,
            // s.y, −0.5·z). Y runs from 0 to s.y, so the box stands on the origin and is centred
            // in x and z.
            for (int i = 0; i < 8; i++)
                v[i] = new Vector3(((i & 1) == 0 ? -0.5f : 0.5f) * s.x, (i & 2) == 0 ? 0f : s.y, ((i & 4) == 0 ? -0.5f : 0.5f) * s.z);
            mesh.vertices = v;
            // Two triangles for each of the six faces, 36 indices in all.
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            // The eight corners are shared by three faces each, so the normals are averaged at the
            // corners.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            m.AddComponent<MeshFilter>().sharedMesh = mesh;
            Material mat = new Material(Shader.Find("Standard")) { name = go.name + "_mat" };
            mat.color = color;
            m.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // Only a Visual child gets an Animator, which is what the controller key later finds.
            if (child == "Visual") m.AddComponent<Animator>();
        }

        /// <summary>
        /// Second pass for one key of one prefab. A few keys are handled here, and any other key
        /// lands on the first target in Targets that has the field.
        /// </summary>
        void Apply(GameObject go, string kind, string k, string v)
        {
            // These keys were already used by Make.
            if (k == "size" || k == "color" || k == "with") return;
            switch (k)
            {
                case "height":
                    return;
                case "controller":
                    // The true argument includes inactive objects, which every prefab under the
                    // holder is. Animators were all filled in the first pass, so the animator line
                    // may come after the prefab's line. An unknown name throws, and Load records
                    // it.
                    go.GetComponentInChildren<Animator>(true).runtimeAnimatorController = Animators[v];
                    return;
                case "cost":
                    // cost=Wood:10,Stone:2: the piece's requirements.
                    List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                    foreach (string r in v.Split(','))
                    {
                        string[] ra = r.Split(':');
                        // "Wood:10,Stone" gives Wood ×10 and Stone ×1, each with m_recover set. A
                        // name that is not a prefab throws.
                        reqs.Add(new Piece.Requirement { m_resItem = Find(ra[0]).GetComponent<ItemDrop>(), m_amount = ra.Length > 1 ? int.Parse(ra[1]) : 1, m_recover = true });
                    }
                    go.GetComponent<Piece>().m_resources = reqs.ToArray();
                    return;
                case "pieces":
                    // pieces=a,b,c: the build table of a tool.
                    GameObject tableGo = new GameObject(go.name + "_PieceTable");
                    tableGo.transform.SetParent(Holder.transform, false);
                    PieceTable table = tableGo.AddComponent<PieceTable>();
                    foreach (string piece in v.Split(',')) table.m_pieces.Add(Find(piece));
                    go.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
                    return;
                case "theme":
                    // A dungeon room of the theme; parts=a:x,y,z,... are its drawn pieces.
                    Rooms.Add(new DungeonDB.RoomData { m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(go), m_theme = (Room.Theme)Enum.Parse(typeof(Room.Theme), v, true) });
                    return;
                case "parts":
                    // Parts are separated by ';' because sizes use commas, as in
                    // parts=Wall:4,4,0.5;Floor:8,0.2,8. A part without a size gets 4×4×0.5, and
                    // each is a grey box child.
                    foreach (string part in v.Split(';'))
                    {
                        string[] ps = part.Split(':');
                        Box(go, ps[0], ps.Length > 1 ? V3(ps[1]) : new Vector3(4f, 4f, 0.5f), new Color(0.4f, 0.4f, 0.38f));
                    }
                    return;
                case "biome":
                    if (kind == "location")
                    {
                        // For a location, each biome key adds one ZoneLocation. For every kind,
                        // the key returns here without reaching SetField.
                        Locations.Add(new ZoneSystem.ZoneLocation { m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(go) });
                    }
                    return;
            }
            // The order of Targets decides which field wins when a name exists on several targets.
            foreach (object target in Targets(go))
                if (SetField(target, k, v, go)) return;
            // The message shows the m_ form even when the bare name was also tried.
            Problems.Add($"{go.name}: no field m_{k}");
        }

        /// <summary>Where a key may land: the prefab's and its children's components, then an item's data.</summary>
        static IEnumerable<object> Targets(GameObject go)
        {
            // For an item, SharedData comes first, then ItemData, and then the components.
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null)
            {
                yield return drop.m_itemData.m_shared;
                yield return drop.m_itemData;
            }
            // The true argument includes inactive children, and Transforms are skipped.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
                if (!(c is Transform)) yield return c;
        }

        /// <summary>A component type by its name: the game's (global namespace) first, then UnityEngine's.</summary>
        static Type TypeOf(string name)
        {
            // The game's assembly is found through Player, and UnityEngine's through GameObject.
            // An unknown name throws, and the error is recorded for that key.
            return typeof(Player).Assembly.GetType(name) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + name)
                ?? throw new Exception("no component type " + name);
        }

        /// <summary>
        /// Only public instance fields are matched, ignoring case.
        /// </summary>
        static FieldInfo FieldOf(Type t, string name)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase;
            // "health" finds m_health first, then a field named health.
            return t.GetField("m_" + name, all) ?? t.GetField(name, all);
        }

        /// <summary>Sets target.m_key (or a.b for a field's own object) from the text; false when there is no such field.</summary>
        bool SetField(object target, string key, string value, GameObject owner)
        {
            // Only a dot after the first character counts, so a.b.c recurses one level at a time.
            int dot = key.IndexOf('.');
            if (dot > 0)
            {
                FieldInfo outer = FieldOf(target.GetType(), key.Substring(0, dot));
                if (outer == null) return false;
                // A struct comes back boxed, so changes made to it are changes to a copy.
                object inner = outer.GetValue(target);
                if (inner == null)
                {
                    // A null field gets a new instance, which needs a parameterless constructor.
                    // It is stored before the inner key is tried, so it remains even if that key
                    // fails.
                    inner = Activator.CreateInstance(outer.FieldType);
                    outer.SetValue(target, inner);
                }
                // A missing inner field throws instead of returning false, so the key is reported
                // rather than tried on the next target.
                if (!SetField(inner, key.Substring(dot + 1), value, owner)) throw new Exception("no field " + key);
                // The changed boxed copy is written back for struct fields.
                if (outer.FieldType.IsValueType) outer.SetValue(target, inner);
                return true;
            }
            FieldInfo f = FieldOf(target.GetType(), key);
            if (f == null) return false;
            f.SetValue(target, Convert(value, f.FieldType, owner));
            return true;
        }

        /// <summary>
        /// The lookup ignores case, through the Prefabs comparer.
        /// </summary>
        GameObject Find(string name)
        {
            if (Prefabs.TryGetValue(name, out GameObject go)) return go;
            throw new Exception("no prefab " + name);
        }

        /// <summary>
        /// Turns text into a value of type t. The owner is the prefab for @ paths and icon names,
        /// and it is null for environments and spawns.
        /// </summary>
        object Convert(string v, Type t, GameObject owner)
        {
            // Strings are checked first, so a string field keeps "@x" as plain text.
            if (t == typeof(string)) return v;
            if (t == typeof(float)) return F(v);
            if (t == typeof(int)) return int.Parse(v, CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return bool.Parse(v);
            if (t == typeof(double)) return double.Parse(v, CultureInfo.InvariantCulture);
            // "Fire|Frost" becomes "Fire,Frost", which Enum.Parse reads as combined flags. Case is
            // ignored.
            if (t.IsEnum) return Enum.Parse(t, v.Replace('|', ','), true);
            if (t == typeof(Color)) return Col(v);
            if (t == typeof(Vector3)) return V3(v);
            // A Sprite is written as a colour, and Icon draws it.
            if (t == typeof(Sprite)) return Icon(v, owner);
            if (t == typeof(EffectList))
            {
                EffectList list = new EffectList();
                List<EffectList.EffectData> data = new List<EffectList.EffectData>();
                // Every comma-separated name becomes one enabled effect, looked up by prefab name.
                foreach (string n in v.Split(',')) data.Add(new EffectList.EffectData { m_prefab = Find(n), m_enabled = true });
                list.m_effectPrefabs = data.ToArray();
                return list;
            }
            if (t == typeof(AudioClip)) return Tone(v);
            // An @ path reaches a component or object inside the owner, so it needs a prefab
            // owner.
            if (v.StartsWith("@"))
            {
                // A child of the prefab by path, made when missing.
                Transform tr = owner.transform;
                foreach (string part in v.Substring(1).Split('/'))
                {
                    Transform next = tr.Find(part);
                    if (next == null)
                    {
                        next = new GameObject(part).transform;
                        next.SetParent(tr, false);
                    }
                    tr = next;
                }
                if (t == typeof(GameObject)) return tr.gameObject;
                if (t == typeof(Transform)) return tr;
                // The component is taken from the object at the end of the path, and added there
                // when missing.
                return tr.GetComponent(t) ?? tr.gameObject.AddComponent(t);
            }
            // A plain name gives the prefab itself.
            if (t == typeof(GameObject)) return Find(v);
            // A component field takes the component of that type from the named prefab. It is null
            // if the prefab has none.
            if (typeof(Component).IsAssignableFrom(t)) return Find(v).GetComponent(t);
            if (t.IsArray)
            {
                // Elements that are themselves written with commas (icons, colours) are one per ';'.
                Type e = t.GetElementType();
                // For example, an array of colours written as 1,0,0;0,1,0 has two elements.
                string[] parts = v.Split(e == typeof(Sprite) || e == typeof(Color) || e == typeof(Vector3) ? ';' : ',');
                Array a = Array.CreateInstance(t.GetElementType(), parts.Length);
                for (int i = 0; i < parts.Length; i++) a.SetValue(Convert(parts[i], t.GetElementType(), owner), i);
                return a;
            }
            // List elements are always split on ','.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(t);
                foreach (string part in v.Split(',')) list.Add(Convert(part, t.GetGenericArguments()[0], owner));
                return list;
            }
            throw new Exception($"can't read {t.Name} from '{v}'");
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same on every system locale.
        /// </summary>
        static float F(string v) => float.Parse(v, CultureInfo.InvariantCulture);

        static Color Col(string v)
        {
            string[] c = v.Split(',');
            // "1,0.5,0" gives alpha 1. A fourth part sets alpha.
            return new Color(F(c[0]), F(c[1]), F(c[2]), c.Length > 3 ? F(c[3]) : 1f);
        }

        static Vector3 V3(string v)
        {
            string[] c = v.Split(',');
            return new Vector3(F(c[0]), F(c[1]), F(c[2]));
        }

        /// <summary>A 32x32 icon of one colour with a darker rim, named after the item.</summary>
        static Sprite Icon(string v, GameObject owner)
        {
            Color c = Col(v);
            // The texture takes the owner's name, or "icon" when there is no owner.
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = (owner != null ? owner.name : "icon") + "_icon" };
            // The outer two pixels on each side form the rim. Colour × 0.5 halves all four
            // channels, so the rim is also half as opaque.
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    tex.SetPixel(x, y, x < 2 || y < 2 || x > 29 || y > 29 ? c * 0.5f : c);
            tex.Apply();
            // Pivot at the centre, at 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>name:seconds[@blow]: a clip, with the game's OnAttackTrigger event at the blow.</summary>
        static AnimationClip Clip(string v)
        {
            string[] p = v.Split(':', '@');
            AnimationClip clip = new AnimationClip { name = p[0], length = F(p[1]) };
            // A clip without @ has no events.
            if (p.Length > 2) clip.events = new[] { new AnimationEvent { functionName = "OnAttackTrigger", time = F(p[2]) } };
            return clip;
        }

        /// <summary>A 16x16 texture array, one plain colour a layer.</summary>
        static Texture2DArray Layers(string name, string[] colors)
        {
            Texture2DArray a = new Texture2DArray(16, 16, colors.Length, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < colors.Length; i++)
            {
                // 256 = 16×16, the pixels of one layer.
                Color[] px = new Color[256];
                Array.Fill(px, Col(colors[i]));
                a.SetPixels(px, i);
            }
            return a;
        }

        /// <summary>clip=hz[:seconds]: a plain sine tone as the sound's sample data.</summary>
        static AudioClip Tone(string v)
        {
            string[] p = v.Split(':');
            float hz = F(p[0]), seconds = p.Length > 1 ? F(p[1]) : 0.2f;
            // 44100 samples per second, so the default 0.2 s gives 8820 samples. At least one
            // sample is made even when the length is zero or negative.
            int n = Mathf.Max(1, (int)(44100 * seconds));
            float[] data = new float[n];
            // The sine fades linearly from half amplitude at the start to silence at the end.
            for (int i = 0; i < n; i++) data[i] = Mathf.Sin(2f * Mathf.PI * hz * i / 44100f) * (1f - (float)i / n) * 0.5f;
            // One channel, not streamed. The clip is named after the frequency text.
            AudioClip clip = AudioClip.Create("tone" + p[0], n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
