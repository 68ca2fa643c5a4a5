/*
 * Hand-to-hand combo and clone-summoning moves for the Selbezo hero, built on a shared base that
 * adds damage, throw, screen-weight and puppet helpers. Each move's Update checks readiness, picks
 * or swaps a target, takes the lock through TryLock, sets its own cooldown and starts a coroutine
 * that calls Begin first and Finish before it ends. The taijutsu coroutine may open with a flying
 * kick, then runs one of four three-clip strings, dashing before any clip the target is out of
 * reach for, and ends with a pursuit. The clone coroutine plays a hand sign and spawns three timed
 * clones, staggered by small delays.
 */
using NR.Hero;
using Landfall.TABS;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace NR.Selbezo {
public abstract class SelbezoAbility : MoveAbility {
    protected SelbezoLook NL { get { return look as SelbezoLook; } }
    protected static readonly Vector3 PalmOffset = new Vector3(-0.04f, -0.16f, 0f);
    protected static readonly Vector3 PlainOverHead = new Vector3(0f, 0.95f, 0.1f);
    protected static readonly Vector3 PlainOodama = new Vector3(0f, 0.3f, 1.55f);
    /// <summary>
    /// Throw multiplies by this; at 1 the horizontal speed is used as given and the upward term is
    /// scaled by Sqrt(1) = 1.
    /// </summary>
    protected static float Far { get { return 1f; } }
    protected override bool Owns(HeroLook l) { return l is SelbezoLook; }
    protected override HeroModel.Pack PlainPack { get { return SelbezoContent.P1; } }

    /// <summary>
    /// Returns true only when this hit takes the unit from alive to dead; an already dead target or
    /// a survivor gives false. A non-negative goreStyle or own claims the victim before damage, and
    /// goreStyle also runs HeroKills.Kill at the given point.
    /// </summary>
    protected bool Hurt(Unit v, float dmg, Vector3 dir, Vector3 at, int goreStyle = -1, bool own = false) {
        if (!Combat.Alive(v)) return false;
        if (goreStyle >= 0 || own) NrCombat.Claim(v);
        Combat.Damage(v, dmg, dir, unit, false);
        if (Combat.Alive(v)) return false;
        if (goreStyle >= 0) HeroKills.Kill(v, at, dir, unit, goreStyle, 1f);
        return true;
    }

    protected void Throw(Unit v, Vector3 dir, float speed, float up, float spin = 10f) {
        // The throw is kept horizontal; a near-zero direction (squared length under 0.0001, as for
        // a victim straight above) falls back to Fwd so the launch still has a heading.
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) dir = Fwd;
        NrCombat.Fly(v, dir.normalized * speed * Far + Vector3.up * up * Mathf.Sqrt(Far), unit, spin, 1f);
    }

    /// <summary>
    /// Shake always plays and frame always adds the crack sound, but hit-stop and the impact frame
    /// fire only when CameraNear(p, 32f) passes, and the impact frame also needs the screen-effects
    /// setting.
    /// </summary>
    protected void Weight(Vector3 p, float stop, float shake, bool frame = false, bool red = false) {
        NR.Fx.ScreenFx.Shake(p, shake);
        if (frame) HeroSfx.Pick(p, 0.9f, "nr_impact_crack");
        if (!CameraNear(p, 32f)) return;
        if (stop > 0f) NR.Fx.ScreenFx.HitStop(stop, 0.04f);
        if (frame && NRPlugin.CfgScreenEffects.Value) NR.Fx.ScreenFx.ImpactFrame(0.05f, red);
    }

    protected Transform Palm {
        get { return A ? A.B[9] : null; }
    }

    /// <summary>
    /// Returns the sphere of the first event named ev that carries one, or fallback when the clip
    /// is missing or no such event exists.
    /// </summary>
    protected static Vector3 SphereAt(string clip, string ev, Vector3 fallback) {
        NR.Anim.AnimClip c = NR.Anim.AnimClip.Get(clip);
        if (c != null) foreach (NR.Anim.AnimClip.Event e in c.Events)
            if (e.name == ev && e.hasSphere) return e.sphere;
        return fallback;
    }

    /// <summary>
    /// side plus forward is rotated by the look's yaw and scaled by A.Scale, lifted 1.5 scaled
    /// units and dropped to ground; e.g. side (1,0,0), forward 2, yaw 90, scale 1 gives an offset
    /// of (2,0,-1).
    /// </summary>
    protected ClonePuppet Puppet(Vector3 side, float forward, float faceYawOffset) {
        if (!A) return null;
        Quaternion q = Quaternion.Euler(0f, look.AvatarYaw, 0f);
        Vector3 at = Combat.Ground(A.transform.position + q * (side + Vector3.forward * forward) * A.Scale + Vector3.up * 1.5f * A.Scale);
        return Copy(at, look.AvatarYaw + faceYawOffset);
    }

    protected ClonePuppet Copy(Vector3 ground, float yaw) {
        return Plain ? ClonePuppet.MakeCopy(unit, ground, yaw, true)
            : ClonePuppet.Make(NL, ground, yaw, true);
    }

    protected static void PoofAll(IEnumerable<ClonePuppet> ps) {
        foreach (ClonePuppet p in ps) if (p) p.Poof();
    }

    /// <summary>
    /// Floored when the main rig is less than 0.55 x the Y scale (scale at least 0.5) above the
    /// ground below it; scale 1 gives 0.55, scale 0.2 still gives 0.275. A missing unit, data or
    /// rig counts as standing.
    /// </summary>
    protected static bool Floored(Unit t) {
        if (!t || !t.data || !t.data.mainRig) return false;
        Vector3 r = t.data.mainRig.position;
        return r.y - Combat.Ground(r).y < 0.55f * Mathf.Max(0.5f, t.transform.localScale.y);
    }

    protected static float Len(string clip, float fallback) {
        NR.Anim.AnimClip c = NR.Anim.AnimClip.Get(clip);
        return c == null ? fallback : c.Length;
    }
}

// Taijutsu : chaînes et enchaînements qui finissent loin
public class NrTaijutsuAbility : SelbezoAbility {
    protected override float InitialCooldown { get { return Random.Range(0.8f, 2f); } }

    /// <summary>
    /// Each row is a three-clip combo; its last clip is the finisher that Hit treats as heavy.
    /// </summary>
    static readonly string[][] strings = {
        new string[] { "nr_jab", "nr_cross", "nr_kick_round" },
        new string[] { "nr_jab", "nr_hook", "nr_uppercut" },
        new string[] { "nr_cross", "nr_knee", "nr_kick_spin" },
        new string[] { "nr_kick_front", "nr_jab", "nr_kick_spin" } };

    protected override void Update() {
        base.Update();
        if (!Usable || !Ready) return;
        Unit t = TargetUnit;
        if (!Combat.Alive(t)) return;
        // A floored target is swapped for a standing unit within 7 units when one exists, unless
        // forced; in plain mode the move gives up if the target is still floored.
        if (Floored(t) && !Forced) {
            Unit s = StandingNear(7f, t);
            if (s != null) t = s;
            if (Plain && Floored(t)) return;
        }
        float d = Vector3.Distance(Combat.Pos(t), Center);
        // The flying opener needs the target 3.6 to 7.5 units out and standing, the clip present
        // and a 60% roll; otherwise anything past 3.4 units is skipped unless forced, so at 5
        // units a failed roll means no attack this frame.
        bool flying = d > 3.6f && d < 7.5f && !Floored(t) && NR.Anim.AnimClip.Has("nr_kick_flying") && Random.value < 0.6f;
        if (d > 3.4f && !flying && !Forced) return;
        if (!TryLock()) return;
        Forced = false;
        cooldownLeft = Random.Range(2.8f, 4.5f);
        StartCoroutine(Do(t, flying));
    }

    IEnumerator Do(Unit t, bool kick) {
        Begin();
        look.Emote("determined", 3f);
        // saut glide du manga : propulsion + kick en l'air
        if (kick) {
            float r = 4.06f * A.Scale;
            // Dashes only when the flat distance exceeds the kick reach of 4.06 x scale by more
            // than 0.4.
            if (Combat.Flat(Combat.Pos(t) - A.transform.position) > r + 0.4f)
                yield return DashTo(t, r, 8.5f, look.RunClip, 0.8f);
            if (!A) yield break;
            look.Emote("shout", 1.0f);
            NR.Fx.NrFx.HandLines(A.B[15], 0.4f);
            // The flying kick is passed last = true, so it deals finisher damage and throws the
            // target.
            yield return Strike("nr_kick_flying", t, v => Hit(v, true, "nr_kick_flying"), 1f, "");
            if (!A || !Combat.Alive(t)) { Finish(); yield break; }
        }
        string[] seq = strings[Random.Range(0, strings.Length)];
        for (int i = 0; i < seq.Length && Combat.Alive(t) && A; i++) {
            string clip = seq[i];
            float range = Reach(clip);
            // A dash closes the gap only when the target is more than 0.35 beyond the clip's
            // reach.
            if (Vector3.Distance(Combat.Pos(t), A.transform.position) > range + 0.35f)
                yield return DashTo(t, range, 8.5f, look.RunClip, 0.8f);
            if (!A) break;
            bool last = i == seq.Length - 1;
            // Only the finisher shouts and draws hand lines, from B[15] for kick or knee clips,
            // else from Palm; it also passes an empty string where earlier clips pass null.
            if (last) { look.Emote("shout", 0.8f); NR.Fx.NrFx.HandLines(clip.Contains("kick") || clip.Contains("knee") ? A.B[15] : Palm, 0.35f); }
            yield return Strike(clip, t, v => Hit(v, last, clip), 1.15f, last ? "" : null);
        }
        // Pursuit hits count as non-finishers, so they deal 170 and only knock.
        yield return Pursue(t, v => Hit(v, false, "hero_ground_punch"), 10f);
        Finish();
    }

    /// <summary>
    /// Normal hits deal 170 and a knock of 3 along the flat direction; the finisher deals 380,
    /// claims the victim and throws it, an uppercut at 9 horizontal and 15 up, others at 19 and 6,
    /// then adds 0.05 hit-stop and 2.2 shake.
    /// </summary>
    void Hit(Unit v, bool last, string clip) {
        if (!Combat.Alive(v)) return;
        Vector3 chest = Combat.Chest(v);
        Vector3 dir = FlatTo(Combat.Pos(v));
        bool isKick = clip.Contains("kick") || clip.Contains("knee");
        Hurt(v, last ? 380f : 170f, dir, chest, -1, last);
        NR.Fx.NrFx.Impact(chest, dir, last ? 1.2f : 0.6f);
        HeroSfx.Pick(chest, last ? 1f : 0.85f,
            isKick ? "nr_kick_h" : last ? "nr_punch_h" : "nr_punch_m");
        if (last) {
            bool up = clip == "nr_uppercut";
            Throw(v, dir, up ? 9f : 19f, up ? 15f : 6f, 9f);
            Weight(chest, 0.05f, 2.2f, false, false);
        } else {
            Combat.Knock(v, dir * 3f, 1f);
            NR.Fx.ScreenFx.Shake(chest, 0.7f);
        }
    }
}

// Clones de l'ombre : signe, puis trois clones alliés autour de Selbezo
public class NrShadowCloneAbility : SelbezoAbility {
    /// <summary>
    /// Used as each clone's lifetime and as the lower bound of the 20 to 26 second cooldown.
    /// </summary>
    public const float CloneSeconds = 20f;
    protected override float InitialCooldown { get { return Random.Range(1.5f, 3.5f); } }

    protected override void Update() {
        base.Update();
        if (!Usable || !Ready) return;
        Unit t = TargetUnit;
        if (!Combat.Alive(t) || (Vector3.Distance(Combat.Pos(t), Center) > 28f && !Forced)) return;
        // Unless forced, no new batch is cast while any clone of this unit remains or the target
        // is beyond 28 units.
        if (ShadowCloneUnit.Count(unit) > 0 && !Forced) return;
        if (!TryLock()) return;
        Forced = false;
        cooldownLeft = Random.Range(CloneSeconds, 26f);
        StartCoroutine(Do(t));
    }

    IEnumerator Do(Unit t) {
        Begin();
        if (t) Face(Combat.Pos(t));
        // The voiced call needs a non-plain look, A set and the sound present; the emote length of
        // 2.86 matches the hold below.
        bool call = !Plain && A && NR.Fx.Sfx.Has("nr_user_clone_call");
        look.Emote("shout", call ? 2.86f : 1.2f);
        float t0 = Now;
        AudioSource voice = call ? NR.Fx.Sfx.Play("nr_user_clone_call", A.ChestPos, 1f, 1f, 8f, 160f, false, A.transform, 0.75f, 0.3f) : null;
        bool made = false, held = false;
        // Only the first sign event acts: with the call it freezes the pose by setting speed 0 and
        // defers spawning, without it the clones spawn at once with sound.
        yield return Play("nr_sign_clone", t, e => {
            if (e != "sign" || made || held) return;
            if (A) HeroSfx.Pick(A.ChestPos, 0.9f, "nr_sign");
            if (call) {
                held = true;
                if (A) A.Player.Speed = 0f;
            } else {
                made = true;
                Make(true);
            }
        }, 1.1f, 0f, new string[] { "sign" }, 0.45f, 0.06f);
        if (call) {
            // voix complète : on garde la pose du signe
            while (Alive && A && Now - t0 < 2.86f) {
                if (Combat.Alive(t)) Face(Combat.Chest(t));
                yield return null;
            }
            if (A) A.Player.Speed = 1.1f;
            if (!Alive) {
                if (voice) NR.Fx.Sfx.FadeOut(voice, 0.15f);
                Finish();
                yield break;
            }
            made = true;
            // Clones from the voiced path spawn without their own sound.
            Make(false);
            if (held) yield return Wait(0.45f);
        }
        // Covers the case where the sign event never fired.
        if (!made) Make(true);
        Finish();
    }

    /// <summary>
    /// Spawns three clones on the first three of four spots (left, right, rear left), rotated by
    /// yaw and scaled; a blocked spot is pulled in to 60%. Each spawn waits 0.06 s times its index
    /// and is skipped if the unit has died meanwhile.
    /// </summary>
    void Make(bool sound) {
        if (!A) return;
        int n = 3;
        Quaternion q = Quaternion.Euler(0f, look.AvatarYaw, 0f);
        Vector3[] spots = {
            new Vector3(-1.7f, 0f, 0.3f), new Vector3(1.7f, 0f, 0.3f),
            new Vector3(-1.2f, 0f, -1.4f), new Vector3(1.2f, 0f, -1.4f) };
        for (int i = 0; i < n; i++) {
            Vector3 p = Combat.Ground(A.transform.position + q * spots[i] * A.Scale + Vector3.up * 1.5f);
            if (!Nav.Free(p, A.Scale))
                p = Combat.Ground(A.transform.position + q * (spots[i] * 0.6f) * A.Scale + Vector3.up * 1.5f);
            int k = i;
            bool plain = Plain;
            float yaw = look.AvatarYaw;
            HeroRunner.Delay(0.06f * k, () => {
                if (!unit || !Combat.Alive(unit)) return;
                // Plain copies keep the yaw captured at cast time; the other branch reads the
                // look's yaw when the delay ends.
                if (plain) ShadowCloneUnit.SpawnCopy(unit, p, yaw, CloneSeconds, sound);
                else ShadowCloneUnit.Spawn(unit, p, look ? look.AvatarYaw : 0f, CloneSeconds, sound);
            });
        }
    }
}
}
