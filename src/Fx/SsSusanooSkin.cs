using System.Collections.Generic;
using NR.Hero;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    /// <summary>Susanoo skin: every visible renderer of an avatar is redrawn with translucent chakra materials and gets a depth-only
    /// twin, outline renderers take a shared edge material, face parts are hidden, gold eyes appear from stage 1, and a flame wrap
    /// rides the body. One skin per avatar.</summary>
    public class SsSusanooSkin : MonoBehaviour
    {
        public int Stage { get; private set; }
        public HeroAvatar Avatar { get; private set; }
        public SsFlames Flames { get; private set; }

        private class Part { public Renderer src; public Renderer depth; public SkinnedMeshRenderer srcSkin, depthSkin; public Material[] mats; public bool[] armour; }
        private readonly List<Part> parts = new List<Part>();
        private readonly List<Renderer> edges = new List<Renderer>();      // _outline children: shown only while the body shows
        private readonly List<Renderer> edgeSrc = new List<Renderer>();
        private Material edgeMat;
        private Transform[] eyes;       // the gold reads as two eyes, not one ball
        private Vector3 eyeLocal;       // spot of the eyes (mesh read from UV0, rig fallback)
        private float lastStep = -1f;
        private float flick = 1f;

        /// <summary>Skin every visible renderer of <paramref name="avatar"/> and drive them at the chakra stage (0/1/2).</summary>
        public static SsSusanooSkin Apply(HeroAvatar avatar, int stage)
        {
            // A destroyed or missing avatar gives null, and no component is added.
            if (!avatar) return null;
            var sk = avatar.GetComponent<SsSusanooSkin>();
            // Only the first Apply on an avatar builds the skin. Later calls reuse the same
            // component and only change the stage.
            if (!sk) { sk = avatar.gameObject.AddComponent<SsSusanooSkin>(); sk.Avatar = avatar; sk.Build(); }
            // Out-of-range stages are clamped, so 5 becomes 2 and -1 becomes 0.
            sk.SetStage(Mathf.Clamp(stage, 0, 2));
            return sk;
        }

        public static bool UseAtlas = true;            // per-part source textures; off = flat chakra
        public static Vector3 EyeLocal = new Vector3(0.06f, 0.03f, 0.13f);       // fallback eye spot: side offset, height, forward
        public static Rect EyeCells = new Rect(0.625f, 0f, 0.125f, 0.0625f);     // UV cells of the eyes in the body texture
        public static int[] ArmourSubmeshes = { 1 };   // body submeshes treated as armour
        public static float FlameRate = 1f;            // multiplier on the flame strength
        public float Body = 1f, Armour = 1f, Glow = 1f, FlameStrength = 1f;    // flicker multiplies Body/Armour

        /// <summary>Eye spot used for the gold eyes: the mesh's own eye cells when UV0 can be read, else the fallback estimate.</summary>
        public Vector3 EyeLocalNow => eyeLocal;

        /// <summary>
        /// Runs once per avatar. It swaps materials in place on the avatar's renderers, adds depth
        /// twins beside them, then reads the eye spot and starts the flames from the body renderer.
        /// </summary>
        private void Build()
        {
            var tone = SsTones.Susanoo;
            edgeMat = SsMat.Edge(Color.Lerp(tone.core, tone.body, 0.55f), 1.35f, 2950);
            var arms = Avatar.GetComponentsInChildren<Renderer>(true);
            foreach (var r in arms)
            {
                // Depth twins, eyes and flame renderers live under the avatar too. Skipping them
                // keeps the skin from wrapping its own effect objects.
                if (!r || r is ParticleSystemRenderer || r.name.StartsWith("JJK_ssfx_")
                    || r.name.EndsWith("_ssdepth") || r.GetComponentInParent<SsFlames>()) continue;   // skip our own effect gear

                // Outline renderers take the edge material and are gated with the body.
                if (r.name.EndsWith("_outline") || r.name == "outline")
                {
                    // Every slot points at the one shared edge material, which OnDestroy destroys
                    // once.
                    var m = new Material[r.sharedMaterials.Length];
                    for (int i = 0; i < m.Length; i++) m[i] = edgeMat;
                    r.sharedMaterials = m;
                    edges.Add(r);
                    continue;
                }
                // Face parts and the back symbol are hidden completely.
                if (r.name.StartsWith("face_") || r.name == "back_symbol")
                {
                    // Hidden face parts are not added to parts, so LateUpdate never touches them.
                    r.forceRenderingOff = true;
                    continue;
                }

                var p = new Part { src = r, srcSkin = r as SkinnedMeshRenderer };
                var src = r.sharedMaterials;
                // One chakra material per submesh; for skinned meshes the submesh count rules, not the slot count.
                var sub = !p.srcSkin ? 1 : (p.srcSkin.sharedMesh ? p.srcSkin.sharedMesh.subMeshCount : 1);
                // There is at least one material. A skinned mesh with 3 submeshes but 2 material
                // slots gets 3 materials, and the third reuses the last slot's texture.
                int count = Mathf.Max(1, !p.srcSkin ? src.Length : sub);
                p.mats = new Material[count];
                p.armour = new bool[count];
                // Every slot of a non-skinned renderer is armour. On a skinned mesh, only the
                // listed submeshes of "body" are.
                bool even = !p.srcSkin;                                 // a plain mesh renderer counts as armour throughout
                for (int i = 0; i < count; i++)
                {
                    bool trim = even || (r.name == "body" && System.Array.IndexOf(ArmourSubmeshes, i) >= 0);
                    var own = i < src.Length ? src[i] : (src.Length > 0 ? src[src.Length - 1] : null);   // the submesh count rules, never the draw-call slot count
                    var tex = UseAtlas && own ? own.mainTexture : null;
                    // Armour uses queue 3002 and the body uses 3001, so translucent armour draws
                    // after the body it sits on.
                    p.mats[i] = SsMat.Chakra(trim ? Color.Lerp(tone.body, tone.core, 0.35f) : tone.body, 1.3f, 0.45f, tex, trim ? 3002 : 3001);
                    p.armour[i] = trim;
                }
                r.sharedMaterials = p.mats;

                if (p.srcSkin)
                {
                    // Depth twin on the same bones.
                    var depthGo = new GameObject(r.name + "_ssdepth") { layer = r.gameObject.layer };
                    // The twin is a sibling with the same local transform and shares the bones, so
                    // it skins into exactly the same pose.
                    depthGo.transform.SetParent(r.transform.parent, false);
                    depthGo.transform.localPosition = r.transform.localPosition;
                    depthGo.transform.localRotation = r.transform.localRotation;
                    depthGo.transform.localScale = r.transform.localScale;
                    var ds = depthGo.AddComponent<SkinnedMeshRenderer>();
                    ds.sharedMesh = p.srcSkin.sharedMesh;
                    ds.bones = p.srcSkin.bones;
                    ds.rootBone = p.srcSkin.rootBone;
                    ds.localBounds = p.srcSkin.localBounds;
                    ds.updateWhenOffscreen = p.srcSkin.updateWhenOffscreen;
                    ds.quality = p.srcSkin.quality;
                    ds.shadowCastingMode = ShadowCastingMode.Off;
                    ds.receiveShadows = false;
                    var dm = new Material[count];
                    // One depth material per chakra material, so the submesh count matches the
                    // source.
                    for (int i = 0; i < count; i++) dm[i] = MdMat.DepthOnly;
                    ds.sharedMaterials = dm;                                                 // depth only
                    p.depth = ds;
                    p.depthSkin = ds;
                }
                else
                {
                    // Mesh renderers get a depth twin from their own MeshFilter.
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf && mf.sharedMesh)
                    {
                        var depthGo = new GameObject(r.name + "_ssdepth") { layer = r.gameObject.layer };
                        // As a child with an identity local transform, the twin follows the
                        // renderer wherever it moves.
                        depthGo.transform.SetParent(r.transform, false);
                        depthGo.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                        var ds = depthGo.AddComponent<MeshRenderer>();
                        var dm = new Material[count];
                        for (int i = 0; i < count; i++) dm[i] = MdMat.DepthOnly;
                        ds.sharedMaterials = dm;                             // depth only
                        ds.shadowCastingMode = ShadowCastingMode.Off;
                        ds.receiveShadows = false;
                        p.depth = ds;
                    }
                }
                // Translucent chakra casts and receives no shadows.
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                parts.Add(p);
            }
            var body = Avatar.transform.Find("body");
            var bodyR = body ? body.GetComponent<SkinnedMeshRenderer>() : null;

            eyeLocal = FindEyes(bodyR);

            // The flames take the body renderer as their emitter; without it they fall back to a
            // sphere.
            Flames = SsFlames.On(Avatar.transform, 1f, bodyR, silhouette: true);
        }

        /// <summary>The eye spot: the centroid of the mesh's vertices in the eye cells when UV0 can be read, relative to the head
        /// bone's bind position, else the fallback estimate.</summary>
        Vector3 FindEyes(SkinnedMeshRenderer smr)
        {
            try
            {
                var mesh = smr ? smr.sharedMesh : null;
                if (!mesh || !mesh.isReadable) return EyeLocal;
                var uv = mesh.uv; var v = mesh.vertices;
                if (uv == null || uv.Length != v.Length) return EyeLocal;
                Vector3 sum = Vector3.zero; int n = 0;
                // Only vertices on the +x side are summed, giving one eye. SetStage mirrors it by
                // negating x.
                for (int i = 0; i < v.Length; i++) if (EyeCells.Contains(uv[i]) && v[i].x > 0f) { sum += v[i]; n++; }
                // Fewer than 3 matching vertices counts as no eye found.
                if (n < 3) return EyeLocal;
                var bind = Avatar.Pack != null && Avatar.Pack.Bind != null ? Avatar.Pack.Bind : HeroModel.Bind;
                // Bone 3 is the same head bone that the eyes are parented to in SetStage. The
                // inverse bind pose maps that bone's origin into mesh space.
                var root = bind[3].inverse.MultiplyPoint3x4(Vector3.zero);      // head bone
                return sum / n - root;                              // mesh-local eye centroid -> head-bone-local, as EyeLocal is defined
            }
            catch { return EyeLocal; }
        }

        /// <summary>Chakra stage: sets the flame size, and from stage 1 puts two gold eyes on the head bone.</summary>
        void SetStage(int stage)
        {
            Stage = stage;
            // The scale factor has a floor of 0.5. For example, scale 2 at stage 1 gives 2 × 0.6 =
            // 1.2, and scale 0.2 at stage 0 gives 0.5 × 0.5 = 0.25.
            if (Flames) Flames.Size = Mathf.Max(0.5f, Avatar.Scale) * (stage == 0 ? 0.5f : 0.6f);
            // The eyes are built once, and only when the head bone exists.
            if (stage >= 1 && eyes == null && Avatar.B[3])
            {
                // Two small gold ovals on the head bone, left first.
                eyes = new Transform[2];
                var eyeMat = NrMat.Tint(NrK.Hex("FFE66A"), 3f, true);
                for (int i = 0; i < 2; i++)
                {
                    var e = SsK.Obj("JJK_ssfx_eye", Avatar.B[3], NrMesh.Ball, eyeMat);
                    // Eye 0 sits at +x and eye 1 at -x. The opposite tilts mirror the pair.
                    e.transform.localPosition = new Vector3(eyeLocal.x * (i == 0 ? 1f : -1f), eyeLocal.y, eyeLocal.z);
                    e.transform.localRotation = Quaternion.Euler(0, 0, i == 0 ? -12f : 12f);
                    e.transform.localScale = new Vector3(0.06f, 0.026f, 0.024f);
                    eyes[i] = e.transform;
                }
            }
        }

        private void LateUpdate()
        {
            if (!Avatar) return;
            // Per-step flicker: one shared phase, ~12Hz.
            var st = Mathf.Floor(Time.time * 12f);
            // Flick changes only when the 12 Hz step changes, so it is steady between steps. The
            // instance id offsets the hash per skin.
            if (st != lastStep) { lastStep = st; flick = 0.92f + 0.16f * SsK.Hash(st + GetInstanceID() * 0.01f); }
            var tone = SsTones.Susanoo;
            bool live = false;
            foreach (var p in parts)
            {
                if (!p.src) continue;
                bool on = p.src.enabled && !p.src.forceRenderingOff && p.src.gameObject.activeInHierarchy;
                if (on) live = true;
                if (p.depth)
                {
                    // Once the body is nearly invisible, its depth twin stops writing depth too.
                    bool depthOn = on && Body > 0.02f;
                    if (p.depth.enabled != depthOn) p.depth.enabled = depthOn;
                    // If the source mesh is swapped at runtime, the twin follows it, so depth
                    // stays aligned.
                    if (p.depthSkin && p.srcSkin && p.depthSkin.sharedMesh != p.srcSkin.sharedMesh) p.depthSkin.sharedMesh = p.srcSkin.sharedMesh;
                }
                for (int i = 0; i < p.mats.Length; i++)
                {
                    var m = p.mats[i]; if (!m) continue;
                    bool slotArmour = p.armour[i];
                    // For example, a body slot at stage 1 with Body 1 and flick 1.05 gives alpha
                    // 0.58 × 1.05 ≈ 0.61. The result is clamped to 0–1 below.
                    float a = (slotArmour ? 0.78f : Stage == 0 ? 0.66f : 0.58f) * (slotArmour ? Armour : Body) * flick;
                    // 2 - flick moves opposite to alpha, so a dimmer step glows slightly brighter.
                    float k = (slotArmour ? 1.15f : 1.05f) * Glow * (2f - flick);
                    var col = slotArmour ? Color.Lerp(tone.body, tone.core, 0.35f) : tone.body;
                    if (UseAtlas && m.mainTexture && m.mainTexture != NrTex.White) col = Color.white;   // a textured part keeps its own colours
                    m.SetColor("_Color", new Color(col.r * k, col.g * k, col.b * k, Mathf.Clamp01(a)));
                }
            }
            // Edges show only while the body shows.
            for (int i = 0; i < edges.Count; i++)
            {
                var e = edges[i]; if (!e) continue;
                bool show = Body > 0.3f && live;
                // The flag is written only when it changes.
                if (e.forceRenderingOff == show) e.forceRenderingOff = !show;
            }
            if (eyes != null) foreach (var e in eyes) if (e) e.gameObject.SetActive(Body > 0.5f && live);
            if (Flames)
            {
                // With no part visible, the flame strength drops to zero.
                Flames.Strength = FlameStrength * FlameRate * (live ? 1f : 0f);
                Flames.Guard = RiderChest();
            }
        }

        /// <summary>The chest of a visible rider on this avatar, which the flames keep clear of.</summary>
        private Vector3? RiderChest()
        {
            // No BigAvatar, or no visible rider, gives null and turns the guard off.
            var big = Avatar.GetComponent<BigAvatar>();
            if (big && big.Rider && big.Rider.Visible) return big.Rider.ChestPos;
            return null;
        }

        void OnDestroy()
        {
            // Flames get a short fade-out instead of vanishing along with the skin.
            if (Flames) Flames.Off(0.3f);
            foreach (var p in parts) if (p.depth) Destroy(p.depth.gameObject);
            foreach (var p in parts) if (p.mats != null) foreach (var m in p.mats) if (m) Destroy(m);
            if (edgeMat) Destroy(edgeMat);
        }
    }
}
