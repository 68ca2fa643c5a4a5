/*
 * Builds the character's renderers and materials from a data folder and toggles its hand,
 * blindfold and two-handed parts while the unit runs. CharModel.Load parses the meshes and
 * manifest for one character and caches them by key in CharModel.All. BuildBase clones a humanoid,
 * swaps its body meshes and adds part and outline renderers named with a "JJK_" prefix.
 * CharVisuals collects those named objects into a PartSet in Awake, then each frame picks hand
 * poses, shows the matching parts and, in LateUpdate, moves the right hand bone for two-handed
 * items using the cached manifest data. EditorIntegration adds a base entry to the Unit Creator's
 * list whenever that scene loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NR.Content
{
    // ---- parsed mesh + materials + hand bone table, one per character ----
    public static class CharModel
    {
        /// <summary>
        /// Keyed by CharSpec.Key and filled by Load; CharVisuals.Data looks up its character here
        /// at runtime, so a unit only gets two-hand data after Load has run for its key.
        /// </summary>
        public static readonly Dictionary<string, CharData> All = new Dictionary<string, CharData>();
        /// <summary>
        /// Returns the cached CharData if the key was loaded before, so a later call with the same
        /// key gets the first result whatever bind it passes. Otherwise it builds the materials,
        /// the body LODs, the parts with their outlines and the manifest data, then stores the
        /// result. Every mesh is built against bind, so it has to match the bone order of the
        /// renderer that will use it.
        /// </summary>
        public static CharData Load(CharSpec spec, Matrix4x4[] bind)
        {
            // Maps a logical file name to its path in the character folder, e.g. Dir "chars/x" and
            // "body" gives "chars/x/body.gjm".
            string P(string l) => spec.Dir + "/" + l + ".gjm";

            if (All.TryGetValue(spec.Key, out var existing)) return existing;
            var c = new CharData { Spec = spec, Bind = bind };
            var tex = JAssets.Tex(spec.Atlas, true, TextureWrapMode.Clamp, false);

            // shared atlas material (lit diffuse + slight gloss)
            c.Atlas = new Material(Shader.Find("Standard")) { name = "JJK_" + spec.Key + "_atlas" };
            c.Atlas.mainTexture = tex; c.Atlas.color = Color.white;
            // Low gloss and no metallic; the keyword and float below also turn off specular
            // highlights on the shared atlas.
            c.Atlas.SetFloat("_Glossiness", 0.18f); c.Atlas.SetFloat("_Metallic", 0f);
            c.Atlas.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            c.Atlas.SetFloat("_SpecularHighlights", 0f);
            // Kept alive across scene loads because the cached CharData outlives the scene that
            // first loaded it.
            UnityEngine.Object.DontDestroyOnLoad(c.Atlas);

            // hair: atlas + self-emission so detail survives shadow
            c.Hair = new Material(c.Atlas) { name = "JJK_" + spec.Key + "_hair" };
            c.Hair.EnableKeyword("_EMISSION");
            // The emission map is the atlas itself, so HairEmission tints a copy of the texture
            // added on top of the lit colour.
            c.Hair.SetTexture("_EmissionMap", tex);
            c.Hair.SetColor("_EmissionColor", spec.HairEmission);
            c.Hair.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            UnityEngine.Object.DontDestroyOnLoad(c.Hair);

            // outline: flat colour
            c.Outline = new Material(Shader.Find("Unlit/Color")) { name = "JJK_" + spec.Key + "_outline" };
            c.Outline.color = spec.Outline;
            UnityEngine.Object.DontDestroyOnLoad(c.Outline);

            // eyes: unlit atlas, drawn over the face
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            c.Eye = new Material(sh) { name = "JJK_" + spec.Key + "_eyes" };
            // 2460 is above Unity's opaque (2000) and alpha-test (2450) queues, so the eyes draw
            // after the face geometry.
            c.Eye.mainTexture = tex; c.Eye.renderQueue = 2460;
            UnityEngine.Object.DontDestroyOnLoad(c.Eye);

            // body: lod0, lod1, lod2 (+ outline mesh for lod0/lod1)
            var lod0 = JAssets.ReadGjm(P("body"));
            c.Body = JAssets.BuildMesh(lod0, bind, "JJK_" + spec.Key + "_body");
            // Both lower LODs default to the full body mesh, so a character without lod files
            // still has a mesh at every level.
            c.Lod1 = c.Body; c.Lod2 = c.Body;
            // Kept so the lod1 outline below is built only when a separate lod1 mesh exists.
            JAssets.GjmData lod1 = null;
            if (JAssets.Has(P("body_lod1")))
            { lod1 = JAssets.ReadGjm(P("body_lod1")); c.Lod1 = JAssets.BuildMesh(lod1, bind, "JJK_" + spec.Key + "_body_lod1"); }
            if (JAssets.Has(P("body_lod2")))
                c.Lod2 = JAssets.BuildMesh(JAssets.ReadGjm(P("body_lod2")), bind, "JJK_" + spec.Key + "_body_lod2");
            // Outline widths scale by level: with OutlineWidth 0.01, lod0 uses 0.01, lod1 0.013
            // and each part 0.008.
            c.BodyOutline = JAssets.BuildOutlineMesh(lod0, bind, "JJK_" + spec.Key + "_body", spec.OutlineWidth);
            if (lod1 != null)
                c.Lod1Outline = JAssets.BuildOutlineMesh(lod1, bind, "JJK_" + spec.Key + "_body_lod1", spec.OutlineWidth * 1.3f);

            // parts
            foreach (var part in spec.Parts)
            {
                // A missing part is logged and skipped, so it never appears in Parts and
                // CharVisuals cannot show it.
                if (!JAssets.Has(P(part))) { NRPlugin.Log.LogWarning("Model part missing: " + P(part)); continue; }
                var pf = JAssets.ReadGjm(P(part));
                c.Parts[part] = JAssets.BuildMesh(pf, bind, "JJK_" + spec.Key + "_" + part);
                // Parts listed as unlit (drawn with the eye material) get no outline mesh.
                if (!spec.Unlit.Contains(part))
                    c.PartOutlines[part] = JAssets.BuildOutlineMesh(pf, bind, "JJK_" + spec.Key + "_" + part, spec.OutlineWidth * 0.8f);
            }

            // per-design two-hand targets and poses; a missing manifest is skipped
            try { ReadManifest(c); }
            catch (Exception ex) { NRPlugin.Log.LogWarning($"Model manifest ({spec.Key}): {ex.Message}"); }

            // Stored only after the manifest step, so an exception there still leaves a usable
            // entry.
            All[spec.Key] = c;
            return c;
        }

        // manifest.json: per "hands_" part the wrist targets (with an optional
        // design block holding wrists, elbows and the hand bone pose), and named
        // design poses as matrices per part.
        public static void ReadManifest(CharData d)
        {
            // Returns without changes when the folder has no manifest. Errors from parsing
            // propagate to Load, which logs them and continues.
            string rel = d.Spec.Dir + "/manifest.json";
            if (!JAssets.Has(rel)) return;
            var doc = MiniJson.Parse(File.ReadAllText(JAssets.PathOf(rel)));
            var parts = MiniJson.Arr(MiniJson.Get(doc, "parts"));
            if (parts != null) foreach (var part in parts)
            {
                string name = MiniJson.Get(part, "part") as string;
                Vector3 lw, ld;
                // A hands entry needs a name starting with "hands_" and both left wrist vectors;
                // without them it is skipped and that part gets no two-hand placement.
                if (name == null || !name.StartsWith("hands_") ||
                    !MiniJson.Vec3(MiniJson.Get(part, "left_wrist_pos"), out lw) ||
                    !MiniJson.Vec3(MiniJson.Get(part, "left_wrist_dir"), out ld)) continue;
                var ti = new TwoHandInfo { LeftWristPos = lw, LeftWristDir = ld.normalized };
                // The right wrist is optional; WristToBone is its distance from the part origin,
                // e.g. (0.03,0.04,0) gives 0.05.
                if (MiniJson.Vec3(MiniJson.Get(part, "right_wrist_pos"), out var rw))
                { ti.WristToBone = rw.magnitude; ti.RightWristPos = rw; }
                var ds = MiniJson.Get(part, "design");
                // HasDesign is set only when all five vectors parse and the rotation has at least
                // four floats (x, y, z, w order); otherwise LateUpdate uses the legacy rotation.
                if (ds != null && MiniJson.Vec3(MiniJson.Get(ds, "right_wrist"), out ti.RightWrist)
                    && MiniJson.Vec3(MiniJson.Get(ds, "left_wrist"), out ti.LeftWrist)
                    && MiniJson.Vec3(MiniJson.Get(ds, "right_elbow"), out ti.RightElbow)
                    && MiniJson.Vec3(MiniJson.Get(ds, "left_elbow"), out ti.LeftElbow)
                    && MiniJson.Vec3(MiniJson.Get(ds, "hand_bone_pos"), out ti.HandBonePos)
                    && MiniJson.Floats(MiniJson.Get(ds, "hand_bone_rot_xyzw"), out var q) && q.Length >= 4)
                { ti.HandBoneRot = new Quaternion(q[0], q[1], q[2], q[3]); ti.HasDesign = true; }
                // A repeated part name overwrites the earlier entry.
                d.TwoHands[name] = ti;
            }
            var poses = MiniJson.Obj(MiniJson.Get(doc, "design_poses"));
            if (poses != null) foreach (var kv in poses)
            {
                // Each named pose maps part names to matrices; entries that do not parse as a
                // matrix are dropped, and a pose with none left is not stored.
                var entries = MiniJson.Obj(kv.Value);
                if (entries == null) continue;
                var m = new Dictionary<string, Matrix4x4>();
                foreach (var pv in entries) if (MiniJson.Mat(pv.Value, out var mat)) m[pv.Key] = mat;
                if (m.Count > 0) d.DesignPoses[kv.Key] = m;
            }
        }

        // ---------- base prefab ----------

        public static GameObject BuildBase(GameObject humanoid, CharSpec spec)
        {
            // Clones the humanoid, renames it and gives it the spec's id and an empty unlock key,
            // then rebuilds its visuals.
            var go = DB.CloneToPool(humanoid, "JJK_" + spec.Key + "_Base");
            var unit = go.GetComponent<Unit>();
            unit.Entity.Name = spec.Name;
            unit.Entity.GUID = DB.Id(spec.BaseId);
            unit.Entity.SetUnlockKey("");

            // The existing "TabsUnit" renderer supplies the bones, root bone and bind poses that
            // every new mesh and renderer reuses, so they all deform with the same skeleton.
            var oldSmr = go.transform.FindChildRecursive("TabsUnit").GetComponent<SkinnedMeshRenderer>();
            var bones = oldSmr.bones; var root = oldSmr.rootBone;
            var m = Load(spec, oldSmr.sharedMesh.bindposes);
            var parent = oldSmr.transform.parent;

            // outline renderers mirroring lod0 / lod1
            SkinnedMeshRenderer lod1Src = null, lod0Src = null;
            // Outline renderers are siblings of the body renderer and are later added to the LOD
            // levels so they switch with the body.
            if (m.BodyOutline)
                lod0Src = MakeSmr(parent, "JJK_Outline_body", m.BodyOutline, m.Outline, bones, root, m.Bounds, false).GetComponent<SkinnedMeshRenderer>();
            if (m.Lod1Outline)
                lod1Src = MakeSmr(parent, "JJK_Outline_body_lod1", m.Lod1Outline, m.Outline, bones, root, m.Bounds, false).GetComponent<SkinnedMeshRenderer>();

            // LODGroup: collect the body renderers, tighten the stops, add the outlines to lod0/lod1
            var lg = go.GetComponentInChildren<LODGroup>(true);
            var lod2Renderers = new List<SkinnedMeshRenderer>();
            if (lg)
            {
                // Collects each distinct skinned renderer from all levels in level order; its
                // position in this list picks the mesh below.
                var lods = lg.GetLODs();
                foreach (var lod in lods) foreach (var r in lod.renderers)
                    if (r is SkinnedMeshRenderer sk && !lod2Renderers.Contains(sk)) lod2Renderers.Add(sk);
                // Unity needs these heights in descending order; a group with fewer than four
                // levels uses only the first stops, and extra levels keep their heights.
                float[] stops = { 0.1f, 0.035f, 0.012f, 0.004f };
                for (int i = 0; i < lods.Length && i < stops.Length; i++)
                    lods[i].screenRelativeTransitionHeight = stops[i];
                // Renderer arrays are rebuilt and written back with SetLODs because GetLODs
                // returns copies.
                if (lod0Src && lods.Length > 0)
                    lods[0].renderers = lods[0].renderers.Concat(new Renderer[] { lod0Src }).ToArray();
                if (lod1Src && lods.Length > 1)
                    lods[1].renderers = lods[1].renderers.Concat(new Renderer[] { lod1Src }).ToArray();
                lg.SetLODs(lods);
            }
            // Ensures the original body renderer is handled even when no LODGroup lists it.
            if (!lod2Renderers.Contains(oldSmr)) lod2Renderers.Insert(0, oldSmr);

            // each body renderer: its lod mesh + atlas/team/hair materials (slot 1 team colour)
            for (int i = 0; i < lod2Renderers.Count; i++)
            {
                var r = lod2Renderers[i];
                // Index 0 gets the full body, 1 the lod1 mesh and every later index the lod2 mesh.
                r.sharedMesh = i == 1 ? m.Lod1 : (i == 0 ? m.Body : m.Lod2);
                var tc = r.GetComponent<TeamColor>();
                // Slot 1 takes the TeamColor's red material; without a TeamColor it repeats the
                // atlas, giving atlas, team, hair slots.
                var red = tc ? tc.redMaterial : m.Atlas;
                r.sharedMaterials = new Material[] { m.Atlas, red, m.Hair };
                // Points the TeamColor component at slot 1, the slot holding its red material.
                if (tc) tc.materialID = 1;
                // Fixed bounds with updateWhenOffscreen off keep culling from recomputing bounds
                // every frame.
                r.localBounds = m.Bounds;                       // humanoid's bounds may mismatch
                r.updateWhenOffscreen = false;
            }

            // extra part renderers beside the body renderer
            foreach (var kv in m.Parts)
            {
                bool unlit = spec.Unlit.Contains(kv.Key);
                // Unlit parts use the eye material and neither cast nor receive shadows.
                var pgo = MakeSmr(parent, "JJK_" + kv.Key, kv.Value, unlit ? m.Eye : m.Atlas, bones, root,
                                  m.Bounds, shadows: !unlit);
                if (m.PartOutlines.TryGetValue(kv.Key, out var om))
                    MakeSmr(pgo.transform, "JJK_Outline_" + kv.Key, om, m.Outline, bones, root, m.Bounds, false);
                // Parts not in DefaultOn start inactive; CharVisuals.Awake still finds them
                // because it searches inactive children.
                pgo.SetActive(spec.DefaultOn.Contains(kv.Key));
            }

            // old spawn-particle empties
            var eyes = go.transform.FindChildRecursive("SpawnEyes");
            // Disabled rather than destroyed.
            if (eyes) eyes.gameObject.SetActive(false);

            var vis = go.AddComponent<CharVisuals>();
            // Setting charKey lets CharVisuals.Data find this character's cached CharData.
            vis.charKey = spec.Key; vis.rightIdle = spec.RightIdle;
            return go;
        }

        /// <summary>
        /// Creates a child skinned renderer on the shared skeleton with one material repeated for
        /// every submesh, fixed bounds and 4-bone skinning; shadows turns casting and receiving on
        /// or off together.
        /// </summary>
        public static GameObject MakeSmr(Transform parent, string name, Mesh mesh, Material mat,
                                         Transform[] bones, Transform root, Bounds bounds, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones; smr.rootBone = root;
            var mats = new Material[mesh.subMeshCount];
            for (int i = 0; i < mats.Length; i++) mats[i] = mat;
            smr.sharedMaterials = mats;
            smr.localBounds = bounds;
            smr.shadowCastingMode = shadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            smr.receiveShadows = shadows;
            smr.updateWhenOffscreen = false;
            smr.quality = SkinQuality.Bone4;
            return go;
        }
    }

    // ---------- per-unit component ----------
    public class PartSet
    {
        /// <summary>
        /// Part objects keyed by their name without the "JJK_" prefix, e.g. "hand_R_fist".
        /// </summary>
        private readonly Dictionary<string, GameObject> parts = new Dictionary<string, GameObject>();
        /// <summary>
        /// Destroyed or null objects are not added.
        /// </summary>
        public void Add(string name, GameObject go) { if ((bool)go) parts[name] = go; }
        public bool Has(string name) { return parts.ContainsKey(name); }

        private void Set(string name, bool on)
        {
            // Skips missing or destroyed parts and calls SetActive only when the state actually
            // changes.
            if (parts.TryGetValue(name, out var g) && (bool)g && g.activeSelf != on) g.SetActive(on);
        }

        // hand poses -> part names ("hand_R_fist"), falling back to related
        // poses so whatever art exists gets used.
        private static string PoseName(HandPose p) { return p.ToString().ToLowerInvariant(); }
        /// <summary>
        /// Tries the exact pose part first, then a related pose: Flick and Peace fall back to
        /// point, Point to flick, Open to relaxed, Grip to fist. Example: Grip with only
        /// "hand_R_fist" present returns "hand_R_fist".
        /// </summary>
        private string Resolve(string side, HandPose p)
        {
            string full = "hand_" + side + "_" + PoseName(p);
            if (parts.ContainsKey(full)) return full;
            if (p == HandPose.Flick && parts.ContainsKey("hand_" + side + "_point")) return "hand_" + side + "_point";
            if (p == HandPose.Point && parts.ContainsKey("hand_" + side + "_flick")) return "hand_" + side + "_flick";
            if (p == HandPose.Open && parts.ContainsKey("hand_" + side + "_relaxed")) return "hand_" + side + "_relaxed";
            if (p == HandPose.Grip && parts.ContainsKey("hand_" + side + "_fist"))  return "hand_" + side + "_fist";
            if (p == HandPose.Peace && parts.ContainsKey("hand_" + side + "_point")) return "hand_" + side + "_point";
            // When no relaxed part exists it tries open, then fist. If none of these exist either,
            // it returns a name that is absent, and Apply then hides every hand part on that side.
            if (!parts.ContainsKey("hand_" + side + "_relaxed"))
            {
                if (parts.ContainsKey("hand_" + side + "_open")) return "hand_" + side + "_open";
                if (parts.ContainsKey("hand_" + side + "_fist")) return "hand_" + side + "_fist";
            }
            return "hand_" + side + "_relaxed";
        }

        public HandPose Left, Right;
        public string TwoHands;                       // "hands_<name>" when gripping a sign

        // one pose: two-handed item if held, else per-hand poses, plus blindfold
        // parts.
        public void Apply()
        {
            // A two-handed item counts only when its part exists; then both per-hand names stay
            // null, so every single-hand part is hidden.
            bool two = !string.IsNullOrEmpty(TwoHands) && parts.ContainsKey(TwoHands);
            string l = two ? null : Resolve("L", Left), r = two ? null : Resolve("R", Right);
            foreach (var kv in parts)
            {
                if (kv.Key.StartsWith("hand_L_")) Set(kv.Key, kv.Key == l);
                else if (kv.Key.StartsWith("hand_R_")) Set(kv.Key, kv.Key == r);
                else if (kv.Key.StartsWith("hands_")) Set(kv.Key, two && kv.Key == TwoHands);
            }
            // Blindfold parts are toggled only when a "blindfold" part exists; the lowered
            // blindfold and the eyes show when it is off.
            if (HasBlindfold)
            {
                Set("blindfold", BlindfoldOn);
                Set("blindfold_down", !BlindfoldOn);
                Set("eyes", !BlindfoldOn);
            }
        }

        /// <summary>
        /// Defaults to on, so a character with a blindfold starts wearing it.
        /// </summary>
        public bool BlindfoldOn = true;
        public bool HasBlindfold { get { return parts.ContainsKey("blindfold"); } }
    }

    /// <summary>
    /// The high execution order runs LateUpdate after scripts with lower order, so the hand bone
    /// placement is the last write to it in the frame.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public class CharVisuals : MonoBehaviour
    {
        public string charKey;
        public HandPose rightIdle;
        public HandPose leftIdle;
        private float fistUntilL, fistUntilR;
        private HandPose overrideL, overrideR;
        private bool overriddenL, overriddenR;
        public readonly PartSet Parts = new PartSet();
        /// <summary>
        /// A null charKey is looked up as "", and an unknown key gives null, which disables the
        /// two-hand placement.
        /// </summary>
        public CharData Data { get { CharData d; return CharModel.All.TryGetValue(charKey ?? "", out d) ? d : null; } }

        // two-handed sign: while a "hands_" part with manifest data is shown,
        // LateUpdate places the right hand bone between both wrists; otherwise
        // the captured local pose of that bone is restored.
        public Transform WristR { get { FindBones(); return wristR; } }
        public Transform WristL { get { FindBones(); return wristL; } }
        private Transform signBone, wristR, wristL;
        private bool bonesLooked, signActive;
        private Vector3 signLocalPos; private Quaternion signLocalRot;
        private Unit unit;
        /// <summary>
        /// Looks up the bones once; bonesLooked stays true even if a bone is missing, so the search
        /// is not repeated.
        /// </summary>
        private void FindBones()
        {
            if (bonesLooked) return;
            bonesLooked = true;
            unit = GetComponent<Unit>();
            signBone = transform.FindChildRecursive("M_Hand_Right");
            wristR   = transform.FindChildRecursive("M_Wrist_Right");
            wristL   = transform.FindChildRecursive("M_Wrist_Left");
        }
        /// <summary>
        /// Places the right hand bone so the two-handed item sits between the live wrists, or
        /// restores that bone's captured local pose when placement cannot run.
        /// </summary>
        protected virtual void LateUpdate()
        {
            string name = Parts.TwoHands;
            var data = Data;
            TwoHandInfo info = null;
            if (!string.IsNullOrEmpty(name) && data != null) data.TwoHands.TryGetValue(name, out info);
            FindBones();
            // No data, missing bones or a dead unit: restore the captured pose
            // once; dead units also drop the two-handed part.
            if (info == null || !signBone || !wristR || !wristL
                || (unit && unit.data && unit.data.Dead))
            {
                if (signActive)
                {
                    signActive = false;
                    if (signBone) { signBone.localPosition = signLocalPos; signBone.localRotation = signLocalRot; }
                }
                // A dead unit with an active item also drops the two-handed part, so its
                // single-hand parts come back.
                if (info != null && unit && unit.data && unit.data.Dead)
                {
                    Parts.TwoHands = null;
                    Parts.Apply();
                }
                return;
            }
            // Captures the bone's local pose once, on the first placed frame, so the restore
            // returns it to how the animation had it.
            if (!signActive) { signActive = true; signLocalPos = signBone.localPosition; signLocalRot = signBone.localRotation; }
            // hand targets in capture metres, scaled to the live rig
            float s = wristR.lossyScale.x;
            Quaternion rot;
            if (info.HasDesign)
            {
                // body forward horizontalized, banked toward the wrist line
                // when the forearms cross
                Vector3 fwd = unit && unit.data && unit.data.mainRig
                    ? unit.data.mainRig.transform.forward : transform.forward;
                // Flattened to the horizontal so the hand orientation does not pitch with the
                // body.
                fwd.y = 0f;
                Vector3 across = wristR.position - wristL.position; across.y = 0f;
                // Banking needs the wrists at least 0.02 units apart horizontally (0.0004 is 0.02
                // squared).
                if (across.sqrMagnitude > 0.0004f)
                {
                    Vector3 cw = Vector3.Cross(across.normalized, Vector3.up);
                    // Turns 60% of the way toward cw when cw points forward; e.g. right wrist 1
                    // unit along +x from the left gives cw (0,0,1), which is banked toward when
                    // fwd has positive z.
                    if (Vector3.Dot(cw, fwd) > 0f) fwd = Vector3.Slerp(fwd.normalized, cw, 0.6f);
                }
                // face that direction, then apply the design hand bone rotation
                rot = Quaternion.LookRotation(fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward, Vector3.up)
                    * info.HandBoneRot;
            }
            else rot = signBone.parent ? signBone.parent.rotation * signLocalRot : signBone.rotation; // legacy
            // The bone goes where the capture's wrist midpoint, rotated, lands on the live
            // midpoint. Example: s 1, RightWristPos (0.1,0,0), LeftWristPos (-0.1,0,0.2), identity
            // rot and center (1,1,1) give localMid (0,0,0.1) and bone position (1,1,0.9).
            Vector3 center = (wristR.position + wristL.position) * 0.5f;
            Vector3 localMid = (info.RightWristPos + info.LeftWristPos) * 0.5f * s;
            signBone.SetPositionAndRotation(center - (rot * localMid), rot);
        }

        public bool BlindfoldOn { get { return Parts.BlindfoldOn; } }

        protected virtual void Awake()
        {
            // Registers every "JJK_" child, active or not, under its name without the first four
            // characters; outline objects are excluded because they follow their parent part.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("JJK_") && !t.name.StartsWith("JJK_Outline"))
                    Parts.Add(t.name.Substring(4), t.gameObject);
        }
        protected virtual void Start()
        {
            // Subscribing to attacks drives the brief fist pose; the handler is kept so OnDestroy
            // can unsubscribe.
            wh = GetComponentInChildren<WeaponHandler>();
            if (wh != null) wh.AttackStarted += OnAttack;
            // Applies the initial pose so parts match the default state before the first Update.
            Parts.Apply();
        }
        protected virtual void OnDestroy()
        {
            if (wh != null) wh.AttackStarted -= OnAttack;
        }
        private void OnAttack(Unit u, Vector3 pos, Rigidbody target, Vector3 dir, WeaponHandler.ForceWeapon fw)
        {
            // show fists on both hands for a moment after each attack
            float until = Time.time + 0.55f;
            fistUntilL = until; fistUntilR = until;
        }

        public void SetBlindfold(bool on) { Parts.BlindfoldOn = on; Parts.Apply(); }
        public void SetRightHand(HandPose p) { overrideR = p; overriddenR = true; Refresh(); }
        public void SetLeftHand(HandPose p) { overrideL = p; overriddenL = true; Refresh(); }
        public void ClearRightHand() { overriddenR = false; Refresh(); }
        public void ClearLeftHand() { overriddenL = false; Refresh(); }
        /// <summary>
        /// Clears both overrides and the two-handed item; Apply runs again afterwards because
        /// Refresh only applies when a hand pose changed.
        /// </summary>
        public void ClearHands() { overriddenL = overriddenR = false; Parts.TwoHands = null; Refresh(); Parts.Apply(); }
        public void SetTwoHands(string name) { Parts.TwoHands = name; Parts.Apply(); }
        /// <summary>
        /// Both sides share the same end time; like attacks, this only shows when the side is idle
        /// Open and not overridden.
        /// </summary>
        public void FistsFor(float seconds) { fistUntilL = fistUntilR = Time.time + seconds; }
        private WeaponHandler wh;

        protected virtual void Update()
        {
            Refresh();
        }

        private void Refresh()
        {
            // Priority per side: an explicit override, then a non-Open idle pose, then Grip while
            // the fist timer runs, otherwise Open.
            HandPose l = overriddenL ? overrideL : (leftIdle != HandPose.Open ? leftIdle : (Time.time < fistUntilL ? HandPose.Grip : HandPose.Open));
            HandPose r = overriddenR ? overrideR : (rightIdle != HandPose.Open ? rightIdle : (Time.time < fistUntilR ? HandPose.Grip : HandPose.Open));
            // Applies only on change, so parts are not toggled every frame.
            if (l != Parts.Left || r != Parts.Right)
            {
                Parts.Left = l; Parts.Right = r; Parts.Apply();
            }
        }

        // Hide or restore the unit's renderers (particle renderers excluded).
        private Renderer[] hidden;
        /// <summary>
        /// Hiding records only the renderers it disabled, so renderers already off stay off after
        /// restoring. A second hide before a restore does nothing, and restoring skips renderers
        /// destroyed in between.
        /// </summary>
        public void Hide(bool hide)
        {
            if (hide)
            {
                if (hidden != null) return;
                var changed = new List<Renderer>();
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r && r.enabled && !(r is ParticleSystemRenderer))
                    {
                        r.enabled = false;
                        changed.Add(r);
                    }
                }
                hidden = changed.ToArray();
            }
            else if (hidden != null)
            {
                foreach (var r in hidden) if (r) r.enabled = true;
                hidden = null;
            }
        }
    }

    // The Unit Creator spawns its own base units, which would miss our clone,
    // so we append entries to the manager's list (pointing at OUR base
    // blueprints) and let the stock spawning, roster and save machinery run.
    public static class EditorIntegration
    {
        /// <summary>
        /// Blueprints cached by display name across scene loads, so reopening the editor reuses the
        /// same object and id.
        /// </summary>
        static readonly Dictionary<string, UnitBlueprint> baseBlueprints = new Dictionary<string, UnitBlueprint>();

        public static void Init()
        {
            // Removing first keeps a repeated Init from subscribing the handler twice.
            SceneManager.sceneLoaded -= OnScene;
            SceneManager.sceneLoaded += OnScene;
        }

        static void OnScene(Scene scene, LoadSceneMode mode)
        {
            // Runs only for scenes whose name contains "UnitCreator"; any exception is logged so a
            // failed add leaves the editor usable.
            if (!scene.name.Contains("UnitCreator")) return;
            try
            {
                var root = scene.GetRootGameObjects().FirstOrDefault(
                    g => g.GetComponent<UnitEditorManager>() != null);
                // Prefers a manager on a root object and falls back to a scene-wide search.
                var mgr = root ? root.GetComponent<UnitEditorManager>() : UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
                if (mgr == null || mgr.UnitBases == null) return;
                // The editor icon falls back to the faction icon when the unit icon file is
                // absent.
                Add(mgr, "Selbezo Uzumaki", NR.Selbezo.SelbezoContent.SelbezoBase, 304,
                    JAssets.Has("icons/unit_selbezo.png") ? "icons/unit_selbezo.png" : "icons/faction_selbezo.png");
            }
            catch (Exception ex) { NRPlugin.Log.LogWarning("Unit Creator base add failed: " + ex.Message); }
        }

        static void Add(UnitEditorManager mgr, string name, GameObject unitBase, int id, string icon)
        {
            // Returns silently when the base prefab does not exist.
            if (!unitBase) return;
            if (mgr.UnitBases.Any(w => w != null && w.BaseDisplayName == name
                                       && w.UnitBaseBlueprint && w.UnitBaseBlueprint.UnitBase == unitBase))
                return;                                       // already injected this session

            // A cached blueprint is rebuilt if it was destroyed, which the Unity null check on bp
            // detects.
            if (!baseBlueprints.TryGetValue(name, out var bp) || !bp)
            {
                // Each base gets its own id. Templated off an existing base
                // blueprint so every field the save/icon flow expects is
                // present (name the object before DontDestroyOnLoad).
                var tmpl = mgr.UnitBases.Select(w => w?.UnitBaseBlueprint).FirstOrDefault(b => b);
                // With no existing base blueprint to copy, nothing is added.
                if (!tmpl) return;
                bp = UnityEngine.Object.Instantiate(tmpl);
                bp.name = "JJK_BaseBlueprint_" + id;
                bp.Entity.Name = name;
                bp.Entity.GUID = DB.Id(id);
                bp.Entity.SetUnlockKey("");
                bp.UnitBase = unitBase;
                UnityEngine.Object.DontDestroyOnLoad(bp);
                baseBlueprints[name] = bp;
            }

            // Drops any earlier entry with the same display name before appending, so the list
            // holds one entry per name.
            var list = mgr.UnitBases.Where(w => w == null || w.BaseDisplayName != name).ToList();
            list.Add(new UnitEditorManager.UnitBaseWrapper
            {
                BaseDisplayName = name,
                UnitBaseBlueprint = bp,
                UnitBaseRestriction = Landfall.TABS.CharacterItem.UnitBaseRestrictions.None,
                BaseIcon = JAssets.Sprite(icon)
            });
            mgr.UnitBases = list.ToArray();            // fires UnitBasesChanged
        }
    }
}
