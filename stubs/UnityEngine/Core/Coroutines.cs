// Stand-in for Unity's coroutines: Coroutine, yield instructions and the scheduler that resumes them each frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal string invokeName;
        internal Scheduler.Wait wait;
        internal double resumeAt;
        internal int readyFrame;
        internal List<Coroutine> waiters;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                // The wait runs on Time.unscaledT, which the engine loop advances by the simulated
                // frame delta, not on the wall clock that Unity's WaitForSecondsRealtime reads.
                if (until < 0) until = Time.unscaledT + waitTime;
                bool wait = Time.unscaledT < until;
                if (!wait) until = -1;
                return wait;
            }
        }
        public override void Reset() { until = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    internal static class Scheduler
    {
        internal enum Wait { Frame, Seconds, Fixed, Routine }
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string invokeName)
        {
            var c = new Coroutine { owner = owner, root = routine, invokeName = invokeName };
            c.stack.Push(routine);
            (owner.routines ??= new List<Coroutine>()).Add(c);
            running.Add(c);
            Advance(c);
            return c;
        }

        internal static void Kill(Coroutine c)
        {
            if (c.done) return;
            c.done = true;
            c.owner.routines?.Remove(c);
        }

        static void Finish(Coroutine c)
        {
            Kill(c);
            if (c.waiters == null) return;
            foreach (Coroutine w in c.waiters.ToArray()) if (!w.done && w.wait == Wait.Routine) Advance(w);
        }

        // runs the coroutine until it yields something that waits
        internal static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                if (c.owner.destroyed) { Kill(c); return; }
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Kill(c); return; }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object y = top.Current;
                c.readyFrame = Time.frames + 1;
                switch (y)
                {
                    case WaitForSeconds w:
                        c.wait = Wait.Seconds; c.resumeAt = Time.t + w.m_Seconds; return;
                    case WaitForFixedUpdate _:
                        c.wait = Wait.Fixed; return;
                    case Coroutine other:
                        if (other.done) continue;
                        c.wait = Wait.Routine;
                        (other.waiters ??= new List<Coroutine>()).Add(c);
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested); continue;
                    default:
                        c.wait = Wait.Frame; return;
                }
            }
        }

        // resumes coroutines waiting for a frame or for time (after Update), or for a fixed step
        internal static void Resume(bool fixedStep)
        {
            if (running.Count == 0) return;
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.m_go.activeInHierarchy && c.invokeName == null) { Kill(c); continue; }
                bool ready = fixedStep
                    ? c.wait == Wait.Fixed
                    : (c.wait == Wait.Frame && Time.frames >= c.readyFrame) || (c.wait == Wait.Seconds && Time.frames >= c.readyFrame && Time.t >= c.resumeAt);
                if (ready) Advance(c);
            }
            running.RemoveAll(x => x.done);
        }
    }
}
