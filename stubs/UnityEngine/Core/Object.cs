// Stand-in for Unity's Object: identity, null semantics of destroyed objects, Destroy, Instantiate, Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        /// <summary>
        /// Only HideAndDontSave is defined in this stub, with Unity's value of 61. Unity's
        /// HideFlags also has None, HideInHierarchy, DontSave and the other flags that this value
        /// combines.
        /// </summary>
        HideAndDontSave = 61
    }

    public class Object
    {
        static int nextId;
        internal static readonly List<Object> live = new List<Object>();
        internal int id;
        internal bool destroyed, destroyQueued;
        internal string m_name = "";

        public Object() { id = ++nextId; live.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) { m_name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        internal static bool IsNull(Object o) => o is null || o.destroyed;

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = x is null, yn = y is null;
            if (xn && yn) return true;
            if (yn) return x.destroyed;
            if (xn) return y.destroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o is null && other != null) return false;
            return this == o;
        }
        public override int GetHashCode() => id;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) EngineLoop.delayed.Add((obj, Time.t + t));
            else if (!obj.destroyQueued) { obj.destroyQueued = true; EngineLoop.pending.Add(obj); }
        }
        /// <summary>
        /// allowDestroyingAssets is ignored here, so any object that is not already destroyed is
        /// destroyed at once. Unity refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (IsNull(obj)) return;
            Lifecycle.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_scene = SceneManagement.SceneManager.DontDestroyHandle;
        }

        // ---- finding ----
        internal static bool IsFindable(Object o, bool includeInactive)
        {
            if (o.destroyed) return false;
            if (includeInactive) return true;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in live) if (o is T t && IsFindable(o, false)) return t;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var r = new List<T>();
            foreach (Object o in live) if (o is T t && IsFindable(o, false)) r.Add(t);
            return r.ToArray();
        }

        // ---- instantiation (see Clone.cs) ----
        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Instantiate(original, parent, true, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        internal object RawClone() => MemberwiseClone();
        internal void Rebirth() { id = ++nextId; destroyed = false; destroyQueued = false; live.Add(this); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Messages.Construct(type);
            Lifecycle.AwakeAsset(so);
            return so;
        }
    }
}
