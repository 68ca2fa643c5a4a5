using UnityEngine;

namespace NR.Fx
{
    // Shared colours and brightness for crater surfaces.
    public static class CraterLook
    {
        // A cliff side from the rim tint: darker than the rim, and always
        // opaque.
        public static Color Side(Color top)
        {
            // Scaling a Color multiplies alpha too, so alpha is reset after.
            Color side = top * 0.74f;
            side.a = 1f;
            return side;
        }

        // 0 at the rim, 1 at three units down and below.
        public static float DeepAt(float y) { return Mathf.Clamp01(-y / 3f); }

        // Under-rim tint: a deeper grey than the sides, always opaque.
        public static Color Under(Color top)
        {
            Color under = top * 0.58f;
            under.a = 1f;
            return under;
        }

        // Brightness for the interior: darker with depth and on steep faces,
        // and lifted where the surface faces the sun.
        public static float Inside(float deep, Vector3 n, Vector3 sun)
        {
            // With deep 0 and n facing the sun, 1.0 * 1.0 + 0.22 = 1.22, capped to 1.1.
            float d = Mathf.Clamp01(deep);
            float bright =
                Mathf.Lerp(1.0f, 0.6f, Mathf.Pow(d, 0.8f)) * (0.82f + 0.18f * Mathf.Clamp01(n.y));
            // Faces turned away from the sun get no lift; the lift shrinks from 0.22 at the rim to
            // 0.08 at full depth.
            float lit = Mathf.Max(0f, Vector3.Dot(n, sun)) * Mathf.Lerp(0.22f, 0.08f, d);
            return Mathf.Min(1.1f, bright + lit);
        }
    }
}
