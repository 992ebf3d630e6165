// Stand-in for Unity's UnityEngine.GameObject (engine stand-in: components, activation, tags, Find).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each game object owns a component list whose Transform is created first and stays in it. A
    /// RectTransform added later is swapped in as a copy that keeps the parent, children and local
    /// pose. Required components are added before the component that needs them. A component added
    /// while the object is active in the hierarchy is handed to StandInEngine.Awaken. Lookups skip
    /// destroyed components.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        Transform _transform;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = rect ? new RectTransform() : new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            StandInEngine.Register(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted here, while Unity throws for a tag that is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) StandInEngine.ActivationChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) && !(_transform is RectTransform)) { ReplaceTransform(); return _transform; }
            if (componentType == typeof(Transform) || componentType == typeof(RectTransform)) return null;
            Component c = AddComponentRaw(componentType);
            if (activeInHierarchy) StandInEngine.Awaken(c);
            return c;
        }

        internal Component AddComponentRaw(Type t)
        {
            foreach (RequireComponent rq in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type need in rq._types)
                    if (GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(t, true);
            c._gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb) StandInEngine.Track(mb);
            return c;
        }

        void ReplaceTransform()
        {
            Transform old = _transform;
            var rt = new RectTransform { _gameObject = this };
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt._parent = old._parent;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            rt._children.AddRange(old._children);
            foreach (Transform ch in rt._children) ch._parent = rt;
            _components[_components.IndexOf(old)] = rt;
            _transform = rt;
            rt.localPosition = old._localPosition;
            old._destroyed = true;
        }

        internal void RemoveComponent(Component c) => _components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { var r = new List<T>(); Collect(this, typeof(T), r, false, false, true); return r.ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Collect(this, typeof(T), r, true, includeInactive, false);
            return r.Count > 0 ? r[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var r = new List<T>(); Collect(this, typeof(T), r, true, includeInactive, true); return r.ToArray(); }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    Component c = t.gameObject.GetComponent(typeof(T));
                    if (c != null) return (T)(object)c;
                }
            return default;
        }

        // Depth-first over this object (and its children when deep); inactive children skipped unless asked.
        static void Collect<T>(GameObject go, Type type, List<T> into, bool deep, bool includeInactive, bool all)
        {
            if (deep && !includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go._components)
                if (!c._destroyed && type.IsInstanceOfType(c))
                {
                    into.Add((T)(object)c);
                    if (!all) return;
                }
            if (!deep) return;
            foreach (Transform ch in go._transform._children.ToArray())
            {
                Collect(ch.gameObject, type, into, true, includeInactive, all);
                if (!all && into.Count > 0) return;
            }
        }

        // The first active object with this name, or with this path of names ("a/b", "/root/b").
        public static GameObject Find(string name)
        {
            foreach (GameObject go in StandInEngine.Objects())
                if (go.activeInHierarchy && Matches(go, name)) return go;
            return null;
        }
        static bool Matches(GameObject go, string path)
        {
            string[] parts = path.TrimStart('/').Split('/');
            Transform t = go._transform;
            for (int i = parts.Length - 1; i >= 0; i--, t = t._parent)
                if (t == null || t.gameObject.name != parts[i]) return false;
            return !path.StartsWith("/") || t == null;
        }

        internal override void DestroyNow() => StandInEngine.DestroyGameObject(this);
    }
}
