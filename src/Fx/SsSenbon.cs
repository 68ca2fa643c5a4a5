/*
 * Fires a staggered volley of needle-shaped bolts from one point to each target position, and
 * calls onHit with the target's index and position as each needle arrives. Make builds one needle
 * per target, each with its own bolt in a shared bolt set, plus a second bolt set for short
 * crackle arcs. Update moves each needle through three phases: a wind-up glow until its launch
 * time, a straight flight at Speed, then a 0.4 s crackling hold and a 0.15 s fade after impact.
 * The object destroys itself once every needle is done.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    public class SsSenbon : MonoBehaviour
    {
        public static SsSenbon Make(Vector3 from, Vector3[] to, Action<int, Vector3> onHit, bool sixPaths = true)
        {
            GameObject root = SsK.Root("senbon", from, Quaternion.identity);
            SsSenbon s = root.AddComponent<SsSenbon>();
            s.from = from;
            s.onHit = onHit;
            // Both bolt sets are created with autoDestroy off, so they last as long as this object
            // and are cleared when Update destroys it.
            s.tone = sixPaths ? SsTones.ChidoriSp : SsTones.Chidori;
            s.bolts = SsBolts.Make(root.transform, "needles", s.tone);
            s.bolts.autoDestroy = false;
            s.bolts.coreShare = 0.45f;
            s.bolts.bodyShare = 0.72f;
            s.crackle = SsBolts.Make(root.transform, "crackle", s.tone);
            s.crackle.autoDestroy = false;
            // A null target array yields no needles, and Update then destroys the object once t
            // passes 0.2.
            if (to != null)
            {
                for (int i = 0; i < to.Length; i++)
                {
                    Vector3 d = to[i] - from;
                    if (d.sqrMagnitude < 0.0001f)
                    {
                        // When a target sits on the origin, the direction falls back to forward,
                        // and flight becomes 1/Speed, about 0.014 s at 72.
                        d = Vector3.forward;
                    }
                    // Launch times are staggered by index: with Hang 0.12 and Gap 0.018, needle 0
                    // leaves at 0.12 s and needle 3 at 0.174 s. A 36-unit throw at Speed 72 then
                    // flies for 0.5 s.
                    Needle n = new Needle
                    {
                        i = i,
                        to = to[i],
                        dir = d.normalized,
                        launch = Hang + i * Gap,
                        flight = d.magnitude / Speed
                    };
                    // Each needle starts 0.35 along its direction from the origin, with a small
                    // random jitter so needles do not overlap.
                    n.at = from + n.dir * 0.35f + UnityEngine.Random.insideUnitSphere * 0.08f;
                    // The bolt starts with zero length; Update stretches it during the wind-up.
                    n.bolt = s.bolts.Add(new SsBolts.Bolt { a = n.at, b = n.at, width = 0.11f, life = 0f,
                        jag = 0.02f, maxJag = 0.05f, seg = 0.4f, taper = 0.2f });
                    s.needles.Add(n);
                }
            }
            Transform tr = root.transform;
            SsK.Star(tr, Vector3.zero, 1.3f, 0.07f, s.tone.core, 2.8f, false, 0f);
            new NrP(tr, "spark").Life(0.1f, 0.2f).Speed(2f, 5f).Size(0.03f, 0.05f).Burst(10)
                .Sphere(0.15f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f)).Color(s.tone.core, s.tone.body)
                .SizeOver(NrCurves.Shrink).Drag(0.2f);
            FxUtil.SetLayer(root);
            root.SetActive(true);
            return s;
        }

        void Update()
        {
            t += Time.deltaTime;
            // step is true on the first frame of each 1/12 s slice of game time. All needles share
            // it, so crackle arcs spawn at most 12 times per second.
            bool step = Mathf.Floor(Time.time * 12f) != lastStep;
            if (step)
            {
                lastStep = Mathf.Floor(Time.time * 12f);
            }
            bool any = false;
            for (int i = 0; i < needles.Count; i++)
            {
                Needle n = needles[i];
                if (n.done)
                {
                    continue;
                }
                any = true;
                if (t < n.launch)
                {
                    // Winding (0.06) is shorter than Hang (0.12), so the glow reaches full length
                    // before the first needle launches.
                    float g = SsK.EaseOut(t / Winding);          // wind-up: a dot that grows
                    n.bolt.a = n.at - n.dir * 0.45f * g;
                    n.bolt.b = n.at + n.dir * 0.45f * g;
                    if (step)
                    {
                        crackle.Add(new SsBolts.Bolt { a = n.at, b = n.at + UnityEngine.Random.onUnitSphere * 0.3f,
                            width = 0.03f, life = 0.6f / 3.6f, jag = 0.35f, seg = 0.07f });
                    }
                }
                else if (n.landed < 0f)
                {
                    // The 0.01 floor avoids dividing by zero for very short flights.
                    float ph = Mathf.Clamp01((t - n.launch) / Mathf.Max(0.01f, n.flight));
                    Vector3 tip = Vector3.Lerp(n.at, n.to, ph);
                    // The streak behind the tip is held between 0.9 and 2.4 units. Early in flight
                    // it can reach back past the start point; for example, after 0.3 units of
                    // travel it is still 0.9 long.
                    float back = Mathf.Min(2.4f, Mathf.Max(0.9f, (tip - n.at).magnitude));
                    n.bolt.a = tip - n.dir * back;
                    n.bolt.b = tip;
                    n.bolt.width = 0.14f;
                    if (ph >= 1f)
                    {
                        Land(n);
                    }
                }
                else
                {
                    float since = t - n.landed;
                    n.bolt.a = n.to - n.dir * 0.8f;
                    n.bolt.b = n.to + n.dir * 0.1f;
                    // Scale stays at 1 for 0.4 s after impact, then falls linearly to 0 at 0.55 s;
                    // at 0.475 s it is 0.5.
                    n.bolt.scale = since < 0.4f ? 1f : 1f - (since - 0.4f) / 0.15f;
                    if (step && since < 0.4f)
                    {
                        crackle.Add(new SsBolts.Bolt { a = n.to, b = n.to + UnityEngine.Random.onUnitSphere * 0.45f,
                            width = 0.035f, life = 0.6f / 3.6f, jag = 0.35f, seg = 0.08f });
                    }
                    // 0.55 s matches the point where the fade above reaches zero scale.
                    if (since >= 0.55f)
                    {
                        n.done = true;
                        n.bolt.Kill();
                    }
                }
            }
            if (!any && t > 0.2f)
            {
                Destroy(gameObject, 0.25f);
            }
        }

        void Land(Needle n)
        {
            n.landed = t;
            GameObject hit = SsK.Root("senbon_hit", n.to, SsK.Look(-n.dir));
            Transform tr = hit.transform;
            SsK.Star(tr, Vector3.zero, 0.9f, 0.06f, tone.core, 3f, false, 0f);
            SsK.Glints(tr, "glints", 7, 8f, 0.045f, tone, 0.28f);
            NrK.Go(hit, 0.5f);
            try
            {
                // A throwing handler is dropped after its first failure, so the remaining needles
                // stop calling it but keep their effects.
                onHit?.Invoke(n.i, n.to);
            }
            catch (Exception e)
            {
                onHit = null;
                NRPlugin.Log.LogWarning("senbon hit: " + e.Message);
            }
        }

        readonly List<Needle> needles = new List<Needle>();
        Action<int, Vector3> onHit;
        NrTone tone;
        SsBolts bolts;
        SsBolts crackle;
        Vector3 from;
        float t;
        float lastStep = -1f;
        /// <summary>
        /// These statics are shared by every instance. Changing them affects needles built by later
        /// Make calls, since launch and flight are fixed at creation.
        /// </summary>
        public static float Hang = 0.12f;   // sec before the first needle launches
        const float Winding = 0.06f;        // wind-up glow at the hand, then launch
        public static float Gap = 0.018f;
        public static float Speed = 72f;

        class Needle
        {
            public Vector3 at;
            public Vector3 to;
            public Vector3 dir;
            public float launch;
            public float flight;
            public SsBolts.Bolt bolt;
            public bool done;
            public float landed = -1f;
            public int i;
        }
    }
}
