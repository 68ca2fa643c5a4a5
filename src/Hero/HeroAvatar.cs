/*
 * Builds and drives a 16-bone skinned character rig whose bone rest positions come from bind-pose
 * matrices, in one of two forms. A full body is built from a pack's kit, with body, head, hair,
 * extra chains, hands, back symbol, decals and props attached as child renderers. A plain body has
 * no meshes of its own: its visible bones are posed by hand through SetPose, while a clip player
 * animates a hidden copy. The renderers built here are collected in one list, which the show/hide,
 * silhouette and team-trim passes walk. Expressions are written through one shared property block
 * that selects grid cells on the decal renderers, and Bake snapshots the bake parts into reusable
 * meshes with their world placement.
 */
using System.Collections.Generic;
using NR.Anim;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Hero
{
    /// <summary>Skinned multi-part avatar driven by a clip player on a bone hierarchy built from the bind pose.</summary>
    public class HeroAvatar : MonoBehaviour
    {
        // bone indices
        public const int Hip = 0, Torso = 1, Neck = 2, Head = 3, ArmL = 4, ElbowL = 5, HandL = 6, ArmR = 7, ElbowR = 8, HandR = 9,
                         LegL = 10, KneeL = 11, FootL = 12, LegR = 13, KneeR = 14, FootR = 15;

        /// <summary>
        /// Parent bone index for each bone, with -1 marking the hip as root; for example HandL (6)
        /// chains through ElbowL (5) and ArmL (4) to Torso (1) and then Hip (0).
        /// </summary>
        private static readonly int[] Parent = { -1, 0, 1, 2, 1, 4, 5, 1, 7, 8, 0, 10, 11, 0, 13, 14 };
        /// <summary>
        /// Shared empty list returned when a plain body has no PlainBake supplier or the supplier
        /// returns null; nothing here adds to it.
        /// </summary>
        private static readonly List<SkinnedMeshRenderer> none = new List<SkinnedMeshRenderer>();

        /// <summary>
        /// Bone transforms, indexed by the constants above and filled by Build or BuildPlain.
        /// </summary>
        public readonly Transform[] B = new Transform[16];
        public ClipPlayer Player;
        /// <summary>Uniform display scale applied to the rig root.</summary>
        public float Scale = 1f;

        /// <summary>
        /// Renderers added by Smr and AddProp (skinned parts, outlines, decals, props); Show,
        /// Silhouette, TeamTrim and HeadParts walk this list and skip destroyed entries with null
        /// checks.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// Full-body parts that Bake captures: body, head, hair and each hand; outlines, extras,
        /// decals and the back symbol are never added.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> bakeable = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Hand objects keyed by the kit's hand mesh name, such as "hand_L_" plus a pose; SetHands
        /// leaves at most one active per side.
        /// </summary>
        private readonly Dictionary<string, GameObject> hands = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, GameObject> props = new Dictionary<string, GameObject>();
        /// <summary>
        /// Pack each prop was built from; Muzzle reads the prop's muzzle point from it, and
        /// PlainProp uses it to skip rebuilding a prop from the same pack.
        /// </summary>
        private readonly Dictionary<string, HeroModel.Pack> propPacks = new Dictionary<string, HeroModel.Pack>();
        /// <summary>
        /// Decal renderers keyed by the pack's decal name; SetFace looks up "face_eyes",
        /// "face_brows", "face_mouth", "face_cyber" and "face_blood".
        /// </summary>
        private readonly Dictionary<string, Renderer> decals = new Dictionary<string, Renderer>();
        private readonly Dictionary<string, SkinnedMeshRenderer> extras = new Dictionary<string, SkinnedMeshRenderer>();
        /// <summary>Named extra mesh of the pack, or null.</summary>
        public SkinnedMeshRenderer Extra(string name) => extras.TryGetValue(name, out var e) ? e : null;
        /// <summary>
        /// Last requested hand poses, kept so SetHand can change one side and re-pass the other.
        /// </summary>
        private string handL = "relaxed", handR = "relaxed";
        private bool far;
        /// <summary>
        /// Static, so one silhouette material is shared by every avatar; a new color set on it
        /// recolors every silhouetted avatar at once.
        /// </summary>
        private static Material silMat;
        /// <summary>
        /// One property block reused for every decal write; it is cleared before each write so
        /// values meant for one decal don't carry into the next.
        /// </summary>
        private readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();
        private SkinnedMeshRenderer bodyR, bodyOutline, backSymbol;
        private HeroModel.Kit kit;
        public HeroModel.Pack Pack { get; private set; }
        public bool Cyber;
        /// <summary>
        /// Cached layer so SetLayer can skip the child walk when the layer is unchanged.
        /// </summary>
        private int layer = 2;

        /// <summary>
        /// Materials each renderer had before its first silhouette, restored when Silhouette is
        /// called with null.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> original = new Dictionary<Renderer, Material[]>();
        private Color faceTint = Color.white;
        private bool browsOff;
        public Vector3 HipRest { get; private set; }
        private Mesh mouthMesh;
        private Material[] mouthMats;
        private bool bigMouth;
        /// <summary>
        /// Hidden "timeline" bones of a plain body, the ones its clip player actually moves.
        /// </summary>
        private readonly Transform[] ghost = new Transform[16];

        /// <summary>Pack whose props a plain body adds on demand.</summary>
        public HeroModel.Pack PropPack;

        // A plain body has no pack of its own; its bake parts come from PlainBake.
        public bool Plain { get; private set; }
        /// <summary>
        /// Bake reads this: a plain body asks PlainBake each time, a full body uses its own list.
        /// </summary>
        private IList<SkinnedMeshRenderer> Bakeable => Plain ? (PlainBake?.Invoke() ?? none) : bakeable;
        /// <summary>Plain body's bake parts, supplied from outside.</summary>
        public System.Func<IList<SkinnedMeshRenderer>> PlainBake;
        /// <summary>
        /// Always the full-body list; on a plain body it stays empty, because BuildPlain adds
        /// nothing to it.
        /// </summary>
        internal IList<SkinnedMeshRenderer> BakeParts => bakeable;

        /// <summary>
        /// Returns null unless the pack has a kit with a body mesh and the shared bind exists;
        /// otherwise it makes a new object and runs the full build.
        /// </summary>
        public static HeroAvatar Create(HeroModel.Pack pack, bool cyber, Material team)
        {
            var k = pack != null ? pack.Kit : null;
            if (k == null || !k.Body || HeroModel.Bind == null) return null;
            var go = new GameObject("JJK_Avatar_" + pack.Key);
            var a = go.AddComponent<HeroAvatar>();
            a.Build(pack, cyber, team);
            return a;
        }

        /// <summary>
        /// Returns null without the shared bind; otherwise it builds a plain body at the given
        /// uniform scale.
        /// </summary>
        public static HeroAvatar MakePlain(string name, float scale)
        {
            if (HeroModel.Bind == null) return null;
            var go = new GameObject("JJK_PlainBody_" + name);
            var a = go.AddComponent<HeroAvatar>();
            a.BuildPlain(scale);
            return a;
        }
        // The visible bones are posed by hand (SetPose); the clip player drives a separate "timeline" hierarchy.
        private void BuildPlain(float scale)
        {
            Plain = true;
            Scale = scale;
            // The root carries the scale, so every bone and child part scales with it.
            transform.localScale = Vector3.one * scale;
            var bind = HeroModel.Bind;
            var off = new Vector3[16];
            Transform g = new GameObject("timeline").transform;
            g.SetParent(transform, false);
            for (int i = 0; i < 16; i++)
            {
                // The inverse bind matrix maps the bone-space origin into model space, which gives
                // that bone's rest position.
                off[i] = bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
                var t = new GameObject(AnimClip.BoneNames[i]).transform;
                t.SetParent(transform, false);
                t.localPosition = off[i];
                B[i] = t;
                var tl = new GameObject("t_" + AnimClip.BoneNames[i]).transform;
                tl.SetParent(g, false);
                // Each visible bone gets a timeline twin at the same rest position, under the
                // separate "timeline" object.
                tl.localPosition = off[i];
                ghost[i] = tl;
            }
            // Reparenting keeps world positions, so each bone's local offset becomes relative to
            // its parent bone; the same is done for the twin hierarchy.
            for (int i = 0; i < 16; i++) if (Parent[i] >= 0) { B[i].SetParent(B[Parent[i]], true); ghost[i].SetParent(ghost[Parent[i]], true); }
            HipRest = off[0];
            // The player is given the twin bones, so clips never move the visible bones; those
            // change only through SetPose.
            Player = new ClipPlayer(ghost, HipRest);
            NR.Fx.FxUtil.SetLayer(gameObject);
        }
        // Adds one prop of PropPack; a copy of the same prop that came from another pack is removed first.
        private void PlainProp(string name)
        {
            var p = PropPack;
            // Nothing happens without a PropPack or when that pack has no prop of this name.
            if (p == null || !p.Props.ContainsKey(name)) return;
            // A live prop of this name already exists: one built from this same pack is kept as
            // is, and one from another pack has its renderers, plus any destroyed entries, dropped
            // from the list before the object is destroyed.
            if (props.TryGetValue(name, out var had) && had)
            {
                if (propPacks.TryGetValue(name, out var wasOf) && ReferenceEquals(wasOf, p)) return;
                renderers.RemoveAll(r => !r || r.transform.IsChildOf(had.transform));
                Object.Destroy(had);
            }
            // Also clears a key whose object was already destroyed, so AddProp starts from an
            // empty slot.
            props.Remove(name);
            var pr = p.Props[name];
            // A bone index outside 0–15 falls back to the right hand.
            AddProp(p, name, B[pr.Bone >= 0 && pr.Bone < 16 ? pr.Bone : HandR], pr.Offset);
            if (props.TryGetValue(name, out var go) && go) NR.Fx.FxUtil.SetLayer(go);
            // Brings every listed renderer, the new prop's included, in line with the last Show
            // call; the prop object itself stays inactive until ShowProp activates it.
            foreach (var r in renderers) if (r) r.enabled = plainShown;
        }
        /// <summary>
        /// A plain body also reports props its PropPack could add on demand, not only the ones
        /// already built.
        /// </summary>
        public bool HasProp(string name) => props.ContainsKey(name) || (Plain && PropPack != null && PropPack.Props.ContainsKey(name));
        public void HideProps()
        {
            // Deactivates the prop objects but keeps them, so ShowProp can bring them back without
            // a rebuild.
            foreach (var kv in props) if (kv.Value) kv.Value.SetActive(false);
        }

        // The plain body is written by hand instead of clips.
        public void SetPose(Vector3[] pos, Quaternion[] rot)
        {
            // Positions and rotations are world-space and must hold at least 16 entries, one per
            // bone index.
            for (int i = 0; i < 16; i++) if (B[i]) B[i].SetPositionAndRotation(pos[i], rot[i]);
        }
        private void Build(HeroModel.Pack p, bool cyber, Material team)
        {
            Pack = p; var k = p.Kit; kit = k; Cyber = cyber;
            Scale = p.Scale;
            // Scale comes from the pack, so packs can differ in size while sharing one rig layout.
            transform.localScale = Vector3.one * Scale;   // the WHOLE rig — body, hands, props — scales as one
            // Bone rest offsets derived from bind: off[i] = inverse(bind_i) applied to origin.
            var bind = p.Bind ?? HeroModel.Bind;
            var off = new Vector3[16];
            for (int i = 0; i < 16; i++)
            {
                off[i] = bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
                var t = new GameObject(AnimClip.BoneNames[i]).transform;
                t.SetParent(transform, false);
                t.localPosition = off[i];
                B[i] = t;
            }
            for (int i = 0; i < 16; i++) if (Parent[i] >= 0) B[i].SetParent(B[Parent[i]], true);
            HipRest = off[Hip];
            // Unlike the plain body, the clip player here drives the visible bones directly.
            Player = new ClipPlayer(B, HipRest);
            // A pack with its own bind offsets the hip by its difference to the shared bind's hip.
            if (p.Bind != null) Player.HipOffset = HipRest - HeroModel.Bind[0].inverse.MultiplyPoint3x4(Vector3.zero);

            // Fixed local bounds, 4 units wide and centered 1 unit above the root, used by every
            // skinned part; with updateWhenOffscreen they don't depend on the animated pose.
            var south = new Bounds(new Vector3(0, 1f, 0), new Vector3(4f, 4f, 4f));

            // The body is the main shadow-casting part, and only it has its mesh swapped by the
            // distance LOD.
            bodyR = Smr("body", k.Body, HeroModel.BodyMats(k, k.Body, team), B, copy: true, bounds: south);
            bakeable.Add(bodyR);
            // Outlines are built with copy false, so they neither cast nor receive shadows.
            if (k.Out0) bodyOutline = Smr("body_outline", k.Out0, new[] { HeroModel.Outline }, B, copy: false, bounds: south);

            if (p.Head)
            {
                // The head uses the pack's skin material when it has one, otherwise the kit atlas.
                var face = Smr("head", p.Head, new[] { p.SkinMat ? p.SkinMat : k.Atlas }, B, copy: true, bounds: south);
                bakeable.Add(face);
                if (p.HeadOutline) Smr("head_outline", p.HeadOutline, new[] { HeroModel.Outline }, B, copy: false, bounds: south);
            }
            if (p.Hair)
            {
                // The returned array starts with the 16 body bones; any entries beyond index 15
                // are the hair chain joints, which the sway setup below relies on.
                var hb = HeroModel.HairBonesFor(p, B, transform);
                HairBones = hb;
                var hair = Smr("hair", p.Hair, Mats(p.Hair, p.HairMat, team), hb, copy: true, bounds: south);
                bakeable.Add(hair);
                // Sway needs both the pack flag and at least one hair joint past the body bones.
                if (p.Sway && hb.Length > 16)
                {
                    var names = new List<string>();
                    foreach (var hx in p.HairBones) names.Add(hx.Name);
                    var ch = new Transform[p.HairBones.Count]; var par = new int[p.HairBones.Count];
                    // Joint i is hb[16 + i], and its parent is found by name among the hair bones;
                    // IndexOf gives -1 when the named parent is not a hair bone.
                    for (int i = 0; i < ch.Length; i++) { ch[i] = hb[16 + i]; par[i] = names.IndexOf(p.HairBones[i].Parent); }
                    var sp = hair.gameObject.AddComponent<SpringChains>();
                    sp.joints = ch; sp.parent = par; sp.neck = B[Neck];
                    // Fixed hair tuning, hung from the neck bone.
                    sp.stiffness = 8f; sp.damping = .86f; sp.gravity = 2.2f;
                }
                if (p.HairOutline) Smr("hair_outline", p.HairOutline, new[] { HeroModel.Outline }, hb, copy: false, bounds: south);
            }

            // Per-model secondary chains: any parented bone chain, swinging off the torso.
            foreach (var x in p.Extras)
            {
                var xb = HeroModel.ChainBonesFor(p, x.Bones, B);
                // Extras use the skin material or atlas, and copy false, so they cast no shadows.
                var sm = Smr(x.Name, x.Mesh, new[] { p.SkinMat ? p.SkinMat : k.Atlas }, xb, copy: false, bounds: south);
                // The outline is reparented under its mesh object, keeping its world position.
                if (x.Outline) Smr(x.Name + "_outline", x.Outline, new[] { HeroModel.Outline }, xb, copy: false, bounds: south).transform.SetParent(sm.transform, true);
                // Only a chain with joints past the 16 body bones gets springs, tuned from the
                // pack values and hung from the torso.
                if (xb.Length > 16)
                {
                    var names = new List<string>();
                    foreach (var hx in x.Bones) names.Add(hx.Name);
                    var ch = new Transform[x.Bones.Count]; var par = new int[x.Bones.Count];
                    for (int i = 0; i < ch.Length; i++) { ch[i] = xb[16 + i]; par[i] = names.IndexOf(x.Bones[i].Parent); }
                    var sp = sm.gameObject.AddComponent<SpringChains>();
                    sp.joints = ch; sp.parent = par; sp.neck = B[Torso];
                    sp.stiffness = x.Stiffness; sp.damping = x.Damping; sp.gravity = x.Gravity;
                }
                // A later extra with the same name replaces the earlier entry in this lookup.
                extras[x.Name] = sm;
            }

            // Bare hands take the pack's skin material when the pack asks for it; otherwise k.Atlas.
            foreach (var kv in k.Hands)
            {
                // The skin material is used only when the pack both asks for skin hands and has a
                // skin material.
                var smr = Smr(kv.Key, kv.Value, new[] { p.SkinHands && p.SkinMat ? p.SkinMat : k.Atlas }, B, copy: true, bounds: south);
                if (k.HandOutlines.TryGetValue(kv.Key, out var ho))
                    Smr(kv.Key + "_outline", ho, new[] { HeroModel.Outline }, B, copy: false, bounds: south).transform.SetParent(smr.transform, true);
                // Every hand mesh is built, and SetHands later decides which ones are active.
                hands[kv.Key] = smr.gameObject;
                bakeable.Add(smr);
            }
            if (p.BackSymbol)
            {
                // No shadows; ApplyBody hides it while the low-detail body is shown.
                backSymbol = Smr("back_symbol", p.BackSymbol, new[] { p.BackSymbolMat }, B, copy: false, bounds: south);
            }
            // Decals are only built when their material carries a texture.
            foreach (var kv in p.Decals)
            {
                var mat = p.DecalMat(kv.Key);
                // A decal whose material is missing or has no main texture is skipped entirely, so
                // SetFace finds no renderer for it.
                if (!mat || !mat.mainTexture) continue;
                var dr = Smr(kv.Key, kv.Value, new[] { mat }, B, copy: false, bounds: south);
                decals[kv.Key] = dr;
            }
            foreach (var kv in p.Props)
            {
                var pr = kv.Value;
                // Every pack prop is built up front, hidden, on its bone, with an out-of-range
                // bone falling back to the right hand.
                AddProp(p, kv.Key, B[pr.Bone >= 0 && pr.Bone < B.Length ? pr.Bone : HandR], pr.Offset);
            }
            // Starts relaxed; Pick falls back to another pose when the kit has no relaxed hand.
            SetHands("relaxed", "relaxed");
            NR.Fx.FxUtil.SetLayer(gameObject);
            // Writes the initial face: eye cell 0, brow cell 0, mouth cell 0, and transparent
            // cyber and blood strips.
            SetFace(0, 0, 0, 0, 0);
        }

        /// <summary>
        /// One material per submesh: submesh 1 takes the team material when one is given, the rest
        /// take main; for example three submeshes give [main, team, main].
        /// </summary>
        private static Material[] Mats(Mesh m, Material main, Material team)
        {
            var a = new Material[m.subMeshCount];
            for (int i = 0; i < a.Length; i++) a[i] = (i == 1 && team) ? team : main;
            return a;
        }

        /// <summary>
        /// Makes one skinned child part rooted at the hip, registers it in the renderer list and
        /// returns it; copy decides whether it casts and receives shadows.
        /// </summary>
        private SkinnedMeshRenderer Smr(string name, Mesh mesh, Material[] mats, Transform[] bones, bool copy, Bounds bounds)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var r = go.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = mesh;
            r.bones = bones;
            r.rootBone = B[Hip];
            // Short material arrays are padded by repeating the last one; for example one material
            // on a three-submesh mesh becomes [m, m, m].
            if (mats.Length < mesh.subMeshCount)
            {
                var ms = new Material[mesh.subMeshCount];
                for (int i = 0; i < ms.Length; i++) ms[i] = mats[Mathf.Min(i, mats.Length - 1)];
                mats = ms;
            }
            r.sharedMaterials = mats;
            r.localBounds = bounds;
            // The renderer keeps updating while offscreen, so a part is skinned even when its
            // fixed bounds are out of view.
            r.updateWhenOffscreen = true;
            r.quality = SkinQuality.Bone4;
            r.shadowCastingMode = copy ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = copy;
            renderers.Add(r);
            return r;
        }

        // ---- LOD ----
        private void ApplyBody()
        {
            // The low-detail mesh is used only when far, when it exists and when it differs from
            // the full body mesh.
            bool lod = far && kit.Lod1 && kit.Lod1 != kit.Body;
            var m = lod ? kit.Lod1 : kit.Body;
            if (!m) m = kit.Body;
            if (bodyR.sharedMesh != m) bodyR.sharedMesh = m;
            // The back symbol is forced off whenever the low-detail body is shown, and back on at
            // full detail.
            if (backSymbol) backSymbol.forceRenderingOff = lod; // visible only full detail
        }

        // ---- props (persistent weapons) ----
        private void AddProp(HeroModel.Pack pack, string name, Transform bone, Vector3 local)
        {
            // Silently does nothing for a null pack or an unknown prop name.
            if (pack == null || !pack.Props.TryGetValue(name, out var pr)) return;
            var go = new GameObject("prop_" + name);
            go.transform.SetParent(bone, false);
            go.transform.localPosition = local;
            // The mesh and material are shared from the pack, not copied.
            go.AddComponent<MeshFilter>().sharedMesh = pr.Mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = pr.Mat;
            renderers.Add(mr);
            if (pr.Outline)
            {
                // The outline object is made under the prop object, so it moves and hides with it.
                var ol = Fx.FxMesh.MeshObj("outline", pr.Outline, HeroModel.Outline, go.transform);
                renderers.Add(ol.GetComponent<Renderer>());
            }
            // Props start hidden; ShowProp activates them.
            go.SetActive(false);
            // A second prop with the same name overwrites both lookups, leaving the older object
            // in the scene.
            props[name] = go;
            propPacks[name] = pack;
        }

        // ---- placement / posing ----
        public void Place(Vector3 ground, float yawDeg)
        {
            transform.position = ground;
            // Only yaw is applied; the rig always stands upright.
            transform.rotation = Quaternion.Euler(0, yawDeg, 0);
        }

        public void SetHands(string left, string right)
        {
            handL = left; handR = right;           // remembered so a per-hand change keeps the other hand posed
            // A right-hand sign pose hides the left hand.
            string lKey = right != null && right.StartsWith("sign") && hands.ContainsKey("hand_R_" + right) ? null
                        : (left == "none" ? null : Pick("hand_L_", left));
            // "none" hides that side; any other pose goes through Pick's fallbacks.
            string rKey = right == "none" ? null : Pick("hand_R_", right);
            // Every hand is set, so exactly the chosen keys end up active and all others inactive.
            foreach (var kv in hands) kv.Value.SetActive(kv.Key == lKey || kv.Key == rKey);
        }

        /// <summary>Pose ONE hand, keeping the other.</summary>
        public void SetHand(string side, string pose)
        {
            // Any side other than "L" is treated as the right hand.
            if (side == "L") SetHands(pose, handR); else SetHands(handL, pose);
        }
        /// <summary>
        /// Returns the exact pose key if the kit has it, else the first of relaxed, open or fist
        /// that exists, else null, which leaves that side with no hand shown.
        /// </summary>
        private string Pick(string side, string pose)
        {
            if (hands.ContainsKey(side + pose)) return side + pose;
            foreach (var f in new[] { "relaxed", "open", "fist" }) if (hands.ContainsKey(side + f)) return side + f;
            return null;
        }

        public void ShowProp(string name, bool on)
        {
            // A plain body builds the prop before showing it; turning a prop off never builds one.
            if (Plain & on) PlainProp(name);     // a plain body adds the prop on demand
            // Unknown or destroyed props are ignored.
            if (props.TryGetValue(name, out var go) && go) go.SetActive(on);
        }
        /// <summary>Transform of a prop, or null.</summary>
        public Transform PropTransform(string name) => props.TryGetValue(name, out var go) && go ? go.transform : null;
        /// <summary>Tip of a prop: its `Muzzle` point (else the prop's position; the right hand without a prop) — where an FX line starts.</summary>
        public Vector3 Muzzle(string name)
        {
            var t = PropTransform(name);
            // Without a prop of that name, lines start from the right hand.
            if (!t) return B[HandR].position;
            // The muzzle is a local point on the prop, turned into world space; if the prop's pack
            // no longer has the entry, the prop origin is used.
            return propPacks.TryGetValue(name, out var pp) && pp != null && pp.Props.TryGetValue(name, out var pr) ? t.TransformPoint(pr.Muzzle) : t.position;
        }

        public void Show(bool on)
        {
            // Stored on both kinds of body, though Visible reads it only for a plain one.
            plainShown = on;
            // Enables or disables the renderers but leaves the objects active, so props hidden by
            // ShowProp stay hidden.
            foreach (var r in renderers) if (r) r.enabled = on;
        }

        /// <summary>Just the hair pass.</summary>
        public void ShowHair(bool on)
        {
            foreach (var n in new[] { "hair", "hair_outline" })
            {
                // Found by direct child name, so it matches the parts Build named "hair" and
                // "hair_outline".
                var t = transform.Find(n);
                var r = t ? t.GetComponent<Renderer>() : null;
                if (r) r.forceRenderingOff = !on;
            }
        }

        /// <summary>Repaints every part in one unlit color, decals hidden; null restores the original materials.</summary>
        public void Silhouette(Color? c)
        {
            if (c.HasValue)
            {
                // Made once, on first use, and kept across scene loads.
                if (!silMat) { silMat = new Material(Shader.Find("Unlit/Color")) { name = "JJK_dv_sil" }; Object.DontDestroyOnLoad(silMat); }
                silMat.color = c.Value;
                foreach (var r in renderers)
                {
                    if (!r) continue;
                    // Originals are saved only the first time, so repeated calls with new colors
                    // still restore the real materials.
                    if (!original.ContainsKey(r)) original[r] = r.sharedMaterials;
                    // Decals are disabled rather than repainted, so eyes and mouth vanish from the
                    // silhouette.
                    if (decals.ContainsValue(r)) { r.enabled = false; continue; }   // faces don't live in a silhouette
                    var silm = new Material[r.sharedMaterials.Length];
                    // Every submesh slot gets the silhouette material, so the whole part is one
                    // flat color.
                    for (int i = 0; i < silm.Length; i++) silm[i] = silMat;
                    r.sharedMaterials = silm;
                }
            }
            else
            {
                // Restoring re-enables each saved renderer, including the decals that were
                // disabled above.
                foreach (var kv in original) if (kv.Key) { kv.Key.sharedMaterials = kv.Value; kv.Key.enabled = true; }
                original.Clear();
            }
        }

        /// <summary>
        /// A full body counts as visible when its body renderer exists and is enabled.
        /// </summary>
        public bool Visible => Plain ? plainShown : (bodyR && bodyR.enabled);

        private bool plainShown = true;

        /// <summary>Render every part of this hero on one camera layer.</summary>
        public void SetLayer(int l)
        {
            if (l == layer) return;
            layer = l;
            // Includes inactive children, so hidden hands and props switch layer too.
            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = l;
        }

        /// <summary>Sets the team material on submesh 1 of every skinned part, skipping decals and outlines.</summary>
        public void TeamTrim(Material team)
        {
            // A null or destroyed team material leaves everything unchanged.
            if (!team) return;
            foreach (var r in renderers)
                if (r is SkinnedMeshRenderer smr && smr.sharedMesh && smr.sharedMesh.subMeshCount >= 2 && !decals.ContainsValue(r))
                {
                    var ms = smr.sharedMaterials;
                    // Submesh 1 is replaced only where it isn't the outline material, so outline
                    // meshes keep their look.
                    if (ms.Length > 1 && ms[1] != HeroModel.Outline) { ms[1] = team; smr.sharedMaterials = ms; }
                }
        }

        /// <summary>Distance LOD, in meters from the camera: beyond 38 the body and its outline swap to the low-detail meshes.</summary>
        public void Lod(float camDist)
        {
            // A plain body has neither a body renderer nor a kit, so LOD is a no-op for it.
            if (!bodyR || kit == null) return;
            // The same 38-unit threshold picks both the body mesh and the outline mesh.
            far = camDist > 38f;
            ApplyBody();
            if (bodyOutline)
            {
                var om = camDist > 38f ? kit.Out1 : kit.Out0;
                // A missing outline mesh for the chosen level keeps the current one.
                if (om && bodyOutline.sharedMesh != om) bodyOutline.sharedMesh = om;
            }
        }

        // ---- facial decals (expressions) ----
        /// <summary>Eye page count of the pack (0 = no face loaded).</summary>
        public int EyePages => Pack == null ? 0 : Pack.EyePages.Length;
        /// <summary>Color applied to the face decals.</summary>
        public void FaceTint(Color c) { faceTint = c; }

        /// <summary>UV transform selecting one cell of a rows×cols grid map: x = st.z + u*st.x, y = st.w + v*st.y (FxMesh convention).</summary>
        public static Vector4 CellST(int i, int cols, int rows)
        {
            // Out-of-range indices clamp to the first or last cell.
            i = Mathf.Clamp(i, 0, cols * rows - 1);
            // Cells run left to right and then downward from the top row; for example i = 3 in 2
            // columns × 4 rows gives (0.5, 0.25, 0.5, 0.5).
            return new Vector4(1f / cols, 1f / rows, (i % cols) / (float)cols, 1 - (i / cols + 1f) / rows);
        }

        public Transform[] HairBones { get; private set; }

        /// <summary>Sets the cells of the eye pages (8 cells each), brows, mouth (or the big mouth), cyber and blood decals.</summary>
        public void SetFace(int eye, int brow, int mouth, int cyber, int blood)
        {
            if (decals.TryGetValue("face_eyes", out var er) && er && Pack.EyePages.Length != 0)
            {
                // Each eye page is a 2 × 4 grid of 8 cells; for example eye 11 with two pages
                // gives n = 16, page 1 and cell 3, so the UV offset is (0.5, 0.5).
                int n = Pack.EyePages.Length * 8, i = Mathf.Clamp(eye, 0, n - 1), pg = i / 8, cell = i % 8;
                mpb.Clear();
                // The page texture is set per renderer through the block, so eye pages switch
                // without touching the shared material.
                mpb.SetTexture("_MainTex", (Texture)Pack.EyePages[pg]);
                mpb.SetVector("_MainTex_ST", new Vector4(0.5f, 0.25f, (cell % 2) * 0.5f, 1 - (cell / 2 + 1) * 0.25f));
                mpb.SetColor("_Color", faceTint);
                er.SetPropertyBlock(mpb);
            }
            // Brows use a 2 × 4 grid; with browsOff the tint becomes fully transparent.
            Cell("face_brows", brow, 2, 4, browsOff ? Color.clear : faceTint);
            // The big-mouth mesh has a single full cell, so the mouth index is ignored while it is
            // shown.
            if (bigMouth) Cell("face_mouth", 0, 1, 1, faceTint);
            else Cell("face_mouth", mouth, 4, 8, faceTint);
            // Cyber and blood share the strip layout and tint, and only their alpha differs with
            // the index.
            Strip("face_cyber", cyber);
            Strip("face_blood", blood);
        }

        /// <summary>Swaps the mouth decal to the pack's big-mouth mesh and material, and back.</summary>
        public void BigScream(bool on)
        {
            // Repeated calls with the same state do nothing, as does a mouth decal that is missing
            // or not skinned.
            if (on == bigMouth || !decals.TryGetValue("face_mouth", out var r)
                || !(r is SkinnedMeshRenderer sr)) return;
            if (on)
            {
                // Without both a big-mouth mesh and material on the pack, the call returns before
                // bigMouth is set.
                if (!Pack.MouthBig || !Pack.MouthBigMat) return;
                // The current mesh and materials are saved so that turning it off puts them back.
                mouthMesh = sr.sharedMesh;
                mouthMats = sr.sharedMaterials;
                sr.sharedMesh = Pack.MouthBig;
                sr.sharedMaterials = new[] { Pack.MouthBigMat };
            }
            else if (mouthMesh)
            {
                sr.sharedMesh = mouthMesh;
                sr.sharedMaterials = mouthMats;
            }
            // The flag changes only after a swap has been applied or skipped; SetFace reads it to
            // choose the mouth grid.
            bigMouth = on;
        }
        private void Cell(string n, int i, int cols, int rows, Color c)
        {
            // Silently skips a decal that was never built or has been destroyed.
            if (!decals.TryGetValue(n, out var r) || !r) return;
            i = Mathf.Clamp(i, 0, cols * rows - 1);
            mpb.Clear();
            // Same cell formula as CellST: cell columns from the left, rows from the top.
            mpb.SetVector("_MainTex_ST", new Vector4(1f / cols, 1f / rows, (i % cols) / (float)cols, 1 - (i / cols + 1f) / rows));
            mpb.SetColor("_Color", c);
            r.SetPropertyBlock(mpb);
        }
        private void Strip(string n, int i)
        {
            if (!decals.TryGetValue(n, out var r) || !r) return;
            mpb.Clear();
            // Four horizontal bands stacked from the top; for example i = 2 gives the band with a
            // V offset of 0.25.
            int b = Mathf.Clamp(i, 0, 3);
            mpb.SetVector("_MainTex_ST", new Vector4(1, .25f, 0, 1 - (b + 1) * .25f));
            // Any index of 0 or below makes the strip fully transparent, while 1 or more uses the
            // face tint at full alpha.
            mpb.SetColor("_Color", new Color(faceTint.r, faceTint.g, faceTint.b, i <= 0 ? 0 : 1));
            r.SetPropertyBlock(mpb);
        }

        // ---- pose stamp bake ----
        /// <summary>Bakes every visible bake part into the pool (growing it as needed), with its placement and materials; returns the count.</summary>
        public int Bake(List<Mesh> pool, List<Matrix4x4> where, List<Material[]> mats)
        {
            // All three output lists are rewritten from the start, so entry j of where and mats
            // describes pool[j].
            mats.Clear();
            int n = 0;
            where.Clear();
            foreach (var s in Bakeable)
            {
                // Parts that are destroyed, inactive in the hierarchy or disabled are skipped, so
                // hidden hands are not baked.
                if (!s || !s.gameObject.activeInHierarchy || !s.enabled) continue;
                while (pool.Count <= n) pool.Add(new Mesh { name = "JJK_ghost" });
                s.BakeMesh(pool[n]);
                where.Add(Matrix4x4.TRS(s.transform.position, s.transform.rotation, Vector3.one));
                mats.Add(s.sharedMaterials);
                n++;
            }
            // The count can be less than pool.Count; meshes past it are stale from earlier bakes.
            return n;
        }
        /// <summary>Bakes every visible bake part into the pool (growing it as needed), with its placement; returns the count.</summary>
        public int Bake(List<Mesh> pool, List<Matrix4x4> where)
        {
            // Same as the overload above, minus the materials; the placement list is cleared and
            // rebuilt.
            int n = 0;
            where.Clear();
            foreach (var s in Bakeable)
            {
                if (!s || !s.gameObject.activeInHierarchy || !s.enabled) continue;
                while (pool.Count <= n) pool.Add(new Mesh { name = "JJK_ghost" });
                var m = pool[n];
                s.BakeMesh(m);
                where.Add(Matrix4x4.TRS(s.transform.position, s.transform.rotation, Vector3.one));
                n++;
            }
            return n;
        }

        /// <summary>
        /// Null when there is no kit or it has no atlas material, which is the case on a plain
        /// body.
        /// </summary>
        public UnityEngine.Texture MainTexture { get { return kit == null || kit.Atlas == null ? null : kit.Atlas.mainTexture; } }
        /// <summary>Head anchor (world).</summary>
        public Vector3 HeadPos { get { return B[Head] ? B[Head].position : transform.position + Vector3.up * 1.8f * Scale; } }
        /// <summary>
        /// The face point sits slightly below and in front of the head bone, in that bone's local
        /// space.
        /// </summary>
        public Vector3 FacePos { get { return B[Head] ? B[Head].TransformPoint(new Vector3(0, -0.06f, 0.08f)) : HeadPos; } }

        /// <summary>The complete skinned head: skin + outline + hair + hair-outline. Filled into `into` (cleared).</summary>
        public void HeadParts(List<Renderer> into)
        {
            // The list is cleared first, and parts are matched by the object names Build gave
            // them.
            into.Clear();
            foreach (var r in renderers)
                if (r && (r.name == "head" || r.name == "head_outline" || r.name == "hair" || r.name == "hair_outline")) into.Add(r);
        }

        /// <summary>Model matrix of the head mesh, from the posed neck bone and the head's neck bindpose;
        /// estimated from the face position when those are missing.</summary>
        public Matrix4x4 HeadModel
        {
            get
            {
                // The fallback builds a matrix at the face position with the avatar's rotation and
                // scale, then shifts it by a fixed offset in that frame.
                if (!B[Neck] || Pack == null || !Pack.Head || Pack.Head.bindposes.Length <= Neck) return Matrix4x4.TRS(FacePos, transform.rotation, Vector3.one * Scale) * Matrix4x4.Translate(new Vector3(0f, -1.85f, -0.1f));
                // The posed neck matrix times the head mesh's bindpose at the neck index maps
                // head-mesh space to world space.
                return B[Neck].localToWorldMatrix * Pack.Head.bindposes[Neck];
            }
        }
        /// <summary>
        /// Without a torso bone it falls back to a point 1.3 units, times Scale, above the root.
        /// </summary>
        public Vector3 ChestPos { get { return B[Torso] ? B[Torso].position : transform.position + Vector3.up * 1.3f * Scale; } }
    }
}
