/*
 * Runs a combo in which the Kurama rider forms a spinning ball and the Susanoo fires an arrow into
 * it. The merged shot then becomes a ground pinwheel that ploughs toward a crowd and ends in a
 * burning dome. Check needs a crowd that both avatars can see, and Keep ends the combo if either
 * avatar is lost. Play schedules the ball, the arrow and the merge on an SxClock, and the
 * per-frame callback keeps the ball between Kurama's hands until release. The merge hands the
 * Plough coroutine to SxRun.Tail, and Plough moves the pinwheel, deals hits and runs the
 * end-of-path dome damage.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using NR;
using NR.Fx;
using NR.Hero;
using UnityEngine;
using ScorchFx = NR.Fx.SxFx;

namespace NR.SixPaths
{
    public class SxScorch : SxCombo
    {
        public override int Id { get { return 501; } }
        public override string Name { get { return "Scorch Release: Halo Hurricane Jet Black Arrow Style Zero"; } }
        public override float Seconds { get { return 5.5f; } }
        public override float CdMin { get { return 40f; } }
        public override float CdMax { get { return 50f; } }
        /// <summary>
        /// Only offered while the first character rides Kurama and the second is armoured in
        /// Susanoo.
        /// </summary>
        public override bool Phases(SxPair p) { return p.NRiding && p.SArmoured; }
        public override bool Keep(SxRun r)
        {
            return r.N.Kurama && r.S.Susanoo;
        }

        /// <summary>
        /// SxKit.Crowd is filtered to foes with a clear line from bone 3 of both avatars to their
        /// chest. Unforced, the cast needs a target and a count of at least 4. Forced, it accepts a
        /// smaller count, and with no crowd target it falls back to the nearest foe within 90
        /// units.
        /// </summary>
        public override bool Check(SxPair p, bool forced, out SxPlan plan)
        {
            plan = null;
            Vector3 mid = p.Mid;
            BigAvatar ka = p.N.Kurama;
            BigAvatar su = p.S.Susanoo;
            int n;
            Unit target = SxKit.Crowd(p, mid, 18f, 60f, 10f, out n,
                e => SxKit.Clear(ka.Bone(3), Combat.Chest(e)) && SxKit.Clear(su.Bone(3), Combat.Chest(e)));
            if (!target || n < 4)
            {
                if (!forced) return false;
            }
            if (!target) target = SxKit.Nearest(p, mid, 90f);
            if (!target) return false;
            // The plan's Point is the centre SxKit.Centre returns for the target's position with a
            // radius of 10, and Dir runs from the pair's midpoint toward that point. Count stores
            // the crowd size even when it is below 4 on a forced cast.
            Vector3 at = SxKit.Centre(p, Combat.Pos(target), 10f);
            plan = new SxPlan { Target = target, Point = at, Dir = SxKit.Dir(mid, at, Vector3.forward), Count = n };
            return true;
        }

        public override IEnumerator Play(SxRun r)
        {
            SnLook n = r.N;
            SsLook s = r.S;
            SxClock c = new SxClock();
            Vector3 mid = r.P.Mid;
            Vector3 dir = r.Plan.Dir;
            Vector3 crowd = r.Plan.Point;
            // The merge point is 12 units ahead of the pair along dir, grounded and then raised 5
            // units.
            Vector3 muzzle = SxKit.G(mid + dir * 12f) + Vector3.up * 5f;

            Transform hold = null;
            SnShuriken ball = null;
            SxRising rising = null;

            r.KaTurn = 320f;
            r.SuTurn = 320f;
            // All four stands fire their throw or release events at 2.60s, the same moment as the
            // scheduled release action.
            SxKit.Track(c, SxKit.On(() => n.Kurama), 0f, "ka_sx_scorch", new SxStand[]
            {
                SxKit.St("ka_rasenshuriken", 2.60f, "throw", 1f, 0.1f)
            });
            SxKit.Track(c, SxKit.On(() => s.Susanoo), 0f, "su_sx_scorch", new SxStand[]
            {
                SxKit.St("su_bow", 2.60f, "release", 1f, 0.1f)
            });
            SxKit.Track(c, SxKit.Rider(() => n.Kurama), 0f, "sx_scorch_sn", new SxStand[]
            {
                SxKit.St("sn_avatar_raise", 2.60f, "throw", 1f, 0.1f)
            });
            SxKit.Track(c, SxKit.Rider(() => s.Susanoo), 0f, "sx_scorch_ss", new SxStand[]
            {
                SxKit.St("ss_su_cmd_shoot", 2.60f, "shoot", 1f, 0.1f)
            });

            c.At(0f, () =>
            {
                SxArrowAim.On(() => s.Susanoo, 2.8999999f, "arrow");
                SxKit.Face(n, muzzle);
                SxKit.Face(s, muzzle);
                n.Emote("shout", 3f);
                s.Emote("mangekyo", 3f);
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                r.Cam.Shot(mid - dir * 26f + side * 14f + Vector3.up * 4f, muzzle + Vector3.up * 3f,
                           60f, true, 3f, 90f);
            });
            c.At(SxKit.Ev("ka_sx_scorch", "form", 0.4f, 0), () =>
            {
                hold = SxKit.Holder("scorch_ball", n.Kurama.transform.position, 8f);
                r.Keep(hold.gameObject);
                PlaceBall(n.Kurama, hold);
                ball = SnShuriken.Make(hold, Vector3.zero, 3.8f, false);
                // Grows over the gap between the "full" and "form" events, with a minimum of 0.5s.
                // With the default times, 1.6 − 0.4 gives 1.2s.
                ball.Grow(Mathf.Max(0.5f, SxKit.Ev("ka_sx_scorch", "full", 1.6f, 0) - SxKit.Ev("ka_sx_scorch", "form", 0.4f, 0)));
            });
            c.At(SxKit.Ev("ka_sx_scorch", "full", 1.6f, 0), () => { if (ball) ball.Hold(); });
            c.At(1f, () =>
            {
                SxSfx.Exact(mid, 1f, "sx_riser", null);
                r.Go(SxKit.Tremor(SxKit.G(mid), 1.6f, 14f, 1.3f));
                rising = r.Keep(ScorchFx.Rising(SxKit.G(mid), 14f, 1.6f, 24));
            });
            c.At(2.60f, () =>
            {
                BigAvatar su = s.Susanoo;
                Vector3 from = ball ? ball.Position : muzzle;
                Vector3 aim = su
                    ? su.EventPoint(SxKit.Has("su_sx_scorch") ? "su_sx_scorch" : "su_bow", "release", new Vector3(0.09f, 1.87f, 0.07f))
                    : muzzle;
                SxSfx.Pick(from, 1f, new[] { "sn_rshuriken_throw", "nr_whoosh_l" });
                SxSfx.Pick(aim, 1f, new[] { "ss_su_arrow_shot", "nr_whoosh_l" });
                // A velocity of (muzzle − from)/0.3 brings the ball to the muzzle in 0.3s, which
                // is when the 2.9s burst fires. Clearing hold stops the per-frame callback from
                // pulling it back to the hands.
                if (ball) { ball.Release((muzzle - from) / 0.3f); hold = null; }
                // The arrow is also timed to take about 0.3s, but its speed never goes below 20.
                SsFx.Arrow(aim, muzzle, Mathf.Max(20f, (muzzle - aim).magnitude / 0.3f), true, p => { }, 1f);
                if (rising) rising.Drop();
                ScreenFx.Shake(mid, 14f);
            });
            c.At(2.9f, () =>
            {
                if (ball) ball.Burst();
                AudioSource merge = SxSfx.Exact(muzzle, 1f, "sx_scorch_merge", null);
                r.Keep(ScorchFx.ScorchMerge(muzzle, dir));
                SxKit.Weight(muzzle, 0.06f, 16f, false, 45f);
                SxKit.Flash(muzzle, SxKit.PurpleFlash, 0.04f, 0.25f, 45f);
                SxPinwheel pin = ScorchFx.ScorchPinwheel(SxKit.G(muzzle), dir, 4f);
                // The pinwheel starts on the ground under the muzzle. Plough continues through
                // SxRun.Tail rather than the clock, so it can outlast the 5.5s combo.
                SxRun.Tail(Plough(r, pin, SxKit.G(muzzle), dir, crowd, merge));
            });
            c.At(4.2f, () =>
            {
                n.Emote("smirk", 1.5f);
                s.Emote("smirk", 1.5f);
            });

            yield return c.Run(Seconds, t =>
            {
                // Keeps the forming ball between Kurama's hands until it is released.
                if (hold && n.Kurama) PlaceBall(n.Kurama, hold);
            });
        }

        /// <summary>
        /// Puts the ball midway between bones 6 and 9, raised 0.25 times the avatar's scale. It
        /// does nothing if the avatar, its body or the transform is gone.
        /// </summary>
        private static void PlaceBall(BigAvatar k, Transform t)
        {
            if (!k || !k.Body || !t) return;
            Vector3 l = k.Bone(6), rt = k.Bone(9);
            t.position = (l + rt) * 0.5f + Vector3.up * 0.25f * k.Scale;
        }

        /// <summary>
        /// Damage is credited to the second character's unit, falling back to the first
        /// character's. The path stops early if the pinwheel is destroyed, but the dome still goes
        /// off at the planned end.
        /// </summary>
        private static IEnumerator Plough(SxRun r, SxPinwheel pin, Vector3 from, Vector3 dir, Vector3 crowd, AudioSource merge)
        {
            Unit by = r.SU ? r.SU : r.NU;
            float d0 = Vector3.Dot(crowd - from, dir);
            // The path length is the crowd's distance along dir if that lies between 2 and 40,
            // otherwise 40. At 22 units per second, a full 40-unit run takes about 1.8s.
            float len = d0 > 2f && d0 < 40f ? d0 : 40f;
            float speed = 22f;
            HashSet<Unit> hit = new HashSet<Unit>();
            float d = 0f;
            float nextCrater = 3f;
            int sounds = 0;
            while (d < len && pin)
            {
                d = Mathf.Min(len, d + speed * Time.deltaTime);
                Vector3 at = SxKit.G(from + dir * d);
                pin.transform.position = at;
                // The hit set gives each enemy only one pinwheel hit per cast. Hit sounds play
                // only for the first three.
                foreach (Unit e in Combat.EnemiesIn(by, at, 4.5f))
                {
                    if (!Combat.Alive(e) || !hit.Add(e)) continue;
                    Vector3 off = Combat.Pos(e) - at; off.y = 0f;
                    // Sideways knock direction that pushes each enemy out to whichever side of the
                    // path it stands on.
                    Vector3 spin = Vector3.Cross(Vector3.up, dir) * (Vector3.Dot(off, Vector3.Cross(Vector3.up, dir)) >= 0f ? 1f : -1f);
                    if (sounds++ < 3) SxSfx.Pick(Combat.Chest(e), 0.7f, new[] { "nr_punch_h" });
                    // Burn and throw are applied only when Hurt returns false.
                    if (!SxKit.Hurt(by, e, 900f, spin, 0, false))
                    {
                        SsJutsu.Burn(e, by, 4f);
                        SxKit.Throw(e, by, spin + dir * 0.3f, 18f, 7f, 10f);
                    }
                }
                // Gouge craters are left at 3, 9, 15 and so on, every 6 units along the path.
                if (d >= nextCrater)
                {
                    nextCrater += 6f;
                    SxKit.Crater(CraterKind.Gouge, at, 3f, 1.6f, dir);
                }
                yield return null;
            }
            Vector3 end = SxKit.G(from + dir * len);
            if (pin) pin.Burst();
            if (merge) Sfx.FadeOut(merge, 0.15f);
            SxSfx.Big(r, end, 1f, "sx_scorch_dome", true, null);
            ScorchFx.ScorchDome(end, 12f, 1.5f);
            SxKit.Crater(CraterKind.Giant, end, 10f, 3.5f, default(Vector3));
            SxKit.Weight(end, 0.12f, 28f, true, 45f);
            SxKit.Flash(end, SxKit.PurpleFlash, 0.05f, 0.3f, 45f);
            if (!r.Ended)
            {
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                // Flips the camera side so it stays on the side of the end point away from the
                // pair.
                if (Vector3.Dot(r.P.Mid - end, side) > 0f) side = -side;
                r.Cam.Shot(end - dir * 24f + side * 22f + Vector3.up * 9f, end + Vector3.up * 3f,
                           60f, true, 3f, 120f);
            }
            // Six ticks of 433.33 damage, 0.25s apart, within 12 units of the end point, adding up
            // to 2600. The burnt set limits the 6s burn to once per enemy.
            HashSet<Unit> burnt = new HashSet<Unit>();
            for (int i = 0; i < 6; i++)
            {
                foreach (Unit e in Combat.EnemiesIn(by, end, 12f))
                {
                    if (!Combat.Alive(e)) continue;
                    Vector3 off = Combat.Pos(e) - end; off.y = 0f;
                    if (!SxKit.Hurt(by, e, 433.33334f, off, Random.value < 0.5f ? 0 : 2, false) && burnt.Add(e))
                        SsJutsu.Burn(e, by, 6f);
                }
                yield return new WaitForSeconds(0.25f);
            }
            // A final push from the end point, as long as the credited unit still exists.
            if (by) SxKit.Push(by, end, 0f, 15f, 26f, 9f);
        }
    }
}
