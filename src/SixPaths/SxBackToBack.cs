using System.Collections;
using System.Linq;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.SixPaths
{
    // Back to Back — Susanoo swaps in right behind the other, they stand back
    // to back, and everything around them is hit and thrown outward at once.
    public class SxBackToBack : SxCombo
    {
        const float Radius = 8f;

        public override int Id => 508;
        public override string Name => "Back to Back";
        public override float Seconds => 3.2f;
        public override float CdMin => 18f;
        public override float CdMax => 24f;
        public override bool Phases(SxPair p) => p.NOne && p.SOne;

        public override bool Check(SxPair p, bool forced, out SxPlan plan)
        {
            plan = null;
            // The pair must be within 14 of each other unless forced.
            if (SxKit.Flat(p.NPos, p.SPos) > 14f && !forced) return false;
            int n = SxKit.CountNear(p, p.Mid, Radius - 1f);
            int a = SxKit.CountNear(p, p.NPos, 4f), b = SxKit.CountNear(p, p.SPos, 4f);
            // Needs six foes near the middle, or at least three close to each hero; forcing skips
            // this.
            if (n < 6 && (a < 3 || b < 3) && !forced) return false;
            // Count takes the larger of the middle count and the two per-hero counts together.
            plan = new SxPlan { Point = p.NPos, Count = Mathf.Max(n, a + b) };
            return true;
        }

        public override IEnumerator Play(SxRun r)
        {
            var N = r.N; var S = r.S; var clk = new SxClock();
            var center = N.Avatar.transform.position;
            // Gathered at 1 past Radius, a little wider than the hit radius used later.
            var foes = r.P.Foes.Where(e => Combat.Alive(e)
                && SxKit.Flat(center, Combat.Pos(e)) < Radius + 1f).ToList();
            var threat = Vector3.zero;
            foreach (var e in foes) threat += SxKit.Dir(center, Combat.Pos(e), Vector3.zero);
            // Faces the sum of the directions to nearby foes; if they cancel out or there are
            // none, it keeps Selbezo's current yaw.
            var fwd = threat.sqrMagnitude > 0.01f
                ? new Vector3(threat.x, 0, threat.z).normalized
                : Quaternion.Euler(0, N.AvatarYaw, 0) * Vector3.forward;
            float yawN = 0, yawS = 0;
            bool own = SxKit.Has("sx_back_sn") && SxKit.Has("sx_back_ss");

            // Susanoo swaps in just behind, facing the other way; coming from
            // further off, he leaves a stone where he stood.
            clk.At(0f, () =>
            {
                SxKit.Put(N, center, fwd);
                var from = S.Avatar.transform.position;
                // 0.6 behind the centre puts Susanoo right at Selbezo's back.
                var spot = SxKit.Stand(center - fwd * 0.6f);
                SxSfx.Pick(spot, 0.9f, "ss_swap", "md_limbo_summon");
                SsFx.Swap(from + Vector3.up * 1.1f, spot + Vector3.up * 1.1f);
                // A stone is left only when he moved more than 1.5 to get there.
                if (SxKit.Flat(from, spot) > 1.5f) SxKit.Stone(from + Vector3.up * 0.6f, fwd);
                SsSwap.Place(S, spot, -fwd);
                // Yaws are read after placement, as the starting point for the spin.
                yawN = N.AvatarYaw; yawS = S.AvatarYaw;
                N.Emote("determined", 1.4f);
                S.Emote("smirk", 1.4f);
                var right = Vector3.Cross(Vector3.up, fwd);
                r.Cam.Shot(center + right * 7f + fwd * 2f + Vector3.up * 2.2f,
                    center + Vector3.up * 1.1f, 52f, true, 6f, 80f);
            });

            // Own stances for both when they exist, otherwise one-shots on each.
            SxKit.Track(clk, own ? SxKit.Act(N) : SxKit.On(N), 0, "sx_back_sn",
                SxKit.St("sn_shield", 0.05f), SxKit.St("sn_kick_spin", 0.6f, null, 0.72f),
                SxKit.St("sn_arms_throw", 1.4f, "extend"),
                SxKit.St(SnLook.Has("sn_idle", "nr_idle"), 2.4f, null, 1f, 0.3f));
            SxKit.Track(clk, own ? SxKit.Act(S) : SxKit.On(S), 0, "sx_back_ss",
                SxKit.St("ss_ameno_appear", 0.05f),
                // The lightning bursts on the throw.
                SxKit.St("ss_chidori_current", 1.4f, "burst"),
                SxKit.St("ss_idle", 2.4f, null, 1f, 0.3f));
            clk.At(1.25f, () => SxSfx.Big(r, center, 1f, "sx_back_to_back", true));
            clk.At(1.4f, () =>
            {
                r.Keep(SxFx.BackToBack(center, fwd, Radius));
                // Chidori Current runs along Susanoo's spine bone.
                var sus = S.Avatar.B[1];
                if (sus) SsFx.ChidoriCurrent(sus, 5.5f, 0.5f);
                // A shock ring at the centre.
                SxKit.Crater(CraterKind.ShockRing, SxKit.G(center), 5f, 1.6f);
                foreach (var e in Combat.EnemiesIn(r.NU, center, Radius))
                {
                    if (!Combat.Alive(e)) continue;
                    var imp = SxKit.Dir(center, Combat.Pos(e), Random.insideUnitSphere);
                    // Credit goes to whichever of the two faces that side.
                    var who = Vector3.Dot(imp, fwd) >= 0f ? r.NU : r.SU;
                    // Only foes that the hit does not finish are thrown and numbed.
                    if (!SxKit.Hurt(who, e, 1400f, imp, 0, false))
                    {
                        SxKit.Throw(e, who, imp, 30f, 9f, 10f);
                        SxFoot.NumbLater(e, 0.8f, 1.2f);
                    }
                }
                SxKit.Weight(center, 0.08f, 18f, true, 45f);
                SxKit.Flash(center, SxKit.GoldFlash, 0.04f, 0.25f, 45f);
                r.Cam.Shot(center + Vector3.Cross(Vector3.up, fwd) * 14f + Vector3.up * 5f,
                    center + Vector3.up * 1f, 60f, true, 6f, 80f);
            });
            clk.At(2.4f, () =>
            {
                N.Emote("grin", 1.0f);
                S.Emote("smirk", 1.0f);
            });

            yield return clk.Run(Seconds, t =>
            {
                // Without own stances, both turn a full circle together across the throw.
                if (own || t < 0.6f || t > 1.27f) return;
                float u = (t - 0.6f) / 0.67f;
                // Smoothstep over one turn: at u = 0.5 it gives 180°, starting and ending at rest.
                float a = 360f * u * u * (3f - 2f * u);
                N.AvatarYaw = yawN + a;
                S.AvatarYaw = yawS + a;
            });
        }
    }
}
