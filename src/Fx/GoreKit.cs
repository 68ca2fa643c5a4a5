/*
 * Forwards body-part spills, hit sprays and face bleeding by name to the gore API through
 * GoreLink; each call does nothing when the mod is absent.
 */
using Landfall.TABS;
using UnityEngine;

namespace NR.Fx
{
    /// Thin facades: spill a body's innards and bones, spray a hit, bleed a face.
    public static class GoreKit
    {
        public static void Spill(Vector3 c, Vector3 push, float boom, int organs, int bones, int chunks, float scale = 1f)
        {
            GoreLink.Do("Spill", c, push, boom, organs, bones, chunks, scale);
        }

        public static void SpillNamed(Vector3 c, Vector3 push, float boom, float scale, params string[] names)
        {
            // Only the number of names is forwarded: half of them, rounded down and at least one,
            // become organs and the rest bones, with no chunks, so five names give 2 organs and 3
            // bones.
            GoreLink.Do("Spill", c, push, boom, Mathf.Max(1, names.Length / 2), Mathf.Max(1, names.Length - names.Length / 2), 0, scale);
        }

        public static void HitSpray(Unit v, Vector3 p, Vector3 dir, float amount = 1f)
        {
            GoreLink.Do("HitSpray", v, p, dir, amount);
        }

        public static void FaceBleed(Unit v, float amount = 1f)
        {
            GoreLink.Do("FaceBleed", v, amount);
        }
    }
}
