/*
 * Builds a three-layer glow around a character and animates it from LateUpdate. On first request
 * it queues pushed-out copies of the character's outline meshes, then turns them into skinned
 * shells one per frame and caches them statically by mesh, cut and scale. It also creates particle
 * emitters, a ribbon mesh and a ground pool under a separate anchor object. Each frame the anchor
 * follows the hips and wisps are shed, while the shells, ribbons and pool are only rebuilt when a
 * fixed 1/15-second step clock ticks. Particles that would cover the face from the camera's view
 * are removed. The level only rises and retunes everything through per-level tables; Off starts a
 * timed fade that ends in Finish, which retires the effects and removes the component.
 */
using System.Collections.Generic;
using NR.Hero;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    /// <summary>
    /// An aura around a character in three layers:
    ///  1. body — the character's outline shells are copied, pushed outward along their
    ///     normals and drawn with a glowing line material;
    ///  2. particles — wisps shed off the torso and limbs, licks and bubbles around the feet;
    ///  3. ribbons spiralling up around the body, with a pinwheel pool on the ground.
    /// </summary>
    [DefaultExecutionOrder(26000)]
    public class NrAura : MonoBehaviour
    {
        /// <summary>The outline's colour.</summary>
        public static Color LineColour = new Color(1f, 0.62f, 0.22f);

        /// <summary>Whether the outline shell is grown off the body.</summary>
        public static bool BodyLayer = true;

        /// <summary>How far the aura has climbed, 1 to 3.</summary>
        public int Level => level;

        /// <summary>The live aura on the root, or a new one built at the given size.</summary>
        public static NrAura On(Transform root, float size)
        {
            // Unity's overloaded bool test treats a destroyed transform like null, so both return
            // null.
            if (!root)
            {
                return null;
            }

            // Reuses any aura on the root that is not fading, since dying stays -1 until Off, so
            // repeated calls give one live aura. A fading aura is passed over, and a fresh one is
            // added beside it.
            foreach (var live in root.GetComponents<NrAura>())
            {
                if (live && live.dying < 0f)
                {
                    return live;
                }
            }

            var a = root.gameObject.AddComponent<NrAura>();
            // Size has a floor of 0.3, so a size of 0 or below becomes 0.3. It scales emitter
            // sizes, ribbon radii, the pool and the face clearance radius.
            a.size = Mathf.Max(0.3f, size);
            // Size must be set before Build, because BuildFx reads it for every emitter.
            a.Build();
            return a;
        }

        /// <summary>
        /// Raise the aura to a higher level. Upward only; ignored once it is fading out.
        /// </summary>
        public void SetLevel(int n)
        {
            // Levels map to indices 1..3 of the four-entry tables, where index 0 is unused.
            // SetLevel(5) becomes 3; SetLevel(2) while already at 2 changes nothing.
            n = Mathf.Clamp(n, 1, 3);
            if (n <= level || dying >= 0f)
            {
                return;
            }

            int old = level;
            level = n;
            // The new ribbons start on the step clock, a little apart from each other.
            var now = Mathf.Floor(Time.time / Step) * Step;
            // Only the newly added ribbon slots are restarted. Going from 1 to 3 restarts slots 3
            // and 4 (RibbonCount 3 to 5), at now and now+0.08 s. Existing ribbons keep their cycle
            // and take the new level's sizes only at their next Restart.
            for (int k = RibbonCount[old]; k < RibbonCount[level]; k++)
            {
                Restart(k, now + (k - RibbonCount[old]) * 0.08f);
            }

            // The level must be stored before ApplyLevel so the emission rates, lick size and line
            // brightness read the new table entries. Surge then adds a burst.
            ApplyLevel();
            Surge();
        }

        /// <summary>Fades the aura out over the default time.</summary>
        public void Off()
        {
            // Same duration as dieDur's initial value.
            Off(0.45f);
        }

        /// <summary>Fades the aura out over the given seconds.</summary>
        public void Off(float seconds)
        {
            // A second call is ignored, so the fade's start and length are not reset midway.
            if (dying >= 0f)
            {
                return;
            }

            // Dying records the component's own clock t, which LateUpdate compares against. The
            // 0.1 s floor keeps the die ratio from dividing by zero, so Off(0) fades over 0.1 s.
            dying = t;
            dieDur = Mathf.Max(0.1f, seconds);
            // Licks and bubbles stop emitting; what is alive fades on.
            foreach (var p in new[] { licks, bubbles })
            {
                if (p)
                {
                    // Stopping with children but only the emission lets live particles finish
                    // their lifetimes. Wisps need no stop here because Wisps stops emitting once
                    // die is above zero.
                    p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        // ---------------- construction ----------------

        const float Step = 0.06666667f;

        /// <summary>
        /// Shells waiting to be built, drained one per LateUpdate so the mesh copying is spread
        /// over frames.
        /// </summary>
        readonly Queue<Part> pending = new Queue<Part>();
        /// <summary>
        /// May stay null; the centre then uses the component's own position and the wisps' outward
        /// direction measures from there.
        /// </summary>
        Transform hip;
        HeroAvatar avatar;
        /// <summary>
        /// Seconds this component has run, advanced in LateUpdate; dying, the fade ratio and the
        /// pool's wobble read it.
        /// </summary>
        float t;

        void Build()
        {
            avatar = GetComponent<HeroAvatar>();
            // With an avatar, bone 0 serves as the hip; otherwise a descendant named M_Hip is
            // searched for, which may not exist.
            hip = avatar ? avatar.B[0] : FindDeep(transform, "M_Hip");

            if (BodyLayer)
            {
                // A failure while collecting shells is only logged, so the particle and ribbon
                // layers are still built.
                try
                {
                    BuildBody();
                }
                catch (System.Exception e)
                {
                    NRPlugin.Log.LogWarning("aura body: " + e.Message);
                }
            }

            BuildFx();

            // The first ribbons are staggered across one period.
            var now = Mathf.Floor(Time.time / Step) * Step;
            // The starting ribbons are spread across one period so they appear mid-cycle rather
            // than growing together. At level 1, three ribbons with period 1.15 start at now,
            // now-0.383 and now-0.767, so on the first step they sit near u 0, 0.33 and 0.67,
            // subject to Restart's random period.
            for (int k = 0; k < RibbonCount[level]; k++)
            {
                Restart(k, now - k * RibbonPeriod[level] / RibbonCount[level]);
            }

            ApplyLevel();
        }

        /// <summary>
        /// Searches every descendant, inactive ones and t itself included, and returns the first
        /// name match in GetComponentsInChildren order.
        /// </summary>
        static Transform FindDeep(Transform t, string n)
        {
            foreach (var x in t.GetComponentsInChildren<Transform>(true))
            {
                if (x.name == n)
                {
                    return x;
                }
            }
            return null;
        }

        void BuildBody()
        {
            // The character's own outline shells: body, hair and hands.
            var outlined = new List<SkinnedMeshRenderer>();
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!r || !r.sharedMesh)
                {
                    continue;
                }
                var o = r.name;
                // && binds tighter than ||, so any name both starting with hand_ and ending in
                // _outline passes as one clause.
                if (o == "body_outline" || o == "hair_outline"
                    || o.StartsWith("hand_") && o.EndsWith("_outline"))
                {
                    outlined.Add(r);
                }
            }

            // base1 is true when real outline shells were found. Otherwise the renderer named body
            // is copied with its triangle winding reversed, and a copy is pushed along smoothed
            // normals.
            var base1 = outlined.Count > 0;
            if (!base1)
            {
                // Without outline shells, the body itself is copied, with flipped faces.
                foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r && r.sharedMesh && r.name == "body")
                    {
                        outlined.Add(r);
                    }
                }
            }
            // With nothing to copy, no shells are queued and lineM stays null; ApplyLevel checks
            // it before use.
            if (outlined.Count == 0)
            {
                return;
            }

            // Emptied so the queue only holds this build's parts.
            pending.Clear();
            // Starts at level 1's brightness; ApplyLevel at the end of Build sets the current
            // level's.
            lineM = NrMat.MakeUnlit(0, NrTex.White,
                Hdr(LineColour, LineHdr[1]), 0f, false);
            lineM.name = "JJK_nrfx_aura_line";
            // Owned objects are destroyed in OnDestroy.
            owned.Add(lineM);

            foreach (var sr in outlined)
            {
                // The body outline prefers the kit's own outline mesh when it is readable
                // and skinned to the same bones.
                var src = sr.sharedMesh;
                // The swap is tried only for the body outline and only when real outline shells
                // exist.
                if (base1 && sr.name == "body_outline" && avatar && avatar.Pack != null
                    && avatar.Pack.Kit != null)
                {
                    var o1 = avatar.Pack.Kit.Out1;
                    // The kit mesh replaces the renderer's mesh only if its vertices can be read
                    // and its bind pose count matches, since the shell reuses the renderer's bones
                    // array.
                    if (o1 && o1.isReadable && o1.bindposes.Length == src.bindposes.Length)
                    {
                        src = o1;
                    }
                }

                // Hands are pushed at 0.6 of the full distance. Cut 1 applies to hair, 0 to hands
                // and 2 to everything else.
                bool hand = sr.name.StartsWith("hand_");
                bool hair = sr.name.StartsWith("hair");
                // Copy reads vertex data, so unreadable meshes are skipped and get no shell.
                if (src.isReadable)
                {
                    pending.Enqueue(new Part
                    {
                        src = sr, mesh = src, flip = !base1,
                        scale = hand ? 0.6f : 1f, cut = hair ? 1 : hand ? 0 : 2,
                    });
                }
            }
        }

        void BuildNext()
        {
            var p = pending.Dequeue();
            // The source renderer or mesh may have been destroyed during the frames the part
            // waited in the queue.
            if (!p.src || !p.mesh)
            {
                return;
            }

            // Every shell is built once per mesh, cut and push, and shared.
            var key = p.mesh.GetInstanceID() * 31 + p.cut * 7
                + Mathf.RoundToInt(p.scale * 10f);
            // The key is instanceID*31 + cut*7 + round(scale*10). A body shell (cut 2, scale 1)
            // adds 14+10; a hand (cut 0, scale 0.6) adds 0+6. The cache is static, so another aura
            // on the same mesh reuses it unless the copy was destroyed.
            if (!copies.TryGetValue(key, out var line) || !line)
            {
                // The push is 0.013 for the body and hair, and 0.0078 for hands.
                line = Copy(p.mesh, p.flip, LinePush * p.scale, p.cut);
                copies[key] = line;
            }

            if (line)
            {
                Add(p.src, line, lineM, "chakra_line");
            }
        }

        static Mesh Copy(Mesh src, bool flip, float push, int cut)
        {
            // The cut tests below use these original, unpushed positions, so a triangle's fate
            // does not depend on the push.
            var v0 = src.vertices;
            // cut: 0 keeps everything, 1 drops the hair's triangles over the face,
            // 2 drops the body's above the neck and around it at the shoulders.
            var n = flip ? null : src.normals;
            // Flipped copies always use smoothed normals. Others use the mesh's own normals,
            // unless those are missing or their count differs from the vertices.
            if (n == null || n.Length != v0.Length)
            {
                n = NrMesh.SmoothNormals(src);
            }

            // Cuts are measured against the mesh's own bind poses of the neck and head.
            var bp = src.bindposes;
            // The inverse bind pose maps a bone's origin into mesh space, giving neck and head
            // positions at bind time. Indices 2 and 3 are taken as neck and head, and more than
            // three bind poses are required.
            var neck = bp.Length > 3
                ? bp[2].inverse.MultiplyPoint3x4(Vector3.zero) : Vector3.zero;
            var head = bp.Length > 3
                ? bp[3].inverse.MultiplyPoint3x4(Vector3.zero) : Vector3.zero;
            const float Forward = 0.01f;
            const float Up = 0.05f;
            const float Shoulder = 0.07f;
            const float BelowJaw = 0.12f;

            // Judged on a triangle's centroid, so a triangle is kept or dropped whole.
            bool Drop(Vector3 u)
            {
                if (bp.Length <= 3)
                {
                    return false;   // no neck or head to measure against
                }

                if (cut == 1)
                {
                    // Hair drops what lies forward of the head's z less 0.01 and below 0.12 above
                    // the head. With the head at y 1.6, z 0.02, a centroid at z 0.05, y 1.55 is
                    // dropped, while one at y 1.75 is kept.
                    return u.z > head.z - Forward && u.y < head.y + BelowJaw;
                }

                // The body drops everything more than 0.05 above the neck, plus a band from 0.07
                // below it upward within 0.14 of the neck's x. With the neck at y 1.45, a centroid
                // at y 1.52 goes anywhere; one at y 1.40 goes only near the neck's x; one at 1.35
                // stays.
                return cut == 2
                    && (u.y > neck.y + Up || u.y > neck.y - Shoulder
                        && Mathf.Abs(u.x - neck.x) < 0.14f);
            }

            // Instantiating carries over the bone weights, bind poses and submesh layout; only the
            // vertices, triangles, colours and blend shapes are replaced below.
            var lm = Object.Instantiate(src);
            lm.name = src.name + "_nrline";

            var v = new Vector3[v0.Length];
            for (int i = 0; i < v0.Length; i++)
            {
                v[i] = v0[i] + n[i] * push;
            }
            lm.vertices = v;

            for (int sm = 0; sm < lm.subMeshCount; sm++)
            {
                var t0 = lm.GetTriangles(sm);
                var t = new List<int>(t0.Length);
                // Stepping while i+2 is in range ignores any trailing incomplete triple.
                for (int i = 0; i + 2 < t0.Length; i += 3)
                {
                    int a = t0[i], b = t0[i + 1], c = t0[i + 2];
                    if (cut != 0 && Drop((v0[a] + v0[b] + v0[c]) / 3f))
                    {
                        continue;
                    }

                    // Swapping b and c reverses the winding, which turns the face direction
                    // around.
                    if (flip)
                    {
                        t.Add(a);
                        t.Add(c);
                        t.Add(b);
                    }
                    else
                    {
                        t.Add(a);
                        t.Add(b);
                        t.Add(c);
                    }
                }
                // Every submesh is rewritten, even if all its triangles were cut.
                lm.SetTriangles(t, sm);
            }

            // Plain white vertex colours on the shell.
            var w32 = new Color32[v0.Length];
            // This overwrites whatever vertex colours the source mesh carried.
            for (int i = 0; i < v0.Length; i++)
            {
                w32[i] = new Color32(255, 255, 255, 255);
            }
            lm.colors32 = w32;

            // Two shapes on the shell: 'swell' pushes it further out, 'sink' takes it
            // back in to just off the surface.
            lm.ClearBlendShapes();
            // The swell grows in proportion to the push: 0.006 for the body, 0.0036 for hands. The
            // sink pulls back push-0.004, so at full weight a body shell sits 0.004 off the
            // surface; pushes at or under 0.004 get no sink.
            var swell = new Vector3[v0.Length];
            var drop = new Vector3[v0.Length];
            for (int i = 0; i < v0.Length; i++)
            {
                swell[i] = n[i] * LineSwellBy * (push / LinePush);
                drop[i] = -n[i] * Mathf.Max(0f, push - 0.004f);
            }
            // ClearBlendShapes removes the source's shapes, so swell becomes index 0 and sink
            // index 1, matching Shapes. Single frames at weight 100 make 0..100 weights scale the
            // deltas linearly.
            lm.AddBlendShapeFrame("swell", 100f, swell, null, null);
            lm.AddBlendShapeFrame("sink", 100f, drop, null, null);

            lm.RecalculateBounds();
            // Shared across scenes.
            Object.DontDestroyOnLoad(lm);
            return lm;
        }

        const float LinePush = 0.013f;

        /// <summary>How far the 'swell' shape pushes the shell further out.</summary>
        const float LineSwellBy = 0.006f;

        /// <summary>The colour scaled for HDR, opaque.</summary>
        static Color Hdr(Color c, float k)
            => new Color(c.r * k, c.g * k, c.b * k, 1f);

        /// <summary>
        /// Cached shells are not in owned, so they outlive every aura instance.
        /// </summary>
        static readonly Dictionary<int, Mesh> copies = new Dictionary<int, Mesh>();

        /// <summary>
        /// A buffer shared by all auras for Guard, grown to the next power of two when too small.
        /// </summary>
        static ParticleSystem.Particle[] pbuf = new ParticleSystem.Particle[256];

        void Add(SkinnedMeshRenderer s, Mesh m, Material mat, string name)
        {
            // Uses the same layer as the source so the same cameras draw the shell.
            var go = new GameObject(name) { layer = s.gameObject.layer };
            // The shell is parented under the source and skinned to the same bones with the same
            // bounds, so it deforms and culls with the body.
            go.transform.SetParent(s.transform, false);
            var r = go.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = m;
            r.bones = s.bones;
            r.rootBone = s.rootBone;
            r.localBounds = s.localBounds;
            r.updateWhenOffscreen = s.updateWhenOffscreen;

            // Shadows and motion vectors are turned off for the shell.
            r.quality = SkinQuality.Bone4;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.skinnedMotionVectors = false;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

            // Every submesh gets the line material, with at least one slot.
            var mats = new Material[Mathf.Max(1, m.subMeshCount)];
            for (int i = 0; i < mats.Length; i++) mats[i] = mat;
            r.sharedMaterials = mats;

            // Recorded so Visibility, Shapes and OnDestroy can reach the shell and its source.
            layers.Add(new Layer { src = s, r = r });
        }

        // ---------------- particles ----------------

        ParticleSystem wisps, licks, bubbles, surgeLumps, surgeStreams;
        /// <summary>
        /// The anchor holding every particle system, the ribbons and the pool; LateUpdate moves it
        /// to the centre.
        /// </summary>
        GameObject fx;
        readonly List<Layer> layers = new List<Layer>();
        readonly List<Object> owned = new List<Object>();
        Material lineM;
        Material ribbonM;
        float size = 1f;
        /// <summary>
        /// -1 while alive; otherwise the value of t when Off began.
        /// </summary>
        float dying = -1f;
        float dieDur = 0.45f;

        void BuildFx()
        {
            var tone = NrTones.Red;
            float k = size;

            // NrK.Root creates the anchor at the character's position; from then on it is placed
            // only by LateUpdate.
            var anchor = NrK.Root("aura", transform.position, Quaternion.identity);
            var a = anchor.transform;

            // The ribbons share one mesh, rebuilt each step.
            ribbonMesh = new Mesh { name = "JJK_nrfx_aura_ribbons" };
            // Marked dynamic because Ribbons rewrites it on every step.
            ribbonMesh.MarkDynamic();
            owned.Add(ribbonMesh);
            ribbonM = NrMat.MakeUnlit(1, BandTex,
                Hdr(Color.white, 1.3f), 0.5f, true);
            ribbonM.name = "JJK_nrfx_aura_ribbon";
            owned.Add(ribbonM);
            ribbonsT = NrK.MeshObj("ribbons", a, ribbonMesh, new[] { ribbonM }).transform;

            // The pool mesh belongs to this instance, unlike the static shell copies.
            var poolM = PoolMesh();
            owned.Add(poolM);
            poolT = NrK.MeshObj("pool", a, poolM, new[] { NrMat.Flat(1.25f, true) }).transform;

            // The wisps have no emission rate; Wisps emits them one at a time with explicit
            // positions, sizes and lifetimes.
            wisps = new NrP(a, "wisps").Loop(1f).Life(0.3f, 0.5f).Size(0.07f * k, 0.14f * k)
                .Point().Rot3D()
                .Mesh(NrMat.Flat(1.45f, true), NrMesh.Blobs)
                .Steps((0f, tone.core), (0.22f, tone.body), (0.62f, tone.dark))
                .SizeOver(NrCurves.C(0f, 0.5f, 0.15f, 1f, 1f, 0f))
                .Force(Vector3.up * 4f).Spin3D(160f).Max(220).ps;

            // The rate and size here equal level 1's table entries; ApplyLevel overwrites both.
            licks = new NrP(a, "licks").Loop(1f).Rate(9f).Life(0.35f, 0.6f)
                .Speed(0.4f, 1.2f).Size(0.14f * k, 0.26f * k)
                .Circle(0.42f * k).At(Vector3.up * 0.05f).Rot3D()
                .Mesh(NrMat.Flat(1.45f, true), NrMesh.Blobs)
                .Steps((0f, tone.core), (0.2f, tone.body), (0.6f, tone.dark))
                .SizeOver(NrCurves.C(0f, 0.9f, 1f, 0f))
                .Force(Vector3.up * 5f).Spin3D(120f)
                .Max(90).ps;

            bubbles = new NrP(a, "bubbles").Loop(1f).Rate(6f)
                .Life(0.3f, 0.6f).Speed(0.2f, 0.6f).Size(0.04f * k, 0.09f * k)
                .Sphere(0.4f * k).At(Vector3.up * 0.5f * k)
                .Mesh(NrMat.Flat(1.5f, true), NrMesh.Ball)
                .Color(tone.body, tone.core).SizeOver(NrCurves.Pop)
                .Force(Vector3.up * 1.5f)
                .Max(60).ps;

            // The surge lumps and streams have no rate and only appear through Surge's bursts.
            surgeLumps = new NrP(a, "surge_lumps").Loop(1f).Life(0.35f, 0.6f)
                .Speed(3f * k, 7f * k).Size(0.16f * k, 0.34f * k)
                .Sphere(0.4f * k).At(Vector3.up * 0.9f * k).Rot3D()
                .Mesh(NrMat.Flat(1.45f, true), NrMesh.Blobs)
                .Steps((0f, tone.core), (0.18f, tone.body), (0.55f, tone.dark))
                .SizeOver(NrCurves.Pop)
                .Drag(0.15f).Force(Vector3.up * 3f).Spin3D(200f)
                .Max(80).ps;

            // The streams simulate in local space, so Guard converts their positions to world
            // space before testing them.
            surgeStreams = new NrP(a, "surge_streams").Local().Loop(1f)
                .Life(0.5f, 0.8f).Speed(0.5f, 1.2f).Size(0.35f * k, 0.55f * k)
                .Circle(0.6f * k, 0.3f).At(Vector3.up * 0.1f)
                .Vel(new Vector3(0f, 4.5f * k, 0f))
                .Orbit(0f, 5.5f, 0f, 0.6f)
                .Color(tone.body, tone.dark).TrailsOnly()
                .Trail(0.7f, NrCurves.Stroke, NrMat.Flat(1.45f, true))
                .Max(60).ps;

            NrK.Go(anchor, float.MaxValue);
            fx = anchor;
        }

        Transform ribbonsT, poolT;
        Mesh ribbonMesh;
        static Texture2D bandTex;

        /// <summary>
        /// The ribbons' texture: bands from hot at the root through red to dark at the
        /// edge, a wavy line through the red, and a scalloped transparent edge.
        /// </summary>
        static Texture2D BandTex
        {
            get
            {
                if (bandTex)
                {
                    return bandTex;
                }

                // Repeat wrapping lets the ribbons' scrolling u coordinate tile without a seam.
                var tex = new Texture2D(128, 64, TextureFormat.RGBA32, true) { name = "nrfx_aura_band" };
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                var tone = NrTones.Red;
                var jewel = NrK.Lerp(tone.core, tone.body, 0.3f);
                var red = tone.body;
                var deep = NrK.Lerp(tone.body, tone.dark, 0.45f);
                var dark = tone.dark;
                var px = new Color32[128 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        // Sampling at pixel centres keeps the bands symmetric.
                        float u = (x + 0.5f) / 128f;
                        float v = (y + 0.5f) / 64f;
                        // Each of six teeth across the width sets an alpha cut-off from 0.99 down
                        // to 0.8, easing quadratically. At u=0, edge is 0.99; halfway through the
                        // first tooth, u=1/12, it is 0.8475.
                        float scallop = Mathf.Repeat(u * 6f, 1f);
                        float edge = 0.8f + 0.19f * (1f - scallop) * (1f - scallop);
                        // The wavy line is centred at v 0.42, swings ±0.07 over three sine cycles
                        // across the width, and is 0.07 thick.
                        bool seam = Mathf.Abs(v - (0.42f + 0.07f * Mathf.Sin(u * Mathf.PI * 6f))) < 0.035f;
                        // Bands from v=0 upward: jewel below 0.15, red up to 0.62 (deep on the
                        // wavy line), deep up to 0.8, then dark.
                        var c = v < 0.15f ? jewel : v < 0.62f ? (seam ? deep : red) : v < 0.8f ? deep : dark;
                        // Pixels above the scalloped cut-off are fully transparent; all others are
                        // opaque.
                        c.a = v > edge ? 0f : 1f;
                        px[y * 128 + x] = c;
                    }
                }
                tex.SetPixels32(px);
                // Mipmaps are rebuilt and the CPU copy released, so the pixels cannot be read back
                // afterwards.
                tex.Apply(true, true);
                Object.DontDestroyOnLoad(tex);
                // Stored in a static so every aura shares one texture, built on first use.
                return bandTex = tex;
            }
        }

        /// <summary>
        /// A flat pinwheel on the ground: seven arms bowed around the centre, coloured
        /// hot near the middle, red further out and dark at the tips.
        /// </summary>
        static Mesh PoolMesh()
        {
            var vs = new List<Vector3>();
            var cs = new List<Color>();
            var ts = new List<int>();
            var tone = NrTones.Red;
            // The colours are converted to linear before being stored as vertex colours.
            var jewel = NrK.Lerp(tone.core, tone.body, 0.3f).linear;
            var red = tone.body.linear;
            var dark = tone.dark.linear;
            const int Arms = 7;
            const int Rings = 9;
            for (int i = 0; i < Arms; i++)
            {
                // The arms are evenly spaced, 2π/7 apart.
                var a0 = i * Mathf.PI * 2f / Arms;
                Vector3 P(float r, float side)
                {
                    var radius = Mathf.Lerp(0.2f, 1f, r);
                    var a = a0 + r * 1.15f;            // the pinwheel bow, end yawed against its root
                    // The half-width follows a sine hump tapered toward the tip. It reaches zero
                    // at r=1, so each arm ends in a point.
                    var th = 0.2f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Lerp(0.12f, 1f, r)), 0.8f) * (1f - 0.5f * r);
                    // The first term places the point along the arm; the second offsets it
                    // sideways by the half-width, to the left or right by side.
                    return new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * radius
                        + new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a)) * th * side;
                }

                // Nine quads per arm make 63 quads, 252 vertices and 126 triangles.
                for (int k = 0; k < Rings; k++)
                {
                    float r0 = k / (float)Rings, r1 = (k + 1f) / Rings;
                    // Colour is chosen by the quad's mid radius. Quads 0-2 (mids 0.056 to 0.278)
                    // are jewel, 3-5 red, and 6-8 dark; quad 6's mid of 0.722 just misses the 0.72
                    // bound.
                    var c = (r0 + r1) * 0.5f < 0.3f ? jewel : (r0 + r1) * 0.5f < 0.72f ? red : dark;
                    int b = vs.Count;
                    // The vertex order is root left, root right, tip right, tip left, which the
                    // two triangles below rely on.
                    vs.Add(P(r0, -1f));
                    vs.Add(P(r0, 1f));
                    vs.Add(P(r1, 1f));
                    vs.Add(P(r1, -1f));
                    for (int q = 0; q < 4; q++)
                    {
                        cs.Add(c);
                    }

                    ts.Add(b); ts.Add(b + 1); ts.Add(b + 2);
                    ts.Add(b); ts.Add(b + 2); ts.Add(b + 3);
                }
            }
            var m = new Mesh { name = "JJK_nrfx_aura_pool" };
            m.SetVertices(vs);
            m.SetColors(cs);
            m.SetTriangles(ts, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        void ApplyLevel()
        {
            // Rates and the lick size come from the current level; wisps read their rate live in
            // Wisps.
            SetRate(licks, LickRate[level]);
            SetRate(bubbles, BubbleRate[level]);
            if (licks)
            {
                var m = licks.main;
                // Rescales the licks' start size; at level 3 with size 1 this gives 0.21 to 0.39.
                m.startSize = new ParticleSystem.MinMaxCurve(0.14f * size * LickSize[level],
                    0.26f * size * LickSize[level]);
            }
            if (lineM)
            {
                // At level 3 the line colour is scaled by 1.25 into HDR.
                lineM.SetColor("_Color", Hdr(LineColour, LineHdr[level]));
            }
        }

        static void SetRate(ParticleSystem p, float rate)
        {
            if (p)
            {
                var e = p.emission;
                e.rateOverTime = rate;
            }
        }

        /// <summary>A burst of lumps and streams when the level rises.</summary>
        void Surge()
        {
            // Surge jumps to 1 and decays over 0.55 s in LateUpdate. While it lasts it speeds the
            // spin, brightens the ribbons, fills the swell, grows the pool and triples the wisp
            // rate at its peak.
            surge = 1f;
            if (surgeLumps)
            {
                // At level 2 this gives 26 lumps and 12 streams.
                surgeLumps.Emit(14 + 6 * level);
            }

            if (surgeStreams)
            {
                surgeStreams.Emit(6 + 3 * level);
            }
        }

        // ---------------- driving ----------------

        readonly Ribbon[] ribbons = new Ribbon[5];
        /// <summary>
        /// Scratch lists reused for every ribbon rebuild; the five ribbon slots cover the largest
        /// RibbonCount.
        /// </summary>
        readonly List<Vector3> rv = new List<Vector3>();
        readonly List<Vector2> ruv = new List<Vector2>();
        readonly List<int> rt = new List<int>();
        /// <summary>
        /// Starts at -1 so the first LateUpdate always runs a step.
        /// </summary>
        float lastStep = -1f;
        Vector3 groundN = Vector3.up;
        int level = 1;

        float surge;
        float turn;
        float poolTurn;
        float groundY;
        /// <summary>
        /// Counts down to the next ground probe.
        /// </summary>
        float groundCheck;
        /// <summary>
        /// Carries fractional wisps from one frame to the next.
        /// </summary>
        float wispAcc;
        Vector3 lastCentre;
        Vector3 vel;
        bool hasLast;

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            // Decays linearly, taking 0.55 s to go from 1 to 0.
            surge = Mathf.MoveTowards(surge, 0f, dt / 0.55f);
            // Fade progress runs from 0 to 1. After Off(0.45) at t=10, die is 0.5 at t=10.225.
            float die = dying >= 0f ? Mathf.Clamp01((t - dying) / dieDur) : 0f;

            // The ribbons' twist and the pool's spin, both quicker during a surge.
            turn += dt * Spin[level] * (1f + surge);
            // The pool turns 1.6 rad/s, doubled at the peak of a surge.
            poolTurn += dt * 1.6f * (1f + surge);

            var centre = transform.position;
            // The centre keeps the component's height but takes the hip's horizontal position; the
            // pool measures the hips' height from the centre's y.
            if (hip)
            {
                centre.x = hip.position.x;
                centre.z = hip.position.z;
            }

            if (hasLast && dt > 1e-5f)
            {
                // Exponential smoothing at rate 8 per second: at dt 1/60 each frame moves about
                // 12.5% toward the new speed. hasLast skips the first frame, which has no previous
                // centre.
                vel = Vector3.Lerp(vel, (centre - lastCentre) / dt, 1f - Mathf.Exp(-dt * 8f));
            }

            lastCentre = centre;
            hasLast = true;

            if (fx)
            {
                fx.transform.position = centre;
            }

            groundCheck -= dt;
            // The ground is probed ten times a second from 0.3 above the centre, and its normal is
            // kept for the pool's tilt.
            if (groundCheck <= 0f)
            {
                groundCheck = 0.1f;
                groundY = Combat.Ground(centre + Vector3.up * 0.3f, out groundN).y;
            }

            // Without an avatar, the face and chest are placed at fixed heights above the centre,
            // scaled by size.
            faceP = avatar ? avatar.FacePos : centre + Vector3.up * 1.35f * size;
            chestP = avatar ? avatar.ChestPos : centre + Vector3.up * 1.1f * size;
            var cam = CamUtil.Main;
            // Without a camera, Clear always returns 1 and Guard is skipped.
            hasCam = cam;
            if (hasCam)
            {
                camP = cam.transform.position;
            }

            // Shapes, ribbons and pool update only when the step index changes, about 15 times a
            // second whatever the frame rate; the ribbons receive the step's start time.
            float tau = Mathf.Floor(Time.time / Step);
            if (tau != lastStep)
            {
                lastStep = tau;
                Shapes(die);
                Ribbons(tau * Step, die);
                Pool(centre, die);
            }

            // One shell per frame, and none while fading out.
            if (pending.Count > 0 && die <= 0f)
            {
                // One failed shell clears the whole remaining queue.
                try
                {
                    BuildNext();
                }
                catch (System.Exception e)
                {
                    pending.Clear();
                    NRPlugin.Log.LogWarning("aura body: " + e.Message);
                }
            }

            Visibility();
            Wisps(dt, die);
            if (hasCam)
            {
                Guard(wisps); Guard(licks); Guard(bubbles);
                Guard(surgeLumps); Guard(surgeStreams);
            }

            // Finish runs once the fade has fully elapsed.
            if (dying >= 0f && die >= 1f)
            {
                Finish();
            }
        }

        void Visibility()
        {
            for (int i = 0; i < layers.Count; i++)
            {
                var l = layers[i];
                if (!l.r)
                {
                    continue;
                }

                // A shell shows only while its source draws, and not while the source
                // wears the silhouette material.
                var src = l.src;
                // Checks the enabled flag, forced-off state and silhouette material every frame,
                // so the shell tracks whatever else switches the source.
                bool show = src && src.enabled && !src.forceRenderingOff && !Sil(src);
                // Enabled is written only when it changes.
                if (l.r.enabled != show)
                {
                    l.r.enabled = show;
                }
            }
        }

        /// <summary>
        /// Only the first shared material's name is checked.
        /// </summary>
        static bool Sil(Renderer r)
        {
            var m = r.sharedMaterial;
            return m && m.name == "JJK_dv_sil";
        }

        void Shapes(float die)
        {
            // The swell rises with the level and a surge; the sink takes the shell in
            // while fading out.
            float lw = Mathf.Clamp(LineSwell[level] * (1f - die) + 100f * surge, 0f, 100f);
            // The swell at level 2 with surge 0.5 is 50+50=100 after the clamp; at level 1 with no
            // surge it is 0. The sink weight follows fade progress, reaching 100 at die 1.
            float sink = 100f * die;

            for (int i = 0; i < layers.Count; i++)
            {
                var l = layers[i];
                if (l.r)
                {
                    // Indices 0 and 1 are the swell and sink shapes Copy adds, in that order.
                    l.r.SetBlendShapeWeight(0, lw);
                    l.r.SetBlendShapeWeight(1, sink);
                }
            }
        }

        // ----- clearance: what may not cover the face or chest -----------------
        //
        // A point's distance from the line running from a spot to the camera, less a
        // radius: below zero it sits in front of that spot as the camera sees it.

        bool hasCam;
        Vector3 faceP;
        Vector3 chestP;
        Vector3 camP;

        const float FaceR = 0.22f;

        /// <summary>
        /// Returns 1 without a camera or with the camera on the spot. With the camera 5 m in front
        /// of the face, a point 0.1 toward it and 0.1 to the side is 0.1 off the sight line;
        /// against radius 0.22 that gives -0.12, so it covers the face.
        /// </summary>
        float Clear(Vector3 p, Vector3 spot, float r)
        {
            if (!hasCam)
            {
                return 1f;
            }

            var n = camP - spot;
            float d = n.magnitude;
            if (d < 1e-3f)
            {
                return 1f;
            }

            n /= d;
            var rel = p - spot;
            float along = Vector3.Dot(rel, n);
            // Points more than 0.05 behind the spot, away from the camera, cannot cover it.
            if (along < -0.05f)
            {
                return 1f;
            }

            // The sight line acts as a cylinder of radius r running from the spot toward the
            // camera.
            return (rel - n * along).magnitude - r;
        }

        void Guard(ParticleSystem p)
        {
            if (!p)
            {
                return;
            }

            int n = p.particleCount;
            if (n == 0)
            {
                return;
            }

            // pbuf is shared, so it grows to fit the largest system seen.
            if (pbuf.Length < n)
            {
                pbuf = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(n)];
            }

            // GetParticles returns how many it copied, which is used from here on.
            n = p.GetParticles(pbuf);
            bool local = p.main.simulationSpace == ParticleSystemSimulationSpace.Local;
            var tr = p.transform;
            bool touched = false;

            for (int i = 0; i < n; i++)
            {
                var loc = pbuf[i].position;
                var pos = local ? tr.TransformPoint(loc) : loc;
                // Half the particle's current size widens the radius, so a big particle is removed
                // sooner.
                float pr = pbuf[i].GetCurrentSize(p) * 0.5f;
                if (Clear(pos, faceP, FaceR * size + pr) < 0f)
                {
                    // In front of the face: gone at once.
                    pbuf[i].remainingLifetime = 0f;
                    touched = true;
                }
            }

            // The particles are written back only when one was removed.
            if (touched)
            {
                p.SetParticles(pbuf, n);
            }
        }

        void Ribbons(float tau, float die)
        {
            if (!ribbonMesh)
            {
                return;
            }

            // Twenty segments give 21 vertex pairs and 40 triangles per ribbon.
            const int Rings = 20;

            rv.Clear();
            ruv.Clear();
            rt.Clear();

            int active = RibbonCount[level];
            // The scale includes size, rises 60% at a full surge, and reaches zero when the fade
            // completes.
            float fade = (1f + 0.6f * surge) * (1f - die) * size;

            // How far the ribbons trail behind a moving body, horizontal speed only.
            var lag = Vector3.ClampMagnitude(
                new Vector3(vel.x, 0f, vel.z) * 0.08f, 0.8f);

            // Used only for the clearance probe; the mesh vertices stay relative.
            var posn = fx ? fx.transform.position : transform.position;

            for (int p = 0; p < ribbons.Length; p++)
            {
                var r = ribbons[p];
                // A zero period marks a slot Restart has never filled.
                if (r.period <= 0f)
                {
                    continue;
                }

                // u is the fraction of the ribbon's life elapsed, measured on the step clock.
                float age = tau - r.start;
                float u = age / r.period;
                if (u < 0f)
                {
                    // Not started yet.
                    continue;
                }

                if (u >= 1f)
                {
                    // A finished ribbon restarts only if its slot is active and the aura is not
                    // fading, so during a fade ribbons run out and are not replaced.
                    if (p >= active || dying >= 0f)
                    {
                        continue;
                    }

                    // A restart rolls a new shape from the current level's tables.
                    Restart(p, tau);
                    r = ribbons[p];
                    u = 0f;
                }

                // The head grows from 0 to 1 over the first 45% of life, and the tail follows from
                // 40% to the end. At u=0.2 the head is 0.417 and the tail 0; at u=0.7 the head is
                // 1 and the tail 0.5.
                float grow = Smooth(u / 0.45f);
                float fall = Smooth((u - 0.4f) / 0.6f);
                // Strands shorter than 0.02 of the spiral are skipped.
                if (grow - fall < 0.02f)
                {
                    continue;
                }

                float amp = fade;
                if (amp <= 1e-3f)
                {
                    continue;
                }

                int b0 = rv.Count;

                for (int k = 0; k <= Rings; k++)
                {
                    // Ring positions span only the visible part of the spiral, between tail and
                    // head.
                    float s = Mathf.Lerp(fall, grow, k / (float)Rings);

                    // The angle combines the ribbon's own base, the shared turn, and about one
                    // revolution over the full spiral.
                    float ang = r.a0 + turn + r.turns * 2f * Mathf.PI * s;
                    // The radius is 0.3 at both ends and rOut in the middle, with a ±16% ripple.
                    // At s=0.5 and level 1 it is about 0.62 times size before the ripple.
                    float rad =
                        (0.3f + (r.rOut - 0.3f) * Mathf.Pow(Mathf.Sin(Mathf.PI * s), 0.7f))
                        * size
                        * (1f + 0.16f * Mathf.Sin(3f * Mathf.PI * s + r.offset));

                    var dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));

                    // Height climbs to r.h at the top. The lag pushes the strand back against the
                    // motion, more toward its top.
                    var op = dir * rad + Vector3.up * (r.h * s - 0.05f) * size - lag * s;

                    // The width profile is zero at both ends of the spiral and thins toward the
                    // top.
                    float prof = Mathf.Pow(Mathf.Sin(Mathf.PI * s), 0.6f) * (1f - 0.35f * s);
                    // The strand tapers over 0.08 of s behind its tail and 0.12 behind its head.
                    float edge = Mathf.Clamp01(Mathf.Min((s - fall) / 0.08f, (grow - s) / 0.12f));

                    float ami = r.w * prof * Mathf.Sqrt(edge) * amp;

                    // The ribbon's width leans outward and a little up.
                    var nrm = (dir + Vector3.up * 0.32f).normalized;

                    // Thinned where it would cover the face, and partly where it would
                    // cover the chest.
                    var probe = posn + op + nrm * (ami * 0.5f);
                    // The width is zero where the probe covers the face, reaching full width
                    // 0.25*size clear of it. Over the chest it never thins below 30%.
                    float vis = Smooth01(Clear(probe, faceP, 0.27f * size + ami * 0.5f) / (0.25f * size));
                    float inside = Mathf.Lerp(0.3f, 1f,
                        Smooth01(Clear(probe, chestP,
                                       0.28f * size + ami * 0.5f) / (0.3f * size)));
                    ami *= Mathf.Min(vis, inside);

                    // Each ring adds an inner point on the spiral and an outer point offset by the
                    // width.
                    rv.Add(op);
                    rv.Add(op + nrm * ami);

                    // The texture scrolls along the strand.
                    float along = s * 2.4f - tau * 1.6f + r.offset;
                    // The texture's v runs from 0 at the inner edge to 1 at the outer, so the
                    // jewel band lines the spiral and the scalloped transparent edge faces out.
                    // The u coordinate scrolls 1.6 per second.
                    ruv.Add(new Vector2(along, 0f));
                    ruv.Add(new Vector2(along, 1f));
                }

                for (int k = 0; k < Rings; k++)
                {
                    int a = b0 + k * 2;
                    // Two triangles join each ring pair to the next.
                    rt.Add(a + 0); rt.Add(a + 2); rt.Add(a + 1);
                    rt.Add(a + 1); rt.Add(a + 2); rt.Add(a + 3);
                }

            }

            // With no visible ribbon the lists are empty, leaving an empty mesh.
            ribbonMesh.Clear();
            ribbonMesh.SetVertices(rv);
            ribbonMesh.SetUVs(0, ruv);
            ribbonMesh.SetTriangles(rt, 0);
            ribbonMesh.RecalculateBounds();
        }

        void Restart(int k, float tau)
        {
            // Ribbon is a struct, so it is edited as a copy and stored back at the end.
            var r = ribbons[k];
            r.start = tau;
            // The period is randomised ±15% around the level's value; level 1 gives 0.98 to 1.32
            // s.
            r.period = RibbonPeriod[level] * Random.Range(0.85f, 1.15f);
            r.a0 = Random.Range(0f, Mathf.PI * 2f);
            r.turns = Random.Range(0.8f, 1.15f);
            r.rOut = RibbonOut[level] * Random.Range(0.85f, 1.1f);
            // The spiral climbs 2.2 times the level's height factor, randomised.
            r.h = 2.2f * RibbonHeight[level] * Random.Range(0.88f, 1.08f);
            r.w = RibbonWidth[level] * Random.Range(0.85f, 1.15f);
            r.offset = Random.Range(0f, 10f);
            ribbons[k] = r;
        }

        /// <summary>
        /// Clamped smoothstep: 0.5 stays 0.5, and 0.25 becomes 0.156.
        /// </summary>
        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        static float Smooth01(float x) => Smooth(x);

        /// <summary>The pool lies on the ground under the hips and spins slowly.</summary>
        void Pool(Vector3 c, float die)
        {
            if (!poolT)
            {
                return;
            }

            // It shrinks away as the hips rise off the ground.
            float h = c.y - groundY;
            // Full size while the hips are within 0.35 of the ground, shrinking to nothing at
            // 1.15. At 0.75 the factor is 0.5.
            float basked = Mathf.Clamp01(1f - (h - 0.35f) / 0.8f) * (1f - die);
            // Pulses ±6% at 3 rad/s and grows 35% at a surge's peak.
            float amp = PoolSize[level] * size * (1f + 0.06f * Mathf.Sin(t * 3f))
                * (1f + 0.35f * surge) * basked;

            // Hidden once its scale drops below 0.01.
            poolT.gameObject.SetActive(amp > 0.01f);
            // Lifted 0.025 above the ground.
            poolT.position = new Vector3(c.x, groundY + 0.025f, c.z);
            // Tilts up to the ground normal, then spins about the tilted axis.
            poolT.rotation = Quaternion.FromToRotation(Vector3.up, groundN)
                * Quaternion.AngleAxis(poolTurn * Mathf.Rad2Deg, Vector3.up);
            // Only x and z scale; an arm tip lies amp units from the centre.
            poolT.localScale = new Vector3(amp, 1f, amp);
        }

        void Wisps(float dt, float die)
        {
            // Wisps need the avatar's bones and stop as soon as a fade starts.
            if (!wisps || !avatar || die > 0f)
            {
                return;
            }

            // At level 1, 30 wisps a second at 60 fps is 0.5 a frame, so one every other frame; at
            // most 12 are emitted in one frame.
            wispAcc += WispRate[level] * (1f + 2f * surge) * dt;
            int n = Mathf.Min(12, (int)wispAcc);
            wispAcc -= n;

            // Bone 3 serves as the torso.
            var torso = avatar.B[3];
            var back = -transform.forward;
            back.y = 0f;
            // The back direction is flattened; Vector3.back stands in when the transform faces
            // straight up or down.
            back = back.sqrMagnitude > 1e-4f ? back.normalized : Vector3.back;

            for (int i = 0; i < n; i++)
            {
                Vector3 pos, vel;
                float boost = 1f;

                // Rolls below 0.28 shed off the torso, below 0.42 off B[4] or B[7], and the rest
                // along a segment. Without a torso, rolls below 0.42 all go to the limbs.
                float roll = Random.value;
                if (roll < 0.28f && torso)
                {
                    // Off the back of the torso, rising.
                    pos = torso.position + Vector3.up * Random.Range(0.1f, 0.2f) * size
                        + back * Random.Range(0.02f, 0.12f) * size
                        + Random.insideUnitSphere * 0.08f * size;
                    vel = Vector3.up * Random.Range(0.8f, 1.6f) + back * Random.Range(0.3f, 0.7f);
                    // Torso wisps start 30% larger.
                    boost = 1.3f;
                }
                else if (roll < 0.42f)
                {
                    // Off one of the limbs, drifting outward.
                    var wb = avatar.B[Random.value < 0.5f ? 4 : 7];
                    if (!wb)
                    {
                        continue;
                    }

                    pos = wb.position + Vector3.up * 0.04f * size + Random.insideUnitSphere * 0.06f * size;
                    // The outward push is horizontal, measured from the hip.
                    var outward = wb.position - (hip ? hip.position : transform.position);
                    outward.y = 0f;
                    vel = Vector3.up * Random.Range(0.8f, 1.5f) + back * Random.Range(0.2f, 0.5f)
                        + (outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector3.zero) * 0.3f;
                }
                else
                {
                    // Somewhere along a limb segment at random.
                    int s = Random.Range(0, SegR.Length);
                    // A segment index from SegR's range indexes Seg's rows, since both hold eight
                    // entries.
                    var sa = avatar.B[Seg[s, 0]];
                    var sb = avatar.B[Seg[s, 1]];
                    if (!sa || !sb)
                    {
                        continue;
                    }

                    pos = Vector3.Lerp(sa.position, sb.position, Random.value)
                        + Random.insideUnitSphere * SegR[s] * size;
                    vel = Random.insideUnitSphere * 0.5f + Vector3.up * 0.8f + back * 0.3f;
                }

                // No wisp is born in front of the face.
                if (hasCam && Clear(pos, faceP, FaceR * size + 0.08f * size) < 0f)
                {
                    continue;
                }

                // The wisp inherits 30% of the body's smoothed velocity; the loop's own vel
                // shadows that field. Turning off applyShapeToPosition places it exactly at pos.
                var emit = new ParticleSystem.EmitParams
                {
                    position = pos,
                    velocity = vel + this.vel * 0.3f,
                    startSize = Random.Range(0.07f, 0.14f) * size * LickSize[level] * boost,
                    startLifetime = Random.Range(0.3f, 0.5f),
                    rotation3D = Random.insideUnitSphere * 180f,
                    applyShapeToPosition = false,
                };
                wisps.Emit(emit, 1);
            }
        }

        void Finish()
        {
            if (fx)
            {
                var d = fx.GetComponent<NrDriver>();
                if (d)
                {
                    // Extends the anchor's driver life to 1.2 s past its own clock.
                    d.life = d.t + 1.2f;
                }

                foreach (var p in fx.GetComponentsInChildren<ParticleSystem>())
                {
                    // Stopping emission lets live particles finish.
                    p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }

                if (ribbonsT)
                {
                    ribbonsT.gameObject.SetActive(false);
                }

                if (poolT)
                {
                    poolT.gameObject.SetActive(false);
                }
            }

            // Cleared so OnDestroy skips the retirement already done here.
            fx = null;
            // Removing the component triggers OnDestroy, which deletes the shells and owned
            // objects.
            Destroy(this);
        }

        void OnDestroy()
        {
            // The line shells are children of the character's renderers.
            foreach (var l in layers)
            {
                if (l.r)
                {
                    // Removes each shell object from under its source renderer.
                    Object.Destroy(l.r.gameObject);
                }
            }
            layers.Clear();

            // Without Finish having run, the effects are retired here.
            if (fx)
            {
                var d = fx.GetComponent<NrDriver>();
                if (d)
                {
                    d.life = d.t + 1.2f;
                }

                foreach (var p in fx.GetComponentsInChildren<ParticleSystem>())
                {
                    p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }

                if (ribbonsT)
                {
                    ribbonsT.gameObject.SetActive(false);
                }

                if (poolT)
                {
                    poolT.gameObject.SetActive(false);
                }

                fx = null;
            }

            // Owned holds the line material, ribbon mesh, ribbon material and pool mesh; cached
            // shells and the band texture are static and stay.
            foreach (var o in owned)
            {
                if (o)
                {
                    Object.Destroy(o);
                }
            }
            owned.Clear();
        }

        /// <summary>One ribbon's spiral, rolled anew by Restart every period.</summary>
        struct Ribbon
        {
            /// <summary>
            /// The step time at which the ribbon began.
            /// </summary>
            public float start;
            /// <summary>
            /// Seconds the ribbon takes to grow and fall away; zero until first restarted.
            /// </summary>
            public float period;
            /// <summary>
            /// Base angle of the spiral in radians.
            /// </summary>
            public float a0;
            /// <summary>
            /// Revolutions the spiral makes over its full length.
            /// </summary>
            public float turns;
            /// <summary>
            /// Radius at the spiral's middle, before size.
            /// </summary>
            public float rOut;
            /// <summary>
            /// Height at the top of the spiral, before size.
            /// </summary>
            public float h;
            /// <summary>
            /// Peak width, before profile and fade.
            /// </summary>
            public float w;
            /// <summary>
            /// Phase for the radius ripple and the texture scroll.
            /// </summary>
            public float offset;
        }

        // Indexed by level; 0 is unused.
        static readonly int[] RibbonCount = { 0, 3, 4, 5 };
        /// <summary>
        /// Each table is indexed by level, with index 0 unused.
        /// </summary>
        static readonly float[] RibbonWidth = { 0f, 0.34f, 0.42f, 0.5f };
        static readonly float[] RibbonHeight = { 0f, 1.0f, 1.12f, 1.25f };
        static readonly float[] RibbonOut = { 0f, 0.62f, 0.72f, 0.82f };
        /// <summary>
        /// A higher level gives a shorter cycle and so faster ribbons.
        /// </summary>
        static readonly float[] RibbonPeriod = { 0f, 1.15f, 1.0f, 0.85f };
        static readonly float[] Spin = { 0f, 2.2f, 2.9f, 3.6f };
        static readonly float[] WispRate = { 0f, 30f, 46f, 64f };
        static readonly float[] LickRate = { 0f, 9f, 15f, 22f };
        static readonly float[] LickSize = { 0f, 1f, 1.25f, 1.5f };
        static readonly float[] BubbleRate = { 0f, 6f, 9f, 13f };
        static readonly float[] PoolSize = { 0f, 1f, 1.2f, 1.4f };
        static readonly float[] LineHdr = { 0f, 1.05f, 1.15f, 1.25f };

        /// <summary>The 'swell' shape's weight per level.</summary>
        static readonly float[] LineSwell = { 0f, 0f, 50f, 100f };

        /// <summary>Limb segments the wisps are shed along, as pairs of bone indices, and their radii.</summary>
        static readonly int[,] Seg = { { 4, 5 }, { 5, 6 }, { 7, 8 }, { 8, 9 }, { 10, 11 }, { 11, 12 }, { 13, 14 }, { 14, 15 } };
        /// <summary>
        /// Jitter radius around each segment, matched to Seg by row.
        /// </summary>
        static readonly float[] SegR = { 0.06f, 0.05f, 0.06f, 0.05f, 0.07f, 0.06f, 0.07f, 0.06f };

        /// <summary>
        /// One shell to build per frame: the renderer to follow, the mesh to copy, the
        /// push scale and which triangles to cut.
        /// </summary>
        struct Part
        {
            /// <summary>
            /// The renderer whose bones the shell follows.
            /// </summary>
            public SkinnedMeshRenderer src;
            /// <summary>
            /// The readable mesh copied, either the renderer's own or the kit's outline.
            /// </summary>
            public Mesh mesh;
            /// <summary>
            /// True when the body is copied directly; reverses winding and forces smoothed normals.
            /// </summary>
            public bool flip;
            /// <summary>
            /// Fraction of the full push, 0.6 for hands.
            /// </summary>
            public float scale;
            /// <summary>
            /// Which triangles Copy drops: 0 none, 1 hair over the face, 2 body at the neck.
            /// </summary>
            public int cut;
        }

        /// <summary>A shell renderer and the renderer it follows.</summary>
        class Layer
        {
            /// <summary>
            /// The character renderer the shell follows.
            /// </summary>
            public SkinnedMeshRenderer src;
            /// <summary>
            /// The shell renderer made by Add.
            /// </summary>
            public SkinnedMeshRenderer r;
        }
    }
}
