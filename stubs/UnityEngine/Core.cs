// Stand-in for Unity (UnityEngine): objects, the hierarchy and the engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // Every object made is kept in one registry (Resources.FindObjectsOfTypeAll reads it); a destroyed object == null.
    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        internal static bool Dirty;
        static int _nextId;
        internal int _id;
        internal bool _destroyed;
        internal string _name = "";

        public Object() { Enroll(); }
        internal void Enroll() { _id = ++_nextId; All.Add(this); }

        public string name
        {
            get { return this is Component c && c._go is not null ? c._go._name : _name; }
            set { if (this is Component c && c._go is not null) c._go._name = value; else _name = value; }
        }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;
        public override int GetHashCode() => _id;

        static bool Gone(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Live objects of the registry (compacted when something was destroyed).
        internal static Object[] Snapshot()
        {
            if (Dirty) { All.RemoveAll(o => o._destroyed); Dirty = false; }
            return All.ToArray();
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!Gone(obj)) EngineLoop.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?._go;
            // Unity, unlike this stub, applies DontDestroyOnLoad only to root GameObjects or
            // components on them, and ignores a child with a warning; here the child's root is
            // kept instead.
            if (g is not null) g.transform.root.gameObject._keep = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)EngineLoop.Clone(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)EngineLoop.Clone(original, null, true, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)EngineLoop.Clone(original, parent, true, true, position, rotation);

        // Scene objects only: components and GameObjects of active, non-prefab objects.
        internal static bool InScene(Object o, bool includeInactive)
        {
            GameObject g = o as GameObject ?? (o as Component)?._go;
            return g is not null && !g.IsAsset && (includeInactive || g.activeInHierarchy);
        }
        public static Object[] FindObjectsOfType(Type type)
        {
            var r = new List<Object>();
            foreach (var o in Snapshot()) if (type.IsInstanceOfType(o) && InScene(o, false)) r.Add(o);
            return r.ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var r = new List<T>();
            foreach (var o in Snapshot()) if (o is T t && InScene(o, false)) r.Add(t);
            return r.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true, _assetRoot, _keep;
        /// <summary>
        /// This is a plain field with no range check; Unity's layer property rejects values outside
        /// 0 to 31 with an error.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string can be set as the tag here; Unity's tag setter throws a UnityException for a
        /// tag that is not defined in the project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            _name = name;
            _transform = new Transform { _go = this };
            _components.Add(_transform);
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get { for (var t = _transform; t is not null; t = t._parent) if (!t._go._activeSelf) return false; return true; }
        }
        // Prefab assets (EngineLoop.MakePrefab) are out of the scene.
        internal bool IsAsset { get { var t = _transform; while (t._parent is not null) t = t._parent; return t._go._assetRoot; } }
        public SceneManagement.Scene scene => new SceneManagement.Scene(IsAsset ? 0 : _transform.root.gameObject._keep ? 2 : 1);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            EngineLoop.RefreshTree(this);
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return _transform;
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in rc.types) if (!need.IsAbstract && GetComponent(need) is null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            c._go = this;
            _components.Add(c);
            if (c is MonoBehaviour mb) { EngineLoop.Register(mb); EngineLoop.Refresh(mb); }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t && !c._destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in _components) if (type.IsInstanceOfType(c) && !c._destroyed) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in _components)
                for (var t = c.GetType(); t is not null; t = t.BaseType) if (t.Name == type && !c._destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (var c in _components) if (c is T t && !c._destroyed) r.Add(t);
            return r.ToArray();
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Collect(_transform, includeInactive, r);
            return r.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> r)
        {
            if (!includeInactive && !t._go.activeInHierarchy) return;
            foreach (var c in t._go._components) if (c is T x && !c._destroyed) r.Add(x);
            foreach (var ch in t._children) Collect(ch, includeInactive, r);
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var r = GetComponentsInChildren<T>(includeInactive);
            return r.Length > 0 ? r[0] : default;
        }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = _transform; t is not null; t = t._parent)
            {
                if (!includeInactive && !t._go.activeInHierarchy) continue;
                foreach (var c in t._go._components) if (c is T x && !c._destroyed) return x;
            }
            return default;
        }

        // Live scene objects, in creation order.
        static IEnumerable<GameObject> Live()
        {
            foreach (var o in Snapshot()) if (o is GameObject g && !g.IsAsset && g.activeInHierarchy) yield return g;
        }
        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith("/");
            string[] parts = name.TrimStart('/').Split('/', 2);
            foreach (var g in Live())
            {
                if (g._name != parts[0] || (rooted && g._transform._parent is not null)) continue;
                if (parts.Length == 1) return g;
                var t = g._transform.Find(parts[1]);
                if (t is not null && t._go.activeInHierarchy) return t._go;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag)
        {
            // A tag that is not defined gives null in this stub, unlike Unity, which throws a
            // UnityException.
            foreach (var g in Live()) if (g.tag == tag) return g;
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            Primitives.Fill(g, type);
            return g;
        }
    }

    // AddComponent adds the components that a type requires first.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] types;
        public RequireComponent(params Type[] types) { this.types = types; }
    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?._transform;
        public bool CompareTag(string t) => _go.tag == t;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(string type) => _go.GetComponent(type);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour mb) EngineLoop.Refresh(mb); }
        }
    }

    // Messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by name and sent by EngineLoop.
    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started, _live;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartRoutine(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        Vector3 _lp = Vector3.zero, _ls = Vector3.one;
        Quaternion _lr = Quaternion.identity;

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }

        public Vector3 position
        {
            get => _parent is null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        // Rotation and non-uniform scale together are approximated as Unity does: the product of the scales.
        public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(_lp, _lr, _ls); return _parent is null ? m : _parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = _lr * Vector3.Scale(_ls, p) + _lp;
            return _parent is null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = _parent is null ? p : _parent.InverseTransformPoint(p);
            return Unscale(Quaternion.Inverse(_lr) * (v - _lp));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v)
        {
            var w = _lr * Vector3.Scale(_ls, v);
            return _parent is null ? w : _parent.TransformVector(w);
        }
        internal void _SetLocal(Vector3 p, Quaternion r, Vector3 s) { _lp = p; _lr = r; _ls = s; }
        Vector3 Unscale(Vector3 v) => new Vector3(_ls.x != 0f ? v.x / _ls.x : 0f, _ls.y != 0f ? v.y / _ls.y : 0f, _ls.z != 0f ? v.z / _ls.z : 0f);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent is not null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p._destroyed) p = null;
            if (ReferenceEquals(p, _parent)) return;
            for (var a = p; a is not null; a = a._parent) if (ReferenceEquals(a, this)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p is null ? Vector3.one : p.lossyScale;
                _ls = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
            }
            EngineLoop.RefreshTree(_go);
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place in this stub, while Unity moves it among the scene's
            // root objects.
            if (_parent is null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }
        // A path of child names, "a/b/c"; inactive children count.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t._children) if (c._go._name == part && !c._destroyed) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }
        // Over a copy of the children, so that a loop may re-parent or destroy them.
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }
}
