/*
 * Loads each hero's meshes, materials, chain bones and props from asset files into Pack records
 * kept in a static dictionary, then hangs them on a cloned humanoid unit. Load captures the rig's
 * bind poses and builds the shared outline, red and green materials; LoadPack falls back to that
 * static Bind when a spec and its shared pack carry none, so Load should run before such packs are
 * built. LoadPack either builds its own kit, face, hair and props or reuses another Pack's, then
 * overlays own hands, extras, hair and a back emblem. BuildBaseFrom clones the template, swaps the
 * body on every LOD renderer and spawns skinned renderers for head, hair, hands, emblem and
 * decals, using mesh copies cached per source mesh. Chain bones get transforms built under the rig
 * and bind poses appended after the rig's own, in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;
using NR.Fx;
using NR.Content;
using NR.Anim;
using Object = UnityEngine.Object;
using Landfall.TABS.GameMode;

namespace NR.Hero
{
    // Each hero ships as separately imported assets:
    //   body (+ body_lod1), head, hair, hand_{L,R}_{relaxed,fist,open,point},
    //   face decal meshes, props and physics add-ons, each with optional manifest_*.json
    //   carrying extra_bones with a position relative to their parent.
    public static class HeroModel
    {
        /// <summary>
        /// Default hand list for PackSpec.Hands; each entry is also the file name looked up in the
        /// hero directory, and BuildBaseFrom activates only the two relaxed entries.
        /// </summary>
        public static readonly string[] HandNames =
        {
            "hand_L_relaxed", "hand_R_relaxed", "hand_L_fist", "hand_R_fist",
            "hand_L_open", "hand_R_open", "hand_L_point", "hand_R_point"
        };
        /// <summary>
        /// Decal files LoadPack looks for; DecalMat gives the first four their own materials and
        /// sends anything else to BloodMat.
        /// </summary>
        public static readonly string[] DecalNames =
        {
            "face_eyes", "face_brows", "face_mouth", "face_cyber", "face_blood"
        };

        /// <summary>
        /// Body mesh set: Body is LOD0, Lod1 falls back to Body when no lod1 file exists, and
        /// Out0/Out1 are outline shells built only when outlines are requested; Hands and
        /// HandOutlines are keyed by hand name.
        /// </summary>
        public class Kit
        {
            public string Key;
            public Mesh Body, Lod1, Out0, Out1;
            public readonly Dictionary<string, Mesh> Hands = new Dictionary<string, Mesh>();
            public readonly Dictionary<string, Mesh> HandOutlines = new Dictionary<string, Mesh>();
            public string BodyFile;       // "body" or "-" (no body, hands only)
            public Material Atlas;
        }
        /// <summary>
        /// Pos is used as a rest position in the same space as the bind poses: ChainBonesFor
        /// subtracts the parent's rest position from it and ExtendBind turns it into a translation.
        /// </summary>
        public class XBone { public string Name, Parent; public Vector3 Pos; }

        /// <summary>
        /// A chain-bone add-on loaded through LoadHairFile; its spring values start at these
        /// defaults and are overridden from the manifest's "spring" object, and it is kept only
        /// when its mesh was built.
        /// </summary>
        public class Extra
        {
            public string Name;           // "jacket" — manifest/mesh are derived from it
            public Mesh Mesh, Outline;
            public List<XBone> Bones = new List<XBone>();
            public float Stiffness = 6f, Damping = 0.84f, Gravity = 0.6f;
        }
        // A character's full material and mesh set.
        public class Pack
        {
            public string Key;
            public Kit Kit;
            public Mesh Head, HeadOutline, Hair, HairOutline;
            public Material EyeMat, BrowMat, MouthMat, CyberFaceMat, BloodMat, SkinMat, HairMat;
            public Mesh BackSymbol;           // head-driven emblem behind the hero
            public Material BackSymbolMat;
            public Mesh MouthBig;
            public Material MouthBigMat;
            public bool Sway;                 // hair/cloth swing
            public Matrix4x4[] Bind;          // bind the hair+props were skinned to
            /// <summary>
            /// Chained string comparison; any name outside the first four, including unknown ones,
            /// returns BloodMat, and BuildBaseFrom skips a decal whose material is null.
            /// </summary>
            public Material DecalMat(string n) => n == "face_eyes" ? EyeMat : n == "face_brows" ? BrowMat :
                                                  n == "face_mouth" ? MouthMat : n == "face_cyber" ? CyberFaceMat : BloodMat;
            /// <summary>
            /// Filled by LoadHairFile from the hair manifest, or the shared pack's list object
            /// itself when hair is borrowed.
            /// </summary>
            public List<XBone> HairBones = new List<XBone>();
            public Dictionary<string, Mesh> Decals = new Dictionary<string, Mesh>();
            /// <summary>
            /// Up to four eye textures; EyeMat starts on page 0 when any exist.
            /// </summary>
            public Texture2D[] EyePages = new Texture2D[0];
            public readonly List<Extra> Extras = new List<Extra>();        // physics add-ons such as a jacket
            public Dictionary<string, Prop> Props = new Dictionary<string, Prop>();
            public float Scale = 1.04f;
            /// <summary>
            /// When true and SkinMat exists, hand renderers use SkinMat; otherwise they use the kit
            /// atlas.
            /// </summary>
            public bool SkinHands = true;
        }
        // A detached piece of kit bolted onto the bone rig.
        public class Prop
        {
            public string Name;
            public Mesh Mesh, Outline;
            /// <summary>
            /// Defaults to the tip of the mesh along +z and is replaced by a manifest muzzle when
            /// one is given.
            /// </summary>
            public Vector3 Muzzle;       // muzzle in prop-local space
            public Vector3[] Muzzles;    // one per barrel
            public Vector3 MuzzleDir = Vector3.forward; // prop-local direction fired along
            public Material Mat;
            /// <summary>
            /// Set only when the manifest's hand bone name matches AnimClip.BoneNames.
            /// </summary>
            public int Bone = -1;        // bone rig index the prop follows; -1 = none
            public Vector3 Offset = new Vector3(0.045f, -0.006f, 0f);   // bone-local
        }
        /// <summary>
        /// Keyed by spec key; loading a spec with a key already present replaces the entry.
        /// </summary>
        public static readonly Dictionary<string, Pack> Packs = new Dictionary<string, Pack>();

        /// <summary>
        /// Guards Load so only the first call sets Bind and the materials; later calls with a
        /// different bind are ignored.
        /// </summary>
        public static bool Loaded;
        public static Matrix4x4[] Bind;
        public static Material Outline, Red, Green;

        public static Transform[] HairBonesFor(Pack p, Transform[] bones16, Transform host)
        {
            // A null pack gets the rig bones back unchanged.
            if (p == null) return bones16;
            return ChainBonesFor(p, p.HairBones, bones16);
        }

        // Build the xb_* chain transforms for one extra_bones list. Chain bones may parent
        // off an earlier chain bone.
        public static Transform[] ChainBonesFor(Pack p, List<XBone> list, Transform[] bones16)
        {
            // No chain bones returns the same input array, not a copy.
            if (list == null || list.Count == 0) return bones16;
            // Pack-specific bind first, otherwise the rig bind captured by Load.
            var bind = p.Bind ?? Bind;
            var all = bones16.ToList();
            var made = new Dictionary<string, Transform>();
            foreach (var xb in list)
            {
                Transform pt; Vector3 ppos;
                // A parent built earlier in this list supplies its rest position from its own
                // XBone entry, so a chain bone must come after its parent; a parent not yet built
                // is looked up as a rig bone name instead.
                if (made.TryGetValue(xb.Parent, out pt)) ppos = list.First(x => x.Name == xb.Parent).Pos;
                else
                {
                    int i = Array.IndexOf(AnimClip.BoneNames, xb.Parent);
                    // Unknown parent names fall back to rig bone 2, the same index LoadHairFile
                    // uses for out-of-range weights.
                    if (i < 0) i = 2;
                    pt = bones16[i];
                    // A bind matrix maps model space into bone space, so its inverse applied to
                    // the origin gives the bone's rest position in model space.
                    ppos = bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
                }
                var go = new GameObject("JJK_xb_" + xb.Name).transform;
                go.SetParent(pt, false);
                // Local offset is the difference of rest positions, e.g. parent rest (0, 1.5, 0)
                // and xb.Pos (0, 1.6, -0.1) give localPosition (0, 0.1, -0.1).
                go.localPosition = xb.Pos - ppos;
                go.localRotation = Quaternion.identity;
                made[xb.Name] = go;
                // New transforms are appended in list order, the same order ExtendBind appends
                // their bind poses, so weight index rig-length + j reaches chain bone j when the
                // rig part has the same length.
                all.Add(go);
            }
            return all.ToArray();
        }

        /// <summary>
        /// Standard-shader material with specular highlights off; with no texture it stays
        /// untextured and gets no emission.
        /// </summary>
        internal static Material Std(Texture2D tex, string name, float gloss = 0.16f, float emission = 0.12f)
        {
            var m = new Material(Shader.Find("Standard")) { name = "JJK_hero_" + name };
            if (tex) m.mainTexture = tex;
            m.color = Color.white;
            // No specular lobe; gloss stays for soft shading.
            m.SetFloat("_Glossiness", gloss);
            m.SetFloat("_Metallic", 0f);
            m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            m.SetFloat("_SpecularHighlights", 0f);
            // A little emission keeps the side that faces away from the sun readable
            if (tex && emission > 0)
            {
                // Emission reuses the albedo texture scaled to a grey level, e.g. emission 0.3
                // gives colour (0.3, 0.3, 0.3).
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", tex);
                m.SetColor("_EmissionColor", new Color(emission, emission, emission));
                // Zero is MaterialGlobalIlluminationFlags.None, so the emission adds no light to
                // global illumination.
                m.globalIlluminationFlags = 0;
            }
            // Materials survive scene loads because packs are built once and reused.
            Object.DontDestroyOnLoad(m);
            return m;
        }
        // Transparent decal materials (eyes/brows/mouth): queue offset AND ZWrite off, so they
        // sort after the head and never punch depth holes.
        internal static Material Face(string tex, string name, int q)
        {
            var m = new Material(Shader.Find("Particles/Standard Unlit")) { name = "JJK_hero_face_" + name };
            FxMat.Setup(m, Blend.Alpha, false);
            m.renderQueue = 2470 + q;
            m.SetFloat("_ZWrite", 0f);
            m.SetColor("_Color", Color.white);
            // A missing texture leaves mainTexture unset, which later keeps that decal renderer
            // inactive.
            if (tex != null && JAssets.Has("tex/" + tex)) m.mainTexture = JAssets.Tex("tex/" + tex, true, TextureWrapMode.Clamp, false);
            Object.DontDestroyOnLoad(m);
            return m;
        }


        /// <summary>
        /// Flat-colour unlit material used for outlines, straps and vials.
        /// </summary>
        static Material Unlit(Color c, string name)
        {
            var m = new Material(Shader.Find("Unlit/Color")) { name = "JJK_hero_" + name, color = c };
            Object.DontDestroyOnLoad(m);
            return m;
        }
        // Paint every vertex white so no vertex colour tints the mesh.
        internal static Mesh White(Mesh m)
        {
            // Overwrites the mesh's colours in place and returns the same mesh.
            var cs = new Color32[m.vertexCount];
            for (int i = 0; i < cs.Length; i++) cs[i] = new Color32(255, 255, 255, 255);
            m.colors32 = cs;
            return m;
        }

        /// <summary>
        /// Asset path of a mesh file, e.g. ("heroes/a", "head") gives "heroes/a/head.gjm".
        /// </summary>
        static string P(string dir, string f) => dir + "/" + f + ".gjm";

        public static void Load(Matrix4x4[] bind)
        {
            // Only the first call counts; BuildBaseFrom calls this on every build.
            if (Loaded) return;
            Loaded = true;
            Bind = bind;

            Outline = Unlit(new Color(0.06f, 0.04f, 0.05f, 1f), "outline");
            Red = Unlit(new Color(1f, 0.16f, 0.22f), "red_strips");
            Green = Unlit(new Color(0.42f, 1f, 0.48f), "green_vials");
        }

        /// <summary>
        /// Returns a copy of the rig bind with each named bone shifted so its rest position becomes
        /// the given point, or null when inputs are missing or nothing moved.
        /// </summary>
        public static Matrix4x4[] MovedBind(Dictionary<string, Vector3> rest)
        {
            if (Bind == null || rest == null || rest.Count == 0) return null;
            var b = (Matrix4x4[])Bind.Clone();
            int n = 0;
            foreach (var kv in rest)
            {
                int i = Array.IndexOf(AnimClip.BoneNames, kv.Key);
                // Unknown bone names and indices past the bind are skipped.
                if (i < 0 || i >= b.Length) continue;
                var rigRest = Bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
                // Differences under 1e-4 units (squared 1e-8) count as unchanged.
                if ((rigRest - kv.Value).sqrMagnitude < 1e-8f) continue;
                // The new matrix maps the wanted point to the bone origin: e.g. rig rest (0, 1, 0)
                // and wanted (0, 1.1, 0) give Bind[i] * Translate(0, -0.1, 0), and Bind[i] applied
                // to (0, 1, 0) is the origin.
                b[i] = Bind[i] * Matrix4x4.Translate(rigRest - kv.Value);
                n++;
            }
            return n > 0 ? b : null;
        }

        /// <summary>
        /// Input to LoadPack; ShareBody must be a pack that has already been loaded.
        /// </summary>
        public class PackSpec
        {
            public string Key, Dir, Atlas, FacePrefix, MarkTex, PropDir;
            public Pack ShareBody;            // reuse someone else's body/skin/hair/props
            public string BackDecal, BackTex; // head-driven emblem mesh + texture
            public bool BackGlow, Sway;
            public Matrix4x4[] Bind;          // bind this pack's hair+props were skinned to
            public string[] OwnHands;         // give this pack its own hands
            public string[] Extras;           // physics add-ons that ride their own manifest
            public string GlowTex;            // self-illum texture
            public string Body = "body", Hair = "hair", HairManifest = "manifest_hair.json";
            /// <summary>
            /// Hands defaults to the shared HandNames array; PropNames is empty, so no props load
            /// unless listed.
            /// </summary>
            public string[] Hands = HandNames, PropNames = new string[0];
            public float Scale = 1.04f;
            public Color BackColor = Color.white;
            public float Glow = 0.6f;
        }

        /// <summary>
        /// A missing body file leaves Body, Lod1 and outlines null, which is how "-" loads hands
        /// only; only hands whose file exists get entries.
        /// </summary>
        internal static Kit LoadKit(string key, string dir, string body, Material atlas,
                                  string[] hands, Matrix4x4[] bind, bool ol)
        {
            var kit = new Kit { Key = key, Atlas = atlas, BodyFile = body };
            if (JAssets.Has(P(dir, body)))
            {
                var d = JAssets.ReadGjm(P(dir, body));
                kit.Body = JAssets.BuildMesh(d, bind, "JJK_" + key + "_body");
                // Outline shell widths grow with coarseness: 0.0055 for the body, 0.007 for lod1,
                // 0.0045 for hands.
                if (ol) kit.Out0 = JAssets.BuildOutlineMesh(d, bind, "JJK_" + key + "_body", 0.0055f);
                if (JAssets.Has(P(dir, body + "_lod1")))
                {
                    var d1 = JAssets.ReadGjm(P(dir, body + "_lod1"));
                    kit.Lod1 = JAssets.BuildMesh(d1, bind, "JJK_" + key + "_lod1");
                    if (ol) kit.Out1 = JAssets.BuildOutlineMesh(d1, bind, "JJK_" + key + "_lod1", 0.007f);
                }
                else kit.Lod1 = kit.Body;
            }
            foreach (var hn in hands)
                if (JAssets.Has(P(dir, hn)))
                {
                    var d = JAssets.ReadGjm(P(dir, hn));
                    kit.Hands[hn] = JAssets.BuildMesh(d, bind, "JJK_" + key + "_" + hn);
                    if (ol) kit.HandOutlines[hn] = JAssets.BuildOutlineMesh(d, bind, "JJK_" + key + "_" + hn, 0.0045f);
                }
            return kit;
        }

        // One held weapon / cursed tool, shipped as its own .gjm with optional manifest data.
        // `into` gathers props under their names.
        internal static void LoadProp(string dir, string n, Material mat,
            Dictionary<string, object> man, bool ol, Dictionary<string, Prop> into = null)
        {
            var f = dir + "/" + n + ".gjm";
            if (!JAssets.Has(f)) return;
            // Any failure while building a prop logs a warning and skips only that prop.
            try
            {
                var d = JAssets.ReadGjm(f);
                var p = new Prop { Name = n, Mesh = JAssets.BuildStaticMesh(d, "JJK_dvprop_" + n), Mat = mat };
                if (ol) p.Outline = JAssets.BuildStaticOutline(d, "JJK_dvprop_" + n, 0.005f);
                // Default muzzle sits on the prop's z axis at the far end of its bounds.
                p.Muzzle = new Vector3(0, 0, p.Mesh.bounds.max.z);   // tip of the blade by default
                // Entries are looked up by prop name under the first of "parts", "props" or the
                // root that is non-null.
                var entry = man != null ? MiniJson.Get(MiniJson.Get(man, "parts") ?? MiniJson.Get(man, "props") ?? man, n) : null;
                // Muzzle keys are tried in order: "muzzle", "muzzle_point", "tip".
                if (entry != null) MiniJson.Vec3(MiniJson.Get(entry, "muzzle") ?? MiniJson.Get(entry, "muzzle_point") ?? MiniJson.Get(entry, "tip"), out p.Muzzle);
                var my = entry != null ? MiniJson.Arr(MiniJson.Get(entry, "muzzles")) : null;
                // Muzzles is set only when a "muzzles" array exists; entries that don't parse as
                // vectors are dropped.
                if (my != null) { var lst = new List<Vector3>(); foreach (var z in my) { if (MiniJson.Vec3(z, out var q)) lst.Add(q); } p.Muzzles = lst.ToArray(); }
                // Near-zero directions are ignored so normalizing never yields a zero vector.
                if (entry != null && MiniJson.Vec3(MiniJson.Get(entry, "muzzle_dir"), out var dir2) && dir2.sqrMagnitude > 1e-6f)
                    p.MuzzleDir = dir2.normalized;
                var h = entry != null ? MiniJson.Get(entry, "hand") : null;
                if (h != null)
                {
                    int bi = Array.IndexOf(AnimClip.BoneNames, MiniJson.Get(h, "bone") as string);
                    if (bi >= 0) p.Bone = bi;
                    if (MiniJson.Vec3(MiniJson.Get(h, "offset_from_hand_bone"), out var off)) p.Offset = off;
                }
                // With no target dictionary the prop is built and then discarded.
                if (into != null) into[n] = p;
            }
            catch (Exception e) { NRPlugin.Log.LogWarning("prop " + n + ": " + e.Message); }
        }

        /// <summary>
        /// Appends manifest bones to the caller's list, extends the bind with them, clamps weights
        /// and builds the mesh; a missing mesh file leaves both outputs null and the list
        /// untouched.
        /// </summary>
        internal static void LoadHairFile(string dir, string file, string manifest, Matrix4x4[] bind,
                                        bool ol, List<XBone> HairBones,
                                        out Mesh hair, out Mesh outline, string meshName,
                                        float outlineWidth = 0.0045f)
        {
            hair = null; outline = null;
            if (!JAssets.Has(P(dir, file))) return;
            try
            {
                if (JAssets.Has(dir + "/" + manifest))
                {
                    var man = MiniJson.Parse(File.ReadAllText(JAssets.PathOf(dir + "/" + manifest)));
                    var parts = MiniJson.Arr(MiniJson.Get(man, "parts"));
                    // Bones are read only from the first part, or from the root when there is no
                    // "parts" array.
                    var part0 = parts != null && parts.Count > 0 ? parts[0] : man;
                    var xb = MiniJson.Arr(MiniJson.Get(part0, "extra_bones"));
                    if (xb != null) foreach (var e in xb)
                    {
                        var b = new XBone { Name = MiniJson.Get(e, "name") as string, Parent = MiniJson.Get(e, "parent") as string };
                        // Entries lacking a name, a parent or a parseable pos are skipped.
                        if (b.Name != null && b.Parent != null && MiniJson.Vec3(MiniJson.Get(e, "pos"), out b.Pos)) HairBones.Add(b);
                    }
                }
            }
            catch (Exception e) { NRPlugin.Log.LogWarning("hair manifest " + dir + "/" + manifest + ": " + e.Message); }
            // Runs even when the manifest failed; with no bones the bind is returned unchanged.
            var ebind = ExtendBind(bind, HairBones);
            var d = JAssets.ReadGjm(P(dir, file));
            for (int i = 0; i < d.bw.Length; i++)        // clamp weights that point past the bind
            {
                var w = d.bw[i];
                // Indices beyond the extended bind are redirected to rig bone 2 while their
                // weights stay as they are.
                if (w.boneIndex0 >= ebind.Length) w.boneIndex0 = 2;
                if (w.boneIndex1 >= ebind.Length) w.boneIndex1 = 2;
                if (w.boneIndex2 >= ebind.Length) w.boneIndex2 = 2;
                if (w.boneIndex3 >= ebind.Length) w.boneIndex3 = 2;
                d.bw[i] = w;
            }
            hair = JAssets.BuildMesh(d, ebind, meshName);
            if (ol) outline = JAssets.BuildOutlineMesh(d, ebind, meshName, outlineWidth);
        }

        // One hero's wiring.
        public static Pack LoadPack(PackSpec s)
        {
            // Outlines are always built for packs loaded here.
            bool ol = true;  // shell outlines
            // Bind resolution: the spec's own, then the shared pack's, then the rig's.
            var p = new Pack { Key = s.Key, Scale = s.Scale, Sway = s.Sway, Bind = s.Bind ?? s.ShareBody?.Bind };
            var bind = p.Bind ?? HeroModel.Bind;

            if (s.ShareBody != null)   // reuse another pack's body/face/hair/props
            {
                var src = s.ShareBody;
                // These are reference assignments, so a sharing pack and its source hold the same
                // kit, dictionaries and materials.
                p.Kit = src.Kit; p.Head = src.Head; p.HeadOutline = src.HeadOutline;
                p.Decals = src.Decals; p.EyePages = src.EyePages; p.EyeMat = src.EyeMat;
                p.BrowMat = src.BrowMat; p.MouthMat = src.MouthMat; p.CyberFaceMat = src.CyberFaceMat; p.BloodMat = src.BloodMat;
                p.SkinMat = src.SkinMat; p.HairMat = src.HairMat; p.Props = src.Props;
                p.SkinHands = src.SkinHands;
            }
            else
            {
                // Atlas is null when unset or missing, giving untextured materials.
                var atlas = s.Atlas != null && JAssets.Has(s.Dir + "/" + s.Atlas) ? JAssets.Tex(s.Dir + "/" + s.Atlas, true, TextureWrapMode.Clamp, false) : null;
                // This material becomes the kit's Atlas, used for body submesh 0 and for the team
                // slot when no team material exists.
                var skinMat = Std(atlas, s.Key + "_atlas");
                p.SkinMat = Std(atlas, s.Key + "_skin", 0.12f, 0.30f);   // own emission so skin stops going black in shade
                p.HairMat = Std(atlas, s.Key + "_hair", 0.2f, 0.24f);
                if (s.GlowTex != null && JAssets.Has(s.Dir + "/" + s.GlowTex))
                {
                    var g = JAssets.Tex(s.Dir + "/" + s.GlowTex, true, TextureWrapMode.Clamp, false);
                    // A glow texture replaces the emission Std set up, at grey level s.Glow, on
                    // all three materials.
                    foreach (var m in new[] { skinMat, p.SkinMat, p.HairMat })
                    {
                        m.EnableKeyword("_EMISSION"); m.SetTexture("_EmissionMap", g);
                        m.SetColor("_EmissionColor", new Color(s.Glow, s.Glow, s.Glow));
                        m.globalIlluminationFlags = 0;
                    }
                }
                if (JAssets.Has(P(s.Dir, "head"))) { var d = JAssets.ReadGjm(P(s.Dir, "head")); p.Head = JAssets.BuildMesh(d, bind, "JJK_" + s.Key + "_head"); if (ol) p.HeadOutline = JAssets.BuildOutlineMesh(d, bind, "JJK_" + s.Key + "_head", 0.0055f); }
                p.Kit = LoadKit(s.Key, s.Dir, s.Body, skinMat, s.Hands, bind, ol);
                // Decal meshes are whitened so vertex colours don't tint the decal textures.
                foreach (var dn in DecalNames) if (JAssets.Has(P(s.Dir, dn))) { var d = JAssets.ReadGjm(P(s.Dir, dn)); p.Decals[dn] = White(JAssets.BuildMesh(d, bind, "JJK_" + s.Key + "_" + dn));
                }
                var eyes = new List<Texture2D>();
                // Reads tex/<prefix>eyes_0..3.png and stops at the first missing index, e.g.
                // eyes_0 and eyes_2 present load only one page.
                for (int i = 0; i < 4 && JAssets.Has("tex/" + s.FacePrefix + "eyes_" + i + ".png"); i++) eyes.Add(JAssets.Tex("tex/" + s.FacePrefix + "eyes_" + i + ".png", true, TextureWrapMode.Clamp, false));
                p.EyePages = eyes.ToArray();
                p.EyeMat = Face(null, s.Key + "_eyes", 2);
                if (p.EyePages.Length > 0) p.EyeMat.mainTexture = p.EyePages[0];
                p.BrowMat = Face(s.FacePrefix + "brows.png", s.Key + "_brows", 3);
                p.MouthMat = Face(s.FacePrefix + "mouth.png", s.Key + "_mouth", 2);
                // MarkTex, when set, replaces the default cyber texture.
                p.CyberFaceMat = Face(s.MarkTex ?? s.FacePrefix + "cyber.png", s.Key + "_mark", 1);
                p.BloodMat = Face(s.FacePrefix + "blood.png", s.Key + "_blood", 4);
                if (s.PropDir != null)
                {
                    // Props use their own atlas from PropDir when present, otherwise the hero
                    // atlas, with more gloss and less emission.
                    var props = Std(JAssets.Has(s.PropDir + "/" + s.Key + "_props_atlas.png") ? JAssets.Tex(s.PropDir + "/" + s.Key + "_props_atlas.png", true, TextureWrapMode.Clamp, false) : atlas,
                                    s.Key + "_props", 0.3f, 0.08f);
                    Dictionary<string, object> man = null;
                    // An unreadable manifest is ignored; props then load with default muzzle,
                    // direction and offset.
                    try { if (JAssets.Has(s.PropDir + "/manifest.json")) man = MiniJson.Obj(MiniJson.Parse(File.ReadAllText(JAssets.PathOf(s.PropDir + "/manifest.json")))); } catch { }
                    foreach (var pn in s.PropNames) LoadProp(s.PropDir, pn, props, man, ol, p.Props);
                }
            }
            // OwnHands builds a fresh kit: body, outlines and hands from the shared kit, then this
            // pack's hand files over them.
            if (s.ShareBody != null && s.OwnHands != null && s.ShareBody.Kit != null)
            {
                var src = s.ShareBody.Kit;   // body and outlines come from the shared kit
                var kit = new Kit { Key = src.Key + "_" + s.Key, Body = src.Body, Lod1 = src.Lod1,
                                    Out0 = src.Out0, Out1 = src.Out1, Atlas = src.Atlas, BodyFile = src.BodyFile };
                foreach (var kv in src.Hands) kit.Hands[kv.Key] = kv.Value;
                foreach (var kv in src.HandOutlines) kit.HandOutlines[kv.Key] = kv.Value;
                // no body file: load only this pack's own hand meshes over the shared ones
                var own = LoadKit(s.Key, s.Dir, "-", src.Atlas, s.OwnHands, bind, ol);
                // Own hands replace shared ones with the same name; names without an own file keep
                // the shared mesh.
                foreach (var kv in own.Hands) kit.Hands[kv.Key] = kv.Value;
                foreach (var kv in own.HandOutlines) kit.HandOutlines[kv.Key] = kv.Value;
                p.Kit = kit;
            }
            // Each extra is loaded like hair with its own bone list and manifest, which is read a
            // second time for spring values.
            if (s.Extras != null) foreach (var name in s.Extras)
            {
                var e = new Extra { Name = name };
                LoadHairFile(s.Dir, name, "manifest_" + name + ".json", bind, ol, e.Bones,
                             out e.Mesh, out e.Outline, "JJK_" + s.Key + "_" + name, 0.004f);
                // spring tuning rides in the same manifest, root object
                var man = s.Dir + "/manifest_" + name + ".json";
                object sp = null;
                // Spring values sit on the manifest root, while bones come from the first part.
                try { if (JAssets.Has(man)) sp = MiniJson.Get(MiniJson.Parse(File.ReadAllText(JAssets.PathOf(man))), "spring"); } catch { }
                if (sp != null)
                {
                    e.Stiffness = MiniJson.F(MiniJson.Get(sp, "stiffness"), e.Stiffness);
                    e.Damping   = MiniJson.F(MiniJson.Get(sp, "damping"), e.Damping);
                    e.Gravity   = MiniJson.F(MiniJson.Get(sp, "gravity"), e.Gravity);
                }
                // Extras whose mesh didn't build are dropped.
                if (e.Mesh) p.Extras.Add(e);
            }
            // Own hair file first; otherwise the shared pack's hair, outline and bone list.
            if (JAssets.Has(P(s.Dir, s.Hair)))
                LoadHairFile(s.Dir, s.Hair, s.HairManifest, bind, ol, p.HairBones,
                             out p.Hair, out p.HairOutline, "JJK_" + s.Key + "_hair");
            else if (s.ShareBody != null) { p.Hair = s.ShareBody.Hair; p.HairOutline = s.ShareBody.HairOutline; p.HairBones = s.ShareBody.HairBones; }
            // The emblem needs a spec name, its mesh file and its texture under tex/.
            if (s.BackDecal != null && JAssets.Has(P(s.Dir, s.BackDecal)) && JAssets.Has("tex/" + s.BackTex))
            {
                p.BackSymbol = White(JAssets.BuildMesh(JAssets.ReadGjm(P(s.Dir, s.BackDecal)), bind, "JJK_" + s.Key + "_" + s.BackDecal));
                var m = new Material(FxMat.PSU) { name = "JJK_" + s.Key + "_" + s.BackDecal };
                // Glowing emblems blend additively, others alpha-blend.
                FxMat.Setup(m, s.BackGlow ? Blend.Additive : Blend.Alpha, false);
                m.mainTexture = JAssets.Tex("tex/" + s.BackTex, true, TextureWrapMode.Clamp, false);
                m.SetColor("_Color", s.BackColor);
                // Queue 2460 draws the emblem before the face decals at 2471 and above.
                m.renderQueue = 2460;
                Object.DontDestroyOnLoad(m);
                p.BackSymbolMat = m;
            }
            Packs[s.Key] = p;
            // Logs which parts loaded so missing assets show up per pack.
            NRPlugin.Log.LogInfo($"pack {s.Key}: body={((p.Kit?.Body?true:false)?"ok":"MISSING")} head={(p.Head?"ok":"-")} hair={(p.Hair?"ok":"-")} chains={p.HairBones.Count} decals={p.Decals.Count} eyes={p.EyePages.Length} props={p.Props.Count} back={(p.BackSymbol?"ok":"-")}");
            return p;
        }

        // New character data built from a pack's models.
        public static CharData MakeDataFor(string key, string name, int baseId, string dir, Pack p)
            => new CharData { Spec = new CharSpec { Key = key, Name = name, BaseId = baseId, Dir = dir,
                                                    Parts = new string[0], DefaultOn = new string[0], Scale = p.Scale },
                              Bind = Bind, Atlas = p.Kit?.Atlas, Hair = p.HairMat, Outline = Outline, Eye = p.EyeMat,
                              Body = p.Kit?.Body, Lod1 = p.Kit?.Lod1, Lod2 = p.Kit?.Lod1,
                              BodyOutline = p.Kit?.Out0, Lod1Outline = p.Kit?.Out1 };

        // Bind poses for chain bones hung off the rig — one translation per chain bone's
        // rest position, appended after the rig's own.
        public static Matrix4x4[] ExtendBind(Matrix4x4[] bind, List<XBone> extra)
        {
            // Each chain bone j gets Translate(-Pos) at index bind.Length + j, mapping its rest
            // point to the bone origin; e.g. a 16-entry bind with 3 chain bones yields indices 16
            // to 18.
            if (extra.Count == 0) return bind;
            var r = new Matrix4x4[bind.Length + extra.Count];
            Array.Copy(bind, r, bind.Length);
            for (int j = 0; j < extra.Count; j++)
                r[bind.Length + j] = Matrix4x4.Translate(-extra[j].Pos);
            return r;
        }

        // Body materials per submesh: 0 = atlas, 1 = team colour (atlas if none),
        // 2 = red straps, 3 = green vials
        public static Material[] BodyMats(Kit k, Mesh m, Material team)
        {
            // A null mesh still gets one material; e.g. five submeshes give atlas, team, red,
            // green, atlas.
            int n = m ? m.subMeshCount : 1;
            var mats = new Material[n];
            for (int i = 0; i < n; i++)
                mats[i] = i == 3 ? Green : i == 2 ? Red : i == 1 ? (team ? team : k.Atlas) : k.Atlas;
            return mats;
        }

        /// <summary>
        /// Source mesh to its one cached clone, shared by every unit built.
        /// </summary>
        static readonly Dictionary<Mesh, Mesh> ragCopies = new Dictionary<Mesh, Mesh>();
        static Mesh Rag(Mesh m, Pack p)
        {
            // Body, body outlines and hands go through this overload; head, hair, emblem and
            // decals use the one-argument form and keep the bind they were built with.
            var c = Rag(m);                  // same cached copy — one bind table per mesh
            if (!c || p == null || p.Bind == null || Bind == null) return c;
            var bp = c.bindposes;            // packs with their own bind get the rig's first 16 bind poses back
            // Bounded by 16, the copy's bind-pose count and the rig's length.
            for (int i = 0; i < 16 && i < bp.Length && i < Bind.Length; i++) bp[i] = Bind[i];
            c.bindposes = bp;
            return c;
        }
        static Mesh Rag(Mesh m)
        {
            // Null or destroyed meshes pass straight through.
            if (!m) return m;
            // The loader hands out shared meshes, so clone once per mesh and keep the copy.
            if (ragCopies.TryGetValue(m, out var c) && c) return c;
            c = Object.Instantiate(m);
            c.name = m.name + "_rag";
            Object.DontDestroyOnLoad(c);
            return ragCopies[m] = c;
        }

        // Clone the game's humanoid into a new base unit and hang the pack's models on it.
        public static GameObject BuildBaseFrom(GameObject humanoid, int baseId, string name,
                                               Func<Pack> packOf, bool cyber, Type lookType, string charKey)
        {
            // Clone is registered with the id from baseId and an empty unlock key.
            var go = DB.CloneToPool(humanoid, "JJK_" + charKey + "_Base_" + baseId);
            var unit = go.GetComponent<Unit>();
            unit.Entity.Name = name;
            unit.Entity.GUID = DB.Id(baseId);
            unit.Entity.SetUnlockKey("");

            // The template must have a "TabsUnit" child with a SkinnedMeshRenderer; its bones and
            // root drive every renderer spawned below.
            var original = go.transform.FindChildRecursive("TabsUnit").GetComponent<SkinnedMeshRenderer>();
            var bones = original.bones;
            var root = original.rootBone;
            // Captures the template's bind poses on the first build only.
            Load(original.sharedMesh.bindposes);

            var packs = packOf();
            // A missing pack aborts the build with an exception.
            if (packs == null) throw new Exception("no model for " + name);
            var kit = packs.Kit;
            var at = original.transform.parent;     // hang every model off the template's parent, same as the body

            // Wide bounds so frustum culling never drops the models.
            var body = new Bounds(Vector3.zero, new Vector3(3f, 3.2f, 2f));
            // The template body is replaced only when the kit has a body mesh.
            if (kit != null && kit.Body)
            {
                var lod = go.GetComponentInChildren<LODGroup>(true);
                var smrs = new List<SkinnedMeshRenderer>();
                if (lod)
                {
                    var lods = lod.GetLODs();
                    foreach (var l in lods) foreach (var r in l.renderers)
                        if (r is SkinnedMeshRenderer s && !smrs.Contains(s)) smrs.Add(s);
                    // Transition heights for up to the first four LOD levels.
                    var h = new float[] { 0.10f, 0.035f, 0.012f, 0.004f };
                    for (int i = 0; i < lods.Length && i < h.Length; i++) lods[i].screenRelativeTransitionHeight = h[i];
                    // Outlines are added to the LOD0 and LOD1 renderer lists so they switch with
                    // their level.
                    if (kit.Out0 && lods.Length > 0)
                        lods[0].renderers = lods[0].renderers.Concat(new Renderer[] { CharModel.MakeSmr(at, "JJK_Outline_body", Rag(kit.Out0, packs), Outline, bones, root, body, false).GetComponent<SkinnedMeshRenderer>() }).ToArray();
                    if (kit.Out1 && lods.Length > 1)
                        lods[1].renderers = lods[1].renderers.Concat(new Renderer[] { CharModel.MakeSmr(at, "JJK_Outline_body_lod1", Rag(kit.Out1, packs), Outline, bones, root, body, false).GetComponent<SkinnedMeshRenderer>() }).ToArray();
                    lod.SetLODs(lods);
                }
                // When the template renderer isn't in any LOD it goes first; index 0 gets Body and
                // every later renderer gets Lod1.
                if (!smrs.Contains(original))
                    smrs.Insert(0, original);
                for (int i = 0; i < smrs.Count; i++)
                {
                    var s = smrs[i];
                    s.sharedMesh = Rag(i == 0 ? kit.Body : kit.Lod1, packs);
                    var tc = s.GetComponent<TeamColor>();
                    // Submesh 1 takes the TeamColor's red material, and materialID 1 points the
                    // team colour at that slot.
                    s.sharedMaterials = BodyMats(kit, s.sharedMesh, tc ? tc.redMaterial : null);
                    if (tc) tc.materialID = 1;
                    // Fixed box 3 x 3.2 x 2 around the origin replaces the mesh bounds.
                    s.localBounds = body;
                }
            }
            if (packs.Head)
            {
                var sm = CharModel.MakeSmr(at, "JJK_dvhead", Rag(packs.Head), packs.SkinMat ? packs.SkinMat : kit.Atlas, bones, root, body, true);
                if (packs.HeadOutline) CharModel.MakeSmr(sm.transform, "JJK_Outline_dvhead", Rag(packs.HeadOutline), Outline, bones, root, body, false);
            }
            if (packs.Hair)
            {
                // Hair uses the first 16 rig bones plus chain transforms created under them, new
                // ones on each build.
                var hb = HairBonesFor(packs, bones.Take(16).ToArray(), go.transform);
                var sm = CharModel.MakeSmr(at, "JJK_dvhair", Rag(packs.Hair), packs.HairMat, hb, root, body, true);
                if (packs.HairOutline) CharModel.MakeSmr(sm.transform, "JJK_Outline_dvhair", Rag(packs.HairOutline), Outline, hb, root, body, false);
            }
            // Hand models; only the relaxed pair starts active.
            foreach (var kv in (kit != null ? kit.Hands : new Dictionary<string, Mesh>()))
            {
                // Outline renderers are parented under their hand so they toggle with it.
                var sm = CharModel.MakeSmr(at, "JJK_" + kv.Key, Rag(kv.Value, packs), packs.SkinHands && packs.SkinMat ? packs.SkinMat : kit.Atlas, bones, root, body, true);
                if (kit.HandOutlines.TryGetValue(kv.Key, out var hol))
                    CharModel.MakeSmr(sm.transform, "JJK_Outline_" + kv.Key, Rag(hol, packs), Outline, bones, root, body, false);
                // Every other hand is spawned inactive.
                sm.SetActive(kv.Key == "hand_L_relaxed" || kv.Key == "hand_R_relaxed");
            }
            if (packs.BackSymbol) CharModel.MakeSmr(at, "JJK_dvback_symbol", Rag(packs.BackSymbol), packs.BackSymbolMat, bones, root, body, false);
            foreach (var kv in packs.Decals)
            {
                var dm = packs.DecalMat(kv.Key);
                if (!dm) continue;
                var sm = CharModel.MakeSmr(at, "JJK_dv" + kv.Key, Rag(kv.Value), dm, bones, root, body, false);
                sm.SetActive(dm.mainTexture != null); // decals without a texture stay dormant
                // Tags the renderer with its decal name.
                sm.AddComponent<HeroDecal>().kind = kv.Key;
            }
            // With a head mesh of its own, the template's SpawnEyes is hidden.
            var se = go.transform.FindChildRecursive("SpawnEyes");
            // SpawnEyes is hidden only when the pack has its own head.
            if (se && packs.Head) se.gameObject.SetActive(false);

            // lookType must derive from HeroLook or the cast fails.
            var look = (HeroLook)go.AddComponent(lookType);
            look.charKey = charKey;
            // The cyber flag sets the look's starting state.
            look.startAlt = cyber;
            return go;
        }
    }
}
