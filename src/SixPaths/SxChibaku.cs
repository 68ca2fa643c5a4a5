/*
 * Runs a two-character combo that seals one chosen foe and up to nine nearby foes into a rising
 * moon over eight seconds. Check picks the target; Play schedules timed actions on an SxClock and
 * gives it a per-frame callback that moves both characters and the lifted bodies. The scheduled
 * actions and the per-frame callback share locals: the grounded spot, fwd, the held target, the
 * moon, the other lifted bodies and the sealedAll flag. SealAll can be reached from the moon
 * launch, the undo list, the 7.5s action and the end of Play, and the flag makes only the first
 * call seal anything.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.SixPaths
{
    public class SxChibaku : SxCombo
    {
        /// <summary>
        /// MoonUp is the moon centre's height above the target's ground spot. MoonR becomes the
        /// moon radius and sets the launch crater radius (MoonR + 4 = 9) and the dust ring size
        /// (MoonR + 1 = 6).
        /// </summary>
        private const float MoonUp = 3f, MoonR = 5f;
        /// <summary>
        /// Only this many of the nearest extra foes are lifted into the moon; the others are hurt
        /// and thrown instead.
        /// </summary>
        private const int MaxBodies = 9;
        public override int Id { get { return 500; } }
        public override string Name { get { return "Six Paths: Chibaku Tensei"; } }
        public override float Seconds { get { return 8f; } }
        public override bool Once { get { return true; } }
        public override bool Phases(SxPair p) { return p.NOne && p.SOne; }

        /// <summary>
        /// Keeps the foe with the highest maxHealth among live foes within 30 flat units of both
        /// characters. Unforced, best starts at 1199, so only foes with maxHealth above 1199
        /// qualify; forced, it starts at -1, so any foe in range qualifies.
        /// </summary>
        public override bool Check(SxPair p, bool forced, out SxPlan plan)
        {
            plan = null;
            Unit pick = null;
            float best = forced ? -1f : 1199f;
            foreach (Unit u in p.Foes)
            {
                if (!Combat.Alive(u)) continue;
                Vector3 at = Combat.Pos(u);
                if (SxKit.Flat(p.NPos, at) > 30f) continue;
                if (SxKit.Flat(p.SPos, at) > 30f) continue;
                if (u.data.maxHealth > best) { best = u.data.maxHealth; pick = u; }
            }
            // A forced cast with nobody in range falls back to the nearest foe within 80 units of
            // the pair's midpoint.
            if (!pick && forced) pick = SxKit.Nearest(p, p.Mid, 80f);
            if (!pick) return false;
            plan = new SxPlan { Target = pick, Point = SxKit.G(Combat.Pos(pick)) };
            return true;
        }

        public override IEnumerator Play(SxRun r)
        {
            SnLook n = r.N;
            SsLook s = r.S;
            Unit target = r.Plan.Target;
            SxClock c = new SxClock();
            Vector3 nStart = n.Avatar.transform.position;
            Vector3 spot = r.Plan.Point;
            Vector3 fwd = SxKit.Dir(spot, nStart, -SxKit.Dir(nStart, spot, Vector3.forward));
            Vector3 offsetC;
            // Distance from the target at which the first character stops to touch it. It is 1.1
            // when the "sx_seal_sn" clip exists; otherwise it is the horizontal length of the
            // "touch" event offset plus 0.28, with 1.1 as the fallback.
            float touch = SxKit.Has("sx_seal_sn")
                ? 1.1f
                : SxKit.EvAt("sn_chakra_transfer", "touch", out offsetC, 0)
                    ? new Vector2(offsetC.x, offsetC.z).magnitude + 0.28f
                    : 1.1f;
            // The first character works along +fwd and the second along -fwd, so they end up on
            // opposite sides of the target. sSpot is replaced by the actual landing point at the
            // 0.6s swap.
            Vector3 nSpot = spot + fwd * touch;
            Vector3 nBack = spot + fwd * 7.1f;
            Vector3 sSpot = spot - fwd * 1.1f;
            Vector3 sBack = spot - fwd * 7.1f;
            Vector3 center = spot + Vector3.up * MoonUp;

            // These locals are written by the timed actions and read every frame by the Run
            // callback, so the order of the schedule matters.
            bool swapped = false;
            SxHeld held = null;
            SxMoon moon = null;
            List<SxHeld> others = new List<SxHeld>();
            bool sealedAll = false;

            float ns = n.Avatar.Scale;
            // Stand times line up with the hand-coded motion in the Run callback: the touch at
            // 1.2s, the retreat at 1.5s, the throw at 5.6s and the landing at 6.7s.
            SxKit.Track(c, SxKit.On(n), 0f, "sx_seal_sn", new SxStand[]
            {
                SxKit.St(SnLook.Has(new[] { "sn_takeoff", "nr_jump_up" }), 0f, null, 1.3f, 0.1f),
                SxKit.St(SnLook.Has(new[] { "sn_fly", "nr_jump_air" }), 0.32f, null, 1f, 0.15f),
                SxKit.St("sn_chakra_transfer", 1.2f, "touch", 1f, 0.1f),
                SxKit.St(SnLook.Has(new[] { "sn_fly", "nr_jump_air" }), 1.5f, null, 1f, 0.12f),
                SxKit.St(SnLook.Has(new[] { "sn_hover", "sn_fly" }), 1.85f, null, 1f, 0.3f),
                SxKit.St("sn_avatar_raise", 5.6f, "throw", 1f, 0.1f),
                SxKit.St(SnLook.Has(new[] { "sn_land", "nr_jump_land" }), 6.7f, "land", 1f, 0.1f),
                SxKit.St(SnLook.Has(new[] { "sn_idle", "nr_idle" }), 7.3f, null, 1f, 0.3f)
            });
            SxKit.Track(c, SxKit.On(s), 0f, "sx_seal_ss", new SxStand[]
            {
                SxKit.St("ss_ameno", 0.6f, "swap", 1f, 0.1f),
                SxKit.St("ss_ameno_appear", 0.6f, null, 1f, 0.1f),
                SxKit.St("ss_pull", 1.2f, "pull", 1f, 0.1f),
                SxKit.St("ss_dodge_back", 1.5f, null, 1f, 0.1f),
                SxKit.St("ss_kirin", 2.4f, "call", 0.8f, 0.1f),
                SxKit.St("ss_kirin", 5.6f, "call", 1f, 0.1f),
                SxKit.St("ss_idle", 7.2f, null, 1f, 0.3f)
            });

            c.At(0f, () =>
            {
                SxKit.Face(n, spot);
                SxKit.Face(s, spot);
                s.Emote("rinnegan", 2f);
                n.Emote("determined", 2f);
                SxSfx.Exact(s.Avatar.HeadPos, 0.9f, "ss_eye_flash", "md_third_eye");
                SxSfx.Pick(nStart, 0.8f, new[] { "md_lift_off" });
                SnFx.LiftOff(nStart);
                n.Glow(2);
            });
            c.At(0.30f, () => NR.Fx.SnFx.FlightTrail(n.Avatar.transform, 0.9f));
            c.At(0.555f, () => SxSfx.Pick(s.Avatar.ChestPos, 0.9f, new[] { "ss_swap", "md_limbo_summon" }));
            // Swaps the second character to the far side of the target's current ground, 1.1 units
            // behind it along fwd. Setting swapped lets the per-frame hop code move them from this
            // spot.
            c.At(0.6f, () =>
            {
                Vector3 near = s.Avatar.transform.position;
                Vector3 far = SxKit.Stand(TargetGround(target, spot) - fwd * 1.1f, ns);
                SsFx.Swap(near + Vector3.up * 1.1f, far + Vector3.up * 1.1f);
                SxKit.Stone(near + Vector3.up * 0.6f, fwd);
                SsSwap.Place(s, far, fwd);
                sSpot = far;
                swapped = true;
            });
            // Recomputes spot, the stand points and the moon centre from wherever the target
            // stands now, because it may have moved since Check.
            c.At(1.2f, () =>
            {
                spot = TargetGround(target, spot);
                nSpot = spot + fwd * touch;
                nBack = SxKit.Stand(spot + fwd * 7.1f, ns);
                sBack = SxKit.Stand(spot - fwd * 7.1f, ns);
                center = spot + Vector3.up * MoonUp;
                Vector3 nc = n.Avatar.B[9] ? n.Avatar.B[9].position : n.Avatar.ChestPos;
                Vector3 sc = s.Avatar.B[6] ? s.Avatar.B[6].position : s.Avatar.ChestPos;
                SxSfx.Exact(Combat.Alive(target) ? Combat.Chest(target) : spot, 1f, "sx_seal", null);
                r.Keep(SxFx.SealTouch(target, nc, sc));
                // The target is lifted only if it is still alive at the moment of the touch;
                // otherwise held stays null and every held branch is skipped.
                if (Combat.Alive(target))
                    held = SxHeld.Take(r, target, "v_lifted", n.Avatar.transform.position, 9f);
                SxKit.Weight(spot, 0.05f, 6f, false, 45f);
                SxKit.Flash(spot, SxKit.GoldFlash, 0.03f, 0.2f, 45f);
                r.Cam.Shot(spot + fwd * 2.6f + Vector3.Cross(Vector3.up, fwd) * 3.4f + Vector3.up * 0.5f,
                           spot + Vector3.up * 1.4f, 44f, true, 6f, 80f);
            });
            c.At(1.50f, () =>
            {
                n.Emote("shout", 1f);
                SxSfx.Pick(n.Avatar.ChestPos, 0.6f, new[] { "sn_whoosh_s", "nr_whoosh_s" });
            });
            c.At(1.60f, () =>
            {
                SxSfx.Exact(spot, 1f, "sx_moon_rise", null);
                moon = r.Keep(SxFx.Moon(spot, center, 9f, 4f));
                NrUltimate.Charge(center, 4f, SxTones.Fused, 4f);
                if (moon) moon.Radius = MoonR;
                r.Go(SxKit.Tremor(spot, 4f, 9f, 1.4f));
                // Takes live foes other than the target within 7 units of the spot, nearest first.
                // The first MaxBodies become lifted bodies, and any beyond that take 300 damage
                // and are thrown away from the spot.
                List<Unit> near = r.P.Foes
                    .Where(e => e != target && Combat.Alive(e) && SxKit.Flat(spot, Combat.Pos(e)) < 7f)
                    .OrderBy(e => SxKit.Flat(spot, Combat.Pos(e))).ToList();
                foreach (Unit u in near.Take(MaxBodies))
                {
                    SxHeld h = SxHeld.Take(r, u, "v_lifted", center, 9f);
                    if (h != null) others.Add(h);
                }
                foreach (Unit u in near.Skip(MaxBodies))
                {
                    SxKit.Hurt(r.NU, u, 300f, Combat.Pos(u) - spot, -1, false);
                    SxKit.Throw(u, r.NU, Combat.Pos(u) - spot, 20f, 8f, 10f);
                }
            });
            c.At(1.85f, () =>
            {
                Vector3 dir = Vector3.Cross(Vector3.up, fwd);
                r.Cam.Shot(spot + fwd * 24f + dir * 12f + Vector3.up * 3f, center, 58f, true, 3f, 80f);
                n.Emote("effort", 4f);
                s.Emote("focus", 4f);
            });
            c.At(4.6f, () => r.Cam.Shot(spot + fwd * 19f - Vector3.Cross(Vector3.up, fwd) * 9f + Vector3.up * 1.2f,
                                        center + Vector3.up * 4f, 62f, false, 2f, 80f));
            c.At(5.6f, () =>
            {
                SxSfx.Big(r, spot, 1f, "sx_moon_launch", true, null);
                SxSfx.Pick(spot, 0.6f, new[] { "nr_crater_l" });
                // Sealing is tied to the moon's launch callback and also added to the run's undo
                // list, so it still happens if the moon is missing or the run is undone.
                if (moon) moon.Launch(() => SealAll(r, held, others, ref sealedAll));
                r.Undo.Add(() => SealAll(r, held, others, ref sealedAll));
                SxKit.Crater(CraterKind.Fragments, spot, MoonR + 4f, 3.5f, default(Vector3));
                FxLib.Spawn("dust_ring", spot, MoonR + 1f);
                SxKit.Weight(spot, 0f, 30f, false, 45f);
                NrUltimate.Impact(spot, 4f, SxTones.Fused, 2, 0f, true);
                r.Cam.Shot(spot + fwd * 15f + Vector3.up * 0.8f, center + Vector3.up * 30f, 66f, true, 2.5f, 80f);
                r.Cam.Shake(0.5f, 1f);
                n.Emote("shout", 1.5f);
                n.Glow(3);
            });
            c.At(6.4f, () => n.Glow(2));
            // Backstop in case the launch callback has not fired by now; the flag stops double
            // sealing.
            c.At(7.5f, () => SealAll(r, held, others, ref sealedAll));
            c.At(7.6f, () => n.Glow(0));

            yield return c.Run(Seconds, t =>
            {
                // Before the touch, fwd and nSpot follow the live target each frame so the first
                // character's flight homes in on it.
                if (t < 1.2f && Combat.Alive(target))
                {
                    Vector3 g = TargetGround(target, spot);
                    fwd = SxKit.Dir(g, n.Avatar.transform.position, fwd);
                    nSpot = g + fwd * touch;
                }

                Vector3 nNow;
                if (t < 0.3f) nNow = nStart;
                else if (t < 1.2f)
                {
                    // Smoothstep flight with an arc. At t = 0.75, p = 0.5 and e = 0.5, so the
                    // character is halfway there and sin(π/2)·1.4 + 0.075 = 1.475 units up.
                    float p = (t - 0.3f) / 0.9f, e = p * p * (3f - 2f * p);
                    nNow = Vector3.Lerp(nStart, nSpot, e) + Vector3.up * (Mathf.Sin(p * Mathf.PI) * 1.4f + 0.15f * e);
                }
                else if (t < 1.5f) nNow = nSpot + Vector3.up * 0.15f;
                else if (t < 1.8f)
                {
                    // Ease-out retreat to nBack while rising from 0.15 to 1.5 units. The hover
                    // that follows bobs 0.12 around that height until 6.5s, then drops to the
                    // ground by 6.7s.
                    float e = (t - 1.5f) / 0.3f; e = 1f - (1f - e) * (1f - e);
                    nNow = Vector3.Lerp(nSpot, nBack, e) + Vector3.up * (0.15f + 1.35f * e);
                }
                else if (t < 6.5f) nNow = nBack + Vector3.up * (1.5f + 0.12f * Mathf.Sin(t * 3f));
                else if (t < 6.7f) nNow = nBack + Vector3.up * 1.5f * (1f - (t - 6.5f) / 0.2f);
                else nNow = nBack;
                SxKit.Put(n, nNow, t < 1.8f ? -fwd : SxKit.Dir(nNow, spot, -fwd));

                // After the swap, the second character hops back to sBack over 0.27s. The height
                // is 4·e·(1−e)·1.2, which peaks at 1.2 units when e = 0.5.
                if (swapped && t >= 1.5f && t < 1.77f)
                {
                    float e = (t - 1.5f) / 0.27f;
                    SxKit.Put(s, Vector3.Lerp(sSpot, sBack, 1f - (1f - e) * (1f - e)) + Vector3.up * 4f * e * (1f - e) * 1.2f, fwd);
                }
                else if (swapped && t >= 1.77f) SxKit.Put(s, sBack, fwd);

                // The held target is first raised to this point 4.36 units above the spot, and
                // from there it is pulled toward the moon.
                Vector3 nc = spot + Vector3.up * 4.36f;
                if (held != null && held.Alive && !sealedAll)
                {
                    Vector3 at;
                    if (t < 1.6f)
                    {
                        float l = Mathf.Clamp01((t - 1.2f) / 0.4f);
                        at = Vector3.Lerp(held.From, nc, l * l * (3f - 2f * l));
                    }
                    else at = moon && moon.Moon ? Vector3.Lerp(nc, moon.Moon.position, Gathered(t)) : Vector3.Lerp(nc, center, Gathered(t));
                    held.Anchor(at, Vector3.Cross(Vector3.up, fwd));
                    if (!held.Hidden && t > 4.4f) { BodyHide.Hide(held.U, 6f); held.Hidden = true; }
                }
                for (int i = 0; i < others.Count; i++)
                {
                    SxHeld h = others[i];
                    if (!h.Alive || sealedAll) continue;
                    // Without a moon, each frame picks a new random point 5 units from the centre.
                    Vector3 slot = moon ? moon.Slot(i, others.Count) : center + Random.onUnitSphere * 5f;
                    float g = Gathered(t);
                    Vector3 at = Vector3.Lerp(h.From, slot, g);
                    h.Anchor(at, (moon && moon.Moon ? moon.Moon.position : center) - at);
                    // A body is hidden once it is more than 92% gathered, which happens at about t
                    // ≈ 5.3.
                    if (!h.Hidden && g > 0.92f) { BodyHide.Hide(h.U, 6f); h.Hidden = true; }
                }
            });

            // Final backstop after the clock ends.
            SealAll(r, held, others, ref sealedAll);
        }
        /// <summary>
        /// Gather progress from 0 at t = 2 to 1 at t = 5.4. It is mostly cubic, so bodies drift
        /// slowly at first and then rush in; at t = 3.7, e = 0.5 and the result is 0.075 +
        /// 0.85·0.125 ≈ 0.18.
        /// </summary>
        private static float Gathered(float t) { float e = Mathf.Clamp01((t - 2f) / 3.4f); return 0.15f * e + 0.85f * e * e * e; }
        /// <summary>
        /// Uses the live target's grounded position, or the fallback once it has died.
        /// </summary>
        private static Vector3 TargetGround(Unit t, Vector3 fallback)
        {
            return Combat.Alive(t) ? SxKit.G(Combat.Pos(t)) : fallback;
        }

        /// <summary>
        /// Runs once per cast through the ref flag. The held target is sealed credited to r.NU and
        /// the other bodies to r.SU.
        /// </summary>
        private static void SealAll(SxRun r, SxHeld held, List<SxHeld> others, ref bool done)
        {
            if (done) return;
            done = true;
            if (held != null) SxKit.Seal(held.U, r.NU);
            foreach (SxHeld h in others) SxKit.Seal(h.U, r.SU);
        }

    }
}
