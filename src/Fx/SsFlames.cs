using System.Collections.Generic;
using NR.Hero;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>Flame wrap around a rig: a hot core and tongues (each with a rim twin), volumetric lumps, hanging streams and sparks.
    /// With the silhouette gate on, newborn particles heading toward the camera are culled; with a guard spot set, particles between
    /// that spot and the camera are culled too, and a culled particle is culled in its rim twin as well.</summary>
    public class SsFlames : MonoBehaviour
    {
        /// <summary>Per-frame strength; scales every emission rate.</summary>
        public float Strength = 1f;

        /// <summary>The flame's size; start size, start speed and the lift force follow it.</summary>
        public float Size { get => size; set { size = Mathf.Max(0.2f, value); Rescale(); } }

        /// <summary>World spot (e.g. a rider's chest) that the flames keep clear of toward the camera; null turns it off.</summary>
        public Vector3? Guard;

        /// <summary>
        /// If no renderer is given, the hero's "body" skinned mesh is used when one exists.
        /// </summary>
        public static SsFlames On(Transform root, float size, SkinnedMeshRenderer from = null, bool silhouette = false)
        {
            if (!root) return null;
            var hero = root.GetComponentInParent<HeroAvatar>();
            if (!from && hero) { var body = hero.transform.Find("body"); if (body) from = body.GetComponent<SkinnedMeshRenderer>(); }
            var go = SsK.Root("susanoo_flames", root.position, Quaternion.identity);
            var f = go.AddComponent<SsFlames>();
            f.root = root; f.avatar = hero; f.smr = from; f.silhouette = silhouette;
            // Build must run before Size is set, because Rescale walks the systems that Build
            // registers.
            f.Build(); f.Size = size;
            FxUtil.SetLayer(go); go.SetActive(true);
            return f;
        }

        /// <summary>
        /// With no skinned mesh, particles spawn from a 0.45 sphere centred 0.95 up.
        /// </summary>
        NrP Shape(NrP p) { if (smr) p.Skin(smr); else p.Sphere(0.45f).At(Vector3.up * 0.95f, default); return p; }

        void Add(NrP p, float rate, float s0, float s1) => Add(p.ps, rate, s0, s1);
        /// <summary>
        /// ps, baseRate and baseSize are index-aligned. Index i in each describes the same system.
        /// </summary>
        void Add(ParticleSystem p, float rate, float s0, float s1) { ps.Add(p); baseRate.Add(rate); baseSize.Add(new Vector2(s0, s1)); }

        void Build()
        {
            var tone = SsTones.Susanoo;
            var t = transform;
            // Twin yields each main system followed by its "_rim" twin, and Add keeps that order.
            // Filter relies on the rim sitting at i + 1.
            foreach (var a in SsK.Twin(t, "hot", true, tone.core, tone.body, 1.35f, 0.1f, q => Shape(q)
                .Loop().Life(0.22f, 0.4f).Speed(0.3f, 0.8f)
                .SizeOver(NrCurves.C(new[] { 0f, 0f, 0.1f, 1f, 0.25f, 0.7f, 0.4f, 0.95f, 0.65f, 0.55f, 1f, 0f })).Max(250), 1.5f))
                Add(a, 18, 0.18f, 0.36f);
            foreach (var a in SsK.Twin(t, "tongues", true, tone.body, tone.dark, 1.25f, 0.11f, q => Shape(q)
                .Loop().Life(0.32f, 0.6f).Speed(0.3f, 0.9f)
                .SizeOver(NrCurves.C(new[] { 0f, 0f, 0.08f, 1f, 0.22f, 0.72f, 0.38f, 0.96f, 0.6f, 0.6f, 0.8f, 0.45f, 1f, 0f })).Max(400), 1.2f))
                Add(a, 34, 0.32f, 0.66f);
            var lumps = Shape(new NrP(t, "lumps")).Loop().Life(0.35f, 0.65f).Speed(0.4f, 1.2f).Rot3D()
                // Volumetric chunks: mesh particles instead of flat quads.
                .Mesh(NrMat.Flat(1.3f, true), NrMesh.Blobs)
                .Steps((0f, tone.core), (0.22f, tone.body), (0.65f, tone.dark))
                .SizeOver(NrCurves.Pop)
                .Spin3D(120).Max(200);
            Add(lumps, 12, 0.12f, 0.26f);
            var streams = Shape(new NrP(t, "streams")).Loop().Life(0.5f, 0.9f).Speed(1.5f, 3f).Color(tone.body, tone.dark)
                .Orbit(0f, 2f, 0f, 0f).Noise(1f, 0.4f, true, 0.5f).Drag(0.12f, 0.5f).TrailsOnly()
                .Trail(0.4f, NrCurves.Stroke, NrMat.Flat(1.6f, true), true, 0.1f).Max(60);
            Add(streams, 5, 0.16f, 0.3f);
            var sparks = Shape(new NrP(t, "sparks")).Loop().Life(0.25f, 0.5f).Speed(1, 3).Gravity(-0.4f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0, 0)
                .Color(tone.core, tone.body).SizeOver(NrCurves.Flicker).Drag(0.2f).Max(100);
            Add(sparks, 9, 0.03f, 0.06f);
            // Mesh-skinned emission already tracks the body. Otherwise the flame root has to
            // follow the avatar or root.
            if (!smr) base.gameObject.AddComponent<NrFollow>().target = avatar ? avatar.transform : root;
        }

        // ---- size ----

        void Rescale()
        {
            float s = size;
            // Particles emit from the skinned mesh at its own scale: measure it and cancel that factor.
            emitScale = smr ? SsK.EmitScale(smr) : 1f;
            // For example, a size of 1.2 with an emitScale of 2 gives k = 0.6, cancelling the
            // mesh's own scale.
            float k = s / emitScale;
            for (int i = 0; i < ps.Count; i++)
                if (ps[i])
                {
                    var m = ps[i].main;
                    m.startSize = new ParticleSystem.MinMaxCurve(baseSize[i].x * k, baseSize[i].y * k);
                    // Start speed runs from half to full base. Streams run 1–2 × k, and the rest
                    // 0.3–0.6 × k.
                    float baseSpeed = ps[i].name == "streams" ? 2f : 0.6f;   // streams run faster than the rest
                    m.startSpeed = new ParticleSystem.MinMaxCurve(baseSpeed * 0.5f * k, baseSpeed * k);
                    // An upward world-space force that grows with the square root of the size.
                    var fo = ps[i].forceOverLifetime;
                    fo.enabled = true; fo.space = ParticleSystemSimulationSpace.World;
                    fo.x = 0; fo.z = 0;
                    // Size 4 gives lift 4.5 × 2 = 9 for flames and 1.5 × 2 = 3 for sparks.
                    fo.y = ((ps[i].name == "sparks" ? 1.5f : 4.5f) * Mathf.Sqrt(s));
                }
        }

        // ---- off ----

        float offAt = -1;
        /// <summary>
        /// Deadlines under 0.05 s are raised to 0.05 s. LateUpdate checks it against the local
        /// clock t.
        /// </summary>
        public void OffAfter(float seconds) => offAt = t + Mathf.Max(0.05f, seconds);
        public void Off(float seconds = 0.4f)
        {
            // Off runs once. Later calls, including those from LateUpdate, return early.
            if (off >= 0) return;
            off = t;
            foreach (var p in ps) if (p) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            // The extra 0.7 s lets particles already alive finish before the object is destroyed.
            Destroy(base.gameObject, Mathf.Max(0.1f, seconds) + 0.7f);
        }

        void LateUpdate()
        {
            t += Time.deltaTime;
            // Losing the root, or reaching the OffAfter deadline, starts the fade-out.
            if (off < 0 && ((!root) || (offAt >= 0 && t >= offAt))) { Off(); return; }
            if (off >= 0) return;
            // A rescale happens only when the emit scale drifts more than 4%, so small per-frame
            // jitter does not reset every system.
            if (smr && Mathf.Abs(SsK.EmitScale(smr) / emitScale - 1f) > 0.04f) Rescale();
            // Emission rates scale with Strength, the size and the body's mesh height.
            float lift = smr ? Mathf.Sqrt(Mathf.Clamp(smr.bounds.size.y / 1.8f, 0.5f, 12f)) : 1f;
            // A hidden body renderer stops the emission.
            bool any = !smr || (smr.enabled && !smr.forceRenderingOff && smr.gameObject.activeInHierarchy);
            for (int i = 0; i < ps.Count; i++)
                if (ps[i]) { var e = ps[i].emission; e.rateOverTime = (any ? baseRate[i] * Strength * Mathf.Sqrt(size) * lift * (silhouette ? 0.9f : 1f) : 0f); }
            if (silhouette || Guard != null) Filter();
        }

        ParticleSystem.Particle[] buf = new ParticleSystem.Particle[256];
        ParticleSystem.Particle[] twinBuf = new ParticleSystem.Particle[256];
        void Filter()
        {
            var cam = CamUtil.Main;
            if (!cam) return;
            var view = cam.transform.position;
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            for (int i = 0; i < ps.Count; i++)
            {
                var sysA = ps[i]; if (!sysA || sysA.name.EndsWith("_rim")) continue;

                var twin = i + 1 < ps.Count && ps[i + 1] && ps[i + 1].name == sysA.name + "_rim" ? ps[i + 1] : null;
                int n = sysA.particleCount; if (n == 0) continue;
                // The buffer grows to the next power of two and never shrinks. For example, 300
                // particles gives 512.
                if (buf.Length < n) buf = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(n)];
                n = sysA.GetParticles(buf);
                bool changed = false;
                for (int j = 0; j < n; j++)
                {
                    var p = buf[j]; float age = p.startLifetime - p.remainingLifetime;
                    // Particles within about 1.6 frames of birth count as newborn.
                    if (silhouette && age <= dt * 1.6f)              // newborn particles heading toward the camera are culled
                    {
                        var vel = p.velocity;
                        var toward = view - p.position;
                        // A dot product above 0.42 means the particle is heading within roughly
                        // 65° of the camera direction.
                        if (vel.sqrMagnitude > 1e-6f && Vector3.Dot(vel.normalized, toward.normalized) > 0.42f)
                        { buf[j].remainingLifetime = 0; changed = true; continue; }
                    }
                    if (Guard != null)
                    {
                        // The guard clears a cylinder running from the guard spot toward the
                        // camera. The camera sitting on the spot disables it.
                        var jo = Guard.Value; var jd = view - jo; float jrad = jd.magnitude; if (jrad <= 0.001f) continue;
                        jd /= jrad; var rel = p.position - jo; float along = Vector3.Dot(rel, jd);
                        if (along <= -0.2f) continue;                // behind the guard spot: nothing to cover
                        // The radius is 0.75 plus half the particle's current size, measured from
                        // the guard-to-camera axis.
                        if ((rel - jd * along).magnitude >= 0.75f + p.GetCurrentSize(sysA) * 0.5f) continue;
                        buf[j].remainingLifetime = 0; changed = true;
                    }
                }
                if (changed)
                {
                    // A remaining lifetime of 0 makes the system drop those particles on
                    // write-back.
                    sysA.SetParticles(buf, n);
                    // same spawn order in the twin, so any particle killed here is killed in the twin too
                    if (twin)
                    {
                        int tn = twin.particleCount; if (twinBuf.Length < tn) twinBuf = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(tn)];
                        tn = twin.GetParticles(twinBuf);
                        // Kills are copied by index, up to the shorter count of the two systems.
                        for (int j = 0; j < tn && j < n; j++) if (buf[j].remainingLifetime <= 0) twinBuf[j].remainingLifetime = 0;
                        twin.SetParticles(twinBuf, tn);
                    }
                }
            }
        }

        Transform root; HeroAvatar avatar; SkinnedMeshRenderer smr;
        readonly List<ParticleSystem> ps = new List<ParticleSystem>();
        readonly List<float> baseRate = new List<float>();
        readonly List<Vector2> baseSize = new List<Vector2>();
        float size = 1f, off = -1f, emitScale = 1f;
        float t;
        bool silhouette;
    }
}
