// Stand-in for the Unity engine: Instantiate's deep copy of a hierarchy (or of an asset).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Copies as the engine's serializer would: engine types keep all their state; other types (game, plug-in)
    /// copy public and [SerializeField] fields, not [NonSerialized] or readonly ones. References to Objects inside
    /// the copied hierarchy point at the copies; arrays and List&lt;T&gt; are new; [Serializable] plain classes are
    /// copied deeply; other plain classes are shared; dictionaries and sets of game types stay as constructed.
    /// </summary>
    internal static class Cloner
    {
        static readonly Assembly s_engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static bool Requires(Type owner, Type required)
        {
            foreach (RequireComponent r in owner.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (t != null && t.IsAssignableFrom(required) && !t.IsAbstract) return true;
            return false;
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CreateGo(src, null, map);
            root.m_name = src.m_name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);

            // A clone starts where the original is in the world, unless it goes under a parent at its local place.
            Transform t = root.transform;
            if (parent == null || worldStays)
            {
                t.m_localPosition = src.transform.position;
                t.m_localRotation = src.transform.rotation;
            }
            if (parent != null) t.SetParent(parent, worldStays);
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            root.m_active = src.m_active;
            if (root.activeInHierarchy) GameObject.Propagate(root, true);
            return (Object)map[original];
        }

        /// <summary>The copy of a GameObject and its children, inactive-looking until the root is switched on.</summary>
        static GameObject CreateGo(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(src.m_name, false) { layer = src.layer, tag = src.tag };
            go.m_active = parent == null ? false : src.m_active;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            Transform t = go.transform;
            if (parent != null) { t.m_parent = parent; parent.m_children.Add(t); }
            foreach (Transform child in src.transform.m_children) CreateGo(child.m_go, t, map);
            return go;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fs)) return fs;
            var l = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.DeclaringType == typeof(Transform) && (f.Name == "m_parent" || f.Name == "m_children")) continue;
                    if (f.DeclaringType.Assembly != s_engine
                        && (f.IsNotSerialized || f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))))
                        continue;
                    l.Add(f);
                }
            return s_fields[type] = l.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map, int depth = 0)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                object v = f.GetValue(from);
                if (Copy(v, f.DeclaringType.Assembly == s_engine, map, depth, out object c)) f.SetValue(to, c);
            }
        }

        /// <summary>The value the copy gets; false when the copy keeps what its constructor gave it.</summary>
        static bool Copy(object v, bool engine, Dictionary<object, object> map, int depth, out object result)
        {
            result = v;
            if (v is Delegate) return engine;
            // Strings and value types are copied whole, including custom structs that are not
            // [Serializable]. Unity's serializer would leave those at their default in the clone.
            if (v == null || v is string || v.GetType().IsValueType) return true;
            if (v is Object o) { if (map.TryGetValue(o, out object m)) result = m; return true; }
            if (depth > 8) return true;
            Type t = v.GetType();
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { Copy(a.GetValue(i), engine, map, depth + 1, out object e); na.SetValue(e, i); }
                result = na;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) { Copy(e, engine, map, depth + 1, out object ce); nl.Add(ce); }
                result = nl;
                return true;
            }
            if (t.Assembly == typeof(object).Assembly || t.Namespace?.StartsWith("System") == true)
            {
                if (!engine) return false;
                if (v is IDictionary d)
                {
                    var nd = (IDictionary)Activator.CreateInstance(t);
                    foreach (DictionaryEntry e in d) { Copy(e.Value, true, map, depth + 1, out object ce); nd[e.Key] = ce; }
                    result = nd;
                }
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
                    result = Activator.CreateInstance(t, v);
                return true;
            }
            // A plain class that is not [Serializable] is shared between the original and the copy
            // here. Unity does not serialize it, so its clone keeps whatever the field initializer
            // gives.
            if (!t.IsSerializable) return true;
            object n = RuntimeHelpers.GetUninitializedObject(t);
            map[v] = n;
            foreach (FieldInfo f in AllFields(t))
            {
                bool copyIt = t.Assembly == s_engine || (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized;
                object fv = f.GetValue(v);
                // Inside a [Serializable] class, fields the serializer would skip still get the
                // original's value, shared rather than copied. Readonly fields are not excluded
                // here, as Fields excludes them. Unity's clone would not carry such fields over
                // from the original.
                if (copyIt && Copy(fv, engine, map, depth + 1, out object cf)) f.SetValue(n, cf);
                else f.SetValue(n, fv);
            }
            result = n;
            return true;
        }

        static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    yield return f;
        }

        /// <summary>A copy of an asset (material, mesh, texture, scriptable object): all fields, with its own collections.</summary>
        static Object CloneAsset(Object original)
        {
            Object copy = original.CloneAsset();
            copy.Register();
            copy.m_name = original.m_name + "(Clone)";
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
            foreach (FieldInfo f in AllFields(original.GetType()))
            {
                if (f.DeclaringType == typeof(Object)) continue;
                object v = f.GetValue(original);
                if (v is Object || v == null || v is string || v is Delegate || f.FieldType.IsValueType) continue;
                if (Copy(v, true, map, 0, out object c)) f.SetValue(copy, c);
            }
            if (copy is ScriptableObject)
            {
                Messages.SendAny(copy, "Awake");
                Messages.SendAny(copy, "OnEnable");
            }
            return copy;
        }
    }
}
