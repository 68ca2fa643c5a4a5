/*
 * Plays a charge-then-blast effect. A cluster of meshes, spinning arc bands, spray and crackling
 * bolts grows for delay seconds and is then replaced by a blast. Make normalises the two
 * directions and derives the spin axis before calling Build, which needs that axis to orient the
 * spray. Update drives a progress value u from 0 to 1 over the delay, rescales the charge through
 * Apply, spins its parts and adds a bolt burst 12 times per second. When t reaches delay, Update
 * calls Explode once. Explode removes the charge, builds the blast on the ground point when it
 * lies within 4 units below, otherwise in the air, and destroys the charging object half a second
 * later.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    /// Twin Strike: wind cage + gold rings + crackle charging up, then the blast (NOTES 06 — Form II).
    public class SxTwin : MonoBehaviour
    {
        /// <summary>
        /// axis is the spin axis of the wind spheres. dirS also skews the crackle bolts away from
        /// itself.
        /// </summary>
        private Vector3 axis, dirN, dirS;
        private float delay, t;
        private bool done;
        /// <summary>
        /// Starting at -1 guarantees the first Update fires a crackle burst, because
        /// floor(Time.time * 12) is never negative.
        /// </summary>
        private float lastStep = -1f;
        private GameObject build;
        private Transform ball, windA, windB, boltShell;
        /// <summary>
        /// pivots, spins and bands are parallel lists: index i holds one band's pivot, its spin
        /// rate and its arc.
        /// </summary>
        private readonly List<Transform> pivots = new List<Transform>();
        private readonly List<Vector3> spins = new List<Vector3>();
        private readonly List<NrArc> bands = new List<NrArc>();
        private SsBolts crackle;

        public static SxTwin Make(Vector3 at, Vector3 dirN, Vector3 dirS, float delay)
        {
            var go = SxK.Live("twin_strike", at);
            var s = go.AddComponent<SxTwin>();
            s.dirN = dirN.sqrMagnitude > 1e-4f ? dirN.normalized : Vector3.forward;
            // Fallbacks keep every direction usable: a zero dirN becomes forward, and a zero dirS
            // becomes the opposite of dirN.
            s.dirS = dirS.sqrMagnitude > 1e-4f ? dirS.normalized : -s.dirN;
            // For example, dirN (1,0,0) and dirS (-1,0,0) give axis (1,0,0). If the two directions
            // are equal, the difference is zero and dirN is used.
            s.axis = (s.dirN - s.dirS).sqrMagnitude > 1e-4f ? (s.dirN - s.dirS).normalized : s.dirN;
            // delay is limited to 0–2 s. With 0, u is 1 at once and the first Update explodes.
            s.delay = Mathf.Clamp(delay, 0f, 2f);
            // Build must run after axis is set, since the spray reads it.
            s.Build();
            return s;
        }

        void Build()
        {
            // The charge is assembled under an inactive object and activated only after
            // FxUtil.SetLayer. Explode destroys this one object to remove every charge part at
            // once.
            build = new GameObject("build"); build.SetActive(false); build.layer = 2; build.transform.SetParent(transform, false);
            var s = build.transform;
            ball = NrK.MeshObj("ball", s, NrMesh.Ball, NrMat.Tint(Color.white, 3f, true)).transform;
            windA = NrK.MeshObj("windA", s, NrMesh.Sphere, NrMat.CutTint(NrTex.Swirl, 0.5f, SxTones.Wind.body, 1.7f, true)).transform;
            windB = NrK.MeshObj("windB", s, NrMesh.Sphere, NrMat.CutTint(NrTex.Swirl2, 0.5f, SxTones.Gold.core, 1.6f, true)).transform;
            boltShell = NrK.MeshObj("boltShell", s, NrMesh.Sphere, NrMat.CutTint(NrTex.Swirl2, 0.55f, SxTones.Bolt.body, 1.8f, true)).transform;
            windA.localRotation = Random.rotation; windB.localRotation = Random.rotation; boltShell.localRotation = Random.rotation;

            for (int i = 0; i < 4; i++)
            {
                var pivot = new GameObject("band" + i).transform;
                pivot.SetParent(s, false);
                pivot.localRotation = Random.rotation;
                var a = NrArc.Make(pivot, "arc", 1.8f, 1.2f);
                // hold, drawEvery and the colours configure each band. Even-indexed bands take the
                // wind colour and odd-indexed bands take gold.
                a.hold = true; a.drawEvery = 1f / 12f;
                a.segments = 30; a.radius = 0.5f; a.width = 0.12f;
                // A sweep of 200–300 degrees leaves each ring open, so the spinning gaps stay
                // visible.
                a.sweep = Random.Range(200f, 300f);
                a.core = Color.white; a.body = i % 2 == 0 ? SxTones.Wind.body : SxTones.Gold.core; a.rim = SxTones.Gold.body;
                a.coreShare = 0.35f; a.rimShare = 0.25f; a.rag = 0.3f;
                pivots.Add(pivot); bands.Add(a);
                // Each spin is a random axis scaled to 700–1100 degrees per second and applied per
                // frame in Update.
                spins.Add(Random.onUnitSphere * Random.Range(700f, 1100f));
            }
            // The single crackle system receives every 12 Hz bolt burst from Update.
            crackle = SsBolts.Make(s, "crackle", SxTones.Bolt, 2.8f, 1.5f);
            crackle.autoDestroy = false;
            // The spray points along axis, so the sparks shoot out along the spin axis.
            var spray = new GameObject("spray").transform; spray.SetParent(s, false); spray.rotation = Quaternion.LookRotation(axis);
            new NrP(spray, "spray").Loop(1f).Rate(140f).Life(0.12f, 0.25f).Speed(10f, 22f).Size(0.05f, 0.1f)
                .Circle(0.4f, 0f, false).Gravity(0.6f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.6f, true), 0f, 0f)
                .Color(Color.white, SxTones.Bolt.core).SizeOver(NrCurves.Shrink).Drag(0.2f)
                .Trail(0.25f, NrCurves.Taper, NrMat.Flat(2f, true), true, 0.1f).Max(300);
            new NrP(spray, "spray_gold").Loop(1f).Rate(60f).Life(0.15f, 0.3f).Speed(6f, 14f).Size(0.12f, 0.24f)
                .Circle(0.4f, 0f, false).Rot3D().Mesh(NrMat.Flat(1.6f, true), NrMesh.Blobs)
                .Steps((0f, SxTones.Gold.core), (.3f, SxTones.Gold.body), (.7f, SxTones.Gold.dark))
                .SizeOver(NrCurves.Pop).Drag(0.25f).Max(120);

            // Ground pull-in when the charge sits near the ground (NOTES 17)
            var g0 = SxK.Ground(transform.position);
            // The 4-unit height threshold matches the one in Explode. A charge below the ground
            // point also passes, since the difference is then negative.
            if (transform.position.y - g0.y < 4f)
            {
                var gp = new GameObject("ground").transform; gp.SetParent(s, false);
                gp.position = g0 + Vector3.up * 0.1f;
                new NrP(gp, "pull").Loop(1f).Rate(40f).Life(0.4f, 0.7f).Speed(0.3f, 1f).Size(0.3f, 0.6f)
                    .Circle(3.5f, 0.6f, true).Rot3D().Orbit(0f, 3f, 0f, -5f).Force(Vector3.up * 2f).Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate).Spin3D(40f).Max(80);
                new NrP(gp, "hop").Loop(1f).Rate(30f).Life(0.35f, 0.6f).Speed(0f, 0.3f).Size(0.06f, 0.14f).Circle(3f, 1f, true)
                    .Rot3D().Vel(Vector3.up * 3f).Gravity(1.6f).Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks).Spin3D(260f).SizeOver(NrCurves.Hold).Max(60);
            }

            SxK.Star(s, Vector3.zero, 3.4f, 0.08f, Color.white, 3f);
            FxUtil.SetLayer(build);
            build.SetActive(true);
            // Sets the starting sizes before the first frame; t is 0 here, so the wobble term is
            // exactly 1.
            Apply(0f);
        }

        void Apply(float u)
        {
            // Size eases from 1.2 to 6 and wobbles ±6% at a fast sine. At u 0 that gives ball
            // 0.504, windA 1.2, windB 1.272, shell 1.344 and bands 1.38.
            float size = Mathf.Lerp(1.2f, 6f, SsK.EaseOut(u)) * (1f + 0.06f * Mathf.Sin(t * 70f));
            ball.localScale = Vector3.one * (size * 0.42f);
            windA.localScale = Vector3.one * size;
            windB.localScale = Vector3.one * (size * 1.06f);
            boltShell.localScale = Vector3.one * (size * 1.12f);
            foreach (var a in bands) a.scale = size * 1.15f;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // t keeps advancing after the blast, but nothing else runs.
            if (done) return;
            // A delay of 0 skips the division and treats the charge as fully grown.
            float u = delay > 0f ? Mathf.Clamp01(t / delay) : 1f;
            Apply(u);
            windA.Rotate(axis, 900f * dt, Space.Self);
            windB.Rotate(-axis, 640f * dt, Space.Self);
            // The shell turns about a new random axis each frame, so it jitters rather than spins
            // smoothly.
            boltShell.Rotate(Random.onUnitSphere, 1400f * dt, Space.Self);
            for (int i = 0; i < pivots.Count; i++) pivots[i].Rotate(spins[i] * dt, Space.Self);
            // The whole charge shakes within a radius of 0.08·u around its origin.
            build.transform.localPosition = Random.insideUnitSphere * (0.08f * u);
            // Bolts crawl outward from around the charge, 12 times a second (NOTES 06)
            float step = Mathf.Floor(Time.time * 12f);
            if (step != lastStep)
            {
                lastStep = step;
                float spread = Mathf.Lerp(0.55f, 2.3f, SsK.EaseOut(u));
                var center = transform.position;
                // The burst grows from 4 bolts at u 0 to 10 at u 1; u 0.5 gives 7.
                int n = 4 + Mathf.RoundToInt(6f * u);
                for (int i = 0; i < n; i++)
                {
                    // Adding -dirS·0.4 to a random unit vector biases the bolts away from dirS.
                    var dir = (-dirS * 0.4f + Random.onUnitSphere).normalized;   // skewed toward where the fight is
                    var p0 = center + dir * spread * 0.9f;
                    // Bolts start just inside the spread radius. Their length is 0.8–2.4 times
                    // (0.6 + u), so they lengthen as the charge grows.
                    crackle.Add(new SsBolts.Bolt { a = p0, b = p0 + (dir + Random.insideUnitSphere * 0.6f).normalized * Random.Range(0.8f, 2.4f) * (0.6f + u),
                        width = 0.08f + 0.1f * u, life = 0.17666668f, jag = 0.3f, seg = 0.25f, forks = 1 });
                }
                // Shake strength rises from 2 to 7 with u.
                SxK.Shake(center, 2f + 5f * u);
            }
            // done is set before Explode, so the blast is built only once.
            if (t >= delay) { done = true; Explode(); }
        }

        void Explode()
        {
            var pos = transform.position;
            // Destroying build removes the meshes, bands, crackle, spray and ground pull together.
            if (build) Destroy(build);
            SxK.ImpactFrame(pos, 140f);
            // The blast sits on the nearest ground when there is any
            // (effect rotated so 'up' is the ground's normal), otherwise in the air.
            var g = SxK.Ground(pos, out var nrm);
            // onGround uses the same 4-unit rule as Build. When it is true, the root sits on the
            // ground point, rotated so its up matches the ground normal.
            bool onGround = pos.y - g.y < 4f;
            var go = SxK.Root("twin_blast", onGround ? g : pos, onGround ? Quaternion.FromToRotation(Vector3.up, nrm) : Quaternion.identity);
            var root = go.transform;
            // The charge centre is expressed in the rotated root's space so At(c) places effects
            // on the charge itself. In the air the root is already at pos, so c is zero.
            Vector3 c = onGround ? root.InverseTransformPoint(pos) : Vector3.zero;   // charge centre in effect-local space

            SxK.Star(root, c, 16f, 0.12f, Color.white, 3.4f);
            var disc = new NrP(root, "disc").Life(0.07f).Size(7f).Burst(1).Point().At(c)
                .Billboard(NrMat.Cut(NrTex.Disc, 0.5f, 3f, true)).Color(Color.white).SizeOver(NrCurves.Shrink);
            var core = new NrP(root, "core").Life(0.16f).Size(7f).Burst(1).Point().Rot3D().At(c)
                .Mesh(NrMat.Flat(3f, true), NrMesh.Ball).Color(Color.white).SizeOver(NrCurves.C(0f, 0.7f, .3f, 1f, 1f, 0f));
            var fire = new NrP(root, "fire").Delay(0.02f).Life(0.4f, 0.7f).Speed(8f, 18f).Size(1.4f, 2.8f).Burst(30).Sphere(1.2f, 1f).At(c)
                .Rot3D().Mesh(NrMat.Flat(1.8f, true), NrMesh.Blobs)
                .Steps((0f, Color.white), (.15f, SxTones.Wind.body), (.45f, SxTones.Bolt.body), (.8f, SxTones.Bolt.dark)).SizeOver(NrCurves.Pop).Drag(0.14f).Spin3D(80f);
            // The twin spheres swell and throw off their shells — the charge cage erupting outward
            new NrP(root, "shell_wind").Delay(0.02f).Life(0.45f).Size(18f).Burst(1).Point().At(c).Color(Color.white)
                .Mesh(NrMat.Erode(1.6f), NrMesh.Sphere).SizeOver(NrCurves.Shock)
                .Alpha((0f, 0.55f), (.3f, 0.42f), (1f, 0.2f));
            // The bolt shell starts 0.04 s after the wind shell, so the two shells swell one after
            // the other.
            new NrP(root, "shell_bolt").Delay(0.06f).Life(0.4f).Size(14f).Burst(1).Point().At(c).Color(SxTones.Bolt.body)
                .Mesh(NrMat.Erode(1.8f), NrMesh.Sphere).SizeOver(NrCurves.Shock)
                .Alpha((0f, 0.5f), (.3f, 0.4f), (1f, 0.2f));
            SxK.Rays(root, "rays", 26, 66f, 0.2f, new NrTone
            { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 2f }, 0.32f).At(c);
            SxK.Rays(root, "rays_bolt", 20, 58f, 0.16f, SxTones.Bolt, 0.3f).At(c);
            new NrP(root, "blades").Life(0.3f, 0.5f).Speed(22f, 38f).Size(1f, 1.9f).Burst(26).Sphere(0.8f, 1f).At(c).Rot3D()
                .Mesh(NrMat.Flat(1.75f, true), NrMesh.Crescent).Color(Color.white, SxTones.Wind.body).SizeOver(NrCurves.Pop).Drag(0.18f).Spin3D(900f);
            SxK.Lumps(root, "lumps", 22, 1f, 12f, 26f, 0.5f, 1.1f, new NrTone
            { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Bolt.body, glow = 1.8f }, 1.8f, 0.4f, 0.75f).At(c);
            var dome = SsBolts.Make(root, "dome_bolts", SxTones.Bolt, 2.8f, 1.5f);
            for (int i = 0; i < 18; i++)
            {
                // The y component is forced to at least 0.1, so all 18 dome bolts point upward
                // from the charge.
                var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 0.8f + 0.1f;
                dome.Add(new SsBolts.Bolt { a = pos, b = pos + d.normalized * Random.Range(6f, 9f), width = 0.6f, life = 0.32f, delay = Random.Range(0f, 0.08f),
                    jag = 0.16f, seg = 0.7f, forks = 3, taper = 0.3f });
            }

            if (onGround)
            {
                // Ground rings sit at the root origin, which is the ground point, rather than at
                // c.
                SxK.GroundRing(root, Vector3.zero, 30f, 0.55f, new NrTone
                { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 1.8f }, 1.8f);
                SxK.GroundRing(root, new Vector3(0f, 0.04f, 0f), 20f, 0.42f, SxTones.Bolt, 1.8f);   // bolt ring just inside (NOTES 06)
                SnK.DustRing(root, 2f, 20f, 48, 0.85f, 1.7f);
                MdK.Dust(root, Vector3.zero, 2f, 14f, 26, 1.1f, 1.2f);
                NrFx.Pebbles(root, 20, 14f, 0.2f);
                // slow-rising smoke where the ground erupted (NOTES 17 — piling on, not replacing, the dust)
                new NrP(root, "smoke").Delay(0.3f).Life(1f, 1.6f).Speed(2f, 5f).Size(1.1f, 2f).Burst(16).Hemi(3f, 1f).Rot3D()
                    .Mesh(NrMat.Lit(NrTones.SmokeLight), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.1f).Force(Vector3.up * 1.6f).Spin3D(20f);
                // Kicked-up debris that falls right back near the ground centre (NOTES 17).
                SnDebris.Throw(g, 4f, 16, 1.3f * 10f, 7f, 0.32f, 1.2f);
                // Cracks radiating across the ground (NOTES 17)
                SxK.Cracks(g, 1.5f, 7f, 9, 22f);
                var gb = SsBolts.Make(root, "ground_bolts", SxTones.Bolt, 2.8f, 1.5f);
                for (int i = 0; i < 14; i++)
                {
                    // Fourteen bolts are evenly spaced about 25.7 degrees apart, each jittered by
                    // ±0.15 rad and reaching 7–13 units out.
                    float ang = i / 14f * Mathf.PI * 2f + Random.Range(-0.15f, 0.15f); float dist = Random.Range(7f, 13f);
                    // Each endpoint is snapped to the ground height under it and raised 0.05
                    // units.
                    var to = SxK.Ground(g + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * dist) + Vector3.up * 0.05f;
                    gb.Add(new SsBolts.Bolt { a = g + Vector3.up * 0.3f, b = to, width = 0.6f, life = 0.38f, delay = Random.Range(0.02f, 0.2f),
                        jag = 0.13f, seg = 0.9f, forks = 3, taper = 0.25f, grow = 0.08f });
                }
            }
            SxK.Shake(pos, 26f);
            SxK.Go(go, 3f);
            // The blast lives on its own root passed to SxK.Go. This charging object is destroyed
            // 0.5 s later.
            Destroy(gameObject, 0.5f);
        }

    }
}
