// Stand-in for Unity's message dispatch: finds Awake/Start/Update/... by reflection (any access level, inherited
// privates, overrides), cached per type as delegates; also constructs components and assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    internal sealed class Messages
    {
        internal Action<object> Awake, OnEnable, OnDisable, OnDestroy, Update, FixedUpdate, LateUpdate;
        internal Func<object, IEnumerator> Start;
        internal int order;
        internal bool HasLoop => Start != null || Update != null || FixedUpdate != null || LateUpdate != null;

        const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        static readonly Dictionary<(Type, string), Action<object, object>> named = new Dictionary<(Type, string), Action<object, object>>();

        internal static Messages For(Type type)
        {
            if (cache.TryGetValue(type, out Messages m)) return m;
            // Order comes only from a DefaultExecutionOrder attribute on the type itself, while
            // Unity also applies the Script Execution Order list from Project Settings.
            m = new Messages
            {
                Awake = Void(type, "Awake"), OnEnable = Void(type, "OnEnable"), OnDisable = Void(type, "OnDisable"),
                OnDestroy = Void(type, "OnDestroy"), Update = Void(type, "Update"), FixedUpdate = Void(type, "FixedUpdate"),
                LateUpdate = Void(type, "LateUpdate"), Start = StartOf(type),
                order = type.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0
            };
            cache[type] = m;
            return m;
        }

        static bool IsEngineBase(Type t) => t == null || t == typeof(object) || t == typeof(Object) || t == typeof(Component)
            || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);

        static MethodInfo Lookup(Type type, string name, Func<MethodInfo, bool> fits)
        {
            for (Type t = type; !IsEngineBase(t); t = t.BaseType)
                foreach (MethodInfo mi in t.GetMethods(Declared))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition && fits(mi)) return mi;
            return null;
        }

        static Action<object> Void(Type type, string name)
        {
            MethodInfo mi = Lookup(type, name, x => x.GetParameters().Length == 0);
            if (mi == null) return null;
            if (mi.ReturnType == typeof(void))
                return (Action<object>)typeof(Messages).GetMethod(nameof(WrapVoid), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(mi.DeclaringType).Invoke(null, new object[] { mi });
            return o => Call(mi, o, null);
        }
        static Action<object> WrapVoid<T>(MethodInfo mi)
        {
            var d = (Action<T>)mi.CreateDelegate(typeof(Action<T>));
            return o => d((T)o);
        }

        static Func<object, IEnumerator> StartOf(Type type)
        {
            MethodInfo mi = Lookup(type, "Start", x => x.GetParameters().Length == 0);
            if (mi == null) return null;
            if (typeof(IEnumerator).IsAssignableFrom(mi.ReturnType))
                return (Func<object, IEnumerator>)typeof(Messages).GetMethod(nameof(WrapRoutine), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(mi.DeclaringType).Invoke(null, new object[] { mi });
            Action<object> a = Void(type, "Start");
            return o => { a(o); return null; };
        }
        static Func<object, IEnumerator> WrapRoutine<T>(MethodInfo mi)
        {
            var d = (Func<T, IEnumerator>)mi.CreateDelegate(typeof(Func<T, IEnumerator>));
            return o => d((T)o);
        }

        // a message by name taking no argument or one argument (OnCollisionEnter, SendMessage, Invoke)
        internal static Action<object, object> Find(Type type, string name)
        {
            if (named.TryGetValue((type, name), out Action<object, object> a)) return a;
            MethodInfo one = Lookup(type, name, x => x.GetParameters().Length == 1);
            MethodInfo none = Lookup(type, name, x => x.GetParameters().Length == 0);
            if (one != null) a = (o, arg) => Call(one, o, new[] { arg });
            else if (none != null) a = (o, arg) => Call(none, o, null);
            named[(type, name)] = a;
            return a;
        }

        // reflection call (no inlining, so Harmony patches of the target are honoured)
        static object Call(MethodInfo mi, object target, object[] args)
        {
            try { return mi.Invoke(target, args); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal static object Construct(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
