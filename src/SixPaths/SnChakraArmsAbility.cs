/*
 * Two caster abilities share one pattern: Update checks readiness and targets, takes the lock,
 * resets the cooldown and starts a Do coroutine that ends with Finish. Chakra Arms builds a list
 * of up to four foes, and one event handler turns animation events into ordered stages: extend
 * arms, grab, pull, lift, then slam or throw. A Move coroutine carries every held foe between
 * fixed points captured at cast time. The holding field shares the live Held list so AfterCut can
 * release everyone if the cast is cut. Rasenshuriken draws an orb into the palm, forms a shuriken
 * on events, throws it, and bursts a dome after its travel time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths
{
// =========== WAR-GOD PACK =================================
// CHAKRA ARMS (28). One chakra arm per foe grabs up to 4 foes, then
// slams them into craters or hurls them away.
public class SnChakraArmsAbility : SnAbility
{
    /// <summary>
    /// One caught foe: its arm, whether a victim animation started (which decides anchoring or
    /// velocity pulls in Move), and the current carry point that Move writes and Slam reads.
    /// </summary>
    class Held { public Unit u; public SnChakraArm arm; public bool anim; public Vector3 at; }
    /// <summary>
    /// Points at the same list object Do fills, so grabs added later are still visible to AfterCut.
    /// </summary>
    List<Held> holding;

    protected override float InitialCooldown { get { return UnityEngine.Random.Range(3f, 6f); } }
    public override bool Cinematic { get { return true; } }
    protected override bool DodgeableStrikes { get { return false; } }

    // the primary target comes first
    List<Unit> Targets(Unit t)
    {
        // Extra foes must be 3.5 to 17 from Center, within 70 degrees of the flattened direction
        // to t, and smaller than scale 2.4. Only the nearest three are kept, so the list holds at
        // most four.
        Vector3 me = Center;
        Vector3 to = Combat.Pos(t) - me;
        to.y = 0f;
        var l = Combat.EnemiesIn(unit, me, 17f)
            .Where(e => Combat.Alive(e) && e != t
                        && Vector3.Distance(Combat.Pos(e), me) > 3.5f
                        && Vector3.Angle(to, Combat.Pos(e) - me) < 70f
                        && Slashes.ScaleOf(e) < 2.4f)
            .OrderBy(e => (Combat.Pos(e) - me).sqrMagnitude)
            .Take(3)
            .ToList();
        // The primary is put first even if it would fail the filters above.
        l.Insert(0, t);
        return l;
    }

    protected override void Update()
    {
        base.Update();
        if (!Usable || !Ready || IsClone) return;
        Unit t = TargetUnit;
        if (!Combat.Alive(t)) return;
        float d = Vector3.Distance(Combat.Pos(t), Center);
        // solo is true when t itself can be grabbed: 3.5 to 17 away, scale under 2.4, and in sight
        // from the chest.
        bool solo = d > 3.5f && d < 17f && Slashes.ScaleOf(t) < 2.4f && HeroAbility.Sight(A.ChestPos, t);
        // Without Forced the cast is skipped for an ungrabbable target, or for a lone target
        // closer than 7. For example, t alone at distance 5 gives a count of 1 and is skipped,
        // while t alone at 10 casts.
        if (!solo || (Targets(t).Count < 2 && d < 7f)) { if (!Forced) return; }
        if (!TryLock()) return;
        Forced = false;
        cooldownLeft = UnityEngine.Random.Range(12f, 16f);
        StartCoroutine(Do(t));
    }

    IEnumerator Do(Unit t)
    {
        Begin();
        MoveKit.Untouchable[unit] = UnityEngine.Time.time + 4f;
        Face(Combat.Pos(t));
        look.Emote("shout", 1.6f);
        if (SL) SL.Glow(3);

        List<Unit> list = Targets(t);
        // Three or more targets always slam; smaller groups slam 60% of the time.
        bool slam = list.Count >= 3 || UnityEngine.Random.value < 0.6f;
        string clip = slam ? "sn_arms_slam" : "sn_arms_throw";

        List<Held> held = new List<Held>();
        holding = held;

        // Position and facing are captured once, so the carry points stay fixed in the world even
        // if the caster turns.
        Vector3 me = A.transform.position, f = Fwd;
        Vector3 side = Vector3.Cross(Vector3.up, f);

        Coroutine carry = null;
        bool extended = false, grabbed = false, finished = false;

        // spot0 holds victims in front at chest height, spot1 lifts them 7.5 up, and spot2 drops
        // them to one unit above the point G gives. Spread sets them side by side, using the
        // current held count.
        Func<int, Vector3> spot0 = i => me + f * 2.4f + side * Spread(i, held.Count, 1.3f) + Vector3.up * 1.6f;
        Func<int, Vector3> spot1 = i => me + f * 2.8f + side * Spread(i, held.Count, 1.5f) + Vector3.up * 7.5f;
        Func<int, Vector3> spot2 = i => G(me + f * 2.9f + side * Spread(i, held.Count, 1.7f)) + Vector3.up;

        Action<Func<int, Vector3>, float, bool> carryTo = (spot, seconds, smooth) =>
        {
            // Stopping the previous Move keeps only one coroutine writing positions.
            if (carry != null) StopCoroutine(carry);
            carry = StartCoroutine(Move(held, spot, seconds, smooth));
        };

        // the arms ARRIVE on an event, not on a guess
        Action<string> on = e =>
        {
            // The flags make each stage run once. A grab arriving before extend performs the
            // extend itself, pull and lift need a grab first, and slam, impact and throw share one
            // finished flag.
            if (e == "extend" && !extended)
            {
                extended = true;
                Extend(list, held);
            }
            else if (e == "grab" && !grabbed)
            {
                if (!extended)
                {
                    extended = true;
                    Extend(list, held);
                }
                grabbed = true;
                Grab(held);
            }
            else if (e == "pull" && grabbed) { carryTo(spot0, 0.15f, true); }
            else if (e == "lift" && grabbed)
            {
                carryTo(spot1, 0.85f, true);
                // Playback slows to 0.45 while lifting. rest turns the clip-time gap between the
                // lift and slam events into real seconds: events at 1.0 and 1.37 give 0.37 / 0.45
                // ≈ 0.82 s, the length of the charge and tremor.
                if (A && AnimClip.Has(clip)) A.Player.Speed = 0.45f;

                float rest = AnimClip.Has(clip)
                    ? (MoveAbility.EventTime(clip, "slam", 1.37f) - MoveAbility.EventTime(clip, "lift", 1.0f)) / 0.45f
                    : 0.85f;

                if (A)
                {
                    Charge(A.ChestPos, 1f, "sn_riser", 1.4f, rest, "md_chibaku_rumble");
                    StartCoroutine(Tremor(A.transform.position + f * 3f, rest, 4f, 1f));
                }
            }
            else if ((e == "slam" || e == "impact") && !finished)
            {
                finished = true;
                if (A) A.Player.Speed = 1f;
                // Victims snap to the ground in 0.08 s, and Slam fires after the same delay. The
                // this check skips it if the component was destroyed meanwhile.
                carryTo(spot2, 0.08f, false);
                HeroRunner.Delay(0.08f, () => { if (this) Slam(held); });
            }
            else if (e == "throw" && !finished)
            {
                finished = true;
                // side is the caster's right, so the throw goes mostly forward and angled to the
                // left.
                Fling(held, (f * 0.82f - side * 0.45f).normalized);
            }
        };

        HeroSfx.Pick(A.ChestPos, 0.9f, "sn_cloak_flare", "nr_chakra_flare");

        AnimClip c = AnimClip.Get(clip);
        // With no clip or no A, the same event names fire on fixed delays: about 1.78 s in total
        // for a slam and 1.03 s for a throw.
        if (c == null || !A)
        {
            look.Act(Clip("md_receivers", "nk_roar", "nr_idle"), 1f, null, 0.08f);
            string[] fb = slam ? new[] { "extend", "grab", "pull", "lift", "slam" } : new[] { "extend", "grab", "pull", "throw" };
            float[] tf = slam ? new[] { 0.30f, 0.25f, 0.08f, 0.30f, 0.85f } : new[] { 0.30f, 0.25f, 0.08f, 0.40f };
            for (int i = 0; i < fb.Length; i++)
            {
                yield return Wait(tf[i]);
                on(fb[i]);
            }
        }
        else
        {
            bool over = false;
            // Only events from this clip drive the stages.
            Action<AnimClip, AnimClip.Event> h = (cc, e) => { if (cc == c) on(e.name); };
            Hook(h);
            look.Act(clip, 1f, () => over = true, 0.06f);

            // The wait gives up after 2.5 clip lengths plus 0.5 s (5.5 s for a 2 s clip), so a
            // missed end callback cannot hang the cast.
            float e0 = Now;
            while (!over && A && Now - e0 < c.Length * 2.5f + 0.5f) yield return null;
            Unhook(h);
        }

        // whatever the events missed is finished once the animation ends
        if (!finished)
        {
            finished = true;
            // The fallback throw uses plain forward, not the angled direction of the throw event.
            if (slam) Slam(held); else Fling(held, f);
        }
        yield return Wait(0.25f);

        if (SL) SL.Glow(0);
        Finish();
    }

    // arm forms at the shoulder and reaches out to the caught ones
    void Extend(List<Unit> list, List<Held> held)
    {
        if (!A) return;
        HeroSfx.Pick(A.ChestPos, 1f, "sn_arm_reach", "nr_chakra_arm_out");

        // Dead targets and arms that fail to spawn get no Held entry, so held indices can differ
        // from list indices.
        for (int i = 0; i < list.Count; i++)
        {
            Unit g = list[i];
            var sh = A.B[1];
            if (!Combat.Alive(g) || !sh) continue;

            SnChakraArm arm = SnChakraArm.Make(sh, 1.3f);
            if (!arm) continue;

            held.Add(new Held { u = g, arm = arm, at = Combat.Chest(g) });
            // Reach time is staggered by 0.03 s per list index.
            StartCoroutine(arm.Reach(Combat.Chest(g), 0.2f + i * 0.03f));
        }
    }

    void Grab(List<Held> held)
    {
        foreach (Held h in held)
        {
            if (!Combat.Alive(h.u)) continue;

            // The five-second paralysis is normally cut short when Let sets until to 0.
            NRParalyzed.Apply(h.u, 5f, false);
            h.anim = VictimAnim.Play(h.u, "v_lifted", A ? A.transform.position : h.at, 1f);

            // at is refreshed to the live chest so the first Move starts from where the victim
            // really is.
            h.at = Combat.Chest(h.u);
            if (h.arm)
            {
                h.arm.MoveTip(h.at);
                if (h.u.data.mainRig) h.arm.Grab(h.u.data.mainRig.transform);
            }
            SnFx.Impact(h.at, Vector3.up, 0.5f);
        }
        if (A) HeroSfx.Pick(A.ChestPos, 1f, "sn_arm_grab", "nr_chakra_grab");
    }

    // hips stay up, the chest trails at the grip
    static readonly Vector3 HipLocal = new Vector3(0f, 1.36f, 0f);

    IEnumerator Move(List<Held> held, Func<int, Vector3> spot, float seconds, bool smooth)
    {
        // Start points are snapshotted per index, so the indices must line up with held.
        var from = held.Select(h => h.at).ToList();
        float t0 = Now;

        while (true)
        {
            float a = Mathf.Clamp01((Now - t0) / seconds);
            // A smooth carry uses smoothstep and a sharp one uses ease-in. At a = 0.5 smoothstep
            // gives 0.5 and ease-in gives 0.25.
            float e = smooth ? a * a * (3f - 2f * a) : a * a;

            for (int i = 0; i < held.Count; i++)
            {
                Held h = held[i];
                Vector3 p = Vector3.Lerp(from[i], spot(i), e);
                if (smooth) p += UnityEngine.Random.insideUnitSphere * 0.04f;
                h.at = p;

                if (h.arm) h.arm.MoveTip(p);

                if (Combat.Alive(h.u))
                {
                    Vector3 face = A ? A.transform.position - p : Vector3.forward;
                    face.y = 0f;

                    // Without an anchoring animation, the victim is pulled by velocity: twelve
                    // times the gap between chest and point.
                    if (h.anim) VictimAnim.Anchor(h.u, HipLocal, p, face);
                    else Combat.SetVelocity(h.u, (p - Combat.Chest(h.u)) * 12f);
                }
            }

            // The loop breaks only after a frame at a = 1, so the final point is set exactly.
            if (a >= 1f) break;
            yield return null;
        }
    }

    void Slam(List<Held> held)
    {
        Vector3 sum = Vector3.zero;
        int n = 0;

        foreach (Held h in held)
        {
            Vector3 spot = G(h.at);
            sum += spot;
            n++;

            SnAbility.Crater(spot, 2.6f, 1.3f, CraterKind.Fragments);
            // Let runs before any damage check, so arms retract and holds end even for dead
            // victims.
            Let(h);

            if (!Combat.Alive(h.u)) continue;
            // When Hurt returns true, this unit gets no blast and no throw.
            if (Hurt(h.u, 620f, Vector3.down, Combat.Chest(h.u))) continue;

            NrCombat.Blast(unit, spot, 3.5f, 14f, 6f, 200f, h.u);
            Throw(h.u, Combat.Pos(h.u) - (A ? A.transform.position : spot), 6f, 7f, 10f);
        }
        // n counts dead victims too, so it is zero only when nothing was held. Sound and flash
        // play at the mean point: spots at x = 0 and x = 4 give x = 2.
        if (n == 0) return;
        sum /= n;

        HeroSfx.Pick(sum, 1f, "sn_arm_slam");
        HeroSfx.Pick(sum, 1f, "nr_crater_m");
        Weight(sum, 0.1f, 22f);
        Flash(sum, SnAbility.GoldFlash, 0.04f, 0.25f);
    }

    void Fling(List<Held> held, Vector3 dir)
    {
        HeroSfx.Pick(A ? A.ChestPos : Center, 0.9f, "sn_whoosh_l", "nr_whoosh_l");

        foreach (Held h in held)
        {
            Let(h);
            if (!Combat.Alive(h.u)) continue;

            Hurt(h.u, 360f, dir, Combat.Chest(h.u), -1, true);
            // Random jitter of 0.25 spreads the thrown victims apart.
            Throw(h.u, dir + UnityEngine.Random.insideUnitSphere * 0.25f, 34f, 12f, 14f);
        }
    }

    /// <summary>
    /// Releases one victim: stops its victim animation, ends its paralysis, and retracts its arm.
    /// </summary>
    void Let(Held h)
    {
        if (h.u)
        {
            if (h.anim) VictimAnim.Stop(h.u);
            var p = h.u.GetComponent<NRParalyzed>();
            if (p) p.until = 0f;
        }
        if (h.arm) StartCoroutine(h.arm.Retract(0.25f));
    }

    /// <summary>
    /// Centres n slots around zero. For n = 3 and w = 1.3 the offsets are -1.3, 0 and 1.3.
    /// </summary>
    static float Spread(int i, int n, float w) { return (i - (n - 1) * 0.5f) * w; }

    protected override void AfterCut()
    {
        // A cut cast releases every held foe, and clearing the field avoids releasing them again.
        if (holding != null) foreach (Held h in holding) Let(h);
        holding = null;
    }
}

// RASENSHURIKEN (29). A gold orb feeds the shuriken formed in the palm;
// it is thrown at the crowd and bursts into a wide dome.
public class SnRasenshurikenAbility : SnAbility
{
    protected override float InitialCooldown { get { return UnityEngine.Random.Range(10f, 16f); } }
    public override bool Cinematic { get { return true; } }

    const float Radius = 9f;

    protected override void Update()
    {
        base.Update();
        if (!Usable || !Ready || IsClone) return;
        Unit crowd = Crowd(10f, 44f, 7f, out int n);
        // Needs a crowd unit with n of at least 3 unless Forced. When no crowd unit is found, the
        // current target is used instead.
        if (!crowd || n < 3) { if (!Forced) return; }
        Unit t = crowd ? crowd : TargetUnit;
        if (!Combat.Alive(t)) return;
        if (!TryLock()) return;
        Forced = false;
        cooldownLeft = UnityEngine.Random.Range(32f, 42f);
        StartCoroutine(Do(t));
    }

    IEnumerator Do(Unit t)
    {
        Begin();
        MoveKit.Untouchable[unit] = UnityEngine.Time.time + 3.4f;
        Face(Combat.Pos(t));
        look.Emote("focus", 4f);
        if (SL) SL.Glow(3);

        // the already-made gold orb rises into the palm
        Transform orb = Orbs ? Orbs.Take() : null;
        // The orb is only lent and is returned through GiveBack at the end.
        if (orb) StartCoroutine(IntoPalm(orb, 0.35f));

        string form = Clip("sn_rshuriken_form", "nr_rshuriken_form");
        SnShuriken sh = null;

        // The shuriken is built on the form event, and blades and full only act after it exists.
        yield return Play(form, t, e =>
        {
            if (e == "form" && !sh && Palm)
            {
                sh = Plain
                    ? SnShuriken.Make(A.B[3], SelbezoAbility.PlainOverHead, 0.9f)
                    : SnShuriken.Make(Palm, SelbezoAbility.SphereAt(form, "form", SelbezoAbility.PalmOffset), 0.9f);
                sh.Grow(1.6f);
                NrFx.HandLines(Palm, 1.8f, Gold);
                HeroSfx.Pick(A.ChestPos, 1f, "sn_rshuriken_form", "nr_rshuriken_form");
                StartCoroutine(Tremor(A.transform.position, 1.7f, 5f, 1f));
            }
            else if (e == "blades" && A)
            {
                ScreenFx.Shake(A.ChestPos, 6f);
                Flash(A.ChestPos, SnAbility.GoldFlash, 0.03f, 0.2f);
            }
            else if (e == "full" && sh) sh.Hold();
        }, 1f, 0f, new[] { "form", "blades", "full" }, 2f, 0.06f);

        // If the form event never fired, the shuriken is built here and held at once.
        if (!sh && Palm)
        {
            sh = Plain
                ? SnShuriken.Make(A.B[3], SelbezoAbility.PlainOverHead, 0.9f)
                : SnShuriken.Make(Palm, SelbezoAbility.SphereAt(form, "full", SelbezoAbility.PalmOffset), 0.9f);
            sh.Hold();
        }

        // the aim comes from WHERE THE TARGET IS NOW
        Vector3 target = Combat.Alive(t) ? G(Combat.Pos(t)) + Vector3.up : A.transform.position + Fwd * 20f;
        // Aim is taken after forming; with a dead target it falls back to 20 ahead.
        Face(target);
        look.Emote("shout", 1.5f);

        // thrown makes sure the shuriken is released once, by the event or after the clip.
        bool thrown = false;
        yield return Play(Clip("sn_rshuriken_throw", "nr_rshuriken_throw"), t,
            e => { if (e == "throw" && !thrown) { thrown = true; Hurl(sh, target); } }, 1f, 0f, new[] { "throw" }, 0.45f, 0.06f);
        if (!thrown) Hurl(sh, target);

        if (orb) GiveBack(orb, 1.5f);
        if (SL) SL.Glow(0);
        Finish();
    }

    // the lent orb settles into the sphere
    IEnumerator IntoPalm(Transform orb, float seconds)
    {
        // The orb eases toward the palm (a quarter of the way at a = 0.5) while shrinking to 30%
        // scale, then its scale is set to zero. The loop stops early if the orb or palm is gone.
        Vector3 from = orb.position, s0 = orb.localScale;
        float t0 = Now;
        while (orb && Palm && Now - t0 < seconds)
        {
            float a = (Now - t0) / seconds;
            orb.position = Vector3.Lerp(from, Palm.position, a * a);
            orb.localScale = s0 * (1f - 0.7f * a);
            yield return null;
        }
        if (orb) orb.localScale = Vector3.zero;
    }

    void Hurl(SnShuriken sh, Vector3 target)
    {
        if (!sh) return;
        Vector3 from = sh.Position;
        Vector3 d = target - from;
        // The burst is delayed by distance over speed: 16 units at 32 gives 0.5 s.
        float speed = 32f;

        HeroSfx.Pick(from, 1f, "sn_rshuriken_throw", "nr_whoosh_l");
        sh.Release(d.normalized * speed);

        Unit self = unit;
        HeroRunner.Delay(d.magnitude / speed, () =>
        {
            // The dome centres on the shuriken's current position, or on the aim point if the
            // shuriken is gone.
            Vector3 at = sh ? sh.Position : target;
            if (sh) sh.Burst();
            Dome(self, Combat.Ground(at + Vector3.up), Radius, 1.7f, 190f, 650f, false, 5.5f);
        });
    }
}
}
