// Stand-in for Unity's engine core (UnityEngine.CoreModule): objects with Unity's null semantics,
// GameObjects with components, layers, active state and a hierarchy, the MonoBehaviour life cycle
// driven by the host's frames, Time, Input and Application. Not Unity's code; written from the
// plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int nextId;
        internal static readonly HashSet<Object> Live = new HashSet<Object>();
        int id = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public Object() { Live.Add(this); }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) { bool x = Dead(a), y = Dead(b); return x || y ? x && y : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal virtual void Dispose() { destroyed = true; Live.Remove(this); }
        /// <summary>
        /// Destruction happens at once here; Unity destroys at the end of the current frame, so
        /// code later in that frame still sees the object alive. Destroying a Transform is silently
        /// ignored, where Unity logs an error.
        /// </summary>
        public static void Destroy(Object o) { if (o && !(o is Transform)) o.Dispose(); }
        /// <summary>
        /// Does nothing here; Unity moves the object to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// For a component this copies only that component, which still points at the original
        /// GameObject and is not in its component list; Unity copies the whole GameObject and
        /// returns the matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = (GameObject)Clone(original, null);
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject g) return g.Copy(parent);
            var copy = (Object)original.MemberwiseCloneObject();
            copy.Revive();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        internal object MemberwiseCloneObject() => MemberwiseClone();
        internal virtual void Revive() { id = ++nextId; destroyed = false; Live.Add(this); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType(typeof(T), FindObjectsInactive.Exclude, sort).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object => FindObjectsByType(typeof(T), inactive, sort).Cast<T>().ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sort) => FindObjectsByType(type, FindObjectsInactive.Exclude, sort);
        /// <summary>
        /// The sort mode is ignored; results come in GameObject creation order and then component
        /// order, where Unity sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sort)
        {
            var found = new List<Object>();
            foreach (var g in GameObject.All.ToArray())
            {
                if (!g || inactive == FindObjectsInactive.Exclude && !g.activeInHierarchy) continue;
                foreach (var c in g.components) if (c && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is called on the new instance here, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            All.Add(this);
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; active = value; Engine.Sync(this); }

        Component Attach(Component c) { c.gameObject = this; components.Add(c); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            if (c is MonoBehaviour b) Engine.Add(b);
            Engine.Sync(this);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => (Component)Tree(includeInactive).SelectMany(g => g.components).FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components).Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components) if (c && c is T found) return found;
            return default;
        }
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal GameObject Copy(Transform parent)
        {
            var copy = new GameObject(name + (parent == null ? "(Clone)" : "")) { layer = layer, tag = tag, active = active };
            copy.transform.localPosition = transform.localPosition; copy.transform.localRotation = transform.localRotation; copy.transform.localScale = transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in components.Skip(1).ToArray())
            {
                if (!c) continue;
                var clone = (Component)c.MemberwiseCloneObject();
                clone.Revive(); clone.gameObject = copy; copy.components.Add(clone);
                if (clone is MonoBehaviour b) { b.awoken = b.started = b.live = false; Engine.Add(b); }
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.Copy(copy.transform);
            if (parent == null) Engine.Sync(copy);
            return copy;
        }
        internal override void Dispose()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.Dispose();
            foreach (var c in components.ToArray().Reverse()) if (!(c is Transform)) c.Dispose();
            transform.SetParent(null, false);
            base.Dispose();
            transform.destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal override void Dispose()
        {
            if (destroyed) return;
            base.Dispose();
            gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled { get => isEnabled; set { if (isEnabled == value) return; isEnabled = value; if (this is MonoBehaviour) Engine.Sync(gameObject); } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;
        internal int order;
        internal override void Dispose()
        {
            if (destroyed) return;
            if (live) { live = false; Engine.Call(this, "OnDisable"); }
            if (awoken) Engine.Call(this, "OnDestroy");
            base.Dispose();
        }
    }

    /// <summary>The host's frame driver: life-cycle calls in execution order.</summary>
    public static class Engine
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        public static Action<Exception> Error = e => Console.WriteLine("[Error  : Unity] " + e);

        internal static void Add(MonoBehaviour b)
        {
            b.order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            behaviours.Add(b);
        }
        internal static void Sync(GameObject root)
        {
            foreach (var g in root.Tree(true).ToArray())
                foreach (var b in g.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (!b || !b.gameObject.activeInHierarchy && !b.live) continue;
                    if (!b.awoken && b.gameObject.activeInHierarchy) { b.awoken = true; Call(b, "Awake"); }
                    bool now = b && b.enabled && b.gameObject.activeInHierarchy;
                    if (b && now != b.live) { b.live = now; Call(b, now ? "OnEnable" : "OnDisable"); }
                }
        }
        internal static void Call(MonoBehaviour b, string name)
        {
            var type = b.GetType();
            if (!methods.TryGetValue((type, name), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Error(e.InnerException); }
        }
        /// <summary>Runs one frame of the given length.</summary>
        public static void Frame(float seconds)
        {
            Time.deltaTime = seconds; Time.time += seconds; Time.realtimeSinceStartup += seconds; Time.frameCount++;
            behaviours.RemoveAll(b => !b);
            var order = behaviours.OrderBy(b => b.order).ToArray();
            foreach (var b in order) if (b && b.live && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in order) if (b && b.live && b.started) Call(b, "Update");
            foreach (var b in order) if (b && b.live && b.started) Call(b, "LateUpdate");
            foreach (var c in Camera.allCameras) Camera.onPreCull?.Invoke(c);
            Input.Release();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Advances only by the frame lengths the host passes to Engine.Frame, not by wall-clock
        /// time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// Settable by the host here; in Unity it is read-only and reflects whether the player was
        /// started with -batchmode.
        /// </summary>
        public static bool isBatchMode { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        /// <summary>The host presses keys: held and down for the next frame.</summary>
        public static void Press(IEnumerable<KeyCode> keys) { down.UnionWith(keys); }
        internal static void Release() => down.Clear();
        public static bool GetKey(KeyCode key) => down.Contains(key);
        /// <summary>
        /// GetKeyDown and GetKey give the same answer here, and each pressed key counts only until
        /// Release clears it at the end of the next frame; in Unity GetKey stays true for every
        /// frame a key is held and GetKeyDown only for the first.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke" };
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with a fixed value, so every run draws the same numbers; Unity seeds its
        /// generator differently each run.
        /// </summary>
        static readonly System.Random random = new System.Random(1);
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }
}
