/*
 * Spreads three crescent arcs, 120 degrees apart from a random start, outward from radius r0 to r1
 * while their height rises and then falls, then destroys itself. Make sets everything up, and
 * Update animates from there.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>周囲の三日月が半径 r0 から r1 へ走る。</summary>
    public class SxShockWall : MonoBehaviour
    {
        readonly List<NrArc> arcs = new List<NrArc>();
        float r0, r1, life, tall, t;
        public static void Make(Transform parent, float r0, float r1, float tall, float life, NrTone tone, float delay = 0f)
        {
            var o = new GameObject("shock_wall");
            o.layer = 2;
            o.transform.SetParent(parent, false);
            var w = o.AddComponent<SxShockWall>();
            w.r0 = r0;
            w.r1 = r1;
            w.tall = tall;
            // The 0.1 floor keeps Update's t / life division away from zero.
            w.life = Mathf.Max(0.1f, life);
            // A negative start time holds the wall, still at scale zero, until delay seconds have
            // passed.
            w.t = -delay;
            // 三日月を 3 本。開始角はランダム
            float base0 = Random.Range(0f, 120f);
            for (int i = 0; i < 3; i++)
            {
                var arc = NrArc.Make(o.transform, "arc" + i, 1.8f, 1.2f);
                arc.hold = true;
                arc.sweep = 138f;
                arc.centre = base0 + i * 120f;
                arc.segments = 40;
                arc.upright = 1f;
                arc.lean = 0.5f;
                arc.core = tone.core;
                arc.body = tone.body;
                arc.rim = tone.dark;
                arc.coreShare = 0.25f;
                arc.rimShare = 0.35f;
                arc.rag = 0.6f;
                arc.scale = 0f; // 遅延中は見えない
                w.arcs.Add(arc);
            }
        }
        void Update()
        {
            t += Time.deltaTime;
            if (t < 0f) return;
            float p = Mathf.Clamp01(t / life);
            float e = 1f - (1f - p) * (1f - p); // 外へ走る速さ
            foreach (var arc in arcs)
            {
                arc.radius = Mathf.Lerp(r0, r1, e);
                // Height ramps up over the first 15% of life, then falls to zero: at p 0.575 the
                // term is 0.5 to the 1.5, about 0.35, leaving 0.65 of tall.
                arc.width = tall * (p < 0.15f ? p / 0.15f : 1f - Mathf.Pow((p - 0.15f) / 0.85f, 1.5f)); // 高さ
                arc.scale = 1f;
            }
            if (p >= 1f) Destroy(gameObject);
        }
    }
}
