// Stand-in for Unity's Resources and AssetBundle: there are no packed assets, so loads find nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var r = new List<T>();
            foreach (Object o in Object.live) if (o is T t && !o.destroyed) r.Add(t);
            return r.ToArray();
        }
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var r = new List<Object>();
            foreach (Object o in Object.live) if (type.IsInstanceOfType(o) && !o.destroyed) r.Add(o);
            return r.ToArray();
        }
        public static T Load<T>(string path) where T : Object => null;
    }

    public sealed class AssetBundle : Object
    {
        AssetBundle() { }
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null ? null : new AssetBundle();
        public T LoadAsset<T>(string name) where T : Object => null;
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
    }
}
