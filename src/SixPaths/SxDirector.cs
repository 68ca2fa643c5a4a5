/*
 * Finds pairs of fighters and starts combinations between them during a battle. Tick is called
 * every frame. It resets per-battle data when a battle begins, releases everything when it ends,
 * and every half second runs Look. Look pairs fighters through Pairs and keeps a State for each
 * pair's Key. For each free pair it tries the combinations both know, checking cooldowns, phase
 * and timing. It then either starts one through Start, which locks both fighters and hands the run
 * to SxRunner, or holds them on their entry while it waits. When a run ends, Over clears that
 * pair's running slot and schedules its next chance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx.Logging;
using Landfall.TABS;
using NR.Abilities;
using UnityEngine;

namespace NR.SixPaths
{
    // Pairs each Selbezo with the nearest Sasuke of his team and, every half second in a battle, starts a
    // combination both of them know once both are free for it.
    public static class SxDirector
    {
        /// <summary>
        /// Look shuffles this list for ordinary picks and filters it by id when one is forced; the
        /// ids are what the MovesOf sets are matched against.
        /// </summary>
        public static readonly List<SxCombo> Combos = new List<SxCombo>
        {
            new SxChibaku(), new SxScorch(), new SxGiantSlash(), new SxTwinStrike(), new SxBlaze(),
            new SxSetup(), new SxKirinStorm(), new SxFinalValley(), new SxBackToBack(), new SxCrossSlash(),
            new SxSkyJuggle(), new SxAvatarCrash()
        };

        /// <summary>
        /// Keyed by the pair's Key; End keeps these so StateText still works after a battle, and
        /// only Begin clears them.
        /// </summary>
        static readonly Dictionary<string, State> states = new Dictionary<string, State>();
        /// <summary>
        /// Filled once per unit by MovesOf and cleared only at Begin, so moves a unit gains
        /// mid-battle are not seen until the next battle.
        /// </summary>
        static readonly Dictionary<Unit, HashSet<int>> moves = new Dictionary<Unit, HashSet<int>>();
        static readonly Dictionary<Unit, SxMove> entries = new Dictionary<Unit, SxMove>();
        static readonly List<SxRun> live = new List<SxRun>();

        /// <summary>
        /// Seconds a pair may be held waiting for a combination before it is released and barred
        /// from waiting for 3 s.
        /// </summary>
        const float MaxWait = 4f;
        static float nextCheck;
        static int tickFrame = -1;
        static bool battle;
        /// <summary>
        /// -1 means nothing is forced; Look also drops it once forcedUntil has passed or the forced
        /// combination has started.
        /// </summary>
        static int forcedId = -1;
        static Unit forcedBy;
        static float forcedUntil;
        public static readonly Dictionary<int, int> Started = new Dictionary<int, int>();
        /// <summary>
        /// Counts runs that ended early, added to in Over.
        /// </summary>
        public static int Aborted;

        // Ordinary attacks that a combination may cut into.
        static readonly HashSet<Type> cuttable = new HashSet<Type>
        {
            typeof(SnTaijutsuAbility), typeof(SnStaffAbility), typeof(SsKenjutsuAbility), typeof(SkClawAbility), typeof(SuSlashAbility)
        };

        public static IEnumerable<SxRun> Live { get { return live; } }

        public static SxCombo Get(int id)
        {
            // Null when no combination has that id.
            return Combos.FirstOrDefault(c => c.Id == id);
        }

        public static void Tick()
        {
            // Several callers per frame still give one tick.
            if (tickFrame == Time.frameCount) return;
            tickFrame = Time.frameCount;

            var b = NRAbility.InBattle;
            // Only the change of battle state triggers Begin or End, because battle is updated
            // just after.
            if (b && !battle) Begin();
            else if (!b && battle) End();
            battle = b;
            if (!b || Time.time < nextCheck) return;
            nextCheck = Time.time + 0.5f;
            try { Look(); }
            catch (Exception e) { NRPlugin.Log.LogWarning("combinations: " + e); }
        }

        static void Begin()
        {
            foreach (var r in live.ToArray()) r.Abort("new battle");
            live.Clear();
            foreach (var st in states.Values) Let(st);
            states.Clear();
            moves.Clear();
            entries.Clear();
            Started.Clear();
            Aborted = 0;
            forcedId = -1;
            // The first look waits a second into the battle.
            nextCheck = Time.time + 1f;
        }

        static void End()
        {
            foreach (var r in live.ToArray()) r.Abort("battle over");
            live.Clear();
            foreach (var st in states.Values) Let(st);
            forcedId = -1;
        }

        /// <summary>
        /// A null unit aims the forced combination at every pair. Zeroing nextCheck makes the next
        /// in-battle Tick look at once, and the request lapses after 10 s.
        /// </summary>
        public static void Force(Unit u, int id)
        {
            forcedBy = u;
            forcedId = id;
            forcedUntil = Time.time + 10f;
            nextCheck = 0f;
        }

        public static HashSet<int> MovesOf(Unit u)
        {
            // A missing unit gets a fresh empty set that is not cached.
            if (!u) return new HashSet<int>();
            HashSet<int> s;
            if (moves.TryGetValue(u, out s)) return s;
            // Inactive children count too, so moves on disabled objects are still known.
            s = new HashSet<int>(u.GetComponentsInChildren<SxMove>(true).Select(m => m.Id));
            moves[u] = s;
            return s;
        }

        public static List<SxPair> Pairs()
        {
            // A stable order, so the pairing below does not depend on the order the list happens to be in.
            var ns = NR.Hero.HeroLook.Live.OfType<SnLook>().Where(l => l && !l.IsClone && l.Avatar && Combat.Alive(l.Unit) && MovesOf(l.Unit).Count > 0).OrderBy(l => l.GetInstanceID()).ToList();
            var ss = NR.Hero.HeroLook.Live.OfType<SsLook>().Where(l => l && l.Avatar && Combat.Alive(l.Unit) && MovesOf(l.Unit).Count > 0).ToList();
            var ps = new List<SxPair>();
            var used = new HashSet<SsLook>();

            // Pairs already running stay as they are; the rest are matched to the nearest Sasuke of the same team.
            foreach (var r in live)
                if (!r.Ended && r.N && r.S) { ps.Add(r.P); used.Add(r.S); }
            // Selbezos are visited by instance id, so with two of them near one Sasuke the lower
            // id gets him.
            foreach (var n in ns)
            {
                // Skips a Selbezo already in a running pair.
                if (ps.Any(p => p.N == n)) continue;
                SsLook best = null;
                // Only a Sasuke closer than 45 flat units can be paired; each Sasuke goes to at
                // most one Selbezo.
                float bd = 45f;
                foreach (var s in ss)
                {
                    if (used.Contains(s) || s.Unit.Team != n.Unit.Team) continue;
                    float d = Combat.Flat(Combat.Pos(s.Unit) - Combat.Pos(n.Unit));
                    // With Sasukes at 30 and 20 units he gets the one at 20; with one at 50 he
                    // gets none. Because the comparison is strict, an equal distance keeps the
                    // earlier one.
                    if (d < bd) { bd = d; best = s; }
                }
                if (best) { used.Add(best); ps.Add(new SxPair { N = n, S = best }); }
            }
            return ps;
        }

        /// <summary>
        /// Scheduling for one pair, which outlives any single run.
        /// </summary>
        class State
        {
            /// <summary>
            /// Earliest time an ordinary pick may happen: 4–7 s after the pair is first seen, and
            /// 8–12 s after a run ends. Forced picks ignore it.
            /// </summary>
            public float nextAt;
            public SxRun running;
            /// <summary>
            /// Absolute time per combination id before it may be picked again.
            /// </summary>
            public readonly Dictionary<int, float> cd = new Dictionary<int, float>();
            public readonly HashSet<int> used = new HashSet<int>();
            /// <summary>
            /// After a wait times out, no new wait begins before this time.
            /// </summary>
            public float retryAt;
            /// <summary>
            /// The pair being held, so Let frees exactly those units.
            /// </summary>
            public SxPair waiting;
            /// <summary>
            /// -1 means not waiting.
            /// </summary>
            public float waitSince = -1;
        }

        static State StateOf(SxPair p)
        {
            State s;
            if (!states.TryGetValue(p.Key, out s))
            {
                s = new State { nextAt = Time.time + UnityEngine.Random.Range(4f, 7f) };
                states[p.Key] = s;
            }
            return s;
        }

        static void Look()
        {
            // Runs that ended are dropped here, so their pairs can be rematched by Pairs.
            live.RemoveAll(r => r == null || r.Ended);

            bool forcing = forcedId >= 0 && Time.time < forcedUntil;
            if (!forcing) forcedId = -1;

            // With combinations off, holds are still released so nobody stays stuck on an entry.
            if (!NRPlugin.CombosOn && !forcing)
            {
                foreach (var st in states.Values) Let(st);
                return;
            }

            foreach (var p in Pairs())
            {
                var st = StateOf(p);
                if (st.running != null && !st.running.Ended) continue;

                bool aimed = forcing && (p.NU == forcedBy || p.SU == forcedBy || forcedBy == null);
                if (!aimed && Time.time < st.nextAt) { Let(st); continue; }

                // Urgent means both can start right now. Otherwise a wait is tried only for an
                // unaimed pair past retryAt whose members would be free if their current ability
                // were ignored.
                bool urgent = Free(p.N, aimed, false) && Free(p.S, aimed, false);

                // Not free for it now, and not worth holding them for it either.
                if (!urgent && (aimed || Time.time < st.retryAt || !Free(p.N, false, true) || !Free(p.S, false, true)))
                {
                    Let(st);
                    continue;
                }

                // Filled here for the combinations' Check and Play to use.
                p.Foes = Combat.Enemies(p.NU).Where(Combat.Alive).ToList();
                if (p.Foes.Count == 0) { Let(st); continue; }

                var nm = MovesOf(p.NU);
                var sm = MovesOf(p.SU);

                // Random order, or only the one that was asked for.
                var order = !aimed ? Combos.OrderBy(c => UnityEngine.Random.value).ToList()
                                   : Combos.Where(c => c.Id == forcedId).ToList();

                bool wanted = false;
                foreach (var c in order)
                {
                    if (!nm.Contains(c.Id) || !sm.Contains(c.Id)) continue;
                    float cool;
                    // A forced pick ignores cooldowns and one-off use.
                    if (!aimed && (st.used.Contains(c.Id) || (st.cd.TryGetValue(c.Id, out cool) && Time.time < cool))) continue;
                    // The Sasuke check after this adds a 4 s margin when they are only being held:
                    // a 10 s script needs over 15.5 s left, or over 11.5 s when both are free now.
                    if (!c.Phases(p)) continue;
                    // Do not start one that would run into Sasuke's completed form.
                    if (SasukeChangesIn(p.S) < c.Seconds + 1.5f + (urgent ? 0f : 4f)) continue;

                    SxPlan plan;
                    // A throwing Check counts as a no, and the next combination is tried.
                    try { if (!c.Check(p, aimed, out plan)) continue; }
                    catch (Exception e) { NRPlugin.Log.LogWarning(c.Name + " check: " + e.Message); continue; }

                    wanted = true;

                    // When not urgent, finding one is enough to justify holding them; nothing
                    // starts yet.
                    if (!urgent) break;

                    // The held entries are freed before Start so the pair locks can take over.
                    Let(st);
                    // If Start fails, the loop goes on to the next combination.
                    if (Start(p, c, plan, st))
                    {
                        if (!aimed) break;
                        forcedId = -1;
                        break;
                    }
                }

                if (!wanted) { Let(st); continue; }
                // When urgent, there is no waiting: either one started or none fit.
                if (urgent) continue;

                if (st.waitSince < 0) st.waitSince = Time.time;
                // A wait begun at 10 s is dropped at the first look after 14 s, for example 14.5
                // s, and retryAt becomes 17.5 s.
                if (Time.time - st.waitSince > MaxWait)
                {
                    Let(st);
                    st.retryAt = Time.time + 3f;
                }
                else Keep(p, st);
            }
        }

        /// <summary>
        /// First SxMove in the unit's children, inactive ones included; the cached entry is looked
        /// up again if it was destroyed.
        /// </summary>
        static SxMove EntryOf(Unit u)
        {
            if (!u) return null;
            SxMove m;
            if (entries.TryGetValue(u, out m) && m) return m;
            m = u.GetComponentInChildren<SxMove>(true);
            entries[u] = m;
            return m;
        }

        // Hold each of them on their entry while they wait for a combination.
        static void Keep(SxPair p, State st)
        {
            st.waiting = p;
            SxMove a = EntryOf(p.NU), b = EntryOf(p.SU);
            // Renewed on every look while waiting, every half second, with a 1.2 s hold.
            if (a) a.KeepTurn(1.2f);
            if (b) b.KeepTurn(1.2f);
        }

        /// <summary>
        /// With nothing held it only resets waitSince, so calling it again is harmless.
        /// </summary>
        static void Let(State st)
        {
            st.waitSince = -1;
            SxPair p = st.waiting;
            st.waiting = null;
            if (p == null) return;
            SxMove a = EntryOf(p.NU), b = EntryOf(p.SU);
            if (a) a.FreeTurn();
            if (b) b.FreeTurn();
        }

        /// <summary>
        /// forced skips the transformation checks; busyOk ignores whatever ability is running.
        /// </summary>
        static bool Free(NR.Hero.HeroLook l, bool forced, bool busyOk)
        {
            if (!l || !l.Avatar || l.Dying || l.IsDown || !Combat.Alive(l.Unit) || NR.Fx.Cutscene.Playing) return false;
            // Not while he is stunned.
            if (l.Unit.GetComponent<NR.Abilities.NRParalyzed>()) return false;
            if (l is SnLook s && s.Paired) return false;
            if (l is SsLook ss && ss.Paired) return false;

            // Something else running on him blocks it, unless it is one of the ordinary attacks that may be cut.
            NR.Abilities.NRAbility run = NR.Abilities.NRAbility.Running(l.Unit);
            if (!busyOk && run && !cuttable.Contains(run.GetType())) return false;

            if (forced) return true;

            // Leave his own transformations to him while they are still to come.
            DataHandler dh = l.UData;
            // Health fraction; missing data or zero max health counts as full.
            float hp = dh && dh.maxHealth > 0 ? dh.health / dh.maxHealth : 1f;
            if (l is SnLook sn)
            {
                var od = l.GetComponentInChildren<SnAvatarAbility>(true);
                // Example: in phase 1 at 0.5 health with the avatar ability not done, he is not
                // free.
                if (od && !od.Done && sn.Phase < 2 && hp <= 0.52f) return false;
                var od2 = l.GetComponentInChildren<SkKunitsukamiAbility>(true);
                // In phase 2 the same holds below 0.32 health, or once his avatar has been out
                // more than 59 s.
                if (od2 && !od2.Done && sn.Phase >= 2 && (hp < 0.32000002f || sn.AvatarSince > 0 && Time.time - sn.AvatarSince > 59f)) return false;
            }
            else if (l is SsLook sx)
            {
                var od = l.GetComponentInChildren<SsSusanooAbility>(true);
                if (od && !od.Done && sx.Phase < 2 && hp <= 0.57f) return false;
                var fa = l.GetComponentInChildren<SsCompleteAbility>(true);
                if (fa && !fa.Done && sx.Phase == 2 && hp < 0.27f) return false;
            }
            return true;
        }

        // How long until Sasuke's completed form is due.
        static float SasukeChangesIn(SsLook s)
        {
            // float.MaxValue never blocks a combination.
            if (!s || s.Phase != 2 || s.SusanooSince < 0) return float.MaxValue;
            var d = s.GetComponentInChildren<SsCompleteAbility>(true);
            if (!d || d.Done) return float.MaxValue;
            // The form is due 45 s after Susanoo began: with Susanoo at 100 s and the time now 130
            // s, this gives 15.
            return s.SusanooSince + 45f - Time.time;
        }

        static bool Start(SxPair p, SxCombo c, SxPlan plan, State st)
        {
            var r = new SxRun(c, p, plan);
            // The lock outlasts the script and its lead-in by one second.
            float hold = c.Length(r) + 1f;
            // Sasuke is paired first; if Selbezo then fails, Sasuke is unpaired so neither is left
            // locked.
            if (!p.S.Pair(r, hold, true)) return false;
            if (!p.N.Pair(r, hold, true)) { p.S.Unpair(r); return false; }
            r.Hold = hold;
            // Both stay untouchable for the lock's length; the run's end shortens this.
            NR.Hero.MoveKit.Untouchable[p.NU] = Time.time + hold;
            NR.Hero.MoveKit.Untouchable[p.SU] = Time.time + hold;

            st.running = r;
            // The cooldown counts from the end of this one.
            st.cd[c.Id] = Time.time + c.Length(r) + UnityEngine.Random.Range(c.CdMin, c.CdMax);
            // One-offs are marked so ordinary picks never take them again.
            if (c.Once) st.used.Add(c.Id);
            int n; Started[c.Id] = (Started.TryGetValue(c.Id, out n) ? n : 0) + 1;
            live.Add(r);
            Finale.Hold(hold + 2f);
            // The runner plays the script and checks every frame that the run stays valid.
            SxRunner.I.Begin(r);
            return true;
        }

        internal static void Over(SxRun r)
        {
            if (r.Early) Aborted++;
            State st;
            // Only the pair's current run resets its state, so an older run ending changes
            // nothing.
            if (states.TryGetValue(r.P.Key, out st) && st.running == r)
            {
                st.running = null;
                st.nextAt = Time.time + UnityEngine.Random.Range(8f, 12f);
            }
        }

        // What one of these is counting down to.
        public static string StateText(SxPair p)
        {
            State st;
            if (!states.TryGetValue(p.Key, out st)) return "no state";
            // Reads like "next in 3.2s waiting 1.5s, used [7], cd [2:14 5:20]".
            return string.Format("next in {0:F1}s{1}, used [{2}], cd [",
                Mathf.Max(0, st.nextAt - Time.time),
                st.waitSince >= 0 ? string.Format(" waiting {0:F1}s", Time.time - st.waitSince) : "",
                string.Join(",", st.used))
                + string.Join(" ", st.cd.Where(kv => kv.Value > Time.time).Select(kv => kv.Key + ":" + (kv.Value - Time.time).ToString("F0"))) + "]";
        }

        public static void Ready(SxPair p)
        {
            State st = StateOf(p);
            // With nextAt at zero and cooldowns and one-off marks gone, the next look may pick any
            // combination for this pair.
            st.nextAt = 0;
            st.cd.Clear();
            st.used.Clear();
        }
    }
}
