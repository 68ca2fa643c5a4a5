using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UObject = UnityEngine.Object;

namespace NR.Fx
{
    /// <summary>
    /// Holes and cracks dug into the ground. Each is two parts: a MARK that writes Ref into the
    /// stencil over its outline and draws nothing, and an INSIDE mesh of vertex-coloured rock on
    /// its own layer. A helper camera renders the insides into a texture, which a quad in front of
    /// the main camera shows wherever the stencil matches.
    /// </summary>
    public static class CraterHole
    {
        /// <summary>Layer the hole interiors sit on; the main camera leaves it out and the
        /// helper camera draws it.</summary>
        public const int Layer = 7;
        /// <summary>Stencil value written by the marks and tested by the view quad.</summary>
        public const int Ref = 165;
        static Shader ui;
        /// <summary>
        /// Shader.Find is called again while the lookup yields no shader, so everything stays
        /// unavailable until UI/Default can be found.
        /// </summary>
        static Shader Ui { get { return ui ? ui : ui = Shader.Find("UI/Default"); } }
        public static bool Available { get { return Ui; } }
        const int Bodies = 1736705;
        const int QuadLayer = 4;

        /// <summary>A UI/Default material with the given stencil test and operation against Ref,
        /// colour mask, depth test and render queue; kept across scene loads.</summary>
        static Material UiMat(string name, CompareFunction comp, StencilOp op, int colorMask,
            CompareFunction zTest, int queue)
        {
            Material m = new Material(Ui) { name = name };
            m.SetFloat("_Stencil", Ref);
            m.SetFloat("_StencilComp", (float)comp);
            m.SetFloat("_StencilOp", (float)op);
            m.SetFloat("_StencilReadMask", 255);
            m.SetFloat("_StencilWriteMask", 255);
            m.SetFloat("_ColorMask", colorMask);
            m.SetFloat("unity_GUIZTestMode", (float)zTest);
            m.renderQueue = queue;
            // Kept across scene loads so the cached materials stay alive for later holes.
            UObject.DontDestroyOnLoad(m);
            return m;
        }
        /// <summary>Writes Ref into the stencil over a hole's outline and nothing else - no
        /// colour. Depth LessEqual keeps it to the visible ground.</summary>
        static Material mark;
        static Material Mark
        {
            get
            {
                // Colour mask 0 writes stencil only; queue 2460 draws it after opaque ground, so
                // depth LessEqual limits the mark to where the ground shows.
                return mark ? mark : (mark = UiMat("JJK_hole_mark", CompareFunction.Always,
                    StencilOp.Replace, 0, CompareFunction.LessEqual, 2460));
            }
        }

        /// <summary>Textured material for the hole wall, tinted toward the ground colour.</summary>
        static Material WallMat(Color ground)
        {
            Material m = UiMat("JJK_hole_wall", CompareFunction.Always, StencilOp.Keep, 15,
                CompareFunction.LessEqual, 1999);
            m.mainTexture = JAssets.Tex("tex/crater_hole.png");
            Color g = ground;
            m.color = new Color(
                Mathf.Lerp(0.85f, g.r * 1.3f, 0.35f),
                Mathf.Lerp(0.85f, g.g * 1.3f, 0.35f),
                Mathf.Lerp(0.85f, g.b * 1.3f, 0.35f), 1f);
            return m;
        }

        /// <summary>Opaque, two-sided, vertex-coloured material for the interiors.</summary>
        static Material inside;
        static Material Inside
        {
            get
            {
                if (inside) return inside;
                inside = new Material(Shader.Find("Hidden/Internal-Colored")) { name = "JJK_hole_inside" };
                inside.SetInt("_SrcBlend", (int)BlendMode.One);
                inside.SetInt("_DstBlend", (int)BlendMode.Zero);
                inside.SetInt("_ZWrite", 1);
                inside.SetInt("_ZTest", (int)CompareFunction.LessEqual);
                inside.SetInt("_Cull", (int)CullMode.Off);
                inside.renderQueue = 2000;
                inside.SetColor("_Color", Color.white);
                UObject.DontDestroyOnLoad(inside);
                return inside;
            }
        }

        /// <summary>Every live hole interior; the view runs while any of them remains.</summary>
        static readonly List<GameObject> interiors = new List<GameObject>();
        /// <summary>
        /// Digs a hole into the ground under <paramref name="crater"/>: a stencil mark draped on
        /// the ground over the outline, and an interior of shaded rock - a ragged funnel down to a
        /// floor, shelves leaning out below the rim and loose chunks on the bottom.
        /// </summary>
        /// <param name="hot">Glowing rock: the deepest faces go orange and a molten glow sits
        /// on the floor.</param>
        public static GameObject Build(Transform crater, Outline o, float depth, Color ground,
            UnityEngine.Vector3 sunLocal, System.Random rng, bool hot, bool open = true)
        {
            if (!Available) return null;
            // 49 samples for 48 segments; the last sample repeats the first so the ring closes.
            float[] rim = new float[49];
            for (int i = 0; i <= 48; i++)
            {
                float a = i / 48f * Mathf.PI * 2f;
                float rr = o.At(a);
                Vector3 lp = crater.TransformPoint(new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr));
                RaycastHit hit;
                // A missed ray falls back to height 0 in crater space.
                rim[i] = CraterGround.Surface(lp + crater.up * 1.5f, -crater.up, 3.5f, out hit)
                    ? crater.InverseTransformPoint(hit.point).y : 0f;
            }
            // Overwriting the last sample guarantees the seam matches exactly, even if the two
            // rays hit differently.
            rim[48] = rim[0];
            float Range(float lo, float hi) { return lo + (float)rng.NextDouble() * (hi - lo); }
            float GroundY(float x, float z)
            {
                RaycastHit h;
                return CraterGround.Surface(crater.TransformPoint(new Vector3(x, 0f, z)) + crater.up * 1.5f,
                    -crater.up, 3.5f, out h) ? crater.InverseTransformPoint(h.point).y : 0f;
            }

            // Vertex 0 is the centre, raised 2cm so the mark sits above the ground it tests
            // against.
            List<Vector3> mv = new List<Vector3> { new Vector3(0f, GroundY(0f, 0f) + 0.02f, 0f) };
            List<int> mt = new List<int>();
            List<Color> mc = new List<Color> { Color.white };
            for (int r = 1; r <= 3; r++)
                for (int i = 0; i <= 48; i++)
                {
                    float a = i / 48f * Mathf.PI * 2f;
                    float rr = o.At(a) * r / 3f;
                    float x = Mathf.Cos(a) * rr, z = Mathf.Sin(a) * rr;
                    // Ring 3 is the outline itself and reuses the rim heights; inner rings sample
                    // the ground at a third and two thirds of the radius.
                    mv.Add(new Vector3(x, (r == 3 ? rim[i] : GroundY(x, z)) + 0.015f, z));
                    mc.Add(Color.white);
                }
            // Centre fan to ring 1, which starts at index 1; ring r begins at 1 + (r-1)*49.
            for (int i = 0; i < 48; i++) { mt.Add(0); mt.Add(i + 2); mt.Add(i + 1); }
            for (int r = 1; r < 3; r++)
            {
                int c0 = 1 + (r - 1) * 49, c1 = 1 + r * 49;
                for (int i = 0; i < 48; i++)
                {
                    mt.Add(c0 + i); mt.Add(c0 + i + 1); mt.Add(c1 + i + 1);
                    mt.Add(c0 + i); mt.Add(c1 + i + 1); mt.Add(c1 + i);
                }
            }
            Part(crater, "mark", mv, mc, mt, Mark);

            GameObject cav = new GameObject("inside") { };
            cav.transform.SetParent(crater, false);
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            List<int> t = new List<int>();
            // The cavity is coloured, not textured: every face carries the ground colour,
            // shaded by depth and by whether the sun reaches it through the opening.
            Color earth = ground.linear;
            // A sun less than 0.05 above the horizon is swapped for a fixed high direction, which
            // keeps sunN.y positive for the projection in Lit.
            Vector3 sunN = sunLocal.y > 0.05f ? sunLocal.normalized : new Vector3(0.3f, 0.8f, 0.3f).normalized;
            float rimAvg = 0f;
            for (int k = 0; k < 48; k++) rimAvg += rim[k];
            rimAvg /= 48f;

            // Whether sunlight falling along sunN through the opening reaches the point.
            bool Lit(Vector3 p)
            {
                // Points at or above the opening are lit; lower points are traced along sunN up to
                // y 0 and tested against 98% of the outline radius at that angle.
                if (p.y >= -0.02f) return true;
                Vector3 q = p + sunN * (-p.y / sunN.y);
                float ang = Mathf.Atan2(q.z, q.x);
                if (ang < 0f) ang += Mathf.PI * 2f;
                return new Vector2(q.x, q.z).magnitude < o.At(ang) * 0.98f;
            }
            Color ShadeOf(Vector3 n, Vector3 centre, float deep, float mul)
            {
                // Unlit faces pass a zero sun vector, so the shade comes from depth and normal
                // only; mul is pulled halfway to 1.
                float k = CraterLook.Inside(CraterLook.DeepAt(centre.y), n, Lit(centre) ? sunN : Vector3.zero)
                    * Mathf.Lerp(1f, mul, 0.5f);
                Color col = new Color(earth.r * k, earth.g * k, earth.b * k, 1f);
                if (hot && deep > 0.55f)
                {
                    // Glow starts at depth 0.55 and grows with the square; at deep 1 it adds 0.9
                    // of the orange.
                    float f = (deep - 0.55f) / 0.45f;
                    col += new Color(0.9f, 0.28f, 0.05f) * f * f * 0.9f;
                    col.a = 1f;
                }
                return col;
            }
            void Tri(Vector3 a, Vector3 b, Vector3 cc, float deep, float mul)
            {
                Vector3 nrm = Vector3.Cross(b - a, cc - a).normalized;
                // Downward normals pointing away from the hole's axis are flipped, so overhangs
                // are shaded as if they face the centre.
                if (nrm.y < 0f && Vector3.Dot(nrm, -(a + b + cc) / 3f) < 0f) nrm = -nrm;
                Color col = ShadeOf(nrm, (a + b + cc) / 3f, deep, mul);
                // Each triangle gets its own three vertices so a face holds one flat colour.
                int bse = v.Count;
                v.Add(a); v.Add(b); v.Add(cc);
                c.Add(col); c.Add(col); c.Add(col);
                t.Add(bse); t.Add(bse + 1); t.Add(bse + 2);
            }
            void Quad(Vector3 a, Vector3 b, Vector3 cc, Vector3 d, float deep, float mul)
            {
                Tri(a, b, cc, deep, mul);
                Tri(a, cc, d, deep, mul);
            }
            // A point on the wall at angle ang, u of the way down from rim to floor.
            Vector3 RimPoint(float ang, float u, float lift)
            {
                // The 1.02 sets shelf edges slightly outside the unjittered wall line so they stay
                // visible against the shell.
                float rr = o.At(ang) * Mathf.Lerp(1f, Floor, Mathf.Pow(u, 0.85f)) * 1.02f;
                float y = Mathf.Lerp(rimAvg, rimAvg - depth, Mathf.Pow(u, 0.9f));
                return new Vector3(Mathf.Cos(ang) * rr, y + lift, Mathf.Sin(ang) * rr);
            }

            // Grid of shell vertices: ring 0 at the true ground edge, ring 9 at the floor.
            Vector3[,] R = new Vector3[10, 49];
            for (int ri = 0; ri <= 9; ri++)
                for (int i = 0; i <= 48; i++)
                {
                    float md = ri / 9f;
                    float ang = i / 48f * Mathf.PI * 2f;
                    float rr = o.At(ang) * Mathf.Lerp(1f, Floor, Mathf.Pow(md, 0.85f));
                    // Jitter skips the rim ring, which must meet the mark, and the floor ring.
                    if (ri > 0 && ri < 9) rr *= Range(0.93f, 1.06f);
                    // The wall is ragged: below the rim the radius and the height wander.
                    float bumpR = ri > 0 ? Range(-0.04f, 0.04f) * o.r : 0f;
                    // Depth is measured from the mean rim height, so the floor stays level even on
                    // sloped ground.
                    float h = Mathf.Lerp(rim[i], rimAvg - depth, Mathf.Pow(md, 0.9f)) + bumpR;
                    R[ri, i] = new Vector3(Mathf.Cos(ang) * rr, h, Mathf.Sin(ang) * rr);
                }
            // The lip sits 2cm under the ground it meets.
            for (int i = 0; i < 48; i++) R[0, i] = new Vector3(R[0, i].x, rim[i] - 0.02f, R[0, i].z);
            // Column 48 copies column 0 so the shell closes with no seam.
            for (int ri = 0; ri <= 9; ri++) R[ri, 48] = R[ri, 0];
            // The bottom point sits 4% below the floor ring, giving a shallow cone.
            Vector3 bot = new Vector3(Range(-0.05f, 0.05f) * o.r, rimAvg - depth * 1.04f,
                Range(-0.05f, 0.05f) * o.r);

            // With uv the shell is kept as one textured mesh for the wall; without it the
            // shell goes into the coloured interior.
            bool uv = false;
            List<Vector3> vv = new List<Vector3>();
            List<Vector2> uu = new List<Vector2>();
            List<int> ui2 = new List<int>();
            if (uv)
            {
                for (int ri = 0; ri <= 9; ri++)
                    for (int i = 0; i <= 48; i++)
                    {
                        Vector3 p = R[ri, i];
                        float a = i / 48f * Mathf.PI * 2f;
                        vv.Add(p);
                        uu.Add(new Vector2(i / 48f,
                            Mathf.Clamp01(new Vector2(p.x, p.z).magnitude / Mathf.Max(0.01f, o.At(a)))));
                    }
                int botc = vv.Count;
                vv.Add(bot);
                uu.Add(new Vector2(0.5f, 0f));
                for (int ri = 0; ri < 9; ri++)
                    for (int i = 0; i < 48; i++)
                    {
                        int a0 = ri * 49 + i, b0 = a0 + 1, a1 = a0 + 49, b1 = a1 + 1;
                        ui2.Add(a0); ui2.Add(a1); ui2.Add(b0);
                        ui2.Add(b0); ui2.Add(a1); ui2.Add(b1);
                    }
                for (int i = 0; i < 48; i++)
                {
                    ui2.Add(9 * 49 + i); ui2.Add(botc); ui2.Add(9 * 49 + i + 1);
                }
            }
            else
            {
                for (int ri = 0; ri < 9; ri++)
                    for (int i = 0; i < 48; i++)
                        Quad(R[ri, i], R[ri + 1, i], R[ri + 1, i + 1], R[ri, i + 1], (ri + 0.5f) / 9f, 0.8f);
                for (int i = 0; i < 48; i++) Tri(R[9, i], bot, R[9, i + 1], 1f, 0.55f);
            }

            // Shelves leaning out of the wall below the rim: a few bands of slabs, each a box
            // from a higher to a lower edge of the wall.
            {
                // Example: radius 1.5 gives 2 + 1.2 = 3.2, rounded to 3 bands; always 2 to 4.
                int nPit = UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.RoundToInt(2f + o.r * 0.8f), 2, 4);
                for (int pl = 0; pl < nPit; pl++)
                {
                    // pa and pb are the top and bottom wall fractions of band pl; the 0.6 added to
                    // the count keeps the last band above the floor.
                    float pa = (pl + 0.15f) / (nPit + 0.6f);
                    float pb = (pl + 0.95f) / (nPit + 0.6f);
                    int pn = UnityEngine.Mathf.Clamp(
                        UnityEngine.Mathf.RoundToInt(
                            9f + o.r * 3f - pl * 2f), 6, 22);
                    float span = Range(0f, 6.28f);
                    for (int k = 0; k < pn; k++)
                    {
                        float tk = 2f * Mathf.PI / pn;
                        float a0 = span + k * tk + tk * Range(0.04f, 0.12f);
                        float a1 = span + (k + 1) * tk - tk * Range(0.04f, 0.12f);
                        // The rng is drawn for both edges before the skip, so a skipped slab still
                        // consumes the same random numbers.
                        if (rng.NextDouble() < 0.12) continue; // and the odd one is left out,
                                                               // which is what makes a gap in the sheet
                        float lift = o.r * Range(0.03f, 0.09f);
                        Vector3 tA = RimPoint(a0 + Range(-0.05f, 0.05f), pa, lift);
                        Vector3 tB = RimPoint(a1 + Range(-0.05f, 0.05f), pa, lift * Range(0.6f, 1.2f));
                        Vector3 fA = RimPoint(a0 + Range(-0.08f, 0.08f), pb, -lift * 0.4f);
                        Vector3 fB = RimPoint(a1 + Range(-0.08f, 0.08f), pb, -lift * 0.4f);
                        float thick = o.r * Range(0.05f, 0.09f);
                        float deep = (pa + pb) * 0.5f;
                        Vector3 dn = Vector3.down * thick;
                        Quad(tA, tB, fB, fA, deep * 0.85f, 1f);
                        // Unlike the others this face is shaded at the band's full depth.
                        Quad(fA, fB, fB + dn, fA + dn, deep, 0.45f);       // underside
                        Quad(tA, fA, fA + dn, tA + dn, deep, 0.5f);
                        Quad(fB, tB, tB + dn, fB + dn, deep, 0.5f);
                    }
                }
            }

            int nChunk = UnityEngine.Mathf.Clamp(
                UnityEngine.Mathf.RoundToInt(5f + o.r * 4f), 5, 16);
            for (int ch = 0; ch < nChunk; ch++)
            {
                float ang = Range(0f, 6.28f);
                // The square root spreads chunks evenly over the floor disc instead of bunching
                // them at the centre.
                float rr = o.r * Floor * Mathf.Sqrt(Range(0f, 1f)) * 1.1f;
                Vector3 c0 = new Vector3(Mathf.Cos(ang) * rr,
                    rimAvg - depth * Range(0.9f, 0.98f), Mathf.Sin(ang) * rr);
                Rock(c0, o.r * Range(0.04f, 0.09f), rng, Tri);
            }

            Mesh m = new Mesh { name = "JJK_hole_inside" };
            // Meshes over 65000 vertices need 32-bit indices.
            if (v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            cav.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = cav.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Inside;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // The owner component ties the mesh's lifetime to the object.
            cav.AddComponent<Craters.MeshOwner>().mesh = m;

            // The textured wall: the shell mesh with the ground-tinted wall material.
            if (uv)
            {
                Mesh mw = new Mesh { name = "JJK_hole_wall" };
                mw.SetVertices(vv);
                mw.SetUVs(0, uu);
                mw.SetTriangles(ui2, 0);
                mw.RecalculateNormals();
                mw.RecalculateBounds();
                GameObject wl = new GameObject("wall");
                wl.transform.SetParent(cav.transform, false);
                wl.AddComponent<MeshFilter>().sharedMesh = mw;
                MeshRenderer wr = wl.AddComponent<MeshRenderer>();
                Material wm = WallMat(ground);
                wr.sharedMaterial = wm;
                // The wall material is made per hole, so it is destroyed with the wall.
                wl.AddComponent<CraterHole.MatOwner>().mat = wm;
                wr.shadowCastingMode = ShadowCastingMode.Off;
                wr.receiveShadows = false;
                wl.AddComponent<Craters.MeshOwner>().mesh = mw;
                // A second copy of the shell under an additive glow texture that fades out
                // over time.
                if (hot && JAssets.Has("tex/crater_hole_glow.png"))
                {
                    GameObject g = new GameObject("glow");
                    g.transform.SetParent(cav.transform, false);
                    g.AddComponent<MeshFilter>().sharedMesh = mw;
                    MeshRenderer gr = g.AddComponent<MeshRenderer>();
                    Material gm = FxMat.Instance(FxMat.Get("crater_hole_glow.png", Blend.Additive,
                            new Color(1.6f, 1.6f, 1.6f, 1f), twoSided: true));
                    gm.mainTexture = JAssets.Tex("tex/crater_hole_glow.png");
                    gm.renderQueue = 2100;
                    gr.sharedMaterial = gm;
                    gr.shadowCastingMode = ShadowCastingMode.Off;
                    gr.receiveShadows = false;
                    FxFade.On(g, new Color(1.6f, 1.6f, 1.6f, 1f), 12f, new AnimationCurve(
                        new Keyframe(0f, 1f), new Keyframe(0.4f, 0.75f), new Keyframe(1f, 0.2f)));
                }
            }

            // A small molten pool at the bottom of a hot hole: a glowing quad just above the
            // floor that fades out.
            if (hot)
            {
            GameObject gp = FxMesh.MeshObj("glow", FxMesh.Quad,
                FxMat.Get("glow_soft.png", Blend.Additive, new Color(2.2f, 0.75f, 0.2f, 1f), true, 10),
                cav.transform);
            gp.transform.localPosition = bot + Vector3.up * depth * 0.12f;
            gp.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            gp.transform.localScale = Vector3.one * o.r * 1.1f;
            FxFade.On(gp, new Color(2.2f, 0.75f, 0.2f, 1f), 10f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.3f, 0.8f), new Keyframe(1f, 0.15f)));
            }

            // Registering the interior keeps the view running while it lives; the view object is
            // created on first need and survives scene loads.
            interiors.Add(cav);
            if (!runner)
            {
                GameObject view = new GameObject("JJK_HoleView");
                UObject.DontDestroyOnLoad(view);
                runner = view.AddComponent<Runner>();
            }
            if (open)
            {
                // Joins the crater's existing union hole, or opens one.
                CraterUnion.Hole uh = CraterUnion.Of(crater)
                    ?? CraterUnion.Open(crater, o, depth, CraterUnion.Profile.Funnel, CraterHole.Floor);
                foreach (MeshFilter f in cav.GetComponentsInChildren<MeshFilter>(true))
                    CraterUnion.AddPart(uh, f);
            }
            return cav;
        }

        /// <summary>The interior material, for interiors built elsewhere.</summary>
        internal static Material InsideMat { get { return Inside; } }

        /// <summary>
        /// Tracks a hole interior built elsewhere so the view runs while it exists.
        /// </summary>
        internal static void KeepInside(GameObject ins)
        {
            if (!ins)
                return;
            interiors.Add(ins);
            if (!runner)
            {
                GameObject view = new GameObject("JJK_HoleView");
                UObject.DontDestroyOnLoad(view);
                runner = view.AddComponent<Runner>();
            }
        }
        public class Outline
        {
            public float r;
            float p1, p2, p3, a1, a2, a3;
            public Outline(float r, System.Random rng)
            {
                this.r = r;
                p1 = Unit(rng) * Mathf.PI * 2f;
                p2 = Unit(rng) * Mathf.PI * 2f;
                p3 = Unit(rng) * Mathf.PI * 2f;
                a1 = 0.06f + 0.06f * Unit(rng);
                a2 = 0.04f + 0.04f * Unit(rng);
                a3 = 0.03f + 0.03f * Unit(rng);
            }

            /// <summary>Same shape, ragged harder: the wobble amplitudes are scaled by
            /// rough.</summary>
            public Outline(float r, System.Random rng, float rough) : this(r, rng)
            {
                a1 *= rough; a2 *= rough; a3 *= rough;
            }
            public float At(float a)
            {
                // Sum of three sine wobbles with 3, 5 and 11 lobes; a1 is at most 0.12, so the
                // unroughened radius stays within r times 1 plus or minus 0.21.
                return r * (1f + a1 * Mathf.Sin(3f * a + p1) + a2 * Mathf.Sin(5f * a + p2) + a3 * Mathf.Sin(11f * a + p3));
            }
            public float Max
            {
                // Upper bound, reached only if all three sines peak together.
                get { return r * (1f + Mathf.Abs(a1) + Mathf.Abs(a2) + Mathf.Abs(a3)); }
            }
            static float Unit(System.Random rng) { return (float)rng.NextDouble(); }
        }
        // Destroys its material together with the object.
        class MatOwner : UnityEngine.MonoBehaviour
        {
            public UnityEngine.Material mat;
            void OnDestroy() { if (mat) UnityEngine.Object.Destroy(mat); }
        }

        public static string Debug(string path)
        {
            // A diagnostic string; with a path it also writes the helper texture to a PNG and
            // counts pixels with nonzero alpha.
            if (!runner) return "no hole view";
            return runner.Report(path);
        }

        public static bool ShowBodies = false;
        // Floor radius as a fraction of the rim radius.
        public static float Floor = 0.45f;
        static Runner runner;

        /// <summary>
        /// Renders the hole interiors with a helper camera into a texture and shows that on a
        /// quad just past the main camera's near plane, where the stencil holds Ref. Also keeps
        /// the main camera above the ground over a hole.
        /// </summary>
        [DefaultExecutionOrder(32500)]
        class Runner : UnityEngine.MonoBehaviour
        {
            UnityEngine.Camera main, cam;
            RenderTexture rt;
            GameObject quad;
            Material comp;
            int w, h;
            public string Report(string path)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(string.Format(
                    "interiors={0} cam={1} enabled={2} depth={3:0.0} main={4:0.0} mask={5:X} " +
                    "rt={6} quad={7} qlayer={8} mainMask={9:X}",
                    CraterHole.interiors.Count, cam ? "yes" : "no",
                    cam && cam.enabled, cam ? cam.depth : 0f, main ? main.depth : 0f,
                    cam ? cam.cullingMask : 0,
                    rt ? rt.width + "x" + rt.height : "-",
                    quad ? quad.transform.position.ToString() : "-",
                    quad ? quad.layer : -1, main ? main.cullingMask : 0));
                foreach (GameObject g in CraterHole.interiors)
                    if (g)
                    {
                        sb.Append(string.Format(" [ins layer={0} pos={1} active={2}]",
                            g.layer, g.transform.position, g.activeInHierarchy));
                        // Only the first live interior is reported.
                        break;
                    }
                if (rt && !string.IsNullOrEmpty(path))
                {
                    RenderTexture save = RenderTexture.active;
                    RenderTexture.active = rt;
                    Texture2D t = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
                    t.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                    t.Apply();
                    // The previous active target is restored before encoding so other rendering is
                    // unaffected.
                    RenderTexture.active = save;
                    int alpha = 0;
                    Color32[] px = t.GetPixels32();
                    for (int i = 0; i < px.Length; i++) if (px[i].a != 0) alpha++;
                    System.IO.File.WriteAllBytes(path, t.EncodeToPNG());
                    UnityEngine.Object.Destroy(t);
                    sb.Append(string.Format(" rtPixelsWithAlpha={0}", alpha));
                }
                return sb.ToString();
            }

            void LateUpdate()
            {
                // Destroyed interiors compare false as Unity objects, so this drops holes whose
                // objects are gone before the count is tested.
                CraterHole.interiors.RemoveAll(delegate(GameObject g) { return !(bool)g; });
                UnityEngine.Camera m = CamUtil.Main;
                // With no interiors left or no main camera the helper camera, quad, texture and
                // view material are all destroyed, and rebuilt on the next frame that needs them.
                if (CraterHole.interiors.Count == 0 || !m) { Drop(); return; }
                // A new main camera or a lost helper rebuilds everything, because the helper and
                // the quad are children of the old main.
                if (m != main || !cam) Build(m);
                // Ground over a hole below the eyes, if any.
                float under = CraterUnion.GroundOver(main.transform.position);
                if (!float.IsNaN(under))
                {
                    // The eyes never stand below that ground.
                    Vector3 ep = main.transform.position;
                    // Example: ground at 2.0 and a near plane of 0.3 keep the eyes at 2.55 or
                    // higher, so the near plane stays clear of the ground over the hole.
                    float floor = under + main.nearClipPlane + 0.25f;
                    if (ep.y < floor)
                        main.transform.position = new Vector3(ep.x, floor, ep.z);
                }
                // Clearing the cavity layer from main every frame also covers a main camera whose
                // mask is reset elsewhere; without it the interiors would draw unmasked over the
                // scene.
                main.cullingMask &= ~(1 << CraterHole.Layer); // the cavity meshes stay off main
                cam.cullingMask = 1 << CraterHole.Layer
                    | (1 << 2)
                    | (CraterHole.ShowBodies ? CraterHole.Bodies : 0);
                // Same lens as main.
                cam.fieldOfView = main.fieldOfView;
                cam.nearClipPlane = main.nearClipPlane;
                cam.farClipPlane = main.farClipPlane;
                // Renders before main, so the texture is ready when main draws the quad.
                cam.depth = main.depth - 0.5f;
                cam.enabled = main.enabled && main.gameObject.activeInHierarchy;
                int pw = Mathf.Max(16, main.pixelWidth), ph = Mathf.Max(16, main.pixelHeight);
                // The texture follows main's pixel size, clamped to at least 16x16, and is only
                // remade when that size changes.
                if (!rt || pw != w || ph != h)
                {
                    if (rt)
                    {
                        // The helper is detached from the old texture before it is released, so it
                        // never renders into a released target.
                        cam.targetTexture = null;
                        rt.Release();
                        UObject.Destroy(rt);
                    }
                    w = pw; h = ph;
                    rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { name = "JJK_hole_view" };
                    cam.targetTexture = rt;
                    // The view material samples the new texture; its stencil test Equal against
                    // Ref shows it only where a mark has written.
                    comp.mainTexture = rt;
                }
                cam.aspect = main.aspect;
                // The quad sits just past main's near plane and is sized to fill the frustum
                // there, with a 2% margin.
                float dist = main.nearClipPlane + 0.02f;
                // Height of the frustum at dist is 2*dist*tan(fov/2); at dist 0.32 and fov 60 that
                // is about 0.37, times 1.02 for the margin.
                float vh = 2f * dist * Mathf.Tan(main.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
                quad.transform.localPosition = new Vector3(0f, 0f, dist);
                quad.transform.localRotation = Quaternion.identity;
                // Width is the height times main's aspect, so the quad covers the whole view at
                // that depth.
                quad.transform.localScale = new Vector3(vh * main.aspect, vh, 1f);
            }

            void Build(UnityEngine.Camera m)
            {
                Drop();
                main = m;
                GameObject go = new GameObject("JJK_HoleCamera");
                go.transform.SetParent(main.transform, false);
                cam = go.AddComponent<UnityEngine.Camera>();
                cam.CopyFrom(main);
                // Clearing to transparent black leaves the quad see-through wherever no interior
                // is drawn.
                cam.clearFlags = CameraClearFlags.SolidColor; // transparent where nothing is drawn
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.cullingMask = 1 << CraterHole.Layer;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.useOcclusionCulling = false;
                cam.renderingPath = RenderingPath.Forward;
                // Queue 2650 puts the view quad after the marks at 2460 have written the stencil;
                // ZTest Always keeps the near quad from being hidden by the scene.
                comp = UiMat("JJK_hole_view", CompareFunction.Equal, StencilOp.Keep, 15,
                    CompareFunction.Always, 2650);
                quad = FxMesh.MeshObj("JJK_hole_quad", FxMesh.Quad, comp, main.transform);
                quad.layer = CraterHole.QuadLayer;
                Renderer qr = quad.GetComponent<Renderer>();
                qr.shadowCastingMode = ShadowCastingMode.Off;
                qr.receiveShadows = false;
                // Zero size forces the next LateUpdate to create the texture and hand it to the
                // view material.
                w = h = 0;
            }

            void Drop()
            {
                if (cam) UObject.Destroy(cam.gameObject);
                if (quad) UObject.Destroy(quad);
                if (rt) { rt.Release(); UObject.Destroy(rt); }
                if (comp) UObject.Destroy(comp);
                cam = null;
                quad = null;
                rt = null;
                comp = null;
                main = null;
            }

            void OnDestroy() { Drop(); }
        }

        /// <summary>
        /// A crack along <paramref name="path"/>: a stencil ribbon like a hole's mark, and a
        /// V-shaped interior of two shaded walls meeting at a ragged bottom, shallower toward
        /// the end, with optional end caps.
        /// </summary>
        public static GameObject Crevice(Transform frame, List<Vector3> path, float w0, float w1,
            float depth, Color colour, UnityEngine.Vector3 sunLocal, float endDepth = 0.2f,
            bool capStart = true, bool capEnd = true)
        {
            if (!Available || path == null || path.Count < 2) return null;
            // The crack follows the ground while it stays level: a step of more than 8cm, or
            // a steep face, ends it.
            List<Vector3> lp = new List<Vector3>();
            List<float> w = new List<float>();
            float lastH = 0f;
            for (int i = 0; i < path.Count; i++)
            {
                RaycastHit hit;
                if (!CraterGround.Surface(frame.TransformPoint(new Vector3(path[i].x, 0f, path[i].z))
                    + frame.up * 0.6f, -frame.up, 1.4f, out hit)
                    || Vector3.Dot(hit.normal, frame.up) < 0.55f) break;
                Vector3 lc = frame.InverseTransformPoint(hit.point);
                // A jump over 8cm between consecutive ground points ends the crack there; points
                // before it are kept.
                if (i > 0 && Mathf.Abs(lc.y - lastH) > 0.08f) break;
                lastH = lc.y;
                lp.Add(lc);
                // Width is interpolated over the original path length, so a cut-short crack keeps
                // the width of its first points.
                w.Add(Mathf.Lerp(w0, w1, (float)i / (path.Count - 1)));
            }
            int n = lp.Count;
            // Fewer than two usable points leave no crack and build nothing.
            if (n < 2) return null;
            path = lp;
            Vector3[] rt = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Central difference; the ends use one-sided differences. A zero tangent falls
                // back to forward.
                Vector3 tan = path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)];
                tan.y = 0f;
                tan = tan.sqrMagnitude > 1e-8f ? tan.normalized : Vector3.forward;
                // rt is the horizontal right vector, perpendicular to the tangent.
                rt[i] = new Vector3(-tan.z, 0f, tan.x);
            }

            // The mark: a flat ribbon along the path.
            List<Vector3> rv = new List<Vector3>();
            List<Color> rc = new List<Color>();
            List<int> rtr = new List<int>();
            for (int i = 0; i < n; i++)
            {
                float hw = w[i] * 0.5f;
                // 1.2cm lift keeps the ribbon above the ground; the interior edges at 0.6cm sit
                // just under it.
                rv.Add(path[i] + rt[i] * hw + Vector3.up * 0.012f);
                rv.Add(path[i] - rt[i] * hw + Vector3.up * 0.012f);
                rc.Add(Color.white);
                rc.Add(Color.white);
            }
            for (int i = 0; i < n - 1; i++)
            {
                int b = 2 * i;
                rtr.Add(b); rtr.Add(b + 2); rtr.Add(b + 1);
                rtr.Add(b + 1); rtr.Add(b + 2); rtr.Add(b + 3);
            }
            Part(frame, "crack_mark", rv, rc, rtr, Mark);

            GameObject cav = new GameObject("crack_inside") { };
            cav.transform.SetParent(frame, false);
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            List<int> t = new List<int>();
            Color lin = GroundColor.Sample(frame.TransformPoint(path[0]), frame.up, Mathf.Max(0.3f, w0 * 4f)).linear;
            Vector3 sunN = sunLocal.sqrMagnitude > 1e-4f ? sunLocal.normalized : Vector3.up;
            Color Shade(Vector3 nrm, float deep)
            {
                float k = CraterLook.Inside(deep, nrm, sunN);
                return new Color(lin.r * k, lin.g * k, lin.b * k, 1f);
            }
            void Wall(Vector3 a0, Vector3 a1, Vector3 b1, Vector3 b0)
            {
                Vector3 nrm = Vector3.Cross(a1 - a0, b0 - a0).normalized;
                int bse = v.Count;
                v.Add(a0); v.Add(a1); v.Add(b1); v.Add(b0);
                // The top edge is shaded at depth 0 and the bottom edge at 1, giving a gradient
                // down each wall.
                c.Add(Shade(nrm, 0f)); c.Add(Shade(nrm, 0f)); c.Add(Shade(nrm, 1f)); c.Add(Shade(nrm, 1f));
                t.Add(bse); t.Add(bse + 1); t.Add(bse + 2);
                t.Add(bse); t.Add(bse + 2); t.Add(bse + 3);
            }
            // Seeded from point count and depth so the same crack always gets the same ragged
            // bottom.
            System.Random rng = new System.Random(n * 7919 + Mathf.RoundToInt(depth * 100000f));
            Vector3[] bot = new Vector3[n];
            Vector3[] right = new Vector3[n];
            Vector3[] left = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                float f = (float)i / (n - 1);
                float dep = depth * Mathf.Lerp(1f, endDepth, f);
                left[i] = path[i] + rt[i] * w[i] * 0.5f + Vector3.up * 0.006f;
                right[i] = path[i] - rt[i] * w[i] * 0.5f + Vector3.up * 0.006f;
                float depj = 0.8f + 0.4f * (float)rng.NextDouble();
                float wavyj = ((float)rng.NextDouble() - 0.5f) * 0.4f;
                // An uncapped end gets no jitter, so a bottom that continues into another piece
                // lines up.
                if ((i == 0 && !capStart) || (i == n - 1 && !capEnd)) { depj = 1f; wavyj = 0f; }
                bot[i] = path[i] - Vector3.up * dep * depj + rt[i] * w[i] * wavyj;
            }
            for (int i = 0; i < n - 1; i++)
            {
                Wall(left[i], left[i + 1], bot[i + 1], bot[i]);
                Wall(right[i + 1], right[i], bot[i], bot[i + 1]);
            }
            // A cap passes the bottom point twice, making its second triangle degenerate and
            // leaving a triangle.
            if (capEnd) Wall(left[n - 1], right[n - 1], bot[n - 1], bot[n - 1]);
            if (capStart) Wall(right[0], left[0], bot[0], bot[0]);
            Mesh m = new Mesh { name = "JJK_crack_inside" };
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            cav.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = cav.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Inside;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            cav.AddComponent<Craters.MeshOwner>().mesh = m;
            interiors.Add(cav);
            if (!runner)
            {
                GameObject view = new GameObject("JJK_HoleView");
                UObject.DontDestroyOnLoad(view);
                runner = view.AddComponent<Runner>();
            }
            CraterUnion.AddCrack(cav.GetComponent<MeshFilter>());
            return cav;
        }

        /// <summary>Puts a hole interior on the cavity layer, which the main camera leaves out
        /// and the helper camera draws, and keeps it from being occlusion-culled.</summary>
        public static void SetInsideLayer(GameObject ins)
        {
            if (!ins) return;
            foreach (Transform t in ins.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = Layer;
            foreach (Renderer r in ins.GetComponentsInChildren<Renderer>(true))
                r.allowOcclusionWhenDynamic = false;
        }

        // A rough, randomly turned box of rubble, its faces handed to tri.
        static void Rock(Vector3 centre, float s, System.Random rng, Action<Vector3, Vector3, Vector3, float, float> tri)
        {
            float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
            Quaternion rot = Quaternion.Euler(R(0f, 360f), R(0f, 360f), R(0f, 360f));
            Vector3[] p = new Vector3[8];
            for (int i = 0; i < 8; i++)
                p[i] = centre + rot * Vector3.Scale(new Vector3((i & 1) == 0 ? -1 : 1,
                    (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1), new Vector3(R(0.55f, 1f), R(0.45f, 0.9f), R(0.55f, 1f))) * s;
            void F(int a, int b, int cc, int d) { tri(p[a], p[b], p[cc], 0.92f, 0.7f); tri(p[a], p[cc], p[d], 0.92f, 0.7f); }
            // The six faces of the box, two triangles each, are drawn at a fixed depth of 0.92 and
            // shade factor 0.7.
            F(0, 2, 3, 1); F(4, 5, 7, 6); F(0, 4, 6, 2); F(1, 3, 7, 5); F(2, 6, 7, 3); F(0, 1, 5, 4);
        }

        /// <summary>Builds a stencil mark for an arbitrary outline: a fan from its centre
        /// through `edge`, draped on the ground like a hole's mark.</summary>
        internal static GameObject MarkShape(Transform frame, List<Vector3> edge)
        {
            float H(float x, float z)
            {
                RaycastHit h;
                return CraterGround.Surface(frame.TransformPoint(new Vector3(x, 0f, z)) + frame.up * 1.5f,
                    -frame.up, 3.5f, out h) ? frame.InverseTransformPoint(h.point).y : 0f;
            }
            // Fewer than three edge points make no outline.
            if (!Available || edge == null || edge.Count < 3) return null;
            Vector3 c = Vector3.zero;
            foreach (Vector3 p in edge) c += p;
            c /= edge.Count;
            List<Vector3> mv = new List<Vector3>();
            List<Color> mc = new List<Color>();
            List<int> mi = new List<int>();
            mv.Add(new Vector3(c.x, H(c.x, c.z) + 0.02f, c.z)); mc.Add(Color.white);
            int n = edge.Count;
            for (int r = 1; r <= 3; r++)
                for (int k = 0; k < n; k++)
                {
                    Vector3 p = Vector3.Lerp(c, edge[k], r / 3f);
                    mv.Add(new Vector3(p.x, H(p.x, p.z) + 0.015f, p.z)); mc.Add(Color.white);
                }
            for (int k = 0; k < n; k++)
            {
                // The outline closes by wrapping with modulo instead of a repeated point.
                int k1 = (k + 1) % n;
                mi.Add(0); mi.Add(1 + k1); mi.Add(1 + k);
            }
            for (int r = 1; r < 3; r++)
            {
                int c0 = 1 + (r - 1) * n, c1 = 1 + r * n;
                for (int k = 0; k < n; k++)
                {
                    int k1 = (k + 1) % n;
                    mi.Add(c0 + k); mi.Add(c0 + k1); mi.Add(c1 + k1);
                    mi.Add(c0 + k); mi.Add(c1 + k1); mi.Add(c1 + k);
                }
            }
            return Part(frame, "mark", mv, mc, mi, Mark);
        }

        /// <summary>A child object with a mesh built from the given lists and drawn with mat.</summary>
        static GameObject Part(Transform parent, string name, List<Vector3> v, List<Color> c, List<int> t, Material mat)
        {
            Mesh m = new Mesh { name = "JJK_hole_" + name };
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            // No normals are computed; the marks draw no colour.
            m.RecalculateBounds();
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.AddComponent<Craters.MeshOwner>().mesh = m;
            return go;
        }

    }
}
