// Stand-in for UnityEngine's object model (see README): UnityEngine.Object (instance ids, names,
// "a destroyed object equals null", Instantiate as a deep copy of a GameObject hierarchy, Destroy,
// Find...), ScriptableObject and HideFlags. Plain C#, no engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0 }

    /// <summary>Marks an engine-internal field that Instantiate must not copy.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class StubNoCloneAttribute : Attribute { }

    /// <summary>A field value that Instantiate gives each copy its own instance of (e.g. NetworkVariable).</summary>
    internal interface IStubFieldClone { object StubCloneField(); }

    public class Object
    {
        private static int _nextInstanceId;

        [StubNoClone] internal int _instanceId;
        [StubNoClone] internal bool _destroyed;
        [StubNoClone] internal bool _dontDestroyOnLoad;
        [StubNoClone] private string _name;

        public HideFlags hideFlags;

        public Object()
        {
            _instanceId = ++_nextInstanceId;
        }

        internal void StubNewIdentity()
        {
            _instanceId = ++_nextInstanceId;
            _destroyed = false;
        }

        public virtual string name
        {
            get => _name ?? "";
            set => _name = value;
        }

        public int GetInstanceID() => _instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";

        // ---------------------------------------------------------------- equality like Unity

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            if (other == null) return _destroyed;
            return false;
        }

        public override int GetHashCode() => _instanceId;

        // ---------------------------------------------------------------- Instantiate

        public static T Instantiate<T>(T original) where T : Object
            => (T)StubClone.Clone(original, null, null, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)StubClone.Clone(original, position, rotation, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)StubClone.Clone(original, position, rotation, parent, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)StubClone.Clone(original, null, null, parent, false);

        // ---------------------------------------------------------------- Destroy

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.StubDestroy(); break;
                case Component c: c.StubDestroyComponent(); break;
                // Unity defers Destroy until after the current Update loop, but a plain object
                // here is marked destroyed at once, so it compares equal to null straight after
                // this call.
                default: obj._destroyed = true; break;
            }
        }

        /// <summary>
        /// This stub only sets a flag, while Unity moves the object's root GameObject into a scene
        /// that is kept when other scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsNull(target)) target._dontDestroyOnLoad = true;
        }

        // ---------------------------------------------------------------- Find

        public static T FindObjectOfType<T>() where T : Object
            => StubRegistry.Find(typeof(T), false).OfType<T>().FirstOrDefault();

        /// <summary>
        /// Only GameObjects and their components are searched, so a ScriptableObject made with
        /// CreateInstance is never returned, unlike Unity, whose FindObjectsOfType also returns
        /// loaded objects of that type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => StubRegistry.Find(typeof(T), false).OfType<T>().ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return StubRegistry.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include).OfType<T>().ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, whereas Unity's CreateInstance also calls Awake and
        /// OnEnable on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)StubReflect.Create(typeof(T));
    }

    /// <summary>Reflection helpers: creating objects and calling Unity's message methods
    /// (Awake, Start, Update, OnDisable) where a class declares them.</summary>
    internal static class StubReflect
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _cache = new();

        internal static object Create(Type type)
        {
            try { return Activator.CreateInstance(type, nonPublic: true); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal static MethodInfo Find(Type type, string name)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue((type, name), out var m)) return m;
                for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                _cache[(type, name)] = m;
                return m;
            }
        }

        internal static bool Declares(object target, string name) => Find(target.GetType(), name) != null;

        /// <summary>Calls the message if declared. Returns the IEnumerator a coroutine Start returns, if any.
        /// Exceptions are printed (as Unity logs them), never thrown.</summary>
        internal static object Call(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e)
            {
                StubEngine.Report($"{name} of {target}", e.InnerException ?? e);
            }
            catch (Exception e)
            {
                StubEngine.Report($"{name} of {target}", e);
            }
            return null;
        }
    }

    /// <summary>The live GameObjects of the world, in creation order.</summary>
    internal static class StubRegistry
    {
        internal static readonly List<GameObject> Objects = new();

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (var go in Objects.ToArray())
            {
                if (go._destroyed || go.StubInPrefab) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) { yield return go; continue; }
                foreach (var c in go._components.ToArray())
                    if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }
    }

    /// <summary>Instantiate: a deep copy of a GameObject hierarchy with its components.</summary>
    internal static class StubClone
    {
        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent, bool worldStays)
        {
            if (ReferenceEquals(original, null) || original._destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");

            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null)
            {
                // A plain object (ScriptableObject etc.): a shallow copy with its own identity.
                var copy = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(original, null);
                // Reference fields such as lists stay shared with the original, unlike Unity,
                // which builds the copy from the serialized data and so gives it its own lists.
                copy.StubNewIdentity();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject dstRoot = CopyTree(srcRoot, null, map, pairs);
            dstRoot.name = srcRoot.name + "(Clone)";

            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);

            // Placement.
            Transform t = dstRoot.transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
                if (position.HasValue) t.position = position.Value;
                if (rotation.HasValue) t.rotation = rotation.Value;
                if (!position.HasValue && worldStays)
                {
                    t.position = srcRoot.transform.position;
                    t.rotation = srcRoot.transform.rotation;
                }
            }
            else
            {
                t.position = position ?? srcRoot.transform.position;
                t.rotation = rotation ?? srcRoot.transform.rotation;
            }

            // Awake / Start for the copy, as Unity does for a fresh object.
            dstRoot.StubActivateTree();

            return map[original];
        }

        private static GameObject CopyTree(GameObject src, Transform dstParent, Dictionary<Object, Object> map,
                                           List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name, register: true);
            dst.hideFlags = src.hideFlags;
            dst._activeSelf = src._activeSelf;
            map[src] = dst;
            map[src.transform] = dst.transform;
            pairs.Add((src.transform, dst.transform));
            if (dstParent != null)
            {
                dst.transform._parent = dstParent;
                dstParent._children.Add(dst.transform);
            }
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var nc = dst.StubCreateComponent(c.GetType(), runMessages: false);
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (var child in src.transform._children.ToArray())
                if (!child._destroyed) CopyTree(child.gameObject, dst.transform, map, pairs);
            return dst;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field is copied, private and non-serialized ones included,
                    // while Unity's Instantiate copies only serialized fields and leaves the
                    // others at their initial values.
                    if (f.IsDefined(typeof(StubNoCloneAttribute), false)) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case IStubFieldClone fc: return fc.StubCloneField();
                case Array arr:
                {
                    var copy = (Array)arr.Clone();
                    if (!arr.GetType().GetElementType().IsValueType && arr.Rank == 1)
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                }
            }
            Type type = v.GetType();
            if (type.IsGenericType)
            {
                Type def = type.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (var e in (IList)v) list.Add(e is Object eo && map.TryGetValue(eo, out var em) ? em : e);
                    return list;
                }
                if (def == typeof(Dictionary<,>))
                {
                    var args = type.GetGenericArguments();
                    var ctor = type.GetConstructor(new[] { typeof(IDictionary<,>).MakeGenericType(args) });
                    return ctor.Invoke(new[] { v });
                }
                if (def == typeof(HashSet<>))
                {
                    var ctor = type.GetConstructor(new[] { typeof(IEnumerable<>).MakeGenericType(type.GetGenericArguments()) });
                    return ctor.Invoke(new[] { v });
                }
            }
            return v;
        }
    }
}
