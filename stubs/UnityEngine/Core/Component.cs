// Stand-in for Unity's Component, Behaviour and MonoBehaviour: component queries, enabling, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] internal static GameObject constructing;
        internal GameObject m_go;

        public Component() { m_go = constructing; }

        internal override string GetName() => m_go != null ? m_go.m_name : base.GetName();
        internal override void SetName(string value) { if (m_go != null) m_go.m_name = value; else base.SetName(value); }

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.m_transform;
        public bool CompareTag(string tag) => m_go.CompareTag(tag);

        // engine-side hooks: right after construction (before Awake) and when destroyed
        internal virtual void OnAdded() { }
        internal virtual void OnRemoved() { }

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; EnabledChanged(); }
        }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy;
        internal virtual void EnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal Messages msgs;
        internal bool awoken, started, isOn;
        internal long seq;
        internal List<Coroutine> routines;

        internal override void EnabledChanged()
        {
            if (!awoken || destroyed || !m_go.activeInHierarchy) return;
            if (m_enabled && !isOn) Lifecycle.TurnOn(this);
            else if (!m_enabled && isOn) Lifecycle.TurnOff(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || !m_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Scheduler.Start(this, routine, null);
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) Scheduler.Kill(routine); }
        public void StopAllCoroutines()
        {
            if (routines == null) return;
            foreach (Coroutine c in routines.ToArray()) if (c.invokeName == null) Scheduler.Kill(c);
        }
    }
}
