// Stand-in for the Unity engine's object model (UnityEngine.CoreModule) as the game's interop
// assemblies show it: objects with instance ids that compare equal to null once destroyed, game
// objects with components and a transform hierarchy, scenes, Instantiate that copies a hierarchy
// and points its inner references at the copy, and coroutines on the host's frame clock.
using System.Collections;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>A field value that Instantiate copies for the copy, with references remapped.</summary>
    public interface ICopiedWithObject
    {
        object CopyFor(Func<object, object> remap);
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private int _id = Interlocked.Increment(ref _nextId);
        internal bool _destroyed;
        private string _name = "";

        /// <summary>Every object not yet destroyed, in creation order (what FindObjectsOfTypeAll walks).</summary>
        internal static readonly List<Object> Live = new();

        public Object() { lock (Live) Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o._destroyed;
        public override bool Equals(object o) => o is Object x ? this == x : o is null && _destroyed;
        public override int GetHashCode() => _id;

        /// <summary>A fresh object of the same kind with the same field values.</summary>
        internal Object CloneShallow()
        {
            var c = (Object)MemberwiseClone();
            c._id = Interlocked.Increment(ref _nextId);
            c.Pointer = NewPointer();
            lock (Live) Live.Add(c);
            return c;
        }

        internal virtual void DestroyNow()
        {
            if (_destroyed) return;
            _destroyed = true;
            lock (Live) Live.Remove(this);
        }

        /// <summary>
        /// Destroy takes effect at once in this stub, children and components included, while Unity
        /// only marks the object and destroys it after the current frame's update loop, so here the
        /// object compares equal to null right after the call.
        /// </summary>
        public static void Destroy(Object o) { if (o is not null) o.DestroyNow(); }

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return;
            var root = go.transform.root.gameObject;
            root.MoveToScene(SceneManager.DontDestroyOnLoadScene);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // A plain asset (a ScriptableObject): a field-for-field copy.
                var asset = original.CloneShallow();
                asset.name = original.name + "(Clone)";
                return (T)asset;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(src, map);
            object Remap(object v) => v is Object u && map.TryGetValue(u, out var m) ? m : v;
            foreach (var (from, to) in map.ToList())
                if (to is Component c && from is not Transform)
                    foreach (var f in FieldsOf(c.GetType()))
                    {
                        var v = f.GetValue(c);
                        if (v is Object) f.SetValue(c, Remap(v));
                        else if (v is ICopiedWithObject w) f.SetValue(c, w.CopyFor(Remap));
                    }
            copy.name = src.name + "(Clone)";
            copy.hideFlags = src.hideFlags;
            if (parent != null) copy.transform.SetParent(parent, false);
            else copy.MoveToScene(SceneManager.ActiveSceneData);
            // Components of the copy get only AfterCopy in this stub and never Awake, unlike
            // Unity, which runs Awake on the active components of a freshly instantiated object.
            foreach (var c in map.Values.OfType<Component>()) c.AfterCopy();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = Instantiate(original, null);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return c;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name, inScene: false) { hideFlags = src.hideFlags };
            dst._activeSelf = src._activeSelf;
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (var c in src.Components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.CloneShallow();
                copy._gameObject = dst;
                dst.Components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.Children.ToList())
                CopyTree(child.gameObject, map).transform.SetParent(dst.transform, false);
            return dst;
        }

        private static readonly Dictionary<Type, FieldInfo[]> _fields = new();
        /// <summary>The fields a game component declares (the engine's own bookkeeping left out).</summary>
        internal static FieldInfo[] FieldsOf(Type t)
        {
            lock (_fields)
            {
                if (_fields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var x = t; x != null && x != typeof(Component) && x != typeof(Object); x = x.BaseType)
                    list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(fi => fi.GetCustomAttribute<EngineStateAttribute>() == null));
                return _fields[t] = list.ToArray();
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        /// <summary>Objects of the loaded scenes (not prefabs or assets); inactive ones only when asked.</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => Resources.FindObjectsOfTypeAll<T>().Where(o =>
            {
                var go = o as GameObject ?? (o as Component)?.gameObject;
                return go != null && go.scene.IsValid() && (includeInactive || go.activeInHierarchy);
            }).ToArray();
    }

    /// <summary>Marks a field of the stand-in's own bookkeeping, which Instantiate does not remap.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class EngineStateAttribute : Attribute { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool _activeSelf = true;
        internal SceneData _scene;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { _gameObject = this };
            Components.Add(transform);
            if (inScene) MoveToScene(SceneManager.ActiveSceneData);
        }

        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _activeSelf = value;
        public Scene scene => new(transform.root.gameObject._scene);
        public int layer { get; set; }

        internal void MoveToScene(SceneData s)
        {
            _scene?.Roots.Remove(this);
            _scene = s;
            if (s != null && !s.Roots.Contains(this)) s.Roots.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { _gameObject = this };
            Components.Add(c);
            // Awake runs here as soon as the component is added, even on an inactive game object,
            // while Unity defers Awake until that object first becomes active.
            c.Awake();
            return c;
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.Components.OfType<T>());
                foreach (var c in g.transform.Children) Walk(c.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } c && c is Object o && o) return c;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Every primitive gets a BoxCollider and an empty mesh in this stub, whereas Unity
            // gives a sphere a SphereCollider, a capsule a CapsuleCollider, and a plane or quad a
            // MeshCollider, with real mesh geometry.
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in Components.ToList()) c.DestroyNow();
            transform.SetParentRaw(null);
            _scene?.Roots.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        [EngineState] internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        /// <summary>Runs when the component is added (the engine's Awake).</summary>
        internal virtual void Awake() { }
        /// <summary>Runs on each component of a fresh copy once the whole copy is made.</summary>
        internal virtual void AfterCopy() { }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            base.DestroyNow();
            _gameObject?.Components.Remove(this);
            Coroutines.StopAll(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The coroutine starts here even when the game object is inactive, while Unity refuses to
        /// start one on an inactive object and reports an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(routine, this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.Children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            var scene = root.gameObject._scene;
            SetParentRaw(p);
            if (p == null) gameObject.MoveToScene(scene ?? SceneManager.ActiveSceneData);
            else gameObject.MoveToScene(null);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        internal void SetParentRaw(Transform p)
        {
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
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
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / NonZero(localScale.x), v.y / NonZero(localScale.y), v.z / NonZero(localScale.z));
        }
        private static float NonZero(float f) => f == 0 ? 1 : f;
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene, or none (IsValid false) for prefabs and assets.</summary>
    public readonly struct Scene
    {
        internal readonly SceneData Data;
        internal Scene(SceneData d) { Data = d; }
        public string name => Data?.Name;
        public int buildIndex => Data?.BuildIndex ?? -1;
        public int handle => Data?.GetHashCode() ?? 0;
        public bool IsValid() => Data is { Loaded: true };
        public GameObject[] GetRootGameObjects() => Data?.Roots.ToArray() ?? Array.Empty<GameObject>();
    }

    public static class SceneManager
    {
        internal static SceneData ActiveSceneData;
        internal static readonly SceneData DontDestroyOnLoadScene = new("DontDestroyOnLoad", -1) { Loaded = true };
        public static Scene GetActiveScene() => new(ActiveSceneData);
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent == null && scene.IsValid()) go.MoveToScene(scene.Data);
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.SceneManagement;

    internal sealed class SceneData
    {
        public readonly string Name;
        public readonly int BuildIndex;
        public readonly List<GameObject> Roots = new();
        public bool Loaded;
        public SceneData(string name, int buildIndex) { Name = name; BuildIndex = buildIndex; }
    }

    public static class Resources
    {
        /// <summary>Every object of the type, prefabs and objects outside any scene included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.Live) return Object.Live.OfType<T>().Where(o => o).ToArray();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float seconds) { Seconds = seconds; }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal bool Done;
    }

    /// <summary>The coroutines of the host's frame loop: each frame steps those whose wait is over.</summary>
    public static class Coroutines
    {
        private sealed class Running
        {
            public readonly Stack<IEnumerator> Stack = new();
            public Object Owner;
            public Coroutine Handle;
            public float GameUntil = float.MinValue, RealUntil = float.MinValue;
            public Coroutine WaitFor;
        }
        private static readonly List<Running> _running = new();

        public static Coroutine Start(IEnumerator routine, Object owner = null)
        {
            var r = new Running { Owner = owner, Handle = new Coroutine() };
            r.Stack.Push(routine);
            _running.Add(r);
            // Like the engine, the routine runs up to its first yield at once.
            Step(r);
            return r.Handle;
        }

        internal static void StopAll(Object owner) => _running.RemoveAll(r => ReferenceEquals(r.Owner, owner));

        /// <summary>One frame's step of every coroutine that is due.</summary>
        public static void Tick()
        {
            foreach (var r in _running.ToList())
            {
                if (r.Handle.Done) continue;
                // Only destruction of the owner ends a coroutine here, while Unity also stops a
                // behaviour's coroutines when its game object is deactivated.
                if (r.Owner is not null && !r.Owner) { r.Handle.Done = true; continue; }
                if (Time.time < r.GameUntil || Time.realtimeSinceStartup < r.RealUntil) continue;
                if (r.WaitFor is { Done: false }) continue;
                Step(r);
            }
            _running.RemoveAll(r => r.Handle.Done);
        }

        private static void Step(Running r)
        {
            r.GameUntil = r.RealUntil = float.MinValue;
            r.WaitFor = null;
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                if (!top.MoveNext()) { r.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: r.GameUntil = Time.time + w.Seconds; return;
                    case WaitForSecondsRealtime w: r.RealUntil = Time.realtimeSinceStartup + w.Seconds; return;
                    case Coroutine c: r.WaitFor = c; return;
                    case IEnumerator inner: r.Stack.Push(inner); continue;
                    // Every other yielded value, null included, waits exactly one frame here, so
                    // WaitForEndOfFrame, WaitForFixedUpdate and an AsyncOperation do not wait for
                    // what they do in Unity.
                    default: return;
                }
            }
            r.Handle.Done = true;
        }
    }
}
