// Stand-in for the engine (UnityEngine): objects, the scene hierarchy, components, copying and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int id = Interlocked.Increment(ref nextId);
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // A destroyed object, like a missing one, is false and equal to null.
        public static implicit operator bool(Object o) => o is object && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive) return !aLive && !bLive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        /// <summary>
        /// The object is torn down at once here, so it reads as null from the next line on, where
        /// Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }
        // There are no scenes to unload, so nothing is ever dropped on a scene change.
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original, null, false);
            Transform t = clone is GameObject g ? g.transform : (clone as Component)?.transform;
            if (t) { t.position = position; t.rotation = rotation; }
            return clone;
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component component)
            {
                GameObject copy = Copier.Copy(component.gameObject, parent, worldPositionStays);
                int index = component.gameObject.components.IndexOf(component);
                return (T)(Object)copy.components[index];
            }
            if (original is GameObject go) return (T)(Object)Copier.Copy(go, parent, worldPositionStays);
            var plain = (Object)Activator.CreateInstance(original.GetType(), true);
            Copier.CopyFields(original, plain, null);
            plain.name = original.name + "(Clone)";
            return (T)plain;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            All.Add(this);
        }

        public bool activeSelf => active;
        // Sets the flag without waking anything, for the copier while it builds a tree.
        internal void SetActiveSilently(bool value) => active = value;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only Awake is ever sent on activation; OnEnable, OnDisable and Start are never sent by
        /// this stub, and enabled is a plain field, where Unity sends those messages as objects and
        /// behaviours turn on and off.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (activeInHierarchy) Engine.WakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) if (c) c.DestroyNow();
            transform.SetParent(null, true);
            All.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        [NonSerialized] internal bool awoken;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        internal override void DestroyNow()
        {
            // A behaviour that woke hears OnDestroy, as in the engine.
            if (awoken) Engine.Send(this, "OnDestroy");
            go?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 position = this.position; Quaternion rotation = this.rotation; Vector3 scale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position; this.rotation = rotation;
                Vector3 p = newParent ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
            }
            if (go != null && go.activeInHierarchy) Engine.WakeTree(go);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        /// <summary>Finds a child by name, or a path of names split by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c && c.name == part);
                if (!current) return null;
            }
            return current;
        }

        public Matrix4x4 localToWorldMatrix => parentTransform ? parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint(Vector3.zero);
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint(p);
        public void LookAt(Vector3 target, Vector3 worldUp) => rotation = Quaternion.LookRotation(target - position, worldUp);
    }

    /// <summary>Copies a tree of objects the way the engine's serialiser does for Instantiate.</summary>
    static class Copier
    {
        internal static GameObject Copy(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = Build(original, map);
            root.name = original.name + "(Clone)";
            // The tree is woken only once it stands under its parent, so a clone under an inactive parent sleeps.
            root.SetActiveSilently(false);
            root.transform.SetParent(parent, false);
            if (worldPositionStays) { root.transform.position = original.transform.position; root.transform.rotation = original.transform.rotation; }
            foreach (var pair in map) if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            root.SetActive(original.activeSelf);
            return root;
        }

        static GameObject Build(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, hideFlags = original.hideFlags };
            map[original] = copy;
            Transform from = original.transform, to = copy.transform;
            to.localPosition = from.localPosition; to.localRotation = from.localRotation; to.localScale = from.localScale;
            map[from] = to;
            foreach (Component c in original.components)
            {
                if (c is Transform || !c) continue;
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.go = copy;
                copy.components.Add(made);
                map[c] = made;
            }
            foreach (Transform child in from)
            {
                GameObject childCopy = Build(child.gameObject, map);
                childCopy.transform.SetParent(to, false);
                childCopy.SetActiveSilently(child.gameObject.activeSelf);
            }
            return copy;
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                // Engine types keep their native state; script fields are copied when public.
                bool engine = t.Namespace == "UnityEngine";
                // Private script fields marked SerializeField are skipped here, unlike Unity's
                // serialiser, which copies them into the clone.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (engine || f.IsPublic)) f.SetValue(to, Value(f.GetValue(from), map, true));
            }
        }

        static object Value(object value, Dictionary<Object, Object> map, bool nest)
        {
            if (value is Object o) return map != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array array && array.GetType().GetElementType().IsSubclassOf(typeof(Object)))
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Value(copy.GetValue(i), map, false), i);
                return copy;
            }
            // A serializable class held in a field is copied one level, as the serialiser makes a new one.
            if (nest && value != null && value.GetType().IsClass && value.GetType().IsSerializable && !(value is string) && !(value is Delegate)
                && !(value is IEnumerable))
                return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            // Lists and other collections, and arrays whose elements are not engine objects, come
            // out here and stay shared between original and clone, where Unity's serialiser gives
            // the clone its own copies.
            return value;
        }
    }

    /// <summary>
    /// Stand-in only: runs the engine's side of a frame, and the messages it sends to behaviours.
    /// </summary>
    public static class Engine
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Queue<Event> Events = new Queue<Event>();

        /// <summary>Queues a GUI event for the next frame's OnGUI calls.</summary>
        public static void QueueEvent(Event e) => Events.Enqueue(e);

        /// <summary>
        /// Advances time, runs Update then LateUpdate on live, enabled behaviours of active objects, then
        /// OnGUI once for each queued event and once for Repaint; then input pressed this frame is released.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (Behaviour b in Live()) if (b.isActiveAndEnabled && b) Send(b, message);
            var events = Events.ToList();
            Events.Clear();
            // OnGUI gets no Layout event ahead of each event, where Unity sends one first, so code
            // that acts only on EventType.Layout never runs here.
            events.Add(new Event { type = EventType.Repaint });
            foreach (Event e in events)
            {
                if (e.type == EventType.Repaint) GUI.BeginRepaint();
                foreach (Behaviour b in Live())
                {
                    if (!b.isActiveAndEnabled || !b || Find(b.GetType(), "OnGUI") == null) continue;
                    Event.current = e.Copy();
                    GUI.BeginOnGUI();
                    try { Send(b, "OnGUI"); }
                    finally { GUI.EndOnGUI(); }
                }
            }
            Event.current = null;
            Input.EndFrame();
        }

        static List<Behaviour> Live() => GameObject.All.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components).OfType<Behaviour>().Where(b => b.awoken).ToList();

        internal static void Wake(Component c)
        {
            if (c.awoken || !c) return;
            c.awoken = true;
            Send(c, "Awake");
        }
        internal static void WakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray()) Wake(c);
            foreach (Transform child in go.transform) WakeTree(child.gameObject);
        }

        static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, message)] = found;
        }

        internal static void Send(Component c, string message)
        {
            MethodInfo method = Find(c.GetType(), message);
            if (method == null) return;
            // As in the engine, a behaviour that throws is logged and the others go on.
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity Log] {e.InnerException}"); }
        }
    }
}
