using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    /// <summary>FLIGHT: a gold trail riding on a moving body, with a speed ring every few metres of fast travel and dust kicked up while it skims low over the ground.</summary>
    public class SnFlight : MonoBehaviour
    {
        Transform target;
        float seconds, t, travelled, groundCheck;
        Vector3 last;
        ParticleSystem shed, rings, dust;
        TrailRenderer ribbon;
        bool stopped;

        public void Build(Transform t0, float secs)
        {
            target = t0;
            seconds = secs;
            last = t0.position;
            transform.position = t0.position;

            var tone = SnTones.Gold; var root = transform;
            // Small gold chunks shed along the path.
            shed = new NrP(root, "shed").Loop(10f).RateDist(3f).Life(.25f,.45f).Speed(0,.6f).Size(.16f,.32f).Sphere(.3f).Rot3D()
                .Mesh(NrMat.Flat(1.5f), NrMesh.Blobs)
                .Steps((0,tone.core), (.24f,tone.body), (.64f,tone.dark))
                .SizeOver(NrCurves.Shrink)
                .Force(Vector3.up*2.5f).Spin3D(160f).Max(200).ps;
            // Speed rings, emitted by hand and turned to face the direction of flight.
            var rp = new NrP(root, "rings").Loop(10f).Life(.2f,.2f).Size(1.4f,1.4f).Max(30)
                .Mesh(NrMat.Flat(1.6f), NrMesh.Ring)
                .SizeOver(NrCurves.C(0,.25f, .35f,.75f, 1f,1f))
                .Steps((0,Color.white), (.6f,tone.core));
            // Rings get their orientation per emission through rotation3D, which only takes effect
            // with 3D start rotation on.
            var main = rp.ps.main; main.startRotation3D = true;
            // Emission is off so the system spawns nothing by itself; rings appear only through
            // Emit.
            var emission = rp.ps.emission; emission.enabled = false;
            rings = rp.ps;
            // Ground dust, switched on only while the body skims low and fast.
            var dg = new GameObject("dust_at"); dg.transform.SetParent(root, false);
            // Rate starts at zero; the ground check raises it only while the body is low and fast.
            dust = new NrP(dg.transform, "dust").Loop(10f).Rate(0f).Life(.5f,.9f).Speed(2f,5f).Size(.3f,.6f).Circle(.5f, 0, true, 360).Rot3D()
                .Vel(Vector3.up*1.2f, false)
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(.12f).Spin3D(40f).Max(100).ps;
            // The ribbon following the body the whole flight.
            var rg = new GameObject("ribbon"); rg.transform.SetParent(root, false);
            ribbon = rg.AddComponent<TrailRenderer>();
            ribbon.time = .24f; ribbon.minVertexDistance = .12f; ribbon.widthMultiplier = .7f;
            ribbon.widthCurve = new AnimationCurve(new Keyframe(0,.6f), new Keyframe(.25f,1f), new Keyframe(1,0));
            ribbon.sharedMaterial = NrMat.Flat(1.5f);
            ribbon.colorGradient = NrK.Steps((0,tone.body), (.45f,tone.dark));
            ribbon.numCapVertices = 0; ribbon.numCornerVertices = 0;
            ribbon.shadowCastingMode = ShadowCastingMode.Off; ribbon.receiveShadows = false; ribbon.alignment = LineAlignment.View;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime; t += dt;
            if (stopped) return;
            // The clock keeps running after the stop, but a vanished body or the elapsed duration
            // ends emission exactly once, since the stopped flag returns early from then on.
            if (!target || t > seconds) { Stop(); return; }
            Vector3 p = target.position;
            transform.position = p;
            // Per-frame speed in units per second; the floor on dt keeps a paused or zero-length
            // frame from dividing by zero.
            Vector3 v = (p - last) / Mathf.Max(.0001f, dt);
            travelled += (p - last).magnitude;
            last = p;
            // Rings are spaced by distance, not time: the odometer only resets when a ring
            // actually fires, so slow travel keeps adding up and the first fast frame after 2.6 m
            // emits at once.
            if (travelled > 2.6f && v.magnitude > 8f && rings)
            {
                travelled = 0;
                rings.Emit(new ParticleSystem.EmitParams {
                    position = p,
                    applyShapeToPosition = false,
                    rotation3D = Quaternion.FromToRotation(Vector3.up, v.normalized).eulerAngles,
                    startSize = Mathf.Clamp(.9f + v.magnitude * .04f, 1f, 2.4f)
                }, 1);
            }
            groundCheck -= dt;
            if (groundCheck <= 0 && dust)
            {
                // The ground probe runs about every 0.06 s rather than every frame, so dust
                // switches on or off with up to that much delay.
                groundCheck = .06f;
                bool low = SnK.Above(p) < 2.2f && v.magnitude > 5f;
                var em = dust.emission;
                em.rateOverTime = low ? 40f : 0f;
                // The dust emitter is pinned to the ground under the body and kept unrotated, so
                // the flat circle shape lies on the ground even when the flight banks or climbs.
                dust.transform.position = SnK.Ground(p) + Vector3.up * .15f;
                dust.transform.rotation = Quaternion.identity;
            }
        }

        void Stop()
        {
            stopped = true;
            // StopEmitting lets particles already in flight finish their lifetimes instead of
            // vanishing with the trail.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>()) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (ribbon) ribbon.emitting = false;
        }
    }

    /// <summary>TRANSFER: a gold stream arcs from the source to the target's torso, bursts on arrival and leaves the target in the flame cloak.</summary>
    public class SnTransfer : MonoBehaviour
    {
        Transform from, to;
        Vector3 a, ctrl, b; // source → target on an arc, easing into the target
        float t;
        const float T = 0.42f; // travel time from source to target
        ParticleSystem stream;
        TrailRenderer ribbon;
        bool done;

        public void Go(Transform f, Transform tgt)
        {
            from = f;
            to = tgt;
            // Everything this effect owns lives on an excluded layer, so it never shoves, blocks or is touched by the units it crosses.
            gameObject.layer = 2;
            // With no source the stream starts 3 units above the target, so the arc still has
            // somewhere to come from.
            a = f ? f.position : tgt.position + Vector3.up * 3f;
            b = Target();
            Vector3 d = b - a;
            // The arc's control point rises above the midpoint by 35% of the distance, held
            // between 1 and 6: a 10-unit hop peaks 3.5 above the middle.
            ctrl = (a + b) * .5f + Vector3.up * Mathf.Clamp(d.magnitude * .35f, 1f, 6f);
            transform.position = a;

            // The stream: tiny chunks, dense, yellow-hot through gold.
            var t0 = SnTones.Gold; var root = transform;
            stream = new NrP(root, "stream").Loop(10f).RateDist(5f).Life(.3f,.5f).Speed(0,.6f).Size(.18f,.36f).Sphere(.18f).Rot3D()
                .Mesh(NrMat.Flat(1.55f), NrMesh.Blobs)
                .Steps((0,t0.core), (.24f,t0.body), (.64f,t0.dark))
                .SizeOver(NrCurves.Shrink)
                .Force(Vector3.up*2f).Spin3D(160f).ps;
            // The ribbon following the mark along its arc.
            var rg = new GameObject("ribbon"); rg.transform.SetParent(transform, false);
            ribbon = rg.AddComponent<TrailRenderer>();
            ribbon.time = .22f; ribbon.minVertexDistance = .1f; ribbon.widthMultiplier = .45f;
            ribbon.widthCurve = new AnimationCurve(new Keyframe(0,1f), new Keyframe(.4f,.7f), new Keyframe(1,0));
            ribbon.sharedMaterial = NrMat.Flat(1.5f);
            ribbon.colorGradient = NrK.Steps((0,t0.body), (.5f,t0.dark));
            ribbon.numCapVertices = 0; ribbon.numCornerVertices = 0;
            ribbon.shadowCastingMode = ShadowCastingMode.Off; ribbon.receiveShadows = false; ribbon.alignment = LineAlignment.View;
            // A burst of flames at the source.
            var outRoot = SnK.Root("transfer_out", a);
            SnK.Flames(outRoot.transform, "out", 8, .25f, 1.5f, 4, .12f, .24f, t0, 1.5f, .2f, .4f);
            NrK.Go(outRoot, .6f);
        }

        Vector3 Target()
        {
            // Once the target is gone, the last known end point is kept so the stream still lands
            // somewhere.
            if (!to) return b;
            var u = to.GetComponentInParent<Landfall.TABS.Unit>();
            return u && u.data && u.data.torso ? u.data.torso.position : to.position;
        }

        void Update()
        {
            t += Time.deltaTime;
            // After arrival the object stays 0.8 s longer so the stream particles and ribbon can
            // fade before it is destroyed.
            if (done) { if (t > T + .8f) Object.Destroy(gameObject); return; }
            // The end point is re-read every frame so the stream tracks a target that moves during
            // flight.
            if (to) b = Target();
            // Smoothstep easing: the mark leaves and arrives slowly, with the fastest motion at
            // mid-arc.
            float u = Mathf.Clamp01(t / T), e = u * u * (3 - 2 * u);
            transform.position = MdK.Bezier(a, ctrl, b, e);
            if (u >= 1)
            {
                done = true;
                if (stream) stream.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                if (ribbon) ribbon.emitting = false;
                Arrive();
            }
        }

        void Arrive()
        {
            var t0 = SnTones.Gold;
            var d = SnK.Root("transfer_in", b);
            var glyph = d.transform;
            new NrP(glyph, "star").Life(.08f,.08f).Size(2.4f,2.4f).Burst().Point().Roll().Billboard(NrMat.Cut(NrTex.Star8, .5f, 2.8f)).Color(t0.core);
            SnK.Flames(glyph, "burst", 18, .5f, 2f, 5.5f, .16f, .34f, t0, 1.55f, .3f, .6f);
            new NrP(glyph, "shell").Life(.28f,.28f).Size(2.8f,2.8f).Burst().Point().Color(t0.body)
                .Mesh(NrMat.Erode(1.4f), NrMesh.Sphere).SizeOver(NrCurves.Shock)
                .Alpha((0, .5f), (.3f,.4f), (1, .2f));
            var f = SnK.Ground(b);
            // The ground ring is only made when the arrival point is within 3 units of the ground,
            // so it does not float under a target high in the air.
            if (b.y - f.y < 3)
            {
                var risen = SnK.Root("transfer_ring", f);
                SnK.GroundRing(risen.transform, Vector3.zero, 4.5f, .35f, t0, 1.6f);
                NrK.Go(risen, .8f);
            }
            NrK.Go(d, .9f);
            // The healed body takes on the flame cloak.
            if (to) SnFx.ChakraCloak(to, SnFx.CloakSeconds);
        }
    }

    /// <summary>FLAME CLOAK: gold and orange flames peeling off a unit's limbs, with a few sparks, until it runs out, the unit dies or the battle ends.</summary>
    public class SnCloak : MonoBehaviour
    {
        /// <summary>The cloaked units, so other looks can see the fire is already on a body.</summary>
        internal static readonly System.Collections.Generic.Dictionary<Transform, SnCloak> Live = new System.Collections.Generic.Dictionary<Transform, SnCloak>();
        Transform host;
        Rigidbody[] parts;
        float seconds, t, acc, sparkAcc;
        ParticleSystem flames, sparks;
        Landfall.TABS.Unit unit;

        public void Go(Transform h, float secs)
        {
            // Duration is held to at least half a second, so even a zero or negative request shows
            // a brief cloak.
            host = h; seconds = Mathf.Max(.5f, secs);
            unit = h.GetComponent<Landfall.TABS.Unit>();
            parts = h.GetComponentsInChildren<Rigidbody>();
            var t0 = SnTones.Gold;
            var root = transform;
            var fx = new GameObject("fx"); fx.layer = 2; fx.transform.SetParent(root, false);
            // Both systems are emitted by hand from the body parts each frame.
            flames = new NrP(fx.transform, "flames").Loop(1f)
                .Life(.28f,.48f).Size(.08f, .17f).Point().Rot3D()
                .Mesh(NrMat.Flat(1.5f), NrMesh.Blobs)
                .Steps((0, t0.core), (.24f, t0.body), (.64f, t0.dark))
                .SizeOver(NrCurves.C(0,.5f, .15f,1f, 1f,0))
                .Force(Vector3.up * 4).Spin3D(160).Max(200).ps;
            sparks = new NrP(fx.transform, "sparks").Loop(1f)
                .Life(.5f,.9f).Size(.03f, .055f).Point().Billboard(NrMat.Cut(NrTex.Star, .5f, 2.4f))
                .Color(t0.core, t0.body)
                .SizeOver(NrCurves.Flicker)
                .Force(Vector3.up * 2).Noise(.8f, .6f).Max(60).ps;
            FxUtil.SetLayer(fx);
        }

        /// <summary>
        /// Extending never shortens: the end time moves only if the new window runs past the
        /// current one.
        /// </summary>
        public void Extend(float secs) { seconds = Mathf.Max(seconds, t + secs); }

        void LateUpdate()
        {
            float dt = Time.deltaTime; t += dt;
            // Any of these ends the cloak: the host destroyed, a unit with no data or dead, time
            // up, or the battle over.
            if (!host || (unit && (!unit.data || unit.data.Dead)) || t > seconds || !NR.Abilities.NRAbility.InBattle)
            {
                // Let the particles die out, drop the registration and free this instance.
                foreach (var s in GetComponentsInChildren<ParticleSystem>()) s.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                // The entry is removed only if it still points at this instance, so a newer cloak
                // registered for the same host stays listed.
                if (host && Live.TryGetValue(host, out var s2) && s2 == this) Live.Remove(host);
                // Destruction is delayed 0.8 s for the last flames to burn out, and disabling
                // stops this block from running again meanwhile.
                Object.Destroy(gameObject, .8f); enabled = false; return;
            }
            if (parts == null || parts.Length == 0) return;
            // Fractional accumulators give steady rates of 64 flames and 9 sparks a second
            // whatever the frame rate; at 60 fps about one flame per frame.
            acc += 64 * dt; sparkAcc += 9 * dt;
            // The cap of 10 per frame stops a long frame hitch from releasing a large burst; the
            // excess is carried forward in the accumulator.
            int n = Mathf.Min(10, (int)acc); acc -= n;
            for (int i = 0; i < n; i++)
            {
                var p = parts[Random.Range(0, parts.Length)];
                if (!p) continue;
                Vector3 pc = p.worldCenterOfMass;
                // Slide part-way along the joint so the flames cover the limb, not only its centre.
                var joint = p.GetComponent<Joint>();
                if (joint && joint.connectedBody) pc = Vector3.Lerp(pc, joint.connectedBody.worldCenterOfMass, Random.value * .8f);
                flames.Emit(new ParticleSystem.EmitParams {
                    position = pc + Random.insideUnitSphere * .1f,
                    velocity = Vector3.up * Random.Range(.6f,1.4f) + p.velocity * .3f,
                    startSize = Random.Range(.11f,.24f),
                    startLifetime = Random.Range(.28f,.48f),
                    rotation3D = Random.insideUnitSphere * 180f,
                    applyShapeToPosition = false
                }, 1);
            }
            int m = Mathf.Min(4, (int)sparkAcc); sparkAcc -= m;
            for (int i = 0; i < m; i++)
            {
                var p = parts[Random.Range(0, parts.Length)];
                if (!p) continue;
                sparks.Emit(new ParticleSystem.EmitParams {
                    position = p.worldCenterOfMass + Random.insideUnitSphere * .25f,
                    velocity = Vector3.up * Random.Range(.3f,.9f),
                    startSize = Random.Range(.03f,.055f),
                    startLifetime = Random.Range(.5f,.9f),
                    applyShapeToPosition = false
                }, 1);
            }
        }
    }

    /// <summary>FUSION: two see-through ghost copies of the hero close in from either side and merge into him, releasing a gold burst at the ground. In the rush version the ghosts run in from behind, trailing flames.</summary>
    public class SnFusion : MonoBehaviour
    {
        readonly List<Transform> ghosts = new List<Transform>();
        readonly List<Vector3> from = new List<Vector3>();
        readonly List<Mesh> meshes = new List<Mesh>();
        NR.Hero.HeroAvatar a;
        float t, mergeAt, k = 1;
        bool merged, rush;
        Material ghostMat;

        // `rushIn`: the ghosts run in from behind before merging; otherwise the merge happens at once and the ghosts step out of him afterwards.
        public void Go(NR.Hero.HeroAvatar avatar, bool rushIn = false)
        {
            a = avatar; rush = rushIn; mergeAt = rush ? .75f : 0f;
            // Scale factor relative to 5.5, held at 0.4 or more so effects on a small avatar do
            // not shrink to nothing.
            k = Mathf.Max(.4f, a.Scale / 5.5f); // the avatar's size factor
            gameObject.layer = 2; // ghosts, glows and waves are effect-only bodies
            // The avatar's see-through warrior look.
            ghostMat = SnMat.See(SnTones.AvatarFill, SnAvatarLook.FillHdr, SnAvatarLook.FillAlpha, (int)CullMode.Back, true, 3000);
            var t0 = SnTones.Gold;
            // Flattened to the horizontal plane; if the avatar faces straight up or down, world
            // axes are used instead of a zero vector.
            Vector3 side = a.transform.right; side.y = 0; side = side.sqrMagnitude > .0001f ? side.normalized : Vector3.right;
            // Behind him from his own facing.
            Vector3 back = -a.transform.forward; back.y = 0; back = back.sqrMagnitude > .0001f ? back.normalized : Vector3.back;
            for (int i = -1; i <= 1; i += 2)
            {
                var g = new GameObject("ghost").transform; g.gameObject.layer = 2; g.SetParent(transform, false);
                g.SetPositionAndRotation(a.transform.position, Quaternion.identity);
                // Every live body mesh, baked in its current pose.
                foreach (var sm in a.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // Skips disabled or hidden renderers, and those whose names start with sn_ or
                    // end with _outline, so only visible body meshes are copied.
                    if (!sm || !sm.enabled || !sm.sharedMesh || sm.name.StartsWith("sn_") || sm.name.EndsWith("_outline") || !sm.gameObject.activeInHierarchy) continue;
                    // Baked meshes are created at runtime and belong to this component, which
                    // frees them on destroy.
                    var mesh = new Mesh { name = "JJK_snfx_ghost" }; sm.BakeMesh(mesh);
                    meshes.Add(mesh);
                    var mats = new Material[mesh.subMeshCount]; for (int s = 0; s < mats.Length; s++) mats[s] = ghostMat;
                    MdK.Obj("part", g, mesh, mats).transform.SetPositionAndRotation(sm.transform.position, sm.transform.rotation);
                }
                // Each ghost starts off to one side (i is -1, then 1) and a little behind; with
                // rush, 8k sideways and 2.5k back.
                Vector3 from0 = side * i * (rush ? 8 : 6) * k + back * (rush ? 2.5f : 1f) * k; // the sides, not dead ahead
                ghosts.Add(g); from.Add(from0);
                g.position = a.transform.position + (rush ? from0 : Vector3.zero);
                if (rush)
                {
                    // Flames rolling off the ghost as it runs, following it the whole way.
                    var fr = SnK.Root("ghost_flames", g.position);
                    fr.AddComponent<NrFollow>().target = g;
                    new NrP(fr.transform, "flames").Duration(0.75f).Rate(40f).Life(.3f, .55f).Speed(.5f, 2f)
                        .Size(0.4f * k, 0.9f * k)
                        .Sphere(3 * k).At(Vector3.up * 6 * k).Rot3D().Mesh(NrMat.Flat(1.5f), NrMesh.Blobs)
                        .Steps((0, t0.core), (.22f,t0.body), (.62f,t0.dark))
                        .SizeOver(NrCurves.Pop).Force(Vector3.up * 5 * k).Spin3D(120);
                    NrK.Go(fr, 1.55f);
                }
                else g.gameObject.SetActive(false);
            }
            // The ground rumbles and energy gathers on him while they close in.
            if (rush)
            {
                SnK.Rumble(SnK.Ground(a.transform.position), 14 * k, .75f, 1.6f);
                var bw = a.B[1] ? a.B[1] : a.transform;
                SnK.Gather(bw, bw.position, 22 * k, .75f, t0, 140, 3 * k);
            }
        }

        void Update()
        {
            float dt = Time.deltaTime; t += dt;
            // A fusion whose host is gone must not linger.
            if (!a) { Object.Destroy(gameObject); return; }
            if (!merged)
            {
                // With no rush, mergeAt is 0, so the lower bound on the divisor avoids a division
                // by zero and the merge fires on the first frame.
                float u = Mathf.Clamp01(t / Mathf.Max(0.01f, mergeAt)), e = u * u * u; // they rush IN, accelerating
                for (int i = 0; i < ghosts.Count; i++) if (ghosts[i]) ghosts[i].position = a.transform.position + from[i] * (1 - e);
                if (t >= mergeAt) { merged = true; Merge(); }
            }
            else if (!rush && t - mergeAt < .35f)
            {
                // The standard fusion's closing step: the two ghosts step out of his body and fold flat.
                float u = Mathf.Clamp01((t - mergeAt) / .35f), e = 1 - (1 - u) * (1 - u);
                for (int i = 0; i < ghosts.Count; i++)
                    if (ghosts[i]) { ghosts[i].position = a.transform.position + from[i] * e; ghosts[i].localScale = new Vector3(1, Mathf.Lerp(1, .05f, u * u), 1); }
            }
            else if (!rush && ghosts.Count > 0 && ghosts[0] && ghosts[0].gameObject.activeSelf)
                // then they are gone
                foreach (var g in ghosts) if (g) g.gameObject.SetActive(false);
            // Everything is kept 1.6 s past the merge for the burst to play, then freed.
            if (merged && t > mergeAt + 1.6f) Object.Destroy(gameObject);
        }

        void Merge()
        {
            // Standard ghosts are switched on here to step outward; rushing ghosts are hidden
            // since they are already inside him.
            foreach (var g in ghosts) if (g) g.gameObject.SetActive(!rush); // rushing ghosts vanish into him
            var skin = SnAvatarSkin.Of(a); if (skin) skin.Flare(1.2f);
            var t0 = SnTones.Gold;
            var gp = SnK.Ground(a.transform.position, out var n);
            var d = SnK.Root("kunitsukami_burst", gp, Quaternion.FromToRotation(Vector3.up, n));
            var r = d.transform;
            float h = 12 * k;
            ScreenFx.Flash(new Color(1f,.95f,.8f), .04f, .15f);
            SnK.Flash(r, Vector3.up * h * .5f, 26 * k, t0.core, 3.4f);
            // 1) the dome
            new NrP(r, "dome").Life(.6f,.6f).Size(34 * k, 34 * k).Burst().Point().At(Vector3.up * h * .35f).Color(t0.body)
                .Mesh(NrMat.Erode(1.5f), NrMesh.Sphere).SizeOver(NrCurves.Shock)
                .Alpha((0, .55f), (.3f, .42f), (1, .2f));
            // 2) the pillar of fire
            SnK.Pillar(r, Vector3.zero, 6 * k, 60 * k, .9f, t0);
            new NrP(r, "pillar").Life(.6f, 1.1f).Speed(h * 1.4f, h * 2.6f).Size(1.2f * k, 2.4f * k).Burst(60)
                .Cone(12f, 1.4f * k).Rot3D().Mesh(NrMat.Flat(1.6f), NrMesh.Blobs)
                .Steps((0,t0.core), (.22f,t0.body), (.68f,t0.dark))
                .SizeOver(NrCurves.Pop).Drag(.12f).Spin3D(90);
            // 3) a ring of blobs thrown outward
            new NrP(r, "outward").Life(.5f, .9f).Speed(18 * k, 34 * k).Size(.8f * k, 1.5f * k).Burst(40)
                .Circle(2 * k, 0, true, 360).At(Vector3.up * .8f).Rot3D().Mesh(NrMat.Flat(1.6f), NrMesh.Blobs)
                .Steps((0,t0.core), (.2f,t0.body), (.66f,t0.dark))
                .SizeOver(NrCurves.Pop).Drag(.14f).Force(Vector3.up * 4).Spin3D(90);
            // 4) thin stretched sparks tearing outward
            new NrP(r, "streaks").Life(.25f, .45f).Speed(45, 80).Size(.1f * k, .2f * k).Burst(36)
                .Hemi(2 * k).At(Vector3.up * h * .4f).Stretch(NrMat.Cut(NrTex.Dot, .5f, 2.4f), 0, 0)
                .Color(Color.white, t0.core).SizeOver(NrCurves.Shrink).Drag(.15f)
                .Trail(.35f, NrCurves.Taper, NrMat.Flat(1.8f));
            // 5) the ground reacts to the merge: an outward wave, a lingering kicked-up ring, pebbles raining down, cracks
            SnK.GroundRing(r, Vector3.zero, 80 * k, .8f, t0, 1.8f);
            SnK.GroundRing(r, Vector3.up * .03f, 36 * k, .55f, SnTones.Dust, 1.1f, false);
            SnK.DustRing(r, 4 * k, 26 * k, 46, 0.85f, 1.8f);
            SnK.Pebbles(r, 26, 16 * k, .25f * k);
            SnK.Cracks(gp, 3 * k, 16 * k, 12, 25f);
            SnDebris.Throw(gp, 8 * k, 22, 15, 9, .32f, 1.6f * Mathf.Sqrt(k));
            NrK.Shake(gp, 34);
            NrK.Go(d, 3f);
        }

        /// <summary>
        /// Baked meshes and the ghost material are made by this component, so it must destroy them
        /// or they pile up each fusion.
        /// </summary>
        void OnDestroy()
        {
            foreach (var m in meshes) if (m) Object.Destroy(m);
            if (ghostMat) Object.Destroy(ghostMat);
        }
    }
}
