/*
 * Slash helpers. ScaleOf multiplies the unit's y scale by the blueprint size multiplier, with a
 * floor of 0.6 and 1 when reading fails.
 */
using UnityEngine;
using Landfall.TABS;

namespace NR.Abilities
{
    public static class Slashes
    {
        public static float ScaleOf(Unit u)
        {
            try { return Mathf.Max(0.6f, u.transform.lossyScale.y * (u.unitBlueprint ? u.unitBlueprint.sizeMultiplier : 1f)); }
            catch { return 1f; }
        }

        public static float RandomTilt()
        {
            float r = Random.value;
            // 45% steep ±25–60 degrees, 40% near level ±14, 15% near upright 80–100.
            if (r < 0.45f) return Random.Range(25f, 60f) * (Random.value < 0.5f ? 1f : -1f);
            if (r < 0.85f) return Random.Range(-14f, 14f);
            return Random.Range(80f, 100f);
        }
    }
}
