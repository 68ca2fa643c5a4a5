/*
 * Appearance and reaction rules for the Selbezo hero: model pack, clip names, faces and blink
 * cells, switching between a normal set and an alternate (AltLook) set that falls back to normal
 * clips when alternate ones are missing. It keeps a clone flag set at Start, a surge level up to 3
 * that drives an aura, and regen and stat boosts for the alternate form. Escapes use substitution
 * with a cooldown in normal form and quick dodges in the alternate form, while clones never
 * escape; a lethal hit may defer to the transform ability's last stand.
 */
using NR.Hero;
using Landfall.TABS;
using UnityEngine;

namespace NR.Selbezo {
public class SelbezoLook : HeroLook {
    public bool RedEyes;
    public bool IsClone { get; private set; }
    public int Surge { get; private set; }
    NR.Fx.NrAura aura;
    /// <summary>
    /// Earliest time a substitution may run again.
    /// </summary>
    float subReady;
    /// <summary>
    /// Until Start runs, EscapeChance returns 0.
    /// </summary>
    bool started;

    protected override void Start() {
        // Set before base.Start so the clone flag is ready for anything it triggers.
        IsClone = GetComponent<ShadowCloneUnit>() != null;
        base.Start();
        started = true;
        subReady = Time.time + Random.Range(1f, 3f);
    }

    /// <summary>
    /// Returns the first clip that exists, else the last argument even if missing; Has("nk_run",
    /// "nr_run") gives nr_run when nk_run is absent.
    /// </summary>
    static string Has(params string[] clips) {
        foreach (var c in clips) if (NR.Anim.AnimClip.Has(c)) return c;
        return clips[clips.Length - 1];
    }

    protected override HeroModel.Pack PackFor(bool alt) {
        // The alternate look falls back to P1 when P2 is null.
        return alt && SelbezoContent.P2 != null ? SelbezoContent.P2 : SelbezoContent.P1;
    }

    protected override string IdleClip(bool alt) {
        return alt ? Has("nk_idle", "nr_idle") : "nr_idle";
    }

    protected override string LocoClip(float speed) {
        if (AltLook) {
            if (speed > 3.4f) return Has("nk_run", "nr_run");
            if (speed > 0.6f) return Has("nk_walk", "nr_walk");
            return Has("nk_idle", "nr_idle");
        }
        if (speed > 3.4f) return "nr_run";
        if (speed > 0.6f) return "nr_walk";
        // The crossed-arm idle plays only outside battle and when the clip exists.
        return !NR.Abilities.NRAbility.InBattle && NR.Anim.AnimClip.Has("nr_idle_cross") ? "nr_idle_cross" : "nr_idle";
    }

    public override string RunClip { get { return AltLook ? Has("nk_run", "nr_run") : "nr_run"; } }
    public override float RunSpeed { get { return AltLook ? 11f : 9f; } }
    public override string GroundClip { get { return AltLook && NR.Anim.AnimClip.Has("nk_pounce") ? "nk_pounce" : base.GroundClip; } }
    public override string JumpPrefix { get { return AltLook && NR.Anim.AnimClip.Has("nk_jump_up") ? "nk_jump_" : "nr_jump_"; } }

    static readonly string[] strikes1 = { "nr_jab", "nr_cross", "nr_hook" };
    static readonly string[] strikes2 = { "nk_claw_l", "nk_claw_r", "nk_claw_double" };
    static readonly System.Collections.Generic.HashSet<string> punches = new System.Collections.Generic.HashSet<string> {
        "nr_jab", "nr_cross", "nr_hook", "nr_uppercut",
        "nk_claw_l", "nk_claw_r", "nk_claw_double", "nk_claw_upper" };

    protected override string[] StrikeClips { get { return AltLook ? strikes2 : strikes1; } }
    protected override bool IsPunch(string clip) { return punches.Contains(clip); }
    protected override HeroFace FaceOf(string name) { return NrFace.Get(name, AltLook || RedEyes); }
    /// <summary>
    /// Mark 1 only for the normal look without red eyes.
    /// </summary>
    protected override int DefaultMark(bool alt) { return !alt && !RedEyes ? 1 : 2; }

    protected override bool CanBlink(int eye) {
        // Blinks for eyes up to 5 except 4, 12 through 17, 22 and 23.
        return (eye <= 5 && eye != 4) || (eye >= 12 && eye <= 15) || eye == 16 || eye == 17 || eye == 22 || eye == 23;
    }
    protected override void BlinkCells(int eye, out int half, out int shut) {
        // Eyes from 16 up use cells 21 and 20, others 10 and 9.
        if (eye >= 16) { half = 21; shut = 20; } else { half = 10; shut = 9; }
    }

    protected override string HitClip(bool heavy) { return null; }

    protected override Color GhostColor {
        get { return AltLook ? new Color(1f, 0.3f, 0.1f, 0.5f) : new Color(1f, 0.62f, 0.18f, 0.45f); }
    }

    public override bool CanTransform {
        get { return !IsClone && GetComponentInChildren<NkTransformAbility>(true) != null; }
    }
    public override bool Cuttable { get { return !IsClone && GetComponent<ShadowCloneUnit>() == null; } }

    protected override string EvadeClip(string move) {
        // The nk prefix is used only if nk_dodge_l exists; duck falls back to the back dodge when
        // no duck clip exists.
        string p = AltLook && NR.Anim.AnimClip.Has("nk_dodge_l") ? "nk_dodge_" : "nr_dodge_";
        switch (move) {
        case "duck": return NR.Anim.AnimClip.Has(p + "duck") ? p + "duck" : p + "back";
        case "lean_back": case "hop": return p + "back";
        case "slip_l": case "roll_l": case "twist_l": case "l": return p + "l";
        default: return p + "r";
        }
    }

    protected override string DodgeClip(int kind) {
        string p = AltLook && NR.Anim.AnimClip.Has("nk_dodge_l") ? "nk_dodge_" : "nr_dodge_";
        return p + (kind == 0 ? "l" : kind == 1 ? "r" : "back");
    }
    protected override void OnDodge(int kind) {
        HeroSfx.Pick(Avatar ? Avatar.ChestPos : transform.position, 0.6f, "nr_whoosh_s");
    }

    // puissance brute, regen, yeux rouges + aura
    public void BecomeJinchuriki() {
        // Already in the alternate look means no change; otherwise surge rises to at least 1 and
        // the aura is created once, then set to the surge level.
        if (AltLook) return;
        Surge = Mathf.Max(1, Surge);
        Become(true);
        if (!aura && Avatar) aura = NR.Fx.NrAura.On(Avatar.transform, Avatar.Scale);
        if (aura) aura.SetLevel(Surge);
    }
    public void StartJinchuriki() {
        RedEyes = true;
        BecomeJinchuriki();
        ApplyKyubiStats();
        var tf = GetComponentInChildren<NkTransformAbility>(true);
        // Marks the transform ability done so it is not run again.
        if (tf) tf.MarkDone();
    }
    public void ApplyKyubiStats() {
        Unit unit = Unit;
        if (!unit) return;
        // Boost is 1.4 plus 0.15 per surge level above one, so surge 1 gives 1.4 and surge 3 gives
        // 1.7.
        MoveKit.Boost[unit] = new Vector2(float.MaxValue, 1.4f + 0.15f * Mathf.Max(0, Surge - 1));
        MoveKit.Armour[unit] = 0.85f;
        MovementHandler mh = unit.GetComponentInChildren<MovementHandler>();
        if (mh) {
            // baseSpeed starts at -1 and is captured once, so repeated calls stay at 1.25x the
            // first recorded multiplier instead of compounding.
            if (baseSpeed < 0f) baseSpeed = mh.multiplier;
            mh.multiplier = baseSpeed * 1.25f;
        }
    }
    float baseSpeed = -1f;
    public void Surged() {
        // Capped at 3; this only updates the aura and leaves stats unchanged until ApplyKyubiStats
        // runs again.
        Surge = Mathf.Min(3, Surge + 1);
        if (aura) aura.SetLevel(Surge);
    }

    protected override void Update() {
        base.Update();
        // regen Kyubi au combat quand elle domine
        DataHandler d = UData;
        if (AltLook && !IsClone && d && !d.Dead && d.maxHealth > 0f && NR.Abilities.NRAbility.InBattle) {
            // Heals (0.2% + 0.15% x surge) of max health per second, capped at max; surge 3 gives
            // 0.65% per second.
            d.health = Mathf.Min(d.maxHealth, d.health + d.maxHealth * (0.002f + 0.0015f * Surge) * Time.deltaTime);
        }
    }

    protected override void OnRagdollDeath() {
        if (aura) { aura.Off(); aura = null; HeroSfx.Pick(Avatar ? Avatar.ChestPos : transform.position, 1f, "nr_cloak_boil"); }
        ShadowCloneUnit c = GetComponent<ShadowCloneUnit>();
        if (c) c.Vanish();
    }

    public override float EscapeChance(HitInfo.Kind kind, bool big, float damage) {
        // The normal form waits for subReady, then escapes 60% of the time for big hits or hits
        // above 6% of max health (70 damage on 1000 max), else 35% for projectiles and 15%
        // otherwise.
        if (IsClone || !started) return 0f;
        // Kyubi: ne recule pas, elle encaisse / rend les coups
        if (AltLook) return big ? 0.35f : 0.2f;
        if (Time.time < subReady) return 0f;
        float frac = UData && UData.maxHealth > 0f ? damage / UData.maxHealth : 0f;
        if (big || frac > 0.06f) return 0.6f;
        return kind == HitInfo.Kind.Projectile ? 0.35f : 0.15f;
    }
    public override bool Escape(Unit attacker, Vector3 point, Vector3 dir, HitInfo.Kind kind, bool big) {
        if (AltLook) return QuickDodge(point, dir, kind, big);
        if (!Substitution.Do(this, attacker, dir)) return false;
        // A failed substitution returns false with no cooldown; a success waits 6 to 9 s divided
        // by DodgeChance (at least 0.5), so DodgeChance 2 gives 3 to 4.5 s.
        subReady = Time.time + Random.Range(6f, 9f) / Mathf.Max(0.5f, NRPlugin.DodgeChance);
        return true;
    }

    public override bool LastStand(float damage) {
        // Only a hit that would bring health to zero or below, on a living non-clone in normal
        // form, reaches the transform's last stand.
        if (AltLook || IsClone || !UData || UData.Dead || UData.health - damage > 0f) return false;
        var tf = GetComponentInChildren<NkTransformAbility>(true);
        return tf && tf.LastStand();
    }

    public override bool AllowsMove(NR.Abilities.NRAbility a) {
        // Clones may use only taijutsu, kunai, leap and travel moves.
        if (IsClone && !(a is NrTaijutsuAbility) && !(a is NrKunaiAbility) && !(a is LeapAbility) && !(a is HeroTravel)) return false;
        return true;
    }
}
}
