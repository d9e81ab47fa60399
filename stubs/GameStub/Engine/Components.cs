// Stand-in for UnityEngine's GameObject / Component / Transform / MonoBehaviour (see README):
// components kept in a list per GameObject, Awake at once (when active), Start on the next
// frame, a parent/child hierarchy with local and world position and rotation, and coroutines run by
// the stand-in clock (StubEngine). Plain C#, no engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [StubNoClone] internal readonly List<Component> _components = new List<Component>();
        [StubNoClone] internal bool _activeSelf = true;
        [StubNoClone] private Transform _transform;
        [StubNoClone] internal bool _prefab;

        public GameObject(string name) : this(name, register: true) { }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            _transform = (Transform)StubCreateComponent(typeof(Transform), runMessages: false);
            if (register) StubRegistry.Objects.Add(this);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed || !_activeSelf) return false;
                var p = _transform._parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        /// <summary>True when this object or a parent was marked with StubEngine.MakePrefab.</summary>
        internal bool StubInPrefab
        {
            get
            {
                for (Transform t = _transform; t != null; t = t._parent)
                    if (t.gameObject._prefab) return true;
                return false;
            }
        }

        public void SetActive(bool value)
        {
            if (_destroyed || _activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) StubActivateTree();
            else if (was && !now) StubDeactivateTree();
        }

        // ------------------------------------------------------------ components

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (componentType == typeof(Transform)) return _transform;
            return StubCreateComponent(componentType, runMessages: true);
        }

        internal Component StubCreateComponent(Type type, bool runMessages)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException($"{type} is not a component type that can be added.");
            Component c;
            var prev = Component._constructing;
            Component._constructing = this;
            try { c = (Component)StubReflect.Create(type); }
            finally { Component._constructing = prev; }
            c._gameObject = this;
            _components.Add(c);
            if (runMessages && activeInHierarchy) c.StubAwakeEnable();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed && c is T).Cast<T>().ToArray();

        internal IEnumerable<GameObject> StubSubtree(bool includeInactive)
        {
            if (_destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (var child in _transform._children.ToArray())
                foreach (var g in child.gameObject.StubSubtree(includeInactive))
                    yield return g;
        }

        private IEnumerable<GameObject> StubAncestry(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
                if (!t.gameObject._destroyed && (includeInactive || t.gameObject.activeInHierarchy))
                    yield return t.gameObject;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var g in StubSubtree(includeInactive))
            {
                var c = g.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => StubSubtree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (var g in StubAncestry(includeInactive))
            {
                var c = g.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // ------------------------------------------------------------ life cycle

        /// <summary>Awake / queued Start for every component now active in this subtree.</summary>
        internal void StubActivateTree()
        {
            foreach (var g in StubSubtree(false).ToArray())
                foreach (var c in g._components.ToArray())
                    if (g.activeInHierarchy) c.StubAwakeEnable();
        }

        private void StubDeactivateTree()
        {
            foreach (var g in StubSubtree(true).ToArray())
                foreach (var c in g._components.ToArray())
                {
                    c.StubDisable();
                    if (c is MonoBehaviour mb) StubEngine.StopCoroutinesOf(mb);
                }
        }

        internal void StubDestroy()
        {
            if (_destroyed) return;
            foreach (var child in _transform._children.ToArray()) child.gameObject.StubDestroy();
            foreach (var c in _components.ToArray()) c.StubDestroyInternal();
            _transform._parent?._children.Remove(_transform);
            _destroyed = true;
            StubRegistry.Objects.Remove(this);
        }

        /// <summary>Marks this object destroyed without calling anything (StubEngine.Reset).</summary>
        internal void StubForget()
        {
            foreach (var c in _components) c._destroyed = true;
            _destroyed = true;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject _constructing;

        [StubNoClone] internal GameObject _gameObject;
        [StubNoClone] internal bool _awoken;
        [StubNoClone] internal bool _onEnabledCalled;
        [StubNoClone] internal bool _startQueued;
        [StubNoClone] internal bool _started;

        public Component()
        {
            _gameObject = _constructing;
        }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set { if (_gameObject != null) _gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => _gameObject == null ? default : _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>()
            => _gameObject == null ? default : _gameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => _gameObject?.GetComponentsInChildren<T>(includeInactive) ?? new T[0];
        public T GetComponentInParent<T>(bool includeInactive)
            => _gameObject == null ? default : _gameObject.GetComponentInParent<T>(includeInactive);

        // ------------------------------------------------------------ life cycle (MonoBehaviours only)

        internal void StubAwakeEnable()
        {
            if (_destroyed || !(this is MonoBehaviour)) return;
            if (!_awoken)
            {
                _awoken = true;
                StubReflect.Call(this, "Awake");
                if (_destroyed) return;
            }
            if (_gameObject == null || !_gameObject.activeInHierarchy) return;
            // No OnEnable message is sent here, only the flag that later lets OnDisable run; Unity
            // calls OnEnable after Awake and again each time the behaviour becomes active.
            _onEnabledCalled = true;
            if (!_started && !_startQueued)
            {
                _startQueued = true;
                StubEngine.QueueStart(this);
            }
        }

        internal void StubDisable()
        {
            if (!_onEnabledCalled) return;
            _onEnabledCalled = false;
            StubReflect.Call(this, "OnDisable");
        }

        /// <summary>Engine-side clean-up when the component goes (NetworkObject leaves the spawned table).</summary>
        internal virtual void StubOnDestroyed() { }

        internal void StubDestroyInternal()
        {
            if (_destroyed) return;
            StubDisable();
            if (this is MonoBehaviour mb) StubEngine.StopCoroutinesOf(mb);
            StubOnDestroyed();
            _destroyed = true;
        }

        internal void StubDestroyComponent()
        {
            if (this is Transform)
            {
                StubEngine.Report("Destroy", new InvalidOperationException("Destroying the Transform component is not allowed."));
                return;
            }
            StubDestroyInternal();
            _gameObject?._components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine) => StubEngine.StartCoroutine(this, routine);
    }

    /// <summary>
    /// This stub has no scale and gives only position, rotation, parenting, Find and
    /// InverseTransformPoint; Unity's Transform also has localRotation, localScale, childCount, up,
    /// right and more.
    /// </summary>
    public class Transform : Component
    {
        [StubNoClone] internal Transform _parent;
        [StubNoClone] internal readonly List<Transform> _children = new List<Transform>();

        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        /// <summary>Parent position plus the parent's rotation applied to the local offset (scale is ignored).</summary>
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
            set => _localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent => _parent;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, null) == false && parent._destroyed) parent = null;
            if (parent != null && parent.IsChildOf(this))
            {
                StubEngine.Report("SetParent", new InvalidOperationException("A transform cannot be parented under itself or its child."));
                return;
            }
            Vector3 wp = position;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
            }
        }

        public Transform Find(string n)
        {
            // Only direct children whose name matches exactly are found; Unity's Find also takes a
            // path such as "a/b" to reach deeper descendants.
            foreach (var c in _children) if (c.name == n) return c;
            return null;
        }

        /// <summary>True for the transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (Transform t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
    }
}
