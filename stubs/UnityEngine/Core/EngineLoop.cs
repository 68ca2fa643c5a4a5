// Stand-in for Unity's player loop: frames, fixed steps, Start/Update/LateUpdate, coroutines, end-of-frame destruction.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal const float DefaultFrameDelta = 1f / 60f;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pending = new List<Object>();
        internal static readonly List<(Object obj, double at)> delayed = new List<(Object, double)>();
        internal static bool dirty;
        static long seq;

        internal static void Register(MonoBehaviour mb)
        {
            mb.msgs = Messages.For(mb.GetType());
            mb.seq = ++seq;
            if (!mb.msgs.HasLoop) return;
            int i = behaviours.Count, order = mb.msgs.order;
            while (i > 0 && behaviours[i - 1].msgs.order > order) i--;
            behaviours.Insert(i, mb);
        }

        /// <summary>
        /// Every frame lasts a fixed 1/60 s unless Time.captureDeltaTime is set, whereas Unity's
        /// frames, with captureDeltaTime at zero, last as long as they really take to run.
        /// </summary>
        static float FrameDelta => Time.captureDeltaTime > 0f ? Time.captureDeltaTime : DefaultFrameDelta;

        public static void Run(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / FrameDelta - 1e-4);
            for (int i = 0; i < n; i++) Step();
        }

        public static void Step()
        {
            float dt = FrameDelta;
            Time.frames++;
            Time.unscaledDt = dt;
            Time.unscaledT += dt;
            float sdt = Math.Min(dt, Time.maximumDeltaTime) * Time.scale;
            Time.dt = sdt;
            Time.t += sdt;

            while (Time.fixedT + Time.fixedDt <= Time.t + 1e-7)
            {
                Time.fixedT += Time.fixedDt;
                Time.inFixedStep = true;
                try
                {
                    foreach (MonoBehaviour b in behaviours.ToArray())
                    {
                        if (!b.isOn || b.destroyed) continue;
                        EnsureStarted(b);
                        if (b.isOn && b.msgs.FixedUpdate != null) Lifecycle.Safe(b.msgs.FixedUpdate, b);
                    }
                    try { Physics.Simulate(Time.fixedDt); } catch (Exception e) { Debug.LogException(e); }
                    Scheduler.Resume(true);
                }
                finally { Time.inFixedStep = false; }
            }

            MonoBehaviour[] all = behaviours.ToArray();
            foreach (MonoBehaviour b in all) if (b.isOn && !b.destroyed) EnsureStarted(b);
            foreach (MonoBehaviour b in all)
            {
                if (!b.isOn || b.destroyed) continue;
                EnsureStarted(b);
                if (b.isOn && b.msgs.Update != null) Lifecycle.Safe(b.msgs.Update, b);
            }
            Scheduler.Resume(false);
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.isOn || b.destroyed) continue;
                EnsureStarted(b);
                if (b.isOn && b.msgs.LateUpdate != null) Lifecycle.Safe(b.msgs.LateUpdate, b);
            }
            try { Camera.RenderAll(); } catch (Exception e) { Debug.LogException(e); }
            EndOfFrame();
        }

        static void EnsureStarted(MonoBehaviour b)
        {
            if (b.started) return;
            b.started = true;
            if (b.msgs.Start == null) return;
            try
            {
                var routine = b.msgs.Start(b);
                if (routine != null && !b.destroyed && b.m_go.activeInHierarchy) Scheduler.Start(b, routine, null);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void EndOfFrame()
        {
            for (int i = 0; i < delayed.Count; i++)
                if (delayed[i].at <= Time.t)
                {
                    Object.Destroy(delayed[i].obj);
                    delayed.RemoveAt(i--);
                }
            DestroyPending();
        }

        internal static void DestroyPending()
        {
            while (pending.Count > 0)
            {
                Object[] batch = pending.ToArray();
                pending.Clear();
                foreach (Object o in batch) Lifecycle.DestroyNow(o);
            }
            if (!dirty) return;
            dirty = false;
            Object.live.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        // calls message(arg) on the behaviours of an active object that declare it (also on disabled ones, as Unity does)
        public static void Send(GameObject go, string message, object arg)
        {
            if (Object.IsNull(go) || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                Action<object, object> call = Messages.Find(mb.GetType(), message);
                if (call != null) Lifecycle.Safe(call, mb, arg);
            }
        }

        // destroys every game object (with its components; assets stay) and resets the clocks and the scenes
        public static void Reset()
        {
            foreach (Object o in Object.live.ToArray())
                if (o is GameObject g && !g.destroyed && g.m_transform.m_parent == null) Lifecycle.DestroyNow(g);
            foreach (Object o in Object.live.ToArray())
                if (o is GameObject g && !g.destroyed) Lifecycle.DestroyNow(g);
            pending.Clear();
            delayed.Clear();
            Scheduler.running.Clear();
            dirty = true;
            DestroyPending();
            behaviours.Clear();
            Time.Reset();
            SceneManagement.SceneManager.Reset();
        }
    }

    internal static class Lifecycle
    {
        internal static void Safe(Action<object> call, object target)
        {
            try { call(target); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void Safe(Action<object, object> call, object target, object arg)
        {
            try { call(target, arg); } catch (Exception e) { Debug.LogException(e); }
        }

        // Awake once, then OnEnable if enabled (object active)
        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                if (mb.msgs.Awake != null) Safe(mb.msgs.Awake, mb);
            }
            if (mb.m_enabled && !mb.isOn && !mb.destroyed && mb.m_go.activeInHierarchy) TurnOn(mb);
        }
        internal static void TurnOn(MonoBehaviour mb)
        {
            mb.isOn = true;
            if (mb.msgs.OnEnable != null) Safe(mb.msgs.OnEnable, mb);
        }
        internal static void TurnOff(MonoBehaviour mb)
        {
            mb.isOn = false;
            if (mb.msgs.OnDisable != null) Safe(mb.msgs.OnDisable, mb);
        }

        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c is MonoBehaviour mb && !mb.destroyed) Wake(mb);
            }
            foreach (Transform ch in go.m_transform.m_children.ToArray())
                if (ch.m_go.m_activeSelf && !ch.destroyed && ch.m_go.activeInHierarchy) Activate(ch.m_go);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    if (mb.isOn) TurnOff(mb);
                    StopRoutines(mb, false);
                }
            foreach (Transform ch in go.m_transform.m_children.ToArray())
                if (ch.m_go.m_activeSelf) Deactivate(ch.m_go);
        }

        static void StopRoutines(MonoBehaviour mb, bool invokesToo)
        {
            if (mb.routines == null) return;
            foreach (Coroutine c in mb.routines.ToArray()) if (invokesToo || c.invokeName == null) Scheduler.Kill(c);
        }

        internal static void AwakeAsset(ScriptableObject so)
        {
            Messages m = Messages.For(so.GetType());
            if (m.Awake != null) Safe(m.Awake, so);
            if (m.OnEnable != null) Safe(m.OnEnable, so);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            EngineLoop.dirty = true;
            switch (o)
            {
                case GameObject go: DestroyTree(go); break;
                case Transform _:
                    o.destroyQueued = false;
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c: DestroyComponent(c); break;
                case ScriptableObject so:
                    Messages m = Messages.For(so.GetType());
                    if (m.OnDisable != null) Safe(m.OnDisable, so);
                    if (m.OnDestroy != null) Safe(m.OnDestroy, so);
                    so.destroyed = true;
                    break;
                default: o.destroyed = true; break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.isOn) TurnOff(mb);
                StopRoutines(mb, true);
                if (mb.awoken && mb.msgs.OnDestroy != null) Safe(mb.msgs.OnDestroy, mb);
            }
            if (c.destroyed) return;
            c.OnRemoved();
            c.m_go.components.Remove(c);
            c.destroyed = true;
        }

        static void DestroyTree(GameObject go)
        {
            if (go.activeInHierarchy) Deactivate(go);
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (GameObject g in all)
                foreach (Component c in g.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed)
                    {
                        StopRoutines(mb, true);
                        if (mb.awoken && mb.msgs.OnDestroy != null) Safe(mb.msgs.OnDestroy, mb);
                    }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c.destroyed) continue;
                    try { c.OnRemoved(); } catch (Exception e) { Debug.LogException(e); }
                    c.destroyed = true;
                }
                g.destroyed = true;
            }
            go.m_transform.m_parent?.m_children.Remove(go.m_transform);
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            if (go.destroyed) return;
            into.Add(go);
            foreach (Transform ch in go.m_transform.m_children) Collect(ch.m_go, into);
        }
    }
}
