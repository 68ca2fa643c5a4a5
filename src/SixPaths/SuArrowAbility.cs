using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;

namespace NR.SixPaths {
public class SuArrowAbility : SasukeAbility {
    private int shots;

    protected override bool ForAlt => true;
    protected override int PlainPhase => 2;
    /// <summary>
    /// The random first delay keeps several archers from shooting in step.
    /// </summary>
    protected override float InitialCooldown => UnityEngine.Random.Range(2f, 4f);

    protected override void Update() {
        base.Update();
        if (!Usable || !Ready || (!Su && !Plain)) return;
        var t = TargetUnit;
        if (!Combat.Alive(t)) return;
        float d = Combat.Flat(Combat.Pos(t) - Center);
        float scale = Su ? Su.Scale : SsContent.StageScale[1];
        // Far enough to be worth a heavenly arrow; close enough to see.
        if (d < 2f * scale || d > 75f ||
            !HeroAbility.Sight(Su ? Su.Bone(3) : A.HeadPos + Vector3.up * 3f, t))
            if (!Forced) return;
        if (!TryLock()) return;
        Forced = false;
        cooldownLeft = UnityEngine.Random.Range(7f, 10f);
        StartCoroutine(Do(t));
    }

    private IEnumerator Do(Unit t) {
        Begin();
        if (Plain) yield return PlainSusanoo(1);
        look.Emote("glare", 3f);
        yield return SuTurn(Combat.Pos(t), 0.6f);
        // Shots alternate between white and black, starting with white.
        bool black = shots++ % 2 == 1;
        string clip = C("su_bow", "su_bow_draw", "md_orb_fire");
        var c = AnimClip.Get(clip);
        bool own = c != null && c.Events.Any(e => e.name == "prop" && e.prop == "bow");
        // Release falls back to the "fire" event, then to 0.25 seconds.
        float release = SsScene.At(clip, "release", SsScene.At(clip, "fire", 0.25f));
        // The draw sound starts 1.6 seconds before release, clamped at zero.
        SoundIn(Mathf.Max(0f, release - 1.6f), () => Su ? Su.Bone(6) : Center,
            "ss_su_bow_draw", "nr_rasengan_hold", 0.8f);
        // Body bow only where the clip doesn't bring its own; otherwise the
        // prop events hold it and putting one in the hand would double it.
        if (!own) Bow(true);
        string beam = C("ss_su_cmd_shoot", SsLook.RiderClip);
        // Times the rider's "shoot" beat to the body's release.
        StartCoroutine(RiderAt(release - SsScene.At(beam, "shoot", 0.67f), beam));
        bool fired = false;
        // Over the drawing: the aim lines the arrow up and stops just after
        // it leaves.
        var aim = SxArrowAim.On(() => Su, release + 0.3f, "arrow");
        yield return SuPlay(clip, 1f, e => {
            // Any of the three release event names fires the shot, but it fires only once.
            if (!fired && (e == "release" || e == "fire" || e == "shoot")) {
                fired = true;
                Loose(t, black, clip);
            }
        }, ("release", release));
        if (aim) Destroy(aim.gameObject);
        // The shot still goes off when the clip raised no release event.
        if (!fired) Loose(t, black, clip);
        if (!own) Bow(false);
        RiderRest();
        Finish();
    }

    // Shows or hides the bow prop in the Susanoo body's hand.
    private void Bow(bool on) {
        var su = Su;
        if (!su || !su.Body) return;
        SsLook.HoldProp(su.Body, "bow", on);
    }

    private void Loose(Unit t, bool black, string clip) {
        var su = Su;
        Vector3 rel = su ? su.EventPoint(clip, "release",
            su.Body ? su.Body.transform.InverseTransformPoint(su.Bone(6)) : Vector3.up) : A.ChestPos;
        var targets = new List<Unit>();
        if (Combat.Alive(t)) targets.Add(t);
        // At Phase Three, up to two other random enemies within 14 of the target are shot as well.
        if (Phase >= 3) targets.AddRange(Combat.EnemiesIn(unit, Combat.Alive(t) ? Combat.Pos(t) : rel, 14f)
            .Where(e => Combat.Alive(e) && e != t).OrderBy(e => UnityEngine.Random.value).Take(2));
        HeroSfx.Pick(rel, 1f, "ss_su_arrow_shot", "nr_whoosh_l");
        foreach (var e in targets) {
            Vector3 at = Combat.Chest(e);
            // Where they are going, not where they stand: how you land a shot
            // on a moving target is to lead it. Damage is still the chest.
            if (e.data && e.data.mainRig) at += e.data.mainRig.velocity *
                Mathf.Clamp((at - rel).magnitude / 90f, 0f, 0.5f);
            Vector3 dir = at - rel;
            SsFx.Arrow(rel, at, 90f, black, p => Hit(p, dir, black), SuK);
        }
    }

    // White: a bigger gouge and a harder hit. Black: a smaller gouge, then
    // Amaterasu flames that set anyone near burning.
    private void Hit(Vector3 p, Vector3 dir, bool black) {
        if (!unit) return;
        Vector3 ground = Combat.Ground(p + Vector3.up);
        // Impacts more than 2.2 above the ground make no crater and center on the hit point.
        bool surface = p.y - ground.y < 2.2f;
        // At Phase Three both versions are a quarter stronger and wider.
        float rage = Phase >= 3 ? 1.25f : 1f;
        HeroSfx.Pick(p, 1f, "ss_su_arrow_hit", "nr_crater_m");
        if (surface) SsJutsu.Crater(ground, (black ? 2.4f : 3f) * rage, 1.8f * rage,
            CraterKind.Gouge, dir);
        Vector3 c = surface ? ground : p;
        // The enemy list is copied to a list because kills during the loop may change the source.
        foreach (var e in Combat.EnemiesIn(unit, c, 2.2f * rage).ToList()) {
            if (!Combat.Alive(e)) continue;
            Vector3 d = Combat.Pos(e) - c; d.y = 0f;
            NrCombat.Claim(e);
            Combat.Damage(e, (black ? 700f : 1000f) * rage, d, unit, false);
            if (!Combat.Alive(e)) HeroKills.Kill(e, Combat.Chest(e), d + Vector3.up * 0.5f, unit, 0, 1.2f);
        }
        NrCombat.Blast(unit, c, 6f * rage, 26f, 10f, (black ? 300f : 420f) * rage);
        if (black) {
            SsFx.Amaterasu(c, 2.6f * rage, 5f);
            foreach (var e in Combat.EnemiesIn(unit, c, 5.5f * rage))
                if (Combat.Alive(e)) SsJutsu.Burn(e, unit, 6f);
        }
        Weight(p, 0.06f, 12f * rage, true, false);
    }
}
}
