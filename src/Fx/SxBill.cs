using UnityEngine;

namespace NR.Fx
{
    /// <summary>A flat glyph that always faces the camera, rolled to taste. Pops in,
    /// trembles, then shrinks away — never a hard cut.</summary>
    public class SxBill : MonoBehaviour
    {
        public float size = 1f;
        public float roll;          // slow rotation about the facing axis
        public float spin;
        public float pop = 0.08f, hold = 0.6f, shrink = 0.15f;
        public float tremble = 0.03f;
        public float delay;          // wait this long before appearing
        public Transform follow;     // the glyph stays on this, with its own wobble
        public Vector3 offset;

        float t, jitT;
        float killAt = -1f;
        Vector3 jit, home;
        bool placed;

        /// <summary>A glyph of three stacked bands of the texture — dark, body and
        /// core — cut ever tighter and brighter.</summary>
        public static SxBill Glyph(Texture2D tex, NrTone tone, Vector3 pos, float size, float hdr = 1.6f)
        {
            var g = SxK.Live("glyph", pos);
            var bill = g.AddComponent<SxBill>();
            bill.size = size;
            var cols = new[] { tone.dark, tone.body, tone.core };
            float[] cut = { 0.3f, 0.6f, 0.9f };
            float[] glow = { hdr * 0.75f, hdr, hdr * 1.5f };
            for (int i = 0; i < 3; i++)
                MdK.Obj("band" + i, g.transform, SsMesh.Quad, SsMat.Band(tex, cut[i], cols[i], glow[i], 2462 + i), false)
                    .transform.localPosition = Vector3.back * 0.002f * i;
            // Starts at zero scale so nothing shows before the first LateUpdate applies the pop.
            g.transform.localScale = Vector3.zero;
            return bill;
        }

        /// <summary>Start the shrink now instead of after the hold.</summary>
        public void Kill()
        {
            // Only the first call counts, and the shrink starts from that moment.
            if (killAt < 0f) killAt = t;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            float local = t - delay;
            // The spawn position becomes home on the first frame. Position is rebuilt from home
            // each frame, so jitter never accumulates.
            if (!placed) { placed = true; home = transform.position; }
            if (follow) home = follow.position + offset;
            float mul;
            if (local < 0f) mul = 0f;
            else if (killAt >= 0f || local > pop + hold)
            {
                // A kill before the delay has run still waits until the delay is over before
                // shrinking.
                float kill = killAt >= 0f ? Mathf.Max(killAt, delay) : delay + pop + hold;
                float u = Mathf.Clamp01((t - kill) / Mathf.Max(0.02f, shrink));
                // Eases out: with shrink = 0.15, the glyph is at 75% size 0.075 s in.
                mul = 1f - u * u;
                if (u >= 1f) { Destroy(gameObject); return; }
            }
            else mul = MdK.Pop(local / Mathf.Max(0.01f, pop), 1.22f);
            jitT -= dt;
            // A new tremble offset 24 times a second, scaled by size.
            if (jitT <= 0f) { jitT = 0.041666668f; jit = Random.insideUnitSphere * tremble * size; }
            var cam = CamUtil.Main;
            if (cam)
            {
                var v = transform.position - cam.transform.position;
                if (v.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(v, cam.transform.up) * Quaternion.Euler(0, 0, roll + spin * t);
            }
            // Never exactly zero scale.
            transform.localScale = Vector3.one * Mathf.Max(0.0001f, size * mul);
            transform.position = home + jit;
        }
    }
}
