using System;
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
/// <summary>
/// Procedural textures: rings, ripples, a leaf and the Rinne-Sharingan iris.
/// Each is built once and cached.
/// </summary>
public static class MdTex
{
    private static Texture2D ring, ring2, rinne, leaf, thin;

    /// <summary>A single thin ring near the edge, brightening outwards.</summary>
    public static Texture2D RingThin => thin ? thin : (thin = NrTex.Make(256, 256, (x, y) =>
    {
        float r = R(x, y);
        // Opaque only in the band 0.445–0.5 from the centre, in texture space. Alpha climbs from
        // 0.3 at the inner edge to full at 0.497, so the ring is brightest at its rim.
        if (r > 0.5f || r < 0.445f) return 0f;
        return Mathf.Lerp(0.30f, 1f, Mathf.InverseLerp(0.445f, 0.497f, r));
    }, "mdfx_ringthin", TextureWrapMode.Clamp));

    public static Texture2D Ring => ring ? ring : (ring = NrTex.Make(128, 128, (x, y) =>
    {
        float r = R(x, y);
        if (r > 0.5f || r < 0.37f) return 0f;
        return Mathf.Lerp(0.30f, 1f, Mathf.InverseLerp(0.37f, 0.495f, r));
    }, "mdfx_ring", TextureWrapMode.Clamp));

    /// <summary>
    /// Three rings at increasing radii, each fading from its centre line.
    /// </summary>
    public static Texture2D Ripple => ring2 ? ring2 : (ring2 = NrTex.Make(256, 256, (x, y) =>
    {
        // Doubled so that r runs 0 to 1 from the centre to the edge of the square. The ring radii
        // and widths below are fractions of that.
        float r = R(x, y) * 2f;
        if (r > 1f) return 0f;
        float a = 0f;
        float[] radii = { 0.36f, 0.62f, 0.90f };
        float[] width = { 0.050f, 0.055f, 0.080f };
        for (int i = 0; i < 3; i++)
        {
            float d = Mathf.Abs(r - radii[i]);
            // Rings that overlap keep the larger alpha rather than adding together. Each falls
            // from 1 on its centre line to 0.3 at its width.
            if (d < width[i]) a = Mathf.Max(a, Mathf.Lerp(1f, 0.3f, d / width[i]));
        }
        return a;
    }, "mdfx_ripple", TextureWrapMode.Clamp));

    /// <summary>
    /// A pointed leaf in the unit square, widest in the middle.
    /// </summary>
    public static Texture2D Leaf => leaf ? leaf : (leaf = NrTex.Make(64, 64, (x, y) =>
    {
        // half-width at height y, bulging in the middle; tip at the bottom
        float u = (x - 0.5f) * 2f;             // -1..1 across
        float v = (y - 0.5f) * 2f;             // -1 bottom tip .. 1 top
        // A half-ellipse profile that is 0.55 wide at v=0 and zero at both v=±1.
        float half = 0.55f * Mathf.Sqrt(Mathf.Max(0f, 1f - v * v));
        // The factor (1-0.25v) widens the lower half and narrows the upper half. Example: at
        // v=-0.5 the limit is 0.476*1.125≈0.536, and at v=0.5 it is ≈0.357.
        bool inside = Mathf.Abs(u) < half * (1f - 0.25f * v);
        return inside ? 1f : 0f;
    }, "mdfx_leaf", TextureWrapMode.Clamp));

    /// <summary>A Rinne-Sharingan iris: red ground, four grooves, three ink tomoe
    /// on each of the outer three grooves, a black pupil. 512×512 with mipmaps.</summary>
    public static Texture2D RinneSharingan
    {
        get
        {
            if (rinne) return rinne;
            int N = 512;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "mdfx_rinne" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[N * N];
            var tone = MdTones.Red;
            var top = NrK.Hex("FF3346");          // bright toward the centre
            var mid = tone.body;
            var bot = NrK.Hex("A30A1E");          // dark toward the rim
            var pupil = NrK.Hex("1A0306");
            float[] groove = { 0.16f, 0.37f, 0.60f, 0.83f };
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // Pixel centres are mapped to -1..1, so r reaches 1 at the middle of each edge.
                // The corners, where r is about 1.41, fall in the darkened rim band.
                float u = (x + 0.5f) / N * 2f - 1f;
                float v = (y + 0.5f) / N * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                float ang = Mathf.Atan2(v, u);
                Color c = r < 0.5f ? Color.Lerp(top, mid, r / 0.5f)
                                   : Color.Lerp(mid, bot, (r - 0.5f) / 0.5f);
                foreach (var gr in groove)
                    if (Mathf.Abs(r - gr * (1f + 0.008f * Mathf.Sin(ang * 6f))) < 0.011f + 0.004f * gr)
                        c = Color.Lerp(c, pupil, 0.85f);
                // The pupil and the tomoe simply overwrite the colour, so their order after the
                // groove blend matters.
                if (r < 0.075f) c = pupil;                   // the pupil
                if (r > 0.985f) c = Color.Lerp(c, pupil, 0.7f);
                // three tomoe orbiting at three radii, 120° apart
                for (int i = 1; i < 4; i++)
                    for (int k = 0; k < 3; k++)
                        if (Tomoe(u, v, groove[i], k * Mathf.PI * 2f / 3f + i * 0.55f + 0.3f,
                                  0.055f + 0.012f * i)) c = pupil;
                px[y * N + x] = c;
            }
            tex.SetPixels32(px);
            // The first true builds mipmaps. The second makes the texture unreadable and frees the
            // CPU copy, so GetPixels is unavailable afterwards.
            tex.Apply(true, true);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return rinne = tex;
        }
    }

    // one tomoe: a head disc and a tail that thins as it sweeps around
    static bool Tomoe(float u, float v, float rr, float ta, float s)
    {
        var head = new Vector2(Mathf.Cos(ta), Mathf.Sin(ta)) * rr;
        var p = new Vector2(u, v);
        if ((p - head).sqrMagnitude < s * s) return true;
        float pa = Mathf.Atan2(v, u);
        float pr = p.magnitude;
        float da = Mathf.DeltaAngle(ta * Mathf.Rad2Deg, pa * Mathf.Rad2Deg) * Mathf.Deg2Rad;
        // the tail lags the head by `span` radians and thins towards the trailing end
        float span = s * 2.6f / Mathf.Max(0.05f, rr);
        // A tail point must lie behind the head (negative delta angle) and within the span.
        // DeltaAngle wraps the difference to -180..180 degrees first.
        if (da > 0 || da < -span) return false;
        float along = -da / span;                        // 0 at head, 1 at tail
        float width = s * (1f - along) * 0.95f;
        float atR = rr + s * 0.35f * along;              // slightly outside the groove
        return Mathf.Abs(pr - atR) < width;
    }

    static float R(float x, float y)
        => Mathf.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f));
}

/// <summary>
/// Constructed things: one mesh, its triangles split by submesh, its corners
/// coloured with baked sun light.
/// </summary>
public class MdBuild
{
    public readonly List<Vector3> v = new();
    public readonly List<Color> c = new();
    public readonly List<int>[] t = { new(), new(), new() };

    // The baked sun: a high ambient floor and a modest direct term.
    public Vector3 sun = new Vector3(0.3f, 0.8f, 0.4f).normalized;
    public float ambient = 0.50f, direct = 0.55f;

    public MdBuild() { }
    /// <summary>
    /// A near-zero sun vector would normalise to garbage, so it is replaced by the default
    /// direction instead.
    /// </summary>
    public MdBuild(Vector3 sunLocal) => sun = sunLocal.sqrMagnitude > 1e-4f ? sunLocal.normalized : sun;

    public Color Lit(Color baseCol, Vector3 n)
    {
        // Brightness is ambient, plus direct times N·L, plus a small bonus for faces turned
        // upward. With the defaults, a face looking straight at the sun gets 0.5+0.55+0.08·n.y,
        // which is above 1.
        float k = ambient + direct * Mathf.Max(0f, Vector3.Dot(n, sun)) + 0.08f * Mathf.Clamp01(n.y);
        // vertex colour is stored linear
        var lin = baseCol.linear;
        return new Color(lin.r * k, lin.g * k, lin.b * k, 1);
    }

    /// <summary>Flat-shaded triangle, so the low-poly facets read on purpose.</summary>
    public void Tri(Vector3 a, Vector3 b, Vector3 cc, Color col, int sub = 0, bool shade = true)
    {
        var n = Vector3.Cross(b - a, cc - a);
        // Degenerate triangles of almost zero area are dropped, so vertex count stays a multiple
        // of three.
        if (n.sqrMagnitude < 1e-12f) return;
        n.Normalize();
        // Colours go in as linear either way. Unshaded triangles still pass through .linear.
        var cc2 = shade ? Lit(col, n) : col.linear;
        int i = v.Count;
        v.Add(a); v.Add(b); v.Add(cc);
        c.Add(cc2); c.Add(cc2); c.Add(cc2);
        t[sub].Add(i); t[sub].Add(i + 1); t[sub].Add(i + 2);
    }

    public void Quad(Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Color col, int sub = 0, bool shade = true)
    {
        Tri(a, b, cc, col, sub, shade);
        Tri(a, cc, d, col, sub, shade);
    }

    public Mesh Make(string name)
    {
        // The submesh count is the highest non-empty index plus one. An empty middle list still
        // produces an empty submesh.
        int subs = t[2].Count > 0 ? 3 : t[1].Count > 0 ? 2 : 1;
        var m = new Mesh { name = "JJK_mdfx_" + name };
        // int32 indexing once the vertex count nears the 16-bit limit
        if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.SetVertices(v);
        m.SetColors(c);
        m.subMeshCount = subs;
        for (int i = 0; i < subs; i++) m.SetTriangles(t[i], i);
        // The normals are recalculated on vertices that each triangle owns, so the faces stay
        // flat.
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    /// <summary>
    /// A surface of revolution around a polyline, radius per point. capStart
    /// closes the first end; the last end is closed whenever its radius is
    /// above zero.
    /// </summary>
    public void Tube(IList<Vector3> path, IList<float> radius, int sides,
                     Func<int, int, Color> colour, float twist = 0f, int sub = 0,
                     bool capStart = true)
    {
        int n = path.Count;
        if (n < 2) return;
        // sides must be at least 1, or the loops and the modulo below divide by zero. radius must
        // have at least path.Count entries.
        var ring = new Vector3[n, sides];
        // parallel-transported frames, so a bend doesn't pinch or twist
        Vector3 prevU = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            // The tangent is a central difference between neighbours. At the ends it becomes
            // one-sided.
            Vector3 tan = (path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
            if (tan.sqrMagnitude < 1e-6f) tan = Vector3.up;
            Vector3 u = i == 0
                ? Vector3.Cross(tan, Mathf.Abs(tan.y) < 0.9f ? Vector3.up : Vector3.right).normalized
                : Vector3.ProjectOnPlane(prevU, tan).normalized;
            if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(tan, Vector3.right).normalized;
            prevU = u;
            Vector3 w = Vector3.Cross(tan, u);
            for (int j = 0; j < sides; j++)
            {
                float a = j / (float)sides * Mathf.PI * 2f + twist * i;
                ring[i, j] = path[i] + (u * Mathf.Cos(a) + w * Mathf.Sin(a)) * radius[i];
            }
        }
        for (int i = 0; i < n - 1; i++)
            for (int j = 0; j < sides; j++)
            {
                int k = (j + 1) % sides;
                Color col = colour(i, j);
                // A next radius of zero turns that ring into a fan that closes on the path point.
                // This is how the tapered tips come to a point.
                if (radius[i + 1] <= 1e-4f)
                    Tri(ring[i, j], ring[i, k], path[i + 1], col, sub);
                else
                    Quad(ring[i, j], ring[i, k], ring[i + 1, k], ring[i + 1, j], col, sub);
            }
        // end caps
        if (capStart && radius[0] > 1e-4f)
            for (int j = 0; j < sides; j++)
                Tri(path[0], ring[0, (j + 1) % sides], ring[0, j], colour(-1, j), sub);
        if (radius[n - 1] > 1e-4f)
            for (int j = 0; j < sides; j++)
                Tri(path[n - 1], ring[n - 1, j], ring[n - 1, (j + 1) % sides], colour(n - 1, j), sub);
    }

    /// <summary>
    /// A closed cross-section stretched between two points (a prism's top is the
    /// path itself, the bottom is the path pushed along `down`).
    /// </summary>
    public void Slab(IList<Vector3> top, Vector3 down, Color face, Color side, int sub = 0)
    {
        int n = top.Count;
        if (n < 3) return;
        // The top is fanned from vertex 0, so the outline must be convex. It winds the opposite
        // way from the bottom so that each face points outward.
        for (int i = 1; i + 1 < n; i++) Tri(top[0], top[i + 1], top[i], face, sub);
        for (int i = 1; i + 1 < n; i++) Tri(top[0] + down, top[i] + down, top[i + 1] + down, side, sub);
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            Quad(top[i], top[j], top[j] + down, top[i] + down, side, sub);
        }
    }

}

/// <summary>Procedural meshes: rods and lumpy rocks, built on an icosphere.</summary>
public static class MdMesh
{
    private static readonly Dictionary<int, Mesh> rocks = new();

    // ---------------------------------------------------------------------
    // Rod — one unit stick along Z, shared and kept across scene loads.
    // ---------------------------------------------------------------------
    static Mesh rod, rodEdge;

    public static Mesh Rod => rod ? rod : (rod = MakeRod(0f, "rod"));
    /// <summary>Same stick, grown by 0.011 in radius: the outline pass behind
    /// the body.</summary>
    public static Mesh RodEdge => rodEdge ? rodEdge : (rodEdge = MakeRod(0.011f, "rod_edge"));

    static Mesh MakeRod(float grow, string name)
    {
        // A fixed seed gives the same stick every time. Rod and RodEdge therefore share their
        // jitter and widths, and the outline stays aligned behind the body.
        var rng = new System.Random(31);
        float R(float a, float o) => a + (float)rng.NextDouble() * (o - a);
        var m = new MdBuild { ambient = 1f, direct = 0f };

        // the shaft: a slight jitter, random width, tapered tip
        var path = new List<Vector3>();
        var rad = new List<float>();
        for (int i = 0; i <= 12; i++)
        {
            float t = i / 12f;
            float z = Mathf.Lerp(-0.62f, 0.63f, t);
            path.Add(new Vector3(R(-0.006f, 0.006f), R(-0.006f, 0.006f), z));
            float r = t < 0.06f ? 0.050f : t > 0.8f ? Mathf.Lerp(0.045f, 0f, (t - 0.8f) / 0.2f)
                                                      : 0.043f * R(0.86f, 1.12f);
            // The tip radius of zero is left ungrown, so the outline still comes to a point.
            rad.Add(r > 0 ? r + grow : 0f);
        }
        m.Tube(path, rad, 5, (_, __) => Color.white);

        // detail filaments along the shaft: short rays leaning towards +Z
        float[] colH = { -0.34f, -0.05f, 0.22f, 0.44f };
        for (int i = 0; i < colH.Length; i++)
        {
            float ang = R(0f, 6.28f);
            var dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
            var origin = new Vector3(0, 0, colH[i]);
            m.Tube(new[] { origin + dir * 0.020f, origin + dir * 0.070f + Vector3.forward * 0.035f,
                           origin + dir * 0.100f + Vector3.forward * 0.050f },
                   new[] { 0.025f + grow, 0.016f + grow, 0f }, 4, (_, __) => Color.white);
        }

        var mesh = m.Make(name);
        UnityEngine.Object.DontDestroyOnLoad(mesh);
        return mesh;
    }

    /// <summary>A lumpy sphere, cached per seed, subdivision and lump.
    /// `lump` = overall bumpiness.</summary>
    public static Mesh Rock(int seed, int subdiv = 1, float lump = 0.22f)
    {
        // Packed as seed·16 + subdiv·4 + round(lump·3). The fields are not separated, so different
        // inputs can share a key. Example: seed 0, subdiv 4 and seed 1, subdiv 0 both give 16.
        int key = seed * 16 + subdiv * 4 + Mathf.RoundToInt(lump * 3);
        if (rocks.TryGetValue(key, out var cached) && cached) return cached;
        // No craters and no colour callback, so the rock is plain white.
        var mesh = LumpySphere(seed, subdiv, lump, 0, null, out _);
        UnityEngine.Object.DontDestroyOnLoad(mesh);
        rocks[key] = mesh;
        return mesh;
    }

    /// <summary>An icosphere pushed in and out by noise along each vertex
    /// direction, plus craters with raised rims. `dirs` returns the unit
    /// direction of every vertex.</summary>
    public static Mesh LumpySphere(int seed, int subdiv, float lump, int craters,
                                   System.Func<Vector3, Vector3, Color> faceColour,
                                   out List<Vector3> dirs)
    {
        var rnd = new System.Random(seed * 7919 + 17);
        float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);

        Ico(subdiv, out var v, out var tri);
        // crater centres (unit directions) with radius + depth
        var holes = new List<(Vector3 dir, float rad, float depth)>();
        for (int i = 0; i < craters; i++)
            holes.Add((UnityEngine.Random.onUnitSphere, R(0.12f, 0.35f), R(0.03f, 0.08f)));
        // low-frequency noise sampled on the sphere surface
        var off = new Vector3(R(0, 50), R(0, 50), R(0, 50));

        dirs = new List<Vector3>();
        for (int i = 0; i < v.Count; i++)
        {
            var d = v[i];
            float noise = Mathf.PerlinNoise(d.x * 1.7f + off.x, d.y * 1.7f + off.y)
                        + Mathf.PerlinNoise(d.z * 1.7f + off.z, d.x * 1.7f + off.y) - 1f;
            // The noise stays within about ±1. Radius 1 is shifted by lump times noise, plus a
            // per-vertex jitter of up to ±0.175·lump.
            float r = 1f + lump * noise + lump * 0.35f * (R(0, 1) - 0.5f);
            foreach (var (dir, rad, depth) in holes)
            {
                float ang = Vector3.Angle(d, dir) * Mathf.Deg2Rad;
                // The crater has a parabolic bowl, deepest at its centre. Its rim rises by
                // 0.4·depth at the edge and fades to zero at 1.35 times the radius.
                if (ang < rad) r -= depth * (1f - (ang / rad) * (ang / rad));
                else if (ang < rad * 1.35f) r += depth * 0.4f * (1f - (ang - rad) / (rad * 0.35f)); // rim
            }
            v[i] = d * 0.5f * r;          // unit-radius Ico scaled to radius 0.5
            dirs.Add(d);
        }

        var m = new MdBuild { ambient = 1f, direct = 0f };
        for (int i = 0; i < tri.Count; i += 3)
        {
            var a = v[tri[i]]; var b = v[tri[i + 1]]; var c = v[tri[i + 2]];
            Color col = faceColour != null ? faceColour((a + b + c) / 3f, Vector3.Cross(b - a, c - a).normalized)
                                           : Color.white;
            // Unshaded, so the colour from the callback is used as it is, only converted to
            // linear.
            m.Tri(a, b, c, col, 0, false);
        }
        return m.Make("rock" + seed);
    }

    /// <summary>Icosphere: base 20 faces, `subdiv` rounds of 4-way subdivision.</summary>
    internal static void Ico(int subdiv, out List<Vector3> v, out List<int> t)
    {
        float t1 = (1 + Mathf.Sqrt(5)) / 2;
        v = new List<Vector3> {
            new(-1,t1,0), new(1,t1,0), new(-1,-t1,0), new(1,-t1,0),
            new(0,-1,t1), new(0,1,t1), new(0,-1,-t1), new(0,1,-t1),
            new(t1,0,-1), new(t1,0,1), new(-t1,0,-1), new(-t1,0,1)
        };
        for (int i = 0; i < v.Count; i++) v[i] = v[i].normalized;
        t = new List<int> {
            0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2,
            10,7,6, 7,1,8, 3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11,
            6,2,10, 8,6,7, 9,8,1
        };
        for (int d = 0; d < subdiv; d++)
        {
            var mid = new Dictionary<long, int>();
            var verts = v;
            int Mid(int a, int b)
            {
                // The edge key is ordered so that (a,b) and (b,a) find the same midpoint.
                // Neighbouring faces share it and no cracks open.
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (mid.TryGetValue(key, out int id)) return id;
                verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
                return mid[key] = verts.Count - 1;
            }
            var nt = new List<int>();
            for (int i = 0; i < t.Count; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                // Each triangle splits into three corner triangles and one central triangle, all
                // keeping the original winding. Faces grow as 20·4^subdiv.
                nt.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            t = nt;
        }
    }
}
}
