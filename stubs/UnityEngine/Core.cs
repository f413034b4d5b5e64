// Stand-in for the engine's object model: objects, game objects and their hierarchy, components,
// behaviours and the frame loop that the host runs. Not the engine: only what the plugin and the
// other stand-ins call, plus Engine, the host's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";

        public int GetInstanceID() => id;

        /// <summary>
        /// Destruction happens at once here, so the object reads as null straight away and its
        /// children go in the same call, whereas Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) { c.destroyed = true; c.gameObject?.components.Remove(c); }
            else obj.destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            FindObjectsByType(typeof(T), mode).Cast<T>().ToArray();

        /// <summary>
        /// The sort mode is ignored here, and only components under active root objects are found,
        /// so asking for GameObject gives nothing; Unity finds game objects too and sorts by
        /// instance ID when asked.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode mode) =>
            Engine.Roots.SelectMany(r => r.GetComponentsInChildren<Component>(false))
                .Where(type.IsInstanceOfType).Cast<Object>().ToArray();

        static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Gone(this);
        public override int GetHashCode() => id;
        public override string ToString() => name;
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] with)
        {
            this.name = name;
            transform = with.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            components.Add(transform);
            Engine.Roots.Add(this);
            foreach (var type in with.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Turning an object on only runs Awake on behaviours not yet woken, and OnEnable and
        /// OnDisable are never sent here, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (value) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (activeInHierarchy) Engine.Wake(this);
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        internal void Kill()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.Kill();
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
            transform.SetParent(null);
            Engine.Roots.Remove(this);
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public new string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => owner.components.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => owner.components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, c => { if (c is T t) found.Add(t); return false; });
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            Component hit = null;
            Collect(transform, includeInactive, c => type.IsInstanceOfType(c) && (hit = c) != null);
            return hit;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.GetComponent<T>() is T hit && hit != null) return hit;
            return default;
        }

        // visits the components of t and its children in order, until stop says so
        static bool Collect(Transform t, bool inactive, Func<Component, bool> stop)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return false;
            foreach (var c in t.gameObject.components.ToList()) if (stop(c)) return true;
            foreach (Transform child in t.children.ToList()) if (Collect(child, inactive, stop)) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    /// <summary>The host's part: the frame loop the engine runs, and the scene's root objects.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        /// <summary>Root objects kept when a scene is unloaded (the plugin loader's own).</summary>
        public static readonly HashSet<GameObject> Kept = new HashSet<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> calls = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Destroys every root object not kept, as loading a new scene does.</summary>
        public static void NewScene()
        {
            foreach (var root in Roots.ToList()) if (!Kept.Contains(root)) Object.Destroy(root);
        }

        /// <summary>Runs frames of dt seconds for the given time.</summary>
        public static void Run(float seconds, float framesPerSecond = 60f)
        {
            var dt = 1f / framesPerSecond;
            for (var i = 0; i < Mathf.RoundToInt(seconds * framesPerSecond); i++) Frame(dt);
        }

        /// <summary>One frame: the clock moves, then Start, Update and LateUpdate of live behaviours.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            foreach (var step in new[] { "Update", "LateUpdate" })
                foreach (var b in Live())
                {
                    if (!b.isActiveAndEnabled || b.destroyed) continue;
                    if (!b.started) { b.started = true; Call(b, "Start"); }
                    Call(b, step);
                }
            // an enabled camera draws every frame
            foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (camera.enabled) camera.Render();
        }

        static List<MonoBehaviour> Live() =>
            Roots.ToList().SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(false)).ToList();

        internal static void Wake(GameObject go)
        {
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(false))
                if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
        }

        static void Call(MonoBehaviour b, string name)
        {
            var key = (b.GetType(), name);
            if (!calls.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                calls[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{b.GetType().Name}.{name}: {e.InnerException}"); }
        }
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform up;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => up; set => SetParent(value, true); }
        public Transform root => up == null ? this : up.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Quaternion rotation
        {
            get => up == null ? localRotation : up.rotation * localRotation;
            set => localRotation = up == null ? value : Quaternion.Inverse(up.rotation) * value;
        }

        public Vector3 lossyScale => up == null ? localScale : Vector3.Scale(up.lossyScale, localScale);

        public Vector3 position
        {
            get => up == null ? localPosition : up.position + up.rotation * Vector3.Scale(up.lossyScale, localPosition);
            set => localPosition = up == null ? value : Vector3.Divide(Quaternion.Inverse(up.rotation) * (value - up.position), up.lossyScale);
        }

        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var (pos, rot) = (position, rotation);
            if (up != null) up.children.Remove(this);
            else Engine.Roots.Remove(gameObject);
            up = p;
            if (p != null) p.children.Add(this);
            else if (!gameObject.destroyed) Engine.Roots.Add(gameObject);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }

        /// <summary>
        /// A root object keeps its place here, whereas Unity moves it among the scene's root
        /// objects.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (up == null) return;
            up.children.Remove(this);
            up.children.Insert(Math.Min(index, up.children.Count), this);
        }

        public Transform Find(string path)
        {
            var at = this;
            foreach (var part in path.Split('/'))
                if ((at = at.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return at;
        }
    }

    public class RectTransform : Transform { }
}
