// A plain stand-in for Unity (UnityEngine): the object model (Object, GameObject, Component, Transform).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_nextId;
        readonly int m_id = ++s_nextId;
        string _name = "";
        internal bool m_destroyed;
        public HideFlags hideFlags;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object other ? this == other : o == null && m_destroyed;
        public override int GetHashCode() => m_id;

        static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // Destroy runs at the end of the frame (StandIn.Step), after t seconds if given.
        public static void Destroy(Object o, float t = 0f)
        {
            if (IsNull(o)) return;
            Engine.Pending.Add((o, Time.time + t));
        }
        /// <summary>
        /// The allowDestroyingAssets flag is ignored and every object is destroyed, whereas Unity
        /// refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowDestroyingAssets = false) => Engine.Kill(o);
        /// <summary>
        /// A child object makes its root survive here, whereas Unity applies this only to root
        /// GameObjects and their components and logs a warning for any other.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            var t = go?.transform;
            while (t?.m_parent != null) t = t.m_parent;
            if (t != null) t.gameObject.m_keep = true;
        }

        // The copy keeps its local position, rotation and scale under the parent (worldPositionStays
        // false), or its place in the world (true).
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var t = Engine.TransformOf(original);
            return worldPositionStays ? (T)Engine.Clone(original, parent, true, t.position, t.rotation) : (T)Engine.Clone(original, parent, false, default, default);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => Engine.AllOf<T>(false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Engine.AllOf<T>(false).FirstOrDefault();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.AllOf<T>(true).Concat(Shader.s_all.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true, m_keep;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.Objects.Add(this);
        }
        // Without a transform: Instantiate gives it the copy of one.
        internal GameObject(string name, bool bare) { this.name = name; Engine.Objects.Add(this); }
        internal void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }

        public Transform transform { get; internal set; }
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (!was && activeInHierarchy) Engine.Activate(this);
            else if (was && !activeInHierarchy) Engine.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        // A ParticleSystem brings its renderer with it, as in Unity.
        public Component AddComponent(Type type)
        {
            if (type == typeof(ParticleSystem) && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => Engine.Comps<T>(this, false, false).FirstOrDefault();
        public T[] GetComponents<T>() => Engine.Comps<T>(this, false, false).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Engine.Comps<T>(this, true, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Engine.Comps<T>(this, true, includeInactive).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => Engine.Parents<T>(this, includeInactive).FirstOrDefault();
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awake, m_started;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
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
                if (m_awake && m_gameObject != null && m_gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal Vector3 m_pos, m_scale = Vector3.one;
        internal Quaternion m_rot = Quaternion.identity;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get => m_pos; set => m_pos = value; }
        public Quaternion localRotation { get => m_rot; set => m_rot = value; }
        public Vector3 localScale { get => m_scale; set => m_scale = value; }
        public Vector3 position
        {
            get => m_parent == null ? m_pos : m_parent.TransformPoint(m_pos);
            set => m_pos = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_rot : m_parent.rotation * m_rot;
            set => m_rot = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent == null ? m_scale : Vector3.Scale(m_parent.lossyScale, m_scale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 w = m_pos + m_rot * Vector3.Scale(m_scale, p);
            return m_parent == null ? w : m_parent.TransformPoint(w);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            Vector3 l = Quaternion.Inverse(m_rot) * (p - m_pos);
            return new Vector3(Div(l.x, m_scale.x), Div(l.y, m_scale.y), Div(l.z, m_scale.z));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        public void LookAt(Vector3 target) { Vector3 d = target - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }

        public int childCount => m_children.Count;
        public Transform GetChild(int i) => m_children[i];
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_scale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            bool now = gameObject.activeInHierarchy;
            if (!was && now) Engine.Activate(gameObject);
            else if (was && !now) Engine.Deactivate(gameObject);
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    // The engine's side of the object model: every live GameObject, the messages sent to behaviours,
    // Destroy and Instantiate.
    internal static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<(Object obj, float at)> Pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Method(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[(type, name)] = m;
        }
        internal static bool Has(Component c, string name) => c is MonoBehaviour && Method(c.GetType(), name) != null;

        // Calls a message on a behaviour; an exception is logged and the frame goes on, as in Unity.
        internal static void Send(Component c, string name)
        {
            if (!(c is MonoBehaviour)) return;
            var m = Method(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (!c.m_awake) { c.m_awake = true; Send(c, "Awake"); }
            if (c is Behaviour b && b.m_enabled && !c.m_destroyed && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }
        internal static void Activate(GameObject go)
        {
            foreach (var c in go.m_components.ToList()) if (!c.m_destroyed && go.activeInHierarchy) Wake(c);
            foreach (var t in go.transform.m_children.ToList()) if (t.gameObject.m_activeSelf) Activate(t.gameObject);
        }
        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_components.ToList()) if (c is Behaviour b && b.m_enabled && c.m_awake) Send(c, "OnDisable");
            foreach (var t in go.transform.m_children.ToList()) if (t.gameObject.m_activeSelf) Deactivate(t.gameObject);
        }

        internal static IEnumerable<GameObject> Tree(GameObject go, bool includeInactive)
        {
            if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) yield break;
            yield return go;
            foreach (var t in go.transform.m_children.ToList()) foreach (var g in Tree(t.gameObject, includeInactive)) yield return g;
        }
        internal static IEnumerable<T> Comps<T>(GameObject go, bool children, bool includeInactive)
        {
            var objects = children ? Tree(go, includeInactive) : new[] { go };
            foreach (var g in objects) foreach (var c in g.m_components.ToList()) if (!c.m_destroyed && c is T t) yield return t;
        }
        internal static IEnumerable<T> Parents<T>(GameObject go, bool includeInactive)
        {
            for (var t = go.transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_components) if (!c.m_destroyed && c is T r) yield return r;
        }
        internal static IEnumerable<T> AllOf<T>(bool includeInactive) where T : Object
        {
            foreach (var go in Objects.ToList())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (var c in go.m_components) if (!c.m_destroyed && c is T t) yield return t;
            }
        }

        // Destroys at once: OnDisable and OnDestroy on each behaviour that woke, children too.
        internal static void Kill(Object o)
        {
            if (o is null || o.m_destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform and logs an error.
            if (o is GameObject go)
            {
                bool active = go.activeInHierarchy;
                foreach (var c in go.m_components.ToList()) KillComponent(c, active);
                foreach (var t in go.transform.m_children.ToList()) Kill(t.gameObject);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.m_destroyed = true;
                Objects.Remove(go);
            }
            else if (o is Transform t) Kill(t.gameObject);
            else if (o is Component c)
            {
                KillComponent(c, c.gameObject.activeInHierarchy);
                c.gameObject.m_components.Remove(c);
            }
            else o.m_destroyed = true;
        }
        static void KillComponent(Component c, bool active)
        {
            if (c.m_destroyed) return;
            if (c.m_awake)
            {
                if (active && c is Behaviour b && b.m_enabled) Send(c, "OnDisable");
                Send(c, "OnDestroy");
            }
            c.m_destroyed = true;
        }
        internal static void RunPending()
        {
            var due = Pending.Where(p => p.at <= Time.time).ToList();
            Pending.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) Kill(p.obj);
        }

        internal static Transform TransformOf(Object o) => (o as GameObject)?.transform ?? ((Component)o).transform;

        // Instantiate: copies the GameObject with its children and components; references to objects
        // inside the copied tree point at the copies; then the copies wake.
        internal static Object Clone(Object original, Transform parent, bool place, Vector3 pos, Quaternion rot)
        {
            if (original is null || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = TransformOf(original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, c.GetType(), map, false);
            Transform rt = root.transform;
            if (parent != null) { rt.m_parent = parent; parent.m_children.Add(rt); }
            if (place) { rt.position = pos; rt.rotation = rot; }
            if (root.activeInHierarchy) Activate(root);
            return (Object)map[original];
        }
        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, true) { hideFlags = src.hideFlags, m_activeSelf = src.m_activeSelf };
            map[src] = go;
            foreach (var c in src.m_components)
            {
                if (c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
                go.Attach(copy);
                map[c] = copy;
                if (c is Transform t) { go.transform = (Transform)copy; go.transform.m_pos = t.m_pos; go.transform.m_rot = t.m_rot; go.transform.m_scale = t.m_scale; }
            }
            foreach (var t in src.transform.m_children)
            {
                var child = CloneTree(t.gameObject, map).transform;
                child.m_parent = go.transform;
                go.transform.m_children.Add(child);
            }
            return go;
        }
        static bool Engines(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);

        // Copies a component's fields as Unity serialises them: the public and [SerializeField] ones, not
        // readonly or [NonSerialized] ones. Objects inside the copied tree point at their copies; arrays,
        // lists and plain classes are copied deep; dictionaries, delegates and other System objects are
        // not serialised, so the copy keeps its own.
        static void CopyFields(object from, object to, Type type, Dictionary<object, object> map, bool all)
        {
            for (var t = type; t != null && !Engines(t) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!all && (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))))) continue;
                    object v = f.GetValue(from);
                    if (v == null || Serialised(v.GetType())) f.SetValue(to, Copy(v, map));
                }
        }
        /// <summary>
        /// Any class outside the System namespaces is copied deep here, marked [Serializable] or
        /// not, whereas Unity serialises a plain class field only when its class is marked
        /// [Serializable].
        /// </summary>
        static bool Serialised(Type t) => !typeof(Delegate).IsAssignableFrom(t) && (t.IsPrimitive || t.IsEnum || t.IsArray || t == typeof(string)
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) || !(t.Namespace ?? "").StartsWith("System"));
        static object Copy(object v, Dictionary<object, object> map)
        {
            Type type = v?.GetType();
            if (v == null || v is string || type.IsPrimitive || type.IsEnum) return v;
            if (map.TryGetValue(v, out var mapped)) return mapped;
            if (v is Object || type.IsValueType && type.Namespace == "UnityEngine") return v;
            if (v is Array a)
            {
                var na = Array.CreateInstance(type.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                return na;
            }
            if (v is IList list && type.IsGenericType)
            {
                var nl = (IList)Activator.CreateInstance(type);
                map[v] = nl;
                foreach (var e in list) nl.Add(Copy(e, map));
                return nl;
            }
            object n = s_clone.Invoke(v, null);
            if (!type.IsValueType) map[v] = n;
            CopyFields(v, n, type, map, true);
            return n;
        }
        static readonly MethodInfo s_clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
