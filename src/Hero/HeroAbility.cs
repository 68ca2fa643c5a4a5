/*
 * Runs a hero unit's scripted abilities. It picks which look animates the unit, either the unit's
 * own hero look or a plain fallback look, decides when an ability may start, and provides
 * coroutines for dashing, jumping, falling and striking. A use starts through TryLock, which
 * checks a fair-turn score kept in static dictionaries shared by all abilities of a unit. Begin
 * then takes control of the look, and Finish or CutShort gives it back. Strike approaches the
 * target, may switch to another foe or to a ground blow, and hooks animation events so the hit
 * callback fires once. Plain looks take the parallel PlainStrike path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Hero
{
    /// <summary>
    /// Subclasses override the virtual phase, plain-pack and timing members and build their
    /// sequences from the protected coroutines below.
    /// </summary>
    public abstract class HeroAbility : NRAbility
    {
        /// <summary>
        /// Cached look. Start clears it and the look getter refills it on demand.
        /// </summary>
        HeroLook lookRef;
        /// <summary>
        /// Seconds for a turn score to halve: a score of 2 falls to 1 after 45 s and to 0.5 after
        /// 90 s.
        /// </summary>
        const float TurnHalfLife = 45f;
        /// <summary>
        /// Set by ReachUp: true when the avatar ends its jump more than 0.3 above the floor.
        /// </summary>
        protected bool Aloft;
        /// <summary>
        /// lost is the target whose approach failed during this use, and instead is the replacement
        /// picked at that moment. Later strikes at lost are redirected to instead. Begin clears
        /// both.
        /// </summary>
        Unit lost, instead;
        /// <summary>
        /// Invoked with the clip name just before Strike or PlainStrike starts the clip.
        /// </summary>
        protected Action<string> OnSwing;
        /// <summary>
        /// Set once a ground blow has been tried in this use, so Strike and Pursue together give at
        /// most one per Begin.
        /// </summary>
        bool grounded;
        /// <summary>
        /// Finish compares these: if strikes were requested but no clip ever started, the cooldown
        /// is cut to 0.7 s.
        /// </summary>
        int strikesAsked, strikesThrown;
        /// <summary>
        /// Last speed passed to DashTo. CloseIn and PlainStrike reuse it for their dashes.
        /// </summary>
        float dashSpeed = 9f;
        /// <summary>
        /// Each handler is stored with the avatar it was attached to, so it can be detached from
        /// that avatar even after A points elsewhere.
        /// </summary>
        readonly List<KeyValuePair<HeroAvatar, Action<AnimClip, AnimClip.Event>>> hooks = new List<KeyValuePair<HeroAvatar, Action<AnimClip, AnimClip.Event>>>();
        /// <summary>
        /// Needs a current avatar, since A.Player is dereferenced.
        /// </summary>
        protected void Hook(Action<AnimClip, AnimClip.Event> h)
        {
            A.Player.OnEvent += h;
            hooks.Add(new KeyValuePair<HeroAvatar, Action<AnimClip, AnimClip.Event>>(A, h));
        }
        protected void Unhook(Action<AnimClip, AnimClip.Event> h)
        {
            // Walks backwards so RemoveAt does not skip entries. Every entry holding this handler
            // is dropped, and entries whose avatar was destroyed are removed without detaching.
            for (int i = hooks.Count - 1; i >= 0; i--)
                if (hooks[i].Value == h) { if (hooks[i].Key) hooks[i].Key.Player.OnEvent -= h; hooks.RemoveAt(i); }
        }
        /// <summary>
        /// Called by CutShort and OnDisable, so no handler outlives an aborted or disabled ability.
        /// </summary>
        void UnhookAll()
        {
            foreach (var k in hooks) if (k.Key) k.Key.Player.OnEvent -= k.Value;
            hooks.Clear();
        }
        /// <summary>
        /// Returns the cache first. The unit's hero look is used only if Owns accepts it.
        /// Otherwise, while in battle with a living unit and an enabled component, it falls back to
        /// PlainLook.For and caches the result. Outside those conditions it returns null without
        /// caching, so a later call tries again.
        /// </summary>
        protected HeroLook look { get {
            if (lookRef || !unit) return lookRef;
            var l = unit.GetComponent<HeroLook>();
            if (l && Owns(l)) return lookRef = l;
            if (!InBattle || !Combat.Alive(unit) || !isActiveAndEnabled) return null;
            return lookRef = PlainLook.For(unit);
        } set { lookRef = value; } }
        protected HeroAvatar A { get { return look ? look.Avatar : null; } }
        /// <summary>
        /// By default an ability owns only non-plain hero looks. Overrides can widen this.
        /// </summary>
        protected virtual bool Owns(HeroLook l) { return l && !l.Plain; }
        protected bool Plain { get { return look && look.Plain; } }
        protected PlainLook PL { get { return look as PlainLook; } }
        /// <summary>
        /// Applied as the avatar's prop pack in Begin when the look is plain.
        /// </summary>
        protected virtual HeroModel.Pack PlainPack { get { return null; } }
        protected virtual bool ForAlt { get { return false; } }
        protected virtual bool AnyPhase { get { return false; } }
        public bool OnlySecondLook { get { return ForAlt && !AnyPhase; } }
        /// <summary>
        /// The order matters: InPhase is checked first and guarantees look is non-null before
        /// look.Control and look.IsDown are read.
        /// </summary>
        protected bool Usable { get { return InPhase && !look.Control && !look.IsDown && TurnFree && HeroBrain.Allows(this, look); } }
        /// <summary>
        /// The phase matches when the ability runs in any phase, the look is plain, the
        /// alternate-look flag equals ForAlt, or the look is in skin mode and cannot transform. A
        /// dying look never qualifies.
        /// </summary>
        protected bool InPhase { get { return look && look.Avatar && (AnyPhase || look.Plain || look.AltLook == ForAlt || (look.SkinMode && !look.CanTransform)) && !look.Dying; } }
        /// <summary>
        /// Claims the unit's single turn slot until now plus seconds, overwriting any earlier
        /// claim. TurnFree then fails for every other ability of the unit until the claim expires.
        /// </summary>
        protected void ReserveTurn(float seconds = 6f) { if (unit) turn[unit] = new KeyValuePair<HeroAbility, float>(this, Time.time + seconds); }
        /// <summary>
        /// Releases the slot only when this ability holds it.
        /// </summary>
        protected void UnreserveTurn() { KeyValuePair<HeroAbility, float> v; if (unit && turn.TryGetValue(unit, out v) && v.Key == this) turn.Remove(unit); }
        bool TurnFree { get {
            KeyValuePair<HeroAbility, float> v;
            // The slot is free with no unit, no claim, our own claim, a destroyed claimant, or an
            // expired claim.
            return !unit || !turn.TryGetValue(unit, out v) || v.Key == this || !v.Key || Time.time > v.Value;
        } }
        /// <summary>
        /// Static and keyed by unit, so all HeroAbility instances of one unit share one turn slot.
        /// </summary>
        static readonly Dictionary<Unit, KeyValuePair<HeroAbility, float>> turn = new Dictionary<Unit, KeyValuePair<HeroAbility, float>>();
        /// <summary>
        /// Per-instance usage records for fair turns, created lazily by Rec.
        /// </summary>
        static readonly Dictionary<HeroAbility, TurnRec> turnRecs = new Dictionary<HeroAbility, TurnRec>();
        /// <summary>
        /// Time each unit last started a non-travel ability. WaitsForTurn uses it to restart its
        /// waiting clock.
        /// </summary>
        static readonly Dictionary<Unit, float> lastStart = new Dictionary<Unit, float>();
        internal float UsedLately { get { return TurnScore(); } }
        /// <summary>
        /// Turning this off disables both waiting in TryLock and cooldown stretching.
        /// </summary>
        public static bool FairTurns = true;
        /// <summary>
        /// Abilities whose type name is listed here, plus cinematic ones, skip fair-turn waiting
        /// and stretching.
        /// </summary>
        static readonly HashSet<string> ownTiming = new HashSet<string> { "NkTransformAbility", "NkStartAbility", "LeapAbility",
            "MgStartAbility", "MgMeteorAbility", "HeroTravel" };
        bool OwnTiming { get { return Cinematic || ownTiming.Contains(GetType().Name); } }
        /// <summary>
        /// score decays from time at. waitingSince is -1 when not waiting.
        /// </summary>
        class TurnRec { public float score, at, waitingSince = -1f; }
        TurnRec Rec()
        {
            TurnRec r;
            // New records start with score 0 at the current time.
            if (!turnRecs.TryGetValue(this, out r)) turnRecs[this] = r = new TurnRec { at = Time.time };
            return r;
        }
        /// <summary>
        /// Decayed score: a score of 3 recorded 45 s ago reads 1.5.
        /// </summary>
        float TurnScore() { var r = Rec(); return r.score * Mathf.Pow(0.5f, (Time.time - r.at) / TurnHalfLife); }
        float LeastOther(out float average)
        {
            float lowest = float.MaxValue, total = 0; int n = 0;
            // Considers only other enabled, in-phase HeroAbility instances on the same unit that
            // are not self-timed. The average covers all of them, but the lowest covers only those
            // off cooldown.
            foreach (var a in All)
            {
                var o = a as HeroAbility;
                if (o == null || o == this || o.unit != unit || !o.isActiveAndEnabled || o.OwnTiming || !o.InPhase) continue;
                var s = o.TurnScore(); total += s; n++;
                if (o.cooldownLeft <= 0) lowest = Mathf.Min(lowest, s);
            }
            average = n > 0 ? total / n : 0;
            // -1 means no sibling is ready, which WaitsForTurn treats as no competition.
            return lowest == float.MaxValue ? -1 : lowest;
        }
        /// <summary>
        /// Holds this ability back while its score exceeds the lowest ready sibling's by more than
        /// 0.75, but for at most 1.2 s. With own 2.0 and least 1.0, 2.0 &gt; 1.75 so it waits, and
        /// after 1.2 s it is let through.
        /// </summary>
        bool WaitsForTurn()
        {
            if (!FairTurns || OwnTiming || !unit) return false;
            var least = LeastOther(out _);
            var r = Rec();
            if (least < 0 || TurnScore() <= least + 0.75f) { r.waitingSince = -1; return false; }
            float begun;
            // The clock restarts when not yet waiting, or when another ability of the unit started
            // after waiting began, so a sibling taking the turn renews the wait.
            if (r.waitingSince < 0 || (lastStart.TryGetValue(unit, out begun) && r.waitingSince < begun)) r.waitingSince = Time.time;
            if (Time.time - r.waitingSince > 1.2f) { r.waitingSince = -1; return false; }
            return true;
        }
        /// <summary>
        /// Steps run in order: fairness wait, plain-look weapon turn, base lock, then recording the
        /// use. A refusal at any step leaves no record.
        /// </summary>
        protected bool TryLock()
        {
            if (WaitsForTurn()) return false;
            if (!Forced && unit)
            {
                var pl = PlainLook.Of(unit);
                var hl = pl ? unit.GetComponent<HeroLook>() : null;
                // While the plain look holds the weapon turn, only an ability that owns the unit's
                // hero look may start, unless Forced is set.
                if (pl && pl.OwnWeaponTurn) { if (!(hl && Owns(hl))) return false; }
            }
            if (!base.TryLock()) return false;
            // Travel never counts as a use, so it neither raises its own score nor restarts
            // siblings' waits.
            if (!(this is HeroTravel)) { NoteUse(); if (unit) lastStart[unit] = Time.time; }
            return true;
        }
        protected void NoteUse()
        {
            var r = Rec();
            // Adds one to the decayed value: 1.5 becomes 2.5, stamped now, and any wait ends.
            r.score = TurnScore() + 1f;
            r.at = Time.time;
            r.waitingSince = -1;
        }

        // ---- Movement ----

        public static float LandDist = 0.3f;
        /// <summary>
        /// Aborts a running use immediately: stops its coroutines and event hooks, clears aim and
        /// pose, ends blow tracking and the act. For plain looks it also returns control and
        /// resumes normal attacks. It then releases hold and lock.
        /// </summary>
        public void CutShort()
        {
            StopAllCoroutines();
            UnhookAll();
            if (look)
            {
                look.AimAt = null;
                look.PostPose = null;
                look.Blow.End();
                look.StopAct();
                if (look.Plain) { look.Control = false; look.SyncRagdoll(); if (A) A.HideProps(); PL.ResumeAttacks(); }
            }
            Hold(false);
            Unlock();
        }
        /// <summary>
        /// Only shortens the cooldown, never lengthens it.
        /// </summary>
        public void Hurry(float seconds) { if (cooldownLeft > seconds) cooldownLeft = seconds; }
        void StretchCooldown()
        {
            if (!FairTurns || OwnTiming || cooldownLeft <= 0) return;
            float average; LeastOther(out average);
            // Adds 25% per point that the score exceeds the siblings' average plus one, capped at
            // 3 points (×1.75). Score 3.5 against average 1.5 gives 1 point, so ×1.25.
            cooldownLeft *= 1 + Mathf.Clamp(TurnScore() - average - 1f, 0f, 3f) * 0.25f;
        }
        /// <summary>
        /// Casts from one point toward the other. On a hit, to is moved to the hit point and true
        /// is returned. Moves shorter than 0.05 never count as walled.
        /// </summary>
        protected static bool Walled(Vector3 from, ref Vector3 to, out RaycastHit wall)
        {
            wall = default(RaycastHit);
            var bump = to - from;
            float bl = bump.magnitude;
            if (bl < 0.05f || !Combat.StaticCast(from, bump / bl, bl, out wall)) return false;
            to = wall.point;
            return true;
        }
        protected static void WallHit(RaycastHit wall, Vector3 dir)
        {
            var p = wall.point;
            // Falls back to facing against the travel direction when the hit normal is zero.
            FxLib.Spawn("metal_spark", p, Quaternion.LookRotation(wall.normal.sqrMagnitude > 0.0001f ? wall.normal : -dir),
                0.6f);
            if (wall.collider) Shatter.Chips(wall.collider, p, wall.normal, dir, 0.35f, 0.6f);
            HeroSfx.Pick(p, 0.8f, "dv_cs_ricochet", "dv_cs_tink");
        }
        protected override void Start()
        {
            base.Start();
            // Forces the look getter to resolve anew once the base has started.
            lookRef = null;
        }
        /// <summary>
        /// When the look asks for unscaled time, waits and motion here use the unscaled clock and
        /// ignore the time scale.
        /// </summary>
        protected float Now { get { return !look || !look.Unscaled ? Time.time : Time.unscaledTime; } }
        protected float Dt { get { return !look || !look.Unscaled ? Time.deltaTime : Time.unscaledDeltaTime; } }
        protected IEnumerator Wait(float s)
        {
            // Polled each frame against Now, so a wait follows the same clock as the look.
            float t0 = Now;
            while (Now - t0 < s) yield return null;
        }
        protected bool InReach(Unit t, string clip)
        {
            // Missing avatar or target data counts as in reach, so callers go ahead.
            if (!A || !t || !t.data) return true;
            if (Plain) return PlainInReach(t, clip);
            float sa = A.Scale, st = Slashes.ScaleOf(t);
            float y = A.transform.position.y;
            float feet = Combat.Pos(t).y - 1f * st;
            float top = (t.data.head ? t.data.head.position.y : Combat.Chest(t).y + 0.45f * st) + 0.2f * st;
            // The avatar's vertical band runs from 0.35 below its feet to 2.3 above, by its scale.
            // The target spans from its feet to 0.2 above its head. The two must overlap.
            float low = y - 0.35f * sa, high = y + 2.3f * sa;
            float gapY = feet > high ? feet - high : top < low ? low - top : 0f;
            var flat = Combat.Pos(t) - A.transform.position;
            flat.y = 0;
            // Flat distance limit: with both scales 1 and the default reach 1.05, the limit is
            // 1.05 + 1.2 + 0.35 = 2.6.
            return gapY <= 0f && flat.magnitude <= Reach(clip) + 1.2f * sa + 0.35f * st && Sight(A.ChestPos, t);
        }
        /// <summary>
        /// Jumps beside a target standing higher, so a strike can meet it. Nothing happens unless
        /// the target's feet are more than 0.9 scale above the avatar and its chest is no more than
        /// 8 scale above.
        /// </summary>
        protected IEnumerator ReachUp(Unit t, string clip)
        {
            Aloft = false;
            if (!A || !Combat.Alive(t)) yield break;
            float sa = A.Scale, st = Slashes.ScaleOf(t);
            if (Combat.Pos(t).y - 1f * st - A.transform.position.y <= 0.9f * sa || Combat.Chest(t).y - A.transform.position.y > 8f * sa) yield break;
            var dir = Combat.Pos(t) - A.transform.position;
            dir.y = 0;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Quaternion.Euler(0f, look.AvatarYaw, 0f) * Vector3.forward;
            // Height chosen so the clip's strike point meets the target's chest.
            float y = Combat.Chest(t).y - StrikeY(clip) * sa;
            float reach = Reach(clip);
            var side = Vector3.Cross(Vector3.up, dir);
            var spot = default(Vector3);
            bool found = false;
            // Candidates at reach distance from the target, tried in order: the avatar's side, the
            // far side, both flanks, then the near diagonals. The first free spot with line of
            // sight wins.
            foreach (var o in new[] { -dir, dir, side, -side, (-dir + side).normalized, (-dir - side).normalized })
            {
                var p = Combat.Pos(t) + o * reach;
                p.y = y;
                if (Nav.Free(p, sa) && Sight(p + Vector3.up * 1.3f * sa, t)) { spot = p; found = true; break; }
            }
            if (!found) yield break;
            // Jumps with a low arc and no landing phase.
            yield return JumpTo(spot, 0f, 1.3f, false);
            // The jump can end inside geometry, so the avatar is nudged free before Aloft is
            // measured.
            Unstick();
            Aloft = A && A.transform.position.y > HeroLook.FloorAt(A.transform.position) + 0.3f;
        }
        protected static bool Sight(Vector3 from, Unit t)
        {
            // A target without data counts as visible.
            if (!t || !t.data) return true;
            var d = Combat.Chest(t) - from;
            float l = d.magnitude;
            if (l < 0.05f) return true;
            RaycastHit hit;
            if (!Combat.StaticCast(from, d / l, l, out hit)) return true;
            // When the chest ray is blocked, the head ray decides. A target without a head counts
            // as blocked.
            if (!t.data.head) return false;
            var h = t.data.head.position - from;
            float hl = h.magnitude;
            return hl < 0.05f || !Combat.StaticCast(from, h / hl, hl, out hit);
        }
        // Widens ring by ring until one free point is found, instead of leaving the avatar inside a collider.
        protected void Unstick()
        {
            if (!A) return;
            float sc = A.Scale;
            var p = A.transform.position;
            if (Nav.Free(p, sc)) return;
            // On the floor, each candidate is snapped to the ground from 1.5 scale above, so the
            // avatar is not lifted off walkable ground.
            bool onFloor = p.y <= HeroLook.FloorAt(p) + 0.1f;
            // Up to 10 rings, 0.3 scale apart, each with 16 points at 22.5° steps. The nearest
            // free point of the first ring that has one is used. If none is free, the avatar stays
            // put.
            for (int ring = 1; ring <= 10; ring++)
            {
                float r = ring * 0.3f * sc;
                var best = default(Vector3);
                bool found = false;
                float bestD = float.MaxValue;
                for (int i = 0; i < 16; i++)
                {
                    float ang = i * Mathf.PI / 8f;
                    var q = p + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                    if (onFloor) q = Combat.Ground(q + Vector3.up * 1.5f * sc);
                    if (Nav.Free(q, sc))
                    {
                        float d = (q - p).sqrMagnitude;
                        if (d < bestD) { bestD = d; best = q; found = true; }
                    }
                }
                if (found) { A.Place(best, look.AvatarYaw); return; }
            }
        }
        protected Vector3 ClearTo(Vector3 from, Vector3 to)
        {
            float sc = A ? A.Scale : 1f;
            // The goal is first snapped to the ground. If it cannot be reached in a straight line,
            // points at nine to one tenths of the way are tried in turn. The start itself is the
            // last resort.
            var gp = Combat.Ground(to + Vector3.up);
            if (Nav.Clear(from, gp, sc) && Nav.Free(gp, sc)) return gp;
            var v = gp - from;
            for (int k = 9; k >= 1; k--)
            {
                var p = Combat.Ground(from + v * (k / 10f) + Vector3.up);
                if (Nav.Clear(from, p, sc) && Nav.Free(p, sc)) return p;
            }
            return from;
        }
        // A walkable waypoint on the path, at most step from here - so it is always reachable and clear.
        protected Vector3 Toward(Vector3 from, Vector3 goal, float step)
        {
            float sc = A ? A.Scale : 1f;
            var route = Nav.Path(from, goal, sc, 1600);
            var at = from;
            // Spends step along the path's flat segments. For segments of 2 and 4 with a step of
            // 3, the first uses 2 and the result lies 1 into the second. A path shorter than the
            // step ends at its last point.
            foreach (var p in route)
            {
                var seg = p - at; seg.y = 0;
                float len = seg.magnitude;
                if (len >= step) return ClearTo(at, at + seg / Mathf.Max(0.0001f, len) * step);
                step -= len;
                at = p;
            }
            return ClearTo(from, at);
        }
        protected void Face(Vector3 p)
        {
            if (!A) return;
            var d = p - A.transform.position;
            d.y = 0;
            // Yaw from atan2(x, z): +z is 0° and +x is 90°. Near-zero offsets keep the current
            // yaw.
            if (d.sqrMagnitude > 0.0001f) look.AvatarYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Precedence: plain-look reach, then the strike-contact data, then the clip's strike event
        /// forward offset, then 1.05 × scale. The data-based results add 0.14 and never go below
        /// 0.45.
        /// </summary>
        protected float Reach(string clip)
        {
            if (Plain) return PlainReach(clip);
            float sc = A ? A.transform.localScale.x : 1f;
            var auth = A ? StrikeContact.Of(A, clip) : null;
            if (auth != null) return Mathf.Max(0.45f, (auth.Flat + auth.Off) * sc + 0.14f);
            var c = AnimClip.Get(clip);
            var ev = c != null ? c.Strike : null;
            if (ev == null || !ev.Value.hasAt) return 1.05f * sc;
            return Mathf.Max(0.45f, ev.Value.at.z * sc + 0.14f);
        }
        // How far the strike point still falls short of the target; stand is where to stop, rise how far it must climb.
        protected float Short(Unit t, StrikeContact sc, float speed, out float stand, out float rise)
        {
            float s = A.transform.lossyScale.x;
            var me = A.transform.position;
            float y = me.y + sc.Height * s;
            var aim = StrikeAim.Body.Aim(t, me, y, sc.Ground, sc.Off * s);
            // Lead time is the contact time scaled by speed, capped by StrikeAim.Lead. The
            // target's velocity over that time shifts the aim point.
            float lead = Mathf.Min(sc.T / Mathf.Max(0.1f, speed), StrikeAim.Lead);
            var vel = t.data.mainRig ? t.data.mainRig.velocity : Vector3.zero;
            // Horizontal drift is clamped so fast targets shift the aim by at most LeadMax ×
            // scale.
            var drift = Vector3.ClampMagnitude(new Vector3(vel.x, 0f, vel.z) * lead, StrikeAim.LeadMax * s);
            // For non-ground strikes only downward vertical motion is led.
            if (!sc.Ground) aim.y += Mathf.Clamp(vel.y * lead, -StrikeAim.LeadMax * s, 0f);
            var toAim = aim + drift - me;
            toAim.y = 0;
            var toBody = Combat.Pos(t) - me;
            toBody.y = 0;
            float flat = sc.Flat * s;
            // stand is the body distance at which the strike point covers the aim point, at least
            // 0.3 scale. A positive result means the strike falls short by that much, and a
            // negative one means it overshoots.
            stand = Mathf.Max(0.3f * s, flat + toBody.magnitude - toAim.magnitude);
            rise = aim.y - y;
            return toAim.magnitude - flat;
        }
        /// <summary>
        /// Nearest other living enemy within 4.5 scale, excluding t and lost, that needs only a
        /// small fix: at most 2.5 scale short, no more overshoot than the back-step allows, rise
        /// within 0.6 scale, and visible.
        /// </summary>
        Unit Instead(Unit t, StrikeContact sc, float speed)
        {
            Unit found = null;
            float best = float.MaxValue;
            float s = A.transform.lossyScale.x;
            foreach (var e in Combat.EnemiesIn(unit, A.transform.position, 4.5f * s))
            {
                if (e == t || e == lost || !Combat.Alive(e)) continue;
                float stand, rise;
                float gap = Short(e, sc, speed, out stand, out rise);
                if (gap > 2.5f * s || gap < -(StrikeAim.BackSpeed * sc.T / Mathf.Max(0.1f, speed) + 0.3f) * s
                    || Mathf.Abs(rise) > 0.6f * s || !Sight(A.ChestPos, e)) continue;
                float d = Combat.Flat(Combat.Pos(e) - A.transform.position);
                if (d < best) { best = d; found = e; }
            }
            return found;
        }
        float Slack(StrikeContact sc, float speed)
        {
            float s = A.transform.lossyScale.x;
            // Tolerance the strike's own step-in can absorb: the step share is capped at 0.5, plus
            // 0.08, times the scale.
            return (Mathf.Min(0.5f, StrikeAim.StepSpeed * sc.T / Mathf.Max(0.1f, speed)) + 0.08f) * s;
        }
        bool CanLand(Unit t, StrikeContact sc, float speed, out string why)
        {
            float s = A.transform.lossyScale.x;
            float stand, rise;
            float gap = Short(t, sc, speed, out stand, out rise);
            // Reasons are checked in order far, high, low, wall, and null means the strike can
            // land. "far" allows 0.1 scale beyond the slack.
            why = gap > Slack(sc, speed) + 0.1f * s ? "far" : rise > 0.65f * s ? "high" : rise < -0.65f * s ? "low" : !Sight(A.ChestPos, t) ? "wall" : null;
            return why == null;
        }
        IEnumerator CloseIn(Unit t, StrikeContact sc, float speed)
        {
            // At most two dashes, each skipped if the gap already fits the slack or the target is
            // more than 14 scale away.
            for (int i = 0; i < 2 && A && Combat.Alive(t); i++)
            {
                float stand, rise;
                if (Short(t, sc, speed, out stand, out rise) <= Slack(sc, speed)) yield break;
                float d = Combat.Flat(Combat.Pos(t) - A.transform.position);
                if (d > 14f * A.Scale) yield break;
                // Dash time is distance over speed plus 0.35, clamped to 0.5–2.2 s: 9 units at
                // speed 9 gives 1.35 s.
                yield return DashTo(t, stand, dashSpeed, look.RunClip, Mathf.Clamp(d / Mathf.Max(1f, dashSpeed) + 0.35f, 0.5f, 2.2f));
            }
        }
        /// <summary>
        /// Runs toward a target until within standOff, blocked, the target dies, or maxTime passes.
        /// It then unsticks the avatar, faces the target and stops the act. A target marked lost is
        /// never chased.
        /// </summary>
        protected IEnumerator DashTo(Unit t, float standOff, float speed, string clip = "sande_dash", float maxTime = 2.5f)
        {
            if (!A || !Combat.Alive(t) || t == lost) yield break;
            dashSpeed = speed;
            HeroSfx.Pick(A.ChestPos, 0.6f, "nr_whoosh_s");
            if (!AnimClip.Has(clip)) clip = look.RunClip;
            var c = AnimClip.Get(clip);
            // Playback rate matches the clip's own travel speed to the dash: speed 9 over clip
            // speed 6 at scale 1 gives 1.5, clamped to 0.5–2.5. Without clip speed data the rate
            // is 1.25.
            float rate = c != null && c.Speed > 0f ? speed / (c.Speed * A.transform.localScale.x) : 1.25f;
            look.Act(clip, Mathf.Clamp(rate, 0.5f, 2.5f), null, 0.06f);
            float t0 = Now;
            float replan = 0f;
            List<Vector3> route = null;
            while (Combat.Alive(t) && A && Now - t0 < maxTime)
            {
                var me = A.transform.position;
                var to = Combat.Pos(t) - me;
                to.y = 0;
                float dist = to.magnitude;
                if (dist <= standOff) break;
                var dir = Heading(me, Combat.Ground(Combat.Pos(t) + Vector3.up), ref route, ref replan) - me;
                dir.y = 0;
                if (dir.sqrMagnitude < 0.0001f) dir = to;
                // The last step never passes the stand-off distance.
                float step = Mathf.Min(speed * Dt, dist - standOff);
                var next = Combat.Ground(me + dir.normalized * step + Vector3.up * 0.05f);
                // A blocked step ends the dash rather than pushing through geometry.
                if (!Nav.Clear(me, next, A.Scale)) break;
                look.AvatarYaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                A.Place(next, look.AvatarYaw);
                yield return null;
            }
            if (A) Unstick();
            if (A && Combat.Alive(t)) Face(Combat.Pos(t));
            look.StopAct();
        }
        /// <summary>
        /// Replans every 0.35 s: no route when the straight line is clear, otherwise a path.
        /// Waypoints within 0.7 flat are dropped, but the last one is kept.
        /// </summary>
        protected Vector3 Heading(Vector3 me, Vector3 goal, ref List<Vector3> route, ref float replan)
        {
            if (Now >= replan)
            {
                replan = Now + 0.35f;
                float sc = A ? A.Scale : 1f;
                route = Nav.Clear(me, goal, sc) ? null : Nav.Path(me, goal, sc, 1600);
            }
            if (route != null)
            {
                while (route.Count > 1 && Combat.Flat(route[0] - me) < 0.7f) route.RemoveAt(0);
                if (route.Count > 0) return route[0];
            }
            return goal;
        }
        /// <summary>
        /// Drops the avatar to the floor with 12.26 per s² gravity capped at 30, for up to 5 s. The
        /// air clip starts once when more than 0.3 above the floor, and the land clip plays only
        /// after an airborne drop of more than 0.6.
        /// </summary>
        protected IEnumerator Fall()
        {
            if (!A) yield break;
            string pre = look.JumpPrefix;
            float v = 0f;
            float top = A.transform.position.y;
            bool air = false;
            float t0 = Now;
            while (A && Now - t0 < 5f)
            {
                var p = A.transform.position;
                float floor = HeroLook.FloorAt(p);
                if (p.y <= floor + 0.02f) { p.y = floor; A.Place(p, look.AvatarYaw); break; }
                if (!air && p.y > floor + 0.3f && AnimClip.Has(pre + "air")) { look.Act(pre + "air", 1f, null, 0.12f); air = true; }
                v = Mathf.Min(v + 12.262501f * Dt, 30f);
                p.y = Mathf.Max(floor, p.y - v * Dt);
                A.Place(p, look.AvatarYaw);
                yield return null;
            }
            if (A && air && top - A.transform.position.y > 0.6f && AnimClip.Has(pre + "land"))
            {
                bool done = false;
                look.Act(pre + "land", 1.2f, () => done = true, 0.04f);
                Sfx.Impact(A.transform.position, 0.4f);
                float t1 = Now;
                while (!done && Now - t1 < 0.7f) yield return null;
            }
        }
        /// <summary>
        /// Jump in three phases: the takeoff clip (carrying run speed if moving), a ballistic arc
        /// whose horizontal progress is linear in time, and an optional landing clip.
        /// </summary>
        protected IEnumerator JumpTo(Vector3 end, float extra = 0f, float rate = 1f, bool land = true)
        {
            if (!A) yield break;
            string pre = look.JumpPrefix;
            var start = A.transform.position;
            var flat = end - start;
            flat.y = 0;
            float L = flat.magnitude;
            var dir = L > 0.001f ? flat / L : Quaternion.Euler(0f, look.AvatarYaw, 0f) * Vector3.forward;
            if (L > 0.001f) look.AvatarYaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // Moving faster than 1.2 carries that speed, clamped to 1.5–7, into the jump.
            // Otherwise the jump starts from standing.
            float carry = look.MoveSpeed > 1.2f ? Mathf.Clamp(look.MoveSpeed, 1.5f, 7f) : 0f;
            var up = AnimClip.Get(pre + "up");
            if (up != null)
            {
                // Lift-off comes at the clip's takeoff event, or at 75% of the clip if there is
                // none.
                float takeoff = up.Length * 0.75f;
                foreach (var e in up.Events)
                    if (e.name == "takeoff") { takeoff = e.t; break; }
                float r = rate * (carry > 0f ? UnityEngine.Random.Range(1.2f, 1.45f) : UnityEngine.Random.Range(0.95f, 1.1f));
                bool done = false;
                look.Act(pre + "up", r, () => done = true, carry > 0f ? 0.1f : 0.06f);
                // A running jump skips ahead to 0.1–0.16 s before lift-off so it does not stall.
                if (carry > 0f) A.Player.Tick(Mathf.Max(0f, takeoff - UnityEngine.Random.Range(0.1f, 0.16f)));
                float t0 = Now;
                // Also bounded by the clip's duration at this rate plus 0.2 s.
                while (!done && A && A.Player.Elapsed < takeoff && Now - t0 < up.Length / r + 0.2f)
                {
                    if (carry > 0f)
                    {
                        var g = A.transform.position + dir * carry * Dt;
                        g.y = HeroLook.FloorAt(g);
                        A.Place(g, look.AvatarYaw);
                    }
                    yield return null;
                }
                if (!A) yield break;
                var moved = A.transform.position - start;
                moved.y = 0;
                // The arc restarts from the current position only when the run-up covered less
                // than 60% of the flat distance.
                if (moved.magnitude < L * 0.6f) start = A.transform.position;
            }
            if (!A) yield break;
            HeroSfx.Pick(A.ChestPos, 0.6f, "nr_whoosh_s");
            flat = end - start;
            flat.y = 0;
            L = flat.magnitude;
            float baseY = Mathf.Max(start.y, end.y);
            // A landing jump rises 0.5 + 0.11 × distance, clamped to 0.7–3 and varied ±15%, above
            // the higher end: 10 units gives 1.6. A non-landing jump rises 0.25. Both add extra.
            float apex = baseY + (land ? Mathf.Clamp(0.5f + L * 0.11f, 0.7f, 3f) * UnityEngine.Random.Range(0.85f, 1.15f) : 0.25f) + extra;
            for (int i = 1; i < 8; i++)
            {
                float f = i / 8f;
                var p = Vector3.Lerp(start, end, f);
                float gy = Combat.Ground(new Vector3(p.x, baseY + 6f, p.z)).y;
                // At seven sample points the apex is raised until the parabola, whose shape factor
                // is 4f(1-f) with a floor of 0.36, clears the ground by 0.7 scale. At the midpoint
                // the factor is 1, so the apex is at least ground + 0.7.
                if (gy > baseY - 6f) apex = Mathf.Max(apex, baseY + (gy + 0.7f * A.Scale - baseY) / Mathf.Max(0.36f, 4f * f * (1f - f)));
            }
            float grav = 12.753f * Mathf.Max(0.6f, rate);
            // Rise and fall times come from the heights: an apex 2 above the start at gravity
            // 12.753 gives sqrt(4/12.753) ≈ 0.56 s up.
            float tUp = Mathf.Sqrt(2f * Mathf.Max(0.05f, apex - start.y) / grav);
            float tDown = Mathf.Sqrt(2f * Mathf.Max(0.02f, apex - end.y) / grav);
            float T = tUp + tDown;
            if (AnimClip.Has(pre + "air"))
            {
                look.Act(pre + "air", UnityEngine.Random.Range(0.8f, 1.25f), null, carry > 0f ? 0.1f : 0.08f);
                A.Player.Tick(UnityEngine.Random.Range(0f, 0.3f));
            }
            float lean = UnityEngine.Random.Range(8f, 18f) * (carry > 0f ? 1f : 0.6f);
            float t1 = Now;
            while (A && Now - t1 < T)
            {
                float el = Now - t1;
                var p = Vector3.Lerp(start, end, el / T);
                // Rises under constant deceleration until tUp, then falls from the apex.
                p.y = el < tUp ? start.y + grav * tUp * el - 0.5f * grav * el * el : apex - 0.5f * grav * (el - tUp) * (el - tUp);
                A.Place(p, look.AvatarYaw);
                // Pitches from a forward lean to a slight backward lean over the flight.
                A.transform.rotation = Quaternion.Euler(0f, look.AvatarYaw, 0f)
                    * Quaternion.Euler(Mathf.Lerp(lean, -lean * 0.45f, Mathf.SmoothStep(0f, 1f, el / T)), 0f, 0f);
                yield return null;
            }
            if (!A) yield break;
            A.Place(end, look.AvatarYaw);
            if (!land) yield break;
            Sfx.Impact(end, 0.45f);
            FxLib.Spawn("dust_ring", end, 0.55f);
            if (AnimClip.Has(pre + "land"))
            {
                // A soft landing (apex under 1.6 scale above the end) plays the land clip faster,
                // holds only 0.24 s instead of 0.8, and keeps sliding at 60% of the carry speed.
                bool soft = apex - end.y < 1.6f * A.Scale;
                bool done = false;
                look.Act(pre + "land", rate * (soft ? UnityEngine.Random.Range(1.5f, 1.8f) : 1.1f), () => done = true, 0.04f);
                float t2 = Now;
                float hold = soft ? 0.24f : 0.8f;
                while (!done && A && Now - t2 < hold)
                {
                    if (soft && carry > 0f)
                    {
                        var o = A.transform.position + dir * carry * 0.6f * Dt;
                        o.y = HeroLook.FloorAt(o);
                        A.Place(o, look.AvatarYaw);
                    }
                    yield return null;
                }
            }
        }
        // Height of the strike point (relative to the feet) at the moment the request is spent.
        protected static float StrikeY(string clip)
        {
            var c = AnimClip.Get(clip);
            var ev = c != null ? c.Strike : null;
            // 1.4 when the clip has no strike position.
            return ev == null || !ev.Value.hasAt ? 1.4f : ev.Value.at.y;
        }

        // ---- Stillness ----

        public static bool Lying(Unit t)
        {
            // Without a main rigidbody the target is never treated as lying.
            if (!t || !t.data || !t.data.mainRig) return false;
            var p = t.data.mainRig.position;
            // Lying when the main rig sits within 0.55 × scale of the ground, with the scale at
            // least 0.5. At scale 1 that is 0.55.
            return p.y - Combat.Ground(p).y < 0.55f * Mathf.Max(0.5f, t.transform.localScale.y);
        }

        /// <summary>
        /// Nearest living, upright enemy within range of the avatar, or of Center when there is no
        /// avatar, excluding not.
        /// </summary>
        protected Unit StandingNear(float range, Unit not = null)
        {
            if (!unit) return null;
            var c = A ? A.transform.position : Center;
            Unit found = null;
            float best = range * range;
            foreach (var e in Combat.EnemiesIn(unit, c, range))
            {
                if (!Combat.Alive(e) || e == not || Lying(e)) continue;
                float d = (Combat.Pos(e) - c).sqrMagnitude;
                if (d < best) { best = d; found = e; }
            }
            return found;
        }

        // ---- Shared machinery ----

        // One coroutine for every standing melee strike, so dash, snap, contact check and the event all agree.
        protected IEnumerator Strike(string clip, Unit t, Action<Unit> onHit, float speed = 1.25f, string react = null)
        {
            // Counted before any early exit, so aborted requests still count as asked.
            strikesAsked++;
            // With no avatar the hit is applied immediately.
            if (!A) { if (onHit != null) onHit(t); yield break; }
            if (Plain) { yield return PlainStrike(clip, t, onHit, speed, react); yield break; }
            var c = AnimClip.Get(clip);
            // The contact path applies only when the clip has strike-contact data and the target
            // is alive. Otherwise the clip plays without an approach check.
            var sc = c != null && t && Combat.Alive(t) ? StrikeContact.Of(A, clip) : null;
            if (sc != null)
            {
                if (t == lost)
                {
                    // A target that already failed is replaced by the stored alternative, or the
                    // strike is dropped.
                    if (!Combat.Alive(instead)) yield break;
                    t = instead;
                }
                yield return CloseIn(t, sc, speed);
                if (!A || !Combat.Alive(t)) yield break;
                string why;
                if (!CanLand(t, sc, speed, out why))
                {
                    // A missed approach never spends the request silently: try another foe in reach first.
                    var other = lost == null ? Instead(t, sc, speed) : null;
                    // Only the first failure of a use searches for a replacement. Later strikes at
                    // lost are redirected or dropped.
                    lost = t; instead = other;
                    if (!other)
                    {
                        // A lying target with no replacement gets one ground blow per use.
                        if (!grounded && Lying(t) && look.GroundClip != null)
                        {
                            grounded = true;
                            yield return GroundBlow(t, onHit, 1.15f);
                        }
                        yield break;
                    }
                    t = other;
                    yield return CloseIn(t, sc, speed);
                    // When the replacement also fails, instead is cleared so later strikes at the
                    // lost target end at once.
                    if (!A || !Combat.Alive(t) || !CanLand(t, sc, speed, out why)) { instead = null; yield break; }
                }
            }
            bool hit = false, done = false, waiting = false;
            int waitFrame = 0;
            AnimClip.Event hitEv = default(AnimClip.Event);
            // Applies the hit, then plays the victim reaction. An explicit react overrides the
            // event's own.
            Action<AnimClip.Event> land = e =>
            {
                if (onHit != null) onHit(t);
                var r = react ?? e.react;
                if (!string.IsNullOrEmpty(r) && Combat.Alive(t) && A) VictimAnim.Play(t, r, A.transform.position, e.power);
            };
            // Reacts only to the first hit, shot, impact or fire event of this clip. A successful
            // dodge uses up the strike without landing it.
            Action<AnimClip, AnimClip.Event> onEvent = (cc, e) =>
            {
                if (cc != c || hit) return;
                if (e.name != "hit" && e.name != "shot" && e.name != "impact" && e.name != "fire") return;
                hit = true;
                if (DodgeableStrikes && Combat.Alive(t) && HeroDodge.Enabled
                    && HeroDodge.TryDodge(t, unit, Combat.Pos(t) - A.transform.position, 200f, false)) return;
                bool melee = e.name == "hit" || e.name == "impact";
                if (melee && sc != null && t && look.Blow.Active)
                {
                    // The blade sweep decides: the hit lands only if it really touched the target.
                    waiting = true;
                    waitFrame = Time.frameCount;
                    hitEv = e;
                    look.Blow.Expect(d =>
                    {
                        if (!waiting) return;
                        waiting = false;
                        if (d <= LandDist * Mathf.Max(1f, A ? A.transform.lossyScale.x : 1f)) land(e);
                    });
                    return;
                }
                // Other melee events need InReach. Shot and fire events land without that check.
                if (melee && t && !InReach(t, clip)) return;
                land(e);
            };
            // Clips without a qualifying event get a timed fallback hit instead.
            bool hasEvent = c != null && c.Events.Any(e => e.name == "hit" || e.name == "shot" || e.name == "impact" || e.name == "fire");
            Hook(onEvent);
            if (t) Face(Combat.Chest(t));
            OnSwing?.Invoke(clip);
            // When the look refuses the clip, the hit is applied at once and the strike does not
            // count as thrown.
            if (!look.Act(clip, speed, () => done = true, 0.08f))
            {
                Unhook(onEvent);
                if (!hit) { hit = true; if (onHit != null) onHit(t); }
                yield break;
            }
            strikesThrown++;
            if (sc != null) look.Blow.Begin(sc, t, speed);
            float hitAt = Now;
            // Fallback time is 38% of the clip, capped at 0.3, over speed: a 1 s clip at speed
            // 1.25 gives 0.24 s.
            float fallbackAt = c != null ? Mathf.Min(c.Length * 0.38f, 0.3f) / speed : 0.1f;
            while (!done && Now - hitAt < 3f)
            {
                if (!hit && !hasEvent && Now - hitAt >= fallbackAt)
                {
                    hit = true; if (onHit != null) onHit(t);
                }
                // A sweep that reported nothing for a couple of frames is settled by the plain reach check.
                if (waiting && Time.frameCount - waitFrame > 2) { waiting = false; if (InReach(t, clip)) land(hitEv); }
                // Keeps turning to the target except while blow tracking steers the swing.
                if (!look.Blow.Active && t && Combat.Alive(t)) Face(Combat.Chest(t));
                yield return null;
            }
            Unhook(onEvent);
            // A sweep still pending when the clip ends is settled by the reach check.
            if (waiting) { waiting = false; if (InReach(t, clip)) land(hitEv); }
            look.Blow.End();
            // Contact strikes that never landed get no fallback. Other strikes always apply the
            // hit once.
            if (!hit && sc == null) { hit = true; if (onHit != null) onHit(t); }
        }
        /// <summary>
        /// Overrides returning false stop targets from dodging these strikes.
        /// </summary>
        protected virtual bool DodgeableStrikes { get { return true; } }

        /// <summary>
        /// Hit on a lying target using the look's ground clip. The hit point is the first hit or
        /// impact event offset (default one unit forward). The blow lands if that point is within
        /// 1.3 scale of the midpoint between the target's position and chest.
        /// </summary>
        protected IEnumerator GroundBlow(Unit t, Action<Unit> onHit, float speed = 1.15f)
        {
            string clip = look ? look.GroundClip : null;
            var c = clip != null ? AnimClip.Get(clip) : null;
            if (c == null || !A || !Combat.Alive(t) || Plain) yield break;
            var at = new Vector3(0f, 0f, 1f);
            foreach (var e in c.Events)
                if ((e.name == "hit" || e.name == "impact") && e.hasAt) { at = e.at; break; }
            float s = A.transform.localScale.x;
            Func<Vector3> body = () => Vector3.Lerp(Combat.Pos(t), Combat.Chest(t), 0.5f);
            float reach = new Vector2(at.x, at.z).magnitude * s;
            // Dashes only when the body is beyond reach + 0.5 scale.
            if (Combat.Flat(body() - A.transform.position) > reach + 0.5f * s)
                yield return DashTo(t, Mathf.Max(0.4f, reach - 0.2f * s), 8f * s, look.RunClip, 1.2f);
            if (!A || !Combat.Alive(t)) yield break;
            Face(body());
            bool done = false, hit = false;
            Action<AnimClip, AnimClip.Event> onEvent = (cc, e) =>
            {
                if (cc != c || hit || (e.name != "hit" && e.name != "impact")) return;
                hit = true;
                var p = A.transform.position + Quaternion.Euler(0f, look.AvatarYaw, 0f) * (at * s);
                if (Combat.Alive(t) && Combat.Flat(body() - p) < 1.3f * s) onHit?.Invoke(t);
            };
            Hook(onEvent);
            if (!look.Act(clip, speed, () => done = true, 0.08f)) { Unhook(onEvent); yield break; }
            strikesThrown++;
            float t0 = Now;
            while (!done && A && Now - t0 < c.Length / speed + 0.5f) yield return null;
            Unhook(onEvent);
        }
        /// <summary>
        /// Follows up a knocked-down target with one ground blow. It waits up to 1.1 s for the
        /// target to lie still (speed under 3), and skips if the target is beyond range × scale or
        /// another upright enemy stands within 3 scale.
        /// </summary>
        protected IEnumerator Pursue(Unit t, Action<Unit> onHit, float range = 10f)
        {
            if (grounded || Plain || !A || look.GroundClip == null) yield break;
            float t0 = Now;
            while (Combat.Alive(t) && A && Now - t0 < 1.1f)
            {
                if (Lying(t) && t.data.mainRig && t.data.mainRig.velocity.magnitude < 3f) break;
                yield return null;
            }
            if (!Combat.Alive(t) || !A || !Lying(t)) yield break;
            if (Combat.Flat(Combat.Pos(t) - A.transform.position) > range * A.Scale || StandingNear(3f * A.Scale, t)) yield break;
            grounded = true;
            yield return GroundBlow(t, onHit, 1.15f);
        }
        /// <summary>
        /// Cinematic abilities are exempt from fair-turn waiting and stretching.
        /// </summary>
        public virtual bool Cinematic { get { return false; } }
        /// <summary>
        /// Must follow a successful TryLock with a look present, since look is dereferenced.
        /// Cooldown stretching happens before control is taken. Per-use state is reset, and normal
        /// attacks are blocked for 8 s until Finish cuts that to 0.2.
        /// </summary>
        protected void Begin()
        {
            StretchCooldown();
            Hold(true);
            NoAttacks(8f);
            look.Control = true;
            lost = instead = null;
            grounded = false;
            strikesAsked = strikesThrown = 0;
            if (look.Plain && A) { A.PropPack = PlainPack; A.HideProps(); }
        }
        /// <summary>
        /// Releases everything Begin took. It also syncs the ragdoll before control is dropped.
        /// </summary>
        protected void Finish()
        {
            if (look)
            {
                look.Blow.End();
                look.StopAct();
                look.SyncRagdoll();
                look.Control = false;
                if (look.Plain) { if (A) A.HideProps(); PL.ResumeAttacks(); }
            }
            NoAttacks(0.2f);
            Hold(false);
            Unlock();
            // A use that never threw a strike recovers in at most 0.7 s.
            if (strikesAsked > 0 && strikesThrown == 0 && cooldownLeft > 0.7f) cooldownLeft = 0.7f;
        }
        protected override void OnDisable()
        {
            base.OnDisable();
            UnhookAll();
            // A dying look keeps its control flag.
            if (look && look.Control && !look.Dying) look.Control = false;
        }
        protected float PlainReach(string clip)
        {
            float sc = A ? A.Scale : 1f;
            var c = AnimClip.Get(clip);
            var ev = c != null ? c.Strike : null;
            // Horizontal length of the strike offset (1 if none), clamped to 0.7–2.6, plus 0.15,
            // times scale: an offset of 1.2 at scale 1 gives 1.35.
            return Mathf.Clamp(ev != null && ev.Value.hasAt ? new Vector2(ev.Value.at.x, ev.Value.at.z).magnitude : 1f, 0.7f, 2.6f) * sc + 0.15f * sc;
        }
        /// <summary>
        /// Distance to start the swing from, including root motion up to the first qualifying
        /// event. The root sample gives ground x, z and yaw, and the event offset is rotated by
        /// that yaw. The length is capped at 6 and is never below PlainReach.
        /// </summary>
        protected float PlainApproach(string clip)
        {
            float sc = A ? A.Scale : 1f;
            var c = AnimClip.Get(clip);
            if (c != null)
            {
                foreach (var e in c.Events)
                {
                    if (e.name != "hit" && e.name != "impact" && e.name != "shot" && e.name != "fire") continue;
                    // Only the first qualifying event counts. Without a position it falls back to
                    // PlainReach.
                    if (!e.hasAt) break;
                    var root = c.SampleRoot(e.t);
                    var p = new Vector3(root.x, 0f, root.y) + Quaternion.Euler(0f, root.z, 0f) * e.at;
                    float reach = PlainReach(clip);
                    var flat = new Vector2(p.x, p.z);
                    return Mathf.Max(reach, Mathf.Min(flat.magnitude, 6f) * sc + 0.15f * sc);
                }
            }
            return PlainReach(clip);
        }
        Vector3 PlainAim(Unit t, string clip)
        {
            var me = A.transform.position;
            // Aims at 80% of the clip's strike height, with no ground mode or offset.
            return StrikeAim.Body.Aim(t, me, me.y + StrikeY(clip) * A.Scale * 0.8f, false, 0f);
        }
        protected bool PlainInReach(Unit t, string clip) { return PlainInReach(t, clip, PlainReach(clip)); }
        /// <summary>
        /// Like InReach, but the band reaches 2.4 scale and distance is measured to the aim point,
        /// not the body.
        /// </summary>
        bool PlainInReach(Unit t, string clip, float reach)
        {
            if (!A || !t || !t.data) return true;
            float sa = A.Scale, st = Slashes.ScaleOf(t);
            var me = A.transform.position;
            float feet = Combat.Pos(t).y - 1f * st;
            float top = (t.data.head ? t.data.head.position.y : Combat.Chest(t).y + 0.45f * st) + 0.2f * st;
            float low = me.y - 0.35f * sa, high = me.y + 2.4f * sa;
            bool level = feet <= high && top >= low;
            float d = Combat.Flat(PlainAim(t, clip) - me);
            return level && d <= reach + 0.35f * sa && Sight(A.ChestPos, t);
        }
        /// <summary>
        /// Nearest other living enemy within reach + 1.5 scale that passes the plain reach check.
        /// </summary>
        Unit PlainInstead(Unit t, string clip, float reach)
        {
            Unit found = null;
            float best = float.MaxValue;
            float sc = A.Scale;
            foreach (var e in Combat.EnemiesIn(unit, A.transform.position, reach + 1.5f * sc))
            {
                if (e == t || !Combat.Alive(e) || !PlainInReach(e, clip, reach)) continue;
                float d = Combat.Flat(Combat.Pos(e) - A.transform.position);
                if (d < best) { best = d; found = e; }
            }
            return found;
        }
        /// <summary>
        /// Plain-look counterpart of Strike: up to two dashes to the approach distance, one
        /// retarget on failure, and a timed fallback hit that always checks reach.
        /// </summary>
        IEnumerator PlainStrike(string clip, Unit t, Action<Unit> onHit, float speed, string react)
        {
            var c = AnimClip.Get(clip);
            float s = A.Scale;
            bool hit = false, done = false;
            Action<AnimClip.Event> land = e =>
            {
                if (onHit != null) onHit(t);
                var r = react ?? e.react;
                if (!string.IsNullOrEmpty(r) && Combat.Alive(t) && A) VictimAnim.Play(t, r, A.transform.position, e.power);
            };
            Action<AnimClip, AnimClip.Event> onEvent = (cc, e) =>
            {
                if (cc != c || hit) return;
                if (e.name != "hit" && e.name != "shot" && e.name != "impact" && e.name != "fire") return;
                hit = true;
                if (DodgeableStrikes && Combat.Alive(t) && HeroDodge.Enabled
                    && HeroDodge.TryDodge(t, unit, Combat.Pos(t) - A.transform.position, 200f, false)) return;
                if ((e.name == "hit" || e.name == "impact") && t && !PlainInReach(t, clip)) return;
                land(e);
            };
            if (t && Combat.Alive(t))
            {
                if (t == lost)
                {
                    if (!Combat.Alive(instead)) yield break;
                    t = instead;
                }
                float approach = PlainApproach(clip);
                for (int i = 0; i < 2 && A && Combat.Alive(t); i++)
                {
                    var me = A.transform.position;
                    float aimDist = Combat.Flat(PlainAim(t, clip) - me);
                    if (aimDist <= approach) break;
                    float dist = Combat.Flat(Combat.Pos(t) - me);
                    if (dist > 14f * s) break;
                    float gap = Mathf.Max(0f, dist - aimDist);
                    // Stand-off is 85% of the approach distance plus the gap between body and aim
                    // distances, at least 0.35 scale.
                    yield return DashTo(t, Mathf.Max(0.35f * s, approach * 0.85f + gap), dashSpeed, look.RunClip,
                        Mathf.Clamp(dist / Mathf.Max(1f, dashSpeed) + 0.35f, 0.5f, 2.2f));
                }
                if (!A || !Combat.Alive(t)) yield break;
                if (!PlainInReach(t, clip, approach))
                {
                    // As in Strike, only the first failure of a use looks for a replacement.
                    var other = lost == null ? PlainInstead(t, clip, approach) : null;
                    lost = t; instead = other;
                    if (!other) yield break;
                    t = other;
                }
            }
            if (!A) yield break;
            hit = false; done = false;
            bool hasEvent = c != null && c.Events.Any(e => e.name == "hit" || e.name == "shot" || e.name == "impact" || e.name == "fire");
            // Hit time and limb come from the first qualifying event. The time defaults to 0.3.
            float at = 0.3f; string gesture = null;
            if (c != null) foreach (var e in c.Events)
                if (e.name == "hit" || e.name == "shot" || e.name == "impact" || e.name == "fire") { at = e.t; gesture = e.limb; break; }
            if (t) Face(Combat.Chest(t));
            OnSwing?.Invoke(clip);
            // The limb push fires 0.08 s before the hit, scaled by speed, and only for melee
            // clips.
            if (IsMelee(c) && t) StartCoroutine(Gesture(gesture, t, Mathf.Max(0f, at / Mathf.Max(0.1f, speed) - 0.08f)));
            Hook(onEvent);
            bool acting = look.Act(clip, speed, () => done = true, 0.08f);
            float start = Now;
            float fallbackAt = c != null ? Mathf.Min(c.Length * 0.38f, 0.3f) / speed : 0.15f;
            float stepped = 0f;
            bool rooted = c != null && c.HasRootMotion;
            float keep = PlainReach(clip) * 0.8f;
            // Waits up to 3 s while the clip plays. If the look refused it, it waits only until
            // just past the fallback.
            while (!done && A && Now - start < (acting ? 3f : fallbackAt + 0.05f))
            {
                // The fallback hit also fires when the clip could not be played, and still
                // requires reach.
                if (!hit && (!hasEvent || !acting) && Now - start >= fallbackAt)
                {
                    hit = true;
                    if (!t || PlainInReach(t, clip)) onHit?.Invoke(t);
                }
                if (t && Combat.Alive(t))
                {
                    Face(Combat.Chest(t));
                    // Without root motion the avatar creeps up to 1 scale toward the aim before
                    // the hit, at 3.5 scale per second, keeping 80% of its reach.
                    if (!hit && !rooted && stepped < 1f * s)
                    {
                        var me = A.transform.position;
                        float gap = Combat.Flat(PlainAim(t, clip) - me) - keep;
                        if (gap > 0.02f)
                        {
                            float step = Mathf.Min(gap, 3.5f * s * Dt);
                            var to = Combat.Ground(me + FlatDir(me, Combat.Pos(t)) * step + Vector3.up * 0.5f * s);
                            if (Nav.Clear(me, to, s)) { A.Place(to, look.AvatarYaw); stepped += step; }
                        }
                    }
                }
                yield return null;
            }
            Unhook(onEvent);
            if (!hit && (!t || PlainInReach(t, clip)))
            {
                hit = true;
                onHit?.Invoke(t);
            }
        }
        static Vector3 FlatDir(Vector3 from, Vector3 to)
        {
            var d = to - from;
            d.y = 0;
            // Forward when the points coincide horizontally.
            return d.sqrMagnitude > 1e-06f ? d.normalized : Vector3.forward;
        }
        /// <summary>
        /// The first hit or impact versus shot or fire event decides. No clip or no such event
        /// counts as melee.
        /// </summary>
        static bool IsMelee(AnimClip c)
        {
            if (c == null) return true;
            foreach (var e in c.Events)
            {
                if (e.name == "hit" || e.name == "impact") return true;
                if (e.name == "shot" || e.name == "fire") return false;
            }
            return true;
        }
        /// <summary>
        /// Pushes the unit's own limb toward the target's chest with a velocity change of 7.
        /// Unknown limbs use the right hand, and the torso is used when the limb has no body or
        /// resolves to the main rig. Kinematic bodies are left alone.
        /// </summary>
        IEnumerator Gesture(string limb, Unit t, float after)
        {
            if (after > 0f) yield return Wait(after);
            if (!data || !t || !t.data) yield break;
            Transform bone;
            switch (limb)
            {
                case "LHand": bone = data.leftHand; break;
                case "RFoot": bone = data.footRight; break;
                case "LFoot": bone = data.footLeft; break;
                case "RKnee": bone = data.legRight; break;
                case "LKnee": bone = data.legLeft; break;
                case "RElbow": bone = data.rightArm; break;
                case "LElbow": bone = data.leftArm; break;
                default: bone = data.rightHand; break;
            }
            var rb = bone ? bone.GetComponent<Rigidbody>() : null; if (bone && !rb) rb = bone.GetComponentInParent<Rigidbody>();
            if (!rb || rb == data.mainRig) rb = data.torso ? data.torso.GetComponent<Rigidbody>() : null;
            if (!rb || rb.isKinematic) yield break;
            var dir = Combat.Chest(t) - rb.position;
            if (dir.sqrMagnitude < 0.0001f) yield break;
            rb.AddForce(dir.normalized * 7f, ForceMode.VelocityChange);
        }
    }
}
