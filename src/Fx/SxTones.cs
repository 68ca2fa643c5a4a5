/*
 * Supplies the shared look of the special effects: colour tones, procedurally drawn glyph
 * textures, cached procedural meshes and small helpers for making effect objects. Textures and
 * meshes are built lazily on first request and then held in static fields or a keyed dictionary,
 * so later callers reuse the same instance. Each cache re-creates its asset when Unity reports the
 * stored object destroyed. SxK gives every object it creates the same name prefix and layer, and
 * most of its members forward straight to the Nr, Sn and Ss helper classes, so moves can stay
 * inside this namespace.
 */
using UnityEngine;

namespace NR.Fx
{
    /// Special effects' palette. The ninja skill runtimes already carry tones for
    /// gold and purple — reuse them rather than inventing a second gold.
    public static class SxTones
    {
        /// <summary>
        /// These aliases take whatever the other palettes hold when this class is first
        /// initialised, so a change there shows up here as well.
        /// </summary>
        public static readonly NrTone Gold   = SnTones.Gold;
        public static readonly NrTone Purple = SsTones.Susanoo;
        public static readonly NrTone Ripple = SsTones.Ripple;
        public static readonly NrTone Bolt   = SsTones.ChidoriSp;
        public static readonly NrTone Sky    = SsTones.Kirin;
        public static readonly NrTone Ixrora  = SsTones.Ixrora;
        public static readonly NrTone Beast  = SnTones.Beast;
        public static readonly NrTone Wind   = SnTones.Blade;

        // Trios nobody else uses.
        public static readonly NrTone Black  = new NrTone("FF3A22", "A01020", "24090C", 1.6f);
        public static readonly NrTone Storm  = new NrTone("FFFFFF", "6E9CFF", "2335B0", 2.4f);
        public static readonly NrTone Fused  = new NrTone("FFFFFF", "FFC23A", "8A3CE8", 1.8f);
        public static readonly NrTone Moon   = new NrTone("FFFFFF", "DCD6FF", "6A58C8", 1.7f);
        public static readonly NrTone Sun    = new NrTone("FFFFFF", "FFD040", "F06A10", 1.9f);
    }

    /// Glyph textures, generated procedurally: a sun and a crescent moon, banded
    /// by distance from the silhouette's edge.
    public static class SxTex
    {
        /// <summary>
        /// Both are null until first read. The property checks use Unity's overloaded null test, so
        /// a texture that has been destroyed is drawn again on the next read.
        /// </summary>
        static Texture2D sun, moon;

        /// <summary>
        /// The predicate receives pixel-centre coordinates in [-1,1]. It marks a core disc of
        /// radius 0.30, a ring from 0.39 to 0.49 and eight tapered rays beyond 0.55. The two band
        /// widths are fractions of the texture size.
        /// </summary>
        public static Texture2D Sun => sun != null ? sun : sun = Bands("sxfx_sun", 256, (u, v) =>
        {
            float r = Mathf.Sqrt(u * u + v * v), th = Mathf.Atan2(v, u);
            if (r < 0.30f) return true;                        // core
            if (r > 0.39f && r < 0.49f) return true;           // ring
            const float step = Mathf.PI * 2f / 8f;
            // d is the angle from the nearest ray centre, in [-π/8, π/8). The sector index picks
            // alternate rays to stop at 0.8 instead of 0.98. For example, th = 0 gives floor(0.5)
            // = 0, an even sector, so a long ray. th = π/4 gives floor(1.5) = 1, an odd sector, so
            // a short ray.
            float d = Mathf.Repeat(th + step * 0.5f, step) - step * 0.5f, th2 = 0.98f;
            if (Mathf.FloorToInt(Mathf.Repeat(th + step * 0.5f, Mathf.PI * 2f) / step) % 2 != 0) th2 = 0.8f;
            // The ray's angular half-width shrinks linearly from 0.2 rad at r = 0.55 to zero at
            // its tip. For a long ray at r = 0.765 it is 0.2·(1 − 0.215/0.43) = 0.1.
            if (r > 0.55f && r < th2) { float half = 0.2f * (1 - (r - 0.55f) / (th2 - 0.55f)); if (Mathf.Abs(d) < half) return true; }
            return false;
        }, 0.025f, 0.06f);

        public static Texture2D Moon => moon != null ? moon : moon = Bands("sxfx_moon", 256, (u, v) =>
        {
            // The crescent is the disc of radius 0.84 with a disc of radius 0.70, centred at
            // (0.34, 0.16), removed. What remains lies on the side away from that offset.
            float r = Mathf.Sqrt(u * u + v * v), r2 = Mathf.Sqrt((u - 0.34f) * (u - 0.34f) + (v - 0.16f) * (v - 0.16f));
            return r < 0.84f && r2 > 0.70f;
        }, 0.025f, 0.06f);

        /// <summary>
        /// Draws the predicate into an n×n mask, measures each inside pixel's distance to the
        /// silhouette edge and turns that distance into three alpha levels on a white texture.
        /// </summary>
        static Texture2D Bands(string name, int n, System.Func<float, float, bool> inside, float d1, float d2)
        {
            // Pixel centres map to [-1,1]; with n = 256, x = 0 samples at 0.5/256·2 − 1 ≈ −0.996.
            var shape = new bool[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    shape[y * n + x] = inside((x + .5f) / n * 2 - 1, (y + .5f) / n * 2 - 1);
            var d = new float[n * n];
            // Outside pixels start at distance 0 and inside pixels at 1e6, which stands in for
            // "not yet reached" before the two sweeps below.
            for (int i = 0; i < d.Length; i++) d[i] = shape[i] ? 1e6f : 0f;
            // The forward sweep of a two-pass chamfer distance transform takes the left, upper and
            // two upper-diagonal neighbours. Straight steps cost 1 and diagonal steps cost 1.4142
            // (≈√2). A missing neighbour at the image border counts as distance 1, so shapes that
            // touch the border get banded there too.
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // Outside pixels stay at 0 and are the seeds the distances grow from.
                int i = y * n + x; if (d[i] == 0f) continue;
                float v = d[i];
                v = Mathf.Min(v, x > 0 ? d[i - 1] + 1 : 1f);
                v = Mathf.Min(v, y > 0 ? d[i - n] + 1 : 1f);
                if (x > 0 && y > 0) v = Mathf.Min(v, d[i - n - 1] + 1.4142f);
                if (x < n - 1 && y > 0) v = Mathf.Min(v, d[i - n + 1] + 1.4142f);
                d[i] = v;
            }
            // The backward sweep uses the mirrored neighbours. After both sweeps every inside
            // pixel holds an approximate distance, in pixels, to the nearest outside pixel or
            // border.
            for (int y = n - 1; y >= 0; y--) for (int x = n - 1; x >= 0; x--)
            {
                int i = y * n + x; if (d[i] == 0f) continue;
                float v = d[i];
                v = Mathf.Min(v, x < n - 1 ? d[i + 1] + 1 : 1f);
                v = Mathf.Min(v, y < n - 1 ? d[i + n] + 1 : 1f);
                if (x < n - 1 && y < n - 1) v = Mathf.Min(v, d[i + n + 1] + 1.4142f);
                if (x > 0 && y < n - 1) v = Mathf.Min(v, d[i + n - 1] + 1.4142f);
                d[i] = v;
            }
            // The texture is mipmapped and clamped so edge texels do not wrap into the opposite
            // side when sampled.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = name };
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            var px = new Color32[n * n];
            // The thresholds are in pixels. With n = 256, d1 = 0.025 gives 6.4 and d2 = 0.06 gives
            // 15.36. Inside pixels closer to the edge than 6.4 px get alpha 0.40, those below
            // 15.36 px get 0.70, and deeper ones get 1.
            float e1 = d1 * n, e2 = d2 * n;
            for (int i = 0; i < px.Length; i++)
            {
                float a = !shape[i] ? 0f : d[i] < e1 ? 0.40f : d[i] < e2 ? 0.70f : 1f;
                // The colour is always white and only alpha varies. The byte cast truncates, so
                // 0.40 → 102, 0.70 → 178 and 1 → 255.
                px[i] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            t.SetPixels32(px);
            // Apply(true, true) rebuilds the mipmaps and marks the texture no longer readable, so
            // the pixels cannot be read back or edited afterwards.
            t.Apply(true, true);
            Object.DontDestroyOnLoad(t);
            return t;
        }
    }

    /// Procedural meshes, cached by key.
    public static class SxMesh
    {
        /// <summary>
        /// Mesh cache keyed by a string built from the recipe's inputs. Get calls make only when
        /// the key is absent or its mesh has been destroyed.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Mesh> cache = new System.Collections.Generic.Dictionary<string, Mesh>();
        static Mesh Get(string key, System.Func<Mesh> make)
        {
            if (cache.TryGetValue(key, out var m) && m) return m;
            m = make();
            m.name = "JJK_sxfx_" + key;
            Object.DontDestroyOnLoad(m);
            return cache[key] = m;
        }

        /// One sweep of the blade: a crescent in the XY plane, unit long along X,
        /// widest at its middle. Width lives in transform scale.
        public static Mesh Stroke(NrTone tone)
        {
            // The key holds only the RGB hex of the three colours. Tones that match in those
            // colours share one mesh, whatever their alpha or other fields.
            return Get("stroke" + ColorUtility.ToHtmlStringRGB(tone.core) + ColorUtility.ToHtmlStringRGB(tone.body) + ColorUtility.ToHtmlStringRGB(tone.dark), () =>
            {
                var b = new MdBuild { ambient = 1, direct = 0 };
                // Across the slab the brightness runs core → body → dark, so one
                // mesh carries all three bands at once.
                float[] across = { 0f, 0.28f, 0.66f, 1f };
                var cols = new[] { tone.core, tone.body, tone.dark };
                const int seg = 24;
                for (int k = 0; k < seg; k++)
                {
                    // The strip runs along X from −0.5 to 0.5 in 24 slices. Its half-width is
                    // 0.5·sin(πu)^0.65, which is zero at both ends and 0.5 at the centre. At u =
                    // 0.25 it is 0.5·0.707^0.65 ≈ 0.40.
                    float u0 = k / (float)seg, u1 = (k + 1) / (float)seg;
                    float a0 = u0 - 0.5f, a1 = u1 - 0.5f;
                    float r0 = 0.5f * Mathf.Pow(Mathf.Sin(Mathf.PI * u0), 0.65f);
                    float r1 = 0.5f * Mathf.Pow(Mathf.Sin(Mathf.PI * u1), 0.65f);
                    // Each band covers a fraction of the half-width: core 0–0.28, body 0.28–0.66
                    // and dark 0.66–1. Each is emitted once above and once below the axis, and the
                    // lower copy reverses its vertex order so that both halves face the same way.
                    for (int bnd = 0; bnd < 3; bnd++)
                        for (int side = -1; side <= 1; side += 2)
                        {
                            float o0 = across[bnd] * r0 * side, o1 = across[bnd + 1] * r0 * side;
                            float p0 = across[bnd] * r1 * side, p1 = across[bnd + 1] * r1 * side;
                            var x0 = new Vector3(a0, o0, 0); var x1 = new Vector3(a1, p0, 0);
                            var y1 = new Vector3(a1, p1, 0); var y0 = new Vector3(a0, o1, 0);
                            if (side > 0) b.Quad(x0, x1, y1, y0, cols[bnd]);
                            else          b.Quad(x0, y0, y1, x1, cols[bnd]);
                        }
                }
                return b.Make("stroke");
            });
        }

        /// A crown: a low ring wall with a spike standing on each of its ten
        /// segments, the forward ones tallest. Points +Z. Built twice, the inner
        /// copy slightly larger and facing inward in `rim`.
        public static Mesh Crown(Color face, Color rim)
        {
            return Get("crown" + ColorUtility.ToHtmlStringRGB(face) + ColorUtility.ToHtmlStringRGB(rim), () =>
            {
                var b = new SsBuild();
                // The inner copy is pushed out 0.035 and emitted with reversed winding, so it is
                // seen from inside the ring.
                Wheel(0f, face, false, b);    // outside
                Wheel(0.035f, rim, true, b);  // inside
                return b.Make("crown");
            });
        }
        /// <summary>
        /// Ten segments around Y. Angles are measured from +Z using sin for X, so segment 0 starts
        /// at +Z. The wall spans y = −g to 0.22 + g at radius 0.5 + g.
        /// </summary>
        static void Wheel(float g, Color col, bool inside, SsBuild b)
        {
            const int seg = 10;
            for (int i = 0; i < seg; i++)
            {
                float a0 = i / (float)seg * Mathf.PI * 2, a1 = (i + 1) / (float)seg * Mathf.PI * 2;
                float mid = (a0 + a1) * .5f;
                var rr = 0.5f + g;
                var p0 = new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0)); var p1 = new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1)); var pm = new Vector3(Mathf.Sin(mid), 0, Mathf.Cos(mid));
                var q0 = p0 * rr - Vector3.up * g; var q1 = p1 * rr - Vector3.up * g;
                var qr = p0 * rr + Vector3.up * (0.22f + g); var qs = p1 * rr + Vector3.up * (0.22f + g);
                Tri(q0, qr, qs, b, inside, col); Tri(q0, qs, q1, b, inside, col);
                // A spike on top of each segment, leaning outward; the forward ones
                // stand tallest.
                float fwd = Mathf.Cos(mid);
                // Segment midpoints fall at 18°, 54°, 90° and so on from +Z. Only the two at 18°
                // and 342° have cos > 0.9 and get height 1.05. The one at 54° gets 0.42 +
                // 0.18·0.588 ≈ 0.53, and every rear segment gets 0.42. The inner copy adds 2g =
                // 0.07.
                float hh = (fwd > 0.9f ? 1.05f : 0.42f + 0.18f * Mathf.Max(0, fwd)) + g * 2;
                // The apex sits outward by 0.12 plus a tenth of its height. The three triangles
                // after the first close the spike against a base edge pulled 0.07 toward the
                // centre, which gives it some thickness.
                var apex = pm * (rr + 0.12f + hh * 0.10f) + Vector3.up * (0.22f + hh);
                var thick = pm * 0.07f;
                Tri(qr, apex, qs, b, inside, col);
                Tri(qr - thick, qs - thick, apex, b, inside, col);
                Tri(qr, qr - thick, apex, b, inside, col);
                Tri(qs, apex, qs - thick, b, inside, col);
            }
        }
        static void Tri(Vector3 x, Vector3 y, Vector3 z, SsBuild b, bool inside, Color col)
        {
            // Reversing the vertex order flips the face direction for the inward copy.
            if (inside) b.Tri(x, z, y, col); else b.Tri(x, y, z, col);
        }

        /// <summary>A curved plate: a 6 × 3 grid on a cylinder section spanning
        /// `arc` degrees, the middle columns in `ridge`. A second shell facing
        /// inward carries `rim`.</summary>
        public static Mesh Plate(Color face, Color ridge, Color rim, float arc)
            => Get("plate" + ColorUtility.ToHtmlStringRGB(face) + ColorUtility.ToHtmlStringRGB(ridge) + ColorUtility.ToHtmlStringRGB(rim) + arc.ToString("0"), () =>
            {
                // The arc enters the key rounded to whole degrees. Arcs of 29.6 and 30.4 both give
                // "30" and share whichever mesh was built first.
                var b = new SsBuild();
                Shell(0f, false, b, face, ridge, rim, arc);
                Shell(0.04f, true, b, face, ridge, rim, arc);   // a second shell, facing inward
                return b.Make("plate");
            });

        static void Shell(float g, bool inside, SsBuild b, Color face, Color ridge, Color rim, float arc)
        {
            const int cols = 6, rows = 3;
            float half = arc * 0.5f * Mathf.Deg2Rad;
            // R is chosen so that R·sin(half) = 0.5, which makes the plate one unit wide. An arc
            // of 60 gives half = 0.524 and R = 1. Below about 23° the sine floor of 0.2 takes
            // over: an arc of 10 gives R = 2.5 and a width of only about 0.44. The half-angle is
            // capped at 1.5 rad.
            float R = 0.5f / Mathf.Max(0.2f, Mathf.Sin(Mathf.Min(half, 1.5f)));
            for (int i = 0; i < cols; i++)
                for (int k = 0; k < rows; k++)
                {
                    // Of the six columns, the middle two (2 and 3) take the ridge colour on the
                    // outer shell. Every inner-shell face uses the rim colour.
                    var col = inside ? rim : (i == 2 || i == 3) ? ridge : face;
                    var p = Pt(i, k); var q = Pt(i, k + 1); var r = Pt(i + 1, k + 1); var s = Pt(i + 1, k);
                    Air(p, q, r, b, inside, col); Air(p, r, s, b, inside, col);
                }
            // A back layer set 0.12 behind, wound the other way.
            for (int i = 0; i < cols; i++)
                for (int k = 0; k < rows; k++)
                {
                    // The back layer sits 0.12 toward −Z and is wound the other way, so it faces
                    // backward. It uses the face or rim colour and never the ridge colour.
                    var off = new Vector3(0, 0, -0.12f);
                    Air(Pt(i, k) + off, Pt(i + 1, k + 1) + off, Pt(i, k + 1) + off, b, inside, inside ? rim : face);
                    Air(Pt(i, k) + off, Pt(i + 1, k) + off, Pt(i + 1, k + 1) + off, b, inside, inside ? rim : face);
                }
            Vector3 Pt(int i, int k)
            {
                float a = Mathf.Lerp(-half, half, i / (float)cols);
                float y = Mathf.Lerp(-0.5f, 0.5f, k / (float)rows);
                // Surfaces bulge outward by 8% at mid-height, where cos(0) = 1, and not at all at
                // the top and bottom edges, where cos(±π/2) = 0. The centre vertex line (i = 3)
                // bulges a further 6% to form a crease. Subtracting R moves the curved surface to
                // near the origin.
                float lift = 1 + 0.08f * Mathf.Cos(y * Mathf.PI) + (i == cols / 2 ? 0.06f : 0);
                float rr = R * lift + g;
                return new Vector3(Mathf.Sin(a) * rr, y * (1 + g), Mathf.Cos(a) * rr - R);
            }
        }

        static void Air(Vector3 x, Vector3 y, Vector3 z, SsBuild b, bool inside, Color col)
        {
            if (inside) b.Tri(x, z, y, col); else b.Tri(x, y, z, col);
        }
    }

    /// Small things shared by several moves.
    public static class SxK
    {
        /// <summary>
        /// This prefix matches the one SxMesh uses for mesh names.
        /// </summary>
        public const string Prefix = "JJK_sxfx_";

        /// A dormant effect root, inactive until started.
        public static GameObject Root(string name, Vector3 pos, Quaternion rot)
        {
            // Layer 2 is Unity's built-in Ignore Raycast layer. The root starts inactive so
            // callers can add components before any of them run.
            var g = new GameObject(Prefix + name); g.SetActive(false); g.layer = 2;
            g.transform.SetPositionAndRotation(pos, rot);
            return g;
        }
        public static GameObject Root(string name, Vector3 pos) => Root(name, pos, Quaternion.identity);

        /// A live object, active at once.
        public static GameObject Live(string name, Vector3 pos)
            => new GameObject(Prefix + name) { layer = 2, transform = { position = pos } };

        public static Vector3 Ground(Vector3 p) => NrK.Ground(p, out _);
        public static Vector3 Ground(Vector3 p, out Vector3 n) => NrK.Ground(p, out n);
        public static Vector3 GroundFar(Vector3 p, float above = 40f) => SsK.GroundFar(p, above);
        public static void Shake(Vector3 at, float amount) => NrK.Shake(at, amount);

        /// <summary>Flatten a direction onto the floor, with a fallback when it has none.</summary>
        public static Vector3 Flat(Vector3 v, Vector3 fallback)
        {
            // Only the horizontal part is kept. Below a horizontal length of 0.001 (squared 1e-6),
            // the fallback is returned exactly as given, without normalising. For example, (0, 5,
            // 0) returns the fallback.
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : fallback;
        }

        /// True when the point is within range of the main camera, or when there
        /// is no camera.
        public static bool Near(Vector3 at, float range)
        {
            var cam = CamUtil.Main;
            // Squared distances avoid a square root. With no camera the check passes, so effects
            // still play.
            return cam == null || (cam.transform.position - at).sqrMagnitude < range * range;
        }

        /// A short black frame followed by a white flash — the "impact frame"
        /// the eye reads as weight.
        public static void ImpactFrame(Vector3 at, float range, float black = 0.06f, float white = 0.07f, float fade = 0.12f)
        {
            // Gated by the global impact-frame switch and by camera distance. The black frame
            // starts at once. A driver object then lives for black + white + fade + 0.2 s (0.45 s
            // with the defaults) and fires the white flash after black seconds. A failure in the
            // flash is swallowed, and any other failure is logged as a warning.
            if (!SxFx.ImpactFrames || !Near(at, range)) return;
            try
            {
                ScreenFx.ImpactFrame(black, false);
                var g = Live("impact_frame", at);
                var d = NrK.Driver(g); d.unscaled = true; d.life = black + white + fade + 0.2f;
                NrK.At(g, black, () => { try { ScreenFx.Flash(Color.white, white, fade); } catch { } });
            }
            catch (System.Exception e) { NRPlugin.Log.LogWarning("sxfx impact frame: " + e.Message); }
        }

        public static void Blind(Vector3 at, float range, Color c, float hold, float fade)
        {
            // One implementation, in SsK.
            SsK.Blind(at, range, c, hold, fade);
        }

        // Re-exports of the NR.Fx set, for moves written against this namespace.
        public static void GroundRing(Transform tr, Vector3 local, float diameter, float life, NrTone tone, float hdr = 1.6f, bool thin = true)
            => SnK.GroundRing(tr, local, diameter, life, tone, hdr, thin);
        /// <summary>
        /// Forwards unchanged to SsK.Star; the same holds for Shell below.
        /// </summary>
        public static void Star(Transform tr, Vector3 local, float size, float life, Color c, float hdr = 2.8f, bool eight = true, float delay = 0f)
            => SsK.Star(tr, local, size, life, c, hdr, eight, delay);
        public static void Shell(Transform tr, Vector3 local, float size, float life, Color c, float hdr = 1.3f, float delay = 0f)
            => SsK.Shell(tr, local, size, life, c, hdr, delay);
        /// <summary>
        /// Forwards to SnK.Flames under a different name, with the same argument order.
        /// </summary>
        public static NrP Lumps(Transform tr, string name, int n, float r, float speedMin, float speedMax, float sizeMin, float sizeMax, NrTone tone, float hdr = 1.6f, float lifeMin = 0.35f, float lifeMax = 0.7f)
            => SnK.Flames(tr, name, n, r, speedMin, speedMax, sizeMin, sizeMax, tone, hdr, lifeMin, lifeMax);

        /// <summary>Thin trailed slivers bursting outward.</summary>
        public static NrP Rays(Transform tr, string name, int n, float speed, float size, NrTone tone, float life = 0.35f, float hdr = 2.4f)
            => new NrP(tr, name).Life(life * 0.6f, life).Speed(speed * 0.6f, speed).Size(size * 0.6f, size).Burst(n)
                .Sphere(0.2f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, hdr, true)).Color(tone.core, tone.body).SizeOver(NrCurves.Shrink)
                .Drag(0.15f).Trail(0.35f, NrCurves.Taper, NrMat.Flat(hdr * 0.75f, true));

        public static void Cracks(Vector3 at, float r0, float len, int count, float life) => SnK.Cracks(at, r0, len, count, life);
        public static ParticleSystem[] Black(Transform tr, string name, bool tongue, System.Func<NrP, NrP> recipe)
            => SsK.Black(tr, name, tongue, recipe);
        /// <summary>Purple as a tongue of flame.</summary>
        public static ParticleSystem[] Purple(Transform tr, string name, System.Func<NrP, NrP> recipe)
            => SsK.Twin(tr, name, true, SxTones.Purple.body, SxTones.Purple.dark, 1.3f, 0.1f, recipe, 1.2f);
        /// <summary>
        /// Same call as Purple but with the gold body and dark colours and slightly larger numeric
        /// arguments (1.45 and 1.25 instead of 1.3 and 1.2).
        /// </summary>
        public static ParticleSystem[] GoldTongues(Transform tr, string name, System.Func<NrP, NrP> recipe)
            => SsK.Twin(tr, name, true, SxTones.Gold.body, SxTones.Gold.dark, 1.45f, 0.1f, recipe, 1.25f);
        /// <summary>
        /// Forwards to SnDebris.Throw; the ground point is passed as given, without looking up the
        /// ground first.
        /// </summary>
        public static void Debris(Vector3 ground, float radius, int count, float up, float outward, float hang, float size)
            => SnDebris.Throw(ground, radius, count, up, outward, hang, size);
        public static void At(GameObject root, float at, System.Action a) => NrK.At(root, at, a);
        /// <summary>
        /// Forwards to NrK.Go and returns what it returns; SxRising.Drop uses it with a two-second
        /// life on an inactive root.
        /// </summary>
        public static GameObject Go(GameObject root, float life) => NrK.Go(root, life);
    }
}
