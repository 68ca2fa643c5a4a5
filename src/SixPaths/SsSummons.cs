/*
 * Holds shared combat helpers and three runtime pieces. SsJutsu wraps effects, damage and movement
 * calls into single techniques such as the lightning strike, unit swaps and the knock-away throw.
 * SsBurn is a per-unit component that ticks damage over time, renews its flames, spreads to one
 * nearby enemy at a time and shares a static list that caps how many burners play their crackle.
 * SsSwap moves the hero either onto a nearby enemy's spot, sending that enemy back, or onto a free
 * spot near the attacker. SsShuriken is a self-moving projectile that sphere-casts each frame,
 * sticks on contact and destroys itself after a timer.
 */
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using NR.Abilities;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths
{
    /// <summary>Shared techniques: burning, craters, paralysis, position swaps, guard flashes,
    /// the lightning strike, the Susanoo arrow and the knock-away throw.</summary>
    public static class SsJutsu
    {
        /// <summary>
        /// Delegates to SsBurn.Apply, which extends an existing burn rather than stacking a second
        /// one.
        /// </summary>
        public static SsBurn Burn(Unit v, Unit by, float seconds) => SsBurn.Apply(v, by, seconds);

        public static void Numb(Unit v, float seconds)
        {
            if (Combat.Alive(v)) NRParalyzed.Apply(v, seconds);
        }

        /// <summary>Swaps the ground positions of two living units and re-places any hero avatar
        /// that is not under control.</summary>
        public static void SwapUnits(Unit a, Unit b)
        {
            // Both ground points are read before either teleport, because moving a first would
            // change the position the second calculation needs. Each unit is then shifted by the
            // difference between the two points.
            if (!Combat.Alive(a) || !Combat.Alive(b)) return;
            var ga = Combat.Ground(Combat.Pos(a) + Vector3.up);
            var gb = Combat.Ground(Combat.Pos(b) + Vector3.up);
            SsFx.Swap(Combat.Chest(a), Combat.Chest(b));
            Combat.Teleport(a, gb - ga, true);
            Combat.Teleport(b, ga - gb, true);
            foreach (var u in new[] { a, b })
            {
                var hl = u.GetComponent<HeroLook>();
                // Uncontrolled avatars are re-placed on the new ground with their stored yaw.
                if (hl && hl.Avatar && !hl.Control) hl.Avatar.Place(Combat.Ground(Combat.Pos(u) + Vector3.up), hl.AvatarYaw);
            }
        }

        /// <summary>A blocked hit: violet burst plus a slash flash facing the given normal.</summary>
        public static void GuardFlash(Vector3 at, Vector3 normal, float size)
        {
            // LookRotation needs a non-zero direction, so a near-zero normal falls back to
            // forward.
            var rot = Quaternion.LookRotation(normal.sqrMagnitude > 1e-4f ? normal : Vector3.forward, Vector3.up);
            // The burst scale is 0.35 of size, clamped to 0.4–3. Size 2 gives 0.7, and size 10
            // gives 3.
            FxLib.Spawn("purple_burst", at, rot, Mathf.Clamp(size * 0.35f, 0.4f, 3f));
            SsFx.Slash(at, rot * Quaternion.Euler(0, 0, Random.Range(0f, 180f)), size * 0.6f);
        }

        /// <summary>Lightning (kirin): a ground strike with crater, heavy damage to enemies in range
        /// (survivors are paralysed briefly), a blast, screen shake and, close to the camera, a hit stop.</summary>
        public static void KirinStrike(Unit by, Vector3 g, float size, bool sound = true, int ult = 0)
        {
            if (sound) HeroSfx.Pick(g, 1.0f, "ss_kirin_strike", "md_meteor_impact");
            NrBoom.OnGround(g, 3.4f * size, SsTones.Kirin, 0f, ult <= 0);
            NrUltimate.Impact(g, 3.4f * size, SsTones.Kirin, ult);
            HeroSfx.Pick(g, 0.6f, "nr_crater_m");
            Crater(g, 6.5f * size, 3.0f  * size, CraterKind.Fragments, Vector3.down);
            if (by)
            {
                // The loop iterates a snapshot list of enemies within 4.5 × size of the strike
                // point.
                foreach (var v in Combat.EnemiesIn(by, g, 4.5f * size).ToList())
                {
                    if (!Combat.Alive(v)) continue;
                    var d = Combat.Pos(v) - g; d.y = 0;
                    NrCombat.Claim(v);
                    // Damage scales linearly with size, so size 0.5 deals 1200.
                    Combat.Damage(v, 2400f * size, d, by, false);
                    // Units the hit killed go through HeroKills. Survivors are paralysed for one
                    // second.
                    if (!Combat.Alive(v)) HeroKills.Kill(v, Combat.Chest(v), d + Vector3.up, by, 0);
                    else Numb(v, 1f);
                }
                NrCombat.Blast(by, g, 15f  * size, 36f, 16f, 1400f  * size, null, 3.0f  * size);
            }
            ScreenFx.Shake(g, 34f * size);
            // When ult is above zero, the function returns before the hit stop.
            if (ult > 0) return; // one freeze for the chain, not one per strike
            var cam = CamUtil.Main;
            // The squared distance is compared with 70 squared, so the hit stop only plays within
            // 70 units of the camera.
            if (cam && (cam.transform.position - g).sqrMagnitude < 70f * 70f)
            { ScreenFx.HitStop(0.16f, 0.04f); if (NRPlugin.CfgScreenEffects.Value) ScreenFx.ImpactFrame(0.07f); }
        }

        /// <summary>Fires an arrow from the Susanoo's hand bone toward a point. Returns false when
        /// no Susanoo body is present.</summary>
        public static bool SusanooArrow(SsLook look, Vector3 to, bool blackFlame, System.Action<Vector3> onHit, float speed = 90f)
        {
            var a = look ? look.Susanoo : null;
            if (!a || !a.Body) return false;
            var o = a.Bone(6);
            HeroSfx.Pick(o, 1f, "ss_su_arrow_shot", "nr_whoosh_l");
            SsFx.Arrow(o, to, speed, blackFlame, onHit);
            return true;
        }

        public static GameObject Crater(Vector3 ground, float radius, float power, CraterKind kind = CraterKind.Pit, Vector3 dir = default)
            => Craters.Make(kind, ground, radius, power, dir);

        public static void Throw(Unit v, Unit by, Vector3 dir, float speed, float up, float spin = 12f)
        {
            // Units without data or a main rig are ignored.
            if (!(bool)v || !(bool)v.data || !(bool)v.data.mainRig) return;
            dir.y = 0;
            // A near-zero direction is replaced by a random one, and y is zeroed again so the
            // throw stays horizontal before the up speed is added.
            if (dir.sqrMagnitude < 1e-4f) dir = Random.insideUnitSphere;
            dir.y = 0;
            NrCombat.Fly(v, dir.normalized * speed + Vector3.up * up * Mathf.Sqrt(1f), by, spin);
        }
    }

    /// <summary>Amaterasu burn: damages the unit over time (5% of max health per second, clamped),
    /// keeps black flames on it, and spreads to nearby enemies. At most three burners crackle at once.</summary>
    public class SsBurn : MonoBehaviour
    {
        /// <summary>
        /// until is the burn's end time, tick accumulates time between damage steps, spreadAt is
        /// the next spread check, and fxUntil is when the current flame effect runs out.
        /// </summary>
        private Unit unit; private Unit by; private float until, tick, spreadAt, fxUntil;
        /// <summary>
        /// Counts enabled burners, incremented in OnEnable and decremented in OnDisable.
        /// </summary>
        public static int Burning;

        // burners currently allowed to crackle: each replays every 1.6s, the rest retry after 0.4s
        private static readonly System.Collections.Generic.List<SsBurn> heard = new System.Collections.Generic.List<SsBurn>();
        /// <summary>
        /// A value of -1 means no crackle has been scheduled yet. Apply then sets the first one
        /// 0.12s later.
        /// </summary>
        private float soundAt = -1f;

        public static SsBurn Apply(Unit v, Unit by, float seconds)
        {
            if (!v || !v.data || !v.data.mainRig) return null;
            var b = v.GetComponent<SsBurn>();
            // A new burner waits one second before it first tries to spread.
            if (!b) { b = v.gameObject.AddComponent<SsBurn>(); b.spreadAt = Time.time + 1f; }
            b.unit = v;
            // A null source keeps the earlier one.
            if (by) b.by = by;
            if (b.soundAt < 0) b.soundAt = Time.time + 0.12f;
            // Max means reapplying can lengthen a burn but never shorten it.
            b.until = Mathf.Max(b.until, Time.time + seconds);
            b.Flames();
            return b;
        }

        private void Flames()
        {
            var d = unit ? unit.data : null;
            var t = d ? (d.torso ? d.torso : d.mainRig ? d.mainRig.transform : null) : null;
            // New flames are spawned only when the current ones would end more than 0.3s before
            // until minus... that is, before the new end time plus 2.5s. A short extension, for
            // example 0.2s, does not respawn them.
            if (!t || fxUntil > until - 0.3f) return;
            SsBlackFlame.On(t, until - Time.time + 2.5f);
            // Matches the flame duration set above: 2.5s past the burn's end.
            fxUntil = until + 2.5f;
        }

        private float Dps
        {
            get
            {
                if (!unit || !unit.data) return 120f;
                // 5% of max health, clamped to 90–380 per second. Max health 1000 gives 90, 4000
                // gives 200, and 10000 gives 380.
                return Mathf.Clamp(unit.data.maxHealth * 0.05f, 90f, 380f);
            }
        }

        private void OnEnable() => Burning++;

        private void OnDisable() => Burning--;

        private void Update()
        {
            // The component removes itself once the burn expires or the unit is gone.
            if (!unit || !unit.data || Time.time > until) { Destroy(this); return; }
            if (Time.time >= soundAt && unit.data.mainRig)
            {
                // Drops destroyed burners, and those whose last crackle was over 4s ago (1.6s
                // reschedule plus 2.4s).
                heard.RemoveAll(b => !b || Time.time - b.soundAt > 2.4f);
                // At most three burners hold a slot. A burner already in the list keeps its slot.
                if (heard.Count < 3 || heard.Contains(this))
                {
                    if (!heard.Contains(this)) heard.Add(this);
                    soundAt = Time.time + 1.6f;
                    HeroSfx.Pick(unit.data.mainRig.position, 0.85f, "ss_amaterasu_burn");
                }
                else soundAt = Time.time + 0.4f;
            }
            // Dead units still crackle until expiry but take no further damage or spread.
            if (unit.data.Dead) return;
            tick += Time.deltaTime;
            if (tick >= 0.25f)
            {
                // Damage is applied in quarter-second chunks sized by the elapsed time. At 200 per
                // second and a 0.25s tick, one chunk deals 50.
                Combat.Damage(unit, Dps * tick, Vector3.up * 0.1f, by ? by : null, false);
                tick = 0f;
            }
            // Spreading needs a known source and runs every 1.1s. It checks enemies of the source
            // within 1.3 units and gives each unburned one a 50% chance.
            if (by && Time.time >= spreadAt)
            {
                spreadAt = Time.time + 1.1f;
                foreach (var c in Combat.EnemiesIn(by, Combat.Pos(unit), 1.3f))
                {
                    if (c != unit && Combat.Alive(c) && !c.GetComponent<SsBurn>() && Random.value < 0.5f)
                    {
                        Apply(c, by, 3.5f);
                        // At most one new burn per check. Returning also ends this frame's Update.
                        return;
                    }
                }
            }
        }
    }

    /// <summary>Swap escape: the hero trades places with a nearby enemy body (which takes the blow)
    /// or, without one, jumps to a free spot, leaving debris behind. Landing close to the attacker
    /// arms the next kata.</summary>
    public static class SsSwap
    {
        /// <summary>
        /// Incremented once per successful escape.
        /// </summary>
        public static int Count;

        public static bool Escape(SsLook look, Unit attacker, Vector3 dir, float threat)
        {
            var u = look ? look.Unit : null;
            var av = look ? look.Avatar : null;
            // Returns false before anything changes when there is no unit or avatar, or the hero
            // is dying or dead.
            if (!u || !av || look.Dying || !Combat.Alive(u)) return false;
            var was = av.Scale;
            var me = av.transform.position;
            // With no partner and no free spot the escape fails and nothing is moved.
            var partner = Partner(u, attacker, me, dir);
            Vector3 spot;
            if (partner)
            {
                spot = Combat.Ground(Combat.Pos(partner) + Vector3.up);
            }
            else if (!Spot(u, attacker, dir, was, out spot)) return false;

            // Cut the running move short before the move.
            if (NRAbility.Running(u) is HeroAbility ha) ha.CutShort();
            look.StopAct();
            look.Control = false;
            // Grants 0.75s of immunity so the incoming blow misses the hero at the new spot.
            HeroDodge.MakeImmune(u, .75f);
            Count++;

            // The hero faces the living attacker, or otherwise back along the incoming direction.
            var threatLine = attacker && Combat.Alive(attacker) ? Combat.Pos(attacker) - spot : -dir;
            Place(look, spot, threatLine);
            if (partner)
            {
                // The partner is moved onto the hero's old ground point and takes the blow, with
                // threat clamped to 120–900 damage.
                Combat.Teleport(partner, Combat.Ground(me + Vector3.up) - Combat.Ground(Combat.Pos(partner) + Vector3.up), true);
                Combat.Damage(partner, Mathf.Clamp(threat, 120f, 900f), dir, attacker, false);
            }
            else Stone(me + Vector3.up * 0.6f * was, dir);
            SsFx.Swap(me + Vector3.up * 1.1f * was, spot + Vector3.up * 1.1f * was);
            HeroSfx.Pick(spot, 0.9f, "ss_swap", "md_limbo_summon");
            if (av && av.B[3]) SsFx.Gaze(av.B[3], true);
            look.Emote("smirk", 1.4f);
            look.Act(look.AppearClip, 1.3f);
            // landing close to the attacker arms the next kata
            var ki = u.GetComponentInChildren<SsKenjutsuAbility>();
            // Flat distance from the attacker must be under 4.5 times the avatar's scale.
            if (ki && attacker && Combat.Alive(attacker) && Combat.Flat(Combat.Pos(attacker) - spot) < 4.5f * was) ki.ForceNext();
            return true;
        }

        public static void Place(HeroLook look, Vector3 to, Vector3 face)
        {
            var av = look.Avatar;
            if (!av) return;
            // Errors from the ghost effect are swallowed so the placement below still runs.
            try { MoveKit.Ghost(av, Ghost, 0.35f); } catch { }
            face.y = 0;
            // Yaw is atan2(x, z) in degrees, so facing +x gives 90. A near-zero facing keeps the
            // current yaw.
            var fy = face.sqrMagnitude > 1e-4f ? Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg : look.AvatarYaw;
            av.Place(to, fy);
            look.AvatarYaw = fy;
            look.SyncRagdoll();
        }

        private static Unit Partner(Unit u, Unit attacker, Vector3 me, Vector3 dir)
        {
            Unit best = null;
            var bd = float.MaxValue;
            // The attacker shapes the search only when alive and within 10 flat units.
            var atk = attacker && Combat.Alive(attacker) && Combat.Flat(Combat.Pos(attacker) - me) < 10f;
            // The search centre is 2.5 units beyond the attacker on the side away from the hero,
            // or 9 units back against the blow direction.
            var from = atk ? Combat.Pos(attacker) + (Combat.Pos(attacker) - me).normalized * 2.5f // behind the blow
                           : me - dir.normalized * 9f;
            foreach (var th in Combat.EnemiesIn(u, from, 6f))
            {
                if (!Combat.Alive(th) || th == attacker) continue;
                if (Slashes.ScaleOf(th) > 2f) continue; // no big bodies
                var d = Combat.Flat(Combat.Pos(th) - me);
                // Candidates must be 3–16 flat units from the hero.
                if (d < 3f || d > 16f) continue;
                // Only bodies beyond the attacker.
                if (atk && Vector3.Dot(Combat.Pos(th) - Combat.Pos(attacker), Combat.Pos(attacker) - me) < 0) continue;
                var dd = (Combat.Pos(th) - from).sqrMagnitude;
                // Keeps the candidate closest to the search centre.
                if (dd < bd) { bd = dd; best = th; }
            }
            return best;
        }

        private static bool Spot(Unit u, Unit attacker, Vector3 dir, float s, out Vector3 to)
        {
            var hip = Combat.Ground(Combat.Pos(u) + Vector3.up);
            // Away is the flat blow direction, or the unit's backward direction when that is near
            // zero.
            var away = dir; away.y = 0; away = away.sqrMagnitude > 1e-4f ? away.normalized : -Combat.Forward(u);
            // Behind the attacker when it is close; otherwise to the side, then back along the line
            if (attacker && Combat.Alive(attacker) && Combat.Flat(Combat.Pos(attacker) - hip) < 9f)
            {
                var bh = Combat.Pos(attacker) - hip; bh.y = 0;
                bh = bh.sqrMagnitude > 1e-4f ? bh.normalized : away;
                // The offset past the attacker grows with its x scale but never drops below 2.2.
                // Scale 1.5 gives 3.3.
                var wid = 2.2f * Mathf.Max(1f, attacker.transform.localScale.x);
                var behind = Combat.Ground(Combat.Pos(attacker) + bh * wid + Vector3.up * 1.5f);
                // The spot must be free and within 3 units of the hero's height.
                if (Nav.Free(behind, s) && Mathf.Abs(behind.y - hip.y) < 3f) { to = behind; return true; }
            }
            var side = Vector3.Cross(Vector3.up, away) * (Random.value < 0.5f ? 1 : -1);
            // Tried in order: one side, the other side, a back diagonal, then straight back, each
            // scaled by s.
            foreach (var c in new[] { side * 5.5f, -side * 5.5f, -away * 5f + side * 2.5f, -away * 6f })
            {
                var g = Combat.Ground(hip + c * s + Vector3.up * 1.5f);
                if (Nav.Free(g, s)) { to = g; return true; }
            }
            // On failure, to is left at the hero's own ground point.
            to = hip;
            return false;
        }

        public static void Stone(Vector3 at, Vector3 dir)
        {
            var away = dir; away.y = 0;
            // debris tinted by the ground colour beneath
            var col = GroundColor.Sample(Combat.Ground(at + Vector3.up), Vector3.up, 1f);
            // The chunk is thrown 3 along the blow plus 1.5 up, or straight up when there is no
            // horizontal direction.
            Cracks.Chunk(at, (away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.zero) * 3f + Vector3.up * 1.5f, 0.42f, col * 0.85f);
            HeroSfx.Pick(at, 0.6f, "nr_debris");
        }

        private static readonly Color Ghost = new Color(0.55f, 0.32f, 0.95f, 0.5f);
    }

    /// <summary>A thrown shuriken: flies straight, spins its prop mesh, damages the first enemy it
    /// hits, sticks where it lands and disappears shortly after.</summary>
    public class SsShuriken : MonoBehaviour
    {
        private Vector3 vel;
        private Unit by;
        private float dmg, life;
        private Transform spin;
        /// <summary>
        /// Shared by all shuriken: at most three hit sounds play in a burst, and the count resets
        /// after 0.5s without a hit.
        /// </summary>
        private static int hits;
        private static float hitAt;

        public static void Throw(Vector3 from, Vector3 at, Unit by, float damage, float speed = 50f)
        {
            var go = new GameObject("JJK_ss_shuriken");
            go.transform.position = from;
            var dsf = (at - from).normalized;
            go.transform.rotation = Quaternion.LookRotation(dsf);
            var s = go.AddComponent<SsShuriken>();
            
            HeroModel.Prop prop = null;
            // SsContent's prop is used first, then the Selbezo one. Without either, only the trail
            // shows.
            if (SsContent.P1 != null && SsContent.P1.Props.TryGetValue("shuriken", out var p)) prop = p;
            else if (Selbezo.SelbezoContent.P1 != null && Selbezo.SelbezoContent.P1.Props.TryGetValue("shuriken", out var p2)) prop = p2; // shared with Selbezo content

            if (prop != null && prop.Mesh)
            {
                var m = new GameObject("mesh");
                m.transform.SetParent(go.transform, false);
                m.AddComponent<MeshFilter>().sharedMesh = prop.Mesh;
                m.AddComponent<MeshRenderer>().sharedMaterial = prop.Mat;
                s.spin = m.transform;
            }

            s.vel = dsf * speed;
            s.by = by;
            s.dmg = damage;
            // An unhit shuriken is destroyed after 2s.
            s.life = 2f;
            NrFx.KunaiTrail(go);
            FxUtil.SetLayer(go);
        }

        private void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0) { Destroy(gameObject); return; }
            if (spin) spin.Rotate(0, 1500 * Time.deltaTime, 0, Space.Self);
            // A stuck shuriken has zero velocity and just waits out its life.
            if (vel.sqrMagnitude < 1) return;
            var step = vel * Time.deltaTime;
            // The cast covers this frame's step plus 0.05 on all layers, ignoring triggers.
            if (Physics.SphereCast(transform.position, 0.22f, step.normalized, out var hit, step.magnitude + 0.05f, ~0, QueryTriggerInteraction.Ignore))
            {
                var v = hit.collider.GetComponentInParent<Unit>();
                // The thrower and its team mates are passed through by advancing the full step.
                if (v == by || (v && by && v.Team == by.Team)) { transform.position += step; return; }
                transform.position = hit.point;
                // Parenting to the hit rigidbody makes the shuriken ride along with what it
                // struck.
                if (hit.rigidbody) transform.SetParent(hit.rigidbody.transform, true);
                if (v && Combat.Alive(v))
                {
                    Combat.Damage(v, dmg, step.normalized, by, false);
                    // The hit body gets an instant push of 7 along the flight direction.
                    if (hit.rigidbody) hit.rigidbody.AddForce(step.normalized * 7f, ForceMode.VelocityChange);
                    SsFx.Slash(hit.point, Quaternion.LookRotation(step.normalized) * Quaternion.Euler(0, 0, Random.Range(0f, 180f)), 0.5f);
                }
                if (Time.time - hitAt > 0.5f) hits = 0;
                if (hits < 3) { hits++; hitAt = Time.time; HeroSfx.Pick(hit.point, 0.75f, v ? "ss_shuriken_hit" : "nr_kunai_hit", "nr_kunai_hit"); }
                vel = Vector3.zero;
                // Once stuck, it lasts 1.5s more before Update destroys it.
                life = 1.5f;
                return;
            }
            transform.position += step;
        }
    }
}
