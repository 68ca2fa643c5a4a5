/*
 * Breaks static scene props into physics pieces once hits pile up past a size-based threshold, and
 * builds held sets of pieces from props, plain boxes or crater-shaped ground plugs. Find turns a
 * collider into a Model (renderers, world bounds, optional box-collider local space), and Hit adds
 * the blow's size to the shared taken table, then either chips the surface or calls Break. Break
 * renders the prop with a hidden orthographic camera through Pictures, fractures its box with
 * Fracture.Shatter, colours each piece from the nearest picture pixel, hides the prop's renderers
 * and colliders into the broken list and calls Spawn per piece. Spawn builds the mesh, rigidbody
 * and PieceLife, and while the static holding field is set (only inside Lift, Slab and Plug)
 * parents the piece to the lifted root instead of letting it fly until Release. RestoreAll
 * re-enables everything in broken, clears damage and destroys tracked pieces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    /// <summary>
    /// A hit does damage; reaching the prop's strength breaks it: every prop gets its own
    /// tiny views (back, side, top) of its own mesh, so pieces take the surface they were
    /// torn from, and the ground colour is used where no picture covers them. The pieces fly
    /// at the blow, dust and sounds play, the prop's own renderers and colliders are switched
    /// off, and RestoreAll brings the original back. Props, slabs and crater plugs can also be
    /// lifted as a set of held pieces and released again.
    /// </summary>
    public static class Shatter
    {
        /// <summary>
        /// A prop as the breaking code sees it; when no box collider qualifies, l2w and w2l are
        /// identity and local equals world, so all fracture work then happens in world space.
        /// </summary>
        private class Model
        {
            /// <summary>
            /// The collider's own transform or its parent, whichever Find first found enabled
            /// renderers under.
            /// </summary>
            public Transform root;
            public MeshRenderer[] rs;
            public Bounds world;
            public Matrix4x4 l2w;
            public Matrix4x4 w2l;
            public Bounds local;
            public float Across { get { return Mathf.Max(world.size.x, world.size.z); } }
            /// <summary>
            /// Largest world extent; it sets the damage threshold in Hit and the piece count and
            /// sizes in Break.
            /// </summary>
            public float MaxDim { get { return Mathf.Max(world.size.x, world.size.y, world.size.z); } }
        }

        /// <summary>
        /// None when nothing breakable was hit, Cracked when damage was recorded below the
        /// threshold and only chips flew, Broke when the prop was replaced by pieces.
        /// </summary>
        public enum Result { None, Cracked, Broke }
        /// <summary>
        /// Renderers and colliders that Break switched off, kept so RestoreAll can switch them on
        /// again.
        /// </summary>
        private class Broken { public Renderer[] rs;
            public Collider[] cs;
        }
        private static readonly List<Broken> broken = new List<Broken>();
        /// <summary>
        /// Accumulated hit size per root instance id; only RestoreAll clears it, so damage carries
        /// over between hits.
        /// </summary>
        private static readonly Dictionary<int, float> taken = new Dictionary<int, float>();
        /// <summary>
        /// Every spawned piece in spawn order; Spawn destroys from the front once MaxPieces is
        /// exceeded, so the oldest pieces go first.
        /// </summary>
        private static readonly List<GameObject> pieces = new List<GameObject>();
        private static Lifted holding;
        /// <summary>
        /// Number of props broken since the last RestoreAll.
        /// </summary>
        public static int Count { get { return broken.Count; } }
        public static int Pieces
        {
            get
            {
                // Pieces that destroyed themselves through PieceLife leave dead entries; they are
                // pruned here so the count is of live pieces.
                pieces.RemoveAll(g => !g);
                return pieces.Count;
            }
        }

        // one shared material per quantised piece colour
        private static readonly Dictionary<int, Material> litMats = new Dictionary<int, Material>();
        /// <summary>
        /// With smallOnly, Find rejects props wider than MaxSize on x or z or taller than
        /// MaxHeight.
        /// </summary>
        public static float MaxSize = 2.8f, MaxHeight = 6.5f;
        /// <summary>
        /// One-line summary of the latest Break or Chips call, overwritten by each.
        /// </summary>
        public static string LastInfo = "";

        // ---------- pictures: a small orthographic camera on its own layer ----------
        private const int SampleLayer = 6, N = 64;
        private const int MaxPieces = 260;
        // png copies of what the camera wrote, on when a debug folder is given
        public static string DebugDir;
        /// <summary>
        /// Created once by EnsureSampler and kept across scene loads together with the texture and
        /// material below.
        /// </summary>
        private static Camera cam;
        private static RenderTexture rt;
        private static Texture2D tex;
        private static Material vcol;

        /// <summary>
        /// One captured picture: where the camera stood, how it was turned, the axis it looked
        /// along, its orthographic half size, and the N by N pixels indexed y * N + x with y
        /// growing upward, which is how Pixel maps camera-space points.
        /// </summary>
        private class View
        {
            public Vector3 pos, axis;
            public Quaternion rot;
            public float half;
            public Color32[] px;
        }

        /// <summary>
        /// Lazily builds the capture camera, its 64 by 64 target, the readback texture and the
        /// vertex colour material; it returns at once if the camera exists, so each rendering path
        /// can call it first.
        /// </summary>
        private static void EnsureSampler()
        {
            if (cam) return;
            var go = new GameObject("JJK_PropSampler");
            UnityEngine.Object.DontDestroyOnLoad(go);
            cam = go.AddComponent<Camera>();
            // Disabled so it never renders on its own; Pictures calls Render explicitly.
            cam.enabled = false;
            cam.orthographic = true; cam.aspect = 1f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // This magenta is what Background treats as empty, so any drawn pixel close to it
            // counts as empty too.
            cam.backgroundColor = new Color(1, 0, 1, 1);
            cam.allowHDR = false; cam.allowMSAA = false; cam.useOcclusionCulling = false;
            cam.renderingPath = RenderingPath.Forward;
            rt = new RenderTexture(N, N, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { name = "JJK_prop_sample" };
            tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            // vertex colour meshes are drawn with a plain unlit vertex colour material, so
            // their pictures show the welded colours with no light on them
            vcol = new Material(Shader.Find("Hidden/Internal-Colored")) { name = "JJK_vertex_colours" };
            // Opaque drawing with depth written and tested and back faces culled, so each picture
            // shows only the surfaces turned toward the camera.
            vcol.SetInt("_SrcBlend", (int)BlendMode.One);
            vcol.SetInt("_DstBlend", (int)BlendMode.Zero);
            vcol.SetInt("_ZWrite", 1);
            vcol.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            vcol.SetInt("_Cull", (int)CullMode.Back);
            vcol.SetColor("_Color", Color.white);
            UnityEngine.Object.DontDestroyOnLoad(vcol);
        }

        // one picture per axis, each parallel projection fit to the given half size;
        // vertex colour props are drawn with the vertex colour material for the pictures
        private static List<View> Pictures(MeshRenderer[] rs, Vector3 centre,
            Vector3[] axes, Vector3[] ups, float[] halves, float depth, bool rawColours)
        {
            // Pictures needs the renderers enabled, which is why Break calls it before switching
            // the prop off.
            EnsureSampler();
            var vs = new List<View>();
            // Each renderer's layer, and for raw colours its materials, are swapped for the
            // capture and saved here so the finally block can put them back even if rendering or
            // the debug file write throws.
            int[] layers = new int[rs.Length];
            var keep = new Material[rs.Length][];
            for (int a = 0; a < rs.Length; a++)
            {
                layers[a] = rs[a].gameObject.layer;
                rs[a].gameObject.layer = SampleLayer;
                if (rawColours)
                {
                    keep[a] = rs[a].sharedMaterials;
                    var cc = new Material[keep[a].Length];
                    for (int i = 0; i < cc.Length; i++) cc[i] = vcol;
                    rs[a].sharedMaterials = cc;
                }
            }
            var prev = RenderTexture.active;
            try
            {
                // Only the sample layer is drawn, so the prop moved onto it shows alone against
                // the magenta clear colour.
                cam.cullingMask = 1 << SampleLayer;
                cam.targetTexture = rt;
                for (int k = 0; k < axes.Length; k++)
                {
                    var a = axes[k];
                    var v = new View { axis = a, half = halves[k] };
                    // The camera stands depth + 1 behind the centre along the axis; with a far
                    // plane of 2 * depth + 2.5 it sees up to depth + 1.5 past the centre. For
                    // depth 2 the camera is 3 units back and sees 6.5 units, reaching 3.5 past the
                    // centre.
                    v.pos = centre - a * (depth + 1f);
                    v.rot = Quaternion.LookRotation(a, ups[k]);
                    cam.transform.SetPositionAndRotation(v.pos, v.rot);
                    // orthographicSize is half the vertical extent and aspect is 1, so the picture
                    // covers a square of side 2 * half.
                    cam.orthographicSize = v.half;
                    cam.nearClipPlane = 0.02f;
                    cam.farClipPlane = 2f * depth + 2.5f;
                    cam.Render();
                    RenderTexture.active = rt;
                    // ReadPixels copies from the active render texture, hence rt is made active
                    // first and the previous one restored in finally.
                    tex.ReadPixels(new Rect(0, 0, N, N), 0, 0, false);
                    v.px = tex.GetPixels32();
                    if (DebugDir != null)
                    {
                        tex.Apply(false);
                        // Debug files are named by frame, view index and colour mode, so several
                        // views of one capture sit side by side.
                        System.IO.File.WriteAllBytes(System.IO.Path.Combine(DebugDir,
                            string.Format("pic_{0}_{1}_{2}.png", Time.frameCount, k, rawColours ? "raw" : "lit")),
                            tex.EncodeToPNG());
                    }
                    vs.Add(v);
                }
            }
            finally
            {
                RenderTexture.active = prev; cam.targetTexture = null;
                // Renderers destroyed in the meantime are skipped.
                for (int a = 0; a < rs.Length; a++)
                    if (rs[a])
                    {
                        rs[a].gameObject.layer = layers[a];
                        if (rawColours && keep[a] != null) rs[a].sharedMaterials = keep[a];
                    }
            }
            return vs;
        }

        /// <summary>
        /// Matches the magenta clear colour with a tolerance on each channel.
        /// </summary>
        private static bool Background(Color32 c) { return c.r > 230 && c.g < 25 && c.b > 230; }

        /// <summary>
        /// Projects a world point into the view's camera space, maps x and y from the span
        /// -half..half onto pixels 0..N-1, then searches square rings of growing radius up to reach
        /// for the first drawn pixel. With half 1 and a local x of 0.5, x = (0.5 / 2 + 0.5) * 64 =
        /// 48. Ring 0 is that pixel, ring 1 its eight neighbours. Returns false when every examined
        /// pixel is background or off the picture.
        /// </summary>
        private static bool Pixel(View v, Vector3 p, int reach, out Color32 col)
        {
            var l = Quaternion.Inverse(v.rot) * (p - v.pos);
            int x = Mathf.FloorToInt((l.x / (2f * v.half) + 0.5f) * N);
            int y = Mathf.FloorToInt((l.y / (2f * v.half) + 0.5f) * N);
            col = default(Color32);
            for (int ring = 0; ring <= reach; ring++)
                for (int dy = -ring; dy <= ring; dy++)
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        // Only cells on the ring's border are tested, as the inner cells were
                        // checked at smaller rings.
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != ring) continue;
                        int xx = x + dx, yy = y + dy;
                        if (xx < 0 || yy < 0 || xx >= N || yy >= N) continue;
                        var c = v.px[yy * N + xx];
                        if (Background(c)) continue;
                        col = c;
                        return true;
                    }
            return false;
        }

        // ---------- finding ----------
        private static Model Find(Collider c, bool smallOnly)
        {
            // Colliders that are missing, terrain, disabled or attached to a rigidbody are
            // refused, as is anything under a Unit.
            if (!c || c is TerrainCollider || !c.enabled || c.attachedRigidbody) return null;
            if (c.GetComponentInParent<Landfall.TABS.Unit>()) return null;
            int layer = c.gameObject.layer;
            // Layer 20 is also the layer Spawn puts pieces on, so pieces are never broken again.
            if (layer == 20 || layer == 2 || layer == 7) return null;
            // The collider's own transform is tried before its parent; the first with any enabled
            // renderer outside layer 2 wins.
            Transform[] cands = { c.transform, c.transform.parent };
            foreach (var root in cands)
            {
                if (root == null) continue;
                var rs = new List<MeshRenderer>();
                foreach (var r in root.GetComponentsInChildren<MeshRenderer>())
                    if (r.enabled && r.gameObject.layer != 2) rs.Add(r);
                if (rs.Count == 0) continue;
                // Starting from the first renderer's bounds keeps the world origin out of the
                // union.
                var b = rs[0].bounds;
                foreach (var r in rs) b.Encapsulate(r.bounds);
                // A candidate that is too big ends the search at once, so a too-large own
                // transform does not fall back to the parent.
                if (smallOnly && (Mathf.Max(b.size.x, b.size.z) > MaxSize || b.size.y > MaxHeight)) return null;
                var m = new Model { root = root, rs = rs.ToArray(), world = b };
                var box = c as BoxCollider;
                // a box collider that fills most of the mesh gives the pieces its own local space
                if (box != null && c.transform.IsChildOf(root) && c.bounds.size.x * c.bounds.size.y * c.bounds.size.z > 0.45f * b.size.x * b.size.y * b.size.z)
                {
                    // The box collider qualifies when its world bounds volume exceeds 45% of the
                    // renderers' union; a 0.8 cube inside a 1 cube gives 0.512 > 0.45. The local
                    // box is then the collider's centre and size, mapped to the world by its
                    // transform.
                    m.l2w = c.transform.localToWorldMatrix; m.w2l = c.transform.worldToLocalMatrix;
                    m.local = new Bounds(box.center, box.size);
                }
                else
                {
                    // Otherwise local space is world space and the local box is the renderers'
                    // union.
                    m.l2w = Matrix4x4.identity; m.w2l = Matrix4x4.identity;
                    m.local = b;
                }
                return m;
            }
            return null;
        }

        // ---------- the hit ----------
        public static Result Hit(Collider c, Vector3 point, Vector3 normal, Vector3 dir, float size, out Bounds gone)
        {
            // gone stays empty unless the prop breaks; then it holds the world bounds of what was
            // removed.
            gone = default(Bounds);
            var m = Find(c, true);
            // Props under 0.15 in every dimension are ignored and record no damage.
            if (m == null || m.MaxDim < 0.15f) return Result.None;
            int id = m.root.GetInstanceID();
            var take = default(float);
            taken.TryGetValue(id, out take);
            take += size;
            taken[id] = take;
            // The threshold grows with the prop: for MaxDim 2 it is 1.3, so hits of size 0.5 crack
            // at totals 0.5 and 1.0 and break at 1.5. Crack chips use at most size 0.8 and 60% of
            // the usual amount.
            if (take < 0.5f + 0.4f * m.MaxDim)
            {
                Chips(c, point, normal, dir, Mathf.Min(size, 0.8f), 0.6f);
                return Result.Cracked;
            }
            Break(m, point, normal, dir, size);
            gone = m.world;
            return Result.Broke;
        }

        // true when every material is an untextured vertex colour shader; the first one is
        // handed back so the pieces can wear it
        private static bool RawColours(MeshRenderer[] rs, out Material own)
        {
            own = null;
            foreach (var r in rs)
                foreach (var m in r.sharedMaterials)
                {
                    // A null material or shader anywhere makes the whole set count as lit.
                    if (m == null || m.shader == null) return false;
                    string n = m.shader.name;
                    if ((!n.Contains("VertexColor") && !n.Contains("VertColor"))
                        || (m.HasProperty("_MainTex") && m.GetTexture("_MainTex"))) return false;
                    if (own == null) own = m;
                }
            // A renderer set without any materials also counts as lit.
            return own != null;
        }

        /// <summary>
        /// Shatters a found prop: takes three pictures, fractures the local box around the hit,
        /// keeps pieces that lie on the drawn shape, colours each from a picture, switches the prop
        /// off, then spawns every piece with velocity and plays dust and sounds.
        /// </summary>
        private static void Break(Model m, Vector3 point, Vector3 normal, Vector3 dir, float size)
        {
            // One seeded stream drives this break's fracture layout, shading and speeds.
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            // With no usable direction the pieces are driven into the surface, along -normal.
            var dn = dir.sqrMagnitude > 1e-4f ? dir.normalized : -normal;
            var lx = m.l2w.MultiplyVector(Vector3.right);
            var ly = m.l2w.MultiplyVector(Vector3.up);
            var lz = m.l2w.MultiplyVector(Vector3.forward);
            // World widths are the local sizes times the length of each local axis, so a scaled
            // box collider is measured in world units; with identity they equal the world bounds
            // size.
            float wx = m.local.size.x * lx.magnitude;
            float wy = m.local.size.y * ly.magnitude;
            float wz = m.local.size.z * lz.magnitude;
            lx.Normalize(); ly.Normalize(); lz.Normalize();
            var wc = m.l2w.MultiplyPoint3x4(m.local.center);
            // back, side and bottom views
            Material own;
            bool raw = RawColours(m.rs, out own);
            float depth = Mathf.Max(wx, wy, wz);
            // The first camera stands on the -lz side looking along lz, the second looks along lx,
            // and the third stands above the prop looking down along -ly. Each half size is half
            // the larger width across that view plus 12% and 0.05; widths 1 and 2 give 2 * 0.5 *
            // 1.12 + 0.05 = 1.17.
            var views = Pictures(m.rs, wc, new Vector3[] { lz, lx, -ly },
                new Vector3[] { ly, ly, lz },
                new float[]
                {
                    Mathf.Max(wx, wy) * 0.5f * 1.12f + 0.05f,
                    Mathf.Max(wz, wy) * 0.5f * 1.12f + 0.05f,
                    Mathf.Max(wx, wz) * 0.5f * 1.12f + 0.05f
                }, depth, raw);
            // the average of all pictures, or the ground when nothing was drawn
            long rr = 0, gg = 0, bb = 0, nn = 0;
            // Averages every drawn pixel of all three pictures.
            foreach (var v in views)
                foreach (var px in v.px)
                    if (!Background(px)) { rr += px.r; gg += px.g; bb += px.b; nn++; }
            // When no picture drew anything the ground colour under the hit is used instead.
            var big = nn > 0 ? FromPicture(new Color(rr / (255f * nn), gg / (255f * nn), bb / (255f * nn)), raw)
                             : FromGround(GroundColor.Sample(point, normal, 1f), raw);
            // The hit point goes into local space and is clamped onto the local box, so the
            // fracture centre lies inside or on it.
            var boxC = m.w2l.MultiplyPoint3x4(point);
            boxC = m.local.ClosestPoint(boxC);
            var mx = m.MaxDim;
            // fit turns world-sized lengths into local units: a box collider scaled 2 with local
            // size 1 gives MaxDim 2, lower 1 and fit 0.5; with identity it is 1.
            var lower = Mathf.Max(m.local.size.x, Mathf.Max(m.local.size.y, m.local.size.z));
            float fit = lower / Mathf.Max(0.01f, mx);
            float splinter = Mathf.Clamp(mx / 12f, 0.055f, 0.2f) * fit;
            float row = Mathf.Clamp(mx / 3.6f, 0.15f, 0.75f) * fit;
            // For MaxDim 1.2: splinter 0.1, row 0.333 and round(24 + 31.2) = 55 pieces.
            int pieces = Mathf.Clamp(Mathf.RoundToInt(24f + mx * 26f), 24, 90);
            var shards = Fracture.Shatter(m.local, boxC, splinter, row, lower * 0.9f, pieces, rng);
            var kept = new List<Fracture.Piece>();
            // Pieces whose centre finds a drawn pixel within one pixel in all three views are
            // kept, trimming box corners the prop's shape does not fill.
            foreach (var s in shards)
            {
                // only pieces whose centre shows in every view
                var w = m.l2w.MultiplyPoint3x4(s.Centre);
                bool whole = true;
                foreach (var v in views)
                {
                    Color32 px;
                    if (!Pixel(v, w, 1, out px)) { whole = false; break; }
                }
                if (whole) kept.Add(s);
            }
            // If fewer than four survive, all shards are used so the break is never nearly empty.
            if (kept.Count < 4) kept = shards;
            LastInfo = string.Format("break {0}: {1} avg #{2} frags {3} kept {4} size {5}",
                m.root.name, raw ? "own material " + own.name : "lit",
                ColorUtility.ToHtmlStringRGB(big), shards.Count, kept.Count, m.world.size);
            // Every collider under the root is switched off, not just the one that was struck.
            var cs = m.root.GetComponentsInChildren<Collider>();
            foreach (var r in m.rs) r.enabled = false;
            foreach (var c in cs) c.enabled = false;
            broken.Add(new Broken { rs = m.rs, cs = cs });

            // Cast from 0.2 above the centre after the prop's colliders are off, so the prop
            // itself is not in the way; with no hit the bottom of the bounds is the floor.
            float floor = Combat.StaticCast(m.world.center + Vector3.up * 0.2f, Vector3.down,
                m.world.extents.y + 6f, out RaycastHit gh, 0f) ? gh.point.y : m.world.min.y;
            foreach (var s in kept)
            {
                var w = m.l2w.MultiplyPoint3x4(s.Centre);
                var rel = w - wc;
                // Distance from the centre along each axis divided by that width picks the
                // picture: the top view when the piece lies mostly along ly and above the centre,
                // else the side view if lx outweighs lz, else the back view. With 0.2, 0.4, 0.1
                // for lz, lx, ly the side view wins.
                float u = Mathf.Abs(Vector3.Dot(rel, lz)) / Mathf.Max(0.01f, wz);
                float vv = Mathf.Abs(Vector3.Dot(rel, lx)) / Mathf.Max(0.01f, wx);
                float ww = Mathf.Abs(Vector3.Dot(rel, ly)) / Mathf.Max(0.01f, wy);
                int face = ww >= u && ww >= vv && Vector3.Dot(rel, ly) > 0f ? 2 : (vv > u ? 1 : 0);
                // the facing view first, the next one as a fallback
                var colour = big;
                Color32 px;
                // Up to three pixels away are searched in the facing view, then the next view in
                // turn; failing both, the average colour stays.
                if (Pixel(views[face], w, 3, out px) || Pixel(views[(face + 1) % 3], w, 3, out px))
                    colour = FromPicture(px, raw);
                float shade = 0.94f + 0.1f * (float)rng.NextDouble();
                colour = new Color(colour.r * shade, colour.g * shade, colour.b * shade, 1f);
                var inner = Inner(colour, raw);
                // pieces close to the blow fly with it
                float d = Vector3.Distance(w, point);
                // Falloff radius R = 0.75 * MaxDim + 0.2; hit is 1 within 0.25 R of the blow and 0
                // beyond 1.25 R. For MaxDim 1.2, R = 1.1: full within 0.275, none past 1.375.
                float hit = Mathf.Clamp01(1.25f - d / (0.75f * mx + 0.2f));
                // Near pieces get push along the blow, outward from the hit point and upward, all
                // scaled by hit; far pieces only get the 0.6 random jitter.
                var vel = dn * (3f + 3f * (float)rng.NextDouble()) * Mathf.Sqrt(Mathf.Max(0.4f, size)) * hit
                        + (w - point).normalized * (1f + 2.5f * (float)rng.NextDouble()) * hit
                        + Vector3.up * (0.5f + 2f * (float)rng.NextDouble()) * hit + UnityEngine.Random.insideUnitSphere * 0.6f;
                // Release waits 0.035 to 0.155 seconds, later for pieces farther from the blow,
                // and spin grows with hit.
                Spawn(s, m.l2w, w, colour, inner, raw ? own : null, vel, UnityEngine.Random.insideUnitSphere * (1f + 7f * hit),
                    0.035f + 0.12f * Mathf.Clamp01(d / mx), floor);
            }
            FxLib.Spawn("break_dust", m.world.center, Quaternion.identity,
                Mathf.Clamp(mx * 0.8f, 0.4f, 1.6f), null);
            // Sounds play only when variant 0 is registered; integer Range excludes its upper end,
            // so variants 0 to 2 and 0 to 5 are picked.
            if (Sfx.Has("crater_break_0"))
                Sfx.Play("crater_break_" + UnityEngine.Random.Range(0, 3), m.world.center,
                    0.8f, UnityEngine.Random.Range(1.05f, 1.25f), 6f, 140f, false, null, 0.75f, 0.03f);
            if (Sfx.Has("debris_hit_0"))
                Sfx.Play("debris_hit_" + UnityEngine.Random.Range(0, 6), point,
                    0.6f, UnityEngine.Random.Range(0.8f, 0.95f), 5f, 90f, false, null, 0.75f, 0.03f);
        }

        // a picture's pixels to what the pieces wear: lit pictures are brought to gamma and
        // brightened a touch; vertex colour pictures are used as they are
        private static Color FromPicture(Color c, bool raw)
        {
            // Raw pictures are used unchanged; lit ones are brought to gamma and scaled by 1.12,
            // capped at 1.
            if (raw) return c;
            var g = c.gamma;
            return new Color(Mathf.Min(1, g.r * 1.12f), Mathf.Min(1, g.g * 1.12f), Mathf.Min(1, g.b * 1.12f), 1f);
        }
        /// <summary>
        /// The ground colour is made linear for raw pieces and used as is for lit ones.
        /// </summary>
        private static Color FromGround(Color c, bool raw) { return raw ? c.linear : c; }
        // the inside of a piece: washed toward grey and darkened
        private static Color Inner(Color c, bool raw)
        {
            // Blends 30% toward a grey of the mean brightness, then darkens. For (0.6, 0.3, 0.3):
            // mean 0.4, blend (0.54, 0.326, 0.322), times 0.66 for lit gives about (0.356, 0.215,
            // 0.212); raw pieces are darkened to 0.42 instead.
            float gy = (c.r + c.g + c.b) / 3f;
            var wash = Color.Lerp(c, new Color(gy, gy * 0.97f, gy * 0.93f), 0.3f);
            var or = wash * (raw ? 0.42f : 0.66f);
            return new Color(or.r, or.g, or.b, 1f);
        }

        // a few splinters knocked off the surface at the hit point, coloured from a picture
        // of the prop there, or from the ground
        public static void Chips(Collider c, Vector3 point, Vector3 normal, Vector3 dir, float size, float amount = 1f)
        {
            // A missing normal falls back to facing against the blow.
            if (normal.sqrMagnitude < 0.01f) normal = -dir;
            normal.Normalize();
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            // For size 0.8 and amount 0.6: span = 0.376 * sqrt(0.6), about 0.29, and thickness
            // about 0.13.
            float span = Mathf.Clamp(0.2f + size * 0.22f, 0.22f, 0.8f) * Mathf.Sqrt(Mathf.Clamp(amount, 0.2f, 1.5f));
            float thick = span * 0.45f;
            // The frame's local y is the surface normal, so the box from local y -thick to 0 sits
            // just inside the surface under the hit point.
            var t = Matrix4x4.TRS(point, Quaternion.LookRotation(Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized, normal), Vector3.one);
            var box = new Bounds(new Vector3(0, -thick * 0.5f, 0), new Vector3(span, thick, span));
            // No size limit here, so large props still give a picture for the chips.
            var m = Find(c, false);
            bool raw = false; Material own = null; View pic = null;
            if (m != null)
            {
                raw = RawColours(m.rs, out own);
                // One camera stands 2.5 out along the normal looking into the surface, covering
                // 1.5 times the chip span.
                var views = Pictures(m.rs, point, new Vector3[] { -normal },
                    new Vector3[] { Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.forward },
                    new[] { span * 0.5f * 1.5f }, 1.5f, raw);
                if (views.Count > 0) pic = views[0];
            }
            // The ground colour is always sampled and used for any chip the picture does not
            // cover.
            var colour = GroundColor.Sample(point, normal, Mathf.Max(0.5f, span));
            LastInfo = string.Format("chips on {0}: {1} view={2} ground #{3}",
                m != null ? m.root.name : "-", raw ? "own material " + own.name : "lit",
                pic != null, ColorUtility.ToHtmlStringRGB(colour));
            // For size 0.8 and amount 0.6: (7 + 5.6) * 0.6 = 7.56, so 8 chips, within 4 to 24.
            int pieces = Mathf.Clamp(Mathf.RoundToInt((7f + size * 7f) * Mathf.Clamp(amount, 0.3f, 1.5f)), 4, 24);
            var shards = Fracture.Shatter(box, Vector3.zero, span / 5f, span / 2.6f, span, pieces, rng);
            // The blow reflected off the surface plus the normal; a head-on blow along -normal
            // reflects to the normal and the chips fly straight out.
            var fly = (Vector3.Reflect(dir.sqrMagnitude > 1e-4f ? dir.normalized : -normal, normal) + normal).normalized;
            float floor = Combat.StaticCast(point + normal * 0.3f, Vector3.down, 30f,
                out RaycastHit gh, 0f) ? gh.point.y : point.y - 2f;
            foreach (var s in shards)
            {
                var w = t.MultiplyPoint3x4(s.Centre);
                var colour2 = FromGround(colour, raw);
                Color32 px;
                // Sampling 0.05 out along the normal and up to four pixels away.
                if (pic != null && Pixel(pic, w + normal * 0.05f, 4, out px)) colour2 = FromPicture(px, raw);
                float shade = 0.92f + 0.12f * (float)rng.NextDouble();
                colour2 = new Color(colour2.r * shade, colour2.g * shade, colour2.b * shade, 1f);
                var inner = Inner(colour2, raw);
                var vel = fly * (2.5f + 3.5f * (float)rng.NextDouble()) * Mathf.Sqrt(Mathf.Max(0.4f, size))
                        + UnityEngine.Random.insideUnitSphere * 1.6f
                        + Vector3.up * (float)rng.NextDouble() * 1.5f;
                // Chips have no delay and are freed on the first physics step.
                Spawn(s, t, w, colour2, inner, raw ? own : null, vel,
                    UnityEngine.Random.insideUnitSphere * 9f, 0f, floor);
            }
        }

        // colours are quantised to 24 levels so pieces share one material per colour
        private static Material Lit(Color c)
        {
            // Each channel is rounded to 0..24 and packed into its own 6-bit field; (0.5, 0.25, 1)
            // gives 12, 6, 24 and key 49560.
            int key = (Mathf.RoundToInt(c.r * 24f) << 12) | (Mathf.RoundToInt(c.g * 24f) << 6) | Mathf.RoundToInt(c.b * 24f);
            Material m;
            // A cached material is reused unless it was destroyed.
            if (litMats.TryGetValue(key, out m) && m) return m;
            c = new Color(Mathf.Round(c.r * 24f) / 24f, Mathf.Round(c.g * 24f) / 24f, Mathf.Round(c.b * 24f) / 24f, 1f);
            m = FxMat.Lit(c, null, 0.04f);
            litMats[key] = m;
            return m;
        }

        /// <summary>
        /// Builds one piece object from a fracture piece, using l2w to map its points to the world
        /// around the given position; it is kinematic until PieceLife frees it.
        /// </summary>
        private static void Spawn(Fracture.Piece f, Matrix4x4 l2w, Vector3 at, Color col, Color inner, Material own,
            Vector3 vel, Vector3 spin, float delay, float floorY)
        {
            var mesh = Fracture.Build(f, p => l2w.MultiplyPoint3x4(p), at, col, inner, out float mass);
            // Empty or tiny pieces are dropped and any mesh already built is destroyed.
            if (!mesh || mass < 2e-6f)
            {
                if (mesh) UnityEngine.Object.Destroy(mesh);
                return;
            }
            var go = new GameObject("JJK_piece");
            go.layer = 20;
            go.transform.position = at;
            go.transform.localScale = Vector3.one * 0.965f;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            if (own) mr.sharedMaterial = own;
            else // one sub mesh for the outside colour and one for the inside
            {
                // Triangles whose first vertex has exactly the outside colour go to sub mesh 0
                // with Lit(col); all others go to sub mesh 1 with Lit(inner).
                var tris = mesh.triangles;
                var cs = mesh.colors;
                var pIn = new List<int>(); var pOut = new List<int>();
                for (int t = 0; t < tris.Length; t += 3)
                    (cs[tris[t]] == col ? pIn : pOut).AddRange(new[] { tris[t], tris[t + 1], tris[t + 2] });
                mesh.subMeshCount = 2;
                mesh.SetTriangles(pIn, 0); mesh.SetTriangles(pOut, 1);
                mr.sharedMaterials = new[] { Lit(col), Lit(inner) };
            }
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            var mc = go.AddComponent<MeshCollider>();
            // Unity needs convex mesh colliders on non-kinematic rigidbodies.
            mc.sharedMesh = mesh; mc.convex = true;
            var rb = go.AddComponent<Rigidbody>();
            // A built mass of 0.001 gives 1.6, held between 0.2 and 80.
            rb.mass = Mathf.Clamp(mass * 1600f, 0.2f, 80f);
            rb.drag = 0.05f; rb.angularDrag = 0.35f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.isKinematic = true;
            var life = go.AddComponent<PieceLife>();
            life.mesh = mesh; life.release = delay; life.vel = vel; life.spin = spin; life.floorY = floorY;
            // Lives 18 to 24 seconds of physics time before sinking away.
            life.life = 18f + 6f * UnityEngine.Random.value;
            // while a lifted thing is being built its pieces ride it instead of falling
            // or being cleaned up
            if (holding != null)
            {
                // The piece keeps its world pose on the lifted root, and the huge release and life
                // keep it still and alive until Release resets them.
                go.transform.SetParent(holding.root.transform, true);
                life.release = 1e9f; life.life = 1e9f;
                holding.parts.Add(go);
            }
            pieces.Add(go);
            // Oldest pieces are destroyed until at most MaxPieces remain.
            while (pieces.Count > MaxPieces)
            {
                var o = pieces[0]; pieces.RemoveAt(0);
                if (o) UnityEngine.Object.Destroy(o);
            }
        }

        // a piece waits for its release, flies, and after its life sinks into the ground
        private class PieceLife : MonoBehaviour
        {
            /// <summary>
            /// Each piece owns its mesh, destroyed with it in OnDestroy.
            /// </summary>
            public Mesh mesh;
            public float release, life, floorY;
            public Vector3 vel, spin;
            /// <summary>
            /// Advanced only in FixedUpdate, so both the release and the life checks in Update use
            /// physics time.
            /// </summary>
            private float t;
            private int clacks;
            private float lastClack;
            private bool free;

            private void FixedUpdate()
            {
                t += Time.fixedDeltaTime;
                var rb = GetComponent<Rigidbody>();
                // Freed once: it turns dynamic and takes the stored velocity and spin.
                if (!free && t >= release && rb)
                {
                    free = true; rb.isKinematic = false;
                    rb.velocity = vel; rb.angularVelocity = spin;
                }
                // a piece that sank below the floor is put back on what a downward ray meets
                if (free && rb && !rb.isKinematic && (Time.frameCount & 7) == 0
                    && transform.position.y < floorY - 0.25f
                    && Combat.StaticCast(transform.position + Vector3.up * 2.5f, Vector3.down,
                        2.6f, out RaycastHit fh, 0f) && fh.point.y > transform.position.y + 0.05f)
                { transform.position = fh.point + Vector3.up * 0.05f; rb.isKinematic = true; }
            }

            // a struck piece clacks, at most twice and not on quick rebounds
            private void OnCollisionEnter(Collision col)
            {
                // At most two clacks, at least 0.2 seconds apart, and only for impacts of 2.5 or
                // more.
                if (clacks >= 2 || Time.time - lastClack < 0.2f || col.relativeVelocity.magnitude < 2.5f) return;
                clacks++;
                lastClack = Time.time;
                if (Sfx.Has("debris_hit_0"))
                    Sfx.Play("debris_hit_" + UnityEngine.Random.Range(0, 6), transform.position,
                        0.3f, UnityEngine.Random.Range(0.9f, 1.2f), 4f, 60f, false, null, 0.75f, 0.04f);
            }

            private void Update()
            {
                if (t < life) return;
                var rb = GetComponent<Rigidbody>();
                // After its life the piece freezes and loses its collider so it can sink through
                // the ground at 0.2 per second, then is destroyed 2.5 seconds later.
                if (rb && !rb.isKinematic) { rb.isKinematic = true;
                    var cl = GetComponent<Collider>(); if (cl) cl.enabled = false; }
                transform.position += Vector3.down * 0.2f * Time.deltaTime;
                if (t > life + 2.5f) Destroy(gameObject);
            }

            private void OnDestroy() { if (mesh) UnityEngine.Object.Destroy(mesh); }
        }

        // ---------- lifting ----------
        public static Collider FindLiftable(Vector3 near, float radius)
        {
            // Picks the nearest map collider in the sphere whose small prop measures 0.5 to 2.6
            // and whose bottom is within 1.5 of the ground below its centre, comparing squared
            // centre distances.
            Collider best = null; float bd = float.MaxValue;
            foreach (var c in Physics.OverlapSphere(near, radius, Combat.MapMask, QueryTriggerInteraction.Ignore))
            {
                var m = Find(c, true);
                if (m == null || m.MaxDim < 0.5f || m.MaxDim > 2.6f) continue;
                if (m.world.min.y - Combat.Ground(m.world.center + Vector3.up * 3f).y > 1.5f) continue;
                var d = (m.world.center - near).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        // A lifted thing: the root its pieces ride on and the bounds they came from.
        public class Lifted
        {
            public GameObject root;
            public Bounds box;
            public float Size { get { return Mathf.Max(box.size.x, box.size.y, box.size.z); } }
            /// <summary>
            /// Filled by Spawn while this Lifted is the holding one.
            /// </summary>
            public readonly List<GameObject> parts = new List<GameObject>();
        }

        // breaks the prop from below and keeps its pieces on a lifted root
        public static Lifted Lift(Collider c)
        {
            // Breaks the prop from the bottom centre upward with size 1; its pieces still get
            // velocities and dust and sounds still play, but holding keeps the pieces on the root.
            var m = Find(c, true);
            if (m == null) return null;
            var l = new Lifted { root = new GameObject("JJK_lifted"), box = m.world };
            l.root.transform.position = m.world.center;
            // holding is reset in finally so a throw in Break cannot leave later ordinary pieces
            // riding this root.
            holding = l;
            try
            {
                Break(m, new Vector3(m.world.center.x, m.world.min.y, m.world.center.z), Vector3.up, Vector3.up, 1f);
            }
            finally
            {
                holding = null;
            }
            // With no pieces the root is dropped; the prop itself is already switched off and
            // recorded for RestoreAll.
            if (l.parts.Count == 0)
            {
                UnityEngine.Object.Destroy(l.root);
                return null;
            }
            return l;
        }

        // a box of the given colour cut into pieces, standing on the given point
        public static Lifted Slab(Vector3 at, Vector3 size, Color colour)
        {
            // The box stands on at; fracture starts at its bottom centre with 28 pieces, splinter
            // mx / 6 and row mx / 3, all in world space.
            var box = new Bounds(at + Vector3.up * size.y * 0.5f, size);
            var l = new Lifted { root = new GameObject("JJK_lifted_slab"), box = box };
            l.root.transform.position = box.center;
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            float mx = Mathf.Max(size.x, size.y, size.z);
            var shards = Fracture.Shatter(box, box.center + Vector3.down * size.y * 0.5f, mx / 6f, mx / 3f, mx, 28, rng);
            holding = l;
            try
            {
                foreach (var s in shards)
                {
                    float shade = 0.92f + 0.12f * (float)rng.NextDouble();
                    var col = new Color(colour.r * shade, colour.g * shade, colour.b * shade, 1f);
                    // Shards are already in world space, so identity is passed and the floor is
                    // the standing point's height.
                    Spawn(s, Matrix4x4.identity, s.Centre, col, Inner(col, false), null, Vector3.zero, Vector3.zero, 0f, at.y);
                }
            }
            finally
            {
                holding = null;
            }
            return l;
        }

        // the ground plug a crater leaves: a box in the frame's space cut to the crater's
        // outline and depth, then split into count pieces across its widest parts
        public static Lifted Plug(Transform frame, CraterHole.Outline o, float depth, Color colour, int count)
        {
            // Needs a frame, an outline and a depth over 0.01.
            if (!frame || o == null || depth <= 0.01f) return null;
            float r = o.r;
            // Starts from a box 2.8 r wide reaching from the frame's surface down to 1.2 times
            // depth.
            var piece = Fracture.BoxPiece(new Bounds(new Vector3(0f, -depth * 0.6f, 0f), new Vector3(r * 2.8f, depth * 1.2f, r * 2.8f)));
            float start = UnityEngine.Random.value * Mathf.PI * 2f;
            Fracture.Piece outside, inside;
            // Fourteen planes at evenly spaced angles from a random start each pass through the
            // outline's rim and slope down toward a point on the crater floor at depth; the part
            // inside is kept, and a split with no inside part leaves the piece as it was.
            for (int k = 0; k < 14 && piece != null; k++)
            {
                float ang = start + (k + 0.5f) / 14f * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var rim = dir * o.At(ang);
                // Crossing the rim-to-floor slope with the horizontal tangent gives a normal
                // across the slope, turned outward below.
                var n = Vector3.Cross(dir * o.At(ang) * CraterHole.Floor + Vector3.down * depth - rim,
                    Vector3.Cross(Vector3.up, dir)).normalized;
                if (Vector3.Dot(n, dir) < 0f) n = -n;
                Fracture.Split(piece, n, rim, out outside, out inside);
                if (inside != null) piece = inside;
            }
            // Cut at y = -depth, keeping the part above.
            Fracture.Split(piece, Vector3.down, new Vector3(0f, -depth, 0f), out outside, out inside);
            if (inside != null) piece = inside;
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            float Rn() { return (float)rng.NextDouble(); }
            var parts = new List<Fracture.Piece> { piece };
            // Splits the horizontally widest part with a steep random plane near its centre until
            // count parts exist or 80 tries pass; failed splits still use a try.
            for (int tries = 0; parts.Count < count && tries < 80; tries++)
            {
                int widest = 0; float wd = -1f;
                for (int k = 0; k < parts.Count; k++)
                {
                    var sz = parts[k].Box.size;
                    float across = Mathf.Max(sz.x, sz.z);
                    if (across > wd) { wd = across; widest = k; }
                }
                var p = parts[widest];
                var b = p.Box;
                float yaw = Rn() * Mathf.PI;
                // The normal's height stays within ±0.3 before normalising, so the cuts are steep.
                var n = new Vector3(Mathf.Cos(yaw), (Rn() - 0.5f) * 0.6f, Mathf.Sin(yaw)).normalized;
                var at = b.center + new Vector3((Rn() - 0.5f) * b.size.x * 0.35f, 0f, (Rn() - 0.5f) * b.size.z * 0.35f);
                Fracture.Piece left, right;
                Fracture.Split(p, n, at, out left, out right);
                if (left != null && right != null)
                {
                    parts.RemoveAt(widest);
                    parts.Add(left);
                    parts.Add(right);
                }
            }
            var l2w = frame.localToWorldMatrix;
            // Bounds start at the frame point at half depth and grow over every face vertex in
            // world space.
            var box = new Bounds(frame.TransformPoint(new Vector3(0f, -depth * 0.5f, 0f)), Vector3.zero);
            foreach (var p in parts)
                foreach (var f in p.faces)
                    foreach (var v in f.v) box.Encapsulate(l2w.MultiplyPoint3x4(v));
            var l = new Lifted { root = new GameObject("JJK_lifted_plug"), box = box };
            l.root.transform.position = box.center;
            float floor = frame.position.y;
            // The underside is blended 40% toward a fixed colour and darkened to 88%.
            var under = Color.Lerp(colour, new Color(0.62f, 0.52f, 0.41f), 0.4f) * 0.88f;
            under.a = 1f;
            holding = l;
            try
            {
                foreach (var p in parts)
                {
                    float shade = 0.94f + 0.1f * Rn();
                    var top = new Color(colour.r * shade, colour.g * shade, colour.b * shade, 1f);
                    Spawn(p, l2w, l2w.MultiplyPoint3x4(p.Centre), top,
                        new Color(under.r * shade, under.g * shade, under.b * shade, 1f),
                        null, Vector3.zero, Vector3.zero, 0f, floor);
                }
            }
            finally
            {
                holding = null;
            }
            if (l.parts.Count == 0)
            {
                UnityEngine.Object.Destroy(l.root);
                return null;
            }
            // the inside faces glow faintly
            foreach (var go in l.parts)
            {
                // Each piece's second slot is replaced in its own array by an emissive material
                // glowing at 45% of the inner colour.
                var mr = go ? go.GetComponent<MeshRenderer>() : null;
                if (mr && mr.sharedMaterials.Length >= 2 && mr.sharedMaterials[1])
                {
                    var mats = mr.sharedMaterials;
                    var ic = mats[1].color;
                    mats[1] = FxMat.Emissive(ic, new Color(ic.r * 0.45f, ic.g * 0.45f, ic.b * 0.45f, 1f));
                    mr.sharedMaterials = mats;
                }
            }
            return l;
        }

        // lets a lifted thing's pieces go with the given velocity
        public static void Release(Lifted l, Vector3 velocity, float floorY)
        {
            // Each piece is unparented keeping its world pose and set to release on the next
            // physics step with the given velocity, jittered by up to 30% of its speed; its life
            // restarts and the root is destroyed only after the pieces left it.
            if (l == null) return;
            foreach (var go in l.parts)
            {
                if (!go) continue;
                go.transform.SetParent(null, true);
                var life = go.GetComponent<PieceLife>();
                if (life)
                {
                    life.release = 0f;
                    life.life = 18f + 6f * UnityEngine.Random.value;
                    life.vel = velocity + UnityEngine.Random.insideUnitSphere * velocity.magnitude * 0.3f;
                    life.spin = UnityEngine.Random.insideUnitSphere * 9f;
                    life.floorY = floorY;
                }
            }
            if (l.root) UnityEngine.Object.Destroy(l.root);
        }

        // brings every broken prop back and clears all pieces
        public static void RestoreAll()
        {
            // Props come back and damage is cleared so they need full damage to break again; all
            // tracked pieces, held ones included, are destroyed.
            foreach (var b in broken)
            {
                if (b.rs != null)
                    foreach (var r in b.rs)
                        if (r) r.enabled = true;
                if (b.cs != null)
                    foreach (var c in b.cs)
                        if (c) c.enabled = true;
            }
            broken.Clear();
            taken.Clear();
            foreach (var o in pieces)
                if (o) UnityEngine.Object.Destroy(o);
            pieces.Clear();
        }
    }
}
