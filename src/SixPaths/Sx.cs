using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths
{
    /// <summary>
    /// Shrinks a technique body away and destroys it. A pinwheel bursts instead.
    /// </summary>
    public class SxGone : MonoBehaviour
    {
        private Vector3 from; private float t, len;
        public static void Shrink(GameObject g, float seconds)
        {
            // A body already shrinking is ignored, so a second call never restarts it.
            if (!g || g.GetComponent<SxGone>()) return;
            var pin = g.GetComponent<NR.Fx.SxPinwheel>();
            if (pin) { pin.Burst(); return; }     // the pinwheel pops, it does not shrink
            var s = g.AddComponent<SxGone>();
            // The floor of 0.05 keeps the division by len away from zero.
            s.from = g.transform.localScale; s.len = Mathf.Max(0.05f, seconds);
        }
        private void Update()
        {
            t += Time.deltaTime; float k = t / len;
            if (k >= 1f) { Destroy(gameObject); return; }
            // The scale eases out by the square. At half time it is 0.75 of the original; at the
            // end, zero.
            transform.localScale = from * (1f - k * k);
        }
    }

    /// <summary>
    /// Takes the camera for a move and gives it back, and hides whatever is standing
    /// between the lens and what is happening, while <c>NRPlugin.Cinematic</c> is on.
    ///
    /// Taking over the camera goes through <see cref="CamDirector.Take"/>: a move that
    /// is told no plays straight, and nothing here can release a shot it does not hold.
    /// A renderer standing on the straight line from the lens to the shot is turned off
    /// and stays off until <see cref="Release"/>.
    /// </summary>
    public class SxCam
    {
        public bool On { get { return taken; } }       // this move owns the cut: pickers wait
        private readonly SxRun r;
        private bool taken;
        private readonly List<Renderer> hidden = new List<Renderer>();
        public SxCam(SxRun r) { this.r = r; }

        /// <summary>Cut the lens to a point; everything in the way of that point is hidden.</summary>
        public bool Shot(Vector3 pos, Vector3 at, float fov, bool cut, float lerp = 6f, float near = 80f)
        {
            if (!taken)
            {
                // A shot nobody gets to see is not worth taking the camera for, nor is one
                // while another shot already holds it. The move then plays straight.
                Camera c = CamUtil.Main;
                // Compared squared: the default near of 80 means the lens must be within 6400
                // squared units of the target.
                if (!NRPlugin.Cinematic || !c || (c.transform.position - at).sqrMagnitude > near * near || CamDirector.Active) return false;
                // One builder at a time, for its whole shot, not one beat of it. A move
                // that loses plays straight.
                if (!CamDirector.Take(Mathf.Max(1f, r.StartAt + r.Hold - Time.time + 0.5f))) return false;
                taken = true;
            }
            // Blockers are re-checked on every shot, because each new lens position can put
            // different units in the way.
            Clear(pos, at);
            CamDirector.Shot(pos, at, fov, cut, lerp);
            return true;
        }

        /// <summary>The shot's own weight — a hard turn, a wall going up.</summary>
        public void Shake(float amplitude, float seconds)
        {
            if (!taken) return;
            CamDirector.Shake(amplitude, seconds);
        }

        // -- what stands in the way ---------------------------------------------

        private void Clear(Vector3 from, Vector3 at)
        {
            // The chests being shot at are never something to go round.
            var keep = new List<Vector3> { at };
            if (r.N && r.N.Avatar) keep.Add(r.N.Avatar.ChestPos);
            if (r.S && r.S.Avatar) keep.Add(r.S.Avatar.ChestPos);

            foreach (var u in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                // The pair's own units are never hidden.
                if (!u || u == r.NU || u == r.SU) continue;
                Hide(u.GetComponentsInChildren<Renderer>(), from, keep);
            }
            foreach (var h in HeroLook.Live)
            {
                // Heroes without an avatar have nothing to hide.
                if (!h || h == r.N || h == r.S || !h.Avatar) continue;
                Hide(h.Avatar.GetComponentsInChildren<Renderer>(), from, keep);
            }
        }

        private void Hide(Renderer[] rs, Vector3 from, List<Vector3> keep)
        {
            // One blocking renderer against any kept point hides the whole unit, not just that
            // part.
            bool blocking = false;
            foreach (var k in keep)
                if (ShotClear.Blocks(rs, from, k)) { blocking = true; break; }
            if (!blocking) return;
            foreach (var rd in rs)
                if (rd && !rd.forceRenderingOff) { rd.forceRenderingOff = true; hidden.Add(rd); }
        }

        /// <summary>Give the camera back and put back everything it was standing behind.</summary>
        public void Release()
        {
            // Renderers destroyed during the shot are skipped.
            foreach (var rd in hidden) if (rd) rd.forceRenderingOff = false;
            hidden.Clear();
            // CamDirector.Release is called only while this move holds the camera, so a refused
            // move cannot free another move's shot.
            if (taken) { taken = false; CamDirector.Release(); }
        }
    }

    /// <summary>
    /// A Six Paths move: a hero ability either fighter of the pair owns, known by its id.
    /// </summary>
    public abstract class SxMove : HeroAbility
    {
        public abstract int Id { get; }
        public override bool Cinematic { get { return true; } }
        protected override bool AnyPhase { get { return true; } }
        protected override bool Owns(HeroLook l) { return l is SnLook || l is SsLook; }

        internal void KeepTurn(float seconds) { ReserveTurn(seconds); }
        internal void FreeTurn() { UnreserveTurn(); }

        protected override void Update()
        {
            base.Update();
            SxDirector.Tick();
            // The flag clears before the force, so one request forces one run.
            if (Forced) { Forced = false; SxDirector.Force(unit, Id); }
        }
    }

    public class SxChibakuMove : SxMove { public override int Id { get { return 500; } } }

    public class SxScorchMove : SxMove { public override int Id { get { return 501; } } }

    public class SxGiantSlashMove : SxMove { public override int Id { get { return 502; } } }
    public class SxTwinStrikeMove : SxMove { public override int Id { get { return 503; } } }

    public class SxBlazeMove : SxMove { public override int Id { get { return 504; } } }
    public class SxSetupMove : SxMove { public override int Id { get { return 505; } } }
    public class SxKirinStormMove : SxMove { public override int Id { get { return 506; } } }
    public class SxFinalValleyMove : SxMove { public override int Id { get { return 507; } } }
    public class SxBackToBackMove : SxMove { public override int Id { get { return 508; } } }
    public class SxCrossSlashMove : SxMove { public override int Id { get { return 509; } } }

    public class SxSkyJuggleMove : SxMove { public override int Id { get { return 510; } } }

    public class SxAvatarCrashMove : SxMove { public override int Id { get { return 511; } } }

    public class SxPlan
    {
        public Unit Target;
        public Vector3 Point;
        public Vector3 Dir;
        public Vector3 Other;
        public List<Unit> Units = new List<Unit>();
        public int Count;
        public float Lead;
        public override string ToString()
        {
            return string.Format("{0} n={1} at={2} lead={3:F2}",
                (Target && Target.unitBlueprint != null) ? Target.unitBlueprint.Entity.Name : "-",
                Count, Point.ToString("F0"), Lead);
        }
    }

    /// <summary>A unit taken out of the fight and held where a move wants it.</summary>
    public class SxHeld
    {
        public Unit U;
        public bool Anim;                                // driven display-side via VictimAnim
        public Vector3 From, At;                         // where it is, where it must be
        public bool Hidden;

        /// <summary>Paralysed and posed by the victim animator for as long as the move
        /// holds it.</summary>
        public static SxHeld Take(SxRun r, Unit u, string clip, Vector3 attacker, float seconds)
        {
            if (!Combat.Alive(u)) return null;
            Abilities.NRParalyzed.Apply(u, seconds, false);
            // From and At both start at the current chest position, until Anchor moves At.
            var h = new SxHeld { U = u, From = Combat.Chest(u), At = Combat.Chest(u) };
            h.Anim = VictimAnim.Play(u, clip, attacker, 1f, true);
            // The move's run keeps the held unit, so letting go happens with the move.
            r.Held.Add(h);                               // the letting-go travels with the move
            return h;
        }

        public bool Alive { get { return Combat.Alive(U); } }

        /// <summary>Keep it where it is told to be. With a victim animation the pose is
        /// anchored there; without one the body is steered there.</summary>
        public void Anchor(Vector3 chest, Vector3 face)
        {
            At = chest;
            if (!Combat.Alive(U)) return;
            if (Anim)
            {
                VictimAnim.Anchor(U, ChestLocal, chest, face);
            }
            else
            {
                // Nothing drives the pose, so the body has to move itself, through the
                // character's own controller.
                Combat.SetVelocity(U, Vector3.ClampMagnitude((chest - Combat.Chest(U)) * 10f, 40f));
            }
        }

        private static readonly Vector3 ChestLocal = new Vector3(0f, 1.36f, 0f);

        /// <summary>Let it go: its own animator takes it back and the paralysis ends.</summary>
        public void Let()
        {
            // A destroyed unit is skipped entirely, so it is neither shown again nor touched.
            if (!U) return;
            VictimAnim.Stop(U);                          // its own animator hands it back at once
            var n = U.GetComponent<Abilities.NRParalyzed>();
            // Setting until to zero ends the paralysis at once, whatever time was left on it.
            if (n) n.until = 0f;
            if (Hidden) { BodyHide.Show(U); Hidden = false; }
        }
    }

    /// <summary>Timed events for whatever a clip cannot carry, fired in order as the
    /// clock runs.</summary>
    public class SxClock
    {
        public float T;
        public void At(float t, Action a)
        {
            // Walk back from the end, but never past the next unfired beat. A beat added for a
            // time already passed lands after the fired ones and goes off on the next step. Beats
            // with equal times keep the order they were added in.
            int i = items.Count;
            while (i > next && items[i - 1].Key > t) i--;
            items.Insert(i, new KeyValuePair<float, Action>(t, a));
        }

        public IEnumerator Run(float until, Action<float> each = null)
        {
            while (true)
            {
                // Due beats fire before the per-step callback, so a beat and the step at the same
                // T see the beat's effects.
                Fire();
                // A failing step is logged and the clock keeps running.
                try { if (each != null) each(T); } catch (Exception e) { NRPlugin.Log.LogWarning("combination step: " + e); }
                // The check comes after firing, so beats timed exactly at until still go off.
                if (T >= until) yield break;
                yield return null; T += Time.deltaTime;
            }
        }
        private void Fire()
        {
            while (next < items.Count && items[next].Key <= T)
                try { items[next++].Value(); }
                catch (Exception e) { NRPlugin.Log.LogWarning("combination beat: " + e); }
        }

        // (time, action), kept sorted at the insert so firing is one walk.
        private readonly List<KeyValuePair<float, Action>> items = new List<KeyValuePair<float, Action>>();
        private int next;
    }

    public static class SxKit
    {
        // ---------------------------------------------------------- clip tracks ---

        /// <summary>A clip played on a fighter's avatar. <c>At</c> is when its event goes
        /// off -- not when the clip starts: the start is derived from the event.</summary>
        public static SxStand St(string clip, float at, string ev = null, float speed = 1f, float fade = 0.1f)
        {
            return new SxStand { Clip = clip, At = at, Ev = ev, Speed = speed, Fade = fade };
        }

        /// <summary>Time of a clip's nth named event at its authored speed, else a
        /// fallback, so a missing clip or event survives.</summary>
        public static float Ev(string clip, string ev, float fallback, int n = 0)
        {
            var c = AnimClip.Get(clip);
            // Only the nth event with this name counts: n = 0 is the first one, n = 1 the second.
            if (c != null) { int i = 0; foreach (var e in c.Events) if (e.name == ev) { if (i++ == n) return e.t; } }
            return fallback;
        }

        /// <summary>Where a clip's nth named event says it is, if that event carries a
        /// position.</summary>
        public static bool EvAt(string clip, string ev, out Vector3 at, int n = 0)
        {
            at = default(Vector3);
            var c = AnimClip.Get(clip);
            if (c == null) return false;
            int i = 0;
            foreach (var e in c.Events)
            {
                if (e.name != ev) continue;
                if (i++ != n) continue;
                // The matching event carries no position, so this reports false rather than
                // returning a zero vector.
                if (!e.hasAt) return false;
                at = e.at;
                return true;
            }
            return false;
        }

        public static bool Has(string clip) { return AnimClip.Has(clip); }
        /// <summary>A holding transform for a technique body, dead at <paramref name="life"/>.</summary>
        public static Transform Holder(string name, Vector3 at, float life)
        {
            var h = new GameObject("JJK_sx_" + name);
            // The holder is destroyed after life seconds whatever happens to the move.
            h.transform.position = at; UnityEngine.Object.Destroy(h, life);
            return h.transform;
        }

        /// <summary>
        /// Play the move's own clip at <paramref name="t0"/> if there is one, else the
        /// stand-in clips, each started so its event fires where it should at its speed.
        /// </summary>
        public static void Track(SxClock c, Action<string, float, float> play, float t0,
            string real, params SxStand[] stand)
        {
            if (Has(real)) { c.At(t0, () => play(real, 1f, 0.08f)); return; }
            foreach (var s in stand)
            {
                if (!Has(s.Clip)) continue;
                // A speed of zero or below counts as 1, and any speed is floored at 0.05 so the
                // division below stays bounded.
                var x = s; float sp = Mathf.Max(0.05f, x.Speed <= 0f ? 1f : x.Speed);
                // The event is where it is authored to be, so the clip must be started early
                // enough to reach it there.
                float st = x.Ev != null ? x.At - Ev(x.Clip, x.Ev, 0f) / sp : x.At;
                c.At(st, () => play(x.Clip, sp, x.Fade));
            }
        }

        /// <summary>Whose animator a clip plays on. <c>On</c> is the fighter's own avatar;
        /// <c>Rider</c> is the animator mounted on the same body.</summary>
        public static Action<string, float, float> On(HeroLook l)
        {
            return (clip, speed, fade) =>
            {
                var c = AnimClip.Get(clip);
                if (c != null && l && l.Avatar)
                    l.Avatar.Player.Play(c, fade, speed, true);
            };
        }

        public static Action<string, float, float> Act(HeroLook l)
        {
            return (clip, speed, fade) => { if (l) l.Act(clip, speed, null, fade); };
        }

        public static Action<string, float, float> On(Func<BigAvatar> k)
        {
            return (clip, speed, fade) => {
                var a = k(); if (!a) return;
                // Big avatars blend over at least 0.12 s.
                a.Act(clip, speed, null, Mathf.Max(fade, 0.12f)); };
        }

        /// <summary>A take on a fighter's animator *as mounted*. The two are different
        /// animators on the same body, and a move that is riding has to use the second one.</summary>
        public static Action<string, float, float> Rider(Func<BigAvatar> k)
        {
            return (clip, speed, fade) => {
                var a = k(); if (!a) return;
                // The rider animator blends over at least 0.1 s; speed is not passed to it.
                a.RiderAct(clip, Mathf.Max(fade, 0.1f)); };
        }

        public static Vector3 G(Vector3 p) { return Combat.Ground(p + Vector3.up * 2f); }
        public static float Flat(Vector3 a, Vector3 b)
        {
            var d = b - a; d.y = 0f; return d.magnitude;
        }
        public static Vector3 Dir(Vector3 from, Vector3 to, Vector3 fallback)
        {
            var d = to - from; d.y = 0f;
            // Points stacked vertically, or identical, have no flat direction, so the fallback is
            // used.
            return d.sqrMagnitude > 0.0001f ? d.normalized : fallback;
        }
        /// <summary>
        /// 0° points along +z and 90° along +x, the same as a Unity yaw.
        /// </summary>
        public static float Yaw(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }
        public static void Face(HeroLook l, Vector3 p)
        {
            if (!l || !l.Avatar) return;
            var d = p - l.Avatar.transform.position; d.y = 0f;
            // A point directly above or below leaves the facing as it was.
            if (d.sqrMagnitude > 0.0001f) l.AvatarYaw = Yaw(d);
        }
        /// <summary>Stand a fighter at a point, facing a direction.</summary>
        public static void Put(HeroLook l, Vector3 p, Vector3 dir)
        {
            if (!l || !l.Avatar) return;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f) l.AvatarYaw = Yaw(dir);
            l.Avatar.Place(p, l.AvatarYaw);
        }
        /// <summary>A place a fighter can actually stand: grounded, then nudged to the
        /// nearest free spot around it, so every placement uses this.</summary>
        public static Vector3 Stand(Vector3 p, float scale = 1f)
        {
            Vector3 g = G(p);
            if (Nav.Free(g, scale)) return g;
            // Up to 5 rings of 8 points, 45° apart and 0.6 units further out each ring, so the
            // search reaches 3 units. If none of them is free, the grounded point is used anyway.
            for (int ring = 1; ring <= 5; ring++)
                for (int k = 0; k < 8; k++)
                {
                    float a = k * Mathf.PI / 4f;
                    var q = G(p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring * 0.6f);
                    if (Nav.Free(q, scale)) return q;
                }
            return g;
        }

        /// <summary>Line of sight between two points against static geometry. A blow that
        /// has to reach is verified, not assumed.</summary>
        public static bool Clear(Vector3 a, Vector3 b)
        {
            var d = b - a; float m = d.magnitude;
            RaycastHit hit;
            // Points closer than 0.05 count as clear, which also keeps the direction from dividing
            // by near zero.
            return m < 0.05f || !Combat.StaticCast(a, d / m, m, out hit, 0f);
        }

        /// <summary>The foe in range with the most targets inside a blast of
        /// <c>radius</c> around it, and how many that is.</summary>
        public static Unit Crowd(SxPair p, Vector3 from, float min, float max, float radius,
            out int count, Func<Unit,bool> ok = null)
        {
            Unit outPick = null;
            count = 0;
            float r2 = radius * radius;
            foreach (var f in p.Foes)
            {
                if (!Combat.Alive(f)) continue;
                float d = Flat(from, Combat.Pos(f));
                if (d < min || d > max) continue;
                if (ok != null && !ok(f)) continue;
                Vector3 c = Combat.Pos(f);
                // The count includes f itself, and a tie keeps the first foe found.
                int n = p.Foes.Count(g => Combat.Alive(g) && (Combat.Pos(g) - c).sqrMagnitude <= r2);
                if (n > count) { count = n; outPick = f; }
            }
            return outPick;
        }

        public static Vector3 Centre(SxPair p, Vector3 at, float radius)
        {
            var sum = Vector3.zero; int n = 0;
            foreach (var f in p.Foes)
                if (Combat.Alive(f) && Flat(at, Combat.Pos(f)) <= radius)
                { sum += Combat.Pos(f); n++; }
            // With no foe in range, this is the grounded query point itself.
            if (n <= 0) return G(at);
            return G(sum / n);
        }
        public static int CountNear(SxPair p, Vector3 at, float radius)
        {
            return p.Foes.Count(f => Combat.Alive(f) && Flat(at, Combat.Pos(f)) <= radius);
        }

        public static Unit Nearest(SxPair p, Vector3 at, float max, Func<Unit, bool> ok = null)
        {
            // Starting at max means only foes strictly nearer than max can be picked; none gives
            // null.
            Unit best = null; float bd = max;
            foreach (var f in p.Foes)
            {
                if (!Combat.Alive(f)) continue;
                if (ok != null && !ok(f)) continue;
                float d = Flat(at, Combat.Pos(f));
                if (d < bd) { bd = d; best = f; }
            }
            return best;
        }

        public static float MaxHp(Unit u)
        {
            // A missing unit or missing data reads as 0.
            return (!u || !u.data) ? 0f : u.data.maxHealth;
        }

        // -------------------------------------------------------------- harm ---

        /// <summary>Damage a unit and, if it dies, dress the death. Returns true on
        /// the killing blow.</summary>
        public static bool Hurt(Unit by, Unit v, float dmg, Vector3 dir,
            int gore = -1, bool own = false)
        {
            if (!Combat.Alive(v)) return false;
            // The kill is claimed before the damage lands, so the death this blow may cause is
            // already marked.
            if (gore >= 0 || own) NrCombat.Claim(v);
            Combat.Damage(v, dmg, dir, by, false);
            // Still alive means no kill. A kill returns true even with gore -1, where no death
            // dressing is played.
            if (Combat.Alive(v)) return false;
            if (gore >= 0) HeroKills.Kill(v, Combat.Chest(v), dir, by, gore, 1f);
            return true;
        }

        /// <summary>Throw a unit the way the fighters' own jutsu throws it.</summary>
        public static void Throw(Unit v, Unit by, Vector3 dir, float speed, float up, float spin = 10f)
        {
            if (Combat.Alive(v)) SnJutsu.Throw(v, by, dir, speed, up, spin);
        }

        /// <summary>Shove everything in a band off the point. Used on arrival, so the
        /// nearest foe is no longer sitting inside what just went off.</summary>
        public static void Push(Unit by, Vector3 c, float r0, float r1, float speed, float up)
        {
            foreach (var f in Combat.EnemiesIn(by, c, r1))
            {
                if (!Combat.Alive(f)) continue;
                var d = Combat.Pos(f) - c; d.y = 0f;
                // Foes inside r0 are left where they are.
                if (d.magnitude < r0) continue;
                // Speed falls off linearly, to half at the outer radius. With r1 = 10, a foe at 5
                // gets 0.75 of the speed and lift.
                float k = 1f - Mathf.Clamp01(d.magnitude / r1) * 0.5f;
                // A foe exactly on the point gets a random direction.
                Throw(f, by, d.sqrMagnitude > 1e-4f ? d : UnityEngine.Random.insideUnitSphere, speed * k, up * k);
            }
        }

        /// <summary>The weight of a hit: a shake, and up close a hit stop and an impact frame.</summary>
        public static void Weight(Vector3 p, float stop, float shake, bool frame, float near = 45f)
        {
            ScreenFx.Shake(p, shake);
            // The shake always plays; hit stop and the impact frame only play within near of the
            // camera.
            if (!Near(p, near)) return;
            if (stop > 0f) ScreenFx.HitStop(stop);
            if (frame && NRPlugin.CfgScreenEffects.Value) ScreenFx.ImpactFrame(0.05f, false);
        }

        public static void Flash(Vector3 p, Color c, float hold = 0.04f, float fade = 0.25f, float near = 45f)
        {
            if (Near(p, near) && NRPlugin.CfgScreenEffects.Value) ScreenFx.Flash(c, hold, fade);
        }

        /// <summary>True when the camera is within <paramref name="dist"/> of the point.</summary>
        public static bool Near(Vector3 p, float dist)
        {
            Camera c = CamUtil.Main;
            // With no camera, nothing counts as near.
            return c ? (c.transform.position - p).sqrMagnitude < dist * dist : false;
        }

        /// <summary>The ground trembling around a point for a while: a shake that builds,
        /// and stones kicked up inside the radius.</summary>
        public static IEnumerator Tremor(Vector3 g, float seconds, float radius, float strength = 1f)
        {
            float t = 0f, nextShake = 0f, nextStone = 0f;
            while (t < seconds)
            {
                // k runs from 0 to 1 over the tremor. Shake grows from 1.2 to 7.2 times strength,
                // and stones fly from 2 to 5.
                float k = t / Mathf.Max(0.1f, seconds);
                if (t >= nextShake)
                {
                    nextShake = t + 0.12f;
                    ScreenFx.Shake(g, (1.2f + 6f * k * k) * strength);
                }
                if (t >= nextStone)
                {
                    nextStone = t + 0.2f;
                    var at = g + UnityEngine.Random.insideUnitSphere * radius;
                    // Stones start at ground height, not inside or above it.
                    at.y = g.y;
                    MoveKit.Debris(at, Vector3.up, 2, 2f + 3f * k, 0.1f * Mathf.Max(0.6f, strength));
                }
                yield return null;
                t += Time.deltaTime;
            }
        }

        public static void Crater(CraterKind kind, Vector3 g, float radius, float power, Vector3 dir = default(Vector3))
        {
            Craters.Make(kind, g, radius, power,
                dir.sqrMagnitude > 1e-4f ? dir : Vector3.down);
        }

        /// <summary>
        /// Put a beaten unit out of the fight: killed if still alive, its avatar hidden,
        /// and every renderer and collider off with its rigidbodies frozen.
        /// </summary>
        public static void Seal(Unit u, Unit by)
        {
            if (!u) return;
            VictimAnim.Stop(u);
            NrCombat.Claim(u);
            // The unit is killed only if still alive; an already dead unit is just hidden and
            // frozen.
            if (Combat.Alive(u)) Combat.Kill(u, by);
            var look = u.GetComponent<HeroLook>();
            if (look && look.Avatar) { look.Avatar.Show(false); look.enabled = false; }
            foreach (var rd in u.GetComponentsInChildren<Renderer>(true)) { if (rd) rd.enabled = false; }
            foreach (var col in u.GetComponentsInChildren<Collider>(true)) { if (col) col.enabled = false; }
            foreach (var rb in u.GetComponentsInChildren<Rigidbody>(true))
            {
                if (!rb) continue;
                rb.velocity = Vector3.zero;
                // Continuous speculative is the one continuous mode Unity allows on kinematic
                // bodies, so it is set before isKinematic.
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                rb.isKinematic = true;
            }
        }

        /// <summary>
        /// A chunk of rock in the ground's own colour, thrown up and along a direction.
        /// </summary>
        public static void Stone(Vector3 at, Vector3 dir)
        {
            var d = dir; d.y = 0f;
            var c = GroundColor.Sample(Combat.Ground(at + Vector3.up), Vector3.up, 1f);
            // With no flat direction the chunk only rises.
            Cracks.Chunk(at, (d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.zero) * 3f + Vector3.up * 1.5f,
                0.42f, c * 0.85f);
        }

        public static IEnumerator Ghosts(HeroLook l, Color c, float seconds)
        {
            float t = 0f;
            while (t < seconds && l && l.Avatar)
            {
                // An afterimage that fails is skipped; the trail goes on.
                try { MoveKit.Ghost(l.Avatar, c, 0.25f); } catch { }
                yield return new WaitForSeconds(0.06f);
                // Time here advances by the fixed wait, not by the real elapsed time.
                t += 0.06f;
            }
        }

        public static readonly Color GoldFlash = new Color(1f, 0.82f, 0.35f, 0.30f);
        public static readonly Color PurpleFlash = new Color(0.70f, 0.45f, 1f, 0.30f);
        public static readonly Color WhiteFlash = new Color(1f, 1f, 1f, 0.6f);
    }

    /// <summary>
    /// Sound for the Six Paths moves.
    /// </summary>
    public static class SxSfx
    {
        /// <summary>
        /// A line from the first of the families that has one.
        /// </summary>
        public static AudioSource Pick(Vector3 p, float vol, params string[] fams)
        {
            return HeroSfx.Pick(p, vol, fams);
        }

        /// <summary>
        /// The exact family, else a named shared one, else nothing.
        /// </summary>
        public static AudioSource Exact(Vector3 p, float vol, string fam, string fallback = null)
        {
            if (HeroSfx.Has(fam)) return HeroSfx.Exact(p, vol, fam);
            // the shared bank, by name
            return fallback == null ? null : HeroSfx.Pick(p, vol, fallback);
        }

        /// <summary>
        /// A big hit's sound. The gain drops when another run's hit sounded within half a
        /// second, so stacked strikes don't clip.
        /// </summary>
        private static float lastBig = -10f;
        private static SxRun lastBigRun;
        public static AudioSource Big(SxRun r, Vector3 p, float vol, string fam,
            bool exact = true, string fallback = null)
        {
            // A different run within 0.5 s cuts the gain to 0.7. A run's own repeated hits are
            // never ducked.
            if (lastBigRun != null && !ReferenceEquals(lastBigRun, r)
                && Time.time - lastBig < 0.5f) vol *= 0.7f;
            lastBig = Time.time; lastBigRun = r;
            if (!exact) return Pick(p, vol, fallback != null ? new[] { fam, fallback } : new[] { fam });
            return Exact(p, vol, fam, fallback);
        }
        /// <summary>
        /// A call timed to end on the blast that owns it, <paramref name="lead"/> seconds away.
        /// </summary>
        public static void Charge(SxRun r, Vector3 p, float vol, string fam, float length, float lead)
        {
            // An unknown family plays nothing, and nothing is scheduled.
            if (!HeroSfx.Has(fam)) return;
            // With more lead than the clip is long, the call is started later.
            if (lead > length + 0.02f)
            {
                r.Go(Later(lead - length,
                    () => HeroSfx.Exact(p, vol, fam)));
                return;
            }
            var src = HeroSfx.Exact(p, vol, fam);
            // Otherwise the line is picked up inside it, so the call still lands on the burst.
            if (src && src.clip)
                src.time = Mathf.Clamp(length - lead, 0f, Mathf.Max(0f, src.clip.length - 0.05f));
        }

        private static System.Collections.IEnumerator Later(float s, System.Action a)
        {
            yield return new UnityEngine.WaitForSeconds(s);
            a();
        }
    }
}
