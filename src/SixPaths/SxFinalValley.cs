using System.Collections;
using System.Linq;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.SixPaths
{
    // Final Valley Barrage — Ixrora drawn and fired, and a struck valley.
    // Kurama's ball and Susanoo's arrow charge together, leave at the same moment
    // and land on a boss or the biggest crowd in range.
    public class SxFinalValley : SxCombo
    {
        public override int Id => 507;
        public override string Name => "Final Valley Barrage";
        public override float Seconds => 8f;
        public override bool Once => true;
        public override bool Phases(SxPair p) => p.NRiding && p.SComplete;
        public override bool Keep(SxRun r) => r.N.Kurama && r.S.Susanoo;

        const float Fire = 5f;
        /// <summary>
        /// Land minus Fire is the flight time handed to the shots, so the blast at Land lines up
        /// with their arrival.
        /// </summary>
        const float Land = 5.6f; // 0.6s from the launch frame to the void

        // A boss at range or a crowd of eight or more; forced, the nearest foe will do.
        public override bool Check(SxPair p, bool forced, out SxPlan plan)
        {
            plan = null;
            Vector3 c = p.Mid;
            int n;
            var pack = SxKit.Crowd(p, c, 20f, 90f, 15f, out n);
            var boss = p.Foes
                .Where(e => Combat.Alive(e) && SxKit.MaxHp(e) >= 5000f
                            && SxKit.Flat(c, Combat.Pos(e)) >= 20f && SxKit.Flat(c, Combat.Pos(e)) <= 90f)
                .OrderByDescending(SxKit.MaxHp).FirstOrDefault();
            // A crowd of eight or more takes priority over any boss, so the boss is dropped here.
            if (n >= 8) boss = null;
            // Without a full crowd, a boss is needed unless forced; forced with nothing at range
            // falls back to the nearest foe within 120.
            if (!pack || n < 8)
                if (!boss && !forced) return false;
            // Order of choice is boss, then the crowd pick, then the nearest foe; any of them can
            // be missing.
            var t = boss ? boss : pack ? pack : SxKit.Nearest(p, c, 120f);
            if (!t) return false;
            plan = new SxPlan { Target = t, Count = n,
                Point = boss ? SxKit.G(Combat.Pos(boss)) : SxKit.Centre(p, Combat.Pos(t), 15f) };
            return true;

        }

        public override IEnumerator Play(SxRun r)
        {
            var N = r.N; var S = r.S; var clk = new SxClock();
            var to = r.Plan.Point;
            var pos = r.P.Mid;
            var f = SxKit.Dir(pos, to, Vector3.forward);
            var side = Vector3.Cross(Vector3.up, f);
            var mid = SxKit.G(Vector3.Lerp(pos, to, 0.45f));

            r.KaTurn = 220f; r.SuTurn = 220f;
            SxKit.Track(clk, SxKit.On(() => N.Kurama), 0, "ka_sx_final",
                SxKit.St("ka_roar", 0, null, 0.8f, 0.1f), SxKit.St("ka_bijudama", Fire, "fire"));
            SxKit.Track(clk, SxKit.On(() => S.Susanoo), 0, "su_sx_final",
                SxKit.St("su_cb_ixrora", Fire, "release"));
            SxKit.Track(clk, SxKit.Rider(() => N.Kurama), 0, "sx_final_sn",
                SxKit.St("sn_avatar_raise", Fire, "throw"));
            SxKit.Track(clk, SxKit.Rider(() => S.Susanoo), 0, "sx_final_ss",
                SxKit.St("ss_ixrora", Fire, "release"));

            // Both face the target from 0s while the storm gathers over Susanoo.
            clk.At(0f, () =>
            {
                SxKit.Face(N, to); SxKit.Face(S, to);
                N.Emote("shout", Fire);
                S.Emote("mangekyo", Fire);
                if (S.Susanoo) SsFx.StormClouds(S.Susanoo.transform.position + f * 6f, 42f, Seconds);
                r.Cam.Shot(pos - f * 34f + side * 18f + Vector3.up * 6f,
                    pos + f * 18f + Vector3.up * 10f, 62f, true, 3f, 120f);
                // The drawn arrow is kept aimed until just after the launch.
                var aim = SxArrowAim.On(() => S.Susanoo, Fire + 0.2f);
                // Removed by the run's undo list so an interrupted combo leaves no aim object
                // behind.
                r.Undo.Add(() => { if (aim) Object.Destroy(aim.gameObject); });
            });

            // The charge: a held effect between Kurama and Susanoo, a mark at the
            // target and the ground shaking.
            clk.At(1f, () =>
            {
                SxSfx.Exact(pos, 1f, "sx_final_charge");
                // Held from 1s to Fire, so it lasts Fire - 1 = 4s and ends on the launch.
                r.Keep(SxFx.FinalCharge(N.Kurama, S.Susanoo, mid, Fire - 1f, true));
                // The target mark runs Land - 1 = 4.6s, from 1s up to the impact.
                NrUltimate.Charge(to, Land - 1f, SxTones.Fused, 7f);
                r.Go(Tension(pos, mid, Fire - 1f));
            });
            clk.At(3.4f, () => r.Cam.Shot(
                pos - f * 12f + side * 26f + Vector3.up * 2f,
                pos + Vector3.up * 9f, 58f, true, 2f, 120f));

            // The launch: both shots leave from their stances' event points.
            clk.At(Fire, () =>
            {
                var kv = N.Kurama; var su = S.Susanoo;
                Vector3 mouth;
                // The mouth falls back in order: above the pair if the body is gone, the stance's
                // fire event, a mouth offset on bone 2, then a fixed point on the body.
                if (!kv || !kv.Body) mouth = pos + Vector3.up * 8f;
                else if (SxKit.EvAt("ka_sx_final", "fire", out _, 0))
                    mouth = kv.EventPoint("ka_sx_final", "fire", Vector3.zero);
                else if (kv.Body.B[2]) mouth = kv.Body.B[2].TransformPoint(SnContent.Mouth);
                else mouth = kv.Point(new Vector3(0f, 1.3f, 1.3f));
                // Susanoo's release point uses the combo clip when it is loaded, otherwise the
                // plain Ixrora clip; without Susanoo it sits 12 above the pair.
                var rel = su
                    ? su.EventPoint(SxKit.Has("su_sx_final") ? "su_sx_final" : "su_cb_ixrora", "release",
                        new Vector3(0.08f, 1.88f, 0.07f))
                    : pos + Vector3.up * 12f;

                SxSfx.Big(r, pos, 1f, "sx_final_fire", false);
                SxFx.FinalShots(mouth, rel, to + Vector3.up, Land - Fire);
                if (kv) FxLib.Spawn("dust_ring", kv.transform.position, 4f);
                ScreenFx.Shake(pos, 20f);

                // Pull out so the shaft reads going in and the valley going up.
                r.Cam.Shot(to - f * 46f + side * 32f + Vector3.up * 18f,
                    to + Vector3.up * 5f, 64f, true, 3f, 150f);
            });

            // Impact.
            clk.At(Land, () =>
            {
                var self = r.NU;
                // Outer-ring hits are credited to Susanoo's unit when there is one, otherwise to
                // the same unit as the core.
                var kuraFoe = r.SU ? r.SU : r.NU;
                SxSfx.Big(r, to, 1f, "sx_final_blast", true);
                SxSfx.Pick(to, 0.7f, "nr_crater_l");
                SxFx.FinalValley(to, 1f);
                SxKit.Crater(CraterKind.Giant, to, 14f, 4f);
                for (int i = 0; i < 4; i++)
                {
                    var d = Quaternion.Euler(0f, i * 90f + Random.Range(-20f, 20f), 0f) * f;
                    SxKit.Crater(CraterKind.Fragments, SxKit.G(to + d * 16f), 8f, 3f);
                }
                // Copied to a list first, since hits during the loop can change who is counted as
                // an enemy.
                foreach (var e in Combat.EnemiesIn(self, to, 30f).ToList())
                {
                    if (!Combat.Alive(e)) continue;
                    // Distance is measured flat, so height does not move a foe between the core
                    // and the outer ring.
                    var imp = Combat.Pos(e) - to; imp.y = 0f;
                    // Within 14 of the target a foe takes 9000 with an upward lift; from 14 to 30
                    // it takes 3500 pushed outward.
                    if (imp.magnitude <= 14f)
                        SxKit.Hurt(self, e, 9000f, imp + Vector3.up, 0, true);
                    else
                        SxKit.Hurt(kuraFoe, e, 3500f, imp, 0, false);
                }
                SxKit.Push(self, to, 0f, 50f, 50f, 18f);
                SxKit.Weight(to, 0f, 45f, false, 150f);
                r.Cam.Shake(0.8f, 1.4f);
                Finale.Hold(5f);
            });
            clk.At(Land + 0.6f, () => SxSfx.Pick(to, 1f, "nr_debris"));
            clk.At(Land + 1.2f, () => { N.Emote("grin", 1.2f); S.Emote("smirk", 1.2f); });

            yield return clk.Run(Seconds);
        }

        // Charging tension: a growing shake, rising debris and late flashes.
        static IEnumerator Tension(Vector3 pos, Vector3 mid, float seconds)
        {
            float t = 0f;
            while (t < seconds)
            {
                // a runs from 0 to 1 over the charge; the shake grows as its square, from 2 up to
                // 14.
                float a = t / seconds;
                ScreenFx.Shake(pos, 2f + 12f * a * a);
                if (Random.value < 0.3f)
                    MoveKit.Debris(mid + Random.insideUnitSphere * 20f, Vector3.up,
                        2, 2f + 3f * a, 0.14f);
                // Flashes appear only in the last 60% of the charge.
                if (a > 0.4f && Random.value < 0.05f)
                    SxKit.Flash(pos, new Color(0.8f, 0.85f, 1f, 0.22f), 0.02f, 0.12f, 110f);
                yield return null; t += Time.deltaTime;
            }
        }
    }

    // Keeps the drawn arrow pointed at the bow's rest position while both are
    // shown, then resets it. Runs late so it writes after the rig has posed.
    [DefaultExecutionOrder(31000)]
    public class SxArrowAim : MonoBehaviour
    {
        static readonly Vector3 Rest = new Vector3(-0.02f, 0f, 0.035f);
        System.Func<BigAvatar> su;
        float until;
        Transform arrow;
        string prop = "ixrora_arrow";

        public static SxArrowAim On(System.Func<BigAvatar> su, float seconds,
            string prop = "ixrora_arrow")
        {
            var a = new GameObject("JJK_sx_arrow_aim").AddComponent<SxArrowAim>();
            a.su = su; a.until = Time.time + seconds; a.prop = prop;
            return a;
        }

        // Gone once the time is up or the body is; otherwise the arrow points
        // from where it is to the bow's rest position.
        void LateUpdate()
        {
            var s = su?.Invoke();
            var body = s ? s.Body : null;
            // Also removes itself once Susanoo or his body is gone, so a stale closure does
            // nothing.
            if (Time.time > until || !body)
            {
                Destroy(gameObject);
                return;
            }
            var a = body.PropTransform(prop);
            var bow = body.PropTransform("bow");
            // Skipped while either prop is hidden, but the timer still runs out.
            if (!a || !bow || !a.gameObject.activeInHierarchy || !bow.gameObject.activeInHierarchy)
                return;
            // Remembered so OnDestroy resets only an arrow that was actually turned.
            arrow = a;
            var dir = bow.TransformPoint(Rest) - a.position;
            // Below a length of 0.01 the direction would be unstable, so the last rotation is
            // kept.
            if (dir.sqrMagnitude > 0.0001f) a.rotation = Quaternion.LookRotation(dir, bow.forward);
        }

        void OnDestroy()
        {
            // Resets to local identity, dropping the aim once the window or the body ends.
            if (arrow) arrow.localRotation = Quaternion.identity;
        }
    }
}
