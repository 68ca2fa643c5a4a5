/*
 * Builds and drives a glowing aura on a hero avatar: pushed-out line copies of its skinned meshes,
 * rising ribbons, a ground pool and several particle systems. On attaches the component and calls
 * Build, which queues line-copy jobs and creates one effect root. LateUpdate then turns one queued
 * job per frame into a skinned line layer. On a 1/15-second grid it sets blend-shape weights,
 * rebuilds the ribbon mesh and places the pool. SetPower picks a level from 1 to 3 that indexes
 * the tuning tables, and a rise triggers a surge that boosts spin, swell and emission for about
 * half a second. Off starts a fade on the component's own clock, after which Finish stops the
 * effect root and destroys the component, and OnDestroy removes the line layers and the assets it
 * owns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace NR.Fx
{
    // Chakra aura on a hero avatar: an outer ink-line copy of each body mesh
    // (vertex-displaced, flipped triangles, unlit emissive), rising ribbons,
    // a ground pool and particle flames, all scaled by the power level.
    [DefaultExecutionOrder(26000)] // run after the avatar has posed
    public class SnAura : MonoBehaviour
    {
        /// <summary>
        /// Distance each vertex is pushed along its normal in the line copy, scaled per part: hands
        /// use .012 × .6 = .0072.
        /// </summary>
        const float LinePush = .012f;
        /// <summary>
        /// Extra outward offset at full "swell" weight, scaled by the part's push ratio, so hands
        /// swell by .006 × .6 = .0036.
        /// </summary>
        const float LineSwellBy = .006f;
        /// <summary>
        /// Grid on Time.time for the heavier per-frame work, so shapes, ribbons and pool update 15
        /// times a second whatever the frame rate.
        /// </summary>
        const float Step = 1f / 15f;
        /// <summary>
        /// Base radius around the face, times size, inside which particles that cover the face as
        /// seen from the camera are culled.
        /// </summary>
        const float FaceR = .22f;

        // ---- look knobs ----------------------------------------------------
        public static Color LineColour = new(1f, .74f, .16f);
        /// <summary>
        /// Read only in Build; when false no line layers are made and only the effect root is
        /// built.
        /// </summary>
        public static bool BodyLayer = true;

        /// <summary>
        /// Per-level tables indexed by level; SetPower clamps level to 1..3, so index 0 is never
        /// read through level. There are no ribbons at level 1, two at 2 and four at 3, which fills
        /// the four ribbon slots.
        /// </summary>
        static readonly int[] RibbonCount = { 0, 0, 2, 4 };
        static readonly float[] RibbonWidth = { 0f, .26f, .3f, .36f };
        static readonly float[] RibbonHeight = { 0f, 1f, 1.1f, 1.25f };
        static readonly float[] RibbonOut = { 0f, .55f, .62f, .72f };
        static readonly float[] RibbonPeriod = { 0f, 1.2f, 1.05f, .9f };
        static readonly float[] Spin = { 0f, 1.8f, 2.6f, 3.4f };
        static readonly float[] WispRate = { 0f, 32f, 46f, 68f };
        static readonly float[] WispSize = { 0f, 1f, 1.25f, 1.55f };
        static readonly float[] LickRate = { 0f, 0f, 10f, 18f };
        static readonly float[] SparkRate = { 0f, 0f, 0f, 16f };
        static readonly float[] PoolSize = { 0f, 0f, .9f, 1.2f };
        /// <summary>
        /// Brightness multiplier applied to LineColour through Hdr; level 3 gives (1.4, 1.036,
        /// .224).
        /// </summary>
        static readonly float[] LineHdr = { 0f, 1.1f, 1.25f, 1.4f };
        /// <summary>
        /// Base weight of the swell blend shape per level, before fade and surge are applied in
        /// Shapes.
        /// </summary>
        static readonly float[] LineSwell = { 0f, 0f, 45f, 100f };

        /// <summary>
        /// Line meshes shared by every aura, keyed by source mesh, cut and scale. They are marked
        /// DontDestroyOnLoad and never added to owned, so OnDestroy leaves them alive; a destroyed
        /// entry is rebuilt on the next lookup.
        /// </summary>
        static readonly Dictionary<int, Mesh> copies = new Dictionary<int, Mesh>();
        /// <summary>
        /// Shared scratch buffer for Guard; it grows to the next power of two, so 300 particles
        /// gives 512 slots.
        /// </summary>
        static ParticleSystem.Particle[] pbuf = new ParticleSystem.Particle[256];

        /// <summary>
        /// Pairs a line renderer with the source renderer whose visibility it mirrors.
        /// </summary>
        class Layer
        {
            public SkinnedMeshRenderer src;
            public SkinnedMeshRenderer r;
        }

        /// <summary>
        /// Queued line-copy job. cut 0 keeps every face, 1 trims hair faces around the face, and 2
        /// trims torso faces at the neck; scale shrinks the push.
        /// </summary>
        struct Part
        {
            public SkinnedMeshRenderer src;
            public Mesh mesh;
            public bool flip;
            public float scale;
            public int cut;
        }

        /// <summary>
        /// Randomised parameters of one rising ribbon. start and period are in Time.time seconds on
        /// the Step grid, a0 is in radians, and h and rOut are before size scaling.
        /// </summary>
        struct Ribbon
        {
            public float start;
            public float period;
            public float a0;
            public float turns;
            public float rOut;
            public float h;
            public float w;
            public float offset;
        }

        Transform hip;
        NR.Hero.HeroAvatar avatar;
        /// <summary>
        /// Clock local to the component, advanced by deltaTime; dying and the fade fraction are
        /// measured on it.
        /// </summary>
        float t;
        /// <summary>
        /// Goes to 1 on a level rise and falls to 0 over .55 s.
        /// </summary>
        float surge;
        /// <summary>
        /// Accumulated ribbon spin in radians.
        /// </summary>
        float turn;
        /// <summary>
        /// Accumulated pool rotation in radians, turned into degrees in Pool.
        /// </summary>
        float poolTurn;
        float groundY;
        /// <summary>
        /// Countdown to the next ground probe, reset to .1 s.
        /// </summary>
        float groundCheck;
        /// <summary>
        /// Fractional wisp count carried between frames so low rates still emit.
        /// </summary>
        float wispAcc;
        Vector3 lastCentre;
        /// <summary>
        /// Smoothed velocity of the aura centre, used for ribbon drift and inherited by wisps.
        /// </summary>
        Vector3 vel;
        bool hasLast;
        GameObject fx;
        Transform ribbonsT;
        Transform poolT;
        Mesh ribbonMesh;
        ParticleSystem wisps;
        ParticleSystem licks;
        ParticleSystem sparks;
        ParticleSystem surgeLumps;
        ParticleSystem surgeStreams;
        Material lineM;
        Material ribbonM;
        Vector3 faceP;
        Vector3 chestP;
        Vector3 camP;
        bool hasCam;

        readonly Queue<Part> pending = new Queue<Part>();
        float size = 1f;
        /// <summary>
        /// Value of t when Off was called; negative while the aura is alive.
        /// </summary>
        float dying = -1f;
        float dieDur = .45f;
        /// <summary>
        /// Index of the last Step handled; -1 makes the first frame run the stepped work.
        /// </summary>
        float lastStep = -1f;
        Vector3 groundN = Vector3.up;
        /// <summary>
        /// Starts at 1, the level that ApplyLevel in Build sets up.
        /// </summary>
        int level = 1;
        /// <summary>
        /// Copy of avatar.Visible, refreshed each frame.
        /// </summary>
        bool shown = true;
        readonly List<Layer> layers = new List<Layer>();
        /// <summary>
        /// Materials and meshes created for this aura and destroyed in OnDestroy.
        /// </summary>
        readonly List<Object> owned = new List<Object>();
        /// <summary>
        /// Four fixed slots. A slot at or above the current level's count finishes its cycle and is
        /// not restarted.
        /// </summary>
        readonly Ribbon[] ribbons = new Ribbon[4];
        /// <summary>
        /// Reused vertex, uv and index lists for the ribbon rebuild.
        /// </summary>
        readonly List<Vector3> rv = new List<Vector3>();
        readonly List<Vector2> ruv = new List<Vector2>();
        readonly List<int> rt = new List<int>();

        public int Power => level;

        /// SnAura.On(avatar) returns existing aura on this avatar or attach new one.
        public static SnAura On(NR.Hero.HeroAvatar a)
        {
            // A null or destroyed avatar yields null.
            if (!a) return null;
            // An aura that is fading out is skipped, so a fresh one is attached beside it instead
            // of being returned.
            foreach (var old in a.GetComponents<SnAura>())
                if (old && old.dying < 0) return old;
            var s = a.gameObject.AddComponent<SnAura>();
            s.avatar = a;
            // Size multiplies every distance and particle size; a scale below .3 is raised to .3.
            s.size = Mathf.Max(.3f, a.Scale);
            s.Build();
            return s;
        }

        public void SetPower(int n)
        {
            // Out-of-range requests clamp to 1..3; the call does nothing for the current level or
            // while fading.
            n = Mathf.Clamp(n, 1, 3);
            if (n == level || dying >= 0) return;
            // Only the slots the new level adds are restarted: going from 2 to 3 starts slots 2
            // and 3 at now and now + .08.
            int old = level;
            level = n;
            // Snapped to the Step grid so the restart times line up with the tau that Ribbons
            // receives.
            float now = Mathf.Floor(Time.time / Step) * Step;
            // restart the newly-added rings, staggered like a fresh ignition
            for (int k = RibbonCount[old]; k < RibbonCount[level]; k++)
                Restart(k, now + (k - RibbonCount[old]) * .08f);
            ApplyLevel();
            // Only a rise fires the surge burst.
            if (n > old) Surge();
        }

        public void Off() { Off(.45f); }
        public void Off(float seconds)
        {
            if (dying >= 0) return; // first call wins: a second Off must not restart the fade
            // The fade lasts at least .1 s. Licks and sparks stop emitting here, wisps stop
            // through the die check in Wisps, and ribbons, pool and line fade with die.
            dying = t; dieDur = Mathf.Max(.1f, seconds);
            foreach (var p in new[] { licks, sparks }) if (p) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        // ---- build ---------------------------------------------------------
        void Build()
        {
            // Element 0 of avatar.B is used as the hip anchor; without it the centre follows the
            // transform alone.
            hip = avatar ? avatar.B[0] : null;
            // A failure while collecting body parts is logged, and the effects are still built.
            if (BodyLayer) { try { BuildBody(); } catch (Exception e) { NRPlugin.Log.LogWarning("sn aura body: " + e.Message); } }
            BuildFx();
            // Sets emission rates, lick size and line colour for the starting level.
            ApplyLevel();
        }

        void BuildBody()
        {
            var srcs = new List<SkinnedMeshRenderer>();
            // outline meshes if the model has them (all but the head's), else the plain body
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r && r.sharedMesh && r.name != "head_outline" && r.name.EndsWith("_outline")) srcs.Add(r);
            // When any non-head "_outline" renderer exists, the plain body is not used.
            bool outline = srcs.Count > 0;
            if (!outline) foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r && r.sharedMesh && r.name == "body") srcs.Add(r);
            // With no source renderers, lineM stays null and ApplyLevel skips the colour.
            if (srcs.Count == 0) return;
            pending.Clear();
            // The line material starts at level 1 brightness and belongs to this aura.
            lineM = NrMat.MakeUnlit(0, NrTex.White, Hdr(LineColour, LineHdr[1]), 0f, false);
            lineM.name = "JJK_snfx_aura_line";
            owned.Add(lineM);
            foreach (var s in srcs)
            {
                var mesh = s.sharedMesh;
                // the body outline uses the kit's Out1 hull when it is readable and bound alike
                if (outline && s.name == "body_outline" && avatar && avatar.Pack != null && avatar.Pack.Kit != null)
                {
                    var n1 = avatar.Pack.Kit.Out1;
                    // The substitute is used only when it is readable and has as many bind poses
                    // as the source, because the copy is skinned with the source renderer's bones.
                    if (n1 && n1.isReadable && n1.bindposes.Length == mesh.bindposes.Length) { mesh = n1; }
                }
                // Hair gets cut 1, and body, cloak or collar parts get cut 2; a name matching both
                // counts as hair because that test comes first. Hands get a 60% push.
                bool hand = s.name.StartsWith("hand_"), hair = s.name.StartsWith("hair"),
                     tors = s.name.StartsWith("body") || s.name.Contains("cloak") || s.name.Contains("collar");
                // Unreadable meshes can't have their vertices read, so they get no line layer.
                if (!mesh.isReadable) continue;
                // Plain body meshes are queued with flipped winding; outline meshes keep theirs.
                pending.Enqueue(new Part
                {
                    src = s, mesh = mesh,
                    flip = !outline,
                    scale = hand ? .6f : 1f,
                    cut = hair ? 1 : tors ? 2 : 0,
                });
            }
        }

        void BuildNext()
        {
            // Called at most once per frame from LateUpdate, so the cost of copying meshes is
            // spread across frames.
            var p = pending.Dequeue();
            // A source renderer or mesh destroyed after queueing drops its job.
            if (!p.src || !p.mesh) return;
            // Example key for a torso part at full scale: id × 31 + 2 × 7 + 10.
            int key = p.mesh.GetInstanceID() * 31 + p.cut * 7 + Mathf.RoundToInt(p.scale * 10);
            if (!copies.TryGetValue(key, out var mesh) || !mesh)
            {
                mesh = Copy(p.mesh, p.flip, LinePush * p.scale, p.cut);
                copies[key] = mesh;
            }
            if (mesh) Add(p.src, mesh, lineM, "sn_chakra_line");
        }

        static Mesh Copy(Mesh src, bool flip, float push, int cut)
        {
            var v = src.vertices;
            // Flipped copies ignore the mesh's own normals; smoothed normals also replace missing
            // or mismatched ones.
            Vector3[] n = flip ? null : src.normals;
            if (n == null || n.Length != v.Length) n = NrMesh.SmoothNormals(src);
            var bp = src.bindposes; // bind pose order: 2 neck, 3 head
            // Inverting a bind pose maps the bone's origin into mesh space, which gives the neck
            // and head positions to trim against. With three or fewer bind poses these stay zero
            // and Drop keeps everything.
            var neck = bp.Length > 3 ? bp[2].inverse.MultiplyPoint3x4(Vector3.zero) : Vector3.zero;
            var head = bp.Length > 3 ? bp[3].inverse.MultiplyPoint3x4(Vector3.zero) : Vector3.zero;
            // hair: drop faces in front of the head and below its crown line;
            // torso: drop faces above the neck and around the neck's front
            bool Drop(Vector3 u)
            {
                if (bp.Length <= 3) return false;
                // A hair face is dropped when its centroid is forward of head.z - .01 and lower
                // than head.y + .12.
                if (cut == 1) return u.z > head.z - 0.01f && u.y < head.y + 0.12f;
                // A torso face is dropped above neck.y + .05, or within .14 sideways of the neck
                // and above neck.y - .07 when it is not far behind the neck.
                return cut == 2 && (u.y > neck.y + 0.05f
                                    || (u.y > neck.y - 0.07f && Mathf.Abs(u.x - neck.x) < 0.14f
                                        && u.z > neck.z - 0.04f));
            }
            // The instance keeps the source's skinning data and submeshes; vertices, triangles,
            // colours and blend shapes are replaced below.
            var m = Object.Instantiate(src);
            m.name = src.name + "_snline";
            var nv = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) nv[i] = v[i] + n[i] * push;
            m.vertices = nv;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                var tr = m.GetTriangles(s);
                var keep = new List<int>(tr.Length);
                for (int i = 0; i + 2 < tr.Length; i += 3)
                {
                    int a = tr[i], b = tr[i + 1], c = tr[i + 2];
                    // Trimming tests the unpushed vertices, so the thresholds stay in the source's
                    // space.
                    if (cut > 0 && Drop((v[a] + v[b] + v[c]) / 3f)) continue;
                    // Swapping b and c reverses the winding, turning the pushed shell inside out.
                    if (flip) { keep.Add(a); keep.Add(c); keep.Add(b); }
                    else { keep.Add(a); keep.Add(b); keep.Add(c); }
                }
                m.SetTriangles(keep, s);
            }
            var col = new Color32[v.Length];
            // White opaque vertex colours for every vertex.
            for (int i = 0; i < v.Length; i++) col[i] = new Color32(255, 255, 255, 255);
            m.colors32 = col;
            // "swell" pushes the line further out; "sink" pulls it back to just
            // outside the body so a fading line never crosses to the inside face.
            m.ClearBlendShapes();
            // Source blend shapes are cleared first, so swell becomes index 0 and sink index 1;
            // Shapes relies on this order.
            var sw = new Vector3[v.Length];
            // Full-push parts swell by .006 at weight 100, hands by .0036.
            for (int i = 0; i < v.Length; i++) sw[i] = n[i] * LineSwellBy * (push / LinePush);
            m.AddBlendShapeFrame("swell", 100f, sw, null, null);
            // With a push of .012 the sink moves a vertex back .008, leaving the line .004 outside
            // the body at full weight.
            for (int i = 0; i < v.Length; i++) sw[i] = -n[i] * Mathf.Max(0f, push - .004f);
            m.AddBlendShapeFrame("sink", 100f, sw, null, null);
            // Bounds are recomputed because the vertices moved outward.
            m.RecalculateBounds();
            Object.DontDestroyOnLoad(m);
            return m;
        }

        void Add(SkinnedMeshRenderer s, Mesh m, Material mat, string name)
        {
            // The copy takes the source's layer so it is drawn by the same cameras.
            var go = new GameObject(name) { layer = s.gameObject.layer };
            // Parented under the source and given its bones and root bone, so the copy deforms
            // with the same skeleton.
            go.transform.SetParent(s.transform, false);
            var r = go.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = m;
            r.bones = s.bones;
            r.rootBone = s.rootBone;
            r.localBounds = s.localBounds;
            r.updateWhenOffscreen = s.updateWhenOffscreen;
            r.quality = SkinQuality.Bone4;
            // The glowing layer casts and receives no shadows and writes no motion vectors.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.skinnedMotionVectors = false;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // One slot per submesh, at least one, all using the same material.
            var mats = new Material[Mathf.Max(1, m.subMeshCount)];
            for (int i = 0; i < mats.Length; i++) mats[i] = mat;
            r.sharedMaterials = mats;
            // Registered for Visibility, Shapes and OnDestroy.
            layers.Add(new Layer { src = s, r = r });
        }

        void BuildFx()
        {
            var P = SnTones.Gold;
            float k = size;
            var fxGo = SnK.Root("aura", transform.position);
            var root = fxGo.transform;

            // -- rising chakra ribbons: one mesh, rebuilt each phase step -----
            ribbonMesh = new Mesh { name = "JJK_snfx_aura_ribbons" };
            ribbonMesh.MarkDynamic();
            owned.Add(ribbonMesh);
            // The ribbon material uses the shared band texture and a slightly boosted white tint.
            ribbonM = NrMat.MakeUnlit(1, BandTex, Hdr(Color.white, 1.18f), .5f, true);
            ribbonM.name = "JJK_snfx_aura_ribbon";
            owned.Add(ribbonM);
            // The ribbon object is parented to the effect root, so ribbon vertices are offsets
            // from the aura centre.
            ribbonsT = NrK.MeshObj("ribbons", root, ribbonMesh, new[] { ribbonM }).transform;

            // -- ground pool: warm contact, not a sticker ---------------------
            var pm = PoolMesh();
            owned.Add(pm);
            poolT = NrK.MeshObj("pool", root, pm, new[] { NrMat.Flat(1.15f) }).transform;
            // Hidden until Pool finds the avatar near enough to the ground.
            poolT.gameObject.SetActive(false);

            // Particle sizes and spread scale with the avatar's size.
            float r = k;

            // -- small flames around the body ---------------------------------
            wisps = new NrP(root, "wisps").Loop().Life(.28f, .48f).Size(.06f * r, .12f * r)
                .Point().Rot3D().Mesh(NrMat.Flat(1.32f), NrMesh.Blobs)
                .Steps((0f, P.core), (.24f, P.body), (.64f, P.dark))
                .SizeOver(NrCurves.C(0, .5f, .15f, 1, 1, 0)).Force(Vector3.up * 4.2f).Spin3D(160f)
                .Max(260).ps;

            // -- tongues licking up the body, rate by level in ApplyLevel -----
            licks = new NrP(root, "licks").Loop().Rate(0).Life(.35f, .6f).Speed(.4f, 1.1f)
                .Size(.12f * r, .24f * r).Circle(.4f * r, .5f).At(Vector3.up * .05f)
                .Rot3D().Mesh(NrMat.Flat(1.32f), NrMesh.Blobs)
                .Steps((0f, P.core), (.2f, P.body), (.6f, P.dark))
                .SizeOver(NrCurves.C(0, .9f, 1, 0)).Force(Vector3.up * 5f).Spin3D(120f)
                .Max(90).ps;

            // -- fading sparks: the occasional star --------------------------
            sparks = new NrP(root, "sparks").Loop().Rate(0).Life(.5f, .9f).Speed(.3f, 1f)
                .Size(.035f * r, .06f * r).Circle(.7f * r, 1f).At(Vector3.up * .3f * r)
                .Billboard(NrMat.Cut(NrTex.Star, .5f, 2.4f))
                .Color(P.core, P.body).SizeOver(NrCurves.Flicker)
                .Force(Vector3.up * 2.2f).Noise(.8f, .6f, true, .5f)
                .Max(80).ps;

            // -- burst when the level rises -----------------------------------
            surgeLumps = new NrP(root, "surge_lumps").Loop().Life(.35f, .6f)
                .Speed(3f * r, 7f * r).Size(.14f * r, .3f * r).Sphere(.4f * r)
                .At(Vector3.up * .9f * r)
                .Rot3D().Mesh(NrMat.Flat(1.5f), NrMesh.Blobs)
                .Steps((0f, P.core), (.18f, P.body), (.55f, P.dark))
                .SizeOver(NrCurves.Pop).Drag(.15f, 0, 0).Force(Vector3.up * 3f)
                .Spin3D(200f).Max(80).ps;
            // The stream bursts fire only from Surge.
            surgeStreams = new NrP(root, "surge_streams").Local().Loop()
                .Life(.5f, .8f).Speed(.5f, 1.2f).Size(.28f * r, .45f * r).Circle(.6f * r, .3f)
                .At(Vector3.up * .1f).Vel(new Vector3(0f, 4.5f * r, 0f))
                .Orbit(0f, 5.5f, 0f, .6f).Color(P.body, P.dark).TrailsOnly()
                .Trail(.7f, NrCurves.Stroke, NrMat.Flat(1.3f), true)
                .Max(60).ps;

            NrK.Go(fxGo, float.MaxValue); // lives until Stop() ends it
            // Kept so LateUpdate can move the effect root and Stop can end it.
            fx = fxGo;
        }

        void ApplyLevel()
        {
            SetRate(licks, LickRate[level]);
            SetRate(sparks, SparkRate[level]);
            // Lick start size is .12–.24 × size × WispSize: at level 3 and size 1 that is
            // .186–.372.
            if (licks) { var mm = licks.main; mm.startSize = new(.12f * size * WispSize[level], .24f * size * WispSize[level]); }
            // The line colour brightens with level through LineHdr.
            if (lineM) lineM.SetColor("_Color", Hdr(LineColour, LineHdr[level]));
        }

        static void SetRate(ParticleSystem p, float rate)
        { if (p) { var em = p.emission; em.rateOverTime = rate; } }

        void Surge()
        {
            surge = 1f;
            // At level 3 a surge emits 32 lumps and 15 streams.
            if (surgeLumps) surgeLumps.Emit(14 + 6 * level);
            if (surgeStreams) surgeStreams.Emit(6 + 3 * level);
        }

        void Restart(int k, float tau)
        {
            // Taken by reference so the slot in the array is updated.
            ref var r = ref ribbons[k];
            r.start = tau;
            // Each cycle varies by up to 15% from the level's period, so ribbons drift out of
            // sync.
            r.period = RibbonPeriod[level] * UnityEngine.Random.Range(.85f, 1.15f);
            // Start angle anywhere on the circle, from 0 to 2π.
            r.a0 = UnityEngine.Random.Range(0f, 6.2831855f);
            r.turns = UnityEngine.Random.Range(.8f, 1.15f);
            r.rOut = RibbonOut[level] * UnityEngine.Random.Range(.85f, 1.1f);
            // Height is 2.2 × the level's table value, varied from 88% to 108%.
            r.h = 2.2f * RibbonHeight[level] * UnityEngine.Random.Range(.88f, 1.08f);
            r.w = RibbonWidth[level] * UnityEngine.Random.Range(.85f, 1.15f);
            // Offset shifts both the radius wobble and the texture scroll.
            r.offset = UnityEngine.Random.Range(0f, 10f);
        }

        // ---- per-frame -----------------------------------------------------
        // LateUpdate: read the avatar's final pose each frame.
        void LateUpdate()
        {
            // A destroyed avatar removes the component; OnDestroy then cleans up.
            if (!avatar) { Destroy(this); return; }
            float dt = Time.deltaTime;
            t += dt;

            // A full surge decays to 0 in .55 s.
            surge = Mathf.MoveTowards(surge, 0f, dt / .55f);
            // Fade fraction: with dieDur .45, 0.225 s after Off gives .5.
            float die = dying >= 0 ? Mathf.Clamp01((t - dying) / dieDur) : 0f;
            shown = avatar.Visible;
            // Ribbons spin up to twice as fast at full surge.
            turn += dt * Spin[level] * (1f + surge);
            poolTurn += dt * 1.5f * (1f + surge);

            // centre over the hips horizontally, at the model root's height
            Vector3 c = transform.position;
            // Horizontal position follows the hips, while the height stays at the model root.
            if (hip) { c.x = hip.position.x; c.z = hip.position.z; }
            // Exponential smoothing: at 60 fps each frame moves vel about 12.5% toward the
            // measured velocity.
            if (hasLast && dt > 1e-5f) vel = Vector3.Lerp(vel, (c - lastCentre) / dt, 1f - Mathf.Exp(-dt * 8f));
            lastCentre = c;
            hasLast = true;
            // The whole effect root follows the centre.
            if (fx) fx.transform.position = c;

            groundCheck -= dt;
            if (groundCheck <= 0f)
            {
                groundCheck = .1f;
                // The probe starts .3 above the centre and also stores the ground normal for the
                // pool.
                groundY = Combat.Ground(c + Vector3.up * .3f, out groundN).y;
            }

            // face and chest anchors for keeping the aura off them; read once per frame
            faceP = avatar.FacePos;
            // Face and chest positions are read once here and used by Guard, Ribbons and Wisps.
            chestP = avatar.ChestPos;
            var cam = CamUtil.Main;
            hasCam = cam;
            if (hasCam) camP = cam.transform.position;

            // The stepped work runs at most once per Step interval, even at high frame rates.
            float step = Mathf.Floor(Time.time / Step);
            if (step != lastStep)
            {
                lastStep = step;
                Shapes(die);
                // tau is the grid time, matching the start times from SetPower and Restart.
                Ribbons(step * Step, die);
                Pool(c, die);
            }
            // No new line layers are built while fading.
            if (pending.Count > 0 && die <= 0f)
            {
                // A failing copy clears the rest of the queue, so it isn't retried every frame.
                try { BuildNext(); }
                catch (Exception e) { pending.Clear(); NRPlugin.Log.LogWarning("sn aura body: " + e.Message); }
            }

            Visibility();
            Wisps(dt, die);
            bool fxOn = shown && die <= 0f;
            // Licks emit only while the centre is within .6 of the ground.
            if (licks) { var em = licks.emission; em.enabled = fxOn && c.y - groundY < .6f; }
            if (sparks) { var em = sparks.emission; em.enabled = fxOn; }
            // Without a camera, Clear never reports cover, so Guard is skipped.
            if (hasCam) { Guard(wisps); Guard(licks); Guard(sparks); Guard(surgeLumps); Guard(surgeStreams); }

            // Finish runs once the fade fraction reaches 1.
            if (dying >= 0 && die >= 1) Finish();
        }

        void Visibility()
        {
            // mirror each source renderer's visibility onto its line copy; silhouette materials hide it
            for (int i = 0; i < layers.Count; i++)
            {
                var L = layers[i];
                if (!L.r) continue;
                var src = L.src;
                // The line shows only while its source is enabled, not forced off, active, and not
                // using the silhouette material.
                bool on = src && src.enabled && !src.forceRenderingOff
                          && src.gameObject.activeInHierarchy && !Sil(src);
                // Assigned only on change, to avoid redundant renderer updates.
                if (L.r.enabled != on) L.r.enabled = on;
            }
            // Ribbons hide with the avatar, and the pool does so through stick in Pool.
            if (ribbonsT && ribbonsT.gameObject.activeSelf != shown) ribbonsT.gameObject.SetActive(shown);
        }

        static bool Sil(Renderer r)
        {
            var m = r.sharedMaterial;
            // A source using this exact material name is being drawn as a silhouette, so its line
            // layer is hidden.
            return m && m.name == "JJK_dv_sil";
        }

        void Shapes(float die)
        {
            // At level 2 with no fade and surge .5, the weight is 45 + 50 = 95; the clamp caps it
            // at 100.
            float line = Mathf.Clamp(LineSwell[level] * (1f - die) + 100f * surge, 0f, 100f);
            // The sink weight rises with the fade, pulling the line back toward the body.
            float shrink = 100f * die;
            for (int i = 0; i < layers.Count; i++)
            {
                var L = layers[i];
                if (!L.r) continue;
                L.r.SetBlendShapeWeight(0, line);
                L.r.SetBlendShapeWeight(1, shrink);
            }
        }

        // distance of p from the line running from the spot towards the camera, minus r:
        // negative when p covers the spot as seen from the camera; 1 when there is no camera
        // or p lies behind the spot.
        float Clear(Vector3 p, Vector3 spot, float r)
        {
            if (!hasCam) return 1f;
            Vector3 toCam = camP - spot;
            float L = toCam.magnitude;
            if (L < .001f) return 1f;
            toCam /= L;
            Vector3 rel = p - spot;
            float along = Vector3.Dot(rel, toCam);
            // A point more than .05 behind the spot, on the side away from the camera, can't cover
            // it.
            if (along < -.05f) return 1f;
            // Perpendicular distance from the spot-to-camera line minus r: 0.3 off the line with r
            // .25 gives .05, still clear.
            return (rel - toCam * along).magnitude - r;
        }

        void Guard(ParticleSystem p)
        {
            if (!p) return;
            int n = p.particleCount;
            if (n == 0) return;
            // Grows the shared buffer before GetParticles, which returns no more than the buffer
            // holds.
            if (pbuf.Length < n) pbuf = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(n)];
            n = p.GetParticles(pbuf);
            // Local-space particles are converted to world space before testing against the face.
            bool local = p.main.simulationSpace == ParticleSystemSimulationSpace.Local;
            var tr = p.transform;
            bool dirty = false;
            for (int i = 0; i < n; i++)
            {
                var pos = local ? tr.TransformPoint(pbuf[i].position) : pbuf[i].position;
                // Half the current size gives the particle's radius, which widens the clearance.
                float rad = pbuf[i].GetCurrentSize(p) * .5f;
                if (Clear(pos, faceP, FaceR * size + rad) < 0f)
                { pbuf[i].remainingLifetime = 0f; dirty = true; }
            }
            // Particles are written back only when some were culled.
            if (dirty) p.SetParticles(pbuf, n);
        }

        void Ribbons(float tau, float die)
        {
            if (!ribbonMesh) return;
            rv.Clear(); ruv.Clear(); rt.Clear();
            // Slots at or above this count may still finish their current cycle.
            int n = RibbonCount[level];
            // Width gain grows up to 60% with surge and falls to 0 with the fade.
            float gain = (1f + .6f * surge) * (1f - die) * size;
            // Horizontal velocity × .08, capped at .8: moving at 5 units/s gives a .4 lag at the
            // ribbon's top.
            Vector3 drift = Vector3.ClampMagnitude(new Vector3(vel.x, 0f, vel.z) * .08f, .8f);
            // World origin of the ribbon offsets, used to estimate world positions for the face
            // and chest tests.
            Vector3 aop = fx ? fx.transform.position : transform.position;
            for (int k = 0; k < ribbons.Length; k++)
            {
                // A copy; it is re-read after Restart.
                var r = ribbons[k];
                // period<=0: never started
                if (r.period <= 0f) continue;
                // Cycle phase: 0 at start, 1 when the cycle ends.
                float x = (tau - r.start) / r.period;
                // A staggered start that is still in the future is skipped.
                if (x < 0f) continue;
                if (x >= 1f)
                {
                    // Finished slots beyond the level's count, or any slot while fading, are not
                    // restarted.
                    if (k >= n || dying >= 0) continue;
                    Restart(k, tau);
                    r = ribbons[k];
                    x = 0f;
                }
                // ascent eases in fast then drifts; the tail follows
                float lo = Smooth(x / .45f), hi = Smooth((x - .4f) / .6f);
                // The visible stretch is f from hi to lo. At x = .2 it is [0, .42]; at x = .7 it
                // is [.5, 1]. Stretches shorter than .02 are skipped.
                if (lo - hi < .02f || gain <= 1e-3f) continue;
                int vb = rv.Count;
                // 21 cross-sections per ribbon give 42 vertices and 40 triangles.
                const int N = 20;
                for (int s = 0; s <= N; s++)
                {
                    float f = Mathf.Lerp(hi, lo, s / (float)N);
                    float ang = r.a0 + turn + r.turns * 2f * Mathf.PI * f;
                    // Radius swings from .3 at both ends to rOut at mid-height, with a ±16% wobble
                    // three half-waves long.
                    float rr = (.3f + (r.rOut - .3f) * Mathf.Pow(Mathf.Sin(Mathf.PI * f), .7f))
                               * size * (1f + .16f * Mathf.Sin(Mathf.PI * 3f * f + r.offset));
                    Vector3 dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                    Vector3 o = dir * rr + Vector3.up * (r.h * f - .05f) * size
                                - drift * f; // late segments outrun the aura: comet trail
                    // thin out below and above, full in the middle
                    float str = Mathf.Pow(Mathf.Sin(Mathf.PI * f), .6f) * (1f - .35f * f);
                    // soft fade at both ends of the visible stretch
                    float fade = Mathf.Clamp01(Mathf.Min((f - hi) / .08f, (lo - f) / .12f));
                    // Square-rooting the fade makes the ends widen quickly.
                    float width = r.w * str * Mathf.Sqrt(fade) * gain;
                    // The ribbon's width runs outward and slightly upward from its centre line.
                    Vector3 across = (dir + Vector3.up * .32f).normalized;
                    // World position of the ribbon's middle at this section.
                    Vector3 wp = aop + o + across * (width * .5f);
                    // narrow where the ribbon would cover the face or the chest
                    float fa = Smooth(Clear(wp, faceP, .27f * size + width * .5f) / (.25f * size));
                    // Near the chest the width is narrowed to no less than 30%, while over the
                    // face it can reach 0.
                    float fc = Mathf.Lerp(.3f, 1f, Smooth(Clear(wp, chestP, .28f * size + width * .5f) / (.3f * size)));
                    // The stricter of the two limits wins.
                    width *= Mathf.Min(fa, fc);
                    rv.Add(o);
                    // Each section adds an inner and an outer edge vertex, in that order.
                    rv.Add(o + across * width);
                    // The texture scrolls 1.6 units per second along the ribbon.
                    float v = f * 2.4f - tau * 1.6f + r.offset; // scroll the texture along the ribbon
                    ruv.Add(new Vector2(v, 0f));
                    ruv.Add(new Vector2(v, 1f));
                }
                for (int s = 0; s < N; s++)
                {
                    // Each quad joins sections s and s+1 as two triangles in matching winding.
                    int a = vb + 2 * s;
                    rt.Add(a); rt.Add(a + 2); rt.Add(a + 1);
                    rt.Add(a + 1); rt.Add(a + 2); rt.Add(a + 3);
                }
            }
            // The mesh is cleared and refilled at each step, with zero triangles when no ribbon is
            // visible.
            ribbonMesh.Clear();
            ribbonMesh.SetVertices(rv);
            ribbonMesh.SetUVs(0, ruv);
            ribbonMesh.SetTriangles(rt, 0);
            ribbonMesh.RecalculateBounds();
        }

        /// <summary>
        /// Smoothstep on a clamped input: 0 → 0, .5 → .5, 1 → 1.
        /// </summary>
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        void Pool(Vector3 c, float die)
        {
            if (!poolT) return;
            // Height of the centre above the last probed ground.
            float up = c.y - groundY;
            // stick is 1 up to .35 above the ground and 0 from 1.15 up: at .75 it is .5. It also
            // goes to zero with the fade or when the avatar is hidden.
            float stick = Mathf.Clamp01(1f - (up - .35f) / .8f) * (1f - die) * (shown ? 1f : 0f);
            // Diameter: level size × avatar size, breathing ±6%, up to 35% bigger in a surge,
            // times stick.
            float d = PoolSize[level] * size * (1f + .06f * Mathf.Sin(t * 3f)) * (1f + .35f * surge) * stick;
            // Below .01 the pool is hidden rather than drawn tiny.
            poolT.gameObject.SetActive(d > .01f);
            // Lifted .025 above the ground.
            poolT.position = new Vector3(c.x, groundY + .025f, c.z);
            // Tilted onto the ground normal, then turned about its own up axis.
            poolT.rotation = Quaternion.FromToRotation(Vector3.up, groundN) * Quaternion.AngleAxis(poolTurn * Mathf.Rad2Deg, Vector3.up);
            poolT.localScale = new Vector3(d, 1f, d);
        }

        void Wisps(float dt, float die)
        {
            if (!wisps || die > 0f || !shown) return;
            // Level 2 at 60 fps adds 46/60 ≈ .77 per frame, so a wisp is emitted about three
            // frames in four. A full surge triples the rate.
            wispAcc += WispRate[level] * (1f + 2f * surge) * dt;
            // At most 14 wisps per frame; the remainder is carried to the next frame.
            int burst = Mathf.Min(14, (int)wispAcc); wispAcc -= burst;
            var B = avatar.B;
            // Element 3 of avatar.B is used as the head anchor.
            var head = B[3];
            Vector3 fwd = transform.forward; fwd.y = 0f;
            // A near-vertical forward direction falls back to world forward.
            fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;
            Vector3 back = -fwd;
            // Sideways axis perpendicular to the flattened forward direction.
            Vector3 lat = Vector3.Cross(Vector3.up, fwd);
            for (int i = 0; i < burst; i++)
            {
                Vector3 p;
                Vector3 up;
                float sz = 1f;
                float k = UnityEngine.Random.value;
                // Rough split by k: .2 above the head, .32 around the hips, .18 on the arm
                // entries, and the rest on the last pairs. A missing head or hip moves its share
                // to the later branches.
                if (k < .2f && head) // above the head
                {
                    p = head.position + Vector3.up * UnityEngine.Random.Range(.12f, .24f) * size
                        + back * UnityEngine.Random.Range(.02f, .12f) * size + UnityEngine.Random.insideUnitSphere * .08f * size;
                    up = Vector3.up * UnityEngine.Random.Range(.8f, 1.6f) + back * UnityEngine.Random.Range(.3f, .7f);
                    sz = 1.25f;
                }
                else if (k < .52f && hip) // ring around and below the hips
                {
                    // ±140° around the back direction leaves an 80° gap in front of the hips.
                    float ang = UnityEngine.Random.Range(-140f, 140f) * Mathf.Deg2Rad;
                    Vector3 lateral = back * Mathf.Cos(ang) + lat * Mathf.Sin(ang);
                    p = hip.position + lateral * .27f * size + Vector3.down * UnityEngine.Random.Range(.38f, .56f) * size;
                    up = Vector3.up * UnityEngine.Random.Range(.6f, 1.3f) + lateral * .35f + back * .25f;
                    sz = 1.1f;
                }
                else if (k < .7f) // arms
                {
                    bool side = UnityEngine.Random.value < .5f;
                    var from = B[side ? 5 : 8];
                    var to = B[side ? 6 : 9];
                    var shoulder = B[side ? 4 : 7];
                    // A missing anchor skips this wisp rather than emitting at a default position.
                    if (!from || !to || !shoulder) continue;
                    p = UnityEngine.Random.value < .65f
                        ? Vector3.Lerp(from.position, to.position, UnityEngine.Random.Range(.25f, .6f))
                        : shoulder.position + Vector3.up * .05f * size;
                    p += UnityEngine.Random.insideUnitSphere * .06f * size;
                    up = Vector3.up * UnityEngine.Random.Range(.8f, 1.4f) + back * .3f;
                }
                else
                {
                    bool side = UnityEngine.Random.value < .5f;
                    var from = B[side ? 11 : 14];
                    var to = B[side ? 12 : 15];
                    if (!from || !to) continue;
                    p = Vector3.Lerp(from.position, to.position, UnityEngine.Random.Range(.05f, .85f))
                        + UnityEngine.Random.insideUnitSphere * .06f * size;
                    up = Vector3.up * UnityEngine.Random.Range(.7f, 1.3f) + back * .25f;
                    sz = .85f;
                }
                // Wisps that would cover the face from the camera's view are not emitted.
                if (hasCam && Clear(p, faceP, FaceR * size + .08f * size) < 0f) continue;
                wisps.Emit(new ParticleSystem.EmitParams
                {
                    position = p,
                    velocity = up + vel * .3f,
                    startSize = UnityEngine.Random.Range(.06f, .12f) * size * WispSize[level] * sz,
                    startLifetime = UnityEngine.Random.Range(.28f, .48f),
                    rotation3D = UnityEngine.Random.insideUnitSphere * 180f,
                    applyShapeToPosition = false
                }, 1);
            }
        }

        void Finish()
        {
            // Stop releases the effect root before the component is destroyed.
            Stop();
            Destroy(this);
        }

        void Stop()
        {
            // Clearing fx below makes repeated calls from Finish and OnDestroy do nothing.
            if (!fx) return;
            // let live particles play out, then the driver removes the root
            var d = fx.GetComponent<NrDriver>();
            // Gives particles still alive 1.2 s more before the root is removed.
            if (d) d.life = d.t + 1.2f;
            foreach (var p in fx.GetComponentsInChildren<ParticleSystem>())
                p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The ribbons and pool would otherwise stay visible until the root is removed.
            if (ribbonsT) ribbonsT.gameObject.SetActive(false);
            if (poolT) poolT.gameObject.SetActive(false);
            fx = null;
        }

        void OnDestroy()
        {
            // Line objects are children of the source renderers, so they are destroyed explicitly.
            foreach (var l in layers) if (l.r) Destroy(l.r.gameObject);
            layers.Clear();
            Stop();
            // Destroys only per-aura assets; cached line meshes and the band texture stay.
            foreach (var o in owned) if (o) Destroy(o);
            owned.Clear();
        }

        // ---- support --------------------------------------------------------
        static Color Hdr(Color c, float k) => new(c.r * k, c.g * k, c.b * k, 1f);

        /// <summary>
        /// Shared by every aura, created on first use.
        /// </summary>
        static Texture2D bandTex;
        // Ribbon band: core / body / dark rows with a wavy vein, alpha cut along the top edge.
        static Texture2D BandTex
        {
            get
            {
                if (bandTex) return bandTex;
                // 128 × 64 with mipmaps.
                var t = new Texture2D(128, 64, TextureFormat.RGBA32, true) { name = "snfx_aura_band" };
                // Repeat wrap lets the ribbon uv grow without limit as it scrolls.
                t.wrapMode = TextureWrapMode.Repeat; // ribbons scroll along u
                t.filterMode = FilterMode.Bilinear;
                const int W = 128, H = 64;
                var cCore = SnTones.Gold.core;
                var cBody = SnTones.Gold.body;
                var cMix = NrK.Lerp(SnTones.Gold.core, SnTones.Gold.body, .45f);
                var cDark = SnTones.Gold.dark;
                var px = new Color32[W * H];
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // Texel centres in 0..1.
                        float u = (x + .5f) / W, v = (y + .5f) / H;
                        float vein = Mathf.Repeat(u * 6f, 1f);
                        // Alpha cutoff as a sawtooth six times across u: .99 at the start of each
                        // period, falling to about .8 just before the next.
                        float keep = .8f + .19f * (1f - vein) * (1f - vein);
                        // Vein centre line around v = .42, waving ±.07.
                        float swirl = .42f + .07f * Mathf.Sin(u * Mathf.PI * 6f);
                        // The vein band is .07 thick.
                        bool vein_ = Mathf.Abs(v - swirl) < .035f;
                        // Rows: v below .16 use core, below .64 body (mix on the vein), and dark
                        // above that.
                        var col = v < .16f ? cCore : v < .64f ? (vein_ ? cMix : cBody) : cDark;
                        col.a = v > keep ? 0f : 1f;
                        px[y * W + x] = col;
                    }
                t.SetPixels32(px);
                // Builds mipmaps and makes the texture unreadable, which frees its CPU copy.
                t.Apply(true, true);
                // Kept across scene loads along with the static reference.
                Object.DontDestroyOnLoad(t);
                return bandTex = t;
            }
        }

        static Mesh PoolMesh()
        {
            // Ground pool: core/body/dark radial bands drawn as unlit HDR-ish vertex colours.
            var v = new List<Vector3>();
            var c = new List<Color>();
            var tri = new List<int>();
            var P = SnTones.Gold;
            // The pool's inner colour is a core–body mix, not pure core.
            var cCore = NrK.Lerp(P.core, P.body, .55f).linear;
            var cBody = P.body.linear;
            var cDark = P.dark.linear;
            // 8 arms of 9 quads each: 288 vertices and 144 triangles.
            int W = 8, R = 9;
            for (int w = 0; w < W; w++)
            {
                float a0 = (w / (float)W) * Mathf.PI * 2f;
                Vector3 P0(float r, float side)
                {
                    // Arms run from .2 to 1 in radius, scaled later by the pool's diameter.
                    float rr = Mathf.Lerp(.2f, 1f, r);
                    // each arm curls as it runs outward and tapers towards its tip
                    float ang = a0 + r * 1.15f;
                    // Half-width across the arm, widest near its middle and halved at the tip.
                    float mid = 0.17f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Lerp(.12f, 1f, r)), .8f) * (1f - .5f * r);
                    return new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * rr
                         + new Vector3(Mathf.Cos(ang), 0f, -Mathf.Sin(ang)) * mid * side;
                }
                for (int r = 0; r < R; r++)
                {
                    float u0 = r / (float)R, u1 = (r + 1f) / (float)R;
                    float mid = (u0 + u1) * .5f;
                    // Colour comes from each quad's midpoint along the arm: the first quad at .056
                    // uses the inner colour, .72 and beyond use dark.
                    Color cc = mid < .3f ? cCore : mid < .72f ? cBody : cDark;
                    int b0 = v.Count;
                    // Corners run inner-left, inner-right, outer-right, outer-left, and the two
                    // triangles follow that order.
                    v.Add(P0(u0, -1f)); v.Add(P0(u0, 1f)); v.Add(P0(u1, 1f)); v.Add(P0(u1, -1f));
                    for (int i = 0; i < 4; i++) c.Add(cc);
                    tri.Add(b0); tri.Add(b0 + 1); tri.Add(b0 + 2);
                    tri.Add(b0); tri.Add(b0 + 2); tri.Add(b0 + 3);
                }
            }
            var m = new Mesh { name = "JJK_snfx_aura_pool" };
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(tri, 0);
            // Normals are computed for the flat disk.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
