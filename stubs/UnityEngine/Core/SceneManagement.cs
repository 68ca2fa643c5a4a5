// Stand-in for Unity's SceneManagement: scenes by handle, LoadScene (destroys the old scene's objects, raises sceneLoaded).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single exists in this stub; Unity also has Additive.
    /// </summary>
    public enum LoadSceneMode { Single = 0 }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;
        public string name => SceneManager.names.TryGetValue(m_Handle, out string n) ? n : null;
        public bool isLoaded => SceneManager.loaded.Contains(m_Handle);

        public GameObject[] GetRootGameObjects()
        {
            var r = new List<GameObject>();
            if (!SceneManager.names.ContainsKey(m_Handle)) return r.ToArray();
            foreach (Object o in Object.live)
                if (o is GameObject g && !g.destroyed && g.m_transform.m_parent == null && g.m_scene == m_Handle) r.Add(g);
            return r.ToArray();
        }

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = 1;
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        internal static readonly List<int> loaded = new List<int>();
        internal static int activeHandle;
        static int nextHandle;

        static SceneManager() { Reset(); }

        internal static void Reset()
        {
            names.Clear();
            loaded.Clear();
            names[DontDestroyHandle] = "DontDestroyOnLoad";
            nextHandle = DontDestroyHandle;
            activeHandle = NewScene("");
        }

        static int NewScene(string name)
        {
            int h = ++nextHandle;
            names[h] = name;
            loaded.Add(h);
            return h;
        }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => loaded.Count;
        public static Scene GetActiveScene() => new Scene(activeHandle);
        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= loaded.Count) throw new ArgumentException("Invalid scene index " + index);
            return new Scene(loaded[index]);
        }
        public static Scene GetSceneByName(string name)
        {
            foreach (int h in loaded) if (names[h] == name) return new Scene(h);
            return new Scene(0);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        /// <summary>
        /// The name is not looked up anywhere. Any name, even one that is not in Unity's build
        /// settings, gives a new empty scene. The old objects are destroyed and sceneLoaded is
        /// raised within this call. Unity logs an error for an unknown scene and finishes the load
        /// in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (Object o in Object.live.ToArray())
                    if (o is GameObject g && !g.destroyed && g.m_transform.m_parent == null && g.m_scene != DontDestroyHandle)
                        Lifecycle.DestroyNow(g);
                EngineLoop.DestroyPending();
                loaded.Clear();
            }
            int h = NewScene(sceneName);
            if (mode == LoadSceneMode.Single)
            {
                activeHandle = h;
            }
            sceneLoaded?.Invoke(new Scene(h), mode);
        }
    }
}
