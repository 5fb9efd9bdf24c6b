// Stand-in for the Unity engine (not the engine itself): object lifetime, GameObjects, components, transforms and
// behaviours, with what GapCloser, the stand-in game and the mods use. Unity has no frame step of its own that a
// program calls: Frames.Step below is the stand-in's own, the host and the tests call it in place of the engine loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        private static int _nextId;
        private bool _destroyed;
        private readonly int _id = ++_nextId;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        // A destroyed object compares equal to null and converts to false, as in Unity.
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once here: the object reads as null, and OnDisable and OnDestroy
        /// run before Destroy returns, while Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            o._destroyed = true;
            o.OnDestroyed();
        }

        /// <summary>
        /// The delay is ignored and the object goes at once, while Unity destroys it only after the
        /// given seconds.
        /// </summary>
        public static void Destroy(Object o, float seconds) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void OnDestroyed() { }

        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy(null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)original.Copy(null);
            (copy as GameObject ?? (copy as Component)?.gameObject).transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Copy(parent);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate<Object>(original, position, rotation);

        /// <summary>
        /// Only GameObject overrides this, so instantiating a component or any other object throws
        /// here, while Unity clones a component's whole GameObject and returns the copy's
        /// component.
        /// </summary>
        internal virtual Object Copy(Transform parent) => throw new NotSupportedException("Instantiate of " + GetType().Name);

        /// <summary>
        /// The sort mode is ignored and results come in creation order, while Unity sorts them by
        /// instance ID when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            GameObject.All.Where(g => g && (inactive == FindObjectsInactive.Include || g.activeInHierarchy))
                .SelectMany(g => typeof(Component).IsAssignableFrom(typeof(T)) ? g.Components.OfType<T>() : g is T t ? new[] { t } : Enumerable.Empty<T>())
                .Where(o => o).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = new Transform();
            Attach(transform);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => this && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            // OnDisable runs on every behaviour below, even one that is disabled or already
            // inactive through a parent, while Unity calls it only on behaviours that were enabled
            // and active.
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) if (value) b.Activated(); else b.Disabled();
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.Added();
            return c;
        }

        public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => transform.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        internal override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var c in Components.ToArray()) Destroy(c);
            transform.SetParent(null);
            All.Remove(this);
        }

        internal override Object Copy(Transform parent)
        {
            // A name that already ends in (Clone) is kept here, while Unity appends (Clone) again
            // on every copy.
            var copy = new GameObject(name.EndsWith("(Clone)") ? name : name + "(Clone)") { layer = layer, tag = tag, _activeSelf = _activeSelf };
            CopyInto(copy, parent);
            return copy;
        }

        // Copies the hierarchy: transform pose, then every component's fields, references inside the copy pointing at the copy.
        private void CopyInto(GameObject copy, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            Build(this, copy, map);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) Component.CopyFields(from, (Component)pair.Value, map);
            foreach (var pair in map) if (pair.Value is Component c && !(c is Transform)) c.Added();
        }

        private static void Build(GameObject from, GameObject to, Dictionary<Object, Object> map)
        {
            map[from] = to;
            map[from.transform] = to.transform;
            foreach (var c in from.Components)
            {
                if (c is Transform || !c) continue;
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.gameObject = to;
                made.name = to.name;
                to.Components.Add(made);
                map[c] = made;
            }
            foreach (var child in from.transform.Children)
            {
                var g = new GameObject(child.gameObject.name) { layer = child.gameObject.layer, _activeSelf = child.gameObject._activeSelf };
                g.transform.SetParent(to.transform, false);
                g.transform.localPosition = child.localPosition;
                g.transform.localRotation = child.localRotation;
                g.transform.localScale = child.localScale;
                Build(child.gameObject, g, map);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> result) => gameObject.GetComponentsInChildren(false, result);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        /// <summary>
        /// includeInactive is ignored and inactive parents are searched too, while Unity skips them
        /// unless it is true.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => transform.Parents().SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();

        internal virtual void Added() { }

        internal override void OnDestroyed() => gameObject?.Components.Remove(this);

        // Field copy for Instantiate: Unity objects inside the copied hierarchy are pointed at their copies;
        // lists and arrays are copied so the copy does not share them with the original.
        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // The engine's own lifetime state (awoken, started) is the copy's own.
            for (var type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType == typeof(MonoBehaviour) ? typeof(Behaviour) : type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array when array.GetType().GetElementType() is Type e && (typeof(Object).IsAssignableFrom(e) || e.IsValueType):
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                    return copy;
                case System.Collections.IList list when list.GetType().IsGenericType && list.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var made = (System.Collections.IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) made.Add(CopyValue(item, map));
                    return made;
                default: return value;
            }
        }
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => Children.Count;
        public Transform root => _parent == null ? this : _parent.root;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public bool IsChildOf(Transform other) => this == other || (_parent != null && _parent.IsChildOf(other));

        internal IEnumerable<Transform> Parents()
        {
            for (var t = this; t != null; t = t._parent) yield return t;
        }

        public new T GetComponentInParent<T>() => Parents().Select(t => t.gameObject.GetComponent<T>()).FirstOrDefault(c => c != null);

        public new T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public new void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(includeInactive, result);
        }

        private void Collect<T>(bool includeInactive, List<T> result)
        {
            // Activity is judged by activeSelf here, so an object that is active under an inactive
            // parent still yields components, while Unity judges by activeInHierarchy and returns
            // none.
            if (!includeInactive && !gameObject.activeSelf) return;
            result.AddRange(gameObject.GetComponents<T>());
            foreach (var child in Children.ToArray()) child.Collect(includeInactive, result);
        }

        public IEnumerator<Transform> GetEnumerator() => Children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour m && gameObject.activeInHierarchy) { if (value) m.Enabled(); else m.Disabled(); }
            }
        }

        public bool isActiveAndEnabled => this && _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static int LiveVersion;
        private bool _started, _awoken;

        internal override void Added()
        {
            Live.Add(this);
            LiveVersion++;
            Activated();
        }

        // Awake on the first activation (at once for an active object, as a prefab's component is set up before it).
        internal void Activated()
        {
            if (!gameObject.activeInHierarchy) return;
            if (!_awoken) { _awoken = true; Call("Awake"); }
            if (enabled) Enabled();
        }

        internal void Enabled() => Call("OnEnable");
        internal void Disabled() => Call("OnDisable");

        internal void Tick(string step)
        {
            if (_started && Method(step) == null) return; // nothing to run
            if (!isActiveAndEnabled) return;
            if (!_started) { _started = true; Call("Start"); }
            Call(step);
        }

        internal override void OnDestroyed()
        {
            if (isActiveAndEnabled) Disabled();
            // OnDestroy runs even for a behaviour that never woke, while Unity calls it only on
            // objects that were once active.
            Call("OnDestroy");
            Live.Remove(this);
            LiveVersion++;
            base.OnDestroyed();
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// The message's return value is discarded, so a Start written as an IEnumerator never runs
        /// its body here, while Unity runs it as a coroutine.
        /// </summary>
        internal void Call(string message) => Method(message)?.Invoke(this, null);

        private MethodInfo Method(string message)
        {
            var key = (GetType(), message);
            if (!Methods.TryGetValue(key, out var method))
            {
                for (var t = GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = method;
            }
            return method;
        }
    }
}

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        // Every line of the engine's log, as the mod loader listens to it.
        public static event LogCallback logMessageReceived;

        internal static void Write(object message, LogType type)
        {
            // The stack trace is always empty, and the console line is written only while no
            // handler is attached, while Unity logs every message whether anyone listens or not.
            if (logMessageReceived != null) logMessageReceived(message?.ToString(), "", type);
            else System.Console.WriteLine("[Unity " + type + "] " + message);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Write(message, LogType.Log);
        public static void LogWarning(object message) => Application.Write(message, LogType.Warning);
        public static void LogError(object message) => Application.Write(message, LogType.Error);
    }

    public class Sprite : Object { }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake and OnEnable are not called here, while Unity calls them on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
