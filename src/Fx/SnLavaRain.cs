/*
 * Launches a batch of glowing rocks that rise from this object's position, hang at an apex, then
 * drop onto random ground points inside a radius. Setup must run first: it creates the shared
 * materials, the launch burst and each rock with its mesh and flame trail. Update then moves every
 * rock by elapsed time through its launch delay, rise, hang and fall. At the end of the fall, Land
 * reports the impact, spawns splash effects, scorches or pits the ground and throws the rock's
 * mesh off as a tumbling chunk. The component destroys itself once no rock is left in flight.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>Most of the lava gathers into a surge and drops as rocks (the spec's "lava rain").</summary>
    public class SnLavaRain : MonoBehaviour
    {
        /// <summary>
        /// State for one falling rock: timings are seconds measured from the shared clock,
        /// positions are world space.
        /// </summary>
        class Rock
        {
            public Transform t;
            public Vector3 start, apex, land;
            public float launch, rise, hang, fall, size;
            public int state; // 0 waiting, 1 rising, 2 falling, 9 down
            public Vector3 spin;
            public ParticleSystem trail;
            public Mesh mesh;
        }

        /// <summary>
        /// Shared across every instance and created by the first Setup.
        /// </summary>
        static Material crust;
        static Material hot;
        static Material crustRock;

        readonly List<Rock> rocks = new List<Rock>();
        System.Action<Vector3> onRock;
        /// <summary>
        /// Counts real pits dug in this batch so at most three appear.
        /// </summary>
        int pits;
        float t;

        /// <summary>
        /// hit is called with the landing point of each rock as it lands.
        /// </summary>
        public void Setup(float radius, System.Action<Vector3> hit)
        {
            onRock = hit;
            Vector3 o = transform.position;
            if (!crust)
            {
                crust = NrMat.Flat(1f, false);
                hot = NrMat.Flat(2.3f, false);
                crustRock = NrMat.Earth(SnTones.Crust, 0.3f);
            }
            // Rock count scales with the radius and is clamped to 10..26; radius 6 gives 14.
            int n = Mathf.Clamp(Mathf.RoundToInt(radius * 2.4f), 10, 26);

            GameObject origin = SnK.Root("lava_launch", o + Vector3.up * 0.5f);
            NrTone tone = SnTones.Lava;
            SnK.Flash(origin.transform, Vector3.zero, 4f, tone.core, 3f, true);
            SnK.Flames(origin.transform, "fire", 24, 0.8f, 6f, 14f, 0.4f, 0.9f, tone, 1.6f, 0.4f, 0.8f);
            NrK.Go(origin, 1.2f);

            for (int i = 0; i < n; i++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                // The square root spreads landings evenly over the disc's area; the 0.05 lower
                // bound keeps them at least 0.22 radius from the centre.
                float rad = Mathf.Sqrt(Random.Range(0.05f, 1f)) * radius;
                // The ground is probed from 3 units above the target point.
                Vector3 land = SnK.Ground(o + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rad + Vector3.up * 3f);
                var r = new Rock
                {
                    start = o + Vector3.up * 0.6f + Random.insideUnitSphere * 0.6f,
                    land = land,
                    size = Random.Range(0.35f, 0.85f) * (Random.value < 0.2f ? 1.5f : 1f),
                    launch = Random.Range(0f, 0.18f),
                    rise = Random.Range(0.6f, 0.85f),
                    hang = Random.Range(0.12f, 0.3f),
                    fall = Random.Range(0.2f, 0.32f),
                    spin = Random.onUnitSphere * Random.Range(120f, 320f),
                };
                r.hang += i * 0.04f; // released one by one, not as a sheet
                // The apex lies 60–80% of the way toward the landing point and 5.5–9 units up, so
                // the arc leans toward its target.
                r.apex = Vector3.Lerp(r.start, r.land, Random.Range(0.6f, 0.8f)) + Vector3.up * Random.Range(5.5f, 9f);
                r.mesh = LavaRock(Random.Range(0, 9999));
                GameObject go = MdK.Obj("JJK_snfx_lava_rock", null, r.mesh, new[] { crust, hot }, false);
                go.transform.position = r.start;
                // Rocks start at 1% of their size; Update swells them during the first moments of
                // the rise.
                go.transform.localScale = Vector3.one * r.size * 0.01f;
                // Passing the mesh to MdK.Own is what Land later undoes through MeshOwner.
                MdK.Own(go, r.mesh);
                r.t = go.transform;
                // The rock keeps shedding flame and smoke on the way up.
                var trailGo = new GameObject("trail"); trailGo.SetActive(false);
                trailGo.transform.SetParent(go.transform, false);
                // Emission is per distance travelled, so a rock sheds flame only while it moves.
                r.trail = new NrP(trailGo.transform, "fire").Loop(10f).RateDist(5f).Life(0.25f, 0.45f).Speed(0f, 0.4f).Size(0.25f, 0.5f).Sphere(0.2f, 1f)
                    .Rot3D().Mesh(NrMat.Flat(1.6f), NrMesh.Blobs)
                    .Steps((0f, tone.core), (0.22f, tone.body), (0.6f, tone.dark)).SizeOver(NrCurves.Shrink)
                    .Force(Vector3.up * 2f).Spin3D(120f).ps;
                new NrP(trailGo.transform, "smoke").Loop(10f).RateDist(0.7f).Life(0.5f, 0.8f).Speed(0f, 0.3f).Size(0.18f, 0.32f).Sphere(0.2f, 1f)
                    .Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate).Force(Vector3.up * 0.8f).Spin3D(30f);
                FxUtil.SetLayer(trailGo);
                trailGo.SetActive(true);
                rocks.Add(r);
            }
            NrK.Shake(o, 10f);
        }

        /// <summary>
        /// The same seed always gives the same shape, because the System.Random is created from it.
        /// </summary>
        static Mesh LavaRock(int seed)
        {
            var rng = new System.Random(seed);
            MdMesh.Ico(1, out List<Vector3> verts, out List<int> tris);
            // lumpy, non-round rock
            for (int i = 0; i < verts.Count; i++)
                verts[i] = verts[i] * 0.5f * (1f + 0.3f * ((float)rng.NextDouble() - 0.5f) * 2f);
            var b = new MdBuild { sun = Vector3.up };
            for (int i = 0; i < tris.Count; i += 3)
            {
                Vector3 a = verts[tris[i]], c = verts[tris[i + 1]], d = verts[tris[i + 2]];
                // mostly crust, with lava showing through the cracks
                bool glow = rng.NextDouble() < 0.38;
                Color col = glow ? (rng.NextDouble() < 0.4 ? SnTones.Lava.core : SnTones.Lava.body) : (rng.NextDouble() < 0.5 ? SnTones.Crust : SnTones.CrustLight);
                b.Tri(a, c, d, col, glow ? 1 : 0, !glow);
            }
            return b.Make("lava_rock");
        }

        /// <summary>
        /// Phase is chosen from elapsed time alone, so every rock's path is set by its timings, not
        /// by frame count.
        /// </summary>
        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            bool any = false;
            foreach (Rock r in rocks)
            {
                if (r.state == 9 || !r.t) continue;
                // Rocks still waiting for launch count as active, which keeps the component alive.
                any = true;
                float lt = t - r.launch;
                if (lt < 0) continue;

                if (lt < r.rise)
                {
                    // Ease-out: halfway through the rise, 1 - 0.5^2.4 ≈ 0.81 of the climb is
                    // already done.
                    float f = 1f - Mathf.Pow(1f - lt / r.rise, 2.4f); // slow, then a surge
                    Vector3 p = Vector3.Lerp(r.start, r.apex, f);
                    r.t.position = p;
                    // Scale starts at 20% and reaches full size after 0.064 s.
                    r.t.localScale = Vector3.one * r.size * Mathf.Min(1f, lt / 0.08f + 0.2f); // swells as it forms
                }
                else if (lt < r.rise + r.hang)
                {
                    // A small bob of 0.08 units while the rock hangs at the apex.
                    r.t.position = r.apex + Vector3.up * Mathf.Sin((lt - r.rise) * 9f) * 0.08f;
                }
                else if (lt < r.rise + r.hang + r.fall)
                {
                    float f = (lt - r.rise - r.hang) / r.fall;
                    // Cubic ease-in accelerates the drop; the target is raised by 0.35 size so the
                    // rock rests on the surface.
                    r.t.position = Vector3.Lerp(r.apex, r.land + Vector3.up * r.size * 0.35f, f * f * f);
                }
                else
                {
                    // Marked down before Land so the rock is skipped from then on and by
                    // OnDestroy.
                    r.state = 9;
                    Land(r);
                    continue;
                }
                r.t.Rotate(r.spin * dt, Space.World);
            }
            // The 0.5 s margin keeps the component alive for at least half a second even when no
            // rock is in flight.
            if (!any && t > 0.5f) Destroy(gameObject);
        }

        void Land(Rock r)
        {
            Vector3 land = r.land;
            // An exception from the callback is logged and does not stop the impact effects.
            try { onRock?.Invoke(land); } catch (System.Exception e) { NRPlugin.Log.LogWarning("lava rock: " + e.Message); }
            NrTone tone = SnTones.Lava;
            GameObject hit = SnK.Root("lava_hit", land);
            Transform h = hit.transform;
            float big = r.size;
            new NrP(h, "star").Life(0.07f, 0.07f).Size(2.2f * big, 2.2f * big).Burst(1)
                .Point().Roll().At(Vector3.up * 0.3f).Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.8f)).Color(tone.core);
            SnK.Flames(h, "splash", 10, 0.3f * big, 3f * big + 2f, 7f * big + 3f, 0.25f * big, 0.6f * big, tone, 1.6f, 0.3f, 0.6f);
            new NrP(h, "embers").Life(0.3f, 0.7f).Speed(4f, 9f).Size(0.04f, 0.08f).Burst(10)
                .Hemi(0.3f).Gravity(0.6f).Billboard(NrMat.Cut(NrTex.Disc, 0.5f, 2.2f)).Color(tone.core, tone.body).SizeOver(NrCurves.Flicker).Drag(0.2f);
            SnK.DustRing(h, 0.3f * big, 5f * big + 2f, 8, 0.4f * big + 0.15f, 0.9f);
            NrK.Go(hit, 1.1f);

            // a rock heavy enough to dig a real pit-fall hole in the ground
            if (big > 0.95f && pits < 3) { pits++; SnK.Crater(land, 1f + 0.7f * big, 1f); }
            else Craters.Scorch(land, Vector3.up, 0.7f + 0.6f * big, 25f);
            NrK.Shake(land, 3f + 3f * big);

            // The parent of the fire system is the trail object, so this also stops the smoke next
            // to it.
            if (r.trail)
                foreach (ParticleSystem core in r.trail.transform.parent.GetComponentsInChildren<ParticleSystem>())
                    core.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            var owner = r.t.GetComponent<Craters.MeshOwner>();
            // Detached so destroying the rock object does not free the mesh that the thrown chunk
            // reuses.
            if (owner) owner.mesh = null; // so the rock's mesh is not freed first
            // Bake the rock's size into its vertices before throwing it off.
            Mesh rockMesh = r.mesh;
            Vector3[] verts = rockMesh.vertices;
            // The chunk gets the mesh without the rock's scale, so the size is baked into the
            // shared vertices.
            for (int k = 0; k < verts.Length; k++) verts[k] *= r.size;
            rockMesh.vertices = verts;
            rockMesh.RecalculateBounds();
            // The whole lump breaks off and tumbles on, cooling to dull rock after a few seconds.
            GameObject chunk = MdChunk.ThrowMesh(land + Vector3.up * r.size * 0.4f, r.t.rotation,
                new Vector3(Random.Range(-1f, 1f), 1.5f, Random.Range(-1f, 1f)), rockMesh,
                new[] { crust, hot }, Random.Range(6f, 9f));
            if (chunk)
            {
                MdChunk mc = chunk.GetComponent<MdChunk>();
                // The chunk swaps to the dull crust material after 2.5–4 s.
                if (mc) { mc.cool = crustRock; mc.coolAt = Random.Range(2.5f, 4f); }
            }
            // the trail lingers a moment on its own
            Transform trailRoot = r.trail ? r.trail.transform.parent : null;
            if (trailRoot)
            {
                // Unparented with its world position kept, so it survives the rock's destruction
                // and fades out after 1 s.
                trailRoot.SetParent(null, true);
                Destroy(trailRoot.gameObject, 1f);
            }
            Destroy(r.t.gameObject);
        }

        /// <summary>
        /// Rocks that landed were already destroyed in Land; only rocks still in flight are removed
        /// here.
        /// </summary>
        void OnDestroy()
        {
            foreach (Rock r in rocks)
                if (r.t && r.state != 9) Destroy(r.t.gameObject);
        }
    }
}
