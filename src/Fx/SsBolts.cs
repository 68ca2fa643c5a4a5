/*
 * Draws lightning bolts as camera-facing ribbons in one dynamic mesh owned by this component. Make
 * builds the object with three materials, and Add registers a bolt and gives it a first zigzag
 * through Shape. Each LateUpdate ages the bolts, drops expired or orphaned ones, and reshapes the
 * survivors whenever the twelve-per-second step changes; Build then rewrites the mesh. Build turns
 * each bolt's stored offsets into world points for its main line and forks. Strip extrudes those
 * points into three stacked quads per segment, one per submesh for core, body and rim, refilling
 * shared vertex, colour and index lists that are cleared every frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    // Camera-facing ribbon lightning. One mesh for all bolts of this emitter:
    // bolts are added via Add(), drawn as three-band strips facing the camera,
    // and their zigzag regrows twelve times a second.
    public class SsBolts : MonoBehaviour
    {
        /// <summary>
        /// One bolt's settings plus its cached zigzag. It lives in the emitter's bolts list until
        /// Kill, expiry by age, or the loss of an anchor transform removes it.
        /// </summary>
        public class Bolt
        {
            /// <summary>
            /// Endpoints in world space. When an anchor is set, the value is added to the anchor's
            /// position as an unrotated world offset.
            /// </summary>
            public Vector3 a, b;
            public Transform ta, tb;
            /// <summary>
            /// delay is seconds before the bolt is drawn. grow is seconds for the tip to ease from
            /// A to B, and 0 or less shows the full length at once. bend is the bow at mid-length
            /// as a fraction of the length, in a random sideways direction.
            /// </summary>
            public float delay, grow, bend;
            public int forks;
            public AnimationCurve widthOverLife;
            /// <summary>
            /// jag is the sideways offset as a fraction of length, while maxJag caps that offset in
            /// world units. seg is the target stage spacing in world units, and a life of 0 or less
            /// means the bolt never expires by age.
            /// </summary>
            public float width = .07f, jag = .14f, maxJag = 1.2f, seg = .32f, life = .25f,
                taper = .3f, scale = 1f;
            /// <summary>
            /// Seconds since the bolt was added, counting the delay.
            /// </summary>
            public float t; public bool dead;
            public Vector3 A => ta ? ta.position + a : a;
            public Vector3 B => tb ? tb.position + b : b;
            /// <summary>
            /// One entry per stage: x and y are sideways offsets in units of bolt length along
            /// Build's right and up axes, and z is the fraction of the way from A to B. wmul holds
            /// a width factor for each stage.
            /// </summary>
            internal readonly List<Vector3> shape = new List<Vector3>();
            internal readonly List<float> wmul = new List<float>();
            internal readonly List<Fork> forkList = new List<Fork>();
            /// <summary>
            /// Recorded in Add so LateUpdate can tell a destroyed anchor, which Unity compares
            /// equal to null, from one that was never set.
            /// </summary>
            internal Vector3 bendDir; internal bool hasA, hasB;
            public void Kill() => dead = true;
        }
        /// <summary>
        /// A side branch: at is the fraction along the main line, len is a fraction of bolt length,
        /// dir lies in the bolt's right/up/forward frame, and shape uses the same offset layout
        /// along the fork's own axis.
        /// </summary>
        internal class Fork
        {
            public float at, len;
            public Vector3 dir;
            public readonly List<Vector3> shape = new List<Vector3>();
        }

        // Base stroke-width multiplier for every bolt.
        public static float WidthScale = 1.35f;

        // Width envelope over a bolt's life.
        public static readonly AnimationCurve Flare = NrCurves.C(
            0f, .25f, .04f, 1.2f, .12f, .75f, .3f, 1f, .55f, .8f, .8f, .55f, 1f, 0f);

        public NrTone tone = SsTones.ChidoriSp;
        public float coreHdr = 3.4f;
        public float bodyHdr = 2.1f;
        public float rimHdr = 1.6f;
        public float coreShare = .42f;  // Inner strand width as a share of the full width.
        public float bodyShare = .72f;
        public bool autoDestroy = true;

        public readonly List<Bolt> bolts = new List<Bolt>();
        /// <summary>
        /// Per-frame buffers for the mesh, one index list per submesh, and scratch point and width
        /// lists that each Strip call reuses.
        /// </summary>
        readonly List<Vector3> v = new List<Vector3>();
        readonly List<Color> col = new List<Color>();
        readonly List<int>[] tri = { new List<int>(), new List<int>(), new List<int>() };
        readonly List<Vector3> pts = new List<Vector3>();
        readonly List<float> wid = new List<float>();
        Mesh mesh;
        /// <summary>
        /// Set by the first Add, so autoDestroy cannot fire on an emitter that has never held a
        /// bolt.
        /// </summary>
        bool had;
        float lastStep = -1f;

        public static SsBolts Make(Transform parent, string name, NrTone tone,
            float coreHdr = 2.8f, float bodyHdr = 1.5f, float rimHdr = 1f)
        {
            // The prefix is added only to unparented objects.
            var g = new GameObject(parent ? name : SsK.Prefix + name);
            g.layer = 2;
            if (parent) g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>();
            var mr = g.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            var b = g.AddComponent<SsBolts>();
            // Floors for the three band intensities.
            coreHdr = Mathf.Max(coreHdr, 3.4f);
            bodyHdr = Mathf.Max(bodyHdr, 2.1f);
            rimHdr = Mathf.Max(rimHdr, 1.6f);
            b.tone = tone;
            b.coreHdr = coreHdr; b.bodyHdr = bodyHdr; b.rimHdr = rimHdr;
            // The material order matches submesh indices 0, 1 and 2, which Strip fills as core,
            // body and rim.
            mr.sharedMaterials = new[] { NrMat.Flat(coreHdr), NrMat.Flat(bodyHdr), NrMat.Flat(rimHdr) };
            return b;
        }

        public Bolt Add(Vector3 a, Vector3 b, float width, float life,
            float jag = .14f, int forks = 0)
        {
            var o = new Bolt { a = a, b = b, width = width, life = life, jag = jag, forks = forks };
            Add(o);
            return o;
        }

        public Bolt Add(Bolt o)
        {
            // Anchors must be assigned before this call, because the flags are read only here.
            o.hasA = o.ta != null; o.hasB = o.tb != null;
            // Shaping right away means the bolt has a path on its first Build instead of waiting
            // for the next regrow step.
            bolts.Add(o); had = true; Shape(o);
            return o;
        }

        void Awake()
        {
            mesh = new Mesh { name = SsK.Prefix + "bolts" };
            // Marked dynamic because Build replaces the mesh's contents every frame.
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }

        void OnDestroy()
        {
            // The mesh was created in code, so the component destroys it here.
            if (mesh) Destroy(mesh);
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Example: Time.time 1.05 gives step 12 and Time.time 1.09 gives step 13, so the
            // zigzag regrows only when the step changes.
            float step = Mathf.Floor(Time.time * 12f);
            bool regrow = step != lastStep;
            lastStep = step;
            // Walks backwards so RemoveAt does not shift the bolts still to be visited.
            for (int i = bolts.Count - 1; i >= 0; i--)
            {
                var o = bolts[i];
                o.t += dt;
                // A bolt with life 0 or less stays until Kill or until one of its anchors is
                // destroyed.
                if (o.dead || (o.life > 0 && o.t >= o.delay + o.life) || (o.hasA && !o.ta) || (o.hasB && !o.tb))
                {
                    bolts.RemoveAt(i);
                    continue;
                }

                if (regrow) Shape(o);
            }

            Build();
            // Runs after Build, so the frame that empties the list also uploads an empty mesh.
            if (autoDestroy && had && bolts.Count == 0)
                Destroy(gameObject);
        }

        // Fresh zigzag around the a..b line: sin^0.6 envelope so the ends stay
        // locked to their endpoints, alternating sides at each stage, and forks
        // grown off in random directions.
        void Shape(Bolt o)
        {
            o.shape.Clear();
            o.wmul.Clear();
            o.forkList.Clear();
            float len = (o.B - o.A).magnitude;
            // Example: a length of 3.2 with seg .32 gives 10 stages. The count is clamped to
            // 3..48.
            int n = Mathf.Clamp(Mathf.RoundToInt(len / Mathf.Max(.05f, o.seg)), 3, 48);
            // Example: at length 20, maxJag 1.2 limits j to .06, so the sideways offset stays at
            // most 1.2 world units once Build multiplies it by the length.
            float j = Mathf.Min(o.jag, o.maxJag / Mathf.Max(.01f, len));
            float side = Random.value < .5f ? -1f : 1f;
            o.bendDir = Random.insideUnitCircle.normalized;
            for (int i = 0; i <= n; i++)
            {
                float f = (float)i / n;
                float env = Mathf.Sin(Mathf.PI * f);
                // The power .6 flattens the sine, so offsets reach near full size early while ends
                // stay at zero.
                env = Mathf.Pow(env, .6f);
                side = -side;
                float ox = (i == 0 || i == n) ? 0f : side * j * env * Random.Range(.35f, 1f);
                float oy = (i == 0 || i == n) ? 0f : j * env * Random.Range(-.7f, .7f);
                // The jitter is under a third of the stage spacing, so z stays in order. Build's
                // tip cut relies on that order.
                float q = (i == 0 || i == n) ? f : Mathf.Clamp01(f + Random.Range(-.3f, .3f) / n);
                o.shape.Add(new Vector3(ox, oy, q));
                o.wmul.Add(Random.Range(.7f, 1.25f));
            }

            for (int k = 0; k < o.forks; k++)
            {
                var fk = new Fork { at = Random.Range(.2f, .75f), len = Random.Range(.18f, .4f) };
                var dd = Random.insideUnitCircle.normalized;
                fk.dir = new Vector3(dd.x, dd.y, Random.Range(.4f, 1.1f)).normalized;
                // Stage count for the fork from its world length, clamped to 2..10.
                int fn = Mathf.Clamp(Mathf.RoundToInt(len * fk.len / Mathf.Max(.05f, o.seg)), 2, 10);
                float s = 1f;
                for (int i = 0; i <= fn; i++)
                {
                    float f = (float)i / fn;
                    s = -s;
                    float ox = i == 0 ? 0f : s * j * 1.3f * Random.Range(.3f, 1f);
                    fk.shape.Add(new Vector3(ox, Random.Range(-.5f, .5f) * j, f));
                }

                o.forkList.Add(fk);
            }
        }

        void Build()
        {
            v.Clear();
            col.Clear();
            for (int s = 0; s < 3; s++) tri[s].Clear();
            var cam = CamUtil.Main;
            // Without a camera, the ribbons face a point ten units behind the emitter.
            var cp = cam ? cam.transform.position : transform.position + Vector3.back * 10f;
            // Rim: the body's hue at high saturation, so it separates on hue, not just brightness.
            Color.RGBToHSV(tone.body, out float hh, out float hs, out _);
            var cc = tone.core.linear;
            // The body colour is the tone's body lightened 35% toward white.
            var cb = Color.Lerp(tone.body, Color.white, .35f).linear;
            var cr = Color.HSVToRGB(hh, Mathf.Max(hs, .85f), 1f).linear;
            foreach (var o in bolts)
            {
                // Bolts still in their delay add no geometry.
                if (o.t < o.delay) continue;
                float age = o.t - o.delay;
                // Width envelope over life, times the bolt's scale and the global WidthScale.
                float env = o.life > 0 ? (o.widthOverLife ?? Flare).Evaluate(Mathf.Clamp01(age / o.life)) : 1f;
                env *= o.scale * WidthScale;
                // A nearly zero envelope, such as the Flare curve's end, skips the bolt.
                if (env <= .001f) continue;
                var aa = o.A;
                var d = o.B - aa;
                float len = d.magnitude;
                if (len < .001f) continue;
                var fwd = d / len;
                // Uses world right as the reference when the bolt is nearly vertical, where a
                // cross product with up would collapse.
                var right = Vector3.Cross(fwd, Mathf.Abs(fwd.y) < .9f ? Vector3.up : Vector3.right).normalized;
                var up = Vector3.Cross(right, fwd);
                // EaseOut clamps its input, so grow rises from 0 to 1 and then holds.
                float grow = o.grow > 0 ? SsK.EaseOut(age / o.grow) : 1f;
                // The bow is scaled by sin(pi z) at each point, so it vanishes at both ends.
                var bend = (right * o.bendDir.x + up * o.bendDir.y) * o.bend * len;
                // Visible part of the stage list: a spark still flying out only
                // spans the first `grow` of its path, so its newest stage is cut
                // off with a lerped tip where it has reached.
                void line(List<Vector3> sh, List<float> wts)
                {
                    pts.Clear();
                    wid.Clear();
                    for (int i = 0; i < sh.Count; i++)
                    {
                        var s = sh[i];
                        // Example: with grow .5 and stages at z .4 and .6, the second stage
                        // becomes a tip lerped halfway between them, and drawing stops there.
                        bool tip = s.z > grow + 1e-4f;
                        if (tip)
                        {
                            if (i <= 0) break;
                            var pS = sh[i - 1];
                            float tz = Mathf.InverseLerp(pS.z, s.z, grow);
                            var tip3 = Vector3.Lerp(pS, s, tz);
                            pts.Add(aa + fwd * len * tip3.z + (right * tip3.x + up * tip3.y) * len
                                + bend * Mathf.Sin(Mathf.PI * tip3.z));
                            // The tip takes the stage's width factor but not the start-and-end
                            // taper.
                            wid.Add(o.width * env * wts[i]);
                            break;
                        }

                        pts.Add(aa + fwd * len * s.z + (right * s.x + up * s.y) * len
                            + bend * Mathf.Sin(Mathf.PI * s.z));
                        // Widths start at .55 and reach full by z about .075, then narrow linearly
                        // to taper at B. Example: z .05 gives .965 times .85, about .82.
                        float past = Mathf.Lerp(1f, o.taper, s.z) * Mathf.Min(1f, .55f + s.z * 6f);
                        wid.Add(o.width * env * wts[i] * past);
                    }

                    Strip(pts, wid, cp, cc, cb, cr);
                }

                line(o.shape, o.wmul);
                foreach (var fk in o.forkList)
                {
                    if (fk.at > grow) continue; // The tip has not reached the fork yet.
                    // The fork's base is the stage nearest its fraction along the line, placed
                    // with the same formula line uses.
                    int ki = Mathf.Clamp(Mathf.RoundToInt(fk.at * (o.shape.Count - 1)), 0, o.shape.Count - 1);
                    var k = o.shape[ki];
                    var kb = aa + fwd * len * k.z + (right * k.x + up * k.y) * len + bend * Mathf.Sin(Mathf.PI * k.z);
                    // A fork branches off the main line at its own angle, thinner and tapering.
                    var fdir = (right * fk.dir.x + up * fk.dir.y + fwd * fk.dir.z).normalized;
                    // Gives the fork its own sideways frame around its direction.
                    var fr = Vector3.Cross(fdir, up).normalized;
                    var fu = Vector3.Cross(fr, fdir);
                    float flen = fk.len * len;
                    pts.Clear();
                    wid.Clear();
                    for (int i = 0; i < fk.shape.Count; i++)
                    {
                        var y = fk.shape[i];
                        pts.Add(kb + fdir * flen * y.z + (fr * y.x + fu * y.y) * flen);
                        // Fork width is 55% of the bolt's width and narrows to 20% at its end. It
                        // ignores the stage width factors.
                        wid.Add(o.width * env * .55f * Mathf.Lerp(1f, .2f, y.z));
                    }

                    Strip(pts, wid, cp, cc, cb, cr);
                }
            }

            mesh.Clear();
            // 16-bit indices reach at most 65535, and each segment adds twelve vertices.
            if (v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Three submeshes, one for each material set in Make.
            mesh.subMeshCount = 3;
            mesh.SetVertices(v);
            mesh.SetColors(col);
            mesh.SetTriangles(tri[0], 0);
            mesh.SetTriangles(tri[1], 1);
            mesh.SetTriangles(tri[2], 2);
            mesh.RecalculateBounds();
        }

        void Strip(List<Vector3> p, List<float> w, Vector3 camP, Color cc, Color cb, Color cr)
        {
            var tr = transform;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                var a = p[i];
                var b = p[i + 1];
                var d = b - a;
                float l = d.magnitude;
                // Zero-length segments would give no direction and are skipped.
                if (l < .0001f) continue;
                var fwd = d / l;
                var mid = (a + b) * .5f;
                var tv = camP - mid;
                float dist = tv.magnitude;
                // Points the ribbon's normal toward the camera. When the segment aims straight at
                // the camera, it falls back to world up.
                tv = dist > .0001f ? tv / dist : Vector3.up;
                var n = Vector3.Cross(fwd, tv);
                if (n.sqrMagnitude < 1e-8f) n = Vector3.Cross(fwd, Vector3.up);
                n.Normalize();
                float wA = w[i], wB = w[i + 1];
                // Depth offset toward the camera in world units, growing with
                // distance and width, so the bands do not z-fight.
                float lift = Mathf.Max(.006f, dist * .0012f) + Mathf.Max(wA, wB) * .4f;
                for (int k = 0; k < 3; k++)
                {
                    // Core, body, rim: the core is narrowest and lifted most toward the camera.
                    float wsc = k == 1 ? bodyShare : k == 0 ? coreShare : 1f;
                    // Example: at distance 50 with width .1, lift is .06 plus .04, or .1. The core
                    // sits .2 toward the camera, the body .1, and the rim 0.
                    float rs = k == 1 ? lift : k == 0 ? 2f * lift : 0f;
                    // Each segment overhangs both ends by half its width so joints overlap.
                    float ext = Mathf.Max(wA, wB) * wsc * .5f;
                    Vector3 s0 = a - fwd * ext + tv * rs;
                    Vector3 s1 = b + fwd * ext + tv * rs;
                    float ha = wA * wsc * .5f, hbw = wB * wsc * .5f;

                    int si = v.Count;
                    // Vertices are stored in the emitter's local space because the mesh is drawn
                    // with its transform.
                    v.Add(tr.InverseTransformPoint(s0 - n * ha));
                    v.Add(tr.InverseTransformPoint(s0 + n * ha));
                    v.Add(tr.InverseTransformPoint(s1 + n * hbw));
                    v.Add(tr.InverseTransformPoint(s1 - n * hbw));
                    Color back = k == 0 ? cc : (k == 1 ? cb : cr);
                    col.Add(back);
                    col.Add(back);
                    col.Add(back);
                    col.Add(back);
                    // Two triangles per segment quad.
                    var t0 = tri[k];
                    // Two triangles cover the quad: (0,1,2) and (0,2,3).
                    t0.Add(si);
                    t0.Add(si + 1);
                    t0.Add(si + 2);
                    t0.Add(si);
                    t0.Add(si + 2);
                    t0.Add(si + 3);
                }
            }
        }
    }
}
