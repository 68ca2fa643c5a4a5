using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Entities;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;

namespace NR
{
    /// <summary>General-purpose plumbing shared by every on-break ability.</summary>
    public static class Combat
    {
        /// <summary>
        /// Layer 0 plus layers 9, 10 and 22; map queries never see other layers, so characters on
        /// their own layers are not hit.
        /// </summary>
        public static readonly int MapMask = 1 | 1 << 9 | 1 << 10 | 1 << 22;
        public static readonly int GroundOnlyMask = 1 << 9;
        /// <summary>
        /// One shared buffer for every cast here; a cast fills at most 32 hits and drops the rest,
        /// and callers must read results before the next cast overwrites them.
        /// </summary>
        static readonly RaycastHit[] hitBuf = new RaycastHit[32];
        /// <summary>Non-zero while we are generating a hit ourselves, so the dodge system lets that hit through.</summary>
        public static int SureHit;

        public static TeamSystem TS
        {
            // Returns null rather than throwing when there is no active world or the lookup fails,
            // so callers treat "no team system" as "no units".
            get { try { return World.Active?.GetExistingManager<TeamSystem>(); } catch { return null; } }
        }

        /// <summary>
        /// Any team that is not Red counts as attacking Red, so this only pairs Red and Blue.
        /// </summary>
        public static Team Other(Team t) => t == Team.Red ? Team.Blue : Team.Red;

        /// <summary>
        /// A unit without a main rig counts as dead, which keeps Pos and every physics helper from
        /// touching a missing body.
        /// </summary>
        public static bool Alive(Unit u) => u && u.data && !u.data.Dead && u.data.mainRig;

        /// <summary>
        /// Prefers the main rig because the ragdoll can drift far from the unit's transform.
        /// </summary>
        public static Vector3 Pos(Unit u) => u.data.mainRig ? u.data.mainRig.position : u.transform.position;

        /// <summary>
        /// Falls back to 0.3 above the body position when there is no torso.
        /// </summary>
        public static Vector3 Chest(Unit u) => u.data.torso ? u.data.torso.position : Pos(u) + Vector3.up * 0.3f;

        /// <summary>
        /// Always a fresh list of living enemies, empty when the team system or self is missing, so
        /// callers may modify it freely.
        /// </summary>
        public static List<Unit> Enemies(Unit self)
        {
            var ts = TS;
            if (ts == null || !self) return new List<Unit>();
            var list = ts.GetTeamUnits(Other(self.Team));
            return list == null ? new List<Unit>() : list.Where(Alive).ToList();
        }

        public static List<Unit> EnemiesIn(Unit self, Vector3 c, float r)
        {
            // Compared squared to skip a square root per unit; r = 5 gives r2 = 25.
            float r2 = r * r;
            return Enemies(self).Where(u => (Pos(u) - c).sqrMagnitude <= r2).ToList();
        }

        /// <summary>Every living unit, friend or foe.</summary>
        public static List<Unit> AllAlive()
        {
            var ts = TS;
            if (ts == null) return new List<Unit>();
            var list = ts.GetAllUnits();
            return list == null ? new List<Unit>() : list.Where(Alive).ToList();
        }

        /// <summary>Best cluster center: the enemy with the most enemies within <paramref name="r"/> of it.</summary>
        public static Unit Densest(Unit self, float r, out int count, float maxRange = 60f, float minRange = 0f)
        {
            // O(n²) over living enemies: each candidate counts every enemy, itself included,
            // within r.
            var e = Enemies(self);
            Vector3 me = Pos(self);
            // Stays null with count 0 when no enemy lies in the range band; a lone enemy yields
            // count 1.
            Unit best = null; count = 0;
            float r2 = r * r, max2 = maxRange * maxRange, min2 = minRange * minRange;
            foreach (var a in e)
            {
                Vector3 c = Pos(a);
                float d = (c - me).sqrMagnitude;
                // Keeps only candidates between minRange and maxRange of self, both squared, so
                // the center may be too close or too far to be chosen.
                if (d > max2 || d < min2) continue;
                int n = 0;
                foreach (var b in e) if ((Pos(b) - c).sqrMagnitude <= r2) n++;
                // Strictly greater, so on a tie the first enemy found keeps the spot.
                if (n > count) { count = n; best = a; }
            }
            return best;
        }

        /// <summary>Enemies in a corridor from <paramref name="from"/> along <paramref name="dir"/> (flattened), to <paramref name="length"/>, half-width <paramref name="w"/>.</summary>
        public static int CountInCorridor(Unit self, Vector3 from, Vector3 dir, float length, float w)
        {
            int n = 0;
            foreach (var e in Enemies(self))
            {
                // Ignores height, so enemies above or below the corridor still count.
                Vector3 r = Pos(e) - from; r.y = 0;
                // dir is used as given; it must be flat and unit length for t to be a distance and
                // w a width.
                float t = Vector3.Dot(r, dir);
                if (t < 0 || t > length) continue;
                // Strictly inside the half-width; a unit exactly at w is left out.
                if ((r - dir * t).sqrMagnitude < w * w) n++;
            }
            return n;
        }

        /// <summary>A hit that goes through the unit's own health handler like any other damage.</summary>
        public static void Damage(Unit target, float dmg, Vector3 dir, Unit src, bool sureHit = false)
        {
            if (!Alive(target)) return;
            // Raising SureHit around the call lets the dodge system pass this hit through; finally
            // restores it even if damage throws.
            if (sureHit) SureHit++;
            try { target.data.healthHandler.TakeDamage(dmg, dir, src); }
            catch { }
            finally { if (sureHit) SureHit--; }
        }

        public static void Kill(Unit target, Unit src)
        {
            if (!Alive(target)) return;
            SureHit++;
            // Health plus one always exceeds remaining health, so the regular damage path runs
            // first.
            try { target.data.healthHandler.TakeDamage(target.data.health + 1, Vector3.up, src); }
            catch { }
            // Die only if the damage did not already kill, so death is never triggered twice.
            try { if (!target.data.Dead) target.data.healthHandler.Die(src); }
            catch { }
            // Both calls swallow exceptions, so SureHit is always restored here without a finally.
            SureHit--;
        }

        public static Rigidbody[] Rigs(Unit u)
        {
            // Any failure reading the rigs gives an empty array, so loops over it just do nothing.
            try { return u.data.allRigs.AllRigs; }
            catch { return new Rigidbody[0]; }
        }

        public static void Knock(Unit u, Vector3 velocity, float spin = 0)
        {
            if (!u || !u.data) return;
            foreach (var r in Rigs(u))
            {
                if (!r) continue;
                // VelocityChange ignores mass, so every limb gets the same velocity change and the
                // body flies as one piece.
                r.AddForce(velocity, ForceMode.VelocityChange);
                if (spin != 0) r.AddTorque(Random.onUnitSphere * spin, ForceMode.VelocityChange);
            }
        }

        /// <summary>Horizontal speed.</summary>
        public static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

        /// <summary>Knock, and for a hard enough throw also smash the body wherever it lands, with slam damage keyed to the
        /// throw.</summary>
        public static void Launch(Unit u, Vector3 velocity, Unit by, float spin = 0, float impactScale = 1)
        {
            if (!u || !u.data) return;
            Knock(u, velocity, spin);
            // Throws under 8 m/s are only a push; no slam is watched for.
            if (velocity.magnitude < 8) return;
            // Holds the finale for 1.7 s so a throw in flight is not cut off.
            Finale.Hold(1.7f);
            // Reuses the unit's watcher, so a second throw re-arms it instead of stacking another.
            var w = u.GetComponent<ImpactWatcher>(); if (!w) w = u.gameObject.AddComponent<ImpactWatcher>();
            w.Arm(by, impactScale);
        }

        /// <summary>Replaces everything a unit moves with, in every rig at once.</summary>
        public static void SetVelocity(Unit u, Vector3 velocity)
        {
            // Kinematic rigs are skipped, since setting velocity on them has no effect; spin is
            // cut to 30%.
            foreach (var r in Rigs(u)) if (r && !r.isKinematic) { r.velocity = velocity; r.angularVelocity *= 0.3f; }
        }

        public static void AddForceAll(Unit u, Vector3 force, ForceMode mode = ForceMode.Acceleration)
        {
            foreach (var r in Rigs(u)) if (r) r.AddForce(force, mode);
        }

        /// <summary>Moves a unit's physical body by <paramref name="delta"/>, every rig and every limb, and optionally kills its
        /// momentum, so nothing is left stretching back towards where it was.</summary>
        public static void Teleport(Unit u, Vector3 delta, bool killVelocity = true)
        {
            if (!u) return;
            // Walks all child rigidbodies, not only the registered rigs, so no limb is left
            // behind.
            foreach (var r in u.GetComponentsInChildren<Rigidbody>())
            {
                if (!r) continue;
                // Moves both rigidbody and transform so the change applies at once, not at the
                // next physics step.
                r.position += delta; r.transform.position += delta;
                if (killVelocity && !r.isKinematic) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
            }
        }

        /// <summary>Turns the whole body, every rig, about <paramref name="pivot"/>.</summary>
        public static void RotateAround(Unit u, Vector3 pivot, Quaternion rot)
        {
            foreach (var r in u.GetComponentsInChildren<Rigidbody>())
            {
                if (!r) continue;
                // Each rig is rotated about the pivot: 90° about up maps an offset of (1,0,0) to
                // (0,0,-1).
                var p = pivot + rot * (r.position - pivot);
                r.position = p; r.transform.position = p;
                r.rotation = rot * r.rotation; r.transform.rotation = r.rotation;
            }
        }

        /// <summary>Turns her to face <paramref name="flatDir"/>, in one piece, about the vertical axis through her.</summary>
        public static void Face(Unit u, Vector3 flatDir)
        {
            flatDir.y = 0;
            // A direction with almost no horizontal part gives no facing, so the call is ignored.
            if (!u || flatDir.sqrMagnitude < 1e-3f) return;
            float a = Vector3.SignedAngle(Forward(u), flatDir.normalized, Vector3.up);
            // Turns under 2° are skipped to avoid jitter from constant small corrections.
            if (Mathf.Abs(a) < 2f) return;
            RotateAround(u, Pos(u), Quaternion.AngleAxis(a, Vector3.up));
        }

        /// <summary>Her real, flattened front.</summary>
        public static Vector3 Forward(Unit u)
        {
            var d = u.data;
            Vector3 f = d && d.characterForwardObject ? d.characterForwardObject.forward : u.transform.forward;
            f.y = 0;
            // Looking straight up or down leaves no flat front; world forward is the fallback.
            return f.sqrMagnitude > 1e-3f ? f.normalized : Vector3.forward;
        }

        /// <summary>The rigidbody of a bone, if it has one.</summary>
        public static Rigidbody RB(Transform t) => t ? t.GetComponent<Rigidbody>() : null;

        /// <summary>Pulls <paramref name="rb"/> toward <paramref name="target"/> with a damped spring, its acceleration capped at
        /// <paramref name="maxAccel"/>.</summary>
        public static void Pull(Rigidbody rb, Vector3 target, float k, float damp, float maxAccel = 400f)
        {
            if (!rb) return;
            // Damped spring: 2 m off with k = 50 and no velocity asks 100; capped at maxAccel
            // along the same direction.
            Vector3 a = (target - rb.position) * k - rb.velocity * damp;
            if (a.magnitude > maxAccel) a = a.normalized * maxAccel;
            rb.AddForce(a, ForceMode.Acceleration);
        }

        /// <summary>Height of the ground (map, not characters, and nothing well above the point, e.g. a
        /// roof) below <paramref name="p"/>.</summary>
        public static float GroundY(Vector3 p) => Ground(p).y;

        public static Vector3 Ground(Vector3 p)
        {
            Vector3 n;
            return Ground(p, out n);
        }

        /// <summary>Like <see cref="Ground(Vector3)"/> but also hands out the surface normal.</summary>
        public static Vector3 Ground(Vector3 p, out Vector3 normal)
        {
            // Starts 4 above the point so ground slightly above it is found, and reaches 76 below
            // it.
            int n = Physics.RaycastNonAlloc(p + Vector3.up * 4f, Vector3.down, hitBuf, 80f, MapMask, QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;
            // With no ground found, returns one unit below the point and an up normal.
            Vector3 g = new Vector3(p.x, p.y - 1f, p.z);
            normal = Vector3.up;
            for (int i = 0; i < n; i++)
            {
                var h = hitBuf[i];
                // Skips bodies with rigidbodies, hits at the ray start, and anything over 0.5
                // above the point; keeps the highest left.
                if (h.rigidbody || h.distance < .01f || h.point.y > p.y + .5f || h.point.y <= best) continue;
                best = h.point.y; g = h.point; normal = h.normal;
            }
            return g;
        }

        /// <summary>Like <see cref="Ground(Vector3)"/> but also says whether there was a surface at all below the point.</summary>
        public static bool GroundHit(Vector3 p, out RaycastHit hit)
        {
            int n = Physics.RaycastNonAlloc(p + Vector3.up * 4f, Vector3.down, hitBuf, 80f, MapMask, QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;
            hit = default; bool ok = false;
            for (int i = 0; i < n; i++)
            {
                var h = hitBuf[i];
                if (h.rigidbody || h.distance < .01f || h.point.y > p.y + .5f || h.point.y <= best) continue;
                // Same filter as Ground, but reports whether anything passed instead of inventing
                // a point.
                best = h.point.y; hit = h; ok = true;
            }
            return ok;
        }

        /// <summary>First solid map hit along a segment; optionally thick (a sphere-cast radius). With a radius, hits that start
        /// inside geometry are skipped.</summary>
        public static bool StaticCast(Vector3 from, Vector3 dir, float dist, out RaycastHit hit, float radius = 0)
        {
            int n = radius > 0
                ? Physics.SphereCastNonAlloc(from, radius, dir, hitBuf, dist, MapMask, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(from, dir, hitBuf, dist, MapMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; hit = default; bool ok = false;
            for (int i = 0; i < n; i++)
            {
                var h = hitBuf[i];
                // A sphere cast reports distance zero for overlaps at its start; those are
                // dropped.
                if (h.rigidbody || (radius > 0 && h.distance <= 0)) continue;
                // Cast results come unordered, so the nearest is picked by hand.
                if (h.distance >= best) continue;
                best = h.distance; hit = h; ok = true;
            }
            return ok;
        }
    }

}
