/*
 * Intercepts every unit damage call before the game applies it, so the mod's hero systems can cap,
 * cancel, reduce or react to the hit. Each step returns false to skip the game's own damage
 * handling entirely.
 */
using HarmonyLib;
using Landfall.TABS;
using NR.Abilities;
using NR.Hero;
using UnityEngine;

namespace NR
{
    [HarmonyPatch(typeof(HealthHandler), "TakeDamage")]
    static class TakeDamagePatch
    {
        // HealthHandler.unit is a private field, so it is read through a cached field accessor.
        static readonly AccessTools.FieldRef<HealthHandler, Landfall.TABS.Unit> unitRef =
            AccessTools.FieldRefAccess<HealthHandler, Landfall.TABS.Unit>("unit");
        /// <summary>
        /// Returning false skips the original TakeDamage. NaN, infinite or above-1e7 damage is
        /// capped; with maxHealth 1000 and health 400 it becomes 2401.
        /// </summary>
        static bool Prefix(HealthHandler __instance, ref float damage, Vector3 direction, Landfall.TABS.Unit damager, DamageType damageType)
        {
            if (damage <= 0f) return true;
            Landfall.TABS.Unit victim = null;
            try { victim = unitRef.Invoke(__instance); }
            catch { }
            if (!victim) return true;
            // Clamp runaway damage values to a finite amount
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage > 1e7f)
                damage = victim.data ? Mathf.Min(1e7f, victim.data.maxHealth * 2f + victim.data.health + 1f) : 1e7f;
            HeroLook look = victim.GetComponent<HeroLook>();
            // A true result from LastStand swallows the whole hit.
            if (look && look.LastStand(damage)) return false;
            // Centralized invincibility and damage filtering.
            if (!NR.Hero.MoveKit.Filter(victim, damager, direction, ref damage)) return false;
            if (HeroDodge.Enabled && HeroDodge.TryDodge(victim, damager, direction, damage, damageType == DamageType.Explosion))
                return false;
            // Hurt only sees damage that survived filtering and dodging.
            if (damage > 0f && look)
                HeroLook.Hurt(victim, damage, direction, damager);
            return true;
        }
    }
}
