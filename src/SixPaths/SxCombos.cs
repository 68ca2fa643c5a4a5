/*
 * Two paired combos, each built from a Check step and a Play step. Check reads the pair's state
 * and nearby foes, may fail unless forced, and returns an SxPlan with a target, a point and
 * sometimes a list of units. Play reads that plan from the run, schedules timed callbacks on an
 * SxClock and runs the clock for Seconds, updating any held orb on each tick. Callbacks share
 * captured locals such as the shuriken and its holder, and any shuriken still alive when the run
 * is undone is destroyed through r.Undo.
 */
namespace NR.SixPaths;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

/// <summary>
/// Swaps up to six small foes into a cluster of spots ahead of N, then throws a shuriken that
/// bursts over the cluster.
/// </summary>
public class SxSetup : SxCombo
{
    public override int Id => 505;
    public override string Name => "Amenotejikara Setup";
    public override float Seconds => 4f;
    public override float CdMin => 24f;
    public override float CdMax => 30f;
    /// <summary>
    /// Time of the third ss_ameno step. The last swap tick falls at 1 + 4/15 ≈ 1.267 s, just before
    /// it.
    /// </summary>
    const float LastSwap = 1.27f;

    /// <summary>
    /// Requires S in the SOne state and N either in NOne or riding.
    /// </summary>
    public override bool Phases(SxPair p) => p.SOne && (p.NOne || p.NRiding);

    /// <summary>
    /// Fails without a crowd of at least 3 small foes unless forced. When forced, it falls back to
    /// the nearest foe farther than 6 flat units from N.
    /// </summary>
    public override bool Check(SxPair p, bool forced, out SxPlan plan)
    {
        plan = null;
        // The filter keeps only foes whose scale is under 2.4. The same limit is reused when
        // building Units, so large foes are never swapped.
        var t = SxKit.Crowd(p, p.NPos, 14f, 45f, 6f, out var n, e => NR.Abilities.Slashes.ScaleOf(e) < 2.4f);
        if (!t || n < 3) { if (!forced) return false; }
        if (!t) t = SxKit.Nearest(p, p.NPos, 70f, e => SxKit.Flat(p.NPos, Combat.Pos(e)) > 6f);
        if (!t) return false;
        var at = SxKit.Centre(p, Combat.Pos(t), 6f);
        plan = new SxPlan { Target = t, Point = at, Count = n };
        // Up to six live, small foes within 6.5 of the centred point, nearest first. The swap loop
        // in Play handles six indices at most.
        plan.Units = p.Foes.Where(e => Combat.Alive(e) && NR.Abilities.Slashes.ScaleOf(e) < 2.4f && SxKit.Flat(at, Combat.Pos(e)) <= 6.5f)
            .OrderBy(e => SxKit.Flat(at, Combat.Pos(e))).Take(6).ToList();
        // Lead shifts the clock so the Kurama throw event still lands at throwAt. With the default
        // event time, Lead is 2.6 - 1.67 = 0.93 and the act starts at clock time -0.93.
        if (p.NRiding && SxKit.Has("ka_rasenshuriken"))
            plan.Lead = Mathf.Max(0f, SxKit.Ev("ka_rasenshuriken", "throw", 2.6f) - 1.67f);
        return true;
    }

    public override IEnumerator Play(SxRun r)
    {
        var N = r.N; var S = r.S;
        var riding = r.P.NRiding;
        // The clock starts at -Lead, so callbacks scheduled at negative times, such as the opening
        // and the Kurama act, still fire.
        var c = new SxClock { T = -r.Lead };
        var far = r.Plan.Point;
        var nPos = riding ? N.Kurama.transform.position : N.Avatar.transform.position;
        var fwd = SxKit.Dir(nPos, far, Vector3.forward);
        // Q is the grounded swap centre, 16 units ahead of N when riding and 8 on foot.
        var Q = SxKit.G(nPos + fwd * (riding ? 16f : 8f));
        var side = Vector3.Cross(Vector3.up, fwd);
        float throwAt = riding ? 1.67f : 1.4f;
        // The shuriken is released at throwAt and bursts 0.25 s later. That matches its release
        // velocity, which covers the distance in 0.25 s.
        float cast = throwAt + 0.25f;
        SnShuriken sh = null;
        Transform hold = null;
        var thrown = false;
        var units = r.Plan.Units.Where(Combat.Alive).ToList();
        // Destroys the shuriken on undo only if it was never thrown. After release, the shuriken
        // handles its own burst.
        r.Undo.Add(() => { if (sh && !thrown) Object.Destroy(sh.gameObject); });

        if (riding) r.KaTurn = 300f;
        SxKit.Track(c, SxKit.On(S), 0f, "sx_setup_ss",
            SxKit.St("ss_ameno", 0.2f, null, 1f, 0.1f), SxKit.St("ss_ameno", 1f, "swap", 1f, 0.1f),
            SxKit.St("ss_ameno", LastSwap, "swap", 1f, 0.1f), SxKit.St("ss_idle", 2f, null, 1f, 0.3f));
        if (riding)
        {
            // Starting the act at throwAt minus its throw event aligns that event with throwAt.
            if (SxKit.Has("ka_rasenshuriken")) c.At(throwAt - SxKit.Ev("ka_rasenshuriken", "throw", 2.6f),
                delegate { if (N.Kurama) N.Kurama.Act("ka_rasenshuriken", 1f, null, 0.15f); });
            // Same alignment for the rider track: with the default 1.4, the raise step starts 0.27
            // s in.
            var sn = throwAt - SxKit.Ev("sx_setup_sn", "throw", 1.4f);
            SxKit.Track(c, SxKit.Rider(() => N.Kurama), sn,
                "sx_setup_sn", SxKit.St("sn_avatar_raise", throwAt, "throw", 1f, 0.1f));
        }
        else SxKit.Track(c, SxKit.On(N), 0f, "sx_setup_sn",
            SxKit.St("sn_rshuriken_form", 0.3f, "form", 1f, 0.1f), SxKit.St("sn_rshuriken_throw", 1.4f, "throw", 1f, 0.1f),
            SxKit.St(SnLook.Has("sn_idle", "nr_idle"), 2.4f, null, 1f, 0.3f));

        c.At(-r.Lead, delegate
        {
            SxKit.Face(N, Q); SxKit.Face(S, far);
            N.Emote("focus", 2f); S.Emote("rinnegan", 2f);
            r.Cam.Shot(nPos - fwd * (riding ? 22f : 6f) + side * (riding ? 12f : 4f) + Vector3.up * (riding ? 8f : 2f),
                Q + Vector3.up * 2f, 56f, true, 4f, 80f);
        });
        if (riding)
        {
            // With default event times, form = 1.67 - 2.6 + 0.47 = -0.46, so the ball appears
            // during the lead-in.
            float form = throwAt - SxKit.Ev("ka_rasenshuriken", "throw", 2.6f) + SxKit.Ev("ka_rasenshuriken", "form", 0.47f);
            c.At(form, delegate
            {
                var ka = N.Kurama; if (!ka) return;
                hold = SxKit.Holder("setup_ball", ka.Bone(9), 8f);
                // Registering the holder with the run ties its lifetime to the run, and the Run
                // tick below keeps moving it with bone 9.
                r.Keep(hold.gameObject);
                sh = SnShuriken.Make(hold, Vector3.zero, 3.4f, false);
                // Grows for at least 0.6 s. With the defaults, 1.67 + 0.46 - 0.4 = 1.73 s.
                sh.Grow(Mathf.Max(0.6f, throwAt - form - 0.4f));
                SxSfx.Charge(r, hold.position, 1f, "sn_tbb_charge", 2.6f, throwAt - form);
                r.Go(SxKit.Tremor(ka.transform.position, throwAt - form, 10f, 1.4f));
            });
        }
        else
        {
            // On foot the orb moves to the palm first, and the shuriken is attached to that palm
            // 0.2 s later.
            c.At(0.1f, delegate { SxFoot.OrbToPalm(r, N, 0.2f); });
            c.At(0.3f, delegate
            {
                var palm = SxFoot.Palm(N); if (!palm) return;
                sh = SnShuriken.Make(palm, SxFoot.PalmOffset, 0.9f, false);
                sh.Grow(1f);
                SxSfx.Pick(N.Avatar.ChestPos, 1f, "sn_rshuriken_form", "nr_rshuriken_form");
            });
        }
        c.At(0.2f, delegate// the opening
        {
            SxSfx.Exact(S.Avatar.HeadPos, 0.9f, "ss_eye_flash", "md_third_eye");
        });
        c.At(1f, delegate { SxSfx.Pick(Q + Vector3.up * 2f, 1f, "sx_mass_swap"); });
        // Spots are created even when units is empty. Swap skips any index with no unit.
        var spots = Spots(Q, fwd, units.Count);
        // Five ticks 1/15 s apart from 1.0 s. The fifth tick also swaps index 5, giving six swaps
        // over about 0.27 s.
        for (int e = 0; e < 5; e++)
        {
            int k = e;
            c.At(1f + k * (1f / 15f), delegate
            {
                Swap(units, k, spots, fwd);
                if (k == 4) Swap(units, 5, spots, fwd);
            });
        }
        c.At(1.1f, delegate
        {
            r.Cam.Shot(Q - fwd * (riding ? 10f : 4f) + side * (riding ? 14f : 9f) + Vector3.up * 3f,
                Q + Vector3.up * 2.4f, 54f, true, 6f, 80f);
        });
        c.At(throwAt, delegate
        {
            // Does nothing if the shuriken was never made, for example when Kurama or the palm was
            // missing. thrown then stays false, so undo can destroy it.
            if (!sh) return; thrown = true;
            var from = sh.Position;
            var to = Q + Vector3.up * 1.2f;                 // over her head
            SxSfx.Pick(from, 1f, "sn_rshuriken_throw", "nr_whoosh_l");
            sh.Release((to - from) / 0.25f);
            hold = null;
            N.Emote("shout", 1f);
        });
        // The burst point is grounded again from Q. The dome radius follows the riding state: 14
        // when riding, 8 on foot.
        c.At(cast, delegate
        {
            var g = SxKit.G(Q);
            if (sh) sh.Burst();
            SxKit.Crater(CraterKind.ShockRing, g, 6f, 2f, default(Vector3));
            SnJutsu.Dome(r.NU, g, riding ? 14f : 8f, 1.7f, 190f, 650f);
            SxKit.Weight(g, 0.06f, 16f, false, 45f);
            SxKit.Flash(g, SxKit.GoldFlash, 0.04f, 0.25f, 45f);
        });
        c.At(3.2f, delegate { N.Emote("grin", 1f); S.Emote("smirk", 1f); });

        // Each tick keeps the Kurama holder over bone 9, scaled by Kurama's size. hold is null on
        // foot and after the throw, so the orb is no longer dragged along.
        yield return c.Run(Seconds, delegate { if (hold && N.Kurama) hold.position = N.Kurama.Bone(9) + Vector3.up * 1.6f * N.Kurama.Scale * 0.3f; });
    }

    /// <summary>
    /// Index 0 hovers above q. Indices 1 to 5 sit on a grounded ring of radius 2.1 at 72° steps,
    /// where 360° lands back on fwd. All spots get a random height of 1.5 to 3.
    /// </summary>
    static List<Vector3> Spots(Vector3 q, Vector3 fwd, int n)
    {
        var l = new List<Vector3> { q + Vector3.up * Random.Range(1.5f, 3f) };
        // At least six spots are always made, because n never exceeds the six units taken in
        // Check.
        for (int i = 1; i < Mathf.Max(n, 6); i++)
        {
            var a = Quaternion.Euler(0f, i * 72f, 0f) * fwd;
            l.Add(SxKit.G(q + a * 2.1f) + Vector3.up * Random.Range(1.5f, 3f));
        }
        return l;
    }

    /// <summary>
    /// Moves unit i to spot i by a relative teleport, leaving a stone at its old ground position.
    /// </summary>
    static void Swap(List<Unit> units, int i, List<Vector3> spots, Vector3 fwd)
    {
        // Indices past either list, and dead units, are skipped silently.
        if (i >= units.Count || i >= spots.Count) return;
        var u = units[i]; if (!Combat.Alive(u)) return;
        var from = Combat.Pos(u);
        var to = spots[i] + Vector3.up * 1f;
        SsFx.Swap(Combat.Chest(u), to + Vector3.up * 0.3f);
        SxKit.Stone(SxKit.G(from) + Vector3.up * 0.6f, -fwd);
        VictimAnim.Stop(u);
        // Teleport takes the offset, not the target. The unit lands 1 unit above its spot.
        Combat.Teleport(u, to - from, true);
        var look = u.GetComponent<HeroLook>();
        // Avatars that are not under control are placed onto the ground below the new spot,
        // keeping their yaw.
        if (look && look.Avatar && !look.Control) look.Avatar.Place(SxKit.G(to), look.AvatarYaw);
    }
}

/// <summary>
/// Throws a shuriken skyward, opens a storm, calls a Kirin strike on the plan target, then rains 14
/// to 18 bolts over the area.
/// </summary>
public class SxKirinStorm : SxCombo
{
    public override int Id => 506;
    public override string Name => "Kirin Storm";
    public override float Seconds => 7f;
    public override float CdMin => 45f;
    public override float CdMax => 55f;
    const float Strike = 3.5f;
    const float Area = 22f;

    /// <summary>
    /// Requires N in NOne or riding, and S in SOne or armoured.
    /// </summary>
    public override bool Phases(SxPair p) => (p.NOne || p.NRiding) && (p.SOne || p.SArmoured);

    public override bool Check(SxPair p, bool forced, out SxPlan plan)
    {
        plan = null;
        var t = SxKit.Crowd(p, p.Mid, 15f, 60f, 20f, out var n);
        // Needs at least 6 foes near the pair's midpoint unless forced. When forced, it falls back
        // to the nearest foe within 80.
        if (!t || n < 6) { if (!forced) return false; }
        if (!t) t = SxKit.Nearest(p, p.Mid, 80f);
        if (!t) return false;
        var at = SxKit.Centre(p, Combat.Pos(t), Area - 2f);
        // The Kirin aim is the best crowd within 20 of the centred point, falling back to the
        // first target.
        var aim = SxKit.Crowd(p, at, 0f, Area - 2f, 5f, out _) ?? t;
        plan = new SxPlan { Target = aim, Point = at, Count = n };
        return true;
    }

    public override IEnumerator Play(SxRun r)
    {
        var N = r.N; var S = r.S;
        var riding = r.P.NRiding;
        var suit = r.P.SArmoured;
        var c = new SxClock();
        var at = r.Plan.Point;
        var target = r.Plan.Target;
        var sky = at + Vector3.up * 24f;
        // The strike point is fixed once at the start, so a target that moves later is not
        // followed.
        var kirinG = Combat.Alive(target) ? SxKit.G(Combat.Pos(target)) : at;
        SnShuriken sh = null;
        Transform hold = null;
        // Cleared after the burst, so undo destroys the shuriken only if it was never burst.
        r.Undo.Add(delegate { if (sh) Object.Destroy(sh.gameObject); });
        if (riding) r.KaTurn = 300f;
        // Aligns the ss_kirin strike event with Strike. With the default 2.13, the track starts at
        // 1.37 s.
        float lead = Strike - SxKit.Ev("ss_kirin", "strike", 2.13f);

        if (suit) SxKit.Track(c, SxKit.Rider(() => S.Susanoo), lead,
            "ss_kirin", SxKit.St("ss_kirin", Strike, "strike", 1f, 0.1f));
        else SxKit.Track(c, SxKit.On(S), lead,
            "ss_kirin", SxKit.St("ss_kirin", Strike, "strike", 1f, 0.1f), SxKit.St("ss_idle", 5.4f, null, 1f, 0.3f));
        if (riding) SxKit.Track(c, SxKit.Rider(() => N.Kurama), 0f, "sx_storm_sn",
            SxKit.St("sn_avatar_raise", 2f, "throw", 1f, 0.1f), SxKit.St("sn_avatar_cast", Strike, "cast", 1f, 0.1f));
        else SxKit.Track(c, SxKit.On(N), 0f, "sx_storm_sn", SxKit.St("sn_rshuriken_form", 0.6f, "form", 1f, 0.1f),
            SxKit.St("sn_rshuriken_throw", 2f, "throw", 1f, 0.1f), SxKit.St("sn_avatar_cast", Strike, "cast", 1f, 0.1f),
            SxKit.St(SnLook.Has("sn_idle", "nr_idle"), 4.4f, null, 1f, 0.3f));

        c.At(0f, delegate
        {
            SxKit.Face(N, at); SxKit.Face(S, at);
            S.Emote("focus", 4f); N.Emote("determined", 2f);
            SsFx.StormClouds(kirinG, Area - 1f, Seconds + 1f);
            SxSfx.Exact(sky, 1f, "ss_kirin_storm");
            r.Go(SxKit.Tremor(at, Strike, 13.2f, 1.1f));
            var dir = SxKit.Dir(r.P.Mid, at, Vector3.forward);
            var side = Vector3.Cross(Vector3.up, dir);
            if (riding || suit)
                r.Cam.Shot(r.P.Mid - dir * 10f + side * 26f + Vector3.up * 5f, Vector3.Lerp(at, sky, 0.6f),
                    62f, true, 4f, 100f);
            else r.Cam.Shot(r.P.Mid - dir * 6f + side * 5f + Vector3.up * 1.4f, sky, 60f, true, 4f, 90f);
        });
        c.At(0.6f, delegate
        {
            Transform holder; float scale;
            if (riding && N.Kurama)
            {
                hold = SxKit.Holder("storm_ball", N.Kurama.Bone(3) + Vector3.up * 3f, 6f);
                r.Keep(hold.gameObject); holder = hold; scale = 2f;
            }
            else { holder = SxFoot.Palm(N); scale = 0.85f; }
            if (!holder) return;
            // Only the Kurama holder gets a zero offset, while the palm uses the palm offset.
            sh = SnShuriken.Make(holder, holder == hold ? Vector3.zero : SxFoot.PalmOffset, scale, false);
            sh.Grow(1.2f);
            SxSfx.Pick(holder.position, 1f, "sn_rshuriken_form", "nr_rshuriken_form");
        });
        c.At(2f, delegate
        {
            if (!sh) return;
            var from = sh.Position;
            SxSfx.Pick(from, 1f, "sn_rshuriken_throw", "nr_whoosh_l");
            // Velocity reaches the sky point in 0.6 s, when the 2.6 s callback bursts the
            // shuriken.
            sh.Release((sky - from) / 0.6f);
            hold = null;
            N.Emote("shout", 1f);
        });
        c.At(2.6f, delegate
        {
            if (sh) { sh.Burst(); sh = null; }
            SxSfx.Exact(sky, 1f, "sx_storm_spread");
            r.Keep(SxFx.StormSpread(sky, Area + 4f, 4.4f));
            ScreenFx.Shake(at, 8f);
        });
        // Started early by the Kirin's charge plus dive time so the strike lands near Strike.
        c.At(Strike - SsStormTimes.Dive, delegate
        {
            var by = r.SU;
            SsFx.Kirin(kirinG, delegate { KirinHit(r, by, kirinG); });
            var dir = SxKit.Dir(r.P.Mid, kirinG, Vector3.forward);
            r.Cam.Shot(kirinG - dir * 34f + Vector3.Cross(Vector3.up, dir) * Area + Vector3.up * 12f,
                kirinG + Vector3.up * 6f, 62f, true, 4f, 120f);
        });
        c.At(Strike - 0.3f, delegate
        {
            SxSfx.Pick(kirinG + Vector3.up * 15f, 1f, "ss_kirin_thunder", "md_meteor_fall");
        });
        c.At(Strike - 0.1f, delegate
        {
            SxSfx.Big(r, kirinG, 0.85f, "ss_kirin_strike", false, "md_meteor_impact");
        });
        // Random.Range with ints excludes 19, so there are 14 to 18 strokes.
        int strokes = Random.Range(14, 19);
        int sounds = 0; float lastSound = -1f;
        float first = 3.7f, last = 3f;
        for (int i = 0; i < strokes; i++)
        {
            // Spreads strokes evenly from 3.7 to 6.7 s, with ±0.04 jitter. With 16 strokes the
            // spacing is 0.2 s.
            float t = first + last * i / Mathf.Max(1, strokes - 1) + Random.Range(-0.04f, 0.04f);
            int left = i;
            c.At(t - 0.05f, delegate
            {
                // Skips sounds before 3.9 s, after 10 sounds, or within 0.2 s of the previous one,
                // so at most 10 thunder sounds play.
                if (c.T < first + 0.2f || sounds >= 10 || c.T - lastSound < 0.2f) return;
                sounds++; lastSound = c.T;
                SxSfx.Pick(at, 0.8f, "sx_bolt", "ss_kirin_thunder");
            });
            c.At(t, delegate { Bolt(r, at, left); });
        }
        c.At(Strike + 2.7f, delegate { S.Emote("smirk", 1.5f); N.Emote("grin", 1.5f); });

        // Keeps the storm holder 3 units above Kurama's bone 3 until it is thrown.
        yield return c.Run(Seconds, delegate { if (hold && N.Kurama) hold.position = N.Kurama.Bone(3) + Vector3.up * 3f; });
    }

    /// <summary>
    /// Heavy hit within 4.5 of g, followed by a wider Blast. Both are skipped when no S unit
    /// exists.
    /// </summary>
    static void KirinHit(SxRun r, Unit by, Vector3 g)
    {
        SxSfx.Pick(g, 0.5f, "nr_crater_m");
        SxKit.Crater(CraterKind.Fragments, g, 6.5f, 3f, default(Vector3));
        if (by)
        {
            // Copied with ToList before hurting anything, since hits can change the enemy set
            // while it is looped over.
            foreach (var u in Combat.EnemiesIn(by, g, 4.5f).ToList())
            {
                if (!Combat.Alive(u)) continue;
                var d = Combat.Pos(u) - g; d.y = 0f;
                // Units for which Hurt returns false are numbed a little later instead.
                if (!SxKit.Hurt(by, u, 2400f, d + Vector3.up, 0, true)) SxFoot.NumbLater(u, 0.8f, 1.2f);
            }
            NR.Selbezo.NrCombat.Blast(by, g, 15f, 36f, 16f, 1400f, null, 3f);
        }
        ScreenFx.Shake(g, 34f);
        // Hit stop applies only near g, and the impact frame and flash also need the
        // screen-effects setting.
        if (SxKit.Near(g, 70f))
        {
            ScreenFx.HitStop(0.16f, 0.04f);
            if (NRPlugin.CfgScreenEffects.Value)
            {
                ScreenFx.ImpactFrame(0.07f);
                ScreenFx.Flash(new Color(0.85f, 0.92f, 1f, 0.55f), 0.05f, 0.4f);
            }
        }
        // Camera shake is skipped if the run has already ended.
        if (!r.Ended) r.Cam.Shake(0.5f, 1f);
    }

    static void Bolt(SxRun r, Vector3 at, int i)
    {
        // Bolts come from the S unit, or from N if S is gone, and nothing happens if neither
        // exists.
        var src = r.SU ? r.SU : r.NU;
        if (!src) return;
        var marked = Combat.EnemiesIn(src, at, Area + 4f).Where(Combat.Alive).ToList();
        Vector3 g;
        // A 75% chance to hit near a random live enemy within 26 units, jittered by up to 1.2.
        // Otherwise the bolt lands at a random point within 22 of the centre.
        if (marked.Count > 0 && Random.value < 0.75f)
            g = SxKit.G(Combat.Pos(marked[Random.Range(0, marked.Count)]) + Random.insideUnitSphere * 1.2f);
        else { var off = Random.insideUnitCircle * Area; g = SxKit.G(at + new Vector3(off.x, 0, off.y)); }
        SxFx.StormBolt(g + Vector3.up * 26f + Random.insideUnitSphere * 4f, g, 1f);
        foreach (var u in Combat.EnemiesIn(src, g, 2.5f))
        {
            if (!Combat.Alive(u)) continue;
            var d = SxKit.Dir(g, Combat.Pos(u), Random.insideUnitSphere);
            // Units for which Hurt returns false are thrown away from g and numbed.
            if (!SxKit.Hurt(src, u, 900f, d)) { SxKit.Throw(u, src, d, 18f, 7f, 10f); SxFoot.NumbLater(u, 0.7f, 1.2f); }
        }
        // Every third bolt (indices 2, 5, 8 and so on) leaves a small shock ring.
        if (i % 3 == 2) SxKit.Crater(CraterKind.ShockRing, g, 2f, 1f, default(Vector3));
        ScreenFx.Shake(g, 5f);
    }
}

static class SsStormTimes
{
    /// <summary>
    /// Total lead time from calling the Kirin to its impact.
    /// </summary>
    public static float Dive => NR.Fx.SsKirin.Charge + NR.Fx.SsKirin.Dive;
}
