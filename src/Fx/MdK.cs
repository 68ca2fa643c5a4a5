/*
 * MdK gathers static helpers that configure NrP particle builders into ground rings, ripples, dust
 * and glowing orbs, plus easing curves and mesh-object construction. MdLimbo is a component that
 * Apply attaches to a hero avatar and that forces the avatar's own renderers off every LateUpdate.
 * During three short flare windows after each strike, flicker or first arrival, it shows
 * depth-only masks and inflated back-face ink copies of the avatar's meshes instead. The strikeAt
 * timestamp drives those windows, the `own` set keeps the copies out of hiding and lets OnDestroy
 * remove them, and a static cache shares ink meshes between avatars.
 */
using UnityEngine;
using UnityEngine.Rendering;
using NR.Hero;

namespace NR.Fx
{
/// <summary>
/// Model-driven 3D effects, all built on NrP.
/// </summary>
public static class MdK
{
    /// <summary>
    /// Builds a Fixed-mode gradient whose alpha keys are the (at, alpha) pairs, so alpha changes in
    /// steps rather than blending. Its colour keys are taken from the colour-over-lifetime gradient
    /// already set, so calling this after Steps keeps those colour steps.
    /// </summary>
    public static NrP AlphaSteps(this NrP p, params (float at, float alpha)[] keys)
    {
        var col = p.ps.colorOverLifetime;
        // When the module is off or its colour holds no gradient, from0 is null and plain white
        // colour keys are used instead.
        var from0 = col.enabled ? (Gradient)col.color.gradient : null;
        var a = new GradientAlphaKey[keys.Length];
        // GradientAlphaKey takes alpha first and time second, the reverse of the tuple order.
        for (int i = 0; i < keys.Length; i++) a[i] = new GradientAlphaKey(keys[i].alpha, keys[i].at);
        var g = new Gradient { mode = GradientMode.Fixed };
        g.SetKeys(
            from0 != null
                ? from0.colorKeys
                : new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            a);
        return p.ColorOver(g);
    }

    /// <summary>
    /// Uses the float overload of Random.Range, whose result can include both ends.
    /// </summary>
    public static float Rnd(float a, float b) { return UnityEngine.Random.Range(a, b); }

    /// <summary>The level's directional sun.</summary>
    public static Vector3 Sun { get { return Craters.SunDir; } }

    // --- easings (normalised input, clamped to 0..1) ---
    public static float EaseOut(float x) { x = Mathf.Clamp01(x); return 1f - (1f - x) * (1f - x); }
    /// <summary>
    /// Quadratic ease-in, for example 0.5 gives 0.25.
    /// </summary>
    public static float EaseIn(float x) { x = Mathf.Clamp01(x); return x * x; }
    /// <summary>
    /// Smoothstep, for example 0.25 gives 0.0625 × 2.5 = 0.15625.
    /// </summary>
    public static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
    /// <summary>Overshoot-and-settle, scale 0 to 1 with a little bounce.</summary>
    public static float Pop(float x, float over = 1.18f)
    {
        // Two phases meet at x = 0.6, where both give `over`, so the curve is continuous.
        x = Mathf.Clamp01(x);
        // Rise phase: x = 0.3 gives EaseOut(0.5) = 0.75, times 1.18 = 0.885.
        if (x < 0.6f) return over * EaseOut(x / 0.6f);
        // Settle phase: x = 0.8 gives Smooth(0.5) = 0.5, so the value is halfway from 1.18 back to
        // 1, which is 1.09.
        return Mathf.Lerp(over, 1f, Smooth((x - 0.6f) / 0.4f));
    }
    /// <summary>Quadratic bezier travelling between three points.</summary>
    public static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float u)
    {
        // The weights sum to 1 and u is not clamped. The curve passes through a at u = 0 and c at
        // u = 1, but only bends toward b; at u = 0.5 the point is 0.25a + 0.5b + 0.25c.
        float w = 1f - u;
        return w * w * a + 2f * w * u * b + u * u * c;
    }

    // --- prop building ---

    /// <summary>An empty visual with a mesh on it.</summary>
    public static GameObject Obj(string name, Transform parent, Mesh mesh, Material mat, bool shadows = false)
    {
        var g = new GameObject(name);
        // Layer 2 is Unity's built-in Ignore Raycast layer.
        g.layer = 2;
        // worldPositionStays false keeps the new object at the parent's local origin.
        if (parent) g.transform.SetParent(parent, false);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = g.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        return g;
    }
    /// <summary>Same, with one material per submesh.</summary>
    public static GameObject Obj(string name, Transform parent, Mesh mesh, Material[] mats, bool shadows = false)
    {
        // mats must be non-empty; its first entry seeds the single-material overload before the
        // whole array replaces it.
        var g = Obj(name, parent, mesh, mats[0], shadows);
        g.GetComponent<MeshRenderer>().sharedMaterials = mats;
        return g;
    }
    /// <summary>Dispose the procedural mesh with this effect's object graph.</summary>
    public static void Own(GameObject g, Mesh m)
    {
        // Nothing is added when either the object or the mesh is null or destroyed.
        if (g && m) g.AddComponent<Craters.MeshOwner>().mesh = m;
    }
    /// <summary>
    /// The glowing orb: a bright core and a fainter rim.
    /// </summary>
    public static GameObject Orb(string name, Transform parent, float diameter, float edge = 0.13f)
    {
        var g = new GameObject(name);
        g.layer = 2;
        if (parent) g.transform.SetParent(parent, false);
        // The scale sits on the parent, so both child balls inherit the diameter.
        g.transform.localScale = Vector3.one * diameter;
        // Only the bright core casts shadows.
        Obj("ball", g.transform, NrMesh.Ball, MdMat.Orb, true);
        // The rim is scaled relative to the core, so edge 0.13 makes it 1.13 times the diameter.
        Obj("edge", g.transform, NrMesh.Ball, MdMat.Edge(MdTones.OrbGlow, 1.45f)).transform.localScale =
            Vector3.one * (1f + edge);
        return g;
    }

    // --- ground FX ---

    /// <summary>
    /// Shockwave ring lying flat on the ground.
    /// </summary>
    public static void GroundRing(Transform tr, Vector3 local, float diameter, float life, NrTone tone, float hdr = 1.5f)
    {
        // One particle is burst at time zero, lifted 0.08 above the point. Its colour steps core,
        // body and dark at 0, 22% and 65% of its life, and its alpha drops in steps through 1, 0.7
        // and 0.32.
        new NrP(tr, "ground_ring")
            .Life(life, life)
            .Size(diameter, diameter)
            .Burst(1, 0f)
            .Point()
            .At(local + Vector3.up * 0.08f)
            .Flat(NrMat.Cut(MdTex.RingThin, 0.25f, hdr))
            .Steps((0f, tone.core), (0.22f, tone.body), (0.65f, tone.dark))
            .SizeOver(NrCurves.Shock)
            .AlphaSteps((0.45f, 1f), (0.75f, 0.7f), (1f, 0.32f))
            .MaxSize(1000f);
    }

    /// <summary>Puffs of dust scattered around and above a point.</summary>
    public static void Dust(Transform tr, Vector3 local, float radius, float speed, int n, float size, float life)
    {
        // Lifetime, speed and size are each drawn between 60% and 100% of the given values, and
        // the puffs are emitted from a circle of `radius` raised 0.25.
        new NrP(tr, "dust")
            .Life(life * 0.6f, life)
            .Speed(speed * 0.6f, speed)
            .Size(size * 0.6f, size)
            .Burst(n, 0f)
            .Circle(radius, 0f)
            .At(local + Vector3.up * 0.25f)
            .Rot3D()
            .Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
            .SizeOver(NrCurves.C(0f, 0.3f, 0.15f, 1f, 0.5f, 0.75f, 1f, 0f))
            .Drag(0.12f)
            .Force(Vector3.up * 2.4f)
            .Spin3D(40f);
    }

    /// <summary>
    /// Where the ground is, and which way it faces.
    /// </summary>
    public static Vector3 Ground(Vector3 p, out Vector3 n) { return NrK.Ground(p, out n); }
    /// <summary>
    /// Same lookup, with the surface normal discarded.
    /// </summary>
    public static Vector3 Ground(Vector3 p) { Vector3 n; return NrK.Ground(p, out n); }
    /// <summary>
    /// Whether p stands on level ground. `at` is where the ray landed,
    /// `n` the surface normal there.
    /// </summary>
    public static bool IsGround(Vector3 p, out Vector3 at, out Vector3 n)
    {
        Collider c;
        // Casts along world up from p; the hit collider is discarded, and only the Ground kind
        // counts as true.
        return CraterSurface.Classify(p, Vector3.up, out c, out at, out n) == CraterSurface.Kind.Ground;
    }
    public static void Shake(Vector3 at, float amount) { NrK.Shake(at, amount); }

    /// <summary>Even, flat expanding rings that fade with the distance.</summary>
    public static void Ripples(Transform tr, Vector3 local, NrTone tone, int count,
        float from, float to, float life, float gap, float hdr = 1.7f)
    {
        // Ring i starts i × gap later, as a separate camera-facing particle system, unlike
        // GroundRing's flat one.
        for (int i = 0; i < count; i++)
        {
            // Size is fixed at `to`, so the curve's first value, from / to, makes the ring start
            // at `from`; for example from 0.5 and to 2 starts at a quarter size.
            new NrP(tr, "ripple" + i)
                .Delay(i * gap)
                .Life(life, life)
                .Size(to, to)
                .Burst(1, 0f)
                .Point()
                .At(local)
                .Billboard(NrMat.Cut(MdTex.RingThin, 0.25f, hdr))
                .Steps((0f, tone.core), (0.15f, tone.body), (0.6f, tone.dark))
                .SizeOver(NrCurves.C(0f, from / to, 0.3f, 0.75f, 1f, 1f))
                .AlphaSteps((0.45f, 1f), (0.75f, 0.7f), (1f, 0.32f));
        }
    }
    /// <summary>
    /// Expanding rings lying flat, aligned to `tr`, as a thin band mesh.
    /// </summary>
    public static void FlatRipples(Transform tr, Vector3 local, NrTone tone, int count,
        float from, float to, float life, float gap, float hdr = 1.6f)
    {
        // Unlike Ripples, these are band meshes aligned to tr and set no alpha steps.
        for (int i = 0; i < count; i++)
        {
            // Size3 scales only X and Z, leaving the band's height at 1.
            new NrP(tr, "flat_ripple" + i)
                .Delay(i * gap)
                .Life(life, life)
                .Size3(new Vector3(to, 1f, to))
                .Burst(1, 0f)
                .Point()
                .At(local)
                .LocalAlign()
                .Mesh(NrMat.Flat(hdr), NrMesh.BandThin)
                .Steps((0f, tone.core), (0.3f, tone.body), (0.68f, tone.dark))
                .SizeOver(NrCurves.C(0f, from / to, 0.3f, 0.72f, 1f, 1f));
        }
    }
}

/// <summary>
/// Ink-line shell: depth-only masks under back-face ink copies swelled
/// along their normals, shown in short flare pops after a strike.
/// </summary>
[DefaultExecutionOrder(26200)]
public class MdLimbo : MonoBehaviour
{
    /// <summary>
    /// Read once into LineMat when the material is first made, so later changes reach only the
    /// strike and arrival tones.
    /// </summary>
    public static Color LineColour = new Color(0.30f, 0.10f, 0.68f);

    /// <summary>
    /// Set by Apply; once the avatar is destroyed, LateUpdate removes this component.
    /// </summary>
    HeroAvatar a;
    /// <summary>
    /// Skinned ink copies whose swell blend shape LateUpdate drives.
    /// </summary>
    readonly System.Collections.Generic.List<SkinnedMeshRenderer> lines =
        new System.Collections.Generic.List<SkinnedMeshRenderer>();
    /// <summary>
    /// Both the mask and the line copies made for prop_ meshes.
    /// </summary>
    readonly System.Collections.Generic.List<MeshRenderer> statics =
        new System.Collections.Generic.List<MeshRenderer>();
    readonly System.Collections.Generic.List<SkinnedMeshRenderer> masks =
        new System.Collections.Generic.List<SkinnedMeshRenderer>();
    /// <summary>
    /// Every renderer this component created. Hide and Build skip them, and OnDestroy destroys
    /// their objects.
    /// </summary>
    readonly System.Collections.Generic.HashSet<Renderer> own =
        new System.Collections.Generic.HashSet<Renderer>();
    /// <summary>
    /// built makes Build run at most once, arrived marks the one-time arrival effect, and on
    /// mirrors the last Set call.
    /// </summary>
    bool built, arrived, on;
    /// <summary>
    /// Starting far in the past keeps every flare window closed until arrival sets it.
    /// </summary>
    float strikeAt = -9f;
    /// <summary>
    /// Static and keyed by source mesh instance ID, so avatars that share a mesh share one ink copy
    /// across scene loads.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<int, Mesh> copies =
        new System.Collections.Generic.Dictionary<int, Mesh>();

    static Material lineMat;
    static Material LineMat
    {
        get
        {
            // Unity's bool check rebuilds the material if it was destroyed.
            if (lineMat) return lineMat;
            // Each channel is brightened by 1.15, so 0.30 becomes 0.345.
            lineMat = NrMat.MakeUnlit(0, NrTex.White,
                new Color(LineColour.r * 1.15f, LineColour.g * 1.15f, LineColour.b * 1.15f, 1f), 0f, false);
            // A cull value of 1 is CullMode.Front, so only back faces draw, leaving the pushed-out
            // shell visible just past the silhouette.
            lineMat.SetFloat("_Cull", 1f);
            lineMat.renderQueue = 2901;
            lineMat.name = "JJK_mdfx_limbo_line";
            DontDestroyOnLoad(lineMat);
            return lineMat;
        }
    }

    /// <summary>
    /// Reuses an existing component, so repeated calls never stack. Returns null for a missing
    /// avatar.
    /// </summary>
    public static MdLimbo Apply(HeroAvatar a)
    {
        if (!a) return null;
        var l = a.gameObject.GetComponent<MdLimbo>();
        if (!l) l = a.gameObject.AddComponent<MdLimbo>();
        l.a = a;
        // Hides the avatar at once rather than waiting for the first LateUpdate.
        l.Hide();
        return l;
    }

    /// <summary>Hit-react: star burst + two expanding ripples.</summary>
    public void Strike(Vector3 at)
    {
        // Resetting the timestamp restarts all three flare windows in LateUpdate.
        strikeAt = Time.time;
        var g = NrK.Root("limbo_hit", at, Quaternion.identity);
        var t = g.transform;
        var tone = new NrTone
        {
            core = LineColour, body = LineColour,
            dark = MdTones.Purple.dark, glow = 1f
        };
        // The star lives 0.07 s, the length of the first flare window.
        new NrP(t, "star").Life(0.070f, 0.070f).Size(0.9f, 0.9f).Burst(1, 0f).Point().Roll()
            .Billboard(NrMat.Cut(NrTex.Star, 0.5f, 1.8f))
            .Color(MdTones.Ripple.body);
        // The second ripple starts 0.08 s later at 0.95 instead of 1.35.
        for (int i = 0; i < 2; i++)
        {
            new NrP(t, "ripple" + i).Delay(i * 0.08f).Life(0.26f, 0.26f)
                .Size(1.35f - 0.4f * i, 1.35f - 0.4f * i).Burst(1, 0f).Point()
                .Billboard(NrMat.Cut(MdTex.Ripple, 0.25f, 1.05f))
                .Steps((0f, tone.body), (0.6f, tone.dark))
                .SizeOver(NrCurves.C(0f, 0.15f, 0.3f, 0.75f, 1f, 1f))
                .AlphaSteps((0.45f, 1f), (0.75f, 0.7f), (1f, 0.32f));
        }
        // Spark glints
        new NrP(t, "glints").Life(0.150f, 0.30f).Speed(5f, 10f).Size(0.035f, 0.06f)
            .Burst(8, 0f).Sphere(0.1f, 1f).Gravity(0.6f)
            .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 1.6f))
            .Color(tone.core, tone.body).SizeOver(NrCurves.Shrink).Drag(0.3f)
            .Trail(0.22f, NrCurves.Taper, NrMat.Flat(1.4f));
        NrK.Go(g, 0.6f);
    }
    /// <summary>Flicker pulse - no burst.</summary>
    public void Flicker() { strikeAt = Time.time; }

    void Hide()
    {
        if (!a) return;
        // Includes inactive children, but leaves renderers in `own` alone, since the mask and ink
        // copies are children too.
        foreach (var r in a.GetComponentsInChildren<Renderer>(true))
            if (r && !own.Contains(r)) r.forceRenderingOff = true;
    }

    // One ink copy per visible renderer: depth-only mask (hides whatever
    // is behind) and the back-face line, which drops the shell's own
    // front faces and shows only the mesh pushed out past its silhouette.
    void Build()
    {
        // Set first so Build never repeats; renderers added to the avatar later get no copies.
        built = true;
        foreach (var src in a.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!src || !src.sharedMesh || own.Contains(src)) continue;
            var n = src.name;
            if (n.EndsWith("_outline") || n.StartsWith("face_") ||
                n.StartsWith("back_symbol") || n.StartsWith("chakra")) continue;
            // Copy reads vertex data, so unreadable meshes get neither a mask nor a line.
            if (!src.sharedMesh.isReadable) continue;
            var m = src.sharedMesh;
            // The mask uses the original mesh; only the line uses the inflated copy.
            var mask = Add(src, m, MdMat.DepthOnly, "limbo_mask");
            masks.Add(mask);
            var ink = Copy(m);
            if (ink) lines.Add(Add(src, ink, LineMat, "limbo_line"));
        }
        foreach (var f in a.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!f || !f.sharedMesh) continue;
            // Only MeshFilters whose object name starts with prop_ are copied.
            if (!f.name.StartsWith("prop_")) continue;
            if (!f.sharedMesh.isReadable) continue;
            var mr = MdK.Obj("limbo_mask", f.transform, f.sharedMesh, MdMat.DepthOnly)
                .GetComponent<MeshRenderer>();
            own.Add(mr);
            statics.Add(mr);
            var ink = Copy(f.sharedMesh);
            if (ink)
            {
                var l = MdK.Obj("limbo_line", f.transform, ink, LineMat)
                    .GetComponent<MeshRenderer>();
                own.Add(l);
                statics.Add(l);
            }
        }
        // New renderers start disabled; because this leaves on false, LateUpdate's change check
        // right after enables them.
        Set(false);
    }

    SkinnedMeshRenderer Add(SkinnedMeshRenderer s, Mesh m, Material mat, string name)
    {
        var g = new GameObject(name);
        g.layer = s.gameObject.layer;
        g.transform.SetParent(s.transform, false);
        var sk = g.AddComponent<SkinnedMeshRenderer>();
        sk.sharedMesh = m;
        // Sharing bones, root bone and bounds makes the copy deform with the source's skeleton.
        sk.bones = s.bones;
        sk.rootBone = s.rootBone;
        sk.localBounds = s.localBounds;
        sk.updateWhenOffscreen = true;
        sk.quality = SkinQuality.Bone4;
        sk.shadowCastingMode = ShadowCastingMode.Off;
        sk.receiveShadows = false;
        sk.skinnedMotionVectors = false;
        sk.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        // At least one slot, with the same material on every submesh.
        var mats = new Material[Mathf.Max(1, m.subMeshCount)];
        for (int i = 0; i < mats.Length; i++) mats[i] = mat;
        sk.sharedMaterials = mats;
        own.Add(sk);
        return sk;
    }

    // Ink copy: vertices pushed out along smoothed normals, colours forced
    // opaque white, blend shapes replaced by a single "swell" shape.
    // Cached per source mesh.
    const float Push = 0.022f, Swell = 0.04f;
    static Mesh Copy(Mesh src)
    {
        var key = src.GetInstanceID();
        Mesh m;
        // A cached copy whose mesh was destroyed is rebuilt.
        if (copies.TryGetValue(key, out m) && m) return m;
        var verts = src.vertices;
        var nrm = NrMesh.SmoothNormals(src);
        // Instantiate works on a duplicate, so the source mesh is left untouched.
        m = Object.Instantiate(src);
        m.name = src.name + "_limbo";
        var v = new Vector3[verts.Length];
        // Offsets are in mesh local units along the smoothed normals.
        for (int i = 0; i < verts.Length; i++) v[i] = verts[i] + nrm[i] * Push;
        m.vertices = v;
        var c = new Color32[verts.Length];
        for (int i = 0; i < verts.Length; i++) c[i] = new Color32(255, 255, 255, 255);
        m.colors32 = c;
        // Clearing first makes "swell" blend shape index 0, which LateUpdate sets.
        m.ClearBlendShapes();
        var d = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++) d[i] = nrm[i] * Swell;
        // With the frame at weight 100, weight w adds w / 100 × 0.04 along the normal, on top of
        // the fixed 0.022 push.
        m.AddBlendShapeFrame("swell", 100f, d, null, null);
        m.RecalculateBounds();
        DontDestroyOnLoad(m);
        copies[key] = m;
        return m;
    }

    void Set(bool show)
    {
        // Recorded so LateUpdate toggles renderers only when visibility changes.
        on = show;
        foreach (var m in masks) if (m) m.enabled = show;
        foreach (var l in lines) if (l) l.enabled = show;
        foreach (var l in statics) if (l) l.enabled = show;
    }

    // The avatar's own renderers are re-hidden every frame, and the swell
    // is driven by the distance to the camera.
    void LateUpdate()
    {
        if (!a) { Destroy(this); return; }
        Hide();
        // Runs on the first LateUpdate only: two rings at 2.6 and 1.7 times the avatar scale, and
        // strikeAt is set so a flare plays on arrival.
        if (!arrived)
        {
            arrived = true;
            // Arrival rings on the ground.
            var g = NrK.Root("limbo_in", a.transform.position + Vector3.up * 0.05f, Quaternion.identity);
            var tone = new NrTone { core = LineColour, body = LineColour,
                dark = MdTones.Purple.dark, glow = 1f };
            MdK.GroundRing(g.transform, Vector3.zero, 2.6f * a.Scale, 0.30f, tone, 1.05f);
            MdK.GroundRing(g.transform, Vector3.zero, 1.7f * a.Scale, 0.30f, tone, 1.05f);
            NrK.Go(g, 0.8f);
            strikeAt = Time.time;
        }
        // Shown only during the flare pops after a strike
        // (0-0.07 s, 0.11-0.2 s, 0.25-0.33 s); built on first show.
        float t = Time.time - strikeAt;
        // For example, t = 0.15 falls in the second window and shows, t = 0.09 falls in a gap and
        // hides, and everything after 0.33 hides until the next strike.
        bool flare = (t >= 0f && t < 0.07f) || (t >= 0.11f && t < 0.2f)
                  || (t >= 0.25f && t < 0.33f);
        bool show = flare;
        if (show && !built) Build();
        if (show != on) Set(show);
        if (show && lines.Count > 0)
        {
            var cam = CamUtil.Main;
            // With no camera, 10 is used as the distance.
            float near = cam ? (cam.transform.position - a.transform.position).magnitude : 10f;
            // Distances from 6 to 32 map to weights 0 to 100, so a camera 19 away gives 50 and a
            // farther camera gets a thicker line.
            float w = Mathf.Clamp01((near - 6f) / 26f) * 100f;
            foreach (var ln in lines)
                if (ln && ln.sharedMesh && ln.sharedMesh.blendShapeCount > 0) ln.SetBlendShapeWeight(0, w);
        }
    }

    void OnDestroy()
    {
        // Removes the objects holding the created renderers; cached ink meshes stay in the static
        // dictionary.
        foreach (var r in own) if (r) Destroy(r.gameObject);
    }
}
}
