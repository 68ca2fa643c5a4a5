/*
 * Runs a one-time transformation sequence for the unit, with two paths chosen by Plain:
 * PlainUpdate starts PlainDo, and Update starts Do through Go. LastStand can also start Do. Each
 * path checks the health fraction or a timer each frame, locks the unit, then runs a coroutine.
 * The coroutine walks a list of timed events (from the clip, falling back to a fixed table) and
 * calls Flames, Grow, Wings and Burst as each time passes. The done, running, grown and burst
 * flags are shared across frames: done stops any repeat, and burst and grown make sure each effect
 * fires once even if its event never arrives.
 */
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;

namespace NR.SixPaths {
public class SsCompleteAbility : SasukeAbility {
    /// <summary>
    /// At is a fraction of max health: with maxHealth 1000, health 240 gives 0.24 &lt; 0.25 and
    /// triggers. After is the number of seconds since SL.SusanooSince after which the full path
    /// triggers anyway.
    /// </summary>
    public const float At = 0.25f, After = 45f;
    /// <summary>
    /// running is cleared when another ability takes over the unit, which allows a retry. grown
    /// lets an interrupted run still enter the complete state. burst guards Burst against firing
    /// twice.
    /// </summary>
    private bool done, running, grown, burst;
    /// <summary>
    /// Holds the first in-battle time PlainUpdate saw, with -1 meaning unset. It is the start point
    /// for the 75-second trigger.
    /// </summary>
    private float since = -1f;

    public override bool Cinematic => true;
    protected override bool AnyPhase => true;
    protected override bool DodgeableStrikes => false;
    public bool Done => done;

    private void PlainUpdate() {
        if (!unit || !data || data.Dead || !A || !NRAbility.InBattle) return;
        if (since < 0f) since = Time.time;
        // Another ability now owns the unit, so this run was cut off. done stays false, so the
        // sequence can start again.
        if (running && NRAbility.Running(unit) != this) running = false;
        if (done || running || data.maxHealth <= 0) return;
        // Proceeds when health is below At or 75 s have passed, and only if Ready too. Forced
        // overrides both checks: at half health after 30 s, only Forced continues.
        if (!(data.health / data.maxHealth < At || Time.time - since > 75f) || !Ready)
            if (!Forced) return;
        // A failed lock returns before Forced is cleared, so a forced request retries next frame.
        if (!TryLock()) return;
        Forced = false;
        running = true;
        StartCoroutine(PlainDo());
    }

    /// <summary>
    /// Event names with their times in seconds. The event loops use a single forward index, so
    /// events must be in ascending time order.
    /// </summary>
    private static readonly (string, float)[] fallback = {
        ("flames", 0f), ("kneel", 1f), ("wings", 2f), ("full", 3.2f), ("end", 3.97f) };
    private IEnumerator PlainDo() {
        Begin();
        var A1 = AnimClip.Get("su_form_complete");
        float len = A1 != null ? A1.Length : 4.2f;
        var events = SsScene.Events(A1, fallback);
        float fullAt = events.Where(x => x.Item1 == "full").Select(x => x.Item2).DefaultIfEmpty(3.2f).First();
        // With fullAt 3.2 at Time.time 10, the unit stays untouchable until 14.2.
        MoveKit.Untouchable[unit] = Time.time + fullAt + 1f;
        Finale.Hold(len + 2f);
        burst = false;
        if (SsPlain.StageOf(PL) < 1) { SsPlain.Susanoo(PL, 1, 0.4f, true); yield return Wait(0.5f); }
        Flames();
        // Grows over at least 0.6 s, otherwise 70% of fullAt: 3.2 gives 2.24 s.
        var body = SsPlain.Susanoo(PL, 2, Mathf.Max(0.6f, fullAt * 0.7f), true);
        if (body != null && A1 != null) body.Act("su_form_complete", 1f, null, 0.1f);
        // Starts the sound 1.4 s before the full beat, clamped to zero for early beats.
        SoundIn(Mathf.Max(0f, fullAt - 1.4f), () => A ? A.transform.position : Center,
            "ss_susanoo_complete", "md_god_tree_burst", 1f);
        // t advances by Dt each frame. The inner loop fires every event whose time has passed, so
        // one long frame can fire several events. next only rises, so each event fires at most
        // once.
        float t = 0f; int next = 0;
        while (t < len && A) {
            t += Dt;
            while (next < events.Count && events[next].Item2 <= t) {
                string ev = events[next++].Item1;
                if (ev == "wings") Wings();
                else if (ev == "full" && !burst) Burst();
            }
            yield return null;
        }
        // Covers a missing "full" event or a loop that ended early, so Burst still happens once.
        if (!burst && A) Burst();
        SsPlain.Guard(PL, 3);
        if (Su) SsPlain.Keep(PL, Su, 8f);
        done = true; running = false;
        Finish();
    }

    protected override void Update() {
        base.Update();
        // Plain mode is handled entirely by PlainUpdate.
        if (Plain) { PlainUpdate(); return; }
        if (!unit || !data || data.Dead || !SL || !A || !NRAbility.InBattle) return;
        // Cut off by another ability: the camera is released. A body that has already grown still
        // gets the complete state.
        if (running && NRAbility.Running(unit) != this) {
            running = false;
            LetCameraGo();
            if (grown && SL.Phase < 3) SL.EnterComplete();
        }
        if (done || running || Phase != 2 || data.maxHealth <= 0) return;
        // Unlike the plain path, Ready is not checked here. With SusanooSince at 100, Time.time
        // 146 gives 46 > 45 and triggers.
        if (!(data.health / data.maxHealth < At ||
              (SL.SusanooSince > 0 && Time.time - SL.SusanooSince > After)) && !Forced) return;
        Forced = false;
        Go();
    }

    /// <summary>
    /// Starts the sequence from outside and raises health to at least 20% of max: health 50 of 1000
    /// becomes 200. Returns false when the sequence is already done or running, outside Phase 2, or
    /// when the lock fails.
    /// </summary>
    public bool LastStand() {
        if (done || running || Phase != 2 || !NRAbility.InBattle) return false;
        if (!Go()) return false;
        data.health = Mathf.Max(data.health, data.maxHealth * 0.2f);
        return true;
    }

    /// <summary>
    /// Clears the pairing, the current hero ability and look control before locking. These side
    /// effects stay even if TryLock fails.
    /// </summary>
    private bool Go() {
        if (SL && SL.Paired) SL.BreakPair();
        var cur = NRAbility.Running(unit) as HeroAbility;
        if (cur != null && cur != this) cur.CutShort();
        if (look.Control) look.Control = false;
        if (!TryLock()) return false;
        running = true;
        StartCoroutine(Do());
        return true;
    }

    private IEnumerator Do() {
        Begin();
        // Without su_form_complete, timing comes from ss_complete_form instead.
        string form = MoveAbility.Has("su_form_complete") ? "su_form_complete" : null;
        var A1 = AnimClip.Get(form) ?? AnimClip.Get("ss_complete_form");
        float len = A1 != null ? A1.Length : 4.2f;
        // Unlike the plain path, untouchability covers the whole clip plus one second.
        MoveKit.Untouchable[unit] = Time.time + len + 1f;
        Finale.Hold(len + 2f);
        grown = burst = false;
        look.Emote("glare", 2f);
        var events = SsScene.Events(A1, fallback);
        float kneel = events.Where(x => x.Item1 == "kneel").Select(x => x.Item2).DefaultIfEmpty(1f).First();
        float fullAt = events.Where(x => x.Item1 == "full").Select(x => x.Item2).DefaultIfEmpty(3.2f).First();
        if (Su && form != null) Su.Act(form, 1f, null, 0.1f);
        // Kneel + grow from ss_complete_form, paced so its body, wings and
        // helm beats land on the Susanoo form's own. Clip missing -> the
        // plain rider clip.
        if (form != null && MoveAbility.Has("ss_complete_form"))
            StartCoroutine(RiderPaced("ss_complete_form", new Vector2[] {
                Vector2.zero,
                new Vector2(kneel, SsScene.At("ss_complete_form", "body", 1.33f)),
                new Vector2(SsScene.At(form, "wings", 2f), SsScene.At("ss_complete_form", "wings", 2.07f)),
                new Vector2(fullAt, SsScene.At("ss_complete_form", "helm", 2.73f)) }, 0f));
        else RiderPlay(C("ss_complete_form", "ss_susanoo_form", SsLook.RiderClip));
        SoundIn(Mathf.Max(0f, fullAt - 1.4f), () => A ? A.transform.position : Center,
            "ss_susanoo_complete", "md_god_tree_burst", 1f);
        Beat("start");
        float t = 0f; int next = 0;
        while (t < len && look && A) {
            t += Dt;
            while (next < events.Count && events[next].Item2 <= t) {
                string ev = events[next++].Item1;
                if (ev == "flames") Flames();
                else if (ev == "kneel") { Grow(form, t, kneel, fullAt); Beat("grow"); }
                else if (ev == "wings") Wings();
                else if (ev == "full" && !burst) Burst();
                else if (ev == "end") look.Emote("smirk", 2f);
            }
            yield return null;
        }
        // Makes sure Grow and Burst each run once even when their events were absent or the loop
        // ended early.
        if (!grown && A) Grow(form, len, kneel, fullAt);
        if (!burst && A) Burst();
        RiderRest();
        // The short wait lets the last shot settle before the camera is released.
        yield return Wait(0.4f);
        LetCameraGo();
        done = true; running = false;
        Finish();
    }

    /// <summary>
    /// Raises the stage-2 body at the current scale and ticks its clip forward to t so it joins
    /// mid-animation. It then swells to stage-2 scale by fullAt: kneel 1 and fullAt 3.2 give a 2.2
    /// s swell, never under 0.3 s.
    /// </summary>
    private void Grow(string form, float t, float kneel, float fullAt) {
        grown = true;
        float to = Su ? Su.Scale : SsContent.StageScale[1];
        var b = SL.RaiseSusanoo(2, 0f, 0.35f);
        if (b && b.Body) {
            b.Body.Scale = to;
            if (form != null) { b.Act(form, 1f, null, 0f); b.Body.Player.Tick(t); }
            NR.Fx.SsFx.SusanooForm(b.Body, 2, Mathf.Max(0.5f, fullAt - t));
            StartCoroutine(Swell(b, to, SsContent.StageScale[2], 0f, Mathf.Max(0.3f, fullAt - t)));
        }
        // Entered whether or not a body was raised.
        SL.EnterComplete();
        ScreenFx.Shake(A.transform.position, 8f);
    }

    private void Flames() {
        Vector3 p = A.transform.position;
        // An existing Susanoo body gets a flare; without one, the flames go on the rider's
        // transform.
        if (Su) StartCoroutine(Flare(Su, 2.5f, 2.5f));
        else SsFx.SusanooFlames(A.transform, 3f, 2.5f);
        if (HeroSfx.Has("ss_susanoo_flames")) HeroSfx.Exact(p, 1f, "ss_susanoo_flames");
        else HeroSfx.Pick(p, 1f, "md_limbo_summon");
        ScreenFx.Shake(p, 8f);
    }

    /// <summary>
    /// Waits after seconds, then eases with smoothstep: k 0.25 gives 0.156 and k 0.5 gives 0.5. It
    /// snaps to the target at the end and stops early if the body is destroyed. Max(0.1) guards the
    /// division.
    /// </summary>
    private IEnumerator Swell(BigAvatar b, float from, float to, float after, float seconds) {
        yield return Wait(after);
        float t0 = Now;
        while (b && b.Body && Now - t0 < seconds) {
            float k = (Now - t0) / Mathf.Max(0.1f, seconds);
            k = k * k * (3f - 2f * k);
            b.Body.Scale = Mathf.Lerp(from, to, k);
            yield return null;
        }
        if (b && b.Body) b.Body.Scale = to;
    }

    private void Wings() {
        Vector3 p = A.transform.position;
        if (!HeroSfx.Has("ss_susanoo_complete")) HeroSfx.Pick(p + Vector3.up * 10f, 1f, "nr_whoosh_l");
        FxLib.Spawn("dust_ring", p, 4f);
        ScreenFx.Shake(p, 8f);
        NrCombat.Blast(unit, p, 9f, 16f, 6f, 80f);
    }

    private void Burst() {
        // Set first, so neither the event loop nor the end-of-sequence check calls Burst again.
        burst = true;
        Vector3 p = A.transform.position;
        if (!HeroSfx.Has("ss_susanoo_complete")) HeroSfx.Pick(p, 1f, "nr_transform_burst");
        HeroSfx.Pick(p, 0.7f, "nr_crater_l");
        SsJutsu.Crater(p, 9f, 3f, CraterKind.ShockRing, Vector3.down);
        NrCombat.Blast(unit, p, 17f, 34f, 14f, 520f);
        Weight(p, 0.14f, 32f, true, false);
        if (HasCamera) CamDirector.Shake(0.5f, 0.8f);
    }

    // Close by Sasuke's shoulder at the start; once the grow begins, a wider
    // low shot up the towering body.
    private void Beat(string kind) {
        if (!A) return;
        // s is the horizontal side axis: facing (0,0,1) gives s = (1,0,0).
        Vector3 f = Fwd, s = Vector3.Cross(Vector3.up, f);
        Vector3 at = A.transform.position;
        switch (kind) {
            case "start": Shot(at + f * 19f + s * 7f + Vector3.up * 1.5f,
                at + Vector3.up * 6f, 60f, true, 70f, 8f, 6f); break;
            case "grow": Shot(at + f * 36f + s * 15f + Vector3.up * 3f,
                at + Vector3.up * 11f, 62f, false, 80f, 8f, 1.2f); break;
        }
    }
}
}
