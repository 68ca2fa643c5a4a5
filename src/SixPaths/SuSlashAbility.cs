using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;

namespace NR.SixPaths {
public class SuSlashAbility : SasukeAbility {
    private int uses;

    protected override bool ForAlt => true;
    protected override int PlainPhase => 2;
    /// <summary>
    /// The random first delay keeps several heroes from cutting in step.
    /// </summary>
    protected override float InitialCooldown => UnityEngine.Random.Range(0.5f, 1.5f);

    // The blade's reach grows with the body's scale.
    private float Range => 1.85f * (Su ? Su.Scale : 3.2f) + 0.6f;

    protected override void Update() {
        base.Update();
        if (!Usable || !Ready || (!Su && !Plain)) return;
        var t = TargetUnit;
        if (!Combat.Alive(t)) return;
        // Forced skips only the range check; the target must still be alive.
        if (Combat.Flat(Combat.Pos(t) - Center) > Range && !Forced) return;
        if (!TryLock()) return;
        Forced = false;
        cooldownLeft = Phase >= 3 ? UnityEngine.Random.Range(2.4f, 3.4f) : UnityEngine.Random.Range(1.8f, 2.8f);
        StartCoroutine(Do(t));
    }

    private IEnumerator Do(Unit t) {
        Begin();
        if (Plain) yield return PlainSusanoo(1);
        look.Emote("glare", 2f);
        yield return SuTurn(Combat.Pos(t), 0.5f);
        // Every third cut, or now and then when few foes stand near the
        // target, is the tilted downward arc; where su_slash_over is missing
        // the flat cut plays.
        bool few = Combat.EnemiesIn(unit, Combat.Pos(t), 3f).Count <= 1;
        bool over = MoveAbility.Has("su_slash_over") && (uses++ % 3 == 2 ||
            (few && UnityEngine.Random.value < 0.4f));
        string clip = over ? "su_slash_over" : C("su_slash_h", "su_slash", "md_staff_swing_r");
        float hit = SsScene.At(clip, "hit", 0.3f);
        SoundIn(hit - 0.3f, () => Su ? Su.Bone(1) : Center, "ss_su_sword_swing",
            "nr_whoosh_l", 0.8f);
        string beam = C("ss_su_cmd_slash", SsLook.RiderClip);
        // Starts the rider's command so that its "command" beat lands 0.1 seconds before the
        // blade's sweep.
        StartCoroutine(RiderAt(SsScene.At(clip, "sweep", hit - 0.1f) - SsScene.At(beam, "command", 0.4f), beam));
        bool hurt = false;
        // The clip may raise both "hit" and "impact", so hurt lets the damage land only once.
        yield return SuPlay(clip, 1f, e => {
            if (hurt || e != "hit" && e != "impact") return;
            hurt = true;
            if (over) Chop(clip); else Slash(clip);
        }, ("hit", 0.3f));
        RiderRest();
        Finish();
    }

    // One flat sword cut across an arc in front of the body, cracking the
    // ground where the blade passes low. Phase Three hits harder.
    private void Slash(string clip) {
        var su = Su;
        if (!su) return;
        Vector3 hit = su.EventPoint(clip, "hit", new Vector3(0.4f, 1.1f, 1.6f));
        Vector3 c = su.transform.position;
        Vector3 f = su.Forward;
        Vector3 side = Vector3.Cross(Vector3.up, f);
        float range = Range;
        bool rage = Phase >= 3;
        SsFx.SusanooSlash(new Vector3(c.x, hit.y, c.z),
            Quaternion.LookRotation(f, Vector3.up) * Quaternion.Euler(0f, 0f, 192f),
            range * 1.2f, 200f, 0.07f);
        HeroSfx.Pick(hit, 1f, "ss_su_sword_hit", "md_staff_slam");
        Vector3 ground = Combat.Ground(hit + Vector3.up * 2f);
        // Cracks appear only when the blade passes within two body units of the ground.
        if (hit.y - ground.y < 2f * SuK) {
            NrCrater.CrackFan(ground, Vector3.up, -side, 14f, 0.5f, range * 0.6f, 3, 30f);
            HeroSfx.Pick(ground, 0.7f, "nr_ground_crack");
        }
        int hurt = 0;
        foreach (var e in InArc(c, f, range, 80f)) {
            Vector3 d = Combat.Pos(e) - c; d.y = 0f;
            // Outward, bent a little along the sweep of the blade.
            Vector3 dir = (d.normalized - side * 0.6f).normalized;
            // Enemies that the hit does not kill are thrown instead.
            if (!Hurt(e, rage ? 1300f : 800f, dir, Combat.Chest(e), 3, false)) Throw(e, dir, 24f, 9f, 14f);
            hurt++;
        }
        Weight(hit, hurt > 0 ? 0.08f : 0f, 14f * SuK, hurt > 0, false);
    }

    // su_slash_over sweeps the blade down one tilted diagonal: a gouge where
    // it lands, and whatever stands on the line before the body is struck and
    // thrown outward. Phase Three hits harder.
    private void Chop(string clip) {
        var su = Su;
        if (!su) return;
        Vector3 impact = su.EventPoint(clip, "impact", new Vector3(0.2f, 0.2f, 2.4f));
        Vector3 a = su.transform.position;
        Vector3 f = su.Forward;
        Vector3 ground = Combat.Ground(impact + Vector3.up * 3f);
        bool rage = Phase >= 3;
        HeroSfx.Pick(ground, 1f, "ss_su_sword_hit", "md_staff_slam");
        HeroSfx.Pick(ground, 0.7f, "nr_crater_m");
        SsFx.SusanooSlash(su.Bone(1),
            Quaternion.LookRotation(f, Vector3.up) * Quaternion.Euler(0f, 0f, -90f),
            Range * 1.15f, 170f, 0.07f);
        SsJutsu.Crater(ground, 3.2f * SuK, 2f * SuK, CraterKind.Gouge, f);
        foreach (var e in OnLine(a, f, Range, 1.4f * SuK)) {
            Vector3 d = Combat.Pos(e) - a; d.y = 0f;
            // An enemy standing on the body's own spot has no outward direction, so forward is
            // used.
            if (!Hurt(e, rage ? 1700f : 1100f, f, Combat.Chest(e), 3, false)) Throw(e, d.sqrMagnitude > 0.0001f ? d : f, 22f, 12f, 14f);
        }
        NrCombat.Blast(unit, ground, 4.5f * SuK, 20f, 10f, 260f);
        Weight(ground, 0.1f, 18f * SuK, true, false);
    }
}
}
