/*
 * Plays a staged Susanoo transformation for a hero once health falls to or below a set fraction,
 * or when forced. SsScene reads timed event markers from animation clips, falling back to given
 * times, and caches vector fields parsed from clip JSON. In full mode, Update calls Go, which
 * takes the ability lock and runs Do. Do builds a sorted timeline with Steps and fires each stage
 * as elapsed time passes, then forces any key stage it missed. Plain mode runs the shorter PlainDo
 * with fixed waits, and the done flag stops either mode from running twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;
using UnityEngine;
using NR.Anim;
using NR.Hero;
using NR.Fx;
using NR.Selbezo;
using NR.Abilities;

namespace NR.SixPaths {
  internal static class SsScene {
    /// <summary>
    /// Drops hand, foot, prop and stomp contact markers, then adds a fallback only when its name is
    /// not already present, and sorts by time; clip ("ribs",1.2) with fallbacks
    /// ("ribs",1.5),("arms",2) gives ribs 1.2, arms 2.
    /// </summary>
    public static List<(string name, float t)> Events(AnimClip c, (string, float)[] fallback) {
      List<(string, float)> o = new List<(string, float)>();
      if (c != null) foreach (AnimClip.Event e in c.Events)
        if (e.name != "hand" && e.name != "foot" && e.name != "prop" && e.name != "stomp") o.Add((e.name, e.t));
      foreach ((string, float) b in fallback) if (!o.Any(x => x.Item1 == b.Item1)) o.Add(b);
      o.Sort((a, c2) => a.Item2.CompareTo(c2.Item2));
      return o;
    }
    /// <summary>
    /// Returns the first matching marker's time, or the fallback when the clip or marker is absent.
    /// </summary>
    public static float At(string clip, string ev, float fallback) {
      AnimClip c = AnimClip.Get(clip);
      if (c != null) foreach (AnimClip.Event e in c.Events) if (e.name == ev) return e.t;
      return fallback;
    }
    /// <summary>
    /// Returns every time for the marker in clip order, or an empty list when the clip or marker is
    /// absent.
    /// </summary>
    public static List<float> All(string clip, string ev) {
      List<float> o = new List<float>();
      AnimClip c = AnimClip.Get(clip);
      if (c != null) foreach (AnimClip.Event e in c.Events) if (e.name == ev) o.Add(e.t);
      return o;
    }
    public static float Len(string clip, float fallback) { AnimClip c = AnimClip.Get(clip); return c == null ? fallback : c.Length; }
    /// <summary>
    /// Keyed by clip|event|field; a null value records a miss so the JSON is not read again.
    /// </summary>
    static readonly Dictionary<string, Vector3?> fields = new Dictionary<string, Vector3?>();
    /// <summary>
    /// On a miss v is zero and the result false; parse or read exceptions are logged and also
    /// cached as a miss.
    /// </summary>
    public static bool Field(string clip, string ev, string field, out Vector3 v) {
      string k = clip + "|" + ev + "|" + field;
      if (!fields.TryGetValue(k, out Vector3? hit)) {
        hit = null;
        try {
          string path = AnimClip.Folder + "/" + clip + ".json";
          if (JAssets.Has(path)) {
            List<object> evs = MiniJson.Arr(MiniJson.Get(MiniJson.Parse(File.ReadAllText(JAssets.PathOf(path))), "events"));
            if (evs != null) foreach (object o in evs)
              if (MiniJson.Get(o, "name") as string == ev && MiniJson.Vec3(MiniJson.Get(o, field), out Vector3 got)) { hit = got; break; }
          }
        } catch (Exception e) { NRPlugin.Log.LogWarning(clip + " " + field + ": " + e.Message); }
        fields[k] = hit;
      }
      v = hit ?? Vector3.zero; return hit.HasValue;
    }
  }

  // Susanoo: the ribs, arms, armor, skull.
  public class SsSusanooAbility : SasukeAbility {
    /// <summary>
    /// Health fraction at or below which the form starts on its own.
    /// </summary>
    public const float At = 0.55f;
    const string His = "ss_susanoo_form";
    public bool Done { get { return done; } }
    /// <summary>
    /// raised, armored, full and lifted are set by Ribs, Armor, Full and Lift and reset at the
    /// start of Do, so Do can tell which stages still need forcing.
    /// </summary>
    bool done, running, raised, armored, full, lifted;
    Coroutine doing;
    public override bool Cinematic { get { return true; } }
    protected override bool AnyPhase { get { return true; } }
    protected override bool DodgeableStrikes { get { return false; } }

    public void MarkDone() { done = true; }

    /// <summary>
    /// If another ability has taken over while running, this stops Do, releases the camera and,
    /// when the ribs are up but SL.Phase is below 2, enters Susanoo so the interrupted run still
    /// ends in that state.
    /// </summary>
    protected override void Update() {
      base.Update();
      if (Plain) { PlainUpdate(); return; }
      if (!unit || !data || data.Dead || !SL || !A || !NRAbility.InBattle) return;
      if (running && NRAbility.Running(unit) != this) {
        running = false;
        if (doing != null) StopCoroutine(doing);
        LetCameraGo();
        if (raised && SL.Phase < 2) SL.EnterSusanoo();
        SL.StandAfoot(false);
      }
      // The maxHealth check keeps the health division below from dividing by zero.
      if (done || running || Phase >= 2 || data.maxHealth <= 0) return;
      // Forced bypasses the health threshold once and is cleared when a start is attempted.
      if (data.health / data.maxHealth > At && !Forced) return;
      Forced = false;
      Go();
    }

    /// <summary>
    /// Raises health to at least a quarter of max only after Go succeeds; with max 200 and health
    /// 10 it becomes 50.
    /// </summary>
    public bool LastStand() {
      if (done || running || Phase >= 2 || !NRAbility.InBattle) return false;
      if (!Go()) return false;
      data.health = Mathf.Max(data.health, data.maxHealth * 0.25f);
      return true;
    }

    /// <summary>
    /// Breaking the pair, cutting short another ability and dropping look control happen before
    /// TryLock, so they occur even when the lock then fails.
    /// </summary>
    bool Go() {
      if (SL && SL.Paired) SL.BreakPair();
      if (NRAbility.Running(unit) is HeroAbility act && act != this) act.CutShort();
      if (look.Control) look.Control = false;
      if (!TryLock()) return false;
      running = true;
      doing = StartCoroutine(Do());
      return true;
    }

    /// <summary>
    /// Unlike full mode, this also requires Ready unless forced, ignores Phase, and keeps no
    /// coroutine handle, so an interruption only clears running.
    /// </summary>
    void PlainUpdate() {
      if (!unit || !data || data.Dead || !A || !NRAbility.InBattle) return;
      if (running && NRAbility.Running(unit) != this) running = false;
      if (done || running || data.maxHealth <= 0) return;
      if (data.health / data.maxHealth > At && !Forced) return;
      if (!Ready && !Forced) return;
      if (!TryLock()) return;
      Forced = false;
      running = true;
      StartCoroutine(PlainDo());
    }

    /// <summary>
    /// Untouchable time and finale hold are sized from the ribs clip length and the armor "full"
    /// marker; with the defaults 1.4 and 2.33 they are 5.23 s and 6.73 s.
    /// </summary>
    IEnumerator PlainDo() {
      Begin();
      float ribsLen = SsScene.Len("su_form_ribs", 1.4f);
      float full = SsScene.At("su_form_armor", "full", 2.33f);
      MoveKit.Untouchable[unit] = Time.time + 1.5f + ribsLen + full;
      Finale.Hold(3f + ribsLen + full);
      look.Act(C(His, "md_intro", "nr_idle"));
      HeroSfx.Pick(A.HeadPos, 0.8f, "ss_eye_flash", "md_third_eye");
      yield return Wait(0.5f);
      if (!A) { running = false; Finish(); yield break; }
      Flames();
      yield return Wait(0.4f);
      BigAvatar su = SsPlain.Susanoo(PL, 0);
      if (su && MoveAbility.Has("su_form_ribs")) su.Act("su_form_ribs");
      SoundIn(Mathf.Max(0, SsScene.At("su_form_ribs", "ribs", 0.33f) - 0.1f), () => A ? A.ChestPos : Center,
        "ss_susanoo_ribs", "md_god_tree_burst");
      ScreenFx.Shake(A.transform.position, 10);
      // Waits at least 0.6 s, otherwise 80% of the ribs clip; 1.4 gives 1.12 s.
      yield return Wait(Mathf.Max(0.6f, ribsLen * 0.8f));
      if (!A) { running = false; Finish(); yield break; }
      BigAvatar skull = SsPlain.Susanoo(PL, 1, 0.3f);
      if (skull && MoveAbility.Has("su_form_armor")) skull.Act("su_form_armor");
      SoundIn(Mathf.Max(0, SsScene.At("su_form_armor", "armor", 0.6f) - 0.05f), () => A ? A.ChestPos : Center,
        "ss_susanoo_armour", "nr_transform_burst");
      yield return Wait(full);
      if (A) Full();
      SsPlain.Guard(PL, 2);
      if (Su) SsPlain.Keep(PL, Su, 8f);
      done = true;
      running = false;
      Finish();
    }

    /// <summary>
    /// rise is when the Susanoo ribs clip starts: its ribs marker lands on the hero's ribs marker,
    /// but never before 0.1 s after flames. Defaults give rise max(1.03,1.2)=1.2, arms 2.53, go
    /// 1.2+2.57=3.77. his pairs each scene time with the hero-clip marker it should match:
    /// (0,0),(1.53,1.53),(2.53,2.07),(4.37,2.87).
    /// </summary>
    static List<(string name, float t)> Steps(out float len, out Vector2[] his) {
      float flames = SsScene.At(His, "flames", 0.93f), ribs = SsScene.At(His, "ribs", 1.53f);
      float arms = SsScene.At(His, "arms", 2.07f), armor = SsScene.At(His, "armor", 2.87f);
      float sRibs = SsScene.At("su_form_ribs", "ribs", 0.33f), sArms = SsScene.At("su_form_ribs", "arms", 1.33f);
      float sEnd = SsScene.At("su_form_ribs", "end", SsScene.Len("su_form_ribs", 2.57f));
      List<float> slams = SsScene.All("su_form_armor", "armor");
      if (slams.Count == 0) slams.AddRange(new float[] { 0.6f, 1.07f, 1.53f });
      float rise = Mathf.Max(flames + 0.1f, ribs - sRibs), go = rise + sEnd;
      his = new Vector2[] { Vector2.zero, new Vector2(rise + sRibs, ribs), new Vector2(rise + sArms, arms),
        new Vector2(go + slams[0], armor) };
      List<(string, float)> o = new List<(string, float)> {
        ("flames", SasukeAbility.SceneTime(his, flames)), ("ribs", rise), ("arms", rise + sArms), ("armor", go),
        ("lift", SasukeAbility.SceneTime(his, SsScene.At(His, "lift", 3.07f))),
        ("eyes", go + SsScene.At("su_form_armor", "eyes", 2f)),
        ("full", go + SsScene.At("su_form_armor", "full", 2.33f)) };
      foreach (float s in slams) o.Add(("slam", go + s));
      // The run lasts until both the paced hero clip and the armor clip after go have finished;
      // defaults give at least 3.77+3=6.77 s.
      len = Mathf.Max(SasukeAbility.SceneTime(his, SsScene.Len(His, 4f)), go + SsScene.Len("su_form_armor", 3f));
      o.Add(("end", len - 0.05f));
      o.Sort((a, b) => a.Item2.CompareTo(b.Item2));
      return o;
    }

    /// <summary>
    /// t advances by Dt each frame, and the loop ends early if look or A goes away.
    /// </summary>
    IEnumerator Do() {
      Begin();
      float len; Vector2[] his;
      List<(string name, float t)> events = Steps(out len, out his);
      MoveKit.Untouchable[unit] = Time.time + len + 1f;
      Finale.Hold(len + 2f);
      raised = armored = full = lifted = false;
      look.Emote("glare", 1.5f);
      string clip = C(His, "md_intro", "nr_idle");
      look.Act(clip);
      SL.StandAfoot(true);
      HeroSfx.Pick(A.HeadPos, 0.8f, "ss_eye_flash", "md_third_eye");
      Beat("eye");
      float t = 0f;
      int next = 0;
      while (t < len && look && A) {
        t += Dt;
        if (clip == His) SasukeAbility.PaceTo(A.Player, AnimClip.Get(His), his, t, Dt);
        // Fires every event due so far, so a long frame can trigger several stages at once.
        while (next < events.Count && events[next].t <= t) {
          string what = events[next].name;
          next++;
          if (what == "flames") Flames();
          else if (what == "ribs") Ribs();
          else if (what == "arms") Arms();
          else if (what == "armor" && !armored) Armor(SasukeAbility.ClipTime(his, t), clip);
          else if (what == "lift" && !lifted) Lift(SasukeAbility.ClipTime(his, t));
          else if (what == "slam") Slam();
          else if (what == "eyes") look.Emote("glare", 2f);
          else if (what == "full" && !full) Full();
          else if (what == "end") look.Emote("smirk", 2f);
        }
        yield return null;
      }
      // Stages that never fired are forced here, using the full clip length as the clip time.
      if (!armored) Armor(SsScene.Len(clip, len), clip);
      if (!lifted) Lift(SsScene.Len(His, 4f));
      if (!full) Full();
      LetCameraGo();
      done = true;
      running = false;
      Finish();
    }

    /// <summary>
    /// Without a rider only the stand-afoot state is cleared; the seat rise, lift shot and windup
    /// handoff need one.
    /// </summary>
    void Lift(float ct) {
      lifted = true;
      BigAvatar b = Su;
      Vector3 chest = A ? A.ChestPos : Center;
      SL.StandAfoot(false);
      if (!b || !b.Rider) return;
      AnimClip wind = AnimClip.Get(His);
      float windLen = wind?.Length ?? 0;
      // Part of the windup is already spent; the rider picks it up from there.
      if (wind != null && ct < windLen) {
        b.Rider.Player.Play(wind, 0, 1, true);
        b.Rider.Player.Tick(ct);
        StartCoroutine(RiderAt(windLen - ct, SsLook.RiderClip));
      }
      // Rise time is end minus lift minus 0.4, at least 0.2; defaults give 3.93-3.07-0.4=0.46 s.
      float seconds = Mathf.Max(0.2f, SsScene.At(His, "end", 3.93f) - SsScene.At(His, "lift", 3.07f) - 0.4f);
      StartCoroutine(Rise(b, chest, seconds));
      Beat("lift");
    }

    /// <summary>
    /// Moves the seat from the chest, taken in bone 1's local space, to the stored seat with
    /// smoothstep f²(3-2f); f=0.25 gives 0.156. Then it snaps exactly to the seat.
    /// </summary>
    IEnumerator Rise(BigAvatar b, Vector3 chest, float seconds) {
      Transform spine = b && b.Body ? b.Body.B[1] : null;
      if (!spine) yield break;
      Vector3 seat = b.Seat;
      Vector3 from = spine.InverseTransformPoint(chest);
      float t0 = Now;
      while (b && Now - t0 < seconds) {
        float f = Mathf.Clamp01((Now - t0) / seconds), e = f * f * (3f - 2f * f);
        b.Seat = Vector3.Lerp(from, seat, e);
        yield return null;
      }
      if (b) b.Seat = seat;
    }

    /// <summary>
    /// Uses the dedicated flames sound when present, otherwise a fallback, and hits nearby units
    /// with a small blast.
    /// </summary>
    void Flames() {
      Vector3 p = A.transform.position;
      SsFx.SusanooFlames(A.transform, 2f);
      if (HeroSfx.Has("ss_susanoo_flames")) HeroSfx.Exact(A.ChestPos, 1f, "ss_susanoo_flames");
      else HeroSfx.Pick(A.ChestPos, 1f, "md_limbo_summon");
      look.Emote("shout", 1.2f);
      ScreenFx.Shake(p, 6);
      NrCombat.Blast(unit, p, 4.5f, 12f, 4.5f, 80f);
      Beat("flames");
    }

    /// <summary>
    /// The sound starts 0.1 s before the clip's ribs marker; the default gives 0.23 s.
    /// </summary>
    void Ribs() {
      raised = true;
      Vector3 p = A.transform.position;
      BigAvatar b = SL.RaiseSusanoo(0, 0.6f);
      if (b) {
        SsFx.SusanooForm(b.Body, 0, 0.6f);
        if (MoveAbility.Has("su_form_ribs")) b.Act("su_form_ribs");
      }
      SoundIn(Mathf.Max(0, SsScene.At("su_form_ribs", "ribs", 0.33f) - 0.1f), () => A ? A.ChestPos : p,
        "ss_susanoo_ribs", "md_god_tree_burst");
      ScreenFx.Shake(p, 10);
      Beat("ribs");
    }

    /// <summary>
    /// The arm clip plays only when no ribs clip exists, since that clip already covers the arms.
    /// </summary>
    void Arms() {
      BigAvatar su = Su;
      if (su && !MoveAbility.Has("su_form_ribs") && MoveAbility.Has("su_form_arm")) su.Act("su_form_arm", crossfade: .15f);
      ScreenFx.Shake(A.transform.position, 6);
    }

    /// <summary>
    /// The skull forms over max(1, last slam / 0.62) seconds; the default 1.53 gives about 2.47 s.
    /// The hero clip resumes from ct.
    /// </summary>
    void Armor(float ct, string clip) {
      armored = true;
      Vector3 p = A ? A.transform.position : Center;
      BigAvatar skull = SL.RaiseSusanoo(1, .3f, .45f);
      if (skull) {
        List<float> slams = SsScene.All("su_form_armor", "armor");
        float last = slams.Count > 0 ? slams[slams.Count - 1] : 1.53f;
        SsFx.SusanooForm(skull.Body, 1, Mathf.Max(1, last / .62f));
        if (MoveAbility.Has("su_form_armor")) skull.Act("su_form_armor");
      }
      SL.EnterSusanoo();
      if (look.Avatar && AnimClip.Has(clip)) look.ActFrom(clip, ct, 1f);
      SoundIn(Mathf.Max(0, SsScene.At("su_form_armor", "armor", 0.6f) - 0.05f), () => A ? A.ChestPos : p,
        "ss_susanoo_armour", "nr_transform_burst");
      Beat("armor");
    }

    /// <summary>
    /// Adds a camera shake only when this ability holds the camera.
    /// </summary>
    void Slam() {
      ScreenFx.Shake(A ? A.transform.position : Center, 8);
      if (HasCamera) CamDirector.Shake(.2f, .3f);
    }

    /// <summary>
    /// Enters Susanoo if an earlier stage has not, then lands the larger final blast and crater.
    /// </summary>
    void Full() {
      full = true;
      if (SL && !SL.Susanoo) SL.EnterSusanoo();
      Vector3 p = A ? A.transform.position : Center;
      Vector3 down = Vector3.down;
      HeroSfx.Pick(p, .7f, "nr_crater_l");
      SsJutsu.Crater(p, 4.5f, 2, CraterKind.ShockRing, down);
      NrCombat.Blast(unit, p, 11, 30, 12, 380);
      Weight(p, .12f, 24, true, false);
      if (HasCamera) CamDirector.Shake(.35f, .6f);
    }

    /// <summary>
    /// Camera positions are offsets along forward and right, scaled by A.Scale; unknown beat names
    /// do nothing.
    /// </summary>
    void Beat(string b) {
      if (!A) return;
      float s = A.Scale;
      Vector3 f = Fwd, r = Vector3.Cross(Vector3.up, f), p = A.transform.position;
      switch (b) {
        case "eye":   Shot(A.FacePos + f*1.1f*s + r*.25f*s, A.FacePos, 28, true, 40, 9, 6); break;
        case "flames": Shot(p + f*4.5f*s + r*1.6f*s + Vector3.up*1f*s, p + Vector3.up*1.4f*s, 52, true, 40, 9, 6); break;
        case "ribs":  Shot(p + f*11f*s + r*4f*s + Vector3.up*.7f*s, p + Vector3.up*4f*s, 58, true, 50, 9, 6); break;
        case "armor": Shot(p + f*17f*s + r*6f*s + Vector3.up*1.2f*s, p + Vector3.up*5f*s, 60, true, 55, 9, 6); break;
        case "lift":  Shot(p + f*9f*s + r*3f*s + Vector3.up*2.2f*s, p + Vector3.up*4.4f*s, 50, false, 55, 9, 2.5f); break;
      }
    }
  }
}
