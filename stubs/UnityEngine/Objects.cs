// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, Transform and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { Self }
    public enum PrimitiveType { Sphere, Cylinder, Cube, Quad }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t0) { m_Type0 = t0; }
        public RequireComponent(Type t0, Type t1) { m_Type0 = t0; m_Type1 = t1; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_nextId;
        /// <summary>Every live object (scene objects and assets), for FindObjectsOfType(All).</summary>
        internal static readonly HashSet<Object> s_live = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        internal int m_instanceId;
        internal bool m_destroyed;
        internal string m_name = "";

        public Object() { Register(); }

        internal void Register()
        {
            m_instanceId = ++s_nextId;
            m_destroyed = false;
            s_live.Add(this);
        }

        public string name
        {
            get => this is Component c && (object)c.m_go != null ? c.m_go.m_name : m_name;
            set { if (this is Component c && (object)c.m_go != null) c.m_go.m_name = value; else m_name = value; }
        }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && m_destroyed;
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        // ---- creation and destruction ----

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, position, rotation);

        /// <summary>Destroyed at the end of the frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            DestroyNow(obj);
        }

        /// <summary>
        /// Non-root objects are handled by flagging their root, unlike Unity, which logs a warning
        /// and leaves a non-root object unmarked.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_dontDestroy = true;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type, bool includeInactive = false)
        {
            List<Object> l = Find(type, includeInactive, true);
            return l.Count > 0 ? l[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Find(typeof(T), includeInactive, false).ConvertAll(o => (T)o).ToArray();

        /// <summary>Scene objects only (components and GameObjects), active ones unless includeInactive.</summary>
        static List<Object> Find(Type type, bool includeInactive, bool first)
        {
            var l = new List<Object>();
            foreach (Object o in s_live)
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.m_go;
                if ((object)go == null) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                l.Add(o);
                if (first) break;
            }
            return l;
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Component c) DestroyComponent(c);
            else { obj.m_destroyed = true; s_live.Remove(obj); }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.activeInHierarchy) GameObject.Propagate(go, false);
            go.transform.m_parent?.m_children.Remove(go.transform);
            MarkDestroyed(go);
        }

        static void MarkDestroyed(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && mb.m_awoken) Messages.Send(mb, "OnDestroy");
            foreach (Transform child in go.transform.m_children.ToArray()) MarkDestroyed(child.gameObject);
            foreach (Component c in go.m_components) { c.m_destroyed = true; s_live.Remove(c); }
            go.m_destroyed = true;
            s_live.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + c.name + "'.");
                return;
            }
            foreach (Component other in c.m_go.m_components)
                if (other != c && Cloner.Requires(other.GetType(), c.GetType()))
                {
                    Debug.LogError($"Can't remove {c.GetType().Name} because {other.GetType().Name} depends on it");
                    return;
                }
            if (c is MonoBehaviour mb)
            {
                if (mb.m_enabled && mb.m_go.activeInHierarchy && mb.m_awoken) Messages.Send(mb, "OnDisable");
                if (mb.m_awoken) Messages.Send(mb, "OnDestroy");
            }
            c.m_go.m_components.Remove(c);
            c.m_destroyed = true;
            s_live.Remove(c);
        }

        internal Object CloneAsset() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal bool m_dontDestroy;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when a tag is set that
        /// is not defined in the tag manager.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool withTransform)
        {
            m_name = name ?? "";
            if (withTransform) Attach(new Transform());
        }

        internal void Attach(Component c)
        {
            c.m_go = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy
        {
            get
            {
                for (GameObject g = this; ; )
                {
                    if (!g.m_active) return false;
                    Transform p = g.transform.m_parent;
                    if ((object)p == null) return true;
                    g = p.m_go;
                }
            }
        }

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (was != activeInHierarchy) Propagate(this, !was);
        }

        /// <summary>Runs Awake/OnEnable (becoming active) or OnDisable (becoming inactive) through the part of the
        /// hierarchy whose activeInHierarchy just changed.</summary>
        internal static void Propagate(GameObject go, bool active)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (c.m_destroyed || !(c is MonoBehaviour mb)) continue;
                if (active)
                {
                    if (!mb.m_awoken) { mb.m_awoken = true; Messages.Send(mb, "Awake"); }
                    if (mb.m_enabled && !mb.m_destroyed && go.activeInHierarchy) Messages.Send(mb, "OnEnable");
                }
                else if (mb.m_enabled && mb.m_awoken) Messages.Send(mb, "OnDisable");
            }
            foreach (Transform child in go.transform.m_children.ToArray())
                if (child.m_go.m_active && !child.m_destroyed) Propagate(child.m_go, active);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Primitives.Build(go, type);
            return go;
        }


        /// <summary>An active GameObject by name.</summary>
        public static GameObject Find(string name)
        {
            foreach (Object o in s_live)
                if (o is GameObject g && !g.m_destroyed && g.m_name == name && g.activeInHierarchy) return g;
            return null;
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent: cannot add " + type);
                return null;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (req != null && !req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.m_awoken = true;
                Messages.Send(mb, "Awake");
                if (mb.m_enabled && !mb.m_destroyed && activeInHierarchy) Messages.Send(mb, "OnEnable");
            }
            return c;
        }

        Transform ReplaceTransform(Type type)
        {
            Transform old = transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_go = this;
            t.m_localPosition = old.m_localPosition;
            t.m_localRotation = old.m_localRotation;
            t.m_localScale = old.m_localScale;
            t.m_parent = old.m_parent;
            t.m_children.AddRange(old.m_children);
            foreach (Transform ch in t.m_children) ch.m_parent = t;
            if ((object)old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            m_components[0] = t;
            old.m_destroyed = true;
            s_live.Remove(old);
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (Component c in m_components) if (c is T t) l.Add(t);
            return l.ToArray();
        }

        internal List<Component> Collect(Type type, bool children, bool includeInactive)
        {
            var l = new List<Component>();
            Collect(type, children, includeInactive, l);
            return l;
        }
        void Collect(Type type, bool children, bool includeInactive, List<Component> l)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components) if (type.IsInstanceOfType(c)) l.Add(c);
            if (children)
                foreach (Transform ch in transform.m_children) ch.m_go.Collect(type, true, includeInactive, l);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (Component c in Collect(typeof(T), true, includeInactive)) return (T)(object)c;
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Cast<T>(Collect(typeof(T), true, includeInactive));

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; (object)t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.activeInHierarchy) continue;
                T found = t.m_go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        static T[] Cast<T>(List<Component> l)
        {
            var a = new T[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)(object)l[i];
            return a;
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go.transform;
        /// <summary>
        /// An undefined tag simply compares as false here, unlike Unity, which also logs an error
        /// for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string t) => m_go.tag == t;
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && mb.m_awoken && !m_destroyed && m_go.activeInHierarchy)
                    Messages.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && (object)m_go != null && m_go.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.SendAny(so, "Awake");
            Messages.SendAny(so, "OnEnable");
            return so;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        /// <summary>
        /// The parent property has no setter here, unlike Unity, where assigning it reparents the
        /// transform while keeping its world position; SetParent is the only way to reparent in
        /// this stub.
        /// </summary>
        public Transform parent => m_parent;
        public Transform root { get { Transform t = this; while ((object)t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int i) => m_children[i];
        public IEnumerator GetEnumerator() => new List<Transform>(m_children).GetEnumerator();
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; (object)t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent)) return;
            if ((object)p != null && p.IsChildOf(this)) { Debug.LogError("SetParent: would make a cycle"); return; }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = m_go.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = (object)p == null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (was != m_go.activeInHierarchy) GameObject.Propagate(m_go, !was);
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        /// <summary>Child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_children) if (c.m_go.m_name == part) { next = c; break; }
                if ((object)next == null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        /// <summary>
        /// This is read-only here, unlike Unity, where setting localEulerAngles changes the local
        /// rotation; eulerAngles below is likewise read-only.
        /// </summary>
        public Vector3 localEulerAngles => m_localRotation.eulerAngles;

        public Vector3 position
        {
            get => (object)m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = (object)m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => (object)m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = ((object)m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => (object)m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            for (Transform t = this; (object)t != null; t = t.m_parent)
                p = t.m_localPosition + t.m_localRotation * Vector3.Scale(t.m_localScale, p);
            return p;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if ((object)m_parent != null) p = m_parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return (object)m_parent == null ? m : m_parent.localToWorldMatrix * m;
            }
        }
        public void Rotate(float x, float y, float z, Space space = Space.Self) => localRotation = m_localRotation * Quaternion.Euler(x, y, z);
    }
}
