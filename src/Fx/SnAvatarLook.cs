/*
 * Gives a hero avatar a translucent, gold-rimmed look with flames rising off it.
 * SnAvatarSkin.Apply adds one SnAvatarLook per avatar. Its Setup recolours every eligible skinned
 * part and adds two skinned children that follow the part's bones: a copy of the first submesh
 * drawn with front-face culling, and a hull pushed out along the normals with its winding
 * reversed. Each LateUpdate copies the part's visibility onto its children and turns the Form,
 * Fade and Flare timers into a step value. Material colours are written only when that step
 * changes, and flame particles are emitted by hand along the bones. The derived meshes are cached
 * per source mesh and shared by all avatars, while OnDestroy removes the children, the materials
 * and the flame object.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace NR.Fx;

public static class SnAvatarSkin
{

/// <summary>
/// Keyed by the source mesh's instance id. An entry whose Mesh has been destroyed fails the
/// `&amp;&amp; m` test and is rebuilt, and entries are never removed.
/// </summary>
static readonly System.Collections.Generic.Dictionary<int, Mesh> backs = new();
static readonly System.Collections.Generic.Dictionary<int, Mesh> hulls = new();

/// <summary>push the hull along normals, in mesh units</summary>
public static float RimPush = 0.015f;

/// <summary>per-submesh materials in game: "fill","marks","eyes"</summary>
public static string[] Roles = {"fill","marks","eyes"};

/// <summary>
/// Does nothing for a destroyed avatar, and does nothing on a second call because the component is
/// already present.
/// </summary>
public static void Apply(NR.Hero.HeroAvatar avatar)
{
    if (!avatar) return;
    if (avatar.GetComponent<SnAvatarLook>()) return;  // idempotent
    avatar.gameObject.AddComponent<SnAvatarLook>().Setup(avatar);
}

public static SnAvatarLook Of(NR.Hero.HeroAvatar avatar)
{
    // Returns null when the avatar is gone or Apply was never called on it.
    return avatar ? avatar.GetComponent<SnAvatarLook>() : null;
}

/// <summary>copy holding only the first submesh, without blend shapes</summary>
internal static Mesh BackOf(Mesh src)
{
    int id = src.GetInstanceID();
    if (backs.TryGetValue(id, out var m) && m) return m;
    m = Object.Instantiate(src);
    m.name = src.name + "_snback";
    // The triangles are read before subMeshCount drops to 1, which discards the other submeshes of
    // the copy.
    var t = src.GetTriangles(0);
    m.subMeshCount = 1;
    m.SetTriangles(t, 0);
    m.ClearBlendShapes();
    Object.DontDestroyOnLoad(m);
    return backs[id] = m;
}
/// <summary>plain copy pushed along vertex normals, all submeshes merged, flipped for cull-front</summary>
internal static Mesh HullOf(Mesh src)
{
    int id = src.GetInstanceID();
    if (hulls.TryGetValue(id, out var m) && m) return m;
    var v = src.vertices;
    // The loop below reads n[i] for each vertex, so the result must have at least one normal per
    // vertex.
    var n = NrMesh.SmoothNormals(src);
    m = Object.Instantiate(src);
    m.name = src.name + "_snrim";
    var nv = new Vector3[v.Length];
    for (int i = 0; i < v.Length; i++) nv[i] = v[i] + n[i] * RimPush;
    m.vertices = nv;
    var tris = new System.Collections.Generic.List<int>();
    for (int sub = 0; sub < src.subMeshCount; sub++)
    { var t = src.GetTriangles(sub); for (int i = 0; i + 2 < t.Length; i += 3) { tris.Add(t[i]); tris.Add(t[i + 2]); tris.Add(t[i + 1]); } }
    m.subMeshCount = 1;
    m.SetTriangles(tris, 0);
    m.ClearBlendShapes();
    m.RecalculateBounds();
    Object.DontDestroyOnLoad(m);
    return hulls[id] = m;
}

}

/// <summary>sakuna. two skinned hulls over the character. back-facing pass + outer pushed slightly along normals.</summary>
[DefaultExecutionOrder(26050)]
public class SnAvatarLook : MonoBehaviour
{
    /// <summary>
    /// FillAlpha is the idle alpha and also the last step of Form. BackAlpha equals FillAlpha ×
    /// 0.76, the ratio applied in LateUpdate.
    /// </summary>
    public const float FillAlpha = 0.50f;
    public const float BackAlpha = 0.38f;
    public const float FillHdr   = 1.25f;
    public const float BackHdr   = 1.20f;
    public const float RimHdr    = 2.2f;

    NR.Hero.HeroAvatar a;
    readonly System.Collections.Generic.List<Part> parts = new();
    Material front, back, rim, marks, eyes;
    readonly System.Collections.Generic.List<Object> owned = new();
    /// <summary>
    /// Times are read from the component's own clock t, not Time.time. A value of -1 marks the
    /// timer as unset.
    /// </summary>
    float formAt = -1f, formDur = 1f, fadeAt = -1f, fadeDur = 1f, flareUntil = -1f;
    /// <summary>
    /// Real steps are 0, 1, 100–103 and 200–203, so -99 forces the next LateUpdate to rewrite the
    /// materials.
    /// </summary>
    int lastStep = -99;
    float t;

    /// <summary>
    /// back and rim stay null for unreadable meshes and for marking or eye parts.
    /// </summary>
    class Part { public SkinnedMeshRenderer src, back, rim; }

    public NR.Hero.HeroAvatar Avatar => a;

    internal void Setup(NR.Hero.HeroAvatar avatar)
    {
        a = avatar;
        front = SnMat.See(SnTones.AvatarFill, FillHdr, FillAlpha, (int)CullMode.Back,  true,  3000);
        back  = SnMat.See(SnTones.AvatarBack, BackHdr, BackAlpha, (int)CullMode.Back, false, 2999);
        rim   = SnMat.Opaque(SnTones.AvatarRim, RimHdr, 3001, 2);
        marks = SnMat.Opaque(SnTones.AvatarMark, 1.6f, 3002, 2);
        eyes  = SnMat.Opaque(SnTones.AvatarEye, 2.4f, 3003, 2);
        owned.AddRange(new Object[] { front, back, rim, marks, eyes });

        // Inactive parts are included so they get hulls too; LateUpdate then mirrors their
        // visibility.
        foreach (var s in a.GetComponentsInChildren<SkinnedMeshRenderer>(includeInactive: true))
        {
            if (!s || !s.sharedMesh) continue;
            string name = s.name;
            // Skips the sn_back and sn_rim children that Child creates under each part.
            if (name.StartsWith("sn_")) continue;                   // our own hulls
            // Existing outline renderers are hidden and otherwise left alone.
            if (name.EndsWith("_outline")) { s.forceRenderingOff = true; continue; }
            if (name.StartsWith("face_") || name == "back_symbol") continue;

            int subs = s.sharedMesh.subMeshCount;
            // Max(1, subs) guarantees at least one material slot.
            var mats = new Material[Mathf.Max(1, subs)];
            bool isMarks = name.Contains("marking"), isEyes = name.Contains("eye");
            for (int i = 0; i < mats.Length; i++)
                mats[i] = isMarks ? marks : isEyes ? eyes : Role(i);
            s.sharedMaterials = mats;
            s.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.receiveShadows = false;

            var part = new Part { src = s };
            // BackOf and HullOf read vertices and triangles, so a readable mesh is needed.
            if (s.sharedMesh.isReadable && !isMarks && !isEyes)
            {
                part.back = Child(s, "sn_back", SnAvatarSkin.BackOf(s.sharedMesh), back);
                part.rim  = Child(s, "sn_rim",  SnAvatarSkin.HullOf(s.sharedMesh), rim);
            }
            parts.Add(part);
        }
        // The back copy culls front faces, so only its inner faces are drawn behind the fill.
        back.SetFloat("_Cull", (float)CullMode.Front);
        BuildFlames();
    }

    /// <summary>which material each submesh gets, from SnAvatarSkin.Roles</summary>
    Material Role(int i)
    {
        var roles = SnAvatarSkin.Roles;
        // With the default Roles, submesh 1 gets marks, while submesh 3 is past the end and gets
        // fill.
        string r = roles != null && i < roles.Length ? roles[i] : "fill";
        return r == "marks" ? marks : r == "eyes" ? eyes : front;
    }

    SkinnedMeshRenderer Child(SkinnedMeshRenderer s, string name, Mesh m, Material mat)
    {
        var go = new GameObject(name) { layer = s.gameObject.layer };
        go.transform.SetParent(s.transform, false);
        var r = go.AddComponent<SkinnedMeshRenderer>();
        r.sharedMesh = m;
        // Sharing the source bones lets the copy deform with the part. The copies keep the source
        // vertex order, so the bone weights still line up.
        r.bones = s.bones;
        r.rootBone = s.rootBone;
        r.localBounds = s.localBounds;
        r.updateWhenOffscreen = true;
        r.quality = SkinQuality.Bone4;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.skinnedMotionVectors = false;
        r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        r.sharedMaterial = mat;
        return r;
    }

    readonly System.Collections.Generic.List<Transform[]> chains = new();
    readonly System.Collections.Generic.List<SkinnedMeshRenderer> chainSrc = new();
    ParticleSystem flame;

    void BuildFlames()
    {
        var t = SnTones.Gold;
        var root = new GameObject("JJK_snfx_avatar_flames");
        // The root stays inactive while the particle system is configured and is switched on at
        // the end.
        root.SetActive(false);
        root.layer = 2;
        flameRoot = root;
        flame = new NrP(root.transform, "flames").Loop(1f).Life(0.35f, 0.60f).Point().Rot3D()
            .Mesh(NrMat.Flat(1.45f, true), NrMesh.Blobs)
            .Steps((0f, t.core), (0.16f, t.body), (0.5f, t.dark))
            .SizeOver(NrCurves.C(0f, .4f, .14f, 1, 1f, 0))
            .Spin3D(120f).Max(400).ps;
        // With emission off, particles come only from the Emit calls in Flames.
        var em = flame.emission; em.enabled = false;
        // skip hands, markings, eyes and the body
        foreach (var p in parts)
        {
            var s = p.src;
            if (!s) continue;
            if (s.name.StartsWith("hand_") || s.name.Contains("marking") || s.name.Contains("eye")
               || s.name == "body") continue;
            var b = s.bones;
            // Bones after the first 16 form the part's extra chain. For example, 20 bones give a
            // chain of indices 16 to 19. chains and chainSrc are parallel lists.
            if (b == null || b.Length <= 16) continue;
            var arm = new Transform[b.Length - 16];
            System.Array.Copy(b, 16, arm, 0, arm.Length);
            chains.Add(arm);
            chainSrc.Add(s);
        }
        FxUtil.SetLayer(root);
        root.SetActive(true);
    }

    float flameAcc;
    GameObject flameRoot;

    void Flames(float dt, bool on)
    {
        // Past 60% of a fade, cloak and therefore flameK drop to 0, which stops the flames.
        if (!flame || !on || flameK <= 0f) return;
        // scale with the hero; flare is bigger
        float hs = Mathf.Max(0.3f, a.transform.lossyScale.x);
        float scaleK = hs / 5.5f;
        // The accumulator spreads a fractional rate of 52 particles per second × flameK × clamped
        // scale. For example, dt 0.02 at scale 5.5 and flameK 1 gives 1.04, so one particle is
        // emitted and 0.04 is carried over.
        flameAcc += dt * 52f * flameK * Mathf.Clamp(scaleK, 0.3f, 1.5f);
        // At most 30 particles per frame; the rest stays in flameAcc for later frames.
        int n = Mathf.Min(30, (int)flameAcc);
        flameAcc -= n;
        var b = a.B;
        for (int i = 0; i < n; i++)
        {
            Vector3 at; float r;
            // some from the extra bone chains of the parts, the rest along the skeleton segments
            if (chains.Count > 0 && Random.value < 0.38f)
            {
                int pick = Random.Range(0, chains.Count);
                var rend = chainSrc[pick];
                // A pick on a hidden part is not retried, so hidden parts lower that frame's
                // count.
                if (!rend || !rend.enabled || rend.forceRenderingOff || !rend.gameObject.activeInHierarchy) continue;
                var arm = chains[pick];
                int bi = Random.Range(0, arm.Length);
                if (!arm[bi]) continue;
                var next = arm[Mathf.Min(bi + 1, arm.Length - 1)];
                at = next ? Vector3.Lerp(arm[bi].position, next.position, Random.value) : arm[bi].position;
                // The radius shrinks along the chain, from 0.07·hs at its first bone to 0.028·hs
                // at its last.
                r = 0.07f * hs * (1f - 0.6f * bi / Mathf.Max(1, arm.Length - 1));
            }
            else
            {
                // Seg bone pairs index into a.B, and SegR holds the matching radius; both have
                // eleven entries.
                int s = Random.Range(0, SegR.Length);
                var from = b[Seg[s, 0]];
                var to = b[Seg[s, 1]];
                if (!from || !to) continue;
                at = Vector3.Lerp(from.position, to.position, Random.value);
                r = SegR[s] * hs;
            }
            var d = Random.onUnitSphere;
            // Folding y upward and flattening it makes the start offsets and drift lean up.
            d.y = Mathf.Abs(d.y) * 0.6f;
            flame.Emit(new ParticleSystem.EmitParams
            {
                position = at + d.normalized * r * 1.1f,
                velocity = (Vector3.up * Random.Range(1.8f, 3.4f) + d * 0.9f) * Mathf.Sqrt(scaleK)
                         * (flameK > 1.5f ? 1.6f : 1f),
                startSize = Random.Range(0.7f, 1.6f) * scaleK,
                startLifetime = Random.Range(0.35f, 0.60f),
                rotation3D = Random.insideUnitSphere * 180f,
                applyShapeToPosition = false,
            }, 1);
        }
    }

    /// <summary>
    /// Form clears any fade so its own branch can run.
    /// </summary>
    public void Form(float seconds) { formAt = t; formDur = Mathf.Max(0.1f, seconds); fadeAt = -1f; lastStep = -99; }
    /// <summary>
    /// Fade is checked before Form in LateUpdate and never clears itself, so after it completes the
    /// step stays at 103.
    /// </summary>
    public void Fade(float seconds) { fadeAt = t; fadeDur = Mathf.Max(0.1f, seconds); lastStep = -99; }      // dissolves away over `seconds`

    /// <summary>brief gold flare over the rim and stronger flames</summary>
    public void Flare(float seconds) { flareUntil = t + Mathf.Max(0.05f, seconds); lastStep = -99; }

    /// <summary>the fill material shared by every part</summary>
    public Material FillMaterial => front;

    static readonly int[,] Seg = {{0,1},{1,2},{2,3},{4,5},{5,6},{7,8},{8,9},{10,11},{11,12},{13,14},{14,15}};
    static readonly float[] SegR = {0.14f,0.13f,0.08f,0.06f,0.05f,0.06f,0.05f,0.07f,0.06f,0.07f,0.06f};
    bool rimOn = true;
    float flameK = 1f;

    void LateUpdate()
    {
        // Destroying itself runs OnDestroy, which removes the children and materials.
        if (!a) { Object.Destroy(this); return; }
        t += Time.deltaTime;
        // mirror every source part's visibility on its hulls each frame
        bool bodyOn = true;
        foreach (var p in parts)
        {
            if (!p.src) continue;
            bool on = p.src.enabled && !p.src.forceRenderingOff && p.src.gameObject.activeInHierarchy;
            // bodyOn stays true when no part is named "body".
            if (p.src.name == "body") bodyOn = on;
            if (p.back && p.back.enabled != on) p.back.enabled = on;
            // rimOn here is the value computed on the previous frame, because it is reset further
            // down.
            if (p.rim) { bool ro = on && rimOn; if (p.rim.enabled != ro) p.rim.enabled = ro; }
        }

        int step; float A; Color c; float hdr; float cloak;
        rimOn = true;
        bool flared = t < flareUntil;
        cloak = 1f;
        if (fadeAt >= 0f)
        {
            float f = Mathf.Clamp01((t - fadeAt) / fadeDur);
            // For example, f = 0.55 gives (int)2.2 = 2, so step 102 and A 0.15.
            step = 100 + Mathf.Min(3, (int)(f * 4));
            A = f < 0.25f ? 0.36f : f < 0.5f ? 0.26f : f < 0.75f ? 0.15f : 0.06f;
            // rim colour for the first 30% of the fade, then the dark gold
            c = f < 0.3f ? SnTones.AvatarRim : SnTones.Gold.dark;
            hdr = f < 0.3f ? RimHdr : BackHdr;
            rimOn = f < 0.6f;   // rim is its own hull mesh; turn it off explicitly or it outlives the dissolve
            cloak = f < 0.6f ? 4f : 0f;
        }
        else if (formAt >= 0f && t - formAt < formDur)
        {
            float f = Mathf.Clamp01((t - formAt) / formDur);
            step = 200 + Mathf.Min(3, (int)(f * 4));
            A = f < 0.25f ? 0.12f : f < 0.5f ? 0.22f : f < 0.75f ? 0.32f : FillAlpha;
            c = f < 0.75f ? SnTones.Gold.core : SnTones.AvatarRim;
            hdr = f < 0.75f ? 2.8f : RimHdr;
            cloak = 4f;
        }
        else
        {
            step = flared ? 1 : 0;
            A = FillAlpha;
            c = flared ? SnTones.Gold.core : SnTones.AvatarRim;
            hdr = flared ? 2.8f : RimHdr;
            cloak = flared ? 2f : 1f;
        }
        // Colours change only at quarter boundaries, so Form and Fade move in four discrete steps.
        if (step != lastStep)
        {
            lastStep = step;
            SnMat.SetColour(front, SnTones.AvatarFill, FillHdr, A);
            // At idle this gives 0.50 × 0.76 = 0.38.
            SnMat.SetColour(back, SnTones.AvatarBack, BackHdr, A * 0.76f);
            SnMat.SetColour(rim, c, hdr, 1f);
            // Markings turn transparent once a fade is more than half done; the step changes at
            // that point, so this is rechecked then.
            marks.SetColor("_Color",
                fadeAt >= 0f && t - fadeAt > fadeDur * 0.5f
                    ? new Color(0, 0, 0, 0)
                    : new Color(SnTones.AvatarMark.r * 1.6f, SnTones.AvatarMark.g * 1.6f,
                                SnTones.AvatarMark.b * 1.6f, 1));
        }
        flameK = cloak;
        Flames(Time.deltaTime, bodyOn);
    }

    void OnDestroy()
    {
        foreach (var p in parts)
        {
            if (p.back) Object.Destroy(p.back.gameObject);
            if (p.rim) Object.Destroy(p.rim.gameObject);
        }
        // Only the five materials are destroyed here; the cached meshes are shared and are kept.
        foreach (var o in owned) if (o) Object.Destroy(o);
        if (flameRoot)
        {
            foreach (var ps in flameRoot.GetComponentsInChildren<ParticleSystem>())
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            // The one-second delay lets particles already emitted, which live at most 0.6 s,
            // finish.
            Object.Destroy(flameRoot, 1f);
        }
    }
}
