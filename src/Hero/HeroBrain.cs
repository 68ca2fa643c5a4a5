/*
 * Decides whether an ability is allowed, deferring to the look when present.
 */
using NR.Abilities;
using UnityEngine;

namespace NR.Hero
{
    public static class HeroBrain
    {
        /// <summary>
        /// A look that tests false allows every ability.
        /// </summary>
        public static bool Allows(NRAbility ability, HeroLook look)
            => !look || look.AllowsMove(ability);
    }
}
