/*
 * Builds and runs a ground-tearing effect in which slabs of earth fly onto a growing rock ball,
 * which then climbs and shoots upward. Make adds the component and calls Setup, which builds the
 * crack ring, the pit, the slabs, the ball's rock core, two seal rings and the rising streams.
 * Each frame Update advances the shared clock t and dispatches on phase: while gathering, Pull
 * moves the slabs and grows radius, and Hang places the ball; after Launch, Fly drives the climb,
 * then Shoot and Gone. Collapse ends the effect early at any point before phase 3. OnDestroy
 * reports the end through the Launch callback if the ball never got that far. Slot lets outside
 * code pin bodies to the ball, and the number of slots asked for raises its final size.
 */
using System;
using System.Collections.Generic;
using NR.Abilities;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>The finisher's ball of earth.</summary>
    ///
    /// <para>The ground cracks into a ring. Slabs of it tear loose and fly onto the growing
    /// ball until it is a solid, cratered lump hanging where it was built. Then it climbs,
    /// fires straight up with a flash, and is gone.</para>
    public class SxMoon : MonoBehaviour
    {
        /// <summary>
        /// The ball's transform, created in Setup under this object. Code checks it before use
        /// because it can be destroyed separately from this component.
        /// </summary>
        public Transform Moon;

        /// <summary>How long the ball takes to climb before it is fired.</summary>
        public static float RiseTime = 0.5f;

        /// <summary>The same, of the flight.</summary>
        public static float ShotTime = 0.75f;

        /// <summary>
        /// Height gained during the shot, in world units; it is applied along a power-2.1 curve, so
        /// most of it comes at the end.
        /// </summary>
        public static float ShotHeight = 120f;

        /// <summary>How big the finished ball is. Setting it changes the size the ball grows
        /// towards.</summary>
        public float Radius { get => radius; set => finalR = Mathf.Clamp(value, 2.6f, 7f); }
        /// <summary>
        /// Current radius of the ball. It starts at 1.2 and only grows, in Pull. Slot distances,
        /// where slabs stick and the rock core's scale all follow it, so everything moves outward
        /// as it grows.
        /// </summary>
        private float radius;
        /// <summary>
        /// TearTime is how long a slab heaves before it flies. SlotDepth is a small constant reused
        /// as a slot inset, the base slab depth, a colour blend amount, emitter heights and the
        /// delay before the pit is destroyed.
        /// </summary>
        private const float TearTime = 0.25f, SlotDepth = 0.3f;

        /// <summary>
        /// ground and groundN are the snapped ground point and its normal. centre is the requested
        /// gather point. hangAt is the ball's hover point, eased every frame while gathering.
        /// launchFrom is where the ball was when Launch ran.
        /// </summary>
        private Vector3 ground, groundN = Vector3.up, centre, hangAt, launchFrom;
        /// <summary>
        /// R is the tear radius (3–14) and gather the gathering time (1.5–10 s). t is seconds since
        /// the first Update. packed is the fraction of slabs stuck and volAll the total slab
        /// volume. rumble, throbAt and crumbAt are timers. slotSeed turns the slot pattern by a
        /// random angle.
        /// </summary>
        private float R, gather, t, packed, volAll, rumble, throbAt, crumbAt, slotSeed;
        /// <summary>How big the finished ball should be, before the extra bodies it draws.</summary>
        private float finalR;
        /// <summary>
        /// bodies is the largest slot count ever passed to Slot, and it feeds FinalRadius. stuck is
        /// recounted by each Pull and drives how fast the rock core scales in.
        /// </summary>
        private int bodies, stuck;
        private int phase; // 0 gathering, 1 rising, 2 flying, 3 gone
        /// <summary>
        /// Set by Collapse so that a second call returns at once.
        /// </summary>
        private bool dead;

        /// <summary>
        /// pit, streams and crumble are destroyed by OnDestroy when they still exist; the others
        /// are left to their own timed removal.
        /// </summary>
        private GameObject pit, streams, crumble, falloff, trail, frame;
        private Transform rockBody, ringGold, ringViolet;
        /// <summary>
        /// Filled once by BuildSlabs and emptied only by Collapse; Pull, Launch and OnDestroy all
        /// walk it.
        /// </summary>
        private readonly List<Slab> slabs = new List<Slab>();
        /// <summary>
        /// Slot directions cached by slot count, so repeated calls with the same n return the same
        /// spots.
        /// </summary>
        private readonly Dictionary<int, Vector3[]> slotDirs = new Dictionary<int, Vector3[]>();

        /// <summary>One slab of ground: where it was cut from, how it flies, and where it
        /// sits on the ball.</summary>
        class Slab
        {
            /// <summary>
            /// Transform of the slab object; it starts at the top level and is reparented to Moon
            /// by Stick.
            /// </summary>
            public Transform t;
            /// <summary>
            /// The slab's own mesh. Collapse hands it on to a thrown chunk.
            /// </summary>
            public Mesh mesh;
            /// <summary>
            /// home is the slab's place in the ground and p0 its position when the flight began.
            /// spin is an axis scaled by degrees per second. dir is the landing direction in Moon's
            /// local space. side is the horizontal sway axis.
            /// </summary>
            public Vector3 home, p0, spin, dir, side;
            /// <summary>
            /// homeRot is the rotation in the ground; stickRot is the final local rotation on the
            /// ball.
            /// </summary>
            public Quaternion homeRot, stickRot;
            /// <summary>
            /// startAt is when heaving begins; riseAt and riseDur time the flight. volume is area
            /// times thickness and size is the square root of the area. seed offsets the noise. k
            /// (0.9–1) sets how deep the slab sits relative to radius.
            /// </summary>
            public float startAt, riseAt, riseDur, volume, size, seed, k = 1;
            /// <summary>
            /// 0 waiting, 1 heaving, 2 flying, 3 stuck; slabs only move forward through these
            /// states.
            /// </summary>
            public int state;
            /// <summary>
            /// Time the slab stuck, used to ease it into place over 0.12 s; -1 until then.
            /// </summary>
            public float stuckAt = -1;
        }

        /// <summary>The colour of the ground the ball tore up from.</summary>
        private Color earth;
        /// <summary>The slab materials in the ground, and once packed onto the ball.</summary>
        private Material topMat, sideMat, moonTop, moonSide, moonDark;
        /// <summary>
        /// Set by Launch and called once, either by Gone or by OnDestroy if phase never reached 3.
        /// Collapse clears it, so a collapsed effect never calls it.
        /// </summary>
        private Action onGone;

        /// <summary>Drives the gathering and the flight, and removes the effect once the
        /// battle is over.</summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // Once NRAbility.InBattle is false and more than a second has passed, the whole effect
            // is removed at once, in any phase.
            if (!NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }
            // If the root's x scale drops below 0.98 while gathering, the ball breaks apart
            // instead of stepping normally.
            if (phase == 0 && transform.localScale.x < 0.98f) { Collapse(); return; }

            // Pull runs first so that Hang sees this frame's radius and packed. A throb fires
            // every 0.42 s. If no Launch has come 14 s after the gather time, the ball launches
            // itself with no callback.
            if (phase == 0) { Pull(dt); Hang(); if (t - throbAt > 0.42f) Throb(); if (t > gather + 14f) Launch(null); }
            else if (phase <= 2) Fly(dt);

            // Spin and the ring update run in phases 0–2 only. The core's scale rises with the
            // first three stuck slabs: 0 stuck gives 0, 1 gives radius/3, 3 or more gives the full
            // radius. Because the core is built at radius 0.88, its surface sits near 0.88 ×
            // radius.
            if (Moon && phase <= 2)
            {
                Moon.Rotate(Vector3.up, spin * dt, Space.World);
                if (rockBody) rockBody.localScale = Vector3.one * radius * Mathf.Clamp01(stuck / 3f);
                SpinRings(dt);
            }
        }

        /// <summary>The opening flash: a star and two sets of ripples.</summary>
        private void Pulse()
        {
            // Setting throbAt here makes the first Throb wait a full 0.42 s after the flash.
            throbAt = t;
            var r = SxK.Root("moon_pulse", hangAt);
            var o = r.transform;
            SxK.Star(o, Vector3.zero, 5f, 0.1f, Color.white, 3f);
            MdK.Ripples(o, Vector3.zero, SxTones.Gold, 2, 0.2f, 9f, 0.45f, 0.1f);
            MdK.Ripples(o, Vector3.zero, SxTones.Ripple, 2, 0.2f, 11f, 0.5f, 0.16f, 1.5f);
            SxK.Go(r, 1f);
            SxK.Shake(ground, 7f);
        }

        // ---------------------------------------------------------------- the crack

        /// <summary>Creates the effect on the ground, gathering towards the given centre.</summary>
        public static SxMoon Make(Vector3 ground, Vector3 centre, float tearRadius, float gatherSeconds)
        {
            // The root object gets the component, and Setup builds everything under or around it.
            var root = SxK.Live("moon_root", ground);
            var mt = root.AddComponent<SxMoon>();
            mt.Setup(ground, centre, tearRadius, gatherSeconds);
            return mt;
        }

        /// <summary>Where slot i of n sits on the growing ball, in world space.</summary>
        public Vector3 Slot(int i, int n)
        {
            // Counts below 1 become 1. A larger n raises bodies, which adds 0.12 to FinalRadius
            // per body, up to ten bodies.
            n = Mathf.Max(1, n);
            if (n > bodies) bodies = n;
            // Directions are built once per count and reused.
            if (!slotDirs.TryGetValue(n, out var dirs)) slotDirs[n] = dirs = MakeSlots(n);
            // The index wraps in both directions: i = -1 with n = 4 gives ((-1 % 4) + 4) % 4 = 3.
            Vector3 d = dirs[((i % n) + n) % n];
            // Without a ball, every slot falls back to the hover point.
            if (!Moon) return hangAt;
            // The distance is 0.88 × radius − SlotDepth, never below 1.2: radius 4 gives 3.22. It
            // is read from the current radius and rotation, so a caller that asks every frame
            // follows the ball's growth and spin.
            return Moon.position + Moon.rotation * d * Mathf.Max(1.2f, 0.88f * radius - SlotDepth);
        }

        /// <summary>Slot directions spread between a band below the equator and a cap above it.</summary>
        private Vector3[] MakeSlots(int n)
        {
            // Heights run evenly from sin(−15°) ≈ −0.26 up to sin(55°) ≈ 0.82.
            var dirs = new Vector3[n];
            float band = Mathf.Sin(-15f * Mathf.Deg2Rad), cap = Mathf.Sin(55f * Mathf.Deg2Rad);
            for (int i = 0; i < n; i++)
            {
                // Each slot takes the centre of its height band, and a single slot sits at y =
                // 0.34.
                float y = n == 1 ? 0.34f : Mathf.Lerp(band, cap, (i + 0.5f) / n);
                // The angle steps by 2.39996 rad (the golden angle), so neighbouring slots land
                // far apart around the ball. rr keeps each direction at unit length.
                float th = slotSeed + i * 2.39996f, rr = Mathf.Sqrt(1f - y * y);
                dirs[i] = new Vector3(Mathf.Cos(th) * rr, y, Mathf.Sin(th) * rr);
            }
            return dirs;
        }

        /// <summary>How big the finished ball ends up, a little bigger for every body it holds.</summary>
        private float FinalRadius => Mathf.Clamp(finalR + 0.12f * Mathf.Min(bodies, 10), 2.6f, 7f);

        /// <summary>
        /// Clamps the inputs, snaps to the ground, then builds in a fixed order. The materials and
        /// hangAt must exist before the pieces that use them, and volAll must be summed after
        /// BuildSlabs.
        /// </summary>
        private void Setup(Vector3 g0, Vector3 c, float tear, float seconds)
        {
            // Tear radius is kept in 3–14 and gather time in 1.5–10 s.
            R = Mathf.Clamp(tear, 3f, 14f);
            gather = Mathf.Clamp(seconds, 1.5f, 10f);
            // Base final size is 0.56 × R, kept in 3.2–6: R = 8 gives 4.48, and R = 3 gives 1.68,
            // which is raised to 3.2.
            finalR = Mathf.Clamp(0.56f * R, 3.2f, 6f);
            // NrK.Ground returns the snapped point and writes the ground normal into groundN.
            ground = NrK.Ground(g0, out groundN);
            centre = c;
            slotSeed = UnityEngine.Random.value * 6.28f;
            transform.position = ground;
            // Hangs at the centre, but never lower than just clear of the ground.
            hangAt = HangPoint(1.2f);

            var ball = new GameObject("moon");
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            ball.layer = 2;
            ball.transform.SetParent(transform, false);
            ball.transform.position = hangAt;
            Moon = ball.transform;
            // Matches the 1.2 lower end of the growth curve in Pull.
            radius = 1.2f;        // a first lump of rock to grow from
            // Seeds lastPos so that distance tracking in Fly starts from the hover point.
            lastPos = hangAt;

            // The ground colour is sampled over at most 8 units around the point.
            earth = GroundColor.Sample(ground, groundN, Mathf.Min(R, 8f));
            topMat = NrMat.Earth(earth, 0.38f);
            var brown = Color.Lerp(earth, NrTones.Rock, 0.45f) * 0.8f; brown.a = 1f;
            sideMat = NrMat.Earth(brown, 0.4f);
            var board = NrK.Hex("B3A693");
            // The ball's materials are the ground colours blended 30% toward a fixed pale tone, so
            // stuck slabs look different from loose ones.
            moonTop = NrMat.Earth(Color.Lerp(earth, board, SlotDepth), 0.6f);
            moonSide = NrMat.Earth(Color.Lerp(brown, board, SlotDepth), 0.6f);
            var cut = Color.Lerp(brown, NrTones.Rock, 0.35f) * 0.85f; cut.a = 1f;
            moonDark = NrMat.Earth(Color.Lerp(cut, board, 0.25f), 0.58f);
            Pulse();
            Ring();
            BuildSlabs();
            foreach (var s in slabs) volAll += s.volume;
            BuildMoonRock();
            SealRings();
            Streams();
        }

        /// <summary>The point the ball hangs at: the centre, lifted clear of the ground by the
        /// given radius.</summary>
        private Vector3 HangPoint(float r) { var h = centre; h.y = Mathf.Max(h.y, ground.y + r + 1f); return h; }

        /// <summary>The ring of cracks round the torn ground, and its dust.</summary>
        private void Ring()
        {
            // Six crack arcs around the rim, each in its own 60° sector.
            frame = new GameObject("JJK_sxfx_moon_ring");
            frame.transform.SetPositionAndRotation(ground, Quaternion.FromToRotation(Vector3.up, groundN));
            var cl = frame.transform.InverseTransformDirection(Craters.SunDir);
            var col = Color.Lerp(earth, new Color(0.36f, 0.31f, 0.27f), 0.35f);
            int n = 6; float rot = UnityEngine.Random.value * 6.28f;
            var holes = new List<GameObject>();
            for (int i = 0; i < n; i++)
            {
                var pts = new List<Vector3>();
                // Each arc covers 75–95% of its sector, which leaves gaps between the cracks.
                float a0 = rot + i * Mathf.PI * 2f / n, a1 = a0 + Mathf.PI * 2f / n * UnityEngine.Random.Range(0.75f, 0.95f);
                for (int j = 0; j <= 14; j++)
                {
                    // The 15 points of an arc lie at 1.03 R with ±4% jitter each.
                    float a = Mathf.Lerp(a0, a1, j / 14f), rr = R * (1.03f + UnityEngine.Random.Range(-0.04f, 0.04f));
                    pts.Add(new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr));
                }
                // Width is 0.1 + 0.02 R, kept in 0.12–0.35: R = 10 gives 0.3.
                float width = Mathf.Clamp(0.1f + R * 0.02f, 0.12f, 0.35f);
                try
                {
                    // cl is the sun direction in the ring's local space.
                    var h = CraterHole.Crevice(frame.transform, pts, width, width * 0.4f, width * 2.6f, col, cl);
                    if (h) holes.Add(h);
                }
                catch (Exception ex) { NRPlugin.Log.LogWarning("sxfx moon crack: " + ex.Message); }
            }
            FxUtil.SetLayer(frame);
            foreach (var h in holes) CraterHole.SetInsideLayer(h);
            // The cracks sink away over 40 s, well after the ball is gone.
            frame.AddComponent<Craters.SinkAway>().life = 40f;
            NrCrater.Keep(frame);

            var dust = SxK.Root("moon_ringdust", ground, Quaternion.FromToRotation(Vector3.up, groundN));
            // The dust burst count grows with the tear: R = 8 gives 48 puffs.
            new NrP(dust.transform, "jets").Life(0.6f, 1f).Speed(2, 5).Size(0.4f, 0.8f).Burst(Mathf.RoundToInt(24 + 3 * R), 0).Circle(R * 1.03f, 0, true, 360).At(Vector3.up * 0.2f).Rot3D().Vel(Vector3.up * 5, false).Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs).SizeOver(NrCurves.C(0f, 0.30f, 0.15f, 1f, 0.5f, 0.75f, 1f, 0f)).Drag(0.12f, 0, 0).Spin3D(30);
            NrFx.Pebbles(dust.transform, 14, 7f, 0.16f);
            SxK.Go(dust, 2);
            // The ground rumbles for 85% of the gathering time.
            SnK.Rumble(ground, R * 0.9f, gather * 0.85f, 1.5f);
        }

        // ---------------------------------------------------------------- the slabs

        private void BuildSlabs()
        {
            // A point at angle a and distance cs in the pit's flat local plane.
            Vector3 P(float a, float cs) { return new Vector3(Mathf.Cos(a) * cs, 0, Mathf.Sin(a) * cs); }

            // Concentric rings of slabs, the innermost a few wedges, each ring broken into
            // pieces along slightly wavy boundaries.
            int K = Mathf.Clamp(Mathf.RoundToInt(R / 1.7f), 2, 7);
            // Slab shapes come from one seeded generator; the centre wedge count and the spins
            // still use Unity's random.
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            float Rnd(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            // Returns the radius of boundary ch at angle a; boundary 0 is the centre and boundary
            // K is the outer rim.
            float Bound(int ch, float a)
            {
                if (ch == 0) return 0f;
                // The 0.9 exponent moves each inner boundary slightly outward: with K = 5,
                // boundary 1 sits at 0.235 R instead of 0.2 R.
                float c = Mathf.Pow(ch / (float)K, 0.9f);
                float w = ch == K
                        // The outer boundary gets its own, smoother wave.
                        ? 0.06f * Mathf.Sin(a * 5f + 1.3f) + 0.04f * Mathf.Sin(a * 11f)
                        : 0.07f * Mathf.Sin(a * (2 + ch) + ch);
                // Every boundary wobbles by at most about ±10% of its radius.
                return R * c * (1f + w);
            }
            // Every slab lies along the ground's normal, at one shared random turn.
            var tilt = Quaternion.FromToRotation(Vector3.up, groundN)
                     * Quaternion.AngleAxis(Rnd(0f, 360f), Vector3.up);
            // One hole under all of it, not one per slab.
            pit = new GameObject("JJK_sxfx_moon_pit");
            // The pit and the slabs share the same tilt, so each slab's local centre maps straight
            // to its home in the world.
            pit.transform.SetPositionAndRotation(ground, tilt);
            GameObject pitHole = null;
            try
            {
                // The hole is 0.88 R across, with a depth of 0.9 + 0.12 R.
                pitHole = CraterHole.Build(pit.transform, new CraterHole.Outline(R * 0.88f, rng), 0.9f + 0.12f * R,
                                           earth, pit.transform.InverseTransformDirection(Craters.SunDir), rng,
                                           false, false);
            }
            catch (Exception e) { NRPlugin.Log.LogWarning("sxfx moon pit: " + e.Message); }
            FxUtil.SetLayer(pit);
            CraterHole.SetInsideLayer(pitHole);
            // Slab thickness is based on 0.3 + 0.04 R, kept in 0.35–0.75: R = 8 gives 0.62.
            float depth = Mathf.Clamp(SlotDepth + 0.04f * R, 0.35f, 0.75f);
            for (int c = 0; c < K; c++)
            {
                // m is the ring's mid radius, measured at angle 0.
                float m = (Bound(c, 0) + Bound(c + 1, 0)) * 0.5f;
                // The centre ring gets 3 or 4 wedges (the integer Range excludes 5). The other
                // rings get one piece per 1.5–2.1 units of circumference, kept in 5–26: m = 4 with
                // 1.8 gives 14.
                int n = c == 0 ? UnityEngine.Random.Range(3, 5) : Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * 2 * m / Rnd(1.5f, 2.1f)), 5, 26);
                float w = Mathf.PI * 2 / n, th0 = Rnd(0f, 6.28f);
                // Inner and outer edge angles are jittered separately, so the cracks do not
                // run straight out from the centre.
                float[] edge = new float[n + 1], dir = new float[n + 1];
                for (int e = 0; e <= n; e++)
                {
                    // Only interior edges are jittered, by up to ±30% of a sector.
                    float a = th0 + e * w + (e > 0 && e < n ? Rnd(-0.3f, 0.3f) * w : 0f);
                    edge[e] = a; dir[e] = a + Rnd(-0.2f, 0.2f) * w;
                }
                // The last edge wraps to the first plus a full turn, so the final slab closes the
                // ring.
                edge[n] = edge[0] + Mathf.PI * 2; dir[n] = dir[0] + Mathf.PI * 2;
                for (int s = 0; s < n; s++)
                {
                    var cs = new List<Vector3>();
                    // Centre wedges start from one point near the middle, 0.02 R out; other slabs
                    // start from two inner corners on boundary c.
                    if (c == 0) cs.Add(P((edge[s] + edge[s + 1]) * 0.5f, R * 0.02f));
                    else { cs.Add(P(edge[s], Bound(c, edge[s]))); cs.Add(P(edge[s + 1], Bound(c, edge[s + 1]))); }
                    // Outer corners use the separately jittered dir angles on boundary c + 1.
                    cs.Add(P(dir[s + 1], Bound(c + 1, dir[s + 1])));
                    // 60% of slabs get an extra outer corner halfway along, pushed 95–104% of the
                    // way to the boundary.
                    if (rng.NextDouble() < 0.6)
                    {
                        float am = (dir[s] + dir[s + 1]) * 0.5f;
                        cs.Add(P(am, Bound(c + 1, am) * Rnd(0.95f, 1.04f)));
                    }
                    // The corners are reversed into the winding that SlabMesh expects for an
                    // upward-facing top.
                    cs.Add(P(dir[s], Bound(c + 1, dir[s]))); cs.Reverse();
                    var cenV = Vector3.zero;
                    foreach (var x in cs) cenV += x; cenV /= cs.Count;
                    // Each corner is pulled in a little, leaving gaps between the slabs.
                    float notch = Rnd(0.05f, 0.11f);
                    // Corners farther than 1.5 × notch from the centroid move notch units toward
                    // it; corners nearer than that stay where they are.
                    for (int i = 0; i < cs.Count; i++) { var rl = cs[i] - cenV; var rm = rl.magnitude; if (rm > notch * 1.5f) cs[i] -= rl / rm * notch; }
                    // Sums the fan triangles from the first corner, which gives the polygon's area
                    // when the fan covers it.
                    float area = 0; for (int i = 1; i + 1 < cs.Count; i++) area += Vector3.Cross(cs[i] - cs[0], cs[i + 1] - cs[0]).magnitude * 0.5f;
                    float thick = depth * Rnd(0.75f, 1.3f);
                    var flat = new List<Vector3>();
                    // Corners are made relative to the centroid and lifted 0.03 so the slab sits
                    // just above the pit floor.
                    foreach (var x in cs) flat.Add(x - cenV + Vector3.up * 0.03f);
                    var mesh = SlabMesh(flat, thick, "moon_slab");
                    var go = MdK.Obj("JJK_sxfx_moon_slab", null, mesh, new[] { topMat, sideMat });
                    go.GetComponent<MeshRenderer>().receiveShadows = true;
                    Vector3 home = pit.transform.TransformPoint(cenV);
                    go.transform.SetPositionAndRotation(home, tilt);
                    // Ties the mesh to the object; Collapse detaches it through Craters.MeshOwner
                    // before destroying the slab.
                    MdK.Own(go, mesh);
                    // f is the slab's distance from the centre as a fraction of R: 0 at the
                    // centre, about 1 at the rim.
                    float f = cenV.magnitude / R;
                    // Outer slabs start later: with gather = 5, a rim slab starts at about 0.15 +
                    // 1.6 plus up to 0.2 s.
                    slabs.Add(new Slab {
                        t = go.transform, mesh = mesh, home = home, homeRot = tilt,
                        volume = area * thick, size = Mathf.Sqrt(area),
                        startAt = 0.15f + f * gather * 0.32f + Rnd(0f, 0.2f),
                        seed = Rnd(0f, 10f), spin = UnityEngine.Random.onUnitSphere * Rnd(60f, 160f)
                    });
                }
            }
        }

        /// <summary>
        /// Top faces use submesh 0; the bottom and the sides use submesh 1, which is the side
        /// material.
        /// </summary>
        private static Mesh SlabMesh(List<Vector3> top, float thick, string name)
        {
            var b = new MdBuild { ambient = 1f, direct = 0f };
            // The top is fanned from corner 0 in (0, i+1, i) order; the bottom below reverses it
            // so it faces down.
            for (int i = 1; i + 1 < top.Count; i++) b.Tri(top[0], top[i + 1], top[i], Color.white, 0);
            var d = Vector3.down * thick;
            for (int i = 1; i + 1 < top.Count; i++) b.Tri(top[0] + d, top[i] + d, top[i + 1] + d, Color.white, 1);
            for (int i = 0; i < top.Count; i++)
            {
                // Wraps the last corner back to the first to close the side wall.
                int j = (i + 1) % top.Count;
                b.Quad(top[i], top[j], top[j] + d, top[i] + d, Color.white, 1);
            }
            return b.Make(name);
        }

        private static List<Vector3> Outline(System.Random rng, float size)
        {
            // 4–6 corners, since Next excludes its upper bound.
            int n = rng.Next(4, 7);
            var pts = new List<Vector3>();
            float rot = (float)rng.NextDouble() * 6.28f;
            for (int i = 0; i < n; i++)
            {
                // Each corner is jittered by up to ±0.3 rad from even spacing.
                float a = rot + i * Mathf.PI * 2 / n + ((float)rng.NextDouble() - 0.5f) * 0.6f;
                // Corners lie at 35–50% of size from the centre.
                float rr = size * 0.5f * (0.7f + 0.3f * (float)rng.NextDouble());
                pts.Add(new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr));
            }
            pts.Reverse(); // wound clockwise from above, so the cut faces out
            return pts;
        }

        // ---------------------------------------------------------------- the moon itself

        /// <summary>The core of the ball: a lumpy sphere covered in small plates, which grows
        /// as the slabs stick to it.</summary>
        private void BuildMoonRock()
        {
            // This local R shadows the tear-radius field: the core is built at radius 0.88 and
            // scaled by radius in Update.
            float R = 0.88f;
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            float Rnd(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            var mb = new MdBuild { ambient = 1f, direct = 0f };
            MdMesh.Ico(2, out var v, out var tris);
            // Each vertex is pushed in or out by −6% to +5% to make the surface lumpy.
            for (int i = 0; i < v.Count; i++) v[i] = v[i] * R * Rnd(0.94f, 1.05f);
            for (int i = 0; i < tris.Count; i += 3)
            {
                float y = (float)rng.NextDouble();
                // About 20% of faces use moonTop, 52% moonSide and 28% moonDark.
                mb.Tri(v[tris[i]], v[tris[i + 1]], v[tris[i + 2]], Color.white,
                       y < 0.2f ? 0 : y < 0.72f ? 1 : 2, false);
            }

            // Small tilted plates spread evenly over the sphere, just under its surface.
            const int plates = 110;
            for (int j = 0; j < plates; j++)
            {
                // Plate heights step evenly from near +1 down to near −1, and rc keeps each axis
                // on the unit sphere.
                float zc = 1 - 2 * (j + 0.5f) / plates, rc = Mathf.Sqrt(Mathf.Max(0f, 1 - zc * zc));
                // The golden-angle step with ±0.25 rad jitter spreads the 110 plates evenly.
                float th = j * 2.39996f + Rnd(-0.25f, 0.25f);
                var axis = new Vector3(Mathf.Cos(th) * rc, zc, Mathf.Sin(th) * rc).normalized;
                var side = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                // Each plate's normal leans 15–50° off its radial axis, in a random direction
                // around it.
                var n = Quaternion.AngleAxis(Rnd(15f, 50f), Quaternion.AngleAxis(Rnd(0f, 360f), axis) * side) * axis;
                var rot = Quaternion.FromToRotation(Vector3.up, n) * Quaternion.AngleAxis(Rnd(0f, 360f), Vector3.up);
                // Plate centres sit 0.86–0.95 out; the core surface is at 0.83–0.92, so plates
                // partly stand out of it.
                var cen = axis * Rnd(0.86f, 0.95f);
                Vector3 W(Vector3 p) { return cen + rot * p; }
                var o = Outline(rng, Rnd(0.22f, 0.4f));
                float th2 = Rnd(0.07f, 0.12f);
                var top = new List<Vector3>();
                foreach (var p in o) top.Add(p + Vector3.up * th2 * 0.5f);
                var bot = Vector3.down * th2;
                for (int i = 1; i + 1 < top.Count; i++) mb.Tri(W(top[0]), W(top[i + 1]), W(top[i]), Color.white, 0, false);
                for (int i = 1; i + 1 < top.Count; i++) mb.Tri(W(top[0] + bot), W(top[i] + bot), W(top[i + 1] + bot), Color.white, 1, false);
                for (int e = 0; e < top.Count; e++)
                {
                    int f = (e + 1) % top.Count;
                    // Every third plate gets dark sides.
                    mb.Quad(W(top[e]), W(top[f]), W(top[f] + bot), W(top[e] + bot), Color.white, j % 3 == 0 ? 2 : 1, false);
                }
            }
            var mesh = mb.Make("sx_moon");
            var go = MdK.Obj("rock", Moon, mesh, new[] { moonTop, moonSide, moonDark });
            MdK.Own(go, mesh);
            rockBody = go.transform;
            rockBody.localRotation = UnityEngine.Random.rotation;
            // Starts invisible; Update scales it up as slabs stick.
            rockBody.localScale = Vector3.zero;
        }

        /// <summary>Two seal rings, gold and violet, wrapped round the ball. They follow it
        /// (SpinRings) and are hidden once it is gone.</summary>
        private void SealRings()
        {
            ringGold = NrK.MeshObj("seal_gold", null, NrMesh.BandThin,
                                   new[] { NrMat.Tint(SxTones.Gold.body, 1.8f, true) }).transform;
            ringViolet = NrK.MeshObj("seal_violet", null, NrMesh.BandThin,
                                     new[] { NrMat.Tint(SxTones.Purple.body, 1.6f, true) }).transform;
            ringGold.SetParent(transform, false);
            ringViolet.SetParent(transform, false);
            // The tilts are fixed world angles; after that the rings spin only around their own up
            // axis.
            ringGold.rotation = Quaternion.Euler(18, 0, 10);
            ringViolet.rotation = Quaternion.Euler(-24, 40, -12);
            // Hidden at zero scale until SpinRings grows them.
            ringGold.localScale = ringViolet.localScale = Vector3.zero;
        }

        /// <summary>Keeps the rings on the ball, sized to it, spinning against each other,
        /// and closes them quickly after the launch.</summary>
        private void SpinRings(float dt)
        {
            if (!ringGold || !Moon) return;
            // The rings open over the first 0.35 s.
            float grow = Mathf.Clamp01(t / 0.35f);
            // After launch they close over 0.2 s of real time, measured from launchClock.
            float close = phase == 0 ? 1f : Mathf.Clamp01(1f - (Time.time - launchClock) / 0.2f);
            // The diameter is 2 × radius + 2.6: radius 3 gives 8.6.
            float d = (radius * 2f + 2.6f) * grow * close;
            // Only the gold ring breathes, by ±4%.
            float breath = 1f + 0.04f * Mathf.Sin(t * 19f);
            ringGold.position = ringViolet.position = Moon.position;
            ringGold.localScale = new Vector3(d * breath, 1, d * breath);
            ringViolet.localScale = new Vector3(d * 1.08f, 1, d * 1.08f);
            ringGold.Rotate(Vector3.up, 70f * dt, Space.Self);
            ringViolet.Rotate(Vector3.up, -90f * dt, Space.Self);
            // Once fully closed, both rings are switched off.
            if (d <= 0.001f) { ringGold.gameObject.SetActive(false); ringViolet.gameObject.SetActive(false); }
        }

        /// <summary>Rocks and dust streaming up from the torn ground while the ball gathers.</summary>
        private void Streams()
        {
            // The streams climb at least 4 units, or up to the ball if it hangs higher.
            float height = Mathf.Max(4f, hangAt.y - ground.y);
            streams = SxK.Root("moon_streams", ground);
            var o = streams.transform;
            float life = 1.3f;

            // Rocks rise at height / life units per second, so they reach the ball's height as
            // they expire. They emit for the gathering time.
            new NrP(o, "rocks").Loop(gather).Rate(28f + 2f * R).Life(life * 0.9f, life)
                .Speed(0, 0.5f).Size(0.12f, 0.4f).Circle(R * 0.85f, 1, true, 360).At(Vector3.up * SlotDepth)
                .Rot3D().Vel(Vector3.up * (height / life)).Orbit(0f, 0.6f, 0f, -R * 0.85f / life)
                .Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.5f), 0.4f), NrMesh.Rocks)
                .SizeOver(NrCurves.C(0f, 0.6f, 0.10f, 1f, 0.85f, 1, 1f, 0f)).Spin3D(260).Max(220);
            new NrP(o, "dust").Loop(gather).Rate(16f + 1f * R).Life(0.9f, 1.5f).Speed(0.5f, 1.5f)
                .Size(0.5f, 1).Circle(R * 0.8f, 1, true, 360).At(Vector3.up * 0.4f).Rot3D()
                .Vel(Vector3.up * 3f).Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.1f, 0, 0).Spin3D(30).Max(140);
            // The streams object outlives the gathering by 2 s so the last particles can finish.
            SxK.Go(streams, gather + 2f);
        }

        // ---------------------------------------------------------------- the throb

        private void Throb()
        {
            throbAt = t;
            if (!Moon) return;
            // Alternates gold and ripple colours on odd and even throb counts.
            var tn = Mathf.RoundToInt(t / 0.42f) % 2 == 0 ? SxTones.Gold : SxTones.Ripple;
            var r = SxK.Root("moon_throb", Moon.position);
            // The ring is 6 units wider than the ball's diameter.
            MdK.AlphaSteps(new NrP(r.transform, "ring").Life(0.35f, 0.35f)
                .Size(radius * 2f + 6f, radius * 2f + 6f).Burst(1).Point()
                .Billboard(NrMat.Cut(MdTex.RingThin, 0.25f, 1.3f, true))
                .Steps((0f, tn.body), (0.6f, tn.dark))
                .SizeOver(NrCurves.C(0f, 0.3f, 0.3f, 0.75f, 1f, 1f)), (0.45f, 1f), (0.75f, 0.7f), (1f, 0.32f));
            SxK.Go(r, 0.5f);
        }

        // ---------------------------------------------------------------- the launch

        /// <summary>Starts the launch. Every slab not yet packed in is snapped onto the ball
        /// first, so it leaves whole.</summary>
        public void Launch(Action gone)
        {
            // Only a gathering ball launches; later calls do nothing.
            if (phase != 0) return;
            onGone = gone; phase = 1; launchT = 0f; launchClock = Time.time;
            launchFrom = Moon ? Moon.position : hangAt;
            foreach (var s in slabs)
                if (s.t) { if (s.state < 3) { if (s.state < 2) Rise(s); Stick(s); } s.t.localPosition = s.dir * radius * s.k; s.t.localRotation = s.stickRot; }
            // Streams and crumble stop emitting but let their live particles finish.
            if (streams) foreach (var p in streams.GetComponentsInChildren<ParticleSystem>()) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (crumble) foreach (var p in crumble.GetComponentsInChildren<ParticleSystem>()) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            var gl = SxK.Root("moon_lock", launchFrom);
            SxK.Star(gl.transform, Vector3.zero, radius * 3.2f, 0.1f, Color.white, 3f);
            MdK.Ripples(gl.transform, Vector3.zero, SxTones.Gold, 1, 1.4f, radius * 2.6f, 0.2f, 0f, 1.6f);
            SxK.Go(gl, 0.6f);
            // Rubble falling off the ball as it climbs.
            falloff = SxK.Root("moon_falloff", launchFrom);
            // Falling rubble follows the ball for the rise, the shot and 1.5 s more.
            falloff.AddComponent<NrFollow>().target = Moon;
            new NrP(falloff.transform, "rocks").Loop(2f).Rate(46f).Life(0.7f, 1.1f)
                .Speed(0, 1.5f).Size(0.18f, 0.5f).Sphere(Mathf.Max(1f, radius * 0.9f), 1f).Rot3D()
                .Gravity(1.6f).Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.5f), 0.4f), NrMesh.Rocks)
                .SizeOver(NrCurves.Hold).Spin3D(200).Max(300);
            SxK.Go(falloff, RiseTime + ShotTime + 1.5f);
            SxK.Shake(launchFrom, 8f);
        }

        /// <summary>
        /// -1 until Launch sets it to 0; Fly then adds each frame's time.
        /// </summary>
        private float launchT = -1f;
        /// <summary>
        /// Last ball position, used to measure how far the ball has climbed between air rings.
        /// </summary>
        private Vector3 lastPos;
        /// <summary>
        /// Spin in degrees per second around world up: 10 while gathering, 40 at the end of the
        /// rise, 160 at the end of the shot.
        /// </summary>
        private float spin = 10f;
        /// <summary>
        /// Time.time when Launch ran; SpinRings closes the rings from it.
        /// </summary>
        private float launchClock;
        /// <summary>
        /// Emitted by hand from Fly, not by rate.
        /// </summary>
        private ParticleSystem airRings;
        /// <summary>
        /// Distance climbed since the last air ring.
        /// </summary>
        private float ringDist;

        private void Fly(float dt)
        {
            launchT += dt;
            if (phase == 1)
            {
                // It climbs, spinning faster as it goes.
                float a = Mathf.Clamp01(launchT / RiseTime);
                // The ball rises 3.5 units with smooth easing, and its jitter grows with progress:
                // a = 0.5 after 0.25 s.
                Moon.position = launchFrom + Vector3.up * 3.5f * MdK.Smooth(a) + Noise(t * 26f, 2.9f) * 0.5f * a;
                spin = Mathf.Lerp(10f, 40f, a);
                // Reaching the top of the rise starts the shot.
                if (a >= 1f) Shoot();
            }
            else if (phase == 2)
            {
                // Then it fires straight up until it is gone.
                float a = Mathf.Clamp01((launchT - RiseTime) / ShotTime);
                // The shot starts where the rise ended, 3.5 units above launchFrom.
                var o = launchFrom + Vector3.up * 3.5f;
                // Height is ShotHeight × a^2.1: halfway through the shot it is 120 × 0.233 ≈ 28
                // units.
                Moon.position = o + Vector3.up * ShotHeight * Mathf.Pow(a, 2.1f);
                // The ball shrinks as it goes.
                Moon.localScale = Vector3.one * Mathf.Lerp(1f, 0.6f, a);
                spin = Mathf.Lerp(40f, 160f, a);
                // An air ring every 7 units of the climb.
                ringDist += (Moon.position - lastPos).magnitude; lastPos = Moon.position;
                // At most one ring is emitted per frame, and the count restarts from zero, so
                // climbing over 7 units in one frame still yields one ring.
                if (ringDist > 7f && airRings)
                {
                    ringDist = 0f;
                    // Each ring sits just under the ball at 2.6 × radius across.
                    airRings.Emit(new ParticleSystem.EmitParams { position = Moon.position - Vector3.up * radius * 0.7f, applyShapeToPosition = false, startSize = radius * 2.6f }, 1);
                }
                // Finishing the shot ends the effect.
                if (a >= 1f) Gone();
            }
        }

        // ---------------------------------------------------------------- the shot

        private void Shoot()
        {
            // lastPos is reset so the first ring distance counts from where the shot began.
            phase = 2; lastPos = Moon.position;
            var gr = ground;
            var go = SxK.Root("moon_shot", gr, Quaternion.FromToRotation(Vector3.up, groundN));
            var o = go.transform;
            // The muzzle: a star under the ball, a flash on the ground, rings and dust.
            var muzzle = o.InverseTransformPoint(Moon.position - Vector3.up * radius);
            SxK.Star(o, muzzle, radius * 4f, 0.1f, Color.white, 3.2f);
            // The ground flash is 3 R across, and the ground rings 6.5 R and 3.4 R.
            new NrP(o, "flash").Life(0.07f, 0.07f).Size(R * 3f, R * 3f).Burst(1).Point().At(Vector3.up * 0.2f)
                .Flat(NrMat.Cut(NrTex.Disc, 0.5f, 2.6f, true)).Color(Color.white).MaxSize(2000f);
            SxK.GroundRing(o, Vector3.zero, R * 6.5f, 0.6f,
                           new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Ripple.body, glow = 1.8f }, 1.7f, true);
            SxK.GroundRing(o, Vector3.up * 0.04f, R * 3.4f, 0.45f, SxTones.Ripple, 1.6f, true);
            SnK.DustRing(o, R * 0.7f, 22f, 64, 0.85f, 1.8f);
            MdK.Dust(o, Vector3.zero, R * 0.5f, 12f, 40, 1.4f, 1.5f);
            // The thrown earth: pale dust flung up and fading.
            new NrP(o, "jets").Life(0.5f, 0.9f).Speed(10, 22).Size(0.6f, 1.2f).Burst(30).Circle(R * 0.6f, 1, true, 360)
                .At(Vector3.up * SlotDepth).Rot3D().Vel(Vector3.up * 8f, false)
                .Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.12f, 0, 0).Spin3D(30f);
            // and the pebbles punched up out of the hole
            NrFx.Pebbles(o, 30, 16f, SlotDepth);

            // Rays from the muzzle.
            var rays = SxK.Rays(o, "rays", 24, 60f, 0.14f,
                                new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 2f },
                                SlotDepth, 2.4f);
            rays.At(muzzle);
            SxK.Go(go, 2.6f);
            SxK.Shake(gr, 26f);

            // The pit sinks within 0.2 s and is destroyed at 0.3 s. Clearing the field stops
            // Collapse and OnDestroy from touching it again.
            if (pit) { pit.AddComponent<Craters.SinkAway>().life = 0.2f; Destroy(pit, 0.3f); pit = null; }

            // The trail that follows the ball up.
            trail = SxK.Root("moon_trail", Moon.position);
            // The trail follows the ball for the shot plus 1.2 s.
            trail.AddComponent<NrFollow>().target = Moon;
            airRings = new NrP(trail.transform, "rings").Loop(5).Life(0.3f, 0.3f).Size(1, 1).Max(40)
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.BandThin)
                .SizeOver(NrCurves.C(0f, 0.4f, 0.4f, 0.85f, 1f, 1f))
                .Steps((0f, Color.white), (0.5f, SxTones.Ripple.core)).ps;
            var em = airRings.emission; em.enabled = false;   // Fly emits them by distance
            new NrP(trail.transform, "streaks").Loop(5).Rate(60).Life(0.18f, 0.3f)
                .Speed(0, 1).Size(0.12f, 0.22f)
                .Circle(radius * 0.9f, 0, true, 360)
                .Vel(Vector3.down * 30f, false).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2f, true), 0, 0)
                .Color(Color.white, SxTones.Ripple.core)
                .SizeOver(NrCurves.Shrink).Max(160);
            // Lifetime covers the shot plus 1.2 s for the last streaks to fade.
            SxK.Go(trail, ShotTime + 1.2f);
        }

        // ---------------------------------------------------------------- the end

        /// <summary>Breaks the ball apart where it is, throwing the slabs off it.</summary>
        public void Collapse()
        {
            // Runs once, and never after Gone; setting phase to 3 also stops Update's gathering
            // and flight steps.
            if (phase >= 3 || dead) return;
            dead = true; phase = 3;
            // Falls back to the hover point if the ball object is gone.
            var ball = Moon ? Moon.position : hangAt;
            var go = SxK.Root("moon_collapse", ball);
            SxK.Star(go.transform, Vector3.zero, radius * 2f, 0.08f, SxTones.Ripple.core, 2.6f, false);
            new NrP(go.transform, "dust").Life(0.6f, 1.1f).Speed(3, 8).Size(0.8f, 1.6f).Burst(30).Sphere(radius * 0.8f, 1)
                .Rot3D().Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.12f, 0, 0).Spin3D(30f);
            new NrP(go.transform, "rocks").Life(1.0f, 1.6f).Speed(2, 6).Size(0.2f, 0.55f).Burst(40).Sphere(radius * 0.8f, 1)
                .Rot3D().Gravity(2.4f).Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.5f), 0.4f), NrMesh.Rocks)
                .SizeOver(NrCurves.Hold).Spin3D(200f).Collide(SlotDepth, 0.5f, 0f);
            SxK.Go(go, 2f);
            // The slabs are thrown off outwards and up as loose chunks.
            foreach (var s in slabs)
                if (s.t)
                {
                    var p = s.t.position; var r = s.t.rotation;
                    // Take the mesh first: the thrown chunk keeps using it, so it must not be
                    // destroyed with the slab.
                    {
                        var mo = s.t.GetComponent<Craters.MeshOwner>();
                        if (mo) mo.mesh = null;
                    }
                    // Each slab flies outward from the ball at 2–6 units/s, plus 0–2 upward.
                    var v = (p - ball).normalized * UnityEngine.Random.Range(2f, 6f) + Vector3.up * UnityEngine.Random.Range(0f, 2f);
                    MdChunk.ThrowMesh(p, r, v, s.mesh, new[] { topMat, sideMat }, UnityEngine.Random.Range(8f, 12f));
                    // The slab no longer holds the mesh once the thrown chunk has it.
                    s.mesh = null;
                    Destroy(s.t.gameObject);
                }
            // Emptying the list keeps OnDestroy from destroying slabs twice.
            slabs.Clear();
            if (streams) foreach (var p in streams.GetComponentsInChildren<ParticleSystem>()) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (crumble) Destroy(crumble);
            // The pit goes after SlotDepth seconds, here 0.3 s.
            if (pit) { Destroy(pit, SlotDepth); pit = null; }
            if (Moon) Moon.gameObject.SetActive(false);
            if (ringGold) ringGold.gameObject.SetActive(false);
            if (ringViolet) ringViolet.gameObject.SetActive(false);
            SxK.Shake(ball, 10f);
            // Dropping the callback means a collapse is never reported as the ball leaving, not
            // even from OnDestroy.
            onGone = null;
            // The root is destroyed half a second later, taking the hidden ball and rings with it.
            Destroy(gameObject, 0.5f);
        }

        private void Gone()
        {
            // Setting phase to 3 first stops Update from calling Fly again and tells OnDestroy not
            // to report.
            phase = 3;
            var glint = SxK.Root("moon_glint", Moon.position);
            SxK.Star(glint.transform, Vector3.zero, radius * 3f, 0.14f, Color.white, 3.2f);
            SxK.Star(glint.transform, Vector3.zero, radius * 1.8f, 0.2f, SxTones.Ripple.core, 2.6f, false, 0.05f);
            SxK.Go(glint, 0.6f);
            // The trail stops emitting but lets its live particles finish.
            if (trail) foreach (var p in trail.GetComponentsInChildren<ParticleSystem>()) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Moon.gameObject.SetActive(false);
            if (ringGold) ringGold.gameObject.SetActive(false);
            if (ringViolet) ringViolet.gameObject.SetActive(false);
            // A failing callback is logged and does not stop the cleanup that follows.
            try { onGone?.Invoke(); }
            catch (Exception e) { NRPlugin.Log.LogWarning("sxfx moon gone: " + e.Message); }
            onGone = null;
            Destroy(gameObject, 0.5f);
        }

        /// <summary>Cleans up whatever is not under this object, and still reports the end if
        /// the ball never got that far.</summary>
        private void OnDestroy()
        {
            // Slabs still in the ground or in flight are top-level objects and are destroyed here.
            // Stuck slabs are under Moon and go with this object.
            foreach (var s in slabs)
                if (s.t && s.t.parent != Moon) Destroy(s.t.gameObject);
            if (streams) Destroy(streams);
            if (crumble) Destroy(crumble);
            if (pit) Destroy(pit);
            // If the effect is destroyed before Gone, for example when the battle ends, the
            // callback still runs. It is copied and cleared first so it can run only once, and its
            // exceptions are ignored.
            if (phase < 3 && onGone != null)
            {
                var cb = onGone;
                onGone = null;
                try { cb(); }
                catch { }
            }
        }

        // ---------------------------------------------------------------- gathering

        private static Vector3 Noise(float t, float seed)
        {
            // Three Perlin samples at offset coordinates, recentred so each axis is roughly −0.5
            // to 0.5.
            return new Vector3(Mathf.PerlinNoise(t, seed), Mathf.PerlinNoise(seed + 3.1f, t), Mathf.PerlinNoise(t + 7.7f, seed + 1.3f)) - Vector3.one * 0.5f;
        }

        /// <summary>Moves every slab through its stages (waiting, heaving, flying, stuck) and
        /// grows the ball with the volume packed onto it.</summary>
        private void Pull(float dt)
        {
            // Before the ball is 98% packed, the ground shakes every 0.4 s at 3 + 5 × packed;
            // after that, the ball shakes every 0.55 s at strength 4.
            rumble -= dt;
            if (rumble <= 0)
            {
                if (packed < 0.98f) { rumble = 0.4f; SxK.Shake(ground, 3f + 5f * packed); }
                else { rumble = 0.55f; SxK.Shake(Moon.position, 4f); }
            }

            float vol = 0f;
            int count = 0;
            foreach (var s in slabs)
            {
                if (!s.t) continue;
                switch (s.state)
                {
                    case 0:
                        // A slab's heave starts at its own startAt time.
                        if (t >= s.startAt) { s.state = 1; Heave(s); }
                        break;
                    case 1:
                        {
                            float a = (t - s.startAt) / TearTime;
                            // A heaving slab lifts 0.26 along the ground normal over TearTime,
                            // with small jitter.
                            s.t.position = s.home + groundN * 0.26f * MdK.EaseOut(a) + Noise(t * 30f, s.seed) * 0.1f;
                            // It tilts up to 8° about its spin axis as it lifts.
                            s.t.rotation = s.homeRot * Quaternion.Euler(s.spin.normalized * 8f * MdK.EaseOut(a));
                            if (a >= 1f) Rise(s);
                            break;
                        }
                    case 2:
                        {
                            // Flight progress runs from 0 to 1 over riseDur.
                            float a = Mathf.Clamp01((t - s.riseAt) / s.riseDur);
                            // The curve starts slowly and finishes fast: a = 0.5 gives 0.075 +
                            // 0.106 ≈ 0.18.
                            float e = 0.15f * a + 0.85f * a * a * a;
                            // The landing point is recomputed every frame, so slabs track the
                            // ball's hover, spin and growth.
                            var end = Moon.position + Moon.rotation * s.dir * radius * s.k;
                            var p = MdK.Bezier(s.p0, Bend(s), end, e);
                            // The sideways sway reaches full strength over the first quarter of
                            // the flight, then fades as e approaches 1.
                            p += s.side * Mathf.Sin(t * 2.3f + s.seed * 6f) * 0.35f * (1 - e) * Mathf.Min(1, a * 4f);
                            s.t.position = p + Noise(t * 22f, s.seed) * 0.06f * (1 - e);
                            // Spin rises from 0.15 to 1.05 times the slab's spin rate as it nears
                            // the ball.
                            s.t.Rotate(s.spin * (0.15f + 0.9f * e) * dt, Space.World);
                            if (a >= 1f) Stick(s);
                            break;
                        }
                }
                // This also runs on the frame a slab sticks. Stuck slabs ease over 0.12 s into
                // their local pose, then hold it at the current radius, so they move outward as
                // the ball grows.
                if (s.state == 3)
                {
                    vol += s.volume; count++;
                    float a = Mathf.Clamp01((t - s.stuckAt) / 0.12f);
                    var end = s.dir * radius * s.k;
                    s.t.localPosition = Vector3.Lerp(s.t.localPosition, end, a < 1f ? MdK.EaseOut(a) : 1f);
                    s.t.localRotation = Quaternion.Slerp(s.t.localRotation, s.stickRot, a < 1f ? MdK.EaseOut(a) : 1f);
                }
            }
            stuck = count;
            // With no slabs the ball counts as fully packed.
            packed = slabs.Count > 0 ? (float)count / slabs.Count : 1f;
            float goal = volAll > 0 ? Mathf.Clamp01(vol / volAll) : 1f;
            // The cube root turns volume into size: half the volume gives 0.794, so with
            // FinalRadius 5 the target is 1.2 + 3.8 × 0.794 ≈ 4.22.
            float target = Mathf.Lerp(1.2f, FinalRadius, Mathf.Pow(goal, 1f/3f));
            // Eases toward the target at a rate of 7 per second whatever the frame rate, and never
            // shrinks.
            radius = Mathf.Max(radius, Mathf.Lerp(radius, target, 1f - Mathf.Exp(-7f * dt)));
            Crumbs();
        }

        /// <summary>Sends a heaved slab on its way to a random spot on the ball, with a little
        /// sideways sway.</summary>
        private void Rise(Slab s)
        {
            s.state = 2; s.riseAt = t; s.p0 = s.t.position;
            // The flight takes 1.6–2.2 s, but is cut so it ends by 0.93 × gather, and never under
            // 0.9 s: gather 3 at t = 2.5 gives 0.9.
            s.riseDur = Mathf.Max(0.9f, Mathf.Min(UnityEngine.Random.Range(1.6f, 2.2f), gather * 0.93f - t));

            // outward is the horizontal direction from the ball to the slab, so it lands on the
            // side it came from.
            var outward = s.p0 - Moon.position; outward.y = 0;
            // A slab almost under the ball, within 0.1 units, takes a random horizontal direction
            // instead.
            if (outward.sqrMagnitude < .01f) { var o = UnityEngine.Random.insideUnitCircle.normalized; outward = new Vector3(o.x, 0, o.y); }
            outward.Normalize();
            s.side = Vector3.Cross(Vector3.up, outward);
            // Landing height on the ball, from −0.92 up to 0.88.
            float height = UnityEngine.Random.Range(-0.92f, 0.88f);
            // Converted into Moon's local space so the landing spot turns with the ball.
            s.dir = Quaternion.Inverse(Moon.rotation) * (outward * Mathf.Sqrt(1 - height * height) + Vector3.up * height);
            s.k = UnityEngine.Random.Range(0.9f, 1f);
        }

        private Vector3 Bend(Slab s)
        {
            // Builds the Bezier control point that bows the flight outward around the ball.
            var c = Moon.position;
            var target = Moon.rotation * s.dir;
            var here = new Vector3(target.x, 0, target.z);
            // If the landing direction is nearly straight up or down, the slab's sway axis is used
            // instead.
            here = here.sqrMagnitude > 1e-4f ? here.normalized : -s.side;
            float to = FinalRadius;
            // The point sits at the horizontal midpoint of start and ball, pushed FinalRadius + 2
            // out along the landing side, at a height of ball y + target.y × 1.15 × FinalRadius.
            return new Vector3((s.p0.x + c.x) * 0.5f, 0, (s.p0.z + c.z) * 0.5f) + here * (to + 2) + Vector3.up * (c.y + target.y * to * 1.15f);
        }

        private void Stick(Slab s)
        {
            s.state = 3; s.stuckAt = t;
            var target = Moon.rotation * s.dir;
            // Turns the slab so its top, or its bottom if that is nearer, faces along the ball's
            // surface normal, which avoids flipping it over.
            var r = Quaternion.FromToRotation(s.t.up, Vector3.Dot(s.t.up, target) >= 0 ? target : -target) * s.t.rotation;
            var tilt = Vector3.Cross(target, UnityEngine.Random.onUnitSphere).normalized;
            // Adds a random 18–48° lean about an axis perpendicular to the normal, so the slabs do
            // not lie flat.
            var lock2 = Quaternion.AngleAxis(UnityEngine.Random.Range(18f, 48f), tilt) * r;
            s.stickRot = Quaternion.Inverse(Moon.rotation) * lock2;
            // Keeping the world pose lets Pull ease the slab from where it hit into place.
            s.t.SetParent(Moon, true);
            var mr = s.t.GetComponent<MeshRenderer>();
            // Swaps to the ball's lighter materials as the slab packs on.
            if (mr) mr.sharedMaterials = new[] { moonTop, moonSide };
            var pk = SxK.Root("moon_pack", s.t.position);
            new NrP(pk.transform, "dust").Life(0.35f, 0.6f).Speed(1, 2.5f).Size(0.3f * s.size, 0.5f * s.size).Burst(3).Sphere(s.size * 0.3f, 1).Rot3D()
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.2f, 0, 0);
            SxK.Go(pk, 0.8f);
        }

        /// <summary>Dust and chips as a slab tears loose from the ground.</summary>
        private void Heave(Slab s)
        {
            var hv = SxK.Root("moon_heave", s.home, Quaternion.FromToRotation(Vector3.up, groundN));
            new NrP(hv.transform, "dust").Life(0.5f, 0.9f).Speed(1.5f, 3.5f).Size(0.25f, 0.5f).Burst(5).Circle(s.size * 0.5f, 0, true, 360)
                .Rot3D().Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.15f, 0, 0).Force(Vector3.up * 0.8f);
            new NrP(hv.transform, "chips").Life(0.6f, 1f).Speed(1.5f, 4f).Size(0.05f, 0.12f).Burst(4).Cone(40f, s.size * 0.4f, true)
                .Gravity(2.5f).Rot3D().Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks).SizeOver(NrCurves.Hold).Spin3D(300f);
            SxK.Go(hv, 1.2f);
        }

        /// <summary>Now and then drops a few crumbs off one of the flying slabs.</summary>
        private void Crumbs()
        {
            // Runs at most every 0.07 s.
            if (t < crumbAt || slabs.Count == 0) return;
            crumbAt = t + 0.07f;
            // Up to four random picks; the first flying slab found sheds crumbs and the loop ends,
            // so a tick may drop none.
            for (int i = 0; i < 4; i++)
            {
                var s = slabs[UnityEngine.Random.Range(0, slabs.Count)];
                if (!s.t || s.state != 2) continue;
                var cr = SxK.Root("moon_crumbs", s.t.position);
                new NrP(cr.transform, "rocks").Life(0.8f, 1.3f).Speed(0.2f, 1f).Size(0.06f, 0.16f).Burst(3).Sphere(s.size * 0.35f, 1)
                    .Rot3D().Gravity(2.2f).Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.5f), 0.4f), NrMesh.Rocks)
                    .SizeOver(NrCurves.Hold).Spin3D(200f);
                new NrP(cr.transform, "dust").Life(0.5f, 0.8f).Speed(0.2f, 0.8f).Size(0.2f, 0.4f).Burst(2).Sphere(s.size * 0.3f, 1)
                    .Rot3D().Gravity(0.3f).Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.2f, 0, 0);
                SxK.Go(cr, 1.4f);
                return;
            }
        }

        /// <summary>Keeps the ball hovering over its point, rising as it grows, and once it is
        /// packed lets it shed rock and dust.</summary>
        private void Hang()
        {
            // Wobble grows from 0.02 to 0.14 as the ball packs.
            float wobble = 0.02f + 0.12f * packed;
            // The hover point rises as the ball grows, keeping its bottom at least 1 unit above
            // the ground.
            var goal = HangPoint(radius);
            // Eases toward that point at a rate of 4 per second.
            hangAt = Vector3.Lerp(hangAt, goal, 1f - Mathf.Exp(-4f * Time.deltaTime));
            // Noise of about ±0.5 per axis, times 2 × wobble, gives an offset of up to about
            // ±wobble.
            Moon.position = hangAt + Noise(t * 9f, 0.37f) * 2f * wobble;
            // Created once, when 98% of the slabs are stuck, and it then follows the ball.
            if (packed >= 0.98f && !crumble)
            {
                crumble = SxK.Root("moon_crumble", Moon.position);
                crumble.AddComponent<NrFollow>().target = Moon;
                new NrP(crumble.transform, "rocks").Loop(20f).Rate(9f).Life(1.2f, 1.8f).Speed(0, 0.6f).Size(0.15f, 0.42f)
                    .Hemi(radius * 0.85f, 1).ShapeRot(new Vector3(90, 0, 0)).Rot3D().Gravity(2.4f)
                    .Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.5f), 0.4f), NrMesh.Rocks)
                    .SizeOver(NrCurves.Hold).Spin3D(160f);
                new NrP(crumble.transform, "dust").Loop(20f).Rate(5f).Life(0.8f, 1.2f).Speed(0, 0.5f).Size(0.4f, 0.8f)
                    .Hemi(radius * 0.8f, 1).ShapeRot(new Vector3(90, 0, 0)).Rot3D().Gravity(0.4f)
                    .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.2f, 0, 0);
                // It lives long enough to cover the automatic launch.
                SxK.Go(crumble, 30f);
            }
        }
    }
}
