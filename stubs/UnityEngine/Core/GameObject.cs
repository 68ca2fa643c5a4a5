// Stand-in for Unity's GameObject: components, activation (cascading OnEnable/OnDisable), tags, layers, scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4 }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_scene;
        string m_tag = "Untagged";
        int m_layer;

        public GameObject() : this(typeof(Transform), "New Game Object") { }
        public GameObject(string name) : this(typeof(Transform), name) { }
        public GameObject(string name, params Type[] components) : this(typeof(Transform), name)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(Type transformType, string name)
        {
            m_name = name ?? "";
            m_scene = SceneManagement.SceneManager.activeHandle;
            m_transform = (Transform)Construct(transformType);
            components.Add(m_transform);
            m_transform.OnAdded();
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = m_transform; t != null; t = t.m_parent) if (!t.m_go.m_activeSelf) return false;
                return true;
            }
        }
        public int layer { get => m_layer; set { if (value < 0 || value > 31) Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); else m_layer = value; } }
        /// <summary>
        /// Any string is accepted here and null becomes "Untagged", while Unity throws a
        /// UnityException when the tag is not defined in the Tag Manager.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        /// <summary>
        /// Compares strings only; Unity also reports an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_tag == tag;
        public SceneManagement.Scene scene => new SceneManagement.Scene(m_transform.root.m_go.m_scene);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) { if (now) Lifecycle.Activate(this); else Lifecycle.Deactivate(this); }
        }

        // ---- components ----
        internal Component Construct(Type type)
        {
            GameObject prev = Component.constructing;
            Component.constructing = this;
            try
            {
                var c = (Component)Messages.Construct(type);
                c.m_go = this;
                return c;
            }
            finally { Component.constructing = prev; }
        }

        // adds without Awake/OnEnable (used by AddComponent and by cloning)
        internal Component AddRaw(Type type)
        {
            Component c = Construct(type);
            components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            c.OnAdded();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (destroyed) return null;
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType.IsInterface)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == m_transform.GetType() || !m_transform.GetType().IsAssignableFrom(componentType)) return null;
                return ReplaceTransform(componentType);
            }
            Component c = AddRaw(componentType);
            if (c is MonoBehaviour mb && activeInHierarchy) Lifecycle.Wake(mb);
            return c;
        }

        Transform ReplaceTransform(Type type)
        {
            Transform old = m_transform;
            var t = (Transform)Construct(type);
            t.m_localPosition = old.m_localPosition; t.m_localRotation = old.m_localRotation; t.m_localScale = old.m_localScale;
            t.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            t.m_children.AddRange(old.m_children);
            foreach (Transform ch in t.m_children) ch.m_parent = t;
            old.m_children.Clear();
            components[components.IndexOf(old)] = t;
            m_transform = t;
            old.OnRemoved();
            old.destroyed = true;
            t.OnAdded();
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (Component c in components) if (c is T t) r.Add(t);
            return r.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            return FindInChildren<T>(this, includeInactive);
        }
        static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            foreach (Component c in go.components) if (c is T t) return t;
            foreach (Transform ch in go.m_transform.m_children)
            {
                if (!includeInactive && !ch.m_go.m_activeSelf) continue;
                T r = FindInChildren<T>(ch.m_go, includeInactive);
                if (r != null) return r;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            GetComponentsInChildren(includeInactive, r);
            return r.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            if (!includeInactive && !activeInHierarchy) return;
            CollectInChildren(this, includeInactive, results);
        }
        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> results)
        {
            foreach (Component c in go.components) if (c is T t) results.Add(t);
            foreach (Transform ch in go.m_transform.m_children)
                if (includeInactive || ch.m_go.m_activeSelf) CollectInChildren(ch.m_go, includeInactive, results);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.activeInHierarchy) continue;
                foreach (Component c in t.m_go.components) if (c is T r) return r;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.activeInHierarchy) continue;
                foreach (Component c in t.m_go.components) if (c is T x) r.Add(x);
            }
            return r.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string[] path = name.Trim('/').Split('/');
            bool rooted = name.StartsWith("/");
            foreach (Object o in live)
            {
                if (!(o is GameObject g) || g.destroyed || g.m_name != path[path.Length - 1] || !g.activeInHierarchy) continue;
                Transform t = g.m_transform;
                bool ok = true;
                for (int i = path.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_parent;
                    ok = t != null && t.m_go.m_name == path[i];
                }
                if (ok && rooted && t.m_parent != null) ok = false;
                if (ok) return g;
            }
            return null;
        }
    }
}
