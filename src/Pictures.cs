using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace SnakewaySurfer
{
    // Finding the game's creature and item prefabs, and making display
    // copies of them.
    static class Pictures
    {
        // Splits a configured list at ',' or ';', trimmed, without empty entries.
        public static List<string> SplitList(string list)
            => list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                   .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        static Dictionary<string, GameObject> s_monsters;

        // Findet die Kreatur zum Namens-Token ($enemy_...) oder Prefab-Namen,
        // oder null, wenn es keine solche Kreatur gibt.
        public static GameObject Monster(string key)
        {
            if (ZNetScene.instance == null) return null;

            // Built on first use and kept until ClearCaches. Lookups are case-insensitive.
            if (s_monsters == null)
            {
                s_monsters = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    Character c = go.GetComponent<Character>();
                    if (c == null || c is Player || string.IsNullOrEmpty(c.m_name)
                        || !c.m_name.StartsWith("$enemy_")) continue;
                    string token = c.m_name.Substring("$enemy_".Length);
                    GameObject held;
                    // Several prefabs can share a token. The one with the shortest prefab name
                    // wins, and on equal length the first found stays.
                    if (!s_monsters.TryGetValue(token, out held) || go.name.Length < held.name.Length)
                        s_monsters[token] = go;
                }
            }
            GameObject byToken;
            if (s_monsters.TryGetValue(key, out byToken)) return byToken;
            GameObject byName = ZNetScene.instance.GetPrefab(key);       // then by prefab name.
            // A prefab-name match counts only if it is a Character. It may also be the Player,
            // which the token table leaves out.
            return byName != null && byName.GetComponent<Character>() != null ? byName : null;
        }

        static Dictionary<string, GameObject> s_items;
        // Findet den Gegenstand zum Namens-Token ($item_...) oder Prefab-Namen, oder null.
        public static GameObject Item(string key)
        {
            if (ObjectDB.instance == null) return null;

            if (s_items == null)
            {
                s_items = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (d == null || d.m_itemData?.m_shared == null) continue;
                    string name = d.m_itemData.m_shared.m_name ?? "";
                    if (!name.StartsWith("$item_")) continue;
                    string token = name.Substring("$item_".Length);
                    GameObject held;
                    if (!s_items.TryGetValue(token, out held) || go.name.Length < held.name.Length)
                        s_items[token] = go;
                }
            }
            GameObject byToken;
            if (s_items.TryGetValue(key, out byToken)) return byToken;
            GameObject byName = ObjectDB.instance.GetItemPrefab(key);    // then by prefab name.
            return byName != null && byName.GetComponent<ItemDrop>() != null ? byName : null;
        }

        // The caches are rebuilt on next use.
        public static void ClearCaches() { s_monsters = null; s_items = null; }

        // Pick a prefab by name from anywhere the game keeps them. Scene prefabs first, then items.
        public static GameObject Prefab(string name)
        {
            if (ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.GetPrefab(name);
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
            return go;
        }

        // Makes a display copy of a prefab under an inactive holder, stripped of
        // its game behaviour and put on the given layer.
        public static GameObject MakePicture(GameObject source, Transform inactiveHolder, int layer)
        {
            // Copying under an inactive holder keeps the copy inactive in the hierarchy. Awake and
            // OnEnable of its behaviours therefore do not run before Strip removes them.
            GameObject go = UnityEngine.Object.Instantiate(source, inactiveHolder, false);
            go.name = source.name + "_SurfPicture";
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            Strip(go);
            SetLayer(go, layer);
            // Animators always animate, without events or root motion.
            foreach (Animator anim in go.GetComponentsInChildren<Animator>(true))
            {
                anim.fireEvents = false;
                anim.applyRootMotion = false;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            return go;
        }

        // Per type, the component types its RequireComponent attributes name.
        static readonly Dictionary<System.Type, System.Type[]> s_requires
            = new Dictionary<System.Type, System.Type[]>();

        public static void Strip(GameObject go)
        {
            // These behaviours take their whole child object with them. The root itself is never
            // destroyed.
            foreach (MonoBehaviour c in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (c != null && c.gameObject != go && c.GetType().Name == "RandomFlyingBird")
                    UnityEngine.Object.DestroyImmediate(c.gameObject);

            // Behaviours go in rounds: one that another component requires stays
            // until that one is gone, so removing one may free another - up to
            // eight rounds.
            for (int pass = 0; pass < 8; pass++)
            {
                // Components are fetched again each round. DestroyImmediate has already removed
                // the ones from the previous round.
                MonoBehaviour[] all = go.GetComponentsInChildren<MonoBehaviour>(true);
                bool removed = false;
                foreach (MonoBehaviour c in all)
                {
                    // ZNetView stays through all the rounds and is removed after them.
                    if (c == null || c is ZNetView || IsRequired(c)) continue;
                    UnityEngine.Object.DestroyImmediate(c);
                    removed = true;
                }
                if (!removed) break;
            }
            foreach (ZNetView c in go.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(c);
            // Joints go before Rigidbodies because a Joint requires a Rigidbody.
            foreach (Joint c in go.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (Rigidbody c in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (AudioSource c in go.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(c);
        }

        static Type[] Requires(Type type)
        {
            if (!s_requires.TryGetValue(type, out Type[] types))
            {
                List<Type> found = new List<Type>();
                // Inherited RequireComponent attributes count too. The result is cached per type.
                foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                    foreach (Type t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                        if (t != null) found.Add(t);
                types = found.ToArray();
                s_requires[type] = types;
            }
            return types;
        }

        // True when another component on the same object requires this one's type.
        static bool IsRequired(Component c)
        {
            Type self = c.GetType();
            // Only components on the same GameObject are checked. Requirements from parents or
            // children do not count.
            foreach (Component other in c.GetComponents<Component>())
            {
                if (other == null || other == c) continue;
                foreach (Type req in Requires(other.GetType()))
                    if (req.IsAssignableFrom(self)) return true;
            }
            return false;
        }

        public static void SetLayer(GameObject go, int layer)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }

        // Combined bounds of the enabled mesh renderers - particles and the like
        // are not part of a prefab's size.
        public static bool MeshBounds(GameObject go, out Bounds bounds)
        {
            // When false is returned, bounds stays default.
            bounds = default;
            bool any = false;
            // This call skips inactive objects, and disabled renderers are skipped below.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer) || !r.enabled) continue; // nur Meshes, und enabled=false wird ignoriert
                // A renderer whose size is under about 0.001 is left out.
                if (r.bounds.size.sqrMagnitude < 0.000001f) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return any;
        }
    }
}
