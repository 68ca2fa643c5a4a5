/*
 * Forwards each blood effect by name to the gore API through GoreLink, so with the mod absent or
 * failing nothing is drawn and no error reaches the caller. The three colours are fixed blood
 * tones in 0–1 RGB for callers that tint their own effects.
 */
using UnityEngine;

namespace NR.Fx
{
    /// The blood layer under the moves: spurts, drips, splats and pools. Every call is forwarded to the Gore System;
    /// with the mod absent each call is a no-op.
    public static class GoreFx
    {
        public static readonly Color Blood = new Color(0.5411765f, 0.039215688f, 0.0627451f);
        public static readonly Color BloodDark = new Color(0.22745098f, 0.011764706f, 0.023529412f);
        public static readonly Color BloodBright = new Color(0.78431374f, 0.07058824f, 0.10980392f);

        /// <summary>
        /// Null when the mod is absent or the call does not return a GameObject.
        /// </summary>
        public static GameObject RootObject => GoreLink.Call<GameObject>("RootObject", null);

        public static void Spurt(Vector3 p, Vector3 dir, Vector3 baseVel, float radius, float strength, int count)
        {
            GoreLink.Do("Spurt", p, dir, baseVel, radius, strength, count);
        }

        public static void Drip(Vector3 p, Vector3 baseVel, float size)
        {
            GoreLink.Do("Drip", p, baseVel, size);
        }

        public static void Splat(Vector3 p, Vector3 normal, Vector3 vel, float size)
        {
            GoreLink.Do("Splat", p, normal, vel, size);
        }

        public static void Pool(Vector3 p, Vector3 normal, float size, float growSeconds)
        {
            GoreLink.Do("Pool", p, normal, size, growSeconds);
        }

        public static void Burst(Vector3 c, Vector3 n, Vector3 push, float scale, float blood, int boneChips)
        {
            // Burst maps onto Spurt: scale 1 and blood 1 send radius 0.06, strength 2.2 and 16
            // drops, while blood 0.5 sends strength 1.1 and 8 drops.
            GoreLink.Do("Spurt", c, n, push, 0.06f * scale, 2.2f * blood, Mathf.RoundToInt(16f * blood));
        }
    }
}
