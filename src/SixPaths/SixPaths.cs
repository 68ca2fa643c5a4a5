/*
 * Two timed two-hero combos: each scores targets in Check, returns an SxPlan, and later plays out
 * as a coroutine in Play that reads that plan back through SxRun. Play schedules animation tracks
 * and timed callbacks on an SxClock, then runs the clock for Seconds, with an optional per-frame
 * callback that moves the avatars. Effects made during play are cleaned up by closures added to
 * r.Undo before those effects exist, so each closure reads the local as it stands when it runs.
 * The blaze combo hands its damage to a separate coroutine through SxRun.Tail, so the clock does
 * not wait for the projectile to land.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths
{
    /// <summary>
    /// Combo 503: both heroes run to marks 120 degrees apart around one target, strike it together
    /// at 1.4 s on the clock, then leap back along their approach lines.
    /// </summary>
    public class SxTwinStrike : SxCombo
    {
        public override int Id { get { return 503; } }
        public override string Name { get { return "Rasengan and Chidori: Twin Strike"; } }
        public override float Seconds { get { return 3.6f; } }
        public override float CdMin { get { return 16f; } }
        public override float CdMax { get { return 22f; } }
        /// <summary>
        /// Offered only when both p.NOne and p.SOne hold; the blaze combo below needs only p.NOne.
        /// </summary>
        public override bool Phases(SxPair p) { return p.NOne && p.SOne; }

        const float RunSpeed = 16.5f;
        // The attack clip each hand is paired with.
        static string NStrike { get { return SxKit.Has("sx_twin_sn") ? "sx_twin_sn" : "nr_rasengan_strike"; } }
        static string SStrike { get { return SxKit.Has("sx_twin_ss") ? "sx_twin_ss" : "ss_chidori_strike"; } }
        /// <summary>
        /// N's reach is a fixed 1.47 when the combined clip exists, otherwise SxFoot.Reach on the
        /// fallback clip with 1.3 passed as its second argument; S's always goes through SxKit's
        /// clip choice and SxFoot.Reach.
        /// </summary>
        static float NReach { get { return SxKit.Has("sx_twin_sn") ? 1.47f : SxFoot.Reach(NStrike, 1.3f); } }
        static float SReach { get { return SxFoot.Reach(SStrike, 1.3f); } }

        public override bool Check(SxPair p, bool forced, out SxPlan plan)
        {
            plan = null;
            // A packed enemy is the better target, so the crowd around it adds to its score.
            Unit best = null; float bestScore = 0f;
            foreach (Unit u in p.Foes)
            {
                if (!Combat.Alive(u)) { continue; }
                Vector3 at = Combat.Pos(u);
                // Both heroes must be within 22 flat units; one of them being out of range rules
                // the foe out.
                if (SxKit.Flat(p.NPos, at) > 22f || SxKit.Flat(p.SPos, at) > 22f) { continue; }
                if (Abilities.Slashes.ScaleOf(u) > 2.4f) { continue; }
                // Line of sight is needed from both chests, so a foe seen by only one is skipped.
                if (!SxKit.Clear(p.N.Avatar.ChestPos, Combat.Chest(u))) { continue; }
                if (!SxKit.Clear(p.S.Avatar.ChestPos, Combat.Chest(u))) { continue; }
                int near = SxKit.CountNear(p, at, 6f);
                // Elite, or one Selbezo and Sasuke cannot be assumed to split between them.
                if (SxKit.MaxHp(u) < 1000f && near >= 3 && !forced) { continue; }
                // Example: a foe with 2500 max HP and 2 units counted near scores 2.5 + 2 = 4.5.
                // The strict comparison keeps the first of equal scores, and a score must beat 0
                // to be picked.
                float score = SxKit.MaxHp(u) / 1000f + near;
                if (score > bestScore) { bestScore = score; best = u; }
            }
            // The forced fallback takes the nearest within 40 of p.Mid and skips the range, size
            // and sight checks above.
            if (!best && forced) { best = SxKit.Nearest(p, p.Mid, 40f, null); }
            if (!best) { return false; }
            Vector3 tp = SxKit.G(Combat.Pos(best));
            // Each marks its own side so their rush does not cross on a line through the middle.
            Marks(p, tp, out Vector3 nTo, out Vector3 sTo);
            // Lead is worked out from both marks, so it depends on where Marks placed them.
            plan = new SxPlan() { Target = best, Point = tp, Lead = SxFoot.LeadFor(p, nTo, sTo) };
            return true;
        }

        // One mark each around the target: Selbezo's on his own side, Sasuke's whichever of the other two
        // is the shorter run from where he stands.
        static void Marks(SxPair p, Vector3 tp, out Vector3 nTo, out Vector3 sTo)
        {
            // back points from the target toward Selbezo, so his mark is on his own side.
            Vector3 back = SxKit.Dir(tp, p.NPos, Vector3.forward);
            // The three directions are 120 degrees apart. Sasuke takes one of the two that are not
            // Selbezo's.
            Vector3 a = Quaternion.Euler(0f, 120f, 0f) * back;
            // Example: with back along +z, a and b point 120 degrees either way; whichever tip,
            // one unit from tp, is nearer S's current position becomes S's side.
            Vector3 b = Quaternion.Euler(0f, -120f, 0f) * back;
            Vector3 s = SxKit.Flat(tp + a, p.SPos) < SxKit.Flat(tp + b, p.SPos) ? a : b;
            // Each mark is 6.6 plus that hero's own reach from the target, snapped by SxKit.Stand;
            // with NReach at 1.47, N's mark is 8.07 units out.
            nTo = SxKit.Stand(tp + back * (6.6f + NReach), 1f);
            sTo = SxKit.Stand(tp + s * (6.6f + SReach), 1f);
        }

        public override IEnumerator Play(SxRun r)
        {
            SnLook N = r.N; SsLook S = r.S; Unit T = r.Plan.Target;
            // Marks are worked out again because the target may have moved since Check; a dead
            // target falls back to the planned point.
            Marks(r.P, Combat.Alive(T) ? SxKit.G(Combat.Pos(T)) : r.Plan.Point, out Vector3 nTo, out Vector3 sTo);
            // Play waits here for the run-in, so every clock time below counts from arrival, not
            // from the start of the combo.
            yield return SxFoot.RunIn(r, nTo, sTo, r.Plan.Point, r.Lead);

            SxClock c = new SxClock();
            Vector3 tp = Combat.Alive(T) ? SxKit.G(Combat.Pos(T)) : r.Plan.Point;
            Vector3 dirN = SxKit.Dir(N.Avatar.transform.position, tp, Vector3.forward);
            Vector3 dirS = SxKit.Dir(S.Avatar.transform.position, tp, Vector3.forward);
            // Where each one stood at the hit, for the leap back after it.
            Vector3 nHit = default, sHit = default;
            // Starts 1.3 above the ground point and is moved to the target's chest at 1.4 s if it
            // is still alive.
            Vector3 impact = tp + Vector3.up * 1.3f;

            NrRasengan ras = null;
            SsChidori ch = null;
            // The closure reads ras and ch when undo fires, so it acts on whatever exists then; ch
            // is set to null at impact, which stops it from being switched off a second time.
            r.Undo.Add(delegate { if (ras) { ras.Shrink(0.2f); } if (ch) { ch.Off(); } });

            // The step times 0, 1, 1.4, 1.67 and 2.6 match the callbacks and the two movement
            // windows in the Run callback below.
            SxKit.Track(c, SxKit.On(N), 0f, "sx_twin_sn", SxKit.St("nr_rasengan_form", 0f), SxKit.St(SnLook.Has("nr_rasengan_run", "sn_run"), 1f, null, 1.4f), SxKit.St("nr_rasengan_strike", 1.4f, "hit"), SxKit.St(SnLook.Has("sn_dodge_back", "nr_dodge_back"), 1.67f), SxKit.St(SnLook.Has("sn_idle", "nr_idle"), 2.6f, null, 1f, 0.25f));
            SxKit.Track(c, SxKit.On(S), 0f, "sx_twin_ss", SxKit.St("ss_chidori_charge", 0f), SxKit.St("ss_chidori_run", 1f, null, 1.4f), SxKit.St("ss_chidori_strike", 1.4f, "hit"), SxKit.St("ss_dodge_back", 1.67f), SxKit.St("ss_idle", 2.6f, null, 1f, 0.25f));

            // Open: both face the target and gather where they stand.
            c.At(0f, delegate
            {
                SxKit.Face(N, tp); SxKit.Face(S, tp);
                N.Emote("determined", 1.4f); S.Emote("glare", 1.4f);
                SxSfx.Pick(N.Avatar.ChestPos, 1f, "nr_rasengan_form");
                SxSfx.Pick(S.Avatar.ChestPos, 1f, "ss_chidori_form", "nr_rasengan_form");
                // side is level and at right angles to the two heroes' average facing, so the
                // opening shot sits 9 units off to one side and 3 behind the target.
                Vector3 side = Vector3.Cross(Vector3.up, (dirN + dirS).normalized);
                r.Cam.Shot(tp - (dirN + dirS).normalized * 3f + side * 9f + Vector3.up * 1.2f, tp + Vector3.up * 1.2f, 50f, true);
            });
            c.At(0.2f, delegate
            {
                Transform na = SxFoot.Palm(N);
                // With no palm found, no Rasengan is made, and every later use checks ras first.
                if (na) { ras = NrRasengan.Make(na, SxFoot.PalmOffset, NrRasengan.Kind.Blue, 0.42f); ras.Grow(0.9f); NrFx.HandLines(na, 0.8f, new Color(1f, 0.84f, 0.32f)); }
                // The hand is looked up from the combined clip when it exists, otherwise from the
                // charge clip.
                Transform sa = SxFoot.ChidoriHand(S, SxKit.Has("sx_twin_ss") ? "sx_twin_ss" : "ss_chidori_charge");
                if (sa) { ch = SsChidori.On(sa, 1f, true); }
            });
            c.At(1f, delegate
            {
                N.Emote("shout", 1f); S.Emote("shout", 1f);
                // Both charge, trailing afterimages.
                r.Go(SxKit.Ghosts(N, SxFoot.Ghost(true), 0.4f)); r.Go(SxKit.Ghosts(S, SxFoot.Ghost(false), 0.4f));
            });
            // Impact, and the punishing weight of it.
            c.At(1.4f, delegate
            {
                // tp and impact move to where the target is now; the later crater and throw use
                // these updated values.
                if (Combat.Alive(T)) { tp = SxKit.G(Combat.Pos(T)); impact = Combat.Chest(T); Abilities.NRParalyzed.Apply(T, 0.5f, false); }
                SxSfx.Big(r, impact, 1f, "sx_twin_strike", true, null);
                SxKit.Weight(impact, 0.10f, 10f, false, 45f);
                r.Keep(SxFx.TwinStrike(impact, dirN, dirS, 0.25f));
                if (ras) { ras.Shrink(0.15f); }
                // ch is cleared so the undo closure leaves it alone.
                if (ch) { ch.Off(); ch = null; }
                r.Cam.Shot(impact - (dirN + dirS).normalized * 4.5f + Vector3.Cross(Vector3.up, dirN) * 2.5f + Vector3.up * 0.4f, impact, 46f, true);
            });
            c.At(1.65f, delegate
            {
                Vector3 at = SxKit.G(impact);
                SxKit.Weight(impact, 0.08f, 26f, false, 45f);
                SxSfx.Pick(at, 0.6f, "nr_crater_l");
                SxKit.Crater(CraterKind.Giant, at, 6.0f, 2.5f, default);
                // The target takes the full hit and is thrown away from both of them.
                if (Combat.Alive(T))
                {
                    // Example: with both heroes attacking along +z, -dirN - dirS is (0,0,-2),
                    // which scales to (0,0,-0.4); adding (0,0.6,0) and normalising gives about
                    // (0,0.83,-0.55), up and back. Heroes on opposite sides cancel out, so the
                    // target goes straight up.
                    Vector3 d = (Vector3.up * 0.6f + (-dirN - dirS) * 0.2f).normalized;
                    NrCombat.Spray(T, impact, d, 1.8f);
                    // The throw and the delayed numb follow only when SxKit.Hurt returns false.
                    if (!SxKit.Hurt(r.NU, T, 3600f, d))
                    {
                        SxKit.Throw(T, r.NU, -dirN - dirS, 24f, 16f, 10f); SxFoot.NumbLater(T, 1f, 1.2f);
                    }
                }
                // Anyone else near the crater is hurt and thrown out of it.
                foreach (Unit u in Combat.EnemiesIn(r.SU, at, 7f)) if (u != T && Combat.Alive(u))
                {
                    // Each bystander is pushed out along the flat line from the crater; this call
                    // passes a random vector as the third argument where the other SxKit.Dir calls
                    // pass Vector3.forward.
                    Vector3 d = SxKit.Dir(at, Combat.Pos(u), UnityEngine.Random.insideUnitSphere);
                    // Bystanders take 1500 credited to r.SU; the main target takes 3600 credited
                    // to r.NU.
                    if (!SxKit.Hurt(r.SU, u, 1500f, d)) { SxKit.Throw(u, r.SU, d, 34f, 10f, 10f); SxFoot.NumbLater(u, 0.9f, 1.2f); }
                }
                r.Cam.Shot(at - (dirN + dirS).normalized * 18f + Vector3.Cross(Vector3.up, dirN) * 10f + Vector3.up * 4f, at + Vector3.up * 2f, 60f, true);
                r.Cam.Shake(0.4f, 0.6f);
            });
            c.At(2.15f, delegate { SxSfx.Pick(SxKit.G(impact), 1f, "nr_debris"); });
            c.At(2.7f, delegate { N.Emote("grin", 1.2f); S.Emote("smirk", 1.2f); });

            yield return c.Run(Seconds, delegate(float t)
            {
                // The closing window is recomputed every frame, so a target that moves during the
                // charge is still met.
                if (t >= 1.0f && t < 1.4f)
                {
                    // Run the distance that is left, faster the further off, so both come together at 1.4s.
                    Vector3 at = Combat.Alive(T) ? SxKit.G(Combat.Pos(T)) : tp;
                    Home(N, at, NReach, 1.4f - t, ref dirN);
                    Home(S, at, SReach, 1.4f - t, ref dirS);
                    // These are overwritten each frame of the window, so they keep the last
                    // positions before 1.4 s, which the leap back starts from.
                    nHit = N.Avatar.transform.position; sHit = S.Avatar.transform.position;
                }
                else if (t >= 1.67f && t < 2.6f)
                {
                    // k goes from 0 to 1 over 0.93 s, and e eases out: at k = 0.5, e = 0.75, so
                    // each hero is 3.15 of the 4.2 units back. Positions are set absolutely from
                    // the hit point, not added to the previous frame.
                    float k = (t - 1.67f) / 0.93f;
                    float e = 1f - (1f - k) * (1f - k);
                    SxKit.Put(N, SxKit.G(nHit - dirN * 4.2f * e), dirN);
                    SxKit.Put(S, SxKit.G(sHit - dirS * 4.2f * e), dirS);
                }
            });
        }

        // Move toward a point so as to get there in `left` seconds, stopping `reach` short of it.
        static void Home(HeroLook l, Vector3 target, float reach, float left, ref Vector3 dir)
        {
            Vector3 at = l.Avatar.transform.position;
            Vector3 to = target - at; to.y = 0f;
            float gap = to.magnitude - reach;
            // When the target is almost directly under the avatar, dir keeps its last value so the
            // facing does not flip.
            if (to.sqrMagnitude > 0.01f) { dir = to.normalized; }
            // Example: gap 6 with 0.2 s left asks for 30 units/s, inside the 6 to 32 clamp; at a
            // 0.016 s frame that is 0.48. Taking the minimum with gap stops overshoot, and the
            // 0.02 floor on left avoids dividing by zero or near it.
            float step = gap <= 0f ? 0f : Mathf.Min(gap, Mathf.Clamp(gap / Mathf.Max(0.02f, left), 6f, 32f) * Time.deltaTime);
            SxKit.Put(l, SxKit.G(at + dir * step), dir);
        }
    }

    /// <summary>
    /// Combo 504: N throws a Rasenshuriken at a crowd's centre, S ignites it, and a separate
    /// coroutine deals burning damage where it lands.
    /// </summary>
    public class SxBlaze : SxCombo
    {
        public override int Id { get { return 504; } }
        public override string Name { get { return "Blaze Release: Rasenshuriken"; } }
        public override float Seconds { get { return 4.4f; } }
        public override float CdMin { get { return 22f; } }
        public override float CdMax { get { return 28f; } }
        public override bool Phases(SxPair p) { return p.NOne; }

        public override bool Check(SxPair p, bool forced, out SxPlan plan)
        {
            plan = null;
            // Several at once, in sight of both of them.
            Vector3 eye = p.SArmoured ? p.S.Susanoo.Bone(3) : p.S.Avatar.HeadPos;
            // count is filled by SxKit.Crowd; a candidate must be visible from both N's chest and
            // eye.
            Unit best = SxKit.Crowd(p, p.NPos, 10f, 40f, 6f, out int count, u => SxKit.Clear(p.N.Avatar.ChestPos, Combat.Chest(u)) && SxKit.Clear(eye, Combat.Chest(u)));
            // Fewer than three, or no pick at all, ends here unless forced; when forced, a pick
            // from a small crowd is kept.
            if (!best || count < 3) { if (!forced) { return false; } }
            if (!best) { best = SxKit.Nearest(p, p.NPos, 60f, null); }
            if (!best) { return false; }
            plan = new SxPlan() { Target = best, Point = SxKit.Centre(p, Combat.Pos(best), 6f), Count = count };
            return true;
        }

        public override IEnumerator Play(SxRun r)
        {
            SnLook N = r.N; SsLook S = r.S;
            SxClock c = new SxClock();
            Vector3 at = r.Plan.Point;
            SnShuriken sh = null;
            bool thrown = false;
            // Undo destroys the shuriken only before the throw; after it, Fly bursts it.
            r.Undo.Add(delegate { if (sh && !thrown) { UnityEngine.Object.Destroy(sh.gameObject); } });

            SxKit.Track(c, SxKit.On(N), 0f, "sx_blaze_sn", SxKit.St("sn_rshuriken_form", 0.4f, "form"), SxKit.St("sn_rshuriken_throw", 1.8f, "throw"), SxKit.St(SnLook.Has("sn_idle", "nr_idle"), 2.9f, null, 1f, 0.3f));
            // The armoured track drives the Susanoo through SxKit.Rider and has no idle step at
            // the end.
            if (r.P.SArmoured) { SxKit.Track(c, SxKit.Rider(() => S.Susanoo), 0f, "sx_blaze_ss", SxKit.St("ss_amaterasu", 2.3f, "ignite")); }
            else { SxKit.Track(c, SxKit.On(S), 0f, "sx_blaze_ss", SxKit.St("ss_amaterasu", 2.3f, "ignite"), SxKit.St("ss_idle", 3.4f, null, 1f, 0.3f)); }

            c.At(0f, delegate
            {
                SxKit.Face(N, at); SxKit.Face(S, at);
                N.Emote("focus", 2f); S.Emote("focus", 2.5f);
                N.Glow(3);
                // A low look up at him, the way the throw reads.
                Vector3 dir = SxKit.Dir(N.Avatar.transform.position, at, Vector3.forward);
                r.Cam.Shot(N.Avatar.transform.position - dir * 5f + Vector3.Cross(Vector3.up, dir) * 3f + Vector3.up * 1.6f, N.Avatar.ChestPos + dir * 4f, 52f, true);
            });
            // The orb is brought to the palm first.
            c.At(0.2f, delegate { SxFoot.OrbToPalm(r, N, 0.2f); });
            c.At(0.4f, delegate
            {
                Transform palm = SxFoot.Palm(N);
                if (!palm) { return; }
                sh = SnShuriken.Make(palm, SxFoot.PalmOffset, 0.9f);
                sh.Grow(1.4f);
                NrFx.HandLines(palm, 1.3f, new Color(1f, 0.84f, 0.32f));
                SxSfx.Pick(N.Avatar.ChestPos, 1f, "sn_rshuriken_form", "nr_rshuriken_form");
                r.Go(SxKit.Tremor(N.Avatar.transform.position, 1.4f, 5f, 1f));
            });
            c.At(1.8f, delegate
            {
                // If no palm was found at 0.4 s, sh is null: nothing is thrown and thrown stays
                // false.
                if (!sh) { return; }
                thrown = true;
                Vector3 from = sh.Position, to = at + Vector3.up * 1f;
                float dist = (to - from).magnitude;
                // Examples: 22 units flies at 20/s for 1.1 s; 5 units hits the 10/s floor and
                // takes 0.5 s; 50 units is capped at 36/s and takes about 1.39 s. dist / speed is
                // handed to Fly as the flight time.
                float speed = Mathf.Clamp(dist / 1.10f, 10f, 36f);
                SxSfx.Pick(from, 1f, "sn_rshuriken_throw", "nr_whoosh_l");
                sh.Release((to - from).normalized * speed);
                // The shuriken flies on its own; this waits for it to land and deals the blast.
                SxRun.Tail(Fly(r, sh, from, to, dist / speed));
                N.Emote("shout", 1f);
                Vector3 side = Vector3.Cross(Vector3.up, (to - from).normalized);
                r.Cam.Shot(Vector3.Lerp(from, to, 0.4f) + side * 14f + Vector3.up * 4f, Vector3.Lerp(from, to, 0.7f), 56f, false, 2.5f);
            });
            // Amaterasu, over whatever is burning.
            c.At(2.2f, delegate { S.Emote("mangekyo", 1.2f); SxSfx.Exact(S.Avatar.HeadPos, 0.9f, "ss_eye_flash", "md_third_eye"); });
            c.At(2.3f, delegate
            {
                // Ignition needs the shuriken to still exist at 2.3 s, which is 0.5 s after the
                // throw; shorter flights may already have burst by then.
                if (!sh) { return; }
                SxSfx.Pick(sh.Position, 1f, "sx_blaze_ignite");
                SxFx.BlazeIgnite(sh.transform);
                // BleedUntil is set 6 s ahead from the moment of ignition.
                if (S.Avatar) { S.BleedUntil = Time.time + 6f; }
            });
            c.At(3.6f, delegate { N.Glow(0); N.Emote("grin", 1.2f); });
            yield return c.Run(Seconds, null);
        }

        static IEnumerator Fly(SxRun r, SnShuriken sh, Vector3 from, Vector3 to, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // If the shuriken is gone by landing time, the aimed point is used instead.
            Vector3 at = sh ? sh.Position : to;
            Vector3 ground = SxKit.G(at);
            if (sh) { sh.Burst(); }
            // If Selbezo's unit is missing, Sasuke's is credited with the damage.
            Unit by = r.NU ? r.NU : r.SU;
            SxSfx.Big(r, ground, 1f, "sx_blaze_impact", false, null);
            SxFx.BlazeImpact(ground, 8f, 1f);
            SxKit.Crater(CraterKind.ShockRing, ground, 6f, 2f, default);
            SxKit.Weight(ground, 0.08f, 22f, true);
            // Four pulses of damage; each one hit is set burning once.
            var burnt = new HashSet<Unit>();
            // Four pulses 0.25 s apart; a unit inside the radius for all four takes 475 each time,
            // up to 1900. The last argument to Hurt is 3 or 2 at even odds.
            for (int k = 0; k < 4; k++)
            {
                foreach (Unit u in Combat.EnemiesIn(by, ground, 8f)) if (Combat.Alive(u))
                {
                    Vector3 d = Combat.Pos(u) - ground; d.y = 0f;
                    if (!SxKit.Hurt(by, u, 475f, d, UnityEngine.Random.value < 0.5f ? 3 : 2))
                    {
                        // burnt makes Burn happen once per unit across all pulses, credited to
                        // r.SU when it exists, otherwise to by.
                        if (burnt.Add(u)) { SsJutsu.Burn(u, r.SU ? r.SU : by, 6f); }
                    }
                }
                yield return new WaitForSeconds(0.25f);
            }
            // The final push comes after all four pulses and only when there is a unit to credit
            // it to.
            if (by) { SxKit.Push(by, ground, 0f, 10f, 20f, 8f); }
        }
    }
}
