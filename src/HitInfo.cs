using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using NR.Hero;
using UnityEngine;

namespace NR
{
    /// <summary>
    /// Where and how the most recent hit landed on a hero. The engine does not hand this on, so the
    /// reactions and the dodge read it from here. Only the latest record is kept, and only for the
    /// frame it was made in.
    /// </summary>
    public static class HitInfo
    {
        public enum Kind { Unknown, Blunt, Blade, Projectile, Blast }

        /// <summary>
        /// One record is shared by all units; a later Set for any unit overwrites it, so Get only
        /// answers for the unit hit last.
        /// </summary>
        struct Rec { public Unit u; public int frame; public Vector3 point; public Vector3 dir; public Rigidbody part; public Kind kind; public Object source; }

        static Rec last;
        /// <summary>
        /// Starts at -1 so no frame matches before the first blast.
        /// </summary>
        static int blastFrame = -1;
        static Vector3 blastAt;

        /// <summary>
        /// Stamps the current frame; the record goes stale as soon as the frame advances.
        /// </summary>
        public static void Set(Unit u, Vector3 point, Rigidbody part, Kind kind, Vector3 dir, Object source = null)
        {
            last = new Rec { u = u, frame = Time.frameCount, point = point, dir = dir, part = part, kind = kind, source = source };
        }

        /// <summary>
        /// The blow recorded for this unit this frame: where, which limb, what kind and from what.
        /// Failing that, a blast this frame gives a point on the chest facing its centre.
        /// </summary>
        public static bool Get(Unit u, out Vector3 point, out Rigidbody part, out Kind kind, out Object source)
        {
            // Outputs are reset first so every false return leaves them at defaults.
            point = default; part = null; kind = Kind.Unknown; source = null;
            if (!u) return false;
            if (last.u == u && last.frame == Time.frameCount)
            {
                point = last.point; part = last.part; kind = last.kind; source = last.source;
                return true;
            }
            // a blast points from its centre
            if (blastFrame == Time.frameCount && u.data && u.data.mainRig)
            {
                var chest = Combat.Chest(u);
                // The point sits 0.2 units from the chest toward the blast centre; part and source
                // stay null for a blast.
                point = chest + (blastAt - chest).normalized * 0.2f;
                kind = Kind.Blast;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the latest blast is kept; two blasts in one frame leave the second centre.
        /// </summary>
        public static void Blast(Vector3 centre) { blastAt = centre; blastFrame = Time.frameCount; }

        /// <summary>Name fragments that mark a weapon as bladed.</summary>
        static readonly string[] Blades = { "sword", "blade", "axe", "katana", "knife", "spear", "scythe",
            "halberd", "sickle", "dagger", "claw", "saber", "sabre", "pike", "lance", "glaive", "cleaver",
            "machete", "rapier", "naginata", "trident" };

        /// <summary>
        /// A null weapon counts as blunt.
        /// </summary>
        public static Kind KindOf(Component weapon)
        {
            if (!weapon) return Kind.Blunt;
            var t = weapon.transform;
            // Checks the weapon and at most two parents, stopping early at the root, because the
            // bladed name may sit on a parent object.
            for (int i = 0; i < 3 && t; i++, t = t.parent)
            {
                string n = t.name.ToLowerInvariant();
                // Matching is by substring on the lowercased name, so any name containing one of
                // the fragments counts as a blade.
                foreach (var b in Blades) if (n.Contains(b)) return Kind.Blade;
            }
            return Kind.Blunt;
        }

        static bool Wanted(Unit u) { return u && u.GetComponent<HeroLook>(); }

        /// <summary>The melee hook: records a weapon's contact with a hero.</summary>
        [HarmonyPatch(typeof(CollisionWeapon), "OnCollisionEnter")]
        static class MeleePatch
        {
            static bool Prefix(CollisionWeapon __instance, Collision collision)
            {
                try
                {
                    var rig = collision?.rigidbody;
                    // Hits on bodies without a rigidbody are left entirely to the engine.
                    if (!rig) return true;
                    var target = rig.GetComponentInParent<Unit>();
                    // if the dodge took this blow, the engine's own handler must not run
                    if (target && HeroDodge.MeleeContact(__instance, target, collision)) return false;
                    if (!HitInfo.Wanted(target)) return true;
                    // Without contact points the limb's position stands in as the impact point.
                    var point = collision.contactCount > 0 ? collision.GetContact(0).point : rig.position;
                    // the weapon's own motion gives the impact's direction when it is moving
                    var swinger = __instance.GetComponent<Rigidbody>(); if (!swinger) swinger = __instance.GetComponentInParent<Rigidbody>();
                    // Below a squared speed of 0.5 the weapon is treated as still, and the
                    // reversed relative velocity gives the direction instead.
                    var dir = swinger && swinger.velocity.sqrMagnitude > 0.5f ? swinger.velocity : -collision.relativeVelocity;
                    // Recorded even for friendly contact, so the dodge sees every touch.
                    HitInfo.Set(target, point, rig, HitInfo.KindOf(__instance), dir, __instance);
                    var look = target.GetComponent<HeroLook>();
                    var self = __instance.GetComponentInParent<Unit>();
                    // Reactions are skipped for self-hits and teammates; a weapon with no owning
                    // unit still counts as hostile.
                    if (look && self != target && (!self || self.Team != target.Team))
                        look.Contact(point, dir, Mathf.Clamp((collision.relativeVelocity.magnitude - 1.5f) / 6f, 0.4f, 1.4f), HitInfo.KindOf(__instance));
                }
                catch { }
                // Errors are swallowed so a failure here never blocks the engine's collision
                // handling.
                return true;
            }
        }

        /// <summary>
        /// The swing hook: when a weapon starts swinging at a hero, the dodge is told who swings,
        /// where, with what kind of weapon and how long the swing lasts.
        /// </summary>
        [HarmonyPatch(typeof(MeleeWeapon), "Attack")]
        static class SwingPatch
        {
            static void Postfix(MeleeWeapon __instance, Vector3 position, Rigidbody targetRig)
            {
                try
                {
                    // Only swings actually in progress are reported.
                    if (!HeroDodge.Enabled || !targetRig || !__instance || !__instance.isSwinging) return;
                    var victim = targetRig.GetComponentInParent<Unit>();
                    if (!victim || !victim.GetComponent<HeroLook>()) return;
                    // The connected data's unit is preferred; the parent lookup is the fallback.
                    var attacker = __instance.connectedData ? __instance.connectedData.unit : __instance.GetComponentInParent<Unit>();
                    if (!attacker || attacker == victim) return;
                    var blade = __instance.GetComponent<CollisionWeapon>();
                    var curve = __instance.forceCurve;
                    // Swing length is the last key time of the force curve, or 0.5 seconds when
                    // there is no curve.
                    float len = curve != null && curve.length > 0 ? curve[curve.length - 1].time : 0.5f;
                    HeroDodge.SwingAt(victim, attacker, position, blade ? HitInfo.KindOf(blade) : HitInfo.Kind.Blunt, len, __instance);
                }
                catch { }
            }
        }

        /// <summary>The shot hook: records a projectile striking a hero.</summary>
        [HarmonyPatch(typeof(ProjectileHit), "Hit", typeof(RaycastHit), typeof(float))]
        static class ShotPatch
        {
            static void Prefix(ProjectileHit __instance, RaycastHit sentHit)
            {
                try
                {
                    var col = sentHit.collider;
                    // Shots that pass through this collider are not recorded.
                    if (!col || Projectiles.Passes(__instance, col)) return;
                    var target = col.GetComponentInParent<Unit>();
                    if (!HitInfo.Wanted(target)) return;
                    HitInfo.Set(target, sentHit.point, sentHit.rigidbody, HitInfo.Kind.Projectile, __instance.transform.forward, __instance);
                    var look = target.GetComponent<HeroLook>();
                    var shooter = __instance.GetComponent<TeamHolder>();
                    // Teammates' shots are recorded but give no reaction; a shot without a team
                    // holder counts as hostile.
                    if (look && (!shooter || shooter.team != target.Team))
                        look.Contact(sentHit.point, __instance.transform.forward, 0.8f, HitInfo.Kind.Projectile);
                }
                catch { }
            }
        }

        /// <summary>
        /// The blast hook: records the blast's centre and lets the dodge protect rigidbodies for
        /// the duration of the explosion.
        /// </summary>
        [HarmonyPatch(typeof(Explosion), "Explode")]
        static class BlastPatch
        {
            // the rigidbodies the dodge protected are taken off the protected list again afterwards
            static void Prefix(Explosion __instance, out List<Rigidbody> __state)
            {
                // Assigned before the try so the postfix always receives a defined state.
                __state = null;
                try
                {
                    if (!__instance) return;
                    HitInfo.Blast(__instance.transform.position);
                    __state = HeroDodge.BlastAt(__instance);
                }
                catch { }
            }
            static void Postfix(Explosion __instance, List<Rigidbody> __state)
            {
                // Runs after the explosion so the added protection lasts only for this one blast.
                try { if (__instance && __state != null) foreach (var r in __state) __instance.protectedRigs.Remove(r); }
                catch { }
            }
        }
    }
}
