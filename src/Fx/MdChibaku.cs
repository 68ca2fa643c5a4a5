// jjk_chibaku.cs — JJK “Chibaku Tensei”. After the cast the ground tears
// open in rock slabs that are pulled up out of the pit. The core rises to
// hang over the arena and grows as the slabs pack onto it while dust
// streams climb off the rim, then it drops onto a target point.
// The slabs are real geometry — closed prisms wearing the local ground
// colour on top and a rock colour on the sides.
//
// Requires MdK, MdBuild, MdChunk, MdMesh, CraterHole, Craters, GroundColor,
// NrK, NrMat, NrMesh, NrFx, NrCurves, NrCrater, NrFollow, NrUltimate,
// NrTones, NrTex, MdTones, FxUtil.

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using NR.Abilities;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace NR.Fx
{
    // Usage: MdChibaku.Cast(ground, radius, sky) → component; .Slot(i, count)
    // is where members hang while it grows; .Drop(ground, onLand) brings it
    // down — the rock bursts and onLand fires.
    public class MdChibaku : MonoBehaviour
    {
        public Transform Moon { get; private set; }
        // Current (grown) radius in world units.
        public float MoonRadius { get; private set; }
        // Phase lengths (readable from character attack code).
        public const float RiseTime = 0.6f;   // pull begins
        public const float GatherTime = 3.8f; // latest time a slab may still arrive
        public const float FallSeconds = 1.0f; // drop
        private const float TearTime = 0.25f;
        private const float LiftTime = 0.3f;
        private const float HitAt = 0.95f;
        private const float SlotDepth = 0.3f;

        private static readonly NrTone Earth = new NrTone("F6EEDA", "E0D8BF", "9E9070", 1f);

        /// <summary>
        /// Creates a host object and starts the effect on it. The radius is clamped to 2.5–12, so
        /// 20 becomes 12, and the cast start defaults to one unit above the ground point. Setup
        /// runs at once, so the rise begins on the next Update with the timer t counted from zero.
        /// </summary>
        public static MdChibaku Cast(Vector3 ground, float radius, Vector3 sky, Vector3? from = null)
        {
            var go = new GameObject("JJK_md_chibaku");
            // Ignore Raycast is Unity's built-in layer that default-mask raycasts skip; the
            // hanging rock copies this layer in Setup.
            go.layer = LayerMask.NameToLayer("Ignore Raycast");
            var c = go.AddComponent<MdChibaku>();
            c.Setup(ground, Mathf.Clamp(radius, 2.5f, 12f), sky, from ?? ground + Vector3.up);
            return c;
        }

        // Hanging point for member i of count.
        private readonly Dictionary<int, Vector3[]> slotDirs = new Dictionary<int, Vector3[]>();
        /// <summary>
        /// The count is floored at 1, and the largest count ever asked for is kept in bodies, which
        /// enlarges FinalRadius. Directions are cached per count, so a given member keeps the same
        /// slot for as long as the count is unchanged.
        /// </summary>
        public Vector3 Slot(int i, int count)
        {
            count = Mathf.Max(1, count);
            if (count > bodies) bodies = count;
            if (!slotDirs.TryGetValue(count, out var dirs)) slotDirs[count] = dirs = MakeSlots(count);
            // The double modulo wraps any index into range, including negative ones: i = -1 with
            // count = 4 gives ((-1 % 4) + 4) % 4 = 3.
            Vector3 dir = dirs[((i % count) + count) % count];
            // After landing there is only the rock: keep attacks aimed at it.
            Vector3 home = phase >= 3 || !Moon ? landC : Moon.position;
            // Once the rock has landed (phase 3) or is gone, the pose saved at impact stands in
            // for the rock.
            Quaternion rot = phase >= 3 || !Moon ? landRot : Moon.rotation;
            // While the rock is still rising, the slot is centred on its destination rather than
            // on its moving position, though it still uses the rock's current rotation.
            if (phase == 0 && Moon) home = sky;
            // The distance has a floor of 1.2: early on, a MoonRadius of 0.32 gives 0.88 × 0.32 −
            // 0.3 < 0, so 1.2 is used; at MoonRadius 5 the distance is 4.1.
            return home + rot * dir * Mathf.Max(1.2f, 0.88f * MoonRadius - 0.3f);
        }

        // Radius the rock grows toward, a little larger with more members.
        private float FinalRadius => Mathf.Clamp(HitAt * R + 0.2f * Mathf.Min(bodies, 10), 2.4f, 13f);

        // Fibonacci upper sphere — deterministic, never under the ground.
        private Vector3[] MakeSlots(int n)
        {
            var dirs = new Vector3[n];
            // The slot heights are spaced between the sines of −15° and 55°, so slots run from a
            // little below the rock's equator up to 55° above it.
            float sinLo = Mathf.Sin(-15f * Mathf.Deg2Rad), sinHi = Mathf.Sin(55f * Mathf.Deg2Rad);
            for (int i = 0; i < n; i++)
            {
                // Heights are spaced evenly in sine, which gives each slot an equal band of sphere
                // area; with n = 2 they sit at fractions 0.25 and 0.75 of the range. A single
                // member gets a fixed height of 0.34.
                float sy = n == 1 ? 0.34f : Mathf.Lerp(sinLo, sinHi, (i + 0.5f) / n);
                // 2.39996 rad is the golden angle. slotSeed turns the whole spiral per cast, while
                // a repeated count within one cast gives the same layout.
                float phi = slotSeed + i * 2.39996f;
                // cr is the horizontal radius that keeps each direction at unit length.
                float cr = Mathf.Sqrt(1f - sy * sy);
                dirs[i] = new Vector3(Mathf.Cos(phi) * cr, sy, Mathf.Sin(phi) * cr);
            }
            return dirs;
        }

        // ----- internals ------------------------------------------------
        private Vector3 ground, sky, from, groundN = Vector3.up;
        /// <summary>
        /// fallFrom is the rock position when Drop is called, dropAt is the snapped landing point,
        /// and landC is the rock position at impact that Slot uses after landing.
        /// </summary>
        private Vector3 fallFrom, dropAt, landC;
        private Quaternion landRot = Quaternion.identity;
        /// <summary>
        /// R is the clamped cast radius. q is an effect scale that never drops below 1 (R = 10.5
        /// gives 1.5). t counts seconds since creation, packed is the fraction of slabs stuck, and
        /// volAll is the total slab volume, summed once in Pulse.
        /// </summary>
        private float R, q = 1f, t, packed, volAll;
        private readonly List<Slab> slabs = new List<Slab>();
        /// <summary>
        /// phase runs 0 (rising), 1 (pulling and hanging), 2 (falling), 3 (landed). stuck is
        /// recounted by each Pull, and landFrames counts the frames since impact.
        /// </summary>
        private int phase, bodies, stuck, landFrames;
        /// <summary>
        /// A landAt of −1 means no release is pending. spin is the rock's turn rate around world
        /// up, in degrees per second.
        /// </summary>
        private float fallT, rumble, landAt = -1f, spin = 8f;
        private float crumbAt, slotSeed;
        /// <summary>
        /// If nothing calls Drop first, the rock drops on its own once t passes this value while in
        /// phase 1, and no landing callback is run.
        /// </summary>
        private float autoDrop = 14f;
        /// <summary>
        /// falling is set once the lift part of the drop ends; pressed is set once the pre-impact
        /// dust has been spawned.
        /// </summary>
        private bool falling, pressed;
        private GameObject core, pit, streams, crumble;
        private TrailRenderer trail;
        private Transform rockBody;
        private Color earth;
        private Material topMat, sideMat, moonTop, moonSide, moonDark;
        private System.Action onLand;

        /// <summary>
        /// A slab's state runs 0 (waiting), 1 (heaving), 2 (rising), 3 (stuck). dir is a rock-local
        /// direction and k is the fraction of the radius the slab sits at. side is the horizontal
        /// sway axis, and stickRot is the slab's rock-local rotation once it is stuck.
        /// </summary>
        private class Slab
        {
            public Transform t;
            public Mesh mesh;
            public Vector3 home, p0, spin, dir, side;
            public Quaternion homeRot, stickRot;
            public float startAt, riseAt, riseDur, volume, size, seed;
            public int state;
            public float k = 1f;
            public float stuckAt = -1f;
        }

        private void Setup(Vector3 g0, float radius, Vector3 s, Vector3 f)
        {
            R = radius;
            // q stays at 1 up to R = 7 and then grows linearly, so R = 10.5 gives 1.5.
            q = Mathf.Max(1f, R / 7f);
            ground = NrK.Ground(g0, out groundN);
            sky = s;
            from = f;
            // landC starts at sky, so Slot has a point to use even if the rock disappears before
            // landing.
            landC = sky;
            slotSeed = UnityEngine.Random.value * 6.28f;
            transform.position = ground;

            var moonGo = new GameObject("moon");
            moonGo.layer = gameObject.layer;
            moonGo.transform.SetParent(transform, false);
            // The 0.22 lift matches the start point of the phase-0 lerp in Update, so the rock
            // does not jump on the first frame.
            moonGo.transform.position = from + Vector3.up * 0.22f;
            Moon = moonGo.transform;
            // The starting radius matches the core's starting scale; Pull grows it from here and
            // never shrinks it.
            MoonRadius = 0.32f;

            core = MdK.Orb("core", Moon, 1f, 0.12f);
            core.transform.localScale = Vector3.one * 0.32f;
            // A short black trail follows the core while it rises; Pulse stops it from emitting.
            var tr = trail = core.AddComponent<TrailRenderer>();
            tr.time = 0.06f; tr.widthMultiplier = 0.45f; tr.minVertexDistance = 0.1f;
            tr.widthCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0));
            tr.sharedMaterial = NrMat.Tint(MdTones.Black, 1f);
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.alignment = LineAlignment.View;

            // The ground colour is sampled over at most 8 units, even for larger casts.
            earth = GroundColor.Sample(ground, groundN, Mathf.Min(R, 8f));
            topMat = NrMat.Earth(earth, 0.38f);
            // The wall colour moves 45% toward rock and is darkened; Unity's Color × float also
            // scales alpha, so alpha is reset to 1 afterwards.
            Color side = Color.Lerp(earth, NrTones.Rock, 0.45f) * 0.8f;
            side.a = 1f;
            sideMat = NrMat.Earth(side, 0.4f);
            // The hanging rock's own materials, shared by all its meshes.
            Color moonRock = NrK.Hex("B3A693");
            moonTop = NrMat.Earth(Color.Lerp(earth, moonRock, 0.3f), RiseTime);
            moonSide = NrMat.Earth(Color.Lerp(side, moonRock, 0.3f), RiseTime);
            Color moonDeep = Color.Lerp(side, NrTones.Rock, 0.35f) * 0.85f;
            moonDeep.a = 1f;
            moonDark = NrMat.Earth(Color.Lerp(moonDeep, moonRock, 0.25f), 0.58f);

            // Formation cue where the cast begins.
            var kick = NrK.Root("chibaku_launch", from, Quaternion.identity);
            new NrP(kick.transform, "star").Life(0.08f, 0.08f).Size(1.2f, 1.2f).Burst(1)
                .Point().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2f)).Color(MdTones.Purple.core);
            NrK.Go(kick, 0.7f);
        }

        // ----- the pull --------------------------------------------------

        private void Update()
        {
            float dt = Time.deltaTime;
            // Every schedule in the effect (slab starts, rise times, auto-drop, crumbs) is
            // measured against this one timer.
            t += dt;
            // Never leave one arena-wide: battle passed → it goes away.
            if (!NR.Abilities.NRAbility.InBattle && t > 1f)
            { Destroy(gameObject); return; }
            switch (phase)
            {
                case 0: // rising
                {
                    // The rise takes RiseTime (0.6 s): the rock eases from the cast point to sky,
                    // and the core grows from 0.32 to 1.
                    float p = Mathf.Clamp01(t / RiseTime);
                    Moon.position = Vector3.Lerp(from + Vector3.up * 0.22f, sky, MdK.EaseOut(p));
                    if (core) core.transform.localScale = Vector3.one * Mathf.Lerp(0.32f, 1f, MdK.EaseOut(p));
                    // Pulse runs exactly once: Update switches to phase 1 at the same moment, and
                    // Drop only calls Pulse while the phase is still 0.
                    if (p >= 1f) { phase = 1; Pulse(); }
                    break;
                }
                case 1:
                    Pull(dt); Hang();
                    // The automatic drop lands on the original ground point and has no callback.
                    if (t > autoDrop) Drop(ground, null);
                    break;
                case 2:
                    // Pull keeps running while the rock falls, so slabs still in flight aim at its
                    // current position and follow it down.
                    Pull(dt); // slabs chase us all the way down
                    Fall(dt);
                    break;
                case 3: // landed; give the crater FXs a few frames
                    landFrames++;
                    // The release waits for at least three frames and 0.05 s after impact, and
                    // then happens only once, because landAt is reset.
                    if (landAt >= 0f && landFrames >= 3 && t - landAt >= 0.05f) { landAt = -1f; Release(); }
                    break;
            }
            if (phase <= 2 && Moon)
            {
                Moon.Rotate(Vector3.up, spin * dt, Space.World);
                // The body only shows once slabs stick: none stuck gives scale 0, one gives a
                // third of MoonRadius, and three or more give the full MoonRadius.
                if (rockBody) rockBody.localScale = Vector3.one * MoonRadius * Mathf.Clamp01(stuck / 3f);
            }
        }

        // The big reveal: ring the pit, gather the slabs, send dust skyward.
        private void Pulse()
        {
            if (trail) trail.emitting = false;
            var airRing = NrK.Root("chibaku_pulse", sky, Quaternion.identity);
            new NrP(airRing.transform, "star").Life(0.09f, 0.09f).Size(3f, 3f).Burst(1)
                .Point().Roll().Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 2.2f)).Color(MdTones.Purple.core);
            NrK.Go(airRing, 1f);
            NrK.Shake(sky, 6f);
            Ring();
            BuildSlabs();
            // volAll has to be summed after BuildSlabs and before any Pull, which divides the held
            // volume by it.
            foreach (var s in slabs) volAll += s.volume;
            BuildMoonRock();
            Streams();
        }

        /// <summary>
        /// Uses the same slow-then-fast cubic as the slab rise, stretched over t from 1.0 to 3.6;
        /// for example t = 2.3 gives u = 0.5 and a result of 0.075 + 0.85 × 0.125 ≈ 0.18.
        /// </summary>
        public static float Lift(float t)
        {
            float u = Mathf.Clamp01((t - 1.0f) / 2.6f);
            return 0.15f * u + 0.85f * u * u * u;
        }

        // The ground tears open: a ring of crevice arcs around the blast
        // footprint, with dust jets along it.
        private void Ring()
        {
            var bg = new GameObject("JJK_md_chibaku_ring");
            bg.transform.SetPositionAndRotation(ground,
                Quaternion.FromToRotation(Vector3.up, groundN));
            // The sun direction is converted into the ring's tilted local space for crevice
            // shading.
            Vector3 sunL = bg.transform.InverseTransformDirection(Craters.SunDir);
            Color rock = Color.Lerp(earth, new Color(0.36f, 0.31f, 0.27f), 0.35f);
            var pits = new List<GameObject>();
            // The five arcs each cover 75–95% of their own 72° sector, which leaves uneven gaps
            // between them.
            int n = 5;
            float offset = UnityEngine.Random.value * 6.28f;
            for (int k = 0; k < n; k++)
            {
                var ring = new List<Vector3>();
                float a0 = offset + k * Mathf.PI * 2f / n;
                float a1 = a0 + Mathf.PI * 2f / n * UnityEngine.Random.Range(0.75f, 0.95f);
                for (int i = 0; i <= 14; i++)
                {
                    float a = Mathf.Lerp(a0, a1, i / 14f);
                    // Each rim point sits at 1.03R ± 4%, so the tear runs just outside the slab
                    // field.
                    float r = R * (1.03f + UnityEngine.Random.Range(-0.04f, 0.04f));
                    ring.Add(new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                }
                // The crevice half-width grows with R: R = 5 gives 0.2, and it is clamped to
                // 0.12–0.35.
                float half = Mathf.Clamp(0.1f + R * 0.02f, 0.12f, 0.35f);
                var pit = CraterHole.Crevice(bg.transform, ring, half, half * 0.4f,
                    half * 2.6f, rock, sunL, 0.2f, true);
                // An arc that returns no object is left out of the layer pass below.
                if (pit) pits.Add(pit);
            }
            FxUtil.SetLayer(bg);
            foreach (var pit in pits) CraterHole.SetInsideLayer(pit);
            // The ring sinks away over 40 s, independently of this component's lifetime.
            bg.AddComponent<Craters.SinkAway>().life = 40f;
            NrCrater.Keep(bg);

            // Pale dust jets shooting up along the torn rim.
            var dustGo = NrK.Root("chibaku_ringdust", ground, Quaternion.FromToRotation(Vector3.up, groundN));
            // The jet count grows with the radius: R = 6 gives 20 + 18 = 38 puffs.
            new NrP(dustGo.transform, "jets").Life(RiseTime, 1f).Speed(2f, 5f).Size(0.4f * q, 0.8f * q)
                .Burst(Mathf.RoundToInt(20f + 3f * R))
                .Circle(R * 1.03f, 0f, true, 360f).At(Vector3.up * 0.2f).Rot3D().Vel(Vector3.up * 5f)
                .Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
                .SizeOver(NrCurves.C(new float[] { 0f, 0.3f, 0.15f, 1f, 0.5f, 0.75f, 1f, 0f }))
                .Drag(0.12f).Spin3D(30f);
            NrFx.Pebbles(dustGo.transform, 12, 7f, 0.16f); // dark grit knocked off the cut
            NrK.Go(dustGo, 2f);
        }

        // ----- the slabs (real geometry: top + bottom + perimeter walls) --

        private void BuildSlabs()
        {
            // P turns an angle and radius into a point on the pit plane.
            Vector3 P(float a, float cw) => new Vector3(Mathf.Cos(a) * cw, 0f, Mathf.Sin(a) * cw);
            // One seeded generator drives the slab cutting, the pit outline and the timing jitter.
            System.Random rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            float Rnd(float a, float ca) => a + (float)rng.NextDouble() * (ca - a);

            // K is the number of slab rings: R = 6 gives round(3.53) = 4, and R = 2.5 gives
            // round(1.47) = 1, which is raised to the minimum of 2.
            int K = Mathf.Clamp(Mathf.RoundToInt(R / 1.7f), 2, 6);
            // Bound gives the radius of ring boundary co at angle a: 0 at the centre and about R
            // at the rim. The (co/K)^0.9 spacing widens the inner rings slightly. The rim wobbles
            // with two sines, and inner boundaries use a single sine with 2+co lobes. With R = 6,
            // K = 4, co = 2 it gives 6 × 0.5^0.9 ≈ 3.2 before wobble.
            float Bound(int co, float a)
            {
                if (co == 0) return 0f;
                float ho = Mathf.Pow((float)co / K, 0.9f);
                float n = co == K ? 0.06f * Mathf.Sin(a * 5f + 1.3f) + 0.04f * Mathf.Sin(a * 11f)
                                  : 0.07f * Mathf.Sin(a * (2 + co) + co);
                return R * ho * (1f + n);
            }
            // This rotation tilts to the ground normal plus a random yaw; the pit and every slab's
            // rest pose share it.
            Quaternion terrainRot = Quaternion.FromToRotation(Vector3.up, groundN)
                                    * Quaternion.AngleAxis(Rnd(0f, 360f), Vector3.up);
            pit = new GameObject("JJK_md_chibaku_pit");
            pit.transform.SetPositionAndRotation(ground, terrainRot);
            var pitOutline = new CraterHole.Outline(R * 0.88f, rng, RiseTime);
            GameObject pitCrevice = null;
            // Make room among older craters first.
            if (Craters.MakeRoom(ground, R * 0.88f))
                try
                {
                    pitCrevice = CraterHole.Build(pit.transform, pitOutline,
                        0.9f + 0.12f * R, earth,
                        pit.transform.InverseTransformDirection(Craters.SunDir), rng, false);
                }
                catch (Exception ex) { NRPlugin.Log.LogWarning("chibaku pit: " + ex.Message); }
            FxUtil.SetLayer(pit);
            // pitCrevice is still null here if the build was skipped or failed.
            CraterHole.SetInsideLayer(pitCrevice);
            pit.AddComponent<Craters.SinkAway>().life = 60f;
            Craters.Track(pit, R * 0.88f);

            // The pit floor is cut into slabs ring by ring: a few wedges in
            // the centre, more pieces in each outer row.
            float e = Mathf.Clamp(0.3f + 0.05f * R, 0.35f, HitAt); // slab thickness
            for (int row = 0; row < K; row++)
            {
                // The average of the two boundaries, taken at angle 0, stands in for the ring's
                // mid radius when estimating its circumference.
                float avg = (Bound(row, 0f) + Bound(row + 1, 0f)) * 0.5f;
                // The centre row gets 3 or 4 wedges, since the integer Random.Range excludes its
                // maximum. Outer rows divide the circumference into pieces 1.5–2.1 × q long,
                // clamped to 5–26: with R = 6, row 1 has an average radius of about 2.5, a
                // circumference of about 15.5, and so about 9 pieces.
                int oven = row == 0 ? UnityEngine.Random.Range(3, 5)
                    : Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * 2f * avg / (Rnd(1.5f, 2.1f) * q)), 5, 26);
                float step = Mathf.PI * 2f / oven;
                float off = Rnd(0f, 6.28f);
                float[] tA = new float[oven + 1];
                float[] bA = new float[oven + 1];
                for (int k = 0; k <= oven; k++)
                {
                    // The first and last cut lines are not jittered, so the closing seam stays
                    // exact.
                    float jit = k > 0 && k < oven ? Rnd(-0.3f, 0.3f) * step : 0f; // drift the cut lines
                    float agap = off + k * step + jit;
                    tA[k] = agap;
                    // The outer end of each cut is shifted up to ±0.2 of a step, so the cut lines
                    // slant instead of pointing at the centre.
                    bA[k] = agap + Rnd(-0.2f, 0.2f) * step;
                }
                // The final cut is the first one moved by a full turn, so the last slab in the row
                // shares its edge exactly with the first.
                tA[oven] = tA[0] + 2f * Mathf.PI; // hard seal: zero cracks where the ring closes
                bA[oven] = bA[0] + 2f * Mathf.PI;
                for (int i = 0; i < oven; i++)
                {
                    var top = new List<Vector3>();
                    // Inner edge: along the inner bound, or a single point
                    // near the centre for the central wedges.
                    if (row == 0) top.Add(P((tA[i] + tA[i + 1]) * 0.5f, R * 0.02f));
                    else { top.Add(P(tA[i], Bound(row, tA[i]))); top.Add(P(tA[i + 1], Bound(row, tA[i + 1]))); }
                    top.Add(P(bA[i + 1], Bound(row + 1, bA[i + 1])));
                    // About 60% of slabs get an extra outer vertex, pushed out or pulled in by a
                    // factor between HitAt and 1.04, which bulges or dents that edge.
                    if (rng.NextDouble() < 0.6)
                    {
                        float am = (bA[i] + bA[i + 1]) * 0.5f;
                        top.Add(P(am, Bound(row + 1, am) * Rnd(HitAt, 1.04f)));
                    }
                    top.Add(P(bA[i], Bound(row + 1, bA[i])));
                    // The points above run counter-clockwise from above; SlabMesh relies on the
                    // reversed, clockwise order to face the top upward.
                    top.Reverse(); // clockwise from above

                    Vector3 cen = Vector3.zero;
                    foreach (var v in top) cen += v;
                    cen /= top.Count;
                    // Each vertex moves 0.05–0.11 toward the vertex average to open a crack
                    // between neighbours; vertices closer than 1.5 × that distance stay put, so a
                    // small slab is not turned inside out.
                    float thick = Rnd(0.05f, 0.11f);
                    for (int k = 0; k < top.Count; k++)
                    {
                        Vector3 v = top[k] - cen;
                        float len = v.magnitude;
                        if (len > thick * 1.5f) top[k] -= (v / len) * thick;
                    }
                    // The top area is summed as a fan of triangles from vertex 0, then used for
                    // the slab's volume and size.
                    float area = 0f;
                    for (int k = 1; k + 1 < top.Count; k++)
                        area += Vector3.Cross(top[k] - top[0], top[k + 1] - top[0]).magnitude * 0.5f;
                    float thickD = e * Rnd(0.75f, 1.30f);
                    var local = new List<Vector3>();
                    // Vertices are recentred on the slab's own origin and raised 0.03, so the top
                    // sits just above the pit plane.
                    foreach (var v in top) local.Add(v - cen + Vector3.up * 0.03f);
                    Mesh mesh = SlabMesh(local, thickD, "chibaku_slab");
                    // The material order matches SlabMesh: submesh 0 is the top, submesh 1 the
                    // bottom and walls.
                    var sgo = MdK.Obj("JJK_md_chibaku_slab", null, mesh, new[] { topMat, sideMat });
                    sgo.GetComponent<MeshRenderer>().receiveShadows = true;
                    Vector3 home = pit.transform.TransformPoint(cen);
                    sgo.transform.SetPositionAndRotation(home, terrainRot);
                    // The mesh is registered with the object here; Burst clears the owner's mesh
                    // field before passing the mesh to the thrown chunk.
                    MdK.Own(sgo, mesh);
                    // Start times grow outward: dist runs from 0 at the centre to about 1 at the
                    // rim, so central slabs start 0.15–0.4 s after the pulse and rim slabs
                    // 1.35–1.6 s after it.
                    float dist = cen.magnitude / R;
                    slabs.Add(new Slab
                    {
                        t = sgo.transform, mesh = mesh,
                        home = home,
                        homeRot = terrainRot,
                        volume = area * thickD,
                        size = Mathf.Sqrt(area),
                        startAt = t + 0.15f + dist * 1.2f + Rnd(0f, 0.25f),
                        seed = Rnd(0f, 10f),
                        spin = UnityEngine.Random.onUnitSphere * Rnd(60f, 160f),
                    });
                }
            }
        }

        // Closed prism over a clockwise (seen from above) top loop, its
        // bottom one thickness lower. Top is submesh 0, bottom and walls 1.
        private static Mesh SlabMesh(List<Vector3> top, float thick, string name)
        {
            var b = new MdBuild { ambient = 1f, direct = 0f };
            // The top and bottom fans use opposite vertex orders so that they face opposite ways.
            for (int k = 1; k + 1 < top.Count; k++)
                b.Tri(top[0], top[k + 1], top[k], Color.white, 0, false);
            Vector3 d = Vector3.down * thick;
            for (int k = 1; k + 1 < top.Count; k++)
                b.Tri(top[0] + d, top[k] + d, top[k + 1] + d, Color.white, 1, false);
            for (int i = 0; i < top.Count; i++)
            {
                // j wraps back to 0, so a wall closes the loop between the last vertex and the
                // first.
                int j = (i + 1) % top.Count;
                b.Quad(top[i], top[j], top[j] + d, top[i] + d, Color.white, 1, false);
            }
            return b.Make(name);
        }

        // Rough 4–6 sided loop of about the given size, clockwise from above.
        private static List<Vector3> Outline(System.Random rng, float size)
        {
            // System.Random.Next excludes its upper bound, so the loop has 4, 5 or 6 corners.
            int n = rng.Next(4, 7);
            var pts = new List<Vector3>();
            float off = (float)rng.NextDouble() * 6.28f;
            for (int i = 0; i < n; i++)
            {
                // Angles step backward around the circle with ±0.3 rad of jitter; radii range from
                // 0.35 to 0.5 of the size.
                float a = off - i * Mathf.PI * 2f / n + ((float)rng.NextDouble() - 0.5f) * 0.6f;
                float r = size * 0.5f * (0.7f + 0.3f * (float)rng.NextDouble());
                pts.Add(new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            }
            // Angles decrease here, so reversing gives the same winding as the slab tops, which is
            // the order that SlabMesh expects.
            pts.Reverse();
            return pts;
        }

        // The body the slabs pack onto: a lumpy icosphere covered in tilted
        // rock plates, scaled up as slabs stick.
        private void BuildMoonRock()
        {
            System.Random rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            float Rnd(float lo, float hi) => lo + (float)rng.NextDouble() * (hi - lo);
            var build = new MdBuild { ambient = 1f, direct = 0f };
            // The icosphere's vertices are shared through the index list, so scaling each vertex
            // once keeps the lumpy surface closed.
            MdMesh.Ico(2, out List<Vector3> verts, out List<int> tris);
            for (int i = 0; i < verts.Count; i++)
                verts[i] = verts[i] * 0.88f * Rnd(0.94f, 1.05f);
            for (int i = 0; i < tris.Count; i += 3)
            {
                // The base faces are split about 20% top material, 52% side, and 28% dark.
                float pick = (float)rng.NextDouble();
                build.Tri(verts[tris[i]], verts[tris[i + 1]], verts[tris[i + 2]], Color.white,
                    pick < 0.2f ? 0 : pick < 0.72f ? 1 : 2, false);
            }
            for (int j = 0; j < 90; j++)
            {
                // The 90 plate centres lie on a Fibonacci sphere: heights are evenly spaced from
                // top to bottom, with golden-angle turns jittered ±0.25 rad.
                float y = 1f - 2f * (j + 0.5f) / 90f;
                float cr = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                float phi = j * 2.39996f + Rnd(-0.25f, 0.25f);
                Vector3 nrm = new Vector3(Mathf.Cos(phi) * cr, y, Mathf.Sin(phi) * cr).normalized;
                // The cross product switches from world up to world right near the poles, so the
                // tangent never collapses to zero.
                Vector3 tan = Vector3.Cross(nrm, Mathf.Abs(nrm.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                // Each plate leans 15–50° away from the surface normal, toward a random tangent
                // direction.
                Vector3 tilt = Quaternion.AngleAxis(Rnd(15f, 50f), Quaternion.AngleAxis(Rnd(0f, 360f), nrm) * tan) * nrm;
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, tilt) * Quaternion.AngleAxis(Rnd(0f, 360f), Vector3.up);
                // The plates sit at 0.86–0.95 of unit radius, around the 0.88 body surface, so
                // they partly sink in or stand proud.
                Vector3 cen = nrm * Rnd(0.86f, 0.95f);
                Vector3 W(Vector3 pt) => cen + rot * pt;
                var outline = Outline(rng, Rnd(0.24f, 0.42f));
                float thick = Rnd(0.07f, 0.12f);
                var top = new List<Vector3>();
                // The top is raised half a thickness, so each plate is centred on its placement
                // point.
                foreach (var v in outline) top.Add(v + Vector3.up * thick * 0.5f);
                Vector3 d = Vector3.down * thick;
                for (int k = 1; k + 1 < top.Count; k++)
                    build.Tri(W(top[0]), W(top[k + 1]), W(top[k]), Color.white, 0, false);
                for (int k = 1; k + 1 < top.Count; k++)
                    build.Tri(W(top[0] + d), W(top[k] + d), W(top[k + 1] + d), Color.white, 1, false);
                for (int i = 0; i < top.Count; i++)
                {
                    int nx = (i + 1) % top.Count;
                    // Every third plate gets dark walls.
                    build.Quad(W(top[i]), W(top[nx]), W(top[nx] + d), W(top[i] + d), Color.white,
                        j % 3 == 0 ? 2 : 1, false);
                }
            }
            Mesh mesh = build.Make("chibaku_moon");
            var rock = MdK.Obj("rock", Moon, mesh, new[] { moonTop, moonSide, moonDark });
            MdK.Own(rock, mesh);
            // The body stays at zero scale until Update grows it with the stuck count.
            rockBody = rock.transform;
            rockBody.localRotation = UnityEngine.Random.rotation;
            rockBody.localScale = Vector3.zero;
        }

        // Rock and dust streams spiralling up from the pit toward the sky.
        private void Streams()
        {
            // Heights below 4 are treated as 4, so the streams rise at least that far even when
            // sky is low.
            float height = Mathf.Max(4f, sky.y - ground.y);
            streams = NrK.Root("chibaku_streams", ground, Quaternion.identity);
            var tr = streams.transform;
            float life = 1.3f;
            // An upward speed of height / life makes the rock bits climb the full height over
            // their roughly 1.3 s life.
            new NrP(tr, "rocks").Loop(3.4f).Rate(26f + 2f * R).Life(life * 0.9f, life).Speed(0f, 0.5f)
                .Size(0.12f * q, 0.4f * q).Circle(R * 0.85f, 1f, true, 360f).At(Vector3.up * 0.3f).Rot3D()
                .Vel(Vector3.up * (height / life)).Orbit(0f, 0.6f, 0f, -R * 0.85f / life)
                .Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.5f), 0.4f), NrMesh.Rocks)
                .SizeOver(NrCurves.C(new float[] { 0f, 0.6f, 0.1f, 1f, 0.85f, 1f, 1f, 0f }))
                .Spin3D(260f).Max(200);
            new NrP(tr, "dust").Loop(3.4f).Rate(16f + R).Life(0.9f, 1.5f).Speed(0.5f, 1.5f)
                .Size(0.5f * q, 1f * q).Circle(R * 0.8f, 1f, true, 360f).At(Vector3.up * 0.4f).Rot3D()
                .Vel(Vector3.up * 3f).Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate)
                .Drag(0.1f).Spin3D(30f).Max(120);
            new NrP(tr, "reach").Loop(3.4f).Rate(30f + 2f * R).Life(life * 1.2f, life * 1.5f).Speed(0f, 0.5f)
                .Size(0.06f * q, 0.2f * q).Circle(R * 1.8f, 0.45f, true, 360f).At(Vector3.up * 0.2f).Rot3D()
                .Vel(Vector3.up * (height / (life * 1.4f))).Orbit(0f, 0.9f, 0f, -R * 1.5f / life)
                .Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.4f), 0.4f), NrMesh.Rocks)
                .SizeOver(NrCurves.C(new float[] { 0f, 0.6f, 0.1f, 1f, 0.85f, 1f, 1f, 0f }))
                .Spin3D(300f).Max(260);
            new NrP(tr, "veil").Loop(3.4f).Rate(10f + 0.6f * R).Life(1.2f, 1.8f).Speed(0.5f, 1.5f)
                .Size(0.9f * q, 1.6f * q).Circle(R * 1.4f, 0.5f, true, 360f).At(Vector3.up * 0.4f).Rot3D()
                .Vel(Vector3.up * 4f).Orbit(0f, 0.5f, 0f, -R * 0.5f)
                .Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs).SizeOver(NrCurves.PopLate)
                .Drag(0.08f).Spin3D(30f).Max(120);
            // Drop later stops these emitters from emitting, so particles already alive finish
            // their flight.
            NrK.Go(streams, 4.6f);
        }

        // The pull: slabs wait in the pit, heave free, rise along a bent
        // path and stick to the rock, whose radius grows with the packed
        // volume.
        private void Pull(float dt)
        {
            // The rumble only fires in phase 1. While under 98% is packed, the ground shakes every
            // 0.45 s with strength rising from 3 to 7; after that, the rock shakes every 0.6 s.
            rumble -= dt;
            if (rumble <= 0f && phase == 1)
            {
                if (packed < 0.98f) { rumble = 0.45f; NrK.Shake(ground, 3f + 4f * packed); }
                else { rumble = RiseTime; NrK.Shake(Moon.position, 3f); }
            }
            float held = 0f; int n = 0;
            foreach (var s in slabs)
            {
                // Slabs whose objects are gone are skipped.
                if (!s.t) continue;
                switch (s.state)
                {
                    case 0: // waiting in the pit — its cue comes at startAt
                        if (t >= s.startAt) { s.state = 1; Heave(s); }
                        break;
                    case 1: // heaving itself clear
                        float h = (t - s.startAt) / TearTime;
                        // The slab lifts 0.24 along the ground normal and jitters about ±0.045 per
                        // axis, since Noise is centred on zero.
                        s.t.position = s.home + groundN * 0.24f * MdK.EaseOut(h)
                                       + Noise(t * 30f, s.seed) * 0.09f;
                        // While heaving, the slab tips up to 7° about its own spin axis.
                        s.t.rotation = s.homeRot * Quaternion.Euler((s.spin.normalized * 7f) * MdK.EaseOut(h));
                        if (h >= 1f) Rise(s);
                        break;
                    case 2: // rising toward its spot on the rock
                        float u = Mathf.Clamp01((t - s.riseAt) / s.riseDur);
                        // Cubic: a slow lift, then a fast finish.
                        float q = 0.15f * u + 0.85f * u * u * u;
                        // The goal is recomputed each frame from the rock's current pose, so
                        // rising slabs follow its turning and its fall.
                        Vector3 goal = Moon.position + Moon.rotation * s.dir * (MoonRadius * s.k);
                        Vector3 rp = MdK.Bezier(s.p0, Bend(s), goal, q);
                        // The sideways sway is at most 0.35; it fades in over the first quarter of
                        // the flight and out as the slab arrives.
                        rp += s.side * Mathf.Sin(t * 2.3f + s.seed * 6f) * 0.35f * (1f - q) * Mathf.Min(1f, u * 4f);
                        s.t.position = rp;
                        // The tumble speeds up from 15% to 105% of the slab's spin.
                        s.t.Rotate(s.spin * (0.15f + 0.9f * q) * dt, Space.World);
                        if (u >= 1f) Stick(s);
                        break;
                }
                // This is a separate check, so a slab that Stick marked this frame is counted in
                // the same frame.
                if (s.state == 3)
                {
                    held += s.volume; n++;
                    // Each frame the local pose moves part way toward the goal, by EaseOut(u), and
                    // compounds over 0.12 s. After that the factor is 1, so the slab keeps up
                    // exactly as MoonRadius grows.
                    float u = Mathf.Clamp01((t - s.stuckAt) / 0.12f);
                    Vector3 goal = s.dir * (MoonRadius * s.k);
                    s.t.localPosition = Vector3.Lerp(s.t.localPosition, goal,
                                                    u < 1f ? MdK.EaseOut(u) : 1f);
                    s.t.localRotation = Quaternion.Slerp(s.t.localRotation, s.stickRot,
                                                         u < 1f ? MdK.EaseOut(u) : 1f);
                }
            }
            stuck = n;
            // With no slabs, the rock counts as fully packed.
            packed = slabs.Count > 0 ? (float)n / slabs.Count : 1f;
            // The radius grows with the packed volume and never shrinks.
            float held2 = volAll > 0f ? Mathf.Clamp01(held / volAll) : 1f;
            // The radius tracks the cube root of the packed volume: half the volume gives 0.79 of
            // the way, so a FinalRadius of 7 gives 0.5 + 6.5 × 0.79 ≈ 5.66.
            float want = Mathf.Lerp(0.5f, FinalRadius, Mathf.Pow(held2, 1f / 3f));
            // Each frame closes 1 − e^(−7·dt) of the gap, about 11% at 60 fps; the Max keeps the
            // radius from ever shrinking.
            MoonRadius = Mathf.Max(MoonRadius, Mathf.Lerp(MoonRadius, want, 1f - Mathf.Exp(-7f * dt)));
            // Crumbs only fall while the rock hangs, not while it drops.
            if (phase == 1) Crumbs();
        }

        // Start a slab's flight: pick its travel time and its spot on the rock.
        private void Rise(Slab s)
        {
            s.state = 2;
            s.riseAt = t;
            // The heaved position becomes the first point of the rise curve.
            s.p0 = s.t.position;
            // Never past the schedule.
            s.riseDur = Mathf.Max(1f, Mathf.Min(UnityEngine.Random.Range(1.6f, 2.1f), GatherTime - t));
            Vector3 outA = s.p0 - Moon.position; outA.y = 0f;
            // A slab directly under the rock has no horizontal offset, so a random horizontal
            // direction is used instead.
            if (outA.sqrMagnitude < 0.01f) { var r = UnityEngine.Random.insideUnitCircle.normalized; outA = new Vector3(r.x, 0f, r.y); }
            outA.Normalize();
            s.side = Vector3.Cross(Vector3.up, outA);
            // dir mixes the slab's horizontal side with a random height of −0.92 to 0.88, keeping
            // unit length. It is stored in rock-local space, so the spot turns with the rock and
            // faces roughly where the slab came from.
            float zz = UnityEngine.Random.Range(-0.92f, 0.88f);
            s.dir = Quaternion.Inverse(Moon.rotation)
                    * (outA * Mathf.Sqrt(1f - zz * zz) + Vector3.up * zz);
            // k sinks each slab to between 90% and 100% of the radius, so the packed surface stays
            // uneven.
            s.k = UnityEngine.Random.Range(0.90f, 1f);
        }

        // Mid-point for the hang bezier: far out and over the core, and high
        // enough that the arc never digs back into the body.
        private Vector3 Bend(Slab s)
        {
            Vector3 c = Moon.position;
            Vector3 g = Moon.rotation * s.dir;                         // rock direction → world
            Vector3 hg = new Vector3(g.x, 0f, g.z);
            Vector3 away = hg.sqrMagnitude > 1e-4f ? hg.normalized : -s.side;
            float rm = FinalRadius;
            // The y of the midpoint term is zero, so the height is absolute: a core at y = 10 with
            // rm = 6 and g.y = 0.5 puts the control point at 10 + 3.45 = 13.45.
            return new Vector3((s.p0.x + c.x) * 0.5f, 0f, (s.p0.z + c.z) * 0.5f)
                   + away * (rm + 2f) + Vector3.up * (c.y + g.y * rm * 1.15f);
        }

        private void Stick(Slab s)
        {
            s.state = 3;
            s.stuckAt = t;
            Vector3 g = Moon.rotation * s.dir;
            // Whichever face of the slab is already nearer the outward direction is turned to face
            // it, so no slab flips over by more than 90°.
            Quaternion face = Quaternion.FromToRotation(s.t.up, Vector3.Dot(s.t.up, g) >= 0f ? g : -g) * s.t.rotation;
            Vector3 ax = Vector3.Cross(g, UnityEngine.Random.onUnitSphere).normalized;
            // A random tilt of 18–48° about an axis at right angles to the outward direction keeps
            // the packed slabs from lying flat.
            Quaternion want = Quaternion.AngleAxis(UnityEngine.Random.Range(18f, 48f), ax) * face;
            // The rotation is stored relative to the rock, because the slab is parented to it next
            // and Pull eases its local rotation toward this value.
            s.stickRot = Quaternion.Inverse(Moon.rotation) * want;
            // Keeping the world pose on reparenting avoids a jump; the snap to the slot comes from
            // Pull's easing.
            s.t.SetParent(Moon, true);
            // Stuck slabs wear the rock's materials.
            var mr = s.t.GetComponent<MeshRenderer>();
            if (mr) mr.sharedMaterials = new[] { moonTop, moonSide };
            Land(s.t.position, s.size);
        }

        // ----- small effects -------------------------------------------------

        // Dust and chips where a slab tears free.
        private void Heave(Slab s)
        {
            var go = NrK.Root("chibaku_heave", s.home, Quaternion.FromToRotation(Vector3.up, groundN));
            new NrP(go.transform, "dust").Life(0.5f, 0.9f).Speed(1.5f, 3.5f)
                .Size(0.25f * q, 0.5f * q).Burst(5)
                .Circle(s.size * 0.5f).Rot3D().Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate)
                .Drag(0.15f).Force(Vector3.up * 0.8f);
            new NrP(go.transform, "chips").Life(RiseTime, 1f).Speed(1.5f, 4f).Size(0.05f, 0.12f).Burst(4)
                .Cone(40f, s.size * 0.4f).Gravity(2.5f).Rot3D().Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks)
                .SizeOver(NrCurves.Hold).Spin3D(300f);
            NrK.Go(go, 1.2f);
        }

        // Stones and dust falling off rising slabs while the rock grows.
        private void Crumbs()
        {
            // Crumbs fall at most once every 0.07 s. BuildSlabs always makes at least 3 + 5 slabs,
            // so the random pick has a list to choose from.
            if (t < crumbAt) return;
            crumbAt = t + 0.07f;
            // Up to four random tries look for a slab that is still rising; the first one found
            // sheds one puff, and then the loop stops.
            for (int i = 0; i < 4; i++)
            {
                Slab s = slabs[UnityEngine.Random.Range(0, slabs.Count)];
                if (s.t && s.state == 2)
                {
                    var go = NrK.Root("chibaku_crumbs", s.t.position, Quaternion.identity);
                    new NrP(go.transform, "rocks").Life(0.8f, 1.3f).Speed(0.2f, 1f).Size(0.06f, 0.16f).Burst(3)
                        .Sphere(s.size * 0.35f).Rot3D().Gravity(2.2f)
                        .Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.5f), 0.4f), NrMesh.Rocks)
                        .SizeOver(NrCurves.Hold).Spin3D(200f);
                    new NrP(go.transform, "dust").Life(0.5f, 0.8f).Speed(0.2f, 0.8f).Size(0.2f, 0.4f).Burst(2)
                        .Sphere(s.size * 0.3f).Rot3D().Gravity(0.3f)
                        .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.2f);
                    NrK.Go(go, 1.4f);
                    break;
                }
            }
        }

        // The rock hangs over the sky point with a small wobble that grows as
        // it fills; once full it sheds a steady crumble.
        private void Hang()
        {
            float fill = 0.02f + 0.1f * packed;
            // The position is set from sky every frame, so the wobble never drifts; its reach
            // grows from about ±0.02 to ±0.12 per axis as packing fills.
            Moon.position = sky + Noise(t * 9f, 0.37f) * 2f * fill;
            // The crumble is created only once, sized to the radius at that moment; Drop stops it
            // from emitting and Burst destroys it.
            if (packed >= 0.98f && !crumble) // hanging body is full → light crumble
            {
                crumble = NrK.Root("chibaku_crumble", Moon.position, Quaternion.identity);
                crumble.AddComponent<NrFollow>().target = Moon;
                new NrP(crumble.transform, "rocks").Loop(20f).Rate(8f * q).Life(1.6f, 2.4f).Speed(0f, RiseTime)
                    .Size(0.15f * q, 0.42f * q).Hemi(MoonRadius * 0.85f).ShapeRot(new Vector3(90f, 0f, 0f)).Rot3D().Gravity(2.4f)
                    .Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.5f), 0.4f), NrMesh.Rocks).SizeOver(NrCurves.Hold)
                    .Spin3D(160f);
                new NrP(crumble.transform, "dust").Loop(20f).Rate(4f * q).Life(1f, 1.6f).Speed(0f, 0.5f).Size(0.4f * q, 0.8f * q)
                    .Hemi(MoonRadius * 0.8f).ShapeRot(new Vector3(90f, 0f, 0f)).Rot3D().Gravity(0.4f)
                    .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.2f);
            }
        }

        private static Vector3 Noise(float t, float seed)
        {
            // Three Perlin samples at offset coordinates are centred on zero, giving roughly −0.5
            // to 0.5 per axis; the same t and seed always give the same vector.
            return new Vector3(Mathf.PerlinNoise(t, seed), Mathf.PerlinNoise(seed + 3.1f, t),
                               Mathf.PerlinNoise(t + 7.7f, seed + 1.3f)) - Vector3.one * 0.5f;
        }

        // Little dust puff where a slab packs onto the rock.
        private void Land(Vector3 p, float size)
        {
            var go = NrK.Root("chibaku_pack", p, Quaternion.identity);
            new NrP(go.transform, "dust").Life(0.35f, RiseTime).Speed(1f, 2.5f).Size(0.3f * size, 0.5f * size).Burst(3)
                .Sphere(size * 0.3f).Rot3D().Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.2f);
            NrK.Go(go, 0.8f);
        }

        // ----- the drop + burst ------------------------------------------

        // Called by characters, or on its own once the hang has lasted long enough.
        public void Drop(Vector3 ground, System.Action onLand)
        {
            // Calls made while falling or after landing are ignored, so the first caller's target
            // and callback stand.
            if (phase >= 2) return;
            // A drop during the rise moves the rock to sky and builds the slabs at once; Pull
            // keeps running in phase 2, so they chase the rock down.
            if (phase == 0) { Moon.position = sky; phase = 1; Pulse(); } // drop before the pull finished
            phase = 2;
            dropAt = NrK.Ground(ground, out _);
            this.onLand = onLand;
            fallT = 0f;
            // The drop starts from wherever the hang wobble left the rock.
            fallFrom = Moon.position;
            // The rock stops turning during the lift; Fall sets the spin to 30 once the plunge
            // starts.
            spin = 0f;
            // Emission stops, but particles already alive are left to finish.
            if (streams) foreach (var ps in streams.GetComponentsInChildren<ParticleSystem>())
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (crumble) foreach (var ps in crumble.GetComponentsInChildren<ParticleSystem>())
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            var tr = NrK.Root("chibaku_fall", Moon.position, Quaternion.identity);
            tr.AddComponent<NrFollow>().target = Moon;
            new NrP(tr.transform, "falloff").Loop(1f).Rate(40f * q).Life(0.8f, 1.3f).Speed(0f, 2f)
                .Size(0.15f * q, 0.45f * q).Sphere(Mathf.Max(1f, MoonRadius)).Rot3D().Gravity(1.5f)
                .Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.5f), 0.4f), NrMesh.Rocks).SizeOver(NrCurves.Hold)
                .Spin3D(200f);
            NrK.Go(tr, 2f);
        }

        private void Fall(float dt)
        {
            fallT += dt;
            // The lift point is 0.6 + 0.12 × MoonRadius above the start, so a radius of 6 lifts
            // the rock 1.32.
            Vector3 lift = fallFrom + Vector3.up * (RiseTime + 0.12f * MoonRadius);
            // For the first 0.3 s the rock eases up to the lift point while shaking by 0.4 + 0.06
            // × MoonRadius.
            if (fallT < 0.3f) // shudder and lift, then drop
            {
                float u = fallT / 0.3f;
                Moon.position = Vector3.Lerp(fallFrom, lift, MdK.EaseOut(u))
                                + Noise(t * 25f, 2.9f) * (0.4f + 0.06f * MoonRadius);
                return;
            }
            if (!falling) { falling = true; spin = 30f; }
            // The plunge then takes 0.65 s, speeding up as u^2.2 (half way in time is about 22% of
            // the way), so the whole drop lasts 0.95 s.
            float u2 = Mathf.Clamp01((fallT - 0.3f) / 0.65f);
            // The rock's centre stops 0.55 of its radius above the landing point.
            Vector3 hov = dropAt + Vector3.up * MoonRadius * 0.55f;
            Moon.position = Vector3.Lerp(lift, hov, Mathf.Pow(u2, 2.2f));
            // The cushion dust appears once, at u2 > 0.7, about 0.755 s into the drop.
            if (!pressed && u2 > 0.7f) // ground dust pushed out just before impact
            {
                pressed = true;
                var cushion = NrK.Root("chibaku_press", dropAt, Quaternion.identity);
                MdK.Dust(cushion.transform, Vector3.up * 0.2f, MoonRadius * 0.9f,
                    16f + 1.5f * MoonRadius, 26 + Mathf.RoundToInt(2f * MoonRadius), 0.7f, 0.9f);
                NrK.Go(cushion, 1.4f);
            }
            // Burst switches to phase 3, so Update calls Fall no more.
            if (u2 >= 1f) Burst();
        }

        private static void Crater(Vector3 g, float radius)
        {
            Craters.Make(CraterKind.Fragments, g, radius, 3.5f, Vector3.down);
        }

        // ----- the rock breaks apart ----------------------------------------

        // Impact: crater, flash, dust and chips; every slab is thrown off as
        // a chunk, plus extra pieces from the body itself.
        private void Burst()
        {
            // landAt starts the release countdown in Update; landC and landRot keep the impact
            // pose for Slot, because the rock is hidden below.
            phase = 3;
            landAt = t;
            landFrames = 0;
            landC = Moon.position;
            landRot = Moon.rotation;
            Vector3 near = MdK.Ground(dropAt, out Vector3 gn);
            // Crater size is 1.6 × the radius, clamped to 6–18: a MoonRadius of 5 gives 8.
            float crSize = Mathf.Clamp(MoonRadius * 1.6f, 6f, 18f);
            Crater(near, crSize);
            var go = NrK.Root("chibaku_burst", near, Quaternion.FromToRotation(Vector3.up, gn));
            var tr = go.transform;
            // Speeds scale with the square root of the crater size: size 9 gives s = 3, so chips
            // fly at 24–54.
            float s = Mathf.Sqrt(crSize);
            new NrP(tr, "star").Life(0.09f, 0.09f).Size(1.5f * crSize, 1.5f * crSize).Burst(1).Point()
                .Roll().At(Vector3.up * MoonRadius).Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 3.2f)).Color(Color.white)
                .MaxSize(2000f);
            // Shockwave ring + dust
            MdK.GroundRing(tr, Vector3.zero, 7f * crSize, 0.55f, Earth, 1.2f);
            MdK.Dust(tr, Vector3.zero, RiseTime * crSize, 10f + 2.4f * crSize,
                Mathf.Clamp(Mathf.RoundToInt(30f + 4f * crSize), 30, 80), 1.2f, 1.6f);
            new NrP(tr, "dome").Life(1.2f, 2f).Speed(4f * s, 9f * s).Size(1f, 1.5f)
                .Burst(Mathf.RoundToInt(18f + 2f * crSize)).Hemi(crSize * 0.45f)
                .Rot3D().Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.1f)
                .Force(Vector3.up * RiseTime).Spin3D(25f);
            // Shower of rock chips: a grown core cracks apart
            new NrP(tr, "chips").Life(1.4f, 2.4f).Speed(8f * s, 18f * s).Size(0.1f * s, 0.28f * s).Burst(80)
                .Cone(55f, crSize * 0.4f).Gravity(2.5f).Rot3D()
                .Mesh(NrMat.Earth(Color.Lerp(earth, NrTones.Rock, 0.45f), 0.4f), NrMesh.Rocks).Spin3D(300f)
                .SizeOver(NrCurves.Hold).Collide(0.3f, 0.5f);
            NrK.Shake(near, 30f + crSize);
            NrK.Go(go, 3.5f);
            // Single named impact
            NrUltimate.Impact(near, crSize * 0.45f, Earth, 3);
            Vector3 bgCore = Moon.position;
            foreach (var slab in slabs)
                if (slab.t)
                {
                    // Throw each slab outward from the core.
                    Vector3 p = slab.t.position;
                    Quaternion rot = slab.t.rotation;
                    // The throw direction is horizontal, away from the core; a slab right above or
                    // below it gets a random direction.
                    Vector3 away = p - bgCore;
                    away.y = 0f;
                    if (away.sqrMagnitude < 1e-4f)
                    {
                        var d = UnityEngine.Random.insideUnitCircle.normalized;
                        away = new Vector3(d.x, 0f, d.y);
                    }
                    away.Normalize();
                    // Each slab flies 12–28 outward and 8–18 upward.
                    Vector3 dir = away * UnityEngine.Random.Range(12f, 28f)
                                  + Vector3.up * UnityEngine.Random.Range(8f, 18f);
                    var owner = slab.t.GetComponent<Craters.MeshOwner>();
                    // The mesh owner and the slab both drop the mesh before the slab object is
                    // destroyed, so the mesh passes to the thrown chunk.
                    if (owner) owner.mesh = null; // ownership handed to the chunk
                    // The chunk spawns at least 0.6 above the impact ground height, plus 0.3, so
                    // it does not start inside the crater.
                    MdChunk.ThrowMesh(Vector3.Max(p, new Vector3(p.x, near.y + RiseTime, p.z)) + Vector3.up * 0.3f,
                        rot, dir, slab.mesh, new[] { topMat, sideMat }, UnityEngine.Random.Range(10f, 15f));
                    slab.mesh = null;
                    Destroy(slab.t.gameObject);
                }
            // Clearing the list leaves OnDestroy nothing to destroy twice.
            slabs.Clear();
            var bgFr = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            // Extra chunks from the body: a MoonRadius of 5 gives 13, clamped to 8–18, spread
            // evenly around a circle with ±0.3 rad of jitter.
            int count = Mathf.Clamp(Mathf.RoundToInt(MoonRadius * 2.6f), 8, 18);
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count + UnityEngine.Random.Range(-0.3f, 0.3f);
                Vector3 o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                float size = MoonRadius * UnityEngine.Random.Range(0.24f, 0.42f);
                // Each piece is a fresh prism 24–42% of the radius across and 30–45% of that size
                // thick.
                var m = SlabMesh(Outline(bgFr, size), size * UnityEngine.Random.Range(0.30f, 0.45f), "chibaku_piece");
                Vector3 vel = o * UnityEngine.Random.Range(10f, 22f) + Vector3.up * UnityEngine.Random.Range(7f, 15f);
                Vector3 p = Moon.position + o * MoonRadius * 0.5f
                            + Vector3.up * UnityEngine.Random.Range(0f, MoonRadius * RiseTime);
                // Pieces start at least 1 above the impact ground.
                MdChunk.ThrowMesh(new Vector3(p.x, Mathf.Max(p.y, near.y + 1f), p.z), UnityEngine.Random.rotation, vel,
                    m, new[] { topMat, sideMat }, UnityEngine.Random.Range(10f, 15f));
            }
            if (crumble) Destroy(crumble);
            // The rock is hidden rather than destroyed; after this, Slot uses landC.
            Moon.gameObject.SetActive(false);
        }

        // The last frames: hand off, then go.
        private void Release()
        {
            // An exception from the landing callback is logged, so the object still gets
            // destroyed.
            try { onLand?.Invoke(); } catch (Exception e) { NRPlugin.Log.LogWarning("chibaku land: " + e.Message); }
            // Clearing the callback stops it from ever running twice.
            onLand = null;
            Destroy(gameObject, 0.25f);
        }

        private void OnDestroy()
        {
            // Only slabs not yet thrown are left in the list; the pit and ring objects are not
            // children of this object and sink away on their own timers.
            foreach (var s in slabs) if (s.t) Destroy(s.t.gameObject);
            if (streams) Destroy(streams);
            if (crumble) Destroy(crumble);
        }

    }
}
