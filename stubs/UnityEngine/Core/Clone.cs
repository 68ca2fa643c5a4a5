// Stand-in for Unity's Object.Instantiate: clones a hierarchy with its components (fields copied, references into the
// copied hierarchy remapped, arrays and lists copied, assets shared), or clones a single asset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class Cloner
    {
        const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> deepStruct = new Dictionary<Type, bool>();
        static readonly Func<object, object> memberwise = (Func<object, object>)typeof(object)
            .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).CreateDelegate(typeof(Func<object, object>));

        readonly Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        readonly Dictionary<object, object> copied = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        readonly List<(Component src, Component dst)> pairs = new List<(Component, Component)>();

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return CloneAsset(original);

            var k = new Cloner();
            GameObject clone = k.CloneTree(src);
            foreach (var (s, d) in k.pairs) k.CopyComponent(s, d);
            clone.m_name = src.m_name + "(Clone)";
            Transform ct = clone.m_transform, st = src.m_transform;
            if (!Object.IsNull(parent))
            {
                ct.m_parent = parent;
                parent.m_children.Add(ct);
            }
            if (hasPose) { ct.position = pos; ct.rotation = rot; }
            else if (parent == null || worldStays)
            {
                ct.position = st.position;
                ct.rotation = st.rotation;
                if (parent != null) ct.m_localScale = new Vector3(st.lossyScale.x / NZ(parent.lossyScale.x), st.lossyScale.y / NZ(parent.lossyScale.y), st.lossyScale.z / NZ(parent.lossyScale.z));
            }
            if (clone.activeInHierarchy) Lifecycle.Activate(clone);
            return original is GameObject ? clone : k.map[original];
        }

        static float NZ(float v) => v == 0f ? 1f : v;

        GameObject CloneTree(GameObject src)
        {
            var go = new GameObject(src.m_transform.GetType(), src.m_name);
            map[src] = go;
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            Transform st = src.m_transform, t = go.m_transform;
            t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
            map[st] = t;
            pairs.Add((st, t));
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component d = go.AddRaw(c.GetType());
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (Transform ch in st.m_children)
            {
                if (ch.destroyed) continue;
                GameObject cg = CloneTree(ch.m_go);
                cg.m_transform.m_parent = t;
                t.m_children.Add(cg.m_transform);
            }
            return go;
        }

        static bool IsStandIn(Type t)
        {
            string n = t.Assembly.GetName().Name;
            return n == "UnityEngine" || n == "Assembly-CSharp" || n == "BepInEx";
        }
        static bool IsFramework(Type t) => t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System");

        // fields copied on clone: everything for the engine's and game's own types; Unity's serialization rules
        // (public or [SerializeField], not readonly, serializable type) for script types
        static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] r)) return r;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Transform) && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                 && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool all = IsStandIn(t);
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (f.IsLiteral || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // For types from the UnityEngine, Assembly-CSharp and BepInEx assemblies every
                    // instance field passes, private fields without [SerializeField] and readonly
                    // fields included, so a clone keeps values that Unity's Instantiate, which
                    // copies only serialized fields, would leave at their defaults.
                    if (!all && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || !Serializable(f.FieldType, 0))) continue;
                    list.Add(f);
                }
            }
            return fieldCache[type] = list.ToArray();
        }

        static bool Serializable(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (depth == 0 && t.IsArray && t.GetArrayRank() == 1) return Serializable(t.GetElementType(), 1);
            if (depth == 0 && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0], 1);
            if (t.IsArray || IsFramework(t) || t.IsInterface || t.IsAbstract) return false;
            return IsStandIn(t) || t.IsDefined(typeof(SerializableAttribute), false);
        }

        void CopyComponent(Component s, Component d)
        {
            if (s is Behaviour sb) ((Behaviour)d).m_enabled = sb.m_enabled;
            d.hideFlags = s.hideFlags;
            foreach (FieldInfo f in FieldsOf(s.GetType())) f.SetValue(d, Copy(f.GetValue(s)));
        }

        object Copy(object v)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type) return v;
            if (t.IsValueType)
            {
                if (!NeedsDeep(t)) return v;
                CopyFields(v, t);   // v is a boxed copy already
                return v;
            }
            if (copied.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                Type et = t.GetElementType();
                if (et.IsPrimitive || et.IsEnum || et == typeof(string) || (et.IsValueType && !NeedsDeep(et)) || a.Rank != 1)
                    return copied[v] = a.Clone();
                Array r = Array.CreateInstance(et, a.Length);
                copied[v] = r;
                for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i)), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var r = (IList)Activator.CreateInstance(t, src.Count);
                copied[v] = r;
                foreach (object e in src) r.Add(Copy(e));
                return r;
            }
            // A UnityEvent comes out as a new, empty event, so the clone has none of the
            // original's listeners, whereas Unity's Instantiate copies the persistent listeners
            // that were serialized with the event.
            if (v is Events.UnityEventBase) return copied[v] = Activator.CreateInstance(t);
            if (IsFramework(t))
            {
                Type g = t.IsGenericType ? t.GetGenericTypeDefinition() : null;
                if (g == typeof(Dictionary<,>) || g == typeof(HashSet<>) || g == typeof(Queue<>))
                    return copied[v] = Activator.CreateInstance(t, v);
                return v;
            }
            if (t.Assembly == typeof(Object).Assembly || t.IsDefined(typeof(SerializableAttribute), false))
            {
                object r = memberwise(v);
                copied[v] = r;
                CopyFields(r, t);
                return r;
            }
            return v;
        }

        void CopyFields(object target, Type t)
        {
            for (; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Declared))
                    if (!f.IsLiteral && !f.IsStatic) f.SetValue(target, Copy(f.GetValue(target)));
        }

        static bool NeedsDeep(Type t)
        {
            if (deepStruct.TryGetValue(t, out bool r)) return r;
            deepStruct[t] = false;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string)) continue;
                if (!ft.IsValueType || NeedsDeep(ft)) { r = true; break; }
            }
            return deepStruct[t] = r;
        }

        static Object CloneAsset(Object original)
        {
            var copy = (Object)original.RawClone();
            copy.Rebirth();
            copy.m_name = original.m_name + "(Clone)";
            var k = new Cloner();
            for (Type t = copy.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (f.IsLiteral || f.FieldType.IsValueType || f.FieldType == typeof(string)) continue;
                    object v = f.GetValue(copy);
                    // Only array, list and dictionary fields of a cloned asset get their own
                    // copies; any other reference, such as an instance of a [Serializable] class,
                    // stays shared with the original, while Unity would give the clone its own
                    // copy of such serialized data.
                    if (v is Array || v is IList || v is IDictionary) f.SetValue(copy, k.Copy(v));
                }
            if (copy is ScriptableObject so) Lifecycle.AwakeAsset(so);
            return copy;
        }
    }
}
