/*
 * Builds and runs a timed suit of flame armour on a hero avatar. Make creates a child object, and
 * Build measures per-bone bounds from the skinned body mesh, hangs hidden plates on rig bones and
 * starts a flame wrap. LateUpdate then moves each plate through waiting, racing in, locking on
 * and, after Off, breaking away. All timing reads the component's own clock t, which starts at
 * zero, and each plate's at value holds first its lock-on time and later its break time. Alongside
 * this, Sword dresses the hero's sword in a flickering flame material, and BreakSword throws a
 * shrinking copy of it off when the armour ends.
 */
using System.Collections.Generic;
using NR.Abilities;
using NR.Hero;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    // Armour of flame plates around the body (measured from the mesh), a flame wrap, and bursts that catch each piece as it locks on.
    [DefaultExecutionOrder(1100)]
    public class SxArmour : MonoBehaviour
    {
        /// <summary>
        /// One armour piece and its animation state; local, rot and outDir are in the space of its
        /// bone, and size is the final localScale the plate settles to.
        /// </summary>
        class Plate
        {
            public Transform t;
            public Transform bone; // the bone the plate hangs on
            public Vector3 local;
            public Vector3 outDir;
            public Quaternion rot;
            public Vector3 size;
            /// <summary>
            /// Armour time at which the plate locks on; Off overwrites it with the time the plate
            /// breaks.
            /// </summary>
            public float at;
            public bool on;
            /// <summary>
            /// Set only for the helmet piece, which races in from farther out and gets bigger
            /// bursts and more licks.
            /// </summary>
            public bool crown;

            public int state;    // 0 waiting, 1 racing in, 2 on, 3 gone
            public float t0;     // when the current step began
        }

        HeroAvatar body, rider;
        /// <summary>
        /// seconds is the clamped armour window; t is this component's own clock, advanced in
        /// LateUpdate.
        /// </summary>
        float seconds, t;
        readonly List<Plate> plates = new List<Plate>();
        /// <summary>
        /// offAt stays negative until Off runs, and every later switched-off check reads that sign.
        /// </summary>
        float offAt = -1f, offDur = 0.5f;
        Material plateMat;
        /// <summary>
        /// Size factor from the avatar's Scale, never below 0.5; burst sizes and wrap speeds scale
        /// with it.
        /// </summary>
        float k = 1f;
        GameObject wrap;
        /// <summary>
        /// Every emitter StopFlames must halt: the wrap, its lumps and each plate's licks.
        /// </summary>
        readonly List<ParticleSystem> flameSystems = new List<ParticleSystem>();
        /// <summary>
        /// Follow roots of the plate licks, destroyed by StopFlames.
        /// </summary>
        readonly List<GameObject> plateRoots = new List<GameObject>();

        /// <summary>
        /// Child names tried under bone 9 when the avatar has no sword prop; the first match wins.
        /// </summary>
        public static string[] SwordNames = { "prop_sword", "JJK_sx_sword" };
        Transform sword;
        Renderer swordR;
        /// <summary>
        /// The sword's own materials, put back by GiveSwordBack.
        /// </summary>
        Material[] swordOrig;
        Material swordMat;
        readonly List<Renderer> swordEdges = new List<Renderer>();
        /// <summary>
        /// Kept parallel to swordEdges, index for index, so each outline gets its own materials
        /// back.
        /// </summary>
        readonly List<Material[]> swordEdgeOrig = new List<Material[]>();
        Material swordEdgeMat;
        GameObject swordDepth;
        GameObject swordFx;
        ParticleSystem[] swordLicks;
        Mesh swordMesh;
        /// <summary>
        /// Pose of the sword the last time it was shown, so BreakSword can place the thrown copy
        /// where the sword was last seen.
        /// </summary>
        Vector3 swordPos, swordScale = Vector3.one;
        Quaternion swordRot = Quaternion.identity;
        bool swordShown;
        /// <summary>
        /// Armour time the sword was last shown; -1 means never.
        /// </summary>
        float swordSeen = -1f;
        /// <summary>
        /// swordAcc carries fractional licks between frames, swordFlick is the current flicker
        /// value and swordStep the last twelfth-of-a-second step it was drawn for.
        /// </summary>
        float swordAcc, swordFlick = 1f, swordStep = -1f;
        /// <summary>
        /// Local Z span along the blade where licks spawn; Dress replaces these defaults with the
        /// mesh's Z bounds.
        /// </summary>
        float swordZ0 = 0.1f, swordZ1 = 1.6f;
        /// <summary>
        /// swordHidden is set by Hide; swordBroken is set once by BreakSword and stops any further
        /// dressing.
        /// </summary>
        bool swordHidden, swordBroken;

        /// <summary>
        /// Returns null without an avatar; otherwise switches off any armour already under it and
        /// builds a fresh set. seconds is clamped to 0.3–6, so a request for 10 runs a 6 s window.
        /// </summary>
        public static SxArmour Make(HeroAvatar kurama, HeroAvatar rider, float seconds)
        {
            if (!kurama) return null;
            // A 0.05 s off makes older sets break almost at once instead of overlapping the new
            // one.
            foreach (SxArmour old in kurama.GetComponentsInChildren<SxArmour>())
                old.Off(0.05f);	// only ever one set at a time

            GameObject onb = new GameObject("JJK_sxfx_armour");
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            onb.layer = 2;
            onb.transform.SetParent(kurama.transform, false);
            SxArmour a = onb.AddComponent<SxArmour>();
            a.body = kurama;
            a.rider = rider;
            a.seconds = Mathf.Clamp(seconds, 0.3f, 6f);
            a.k = Mathf.Max(0.5f, kurama.Scale);
            // One material shared by every plate and by the break shards.
            a.plateMat = SsMat.Shelled(1.6f);
            // Build must come after body, seconds and k are set, since it reads all three.
            a.Build();
            return a;
        }

        #region The body, measured from the mesh

        // Bounds per rig bone, straight off the skinned mesh.
        static Bounds[] Measure(HeroAvatar a, out bool ok)
        {
            // Sixteen slots, one per rig bone index; a slot stays a default Bounds if no vertex is
            // weighted mostly to that bone.
            ok = false;
            Bounds[] bb = new Bounds[16];
            Transform mesh = a.transform.Find("body");
            SkinnedMeshRenderer smr = mesh ? mesh.GetComponent<SkinnedMeshRenderer>() : null;
            Mesh m = smr ? smr.sharedMesh : null;
            // Returns unmeasured, with ok false, when there is no body mesh or its data cannot be
            // read on the CPU.
            if (!m || !m.isReadable) return bb;
            Vector3[] v = m.vertices;
            BoneWeight[] w = m.boneWeights;
            Matrix4x4[] b = m.bindposes;
            // Needs one weight per vertex and at least 16 bind poses.
            if (w == null || w.Length != v.Length || b == null || b.Length < 16) return bb;

            bool[] seen = new bool[16];
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight p = w[i];
                // Each vertex goes to its single heaviest bone; on a tie the earlier slot wins, so
                // weights of 0.5 and 0.5 in slots 0 and 1 pick slot 0's bone.
                int idx = p.boneIndex0;
                float best = p.weight0;
                if (p.weight1 > best) { best = p.weight1; idx = p.boneIndex1; }
                if (p.weight2 > best) { best = p.weight2; idx = p.boneIndex2; }
                if (p.weight3 > best) idx = p.boneIndex3;
                if (idx < 0 || idx >= 16) continue;
                // The bind pose takes the mesh-space vertex into that bone's local space, so each
                // box lines up with positions set under the bone.
                Vector3 s = b[idx].MultiplyPoint3x4(v[i]);
                // The first vertex seeds a zero-size box, so a bone's box is not stretched to
                // include the origin.
                if (!seen[idx]) { bb[idx] = new Bounds(s, Vector3.zero); seen[idx] = true; }
                else bb[idx].Encapsulate(s);
            }
            // Only bones 1 and 3 decide ok; the arm plates read their slots whenever ok is true.
            ok = seen[1] && seen[3];
            return bb;
        }

        #endregion

        #region Measure once, dress twice

        // Plates placed off the rig, then the flame wrap and a flash around the body.
        void Build()
        {
            // When ok is false, each piece uses fixed bounds near its bone instead.
            Bounds[] B = Measure(body, out bool ok);
            Transform[] bone = body.B;
            // A bone's rest offset from its parent, used as the vector along a limb; the elbow's
            // offset gives the upper-arm direction.
            Vector3 Rest(int i) { return bone[i] ? bone[i].localPosition : Vector3.zero; }
            Color c = NrK.Lerp(SxTones.Purple.body, SxTones.Purple.core, 0.4f);
            Color edge = SxTones.Purple.core, dark = SxTones.Purple.dark;
            // With seconds = 3, race is about 2.73, so the collar locks at 0.27, the upper arms at
            // 0.82 and 1.04, the cuffs at 1.50 and 1.72 and the helmet at 2.73.
            float race = seconds / 1.1f; // the whole set always finishes inside the window

            // The collar.
            if (bone[1])
            {
                // The plate is centred on bone 1's box, raised a tenth of its height and pushed
                // just past its front face at max z.
                Bounds head = ok ? B[1] : new Bounds(new Vector3(0f, 0.15f, 0f), new Vector3(0.36f, 0.4f, 0.26f));
                Vector3 size = new Vector3(head.size.x * 1.08f, head.size.y * 0.78f, head.size.z * 0.55f);
                Vector3 local = new Vector3(head.center.x, head.center.y + head.size.y * 0.1f, head.max.z + head.size.z * 0.06f);
                Add(bone[1], local, Quaternion.identity, size, Vector3.forward,
                    SxMesh.Plate(c, edge, dark, 100f), 0.1f * race, false);
            }

            // Each arm: a plate on the upper arm and a cuff on the forearm.
            int[,] arm = { { 4, 5, 6 }, { 7, 8, 9 } };
            for (int side = 0; side < 2; side++)
            {
                int sh = arm[side, 0], el = arm[side, 1], wr = arm[side, 2];
                if (!bone[sh] || !bone[el]) continue;
                Vector3 down = Rest(el);
                // A zero rest offset has no direction, so 0.25 straight down is used instead.
                if (down.sqrMagnitude < 1e-6f) down = Vector3.down * 0.25f;
                Bounds armUp = ok ? B[sh] : new Bounds(down * 0.5f, new Vector3(0.12f, 0.3f, 0.12f));
                // Radius from the thinner horizontal side of the upper-arm box, at least 0.05.
                float R = Mathf.Max(0.05f, Mathf.Min(armUp.size.x, armUp.size.z));
                // The side comes from the shoulder's x; only a shoulder at exactly x = 0 falls
                // back to -1 for side 0 and +1 for side 1.
                float outSign = Mathf.Sign(Rest(sh).x != 0f ? Rest(sh).x : (side == 0 ? -1f : 1f));
                Vector3 outward = new Vector3(outSign, 0f, 0f);

                // Tilted up and out: for outward +x, dir is (0.8, 0.6, 0).
                Vector3 dir = (outward + Vector3.up * 0.75f).normalized;
                Vector3 il = dir * R * 0.85f + down.normalized * R * 0.2f;
                // The plate faces dir with its up pointing back along the arm toward the shoulder.
                Quaternion rot = Quaternion.LookRotation(dir, -down.normalized);
                // The second arm starts 0.08 race later, so the two sides do not land together.
                Add(bone[sh], il, rot, new Vector3(R * 2.8f, R * 2.2f, R * 0.9f), dir,
                    SxMesh.Plate(c, edge, dark, 140f), (0.3f + 0.08f * side) * race, false);

                if (bone[wr])
                {
                    // The wrist's rest offset is the forearm vector, so its length also sizes the
                    // cuff.
                    Vector3 across = Rest(wr);
                    if (across.sqrMagnitude < 1e-6f) across = down;
                    Bounds handUp = ok ? B[el] : new Bounds(across * 0.5f, new Vector3(0.1f, 0.25f, 0.1f));
                    float W = Mathf.Max(0.05f, Mathf.Min(handUp.size.x, handUp.size.z));
                    Vector3 across1 = across.normalized;
                    // Outward nudged forward, with any part along the forearm removed, so the cuff
                    // faces out at right angles to the arm.
                    Vector3 outAdj = Vector3.ProjectOnPlane(outward + Vector3.forward * 0.4f, across1).normalized;
                    // If that projection collapses, plain outward is used.
                    if (outAdj.sqrMagnitude < 1e-4f) outAdj = outward;
                    Quaternion rot2 = Quaternion.LookRotation(outAdj, across1);
                    // The cuff sits 55% of the way down the forearm, lifted 0.62 W off its axis.
                    Vector3 il2 = across * 0.55f + outAdj * W * 0.62f;
                    Add(bone[el], il2, rot2, new Vector3(W * 2.1f, across.magnitude * 0.7f, W * 1.1f), outAdj,
                        SxMesh.Plate(c, edge, dark, 200f), (0.55f + 0.08f * side) * race, false);
                }
            }

            // The helmet over the head, set slightly forward.
            if (bone[3])
            {
                Bounds head = ok ? B[3] : new Bounds(new Vector3(0f, 0.12f, 0.04f), new Vector3(0.26f, 0.28f, 0.3f));
                // Helmet width is the wider of the box's x and 0.8 of its z.
                float br = Mathf.Max(head.size.x, head.size.z * 0.8f);
                // Placed a quarter down from the top of the head box and moved 8% of its depth
                // toward -z.
                Vector3 local = new Vector3(head.center.x, head.max.y - head.size.y * 0.25f, head.center.z - head.size.z * 0.08f);
                // The helmet is always the last piece, at the full race time, and the only one
                // with crown set.
                Add(bone[3], local, Quaternion.identity, new Vector3(br * 1.2f, head.size.y * 0.7f, br * 1.2f), Vector3.up,
                    SxMesh.Crown(c, dark), 1f * race, true);
            }

            // The wrap starts at build time, not when the plates arrive.
            Wrap();

            // The merge: a flame flash around the body as the plates come in.
            GameObject merge = SxK.Root("armour_wrap", body.ChestPos);
            // Follows bone 1 when present, else the avatar root.
            merge.AddComponent<NrFollow>().target = body.B[1] ? body.B[1] : body.transform;
            SxK.Shell(merge.transform, Vector3.zero, 3.4f * k, 0.35f, SxTones.Purple.body, 1.4f);
            SxK.Star(merge.transform, Vector3.zero, 2.6f * k, 0.1f, SxTones.Purple.core, 2.8f, true);
            SxK.Go(merge, 0.8f);
            SxK.Shake(body.ChestPos, 8f);
        }

        // Flame over the whole body mesh.
        void Wrap()
        {
            // Without a skinned body renderer there is no wrap; the plates still run.
            Transform mesh = body.transform.Find("body");
            SkinnedMeshRenderer smr = mesh ? mesh.GetComponent<SkinnedMeshRenderer>() : null;
            if (!smr) return;

            // Speeds and sizes below are divided by es, the value SsK.EmitScale returns for this
            // renderer.
            float es = SsK.EmitScale(smr);
            // Flame speed and size grow with the square root of scale: k = 5.5 gives 1, and k = 22
            // gives 2.
            float rk = Mathf.Sqrt(k / 5.5f);

            wrap = SxK.Root("armour_flames", body.transform.position);
            Transform wt = wrap.transform;
            // Emission stays full for three quarters of the window, then falls to 15% by its end,
            // so 140 per second ends at 21.
            AnimationCurve fade = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.75f, 1f), new Keyframe(1f, 0.15f));
            foreach (ParticleSystem ps in SxK.Purple(wt, "wrap", p => p.Skin(smr).Duration(seconds).Life(0.3f, 0.5f)
                .Speed(5f * rk / es, 9f * rk / es).Size(1f * rk / es, 2f * rk / es).SizeOver(NrCurves.C(0f, 0.3f, 0.1f, 1f, 0.35f, 0.8f, 1f, 0f)).Drag(0.3f)
                .Force(Vector3.up * 7f * rk).Max(400)))
            {
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTime = new ParticleSystem.MinMaxCurve(140f, fade);
                ParticleSystem.ShapeModule wsh = ps.shape; wsh.useMeshColors = false; // one tone across the wrap
                flameSystems.Add(ps);
            }
            NrP lumps = new NrP(wt, "wrap_lumps").Skin(smr).Duration(seconds).Rate(40f).Life(0.3f, 0.5f)
                .Speed(4f * rk / es, 8f * rk / es).Size(0.35f * rk / es, 0.7f * rk / es).Rot3D().Mesh(NrMat.Flat(1.5f, true), NrMesh.Blobs)
                .Steps((0f, SxTones.Purple.core), (0.25f, SxTones.Purple.body), (0.65f, SxTones.Purple.dark)).SizeOver(NrCurves.Pop).Drag(0.3f).Force(Vector3.up * 5f * rk).Max(200);
            // The lumps join flameSystems so that StopFlames halts them together with the wrap.
            flameSystems.Add(lumps.ps);
            ParticleSystem.ShapeModule lsh = lumps.ps.shape; lsh.useMeshColors = false;

            SxK.Go(wrap, seconds + 1.5f);
        }

        // Flame welling around one plate once it locks on; follows the plate.
        void PlateFlames(Plate p)
        {
            // Lick spread scales with the plate's larger side times k.
            float s = Mathf.Max(p.size.x, p.size.y) * k;
            GameObject fo = SxK.Root("armour_plate_flames", p.t.position);
            fo.AddComponent<NrFollow>().target = p.t;
            // The helmet gets 26 licks a second, other plates 16.
            foreach (ParticleSystem ps in SxK.Purple(fo.transform, "licks", q => q.Loop(1f).Rate(p.crown ? 26f : 16f)
                .Life(0.25f, 0.45f).Speed(0.5f, 1.5f).Size(0.25f * s, 0.5f * s).Sphere(0.35f * s, 0.4f)
                .SizeOver(NrCurves.C(0f, 0f, 0.1f, 1f, 0.35f, 0.75f, 1f, 0f)).Force(Vector3.up * 4f).Max(120)))
                flameSystems.Add(ps);
            SxK.Go(fo, 600f);
            // Tracked so that StopFlames can remove it; until then it keeps looping.
            plateRoots.Add(fo);
        }

        /// <summary>
        /// Creates a plate object under its bone, inactive at zero scale, and records where it must
        /// end up; nothing shows until LateUpdate reaches its at time less 0.13 s.
        /// </summary>
        void Add(Transform bone, Vector3 local, Quaternion rot, Vector3 size, Vector3 outDir, Mesh mesh, float at, bool crown)
        {
            GameObject go = MdK.Obj(crown ? "crown" : "plate", bone, mesh, plateMat, true);
            go.layer = 2;
            go.transform.localPosition = local;
            go.transform.localRotation = rot;
            go.transform.localScale = Vector3.zero; // hidden until its turn
            go.SetActive(false);
            plates.Add(new Plate { t = go.transform, bone = bone, local = local, rot = rot, size = size, outDir = outDir, at = at, crown = crown });
        }

        #endregion

        #region The flow

        /// <summary>
        /// Switches the armour off; any later call returns at once. Plates break in list order,
        /// spread over 80% of seconds: with 6 plates and 0.2 s, plate i breaks about 0.027·i s
        /// after offAt, so the last breaks at about 0.133 s.
        /// </summary>
        public void Off(float seconds)
        {
            if (offAt >= 0f) return;
            offAt = t;
            // At least 0.05 s, so the stagger never collapses to nothing.
            offDur = Mathf.Max(0.05f, seconds);
            StopFlames();
            // The sword breaks in the same call, at the same moment as the first plate.
            BreakSword();
            for (int i = 0; i < plates.Count; i++) plates[i].at = offAt + offDur * (i / (float)Mathf.Max(1, plates.Count)) * 0.8f;
        }

        /// <summary>
        /// Stops emitting but lets live particles finish; the plate lick roots are destroyed 0.6 s
        /// later.
        /// </summary>
        void StopFlames()
        {
            foreach (ParticleSystem p in flameSystems) if (p) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            foreach (GameObject r in plateRoots) if (r) Destroy(r, 0.6f);
            plateRoots.Clear();
        }

        /// <summary>
        /// Plates are destroyed one by one, then the flames stop and the sword is restored, so
        /// nothing stays dressed after this object goes.
        /// </summary>
        void OnDestroy()
        {
            foreach (Plate p in plates) if (p.t) Destroy(p.t.gameObject);
            StopFlames();
            GiveSwordBack(); // the sword gets its own materials back
            if (swordFx) Destroy(swordFx);
        }

        /// <summary>
        /// Drives everything off t; the execution order of 1100 runs it after scripts that keep the
        /// default order.
        /// </summary>
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            // If the avatar is gone, the armour removes itself.
            if (!body) { StopFlames(); Destroy(gameObject); return; }

            // The armour breaks apart when the battle is over.
            if (!NRAbility.InBattle && t > 1f && offAt < 0f) Off(0.2f);
            // It also breaks apart when the body is scaled down.
            if (offAt < 0f && transform.localScale.x < 0.98f) Off(0.25f);

            // The sword is updated before the plate loop and also after Off, so a broken sword can
            // still be given back.
            Sword(dt);

            // live stays false only when every plate object is already gone.
            bool live = false;
            foreach (Plate p in plates)
            {
                if (!p.t) continue;
                if (offAt >= 0f)
                {
                    // A locked plate waits for its staggered at time, then breaks; plates not yet
                    // locked are destroyed without a burst.
                    if (p.state == 2 && t >= p.at) Break(p);
                    else if (p.state < 2) { p.state = 3; Destroy(p.t.gameObject); } // gone before it ever ran
                    // Broken plates shrink over 0.15 s on a square curve, so at 0.075 s they are
                    // at 75% size.
                    if (p.state == 3 && p.t) { float u = Mathf.Clamp01((t - p.t0) / 0.15f); p.t.localScale = p.size * (1f - u * u); if (u >= 1f) Destroy(p.t.gameObject); }
                    // Destroy is deferred to the end of the frame, so a plate destroyed just now
                    // still counts as live this frame.
                    if (p.t) live = true;
                    continue;
                }
                live = true;
                switch (p.state)
                {
                    case 0: // waiting for its turn
                        // Activates 0.13 s early, so the race-in ends at about its at time.
                        if (t >= p.at - 0.13f) { p.state = 1; p.t0 = t; p.t.gameObject.SetActive(true); }
                        break;

                    case 1: // racing in from outside
                        {
                            // e = u² eases in, so the plate speeds up as it nears the body.
                            float u = Mathf.Clamp01((t - p.t0) / 0.13f), e = u * u;
                            // The start point lies out along outDir by 1.6 times the plate's
                            // larger side, or 2.2 times for the helmet.
                            Vector3 from = p.local + p.outDir * Mathf.Max(p.size.x, p.size.y) * (p.crown ? 2.2f : 1.6f);
                            p.t.localPosition = Vector3.Lerp(from, p.local, e);
                            p.t.localRotation = p.rot * Quaternion.Euler(0f, 0f, (1f - e) * 25f); // flicks in as it goes home
                            p.t.localScale = p.size * Mathf.Lerp(0.5f, 1f, e);
                            // Lock-on moves the plate to state 2, fires the clamp burst and starts
                            // its licks, each once.
                            if (u >= 1f) { p.state = 2; p.t0 = t; Clamp(p); PlateFlames(p); }
                            break;
                        }

                    // Over 0.12 s the scale overshoots to 118%, dips to 94% at 40% of the way,
                    // then eases to 100%; at u = 0.2 it is 106%. After that the pose is reapplied
                    // at full size every frame.
                    case 2: { float u = Mathf.Clamp01((t - p.t0) / 0.12f); float push = u < 0.4f ? Mathf.Lerp(1.18f, 0.94f, u / 0.4f) : Mathf.Lerp(0.94f, 1f, (u - 0.4f) / 0.6f); p.t.localPosition = p.local; p.t.localRotation = p.rot; p.t.localScale = p.size * push; break; } // locked on: settles to its size
                }
            }

            // Removes itself once all plates are gone or 0.6 s after the break window, whichever
            // comes first.
            if (offAt >= 0f && (!live || t > offAt + offDur + 0.6f)) Destroy(gameObject, 0.1f);
        }

        // The burst where a plate locks on.
        void Clamp(Plate p)
        {
            // outDir is turned into world space through the plate's parent, so the burst points
            // outward from the body.
            Vector3 pos = p.t.position, outW = p.t.parent ? p.t.parent.TransformDirection(p.outDir).normalized : Vector3.up;
            float s = Mathf.Max(p.size.x, p.size.y) * k;
            GameObject go = SxK.Root("armour_clamp", pos, SsK.Look(outW));
            Transform tr = go.transform;
            // Helmet bursts are larger and shake harder.
            SxK.Star(tr, Vector3.zero, s * (p.crown ? 2.6f : 1.8f), 0.08f, SxTones.Purple.core, 2.8f, true);
            new NrP(tr, "ring").Life(0.2f, 0.2f).Size(s * 2.2f, s * 2.2f).Burst(1).Point().LocalAlign().At(Vector3.forward * 0.1f, new Vector3(90f, 0f, 0f)).Mesh(NrMat.Flat(1.7f, true), NrMesh.BandThin).Steps((0f, SxTones.Purple.core), (0.3f, SxTones.Purple.body), (0.7f, SxTones.Purple.dark)).SizeOver(NrCurves.Shock);
            // Shard speed grows with the square root of k.
            new NrP(tr, "shards").Life(0.2f, 0.4f).Speed(4f * Mathf.Sqrt(k), 10f * Mathf.Sqrt(k)).Size(0.08f * s, 0.18f * s).Burst(12).Cone(60f, 0.1f * s)
                .Rot3D().Mesh(NrMat.Flat(1.5f, true), NrMesh.Shard).Color(SxTones.Purple.core, SxTones.Purple.body)
                .SizeOver(NrCurves.Shrink).Drag(0.25f).Spin3D(500f);
            SxK.Lumps(tr, "lumps", 8, 0.2f * s, 2f, 5f, 0.12f * s, 0.25f * s, SxTones.Purple, 1.5f, 0.25f, 0.45f);
            SxK.Go(go, 0.6f);
            SxK.Shake(pos, p.crown ? 12f : 6f);
        }

        // A plate breaks off in shards of itself.
        void Break(Plate p)
        {
            // Moves the plate to state 3 and restarts its clock for the shrink in LateUpdate.
            p.state = 3;
            p.t0 = t;
            Vector3 pos = p.t.position, outW = p.t.parent ? p.t.parent.TransformDirection(p.outDir).normalized : Vector3.up;
            float s = Mathf.Max(p.size.x, p.size.y) * k;

            GameObject go = SxK.Root("armour_break", pos, SsK.Look(outW));
            Transform tr = go.transform;
            SxK.Star(tr, Vector3.zero, s * 1.4f, 0.07f, SxTones.Purple.core, 2.6f);

            // The shards use the plate's own material, so the plate itself seems to shatter.
            new NrP(tr, "shards").Life(0.4f, 0.8f).Speed(3f * Mathf.Sqrt(k), 8f * Mathf.Sqrt(k)).Size(0.12f * s, 0.3f * s).Burst(16).Cone(70f, 0.3f * s)
                .Rot3D().Gravity(1.2f).Mesh(plateMat, NrMesh.Shard).SizeOver(NrCurves.Shrink).Drag(0.12f).Spin3D(400f);

            SxK.Lumps(tr, "lumps", 8, 0.3f * s, 1.5f, 4f, 0.15f * s, 0.3f * s, SxTones.Purple, 1.5f, 0.3f, 0.55f);
            SxK.Go(go, 1f);
        }

        #endregion

        #region The sword
        // The sword gets a flickering flame material, a depth-only copy so the fire does not show
        // through it, licks along the blade, and breaks off when the armour goes.

        // The sword: the hero's sword prop, or a known child of the right hand.
        Transform FindSword()
        {
            // Prefers the avatar's sword prop; otherwise looks under bone 9 for a child named in
            // SwordNames.
            Transform st = body.PropTransform("sword");
            if (st) return st;
            Transform rh = body.B[9];
            if (!rh) return null;
            foreach (string nm in SwordNames)
            {
                Transform t = rh.Find(nm);
                if (t) return t;
            }
            return null;
        }

        // Finds and dresses the sword, flickers its material and sends licks along the blade while it is drawn.
        void Sword(float dt)
        {
            // Once broken, nothing is dressed again; the real sword gets its materials back only
            // when it is hidden and no longer active in the hierarchy.
            if (swordBroken)
            {
                if (sword && swordHidden && !sword.gameObject.activeInHierarchy) GiveSwordBack();
                return;
            }
            // Searched every frame until found; a sword that is lost is searched for and dressed
            // afresh.
            if (!sword)
            {
                swordShown = false;
                sword = FindSword();
                if (sword) Dress(sword);
            }
            // Dress clears sword when there is no renderer, so the search repeats next frame.
            if (!sword || !swordMat) return;

            // Shown means the renderer is enabled and the object is active in the hierarchy.
            bool shown = swordR && swordR.enabled && sword.gameObject.activeInHierarchy;
            if (shown)
            {
                swordSeen = t;
                swordPos = sword.position;
                swordRot = sword.rotation;
                swordScale = sword.lossyScale;
                // SwordForms fires only on the frame the sword goes from hidden to shown.
                if (!swordShown) SwordForms();
            }
            swordShown = shown;

            // The flicker changes twelve times a second, each step hashed with the instance id so
            // that two armours flicker apart.
            float step = Mathf.Floor(Time.time * 12f);
            if (step != swordStep)
            {
                swordStep = step;
                swordFlick = 0.92f + 0.16f * SsK.Hash(step + GetInstanceID() * 0.01f);
            }
            NrTone c = SxTones.Purple;
            // Brightness moves against the flick: at flick 1, glow is 1.3 and alpha 0.92, and a
            // larger flick dims the colour while raising alpha.
            float glow = 1.3f * (2f - swordFlick);
            Color col = Color.Lerp(c.body, c.core, 0.3f);
            swordMat.SetColor("_Color", new Color(col.r * glow, col.g * glow, col.b * glow, Mathf.Clamp01(0.92f * swordFlick)));
            if (!shown || swordLicks == null) return;

            float sk = Mathf.Clamp(swordScale.x, 0.5f, 12f);
            // Licks accrue at 60 a second for a blade scale of 5.5, scaled from 0.4 to 2 times.
            // The fraction carries over, so at 30 fps about two are emitted each frame.
            swordAcc += dt * 60f * Mathf.Clamp(sk / 5.5f, 0.4f, 2f);
            while (swordAcc >= 1f)
            {
                swordAcc -= 1f;
                // Each lick spawns at a random point in a thin box around the blade axis, from
                // swordZ0 to swordZ1 in sword space.
                Vector3 at = sword.TransformPoint(new Vector3(Random.Range(-0.04f, 0.04f), Random.Range(-0.06f, 0.06f), Random.Range(swordZ0, swordZ1)));
                ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams
                {
                    position = at,
                    applyShapeToPosition = false,
                    velocity = Vector3.up * Random.Range(1f, 2.5f) * Mathf.Sqrt(sk / 5.5f) + Random.insideUnitSphere * 0.6f,
                    startSize = Random.Range(0.06f, 0.12f) * sk,
                    startLifetime = Random.Range(0.22f, 0.4f),
                    rotation3D = new Vector3(0f, Random.Range(0f, 360f), 0f)
                };
                // Each lick is emitted once into every lick system.
                foreach (ParticleSystem ps in swordLicks) if (ps) ps.Emit(ep, 1);
            }
        }

        // One dressing of the sword's materials; re-run whenever the sword is found again.
        void Dress(Transform st)
        {
            // Without a renderer the sword is dropped, so FindSword runs again next frame.
            swordR = st.GetComponent<Renderer>();
            if (!swordR) { sword = null; return; }
            NrTone c = SxTones.Purple;
            // The originals are saved before the swap so that GiveSwordBack can restore them.
            swordOrig = swordR.sharedMaterials;
            Material hue = swordOrig.Length > 0 ? swordOrig[0] : null;
            Texture atlas = SsSusanooSkin.UseAtlas && hue ? hue.mainTexture : null;
            // Made once and reused if the sword is dressed again.
            if (!swordMat)
                swordMat = SsMat.Chakra(Color.Lerp(c.body, c.core, 0.35f), 1.3f, 0.45f, atlas, 3002);
            // Every material slot gets the flame material, with at least one slot.
            Material[] fill = new Material[Mathf.Max(1, swordOrig.Length)];
            for (int i = 0; i < fill.Length; i++) fill[i] = swordMat;
            swordR.sharedMaterials = fill;
            swordR.shadowCastingMode = ShadowCastingMode.Off;

            MeshFilter mf = st.GetComponent<MeshFilter>();
            swordMesh = mf ? mf.sharedMesh : null;
            if (swordMesh) // a depth-only copy so the fire does not show through
            {
                // A new depth copy is made for each dressing; GiveSwordBack destroys it.
                swordDepth = new GameObject("JJK_sxfx_sword_depth");
                swordDepth.layer = st.gameObject.layer;
                swordDepth.transform.SetParent(st, false);
                swordDepth.AddComponent<MeshFilter>().sharedMesh = swordMesh;
                MeshRenderer d = swordDepth.AddComponent<MeshRenderer>();
                Material[] dm = new Material[fill.Length];
                for (int i = 0; i < dm.Length; i++) dm[i] = MdMat.DepthOnly;
                d.sharedMaterials = dm;
                d.shadowCastingMode = ShadowCastingMode.Off;
                d.receiveShadows = false;
                // Blade axis along the mesh's Z bounds.
                Bounds b = swordMesh.bounds;
                // The blade span comes from the mesh, never starting before 0.1 and at least 0.2
                // long: z bounds of -0.2 to 1.4 give 0.1 to 1.4.
                swordZ0 = Mathf.Max(0.1f, b.min.z);
                swordZ1 = Mathf.Max(swordZ0 + 0.2f, b.max.z);
            }

            // Outline renderers get the edge material.
            if (!swordEdgeMat) swordEdgeMat = SsMat.Edge(Color.Lerp(c.core, c.body, 0.55f), 1.35f, 2950);
            // Both lists are refilled on each dressing, so renderers and their saved materials
            // stay paired by index.
            swordEdges.Clear();
            swordEdgeOrig.Clear();
            foreach (Renderer r in st.GetComponentsInChildren<Renderer>(true))
            {
                // The main renderer and the depth copy are skipped.
                if (!r || r == swordR || (swordDepth && r.gameObject == swordDepth)) continue;
                // Only renderers named outline, or ending in _outline, count.
                if (r.name != "outline" && !r.name.EndsWith("_outline")) continue;
                swordEdges.Add(r);
                swordEdgeOrig.Add(r.sharedMaterials);
                Material[] d = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < d.Length; i++) d[i] = swordEdgeMat;
                r.sharedMaterials = d;
            }

            if (!swordFx) // licks are emitted by hand along the blade
            {
                swordFx = SxK.Root("armour_sword_flames", st.position);
                // Created once per armour and not parented to the sword; Rate 0 leaves the emits
                // in Sword as its only source.
                swordLicks = SxK.Purple(swordFx.transform, "licks", q => q.Loop(1f)
                    .Rate(0f).Life(0.22f, 0.4f).SizeOver(NrCurves.C(0f, 0f, 0.1f, 1f, 0.35f, 0.75f, 1f, 0f)).Force(Vector3.up * 3f).Max(300));
                SxK.Go(swordFx, 600f);
            }
        }

        // A burst along the blade each time the sword comes into view.
        void SwordForms()
        {
            // A local k from the sword's own x scale, clamped to 0.5–12; it hides the armour's k
            // here.
            float k = Mathf.Clamp(swordScale.x, 0.5f, 12f);
            // The tip is the far end of the blade span, so the burst root sits midway and faces
            // along the blade.
            Vector3 tip = sword.TransformPoint(new Vector3(0f, 0f, swordZ1));
            GameObject fo = SxK.Root("armour_sword_form", (sword.position + tip) * 0.5f, SsK.Look(tip - sword.position));
            Transform tr = fo.transform;
            float len = (tip - sword.position).magnitude;
            // The star is placed back at the hilt, converted into the root's local space.
            SxK.Star(tr, tr.InverseTransformPoint(sword.position), 0.5f * k, 0.08f, SxTones.Purple.core, 2.8f, true);
            // A box along the blade keeps the burst on it.
            SxK.Purple(tr, "burst", q => Box(q.Life(0.25f, 0.45f).Speed(1f, 3f).Size(0.08f * k, 0.16f * k).Burst(18),
                new Vector3(0.1f * k, 0.1f * k, len))
                .SizeOver(NrCurves.C(0f, 0f, 0.1f, 1f, 0.35f, 0.75f, 1f, 0f)).Force(Vector3.up * 3f));
            SxK.Lumps(tr, "lumps", 8, 0.15f * k, 2f, 5f, 0.04f * k, 0.09f * k, SxTones.Purple, 1.6f, 0.25f, 0.45f);
            SxK.Go(fo, 0.8f);
        }

        /// <summary>
        /// Runs once: stops the licks, hides the real sword and, if the sword was shown within the
        /// last 0.3 s, throws a flame copy of it off with a burst of shards.
        /// </summary>
        void BreakSword()
        {
            if (swordBroken) return;
            swordBroken = true;
            if (swordLicks != null) foreach (ParticleSystem p in swordLicks) if (p) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);

            if (sword && swordR) Hide(true);
            // There is no throw if the sword was never seen, was last seen more than 0.3 s ago, or
            // has no mesh or material.
            if (swordSeen < 0f || t - swordSeen > 0.3f || !swordMesh || !swordMat) return;

            float k = Mathf.Clamp(swordScale.x, 0.5f, 12f);
            GameObject go = new GameObject("JJK_sxfx_sword_shed");
            go.layer = 2;
            go.transform.SetPositionAndRotation(swordPos, swordRot);
            go.transform.localScale = swordScale;
            go.AddComponent<MeshFilter>().sharedMesh = swordMesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            // Slots match the sword's saved material count, with at least one.
            Material[] m = new Material[Mathf.Max(1, swordOrig != null ? swordOrig.Length : 1)];
            for (int i = 0; i < m.Length; i++) m[i] = swordMat;
            r.sharedMaterials = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            // The shed copy writes depth too, so the fire keeps the sword's silhouette.
            GameObject d = new GameObject("depth") { layer = go.layer };
            d.transform.SetParent(go.transform, false);
            d.AddComponent<MeshFilter>().sharedMesh = swordMesh;
            MeshRenderer dr = d.AddComponent<MeshRenderer>();
            Material[] dm = new Material[m.Length];
            for (int i = 0; i < dm.Length; i++) dm[i] = MdMat.DepthOnly;
            dr.sharedMaterials = dm;
            dr.shadowCastingMode = ShadowCastingMode.Off;
            // Thrown away from the body and upward.
            Vector3 away = body ? swordPos - body.ChestPos : Vector3.up;
            // Never thrown downward: a negative height is dropped.
            away.y = Mathf.Max(0f, away.y);
            Shed shed = go.AddComponent<Shed>();
            // At k = 5.5 the copy leaves at 5 units a second away from the chest, plus 3 upward.
            shed.vel = (away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.up) * 5f * Mathf.Sqrt(k / 5.5f) + Vector3.up * 3f;
            shed.spin = Random.onUnitSphere * Random.Range(200f, 320f);
            shed.life = 0.4f;
            shed.size = swordScale;

            // The tip is rebuilt from the cached pose, with swordZ1 scaled by the sword's z scale.
            Vector3 tip = swordPos + swordRot * new Vector3(0f, 0f, swordZ1 * swordScale.z);
            GameObject fx = SxK.Root("armour_sword_break", (swordPos + tip) * 0.5f, SsK.Look(tip - swordPos));
            Transform tr = fx.transform;
            float len = (tip - swordPos).magnitude;
            SxK.Star(tr, Vector3.zero, len * 0.7f, 0.07f, SxTones.Purple.core, 2.6f);
            Box(new NrP(tr, "shards").Life(0.4f, 0.8f).Speed(3f * Mathf.Sqrt(k), 7f * Mathf.Sqrt(k)).Size(0.05f * k, 0.12f * k).Burst(22),
                    new Vector3(0.1f * k, 0.1f * k, len))
                .Rot3D().Gravity(1.2f).Mesh(plateMat, NrMesh.Shard).SizeOver(NrCurves.Shrink).Drag(0.12f).Spin3D(400f);
            SxK.Lumps(tr, "lumps", 10, 0.2f * k, 1.5f, 4f, 0.05f * k, 0.11f * k, SxTones.Purple, 1.5f, 0.3f, 0.55f);
            SxK.Go(fx, 1f);
            SxK.Shake(swordPos, 6f);
        }

        // Limit an emitter to a box along Z — the blade.
        static NrP Box(NrP q, Vector3 size)
        {
            // Enables the box shape and sizes it in place, then returns the same builder so calls
            // can chain.
            ParticleSystem.ShapeModule sh = q.ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = size;
            return q;
        }

        // The real sword disappears while the shed copy breaks away. forceRenderingOff, not enabled = false.
        void Hide(bool on)
        {
            if (swordR) swordR.forceRenderingOff = on;
            foreach (Renderer r in swordEdges) if (r) r.forceRenderingOff = on;
            // The depth copy is switched off too, or it would still cut the fire in the sword's
            // shape.
            if (swordDepth) swordDepth.SetActive(!on);
            swordHidden = on;
        }

        /// <summary>
        /// Undoes Dress: restores the main and outline materials by index, turns rendering back on,
        /// destroys the depth copy and forgets the sword. Does nothing if no sword is held.
        /// </summary>
        void GiveSwordBack()
        {
            if (!sword) return;
            if (swordR && swordOrig != null) swordR.sharedMaterials = swordOrig;
            for (int i = 0; i < swordEdges.Count; i++)
                if (swordEdges[i] && i < swordEdgeOrig.Count) swordEdges[i].sharedMaterials = swordEdgeOrig[i];
            if (swordR) swordR.forceRenderingOff = false;
            foreach (Renderer r in swordEdges) if (r) r.forceRenderingOff = false;
            if (swordDepth) Object.Destroy(swordDepth);
            // Clearing sword makes Sword search again on later frames, unless the sword is broken.
            swordDepth = null; swordHidden = false; sword = null;
        }

        // The shed sword: falls, tumbles and shrinks away.
        sealed class Shed : MonoBehaviour
        {
            /// <summary>
            /// vel and spin are set by BreakSword; size is the starting scale.
            /// </summary>
            public Vector3 vel, spin, size;
            public float life = 0.4f;
            float t;

            void Update()
            {
                float dt = Time.deltaTime;
                t += dt;
                vel += Vector3.down * 9f * dt;                      // pulled down
                vel *= 1f - Mathf.Clamp01(1.5f * dt);               // drag
                transform.position += vel * dt;
                transform.Rotate(spin * dt, Space.Self);
                // Shrinks on a cube curve: at half its life it is still 87.5% of its size, then it
                // collapses.
                float u = Mathf.Clamp01(t / life);
                transform.localScale = size * (1f - u * u * u);    // and shrinks away
                if (u >= 1f) Destroy(gameObject);
            }
        }

        #endregion
    }
}
