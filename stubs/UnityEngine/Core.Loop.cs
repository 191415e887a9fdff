// Stand-in for Unity (UnityEngine): the engine's frame loop, its clock, coroutines, Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine waitFor;
        internal float waitUntil;
        internal int steppedFrame = -1;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
    }

    // The engine's frame loop: the one entry point that the example and tests call to run frames.
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> _routines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> _pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        // One frame: Start (once), Update, coroutines, LateUpdate, trigger messages, then pending Destroy.
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // This Time has no timeScale, so unscaledTime advances by the same step as time; in
            // Unity, time and deltaTime follow Time.timeScale while unscaledTime does not.
            Time.unscaledTime += deltaTime;
            _behaviours.RemoveAll(b => b._destroyed);
            var list = _behaviours.ToArray();
            foreach (var b in list)
                if (b._live && !b._started && !b._destroyed)
                {
                    b._started = true;
                    if (Send(b, "Start") is IEnumerator e) StartRoutine(b, e);
                }
            // This loop sends only Start, Update and LateUpdate to behaviours; Unity also sends
            // FixedUpdate on its fixed time steps, and nothing in this method does.
            foreach (var b in list) if (b._live && b._started && !b._destroyed) Send(b, "Update");
            RunRoutines();
            foreach (var b in list) if (b._live && b._started && !b._destroyed) Send(b, "LateUpdate");
            // The trigger step runs after LateUpdate here, whereas Unity runs physics and its
            // trigger messages before Update. A trigger entered during a frame is therefore seen
            // by Update one frame later than in Unity.
            Physics.UpdateTriggers();
            EndOfFrame();
            Input.keysDown.Clear();
        }
        public static void Frames(int n, float deltaTime = 1f / 60f) { for (int i = 0; i < n; i++) Frame(deltaTime); }

        // Marks a hierarchy as a prefab asset: out of the scene (scene invalid), not found by FindObjectsOfType or
        // GameObject.Find, no messages; Instantiate makes scene copies of it.
        public static void MakePrefab(GameObject root) { root._assetRoot = true; RefreshTree(root); }

        // ---- messages
        internal static void Register(MonoBehaviour b) => _behaviours.Add(b);

        static MethodInfo Find(Type type, string name)
        {
            if (_messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t is not null && t != typeof(MonoBehaviour) && m is null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _messages[(type, name)] = m;
        }
        // Sends a message; an exception is logged (as Unity does) and the loop goes on.
        static object Send(MonoBehaviour b, string name)
        {
            var m = Find(b.GetType(), name);
            if (m is null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // Brings a behaviour's Awake/OnEnable/OnDisable in line with its object's active state and its enabled flag.
        internal static void Refresh(MonoBehaviour b)
        {
            if (b._destroyed || b._go is null) return;
            var g = b._go;
            if (!b._awoken)
            {
                if (!g.activeInHierarchy || g.IsAsset) return;
                b._awoken = true;
                Send(b, "Awake");
                if (b._destroyed) return;
            }
            bool active = g.activeInHierarchy && !g.IsAsset;
            bool want = active && b._enabled;
            if (want && !b._live) { b._live = true; Send(b, "OnEnable"); }
            else if (!want && b._live) { b._live = false; Send(b, "OnDisable"); }
            if (!active) StopRoutines(b);
        }
        internal static void RefreshTree(GameObject g)
        {
            var list = new List<MonoBehaviour>();
            Behaviours(g._transform, list);
            foreach (var b in list) Refresh(b);
        }
        static void Behaviours(Transform t, List<MonoBehaviour> list)
        {
            foreach (var c in t._go._components) if (c is MonoBehaviour b) list.Add(b);
            foreach (var ch in t._children) Behaviours(ch, list);
        }

        // ---- coroutines
        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine is null) return null;
            if (!owner._go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            _routines.Add(c);
            Step(c);
            return c;
        }
        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (var c in _routines) if (ReferenceEquals(c.owner, owner)) c.done = true;
        }
        // Runs a coroutine to its next yield: null (next frame), WaitForSeconds, a nested IEnumerator or Coroutine.
        static void Step(Coroutine c)
        {
            c.steppedFrame = Time.frameCount;
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (y is Coroutine sub) { if (sub.done) continue; c.waitFor = sub; return; }
                if (y is WaitForSeconds w) c.waitUntil = Time.time + w.seconds;
                return;
            }
        }
        static void RunRoutines()
        {
            foreach (var c in _routines.ToArray())
            {
                if (c.done || c.steppedFrame == Time.frameCount) continue;
                if (c.owner._destroyed) { c.done = true; continue; }
                if (c.waitFor is not null) { if (!c.waitFor.done) continue; c.waitFor = null; }
                if (Time.time < c.waitUntil) continue;
                Step(c);
            }
            _routines.RemoveAll(c => c.done);
        }

        // ---- destroy
        internal static void QueueDestroy(Object obj, float t) => _pending.Add((obj, Time.time + t));
        static void EndOfFrame()
        {
            var due = new List<Object>();
            for (int i = 0; i < _pending.Count; i++)
                if (_pending[i].due <= Time.time) { due.Add(_pending[i].obj); _pending.RemoveAt(i--); }
            foreach (var o in due) DestroyNow(o);
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            if (obj is Transform) return;   // Unity refuses to destroy a Transform
            if (obj is Component c)
            {
                if (c is MonoBehaviour b) Dispose(new List<MonoBehaviour> { b });
                c._go?._components.Remove(c);
                Forget(c);
                return;
            }
            if (obj is GameObject g)
            {
                var list = new List<MonoBehaviour>();
                Behaviours(g._transform, list);
                Dispose(list);
                g._transform._parent?._children.Remove(g._transform);
                g._transform._parent = null;
                ForgetTree(g._transform);
                return;
            }
            Forget(obj);
        }
        // OnDisable for all, then OnDestroy for those that woke; their coroutines stop.
        static void Dispose(List<MonoBehaviour> list)
        {
            foreach (var b in list) if (b._live) { b._live = false; Send(b, "OnDisable"); }
            foreach (var b in list) { StopRoutines(b); if (b._awoken && !b._destroyed) Send(b, "OnDestroy"); }
        }
        static void ForgetTree(Transform t)
        {
            foreach (var ch in t._children) ForgetTree(ch);
            foreach (var c in t._go._components) Forget(c);
            Forget(t._go);
        }
        static void Forget(Object o) { o._destroyed = true; Object.Dirty = true; }

        // ---- Instantiate: copies the hierarchy and every component's fields; references into the copy are remapped.
        internal static Object Clone(Object original, Transform parent, bool worldStays, bool setPose, Vector3 pos, Quaternion rot)
        {
            if (original is null || original._destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject src = original as GameObject ?? (original as Component)?._go;
            if (src is null)
            {
                var copy = CloneAsset(original, map);
                copy._name = original._name + "(Clone)";
                return copy;
            }
            var pairs = new List<(Component from, Component to)>();
            var root = CopyTree(src, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            root._name = src._name + "(Clone)";
            var rt = root._transform;
            Transform st = src._transform;
            if (setPose) { rt._SetLocal(pos, rot, st.localScale); if (parent is not null) rt.SetParent(parent, true); }
            else if (parent is not null && !worldStays) { rt._SetLocal(st.localPosition, st.localRotation, st.localScale); rt.SetParent(parent, false); }
            else { rt._SetLocal(st.position, st.rotation, st.lossyScale); if (parent is not null) rt.SetParent(parent, true); }
            var list = new List<MonoBehaviour>();
            Behaviours(rt, list);
            foreach (var b in list) Register(b);
            foreach (var b in list) Refresh(b);
            return original is GameObject ? root : (Object)map[original];
        }
        static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src._name) { layer = src.layer, tag = src.tag, _activeSelf = src._activeSelf };
            map[src] = dst;
            map[src._transform] = dst._transform;
            dst._transform._SetLocal(src._transform.localPosition, src._transform.localRotation, src._transform.localScale);
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n._go = dst;
                if (c is Behaviour b) ((Behaviour)n)._enabled = b._enabled;
                dst._components.Add(n);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var ch in src._transform._children)
            {
                if (ch._destroyed) continue;
                var d = CopyTree(ch._go, map, pairs);
                d._transform._parent = dst._transform;
                dst._transform._children.Add(d._transform);
            }
            return dst;
        }
        static Object CloneAsset(Object original, Dictionary<object, object> map)
        {
            var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            map[original] = copy;
            CopyFields(original, copy, map);
            copy.Enroll();
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        // A type's instance fields, base classes included, without the stand-in's own bookkeeping (Object..MonoBehaviour, Transform).
        static FieldInfo[] Fields(Type type)
        {
            if (_fields.TryGetValue(type, out var f)) return f;
            var r = new List<FieldInfo>();
            for (var t = type; t is not null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform)) continue;
                r.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }
            return _fields[type] = r.ToArray();
        }
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Every instance field is copied, private ones included. Unity's Instantiate copies
            // only serialized fields (public or marked SerializeField), so a private unserialized
            // field there keeps its initial value in the clone, while here it takes the
            // original's.
            foreach (var f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }
        static readonly Dictionary<Type, bool> _plain = new Dictionary<Type, bool>();
        // True for values copied as they are: primitives, enums, strings, and structs holding only such.
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (!t.IsValueType) return false;
            if (_plain.TryGetValue(t, out var p)) return p;
            _plain[t] = true;
            p = true;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (!Plain(f.FieldType)) { p = false; break; }
            return _plain[t] = p;
        }
        // Object references into the copy are remapped; arrays, lists and dictionaries are copied deep.
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v is null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (Plain(t)) return v;
            if (t.IsValueType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) f.SetValue(v, CopyValue(f.GetValue(v), map));
                return v;
            }
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                map[v] = c;
                if (a.Rank == 1 && !Plain(t.GetElementType()))
                    for (int i = 0; i < c.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var c = (IList)Activator.CreateInstance(t, src.Count);
                map[v] = c;
                foreach (var e in src) c.Add(CopyValue(e, map));
                return c;
            }
            // Dictionaries are deep-copied here. Unity does not serialize dictionaries, so a Unity
            // clone gets whatever its field initializer makes instead of the original's entries.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var c = (IDictionary)Activator.CreateInstance(t);
                map[v] = c;
                foreach (DictionaryEntry e in (IDictionary)v) c[CopyValue(e.Key, map)] = CopyValue(e.Value, map);
                return c;
            }
            // Unity's own data classes (curves, gradients, modules) and [Serializable] classes are copied; others shared.
            bool own = t.Assembly == typeof(Object).Assembly && (t.Namespace ?? "").StartsWith("UnityEngine");
            bool serial = (t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly
                && !t.Assembly.GetName().Name.StartsWith("System");
            if ((own || serial) && !typeof(Delegate).IsAssignableFrom(t))
            {
                var c = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = c;
                for (var b = t; b is not null && b != typeof(object); b = b.BaseType)
                    foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(c, CopyValue(f.GetValue(v), map));
                return c;
            }
            return v;
        }
    }
}
