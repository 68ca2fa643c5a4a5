using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using Landfall.TABS;
using NR.Abilities;
using UnityEngine;

namespace NR.SixPaths
{
    /// One running combination and everything it holds.
    public class SxRun
    {
        public readonly SxCombo Combo;
        public readonly SxPair P;
        public readonly SxPlan Plan;
        public readonly Unit NU, SU;
        public readonly float StartAt;
        public float Hold;
        /// How much longer than the combination's own seconds this is held for.
        public float Lead;
        public bool Ended { get; private set; }
        public bool Early { get; private set; }
        public string Why { get; private set; }

        public SnLook N { get { return P.N; } }
        public SsLook S { get { return P.S; } }

        public Coroutine Main;
        public readonly SxCam Cam;
        public readonly List<GameObject> Fx = new List<GameObject>();
        public readonly List<SxHeld> Held = new List<SxHeld>();
        public readonly List<Action> Undo = new List<Action>();
        readonly List<Coroutine> cos = new List<Coroutine>();
        public float KaTurn = -1, SuTurn = -1;
        /// <summary>
        /// The Kurama and Susanoo turn speeds before they were first changed, so End can put them
        /// back; -1 means never changed.
        /// </summary>
        float kaTurn0 = -1, suTurn0 = -1;

        public SxRun(SxCombo c, SxPair p, SxPlan plan)
        {
            Combo = c; P = p; Plan = plan ?? new SxPlan();
            NU = p.NU; SU = p.SU;
            StartAt = Time.time;
            Lead = Plan.Lead;
            Cam = new SxCam(this);
        }

        public T Keep<T>(T fx) where T : Component
        {
            if (fx) Fx.Add(fx.gameObject);
            return fx;
        }

        public GameObject Keep(GameObject g)
        {
            if (g) Fx.Add(g);
            return g;
        }

        /// <summary>A step of the script, stopped with everything else when one of these ends early.</summary>
        public void Go(IEnumerator co)
        {
            if (Ended) return;
            // Steps go through Safe, so an exception ends only that step and not the run.
            cos.Add(SxRunner.I.StartCoroutine(Safe(co)));
        }

        /// <summary>A tail that should finish even after the run has ended.</summary>
        public static void Tail(IEnumerator co)
        {
            SxRunner.I.StartCoroutine(Safe(co));
        }

        static IEnumerator Safe(IEnumerator co)
        {
            for (; ; )
            {
                object cur;
                try
                {
                    // The yield sits outside try, because C# does not allow a yield return inside
                    // a try that has a catch.
                    if (!co.MoveNext()) yield break;
                    cur = co.Current;
                }
                catch (Exception e)
                {
                    NRPlugin.Log.LogWarning("combination part: " + e);
                    yield break;
                }
                yield return cur;
            }
        }

        /// <summary>False when one of them can no longer be acted on - defeat, timeout, or his avatar being lost.</summary>
        public bool Valid(out string why)
        {
            why = null;
            if (!NRAbility.InBattle) why = "battle over";
            else if (!N || !S || !N.Avatar || !S.Avatar) why = "gone";
            else if (!Combat.Alive(NU) || N.Dying) why = "selbezo down";
            else if (!Combat.Alive(SU) || S.Dying) why = "sasuke down";
            // Their pair locks must still be what runs them.
            else if (!N.Paired || !(NRAbility.Running(NU) is SnPairLock)) why = "selbezo taken";
            else if (!S.Paired || !(NRAbility.Running(SU) is SsPairLock)) why = "sasuke taken";
            else if (Time.time > StartAt + Hold + 1f) why = "too long";
            else if (!Combo.Keep(this)) why = "avatar gone";
            return why == null;
        }

        /// <summary>Applies the turn speeds a combination asked of the avatars.</summary>
        internal void PreAvatars()
        {
            if (KaTurn > 0 && N && N.Kurama)
            {
                if (kaTurn0 < 0) kaTurn0 = N.Kurama.TurnSpeed;
                N.Kurama.TurnSpeed = KaTurn;
            }
            if (SuTurn > 0 && S && S.Susanoo)
            {
                if (suTurn0 < 0) suTurn0 = S.Susanoo.TurnSpeed;
                S.Susanoo.TurnSpeed = SuTurn;
            }
        }

        public void Finish() { End(false, null); }
        public void Abort(string why) { End(true, why); }

        void End(bool early, string why)
        {
            // Ending twice does nothing, so Finish and Abort can both be called without harm.
            if (Ended) return;
            Ended = true;
            Early = early;
            Why = why;

            SxRunner runner = SxRunner.Has;
            // Only an early end stops the coroutines; a normal Finish comes from the end of Drive
            // itself.
            if (early && runner && runner.isActiveAndEnabled)
            {
                if (Main != null) runner.StopCoroutine(Main);
                foreach (var c in cos) if (c != null) runner.StopCoroutine(c);
            }
            cos.Clear();

            // Put back what the combination took away, in reverse order.
            for (int i = Undo.Count - 1; i >= 0; i--)
            {
                try { Undo[i](); }
                catch (Exception e) { NRPlugin.Log.LogWarning("combination undo: " + e.Message); }
            }
            Undo.Clear();

            if (early)
            {
                // Shrink away what it left in the scene and let go of what it held.
                foreach (var go in Fx) SxGone.Shrink(go, 0.3f);
                foreach (var h in Held) h.Let();
            }

            Fx.Clear();
            Held.Clear();
            Cam.Release();

            try
            {
                if (N && N.Kurama)
                {
                    if (kaTurn0 > 0) N.Kurama.TurnSpeed = kaTurn0;
                    if (early) { N.Kurama.StopAct(); N.Kurama.RiderAct(SnLook.RideClip, 0.25f); }
                }
                if (S && S.Susanoo)
                {
                    if (suTurn0 > 0) S.Susanoo.TurnSpeed = suTurn0;
                    if (early) { S.Susanoo.StopAct(); S.Susanoo.RiderAct(SsLook.RiderClip, 0.25f); }
                }

                if (N) N.Unpair(this);
                if (S)
                {
                    // Only take the pairing away if nothing of his own has replaced it.
                    var now = NRAbility.Running(SU) as Hero.HeroAbility;
                    // A null or pair-lock ability means nothing of Sasuke's own has replaced the
                    // pairing.
                    if (now is null || now is SsPairLock) S.Unpair(this);
                }

                foreach (var u in new[] { NU, SU })
                {
                    float t;
                    if (u && Hero.MoveKit.Untouchable.TryGetValue(u, out t)) Hero.MoveKit.Untouchable[u] = Mathf.Min(t, Time.time + 0.3f);
                }
            }
            catch (Exception e) { NRPlugin.Log.LogWarning("combination end: " + e.Message); }

            // Always last, so the director sees Early already set when it counts aborts.
            SxDirector.Over(this);
        }
    }

    /// Drives the scripts and checks every frame that each run may go on.
    [DefaultExecutionOrder(500)]
    public class SxRunner : MonoBehaviour
    {
        static SxRunner inst;
        public static SxRunner I
        {
            get { if (inst) return inst; inst = new GameObject("JJK_sx_runner").AddComponent<SxRunner>(); return inst; }
        }

        /// The runner only if one has been made.
        public static SxRunner Has { get { return inst; } }

        readonly List<SxRun> runs = new List<SxRun>();

        public void Begin(SxRun r)
        {
            runs.Add(r);
            r.Main = StartCoroutine(Drive(r));
        }

        IEnumerator Drive(SxRun r)
        {
            IEnumerator co = r.Combo.Play(r);
            for (; ; )
            {
                object cur;
                try
                {
                    if (!co.MoveNext()) break;
                    cur = co.Current;
                }
                catch (Exception e)
                {
                    NRPlugin.Log.LogWarning(r.Combo.Name + ": " + e);
                    r.Abort("error");
                    yield break;
                }
                yield return cur;
            }
            if (!r.Ended) r.Finish();
        }

        void Update()
        {
            // Runs backwards because entries are removed while the loop goes through them.
            for (int i = runs.Count - 1; i >= 0; i--)
            {
                var r = runs[i];
                if (r.Ended) { runs.RemoveAt(i); continue; }
                string why;
                if (!r.Valid(out why)) { r.Abort(why); runs.RemoveAt(i); }
            }
        }

        // After the avatars have put their animation on, so the speed change is not overwritten.
        void LateUpdate()
        {
            foreach (var r in runs) if (!r.Ended) r.PreAvatars();
        }

        // A runner going away ends whatever it was still driving.
        void OnDestroy()
        {
            foreach (var r in runs.ToArray()) if (!r.Ended) r.Abort("cleared");
            runs.Clear();
            if (inst == this) inst = null;
        }
    }
}
