/*
 * Builds a charge-and-blast effect from particle emitters, a short point light and a camera-facing
 * mesh of rays. Charge spawns rising debris and a closing disc and sphere under one root, then
 * calls Darken, which starts UltRunner's gather only when screen effects are on, no cutscene plays
 * and the camera is in range. Impact builds the blast emitters through Lumps, then runs Blow
 * either at once or, with a delay, through NrK.At on the Lumps root. Blow adds the light and rays,
 * shakes, and then either takes the runner for a hit stop or releases it. Exceptions in the
 * particle builders are logged as warnings and do not stop the later steps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx {
// Charge gather and boom.
public static class NrUltimate {
    /// <summary>
    /// Seconds is clamped to 0.2..8 and size to 0.5..12, so seconds 10 becomes 8 and size 0.1
    /// becomes 0.5; an exception in Gathering is only logged, so Darken still runs.
    /// </summary>
    public static void Charge(Vector3 at, float seconds, NrTone tone, float size = 1f) {
        seconds = Mathf.Clamp(seconds, 0.2f, 8f);
        float s = Mathf.Clamp(size, 0.5f, 12f);
        try { Gathering(at, seconds, tone, s); }
        catch (Exception e) { NRPlugin.Log.LogWarning("ult charge: " + e.Message); }
        Darken(at, seconds, s);
    }

    // Dim, grade, rumble under a charge.
    public static void Darken(Vector3 at, float seconds, float size = 1f) {
        Camera cam = CamUtil.Main;
        // Range grows with size: size 1 gives 90 units and size 12 gives 200, compared below as
        // squared distances so no square root is needed.
        float r = 80f + 10f * Mathf.Clamp(size, 0.5f, 12f);
        // Each of these returns before the runner is touched, so no gather starts during a
        // cutscene, with screen effects off or without a main camera.
        if (!ScreenFx.Enabled || Cutscene.Playing || !cam) return;
        if ((cam.transform.position - at).sqrMagnitude >= r * r) return;
        // Seconds is clamped again because Darken is public and can be reached without going
        // through Charge.
        UltRunner.I.Gather(Mathf.Clamp(seconds, 0.2f, 8f));
    }

    public static void Impact(Vector3 at, float size, NrTone tone, int tier,
        float delay = 0f, bool ground = true) {
        // A tier of zero or below produces nothing; higher tiers are capped at 3, so tier 5
        // behaves like tier 3.
        if (tier <= 0) return;
        tier = Mathf.Min(tier, 3);
        // Impact accepts a wider size range (0.4..30) than Charge does.
        float s = Mathf.Clamp(size, 0.4f, 30f);

        // With ground set, every later piece is placed from the point returned by NrK.Ground;
        // otherwise the given point is used as is.
        Vector3 g = ground ? NrK.Ground(at, out Vector3 up) : at;
        GameObject lumps = null;
        // lumps stays null if Lumps throws, so the check below then falls back to an immediate
        // Blow even when a delay was asked for.
        try { lumps = Lumps(g, s, tone, tier, delay, ground); }
        catch (Exception e) { NRPlugin.Log.LogWarning("ult impact: " + e.Message); }

        // The delayed Blow is scheduled on the Lumps root, so the light, rays and hit stop start
        // together with the particles that also wait for delay.
        if (delay > 0f && lumps) NrK.At(lumps, delay, () => Blow(g, s, tone, tier, ground));
        else Blow(g, s, tone, tier, ground);
    }

    // Matter lifting and a point closing in.
    private static void Gathering(Vector3 at, float seconds, NrTone tone, float s) {
        // k = sqrt(s) scales spread and rate more gently than s: s 4 gives k 2, a lift ring radius
        // of 4.8 and 13 particles per second.
        float k = Mathf.Sqrt(s);
        Vector3 g = NrK.Ground(at, out Vector3 up);
        GameObject o = NrK.Root("ult_charge", g, Quaternion.identity);
        Transform t = o.transform;

        // Loose ground lifting itself.
        new NrP(t, "lift")
            .Duration(Mathf.Max(0.2f, seconds - 0.25f))
            .Rate(5f + 4f * k)
            .Life(1.1f, 1.8f)
            .Size(0.08f * k, 0.26f * k)
            .Circle(2.4f * k, 1f, true, 360f)
            .At(Vector3.up * 0.1f, Vector3.zero)
            .Rot3D()
            .Vel(Vector3.up * (0.9f + 0.35f * k), false)
            .Mesh(NrMat.Earth(NrBoom.RockCol, 0.4f), NrMesh.Rocks)
            .SizeOver(NrCurves.Hold)
            .Spin3D(160f)
            .Noise(0.25f, 0.6f, true, 0.5f)
            .Max(120);

        // The end of the charge: a disc shrinking to its point.
        float later = Mathf.Max(0f, seconds - 0.36f);
        // Both closing pieces start 0.36 before the end of the charge and live exactly 0.36, so
        // they finish at seconds; at seconds 0.2 the delay clamps to 0 and they end at 0.36.
        new NrP(t, "close")
            .Delay(later)
            .Life(0.36f, 0.36f)
            .Size3(new Vector3(7f * s, 1f, 7f * s))
            .Burst(1, 0f)
            .Point()
            .At(Vector3.up * 0.08f, Vector3.zero)
            .Mesh(NrMat.Flat(1.8f, true), NrMesh.BandThin)
            .SizeOver(NrCurves.C(0f, 1f, 0.6f, 0.35f, 1f, 0f))
            .Steps((0f, tone.dark), (0.35f, tone.body),
                   (0.7f, tone.core), (0.88f, Color.white));

        // And a sphere closing in on the charge point.
        new NrP(t, "inhale")
            .Delay(later)
            .Life(0.36f, 0.36f)
            .Size(5f * k, 5f * k)
            .Burst(1, 0f)
            .Point()
            .At(at - g, Vector3.zero)
            .Color(tone.core)
            .Mesh(NrMat.Erode(1.8f), NrMesh.Sphere)
            .SizeOver(NrCurves.C(0f, 1f, 1f, 0f))
            .Alpha((0f, 0.22f), (0.6f, 0.45f), (1f, 0.62f));

        // The time passed to NrK.Go, seconds plus 2.2, is past the last lift spawn (seconds minus
        // 0.25) plus its longest life of 1.8.
        NrK.Go(o, seconds + 2.2f);
    }

    // Chunks flung, a ring, dust.
    private static GameObject Lumps(Vector3 g, float s, NrTone tone, int tier, float delay, bool ground) {
        float k = Mathf.Sqrt(s);
        // heat is the tier as a float; tier 3 gives a dome radius of 3.35 times s and a dome life
        // of 0.45.
        float heat = tier;
        GameObject o = NrK.Root("ult", g, Quaternion.identity);
        Transform t = o.transform;
        // On ground the blast centre sits 0.45*s above the snapped point, the same offset Blow
        // uses for the light and rays; in the air it is the point itself.
        Vector3 center = Vector3.up * (ground ? 0.45f * s : 0f);

        // The flash itself: a dome that does not move.
        float domeR = (2.3f + 0.35f * heat) * s;
        float domeLife = 0.3f + 0.05f * heat;
        new NrP(t, "dome")
            .Delay(delay).Life(domeLife, domeLife)
            .Size(domeR, domeR).Burst(1, 0f).Point()
            .At(center, Vector3.zero).Rot3D()
            .Mesh(NrMat.Flat(2.6f, true), NrMesh.Ball)
            .Steps((0f, Color.white), (0.45f, tone.core), (0.75f, tone.body))
            .SizeOver(NrCurves.C(0f, 0.72f, 0.1f, 1f, 0.45f, 0.9f, 1f, 0f))
            .Spin3D(20f);

        // White-hot shards, the bright part of the fireball.
        new NrP(t, "hot")
            .Delay(delay)
            .Life(0.5f, 0.95f)
            .Speed(14f * k, 28f * k)
            .Size(0.05f * s, 0.14f * s)
            .Burst(8 + 6 * tier, 0f)
            .Sphere(0.4f * s, 1f)
            .At(center, Vector3.zero)
            .Rot3D()
            .Mesh(NrMat.Flat(2.6f, true), NrMesh.Cube)
            .Steps((0f, Color.white), (0.2f, tone.core),
                   (0.55f, tone.body), (0.85f, tone.dark))
            .SizeOver(NrCurves.Shrink)
            .Drag(0.22f, 0f, 0f)
            .Gravity(1.2f)
            .Spin3D(400f);

        // Only ground blasts get the shock ring, dust walls, chunks, chips and the tier-3 column;
        // an air blast keeps the dome, the hot shards and, from tier 2, ash and embers.
        if (ground) {
            // One shock ring on the ground.
            float farR = (5f + 1.5f * heat) * s;
            // The ring radius grows with tier: tier 2 at s 1 gives 8.
            new NrP(t, "far")
                .Delay(delay + 0.04f)
                .Life(0.45f + 0.04f * heat, 0.45f + 0.04f * heat)
                .Size3(new Vector3(farR, 1f, farR)).Burst(1, 0f).Point()
                .At(Vector3.up * 0.05f, Vector3.zero)
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.BandThin)
                .SizeOver(NrCurves.Shock)
                .Steps((0f, Color.white), (0.3f, tone.core), (0.65f, tone.body));

            // Rings of dust, the first one a different gray.
            for (int i = 0; i < 3; i++) {
                // Each later dust ring starts higher, later, slower and with fewer pieces: for i
                // 2, k 1 and heat 3, lift is 1.35, speed is scaled by 0.56, life by 1.3, and the
                // burst is round(32*0.6) = 19.
                float lift = (0.25f + 0.55f * i) * k;
                float fade = 1f - 0.22f * i;
                float grow = 1f + 0.15f * i;
                // Appending i gives each ring's emitter its own name.
                new NrP(t, "wall" + i)
                    .Delay(delay + 0.06f + 0.04f * i)
                    .Life((1.1f + 0.15f * heat) * grow, (1.7f + 0.2f * heat) * grow)
                    .Speed(11f * k * fade, 19f * k * fade)
                    .Size((0.5f - 0.08f * i) * s, (0.95f - 0.12f * i) * s)
                    .Burst(Mathf.RoundToInt((14f + 6f * heat) * (1f - 0.2f * i)), 0f)
                    .Circle(1.2f * s, 0f, true, 360f)
                    .At(Vector3.up * lift, Vector3.zero)
                    .Rot3D()
                    .Mesh(NrMat.Dust(i == 0 ? NrBoom.DustCol : NrTones.DustPale), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate)
                    .Drag(0.32f, 0f, 0f)
                    .Force(Vector3.up * (0.6f + 0.5f * i) * k)
                    .Spin3D(35f);
            }

            // The chunks everything started from.
            new NrP(t, "cubes")
                .Delay(delay)
                .Life(1.6f, 2.4f)
                .Speed(10f * k, 22f * k)
                .Size(0.1f * s, 0.32f * s)
                .Burst(6 + 6 * tier, 0f)
                .Cone(38f, 0.5f * s, true)
                .Rot3D()
                .Mesh(NrMat.Earth(NrBoom.RockCol, 0.4f), NrMesh.Cube)
                .Gravity(2.4f)
                .SizeOver(NrCurves.Hold)
                .Spin3D(260f)
                .Collide(0.25f, 0.5f, 0f);

            // And the small ones, so it keeps crumbling after.
            new NrP(t, "chips")
                .Delay(delay + 0.02f)
                .Life(1.2f, 1.9f)
                .Speed(14f * k, 26f * k)
                .Size(0.04f * s, 0.1f * s)
                .Burst(10 + 6 * tier, 0f)
                .Cone(50f, 0.6f * s, true)
                .Rot3D()
                .Mesh(NrMat.Earth(NrTones.Dust, 0.4f), NrMesh.Cube)
                .Gravity(2.6f)
                .SizeOver(NrCurves.Hold)
                .Spin3D(500f)
                .Collide(0.3f, 0.5f, 0f);

            // Only tier 3 adds the column, its trailing smoke 0.3 after the blast and a slow cap
            // 0.55 after it, placed 2.6*s above the ground.
            if (tier >= 3) {
                // One column going up, and the smoke it draws behind it.
                new NrP(t, "column")
                    .Delay(delay + 0.1f)
                    .Life(1.1f, 1.6f)
                    .Speed(12f * k, 20f * k)
                    .Size(0.5f * s, 0.9f * s)
                    .Burst(22, 0f)
                    .Cone(6f, 0.4f * s, true)
                    .Rot3D()
                    .Mesh(NrMat.Flat(2.2f, true), NrMesh.Blobs)
                    .Steps((0f, Color.white), (0.12f, tone.core),
                           (0.38f, tone.body), (0.7f, tone.dark))
                    .SizeOver(NrCurves.Pop)
                    .Drag(0.05f, 0f, 0f)
                    .Spin3D(40f);

                new NrP(t, "column_smoke")
                    .Delay(delay + 0.3f)
                    .Life(1.8f, 2.5f)
                    .Speed(9f * k, 15f * k)
                    .Size(0.55f * s, 1f * s)
                    .Burst(18, 0f)
                    .Cone(8f, 0.55f * s, true)
                    .Rot3D()
                    .Mesh(NrMat.Earth(NrBoom.SmokeDark, 0.35f), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate)
                    .Drag(0.06f, 0f, 0f)
                    .Spin3D(25f)
                    .Noise(0.35f * k, 0.3f, true, 0.5f);

                // And a cap up top, already slow when it arrives.
                new NrP(t, "cap")
                    .Delay(delay + 0.55f)
                    .Life(1.6f, 2.3f)
                    .Speed(4f * k, 8f * k)
                    .Size(0.55f * s, 1f * s)
                    .Burst(20, 0f)
                    .Circle(0.9f * s, 0f, true, 360f)
                    .At(Vector3.up * 2.6f * s, Vector3.zero)
                    .Rot3D()
                    .Mesh(NrMat.Earth(NrBoom.SmokeMid, 0.35f), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate)
                    .Drag(0.25f, 0f, 0f)
                    .Force(Vector3.up * 1.2f * k)
                    .Spin3D(25f);
            }
        }

        // Tier 2 and up, on ground or in the air, add emitters that spawn over a span rather than
        // in one burst. Ash spawns from delay+0.6 for 1.2 seconds at 30+15*heat per second, with
        // at most 200 alive.
        if (tier >= 2) {
            // A burst of ash that brakes and then drifts down.
            new NrP(t, "ash")
                .Delay(delay + 0.6f).Duration(1.2f)
                .Rate(30f + 15f * heat)
                .Life(1.8f, 2.6f)
                .Size(0.05f * k, 0.12f * k)
                .Circle(3.5f * s, 1f, true, 360f)
                .At(Vector3.up * 2.2f * s, Vector3.zero)
                .Rot3D()
                .Vel(Vector3.down * 2.2f, false)
                .Mesh(NrMat.Earth(NrBoom.SmokeDark, 0.2f), NrMesh.Shard)
                .Spin3D(220f)
                .Noise(0.8f, 0.6f, true, 0.5f)
                .SizeOver(NrCurves.Hold)
                .Max(200);

            // Embers start earlier and lower than the ash; at tier 3 the rate is 50 per second,
            // with at most 160 alive.
            new NrP(t, "embers")
                .Delay(delay + 0.4f).Duration(1.0f)
                .Rate(20f + 10f * heat)
                .Life(1.2f, 2.0f)
                .Size(0.05f * k, 0.1f * k)
                .Circle(2.5f * s, 1f, true, 360f)
                .At(Vector3.up * 1.6f * s, Vector3.zero)
                .Vel(Vector3.down * 1.5f, false)
                .Billboard(NrMat.Cut(NrTex.Dot, 0.5f, 3f, true))
                .Color(tone.core, tone.body)
                .SizeOver(NrCurves.Flicker)
                .Noise(1f, 0.5f, true, 0.5f)
                .Max(160);
        }

        // The latest piece is ash spawned at delay+1.8 living up to 2.6, ending at delay+4.4,
        // inside the delay+4.6 given to NrK.Go. The root is returned so Impact can schedule Blow
        // on it.
        return NrK.Go(o, delay + 4.6f);
    }

    // A short, fading light for the blast.
    private static void Flare(Vector3 at, float s, NrTone tone, int tier) {
        GameObject o = NrK.Root("ult_light", at, Quaternion.identity);
        Light l = o.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = Color.Lerp(tone.core, tone.body, 0.35f);
        // Range and peak grow with tier: tier 3 at s 1 gives range 11 and peak intensity 7.5.
        l.range = (5f + 2f * tier) * s;
        l.shadows = LightShadows.None;
        l.renderMode = LightRenderMode.ForcePixel;
        float peak = 3f + 1.5f * tier;
        l.intensity = peak;
        // Each tick gets the elapsed time t. The light holds its peak for 0.05 and then falls with
        // the square of what remains over 0.6: at t 0.35, a is 0.5 and the intensity is a quarter
        // of peak.
        NrK.Driver(o).ticks.Add(t => {
            // The tick can outlive the light, so a destroyed light is skipped.
            if (!l) return;
            float a = Mathf.Clamp01((t - 0.05f) / 0.6f);
            l.intensity = peak * (1f - a) * (1f - a);
        });
        // At t 0.65, a reaches 1 and the intensity reaches zero, just before the 0.7 passed to
        // NrK.Go.
        NrK.Go(o, 0.7f);
    }

    private static void Blow(Vector3 g, float s, NrTone tone, int tier, bool ground) {
        float k = Mathf.Sqrt(s);
        // This repeats the centre offset from Lumps, so the light and rays sit at the dome's
        // centre.
        Vector3 at = g + Vector3.up * (ground ? 0.45f * s : 0f);

        // Light and rays share one try block, so an exception in Flare also skips the rays; the
        // shake and hit stop below still run.
        try { Flare(at, s, tone, tier); NrRays.Burst(at, s, tone, tier); }
        catch (Exception e) { NRPlugin.Log.LogWarning("ult blow: " + e.Message); }

        // The shake is capped at 45: tier 3 at s 30 would give about 54.
        NrK.Shake(g, Mathf.Min(45f, 12f + 5f * k + 5f * tier));

        UltRunner run = UltRunner.I;
        Camera cam = CamUtil.Main;
        // The hit-stop range grows with size and tier: tier 1 at s 1 gives 70.
        float dist = 40f + 10f * s + 20f * tier;
        bool near = cam && !Cutscene.Playing && (cam.transform.position - g).sqrMagnitude <= dist * dist;
        // Out of range, during a cutscene or without a camera, the runner is released rather than
        // taken. When Take returns false, Blow returns without a hit stop or a release.
        if (!near) { run.Release(); return; }
        if (!run.Take()) return;

        // The hold per tier is 0.07, 0.13 or 0.2.
        float held = tier == 3 ? 0.2f : tier == 2 ? 0.13f : 0.07f;
        ScreenFx.HitStop(held, 0.03f);
        // With screen effects on, the runner's Hit gets the hold and Blow returns without calling
        // Release; otherwise Release follows the hit stop at once.
        if (ScreenFx.Enabled) { run.Hit(at, tier, held); return; }
        run.Release();
    }
}

// Beams.
public class NrRays : MonoBehaviour {
    public NrRays() { }

    /// <summary>
    /// This is the world point the rays spread from; the object itself is moved toward the camera
    /// each frame.
    /// </summary>
    private Vector3 at;
    private float t;
    private float nextDraw;
    /// <summary>
    /// Incremented on each redraw, so every redraw picks a new random pattern.
    /// </summary>
    private int seed;
    private Mesh mesh;

    /// <summary>
    /// Two materials match the two submeshes that Draw writes (body, then core). Sizes come from
    /// tier and s: tier 2 at s 1 gives length 4, width 0.32, 14 rays and life 0.34.
    /// </summary>
    public static NrRays Burst(Vector3 at, float s, NrTone tone, int tier) {
        GameObject o = new GameObject("JJK_nrfx_ult_rays");
        // Layer 2 is Unity's built-in Ignore Raycast layer.
        o.layer = 2;
        o.transform.position = at;
        o.AddComponent<MeshFilter>();
        MeshRenderer r = o.AddComponent<MeshRenderer>();
        r.sharedMaterials = new[] {
            NrMat.Flat(2.4f, true),
            NrMat.Flat(4.0f, true),
        };
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        // AddComponent runs Awake right here, before the fields below are set, so Awake uses none
        // of them.
        NrRays rays = o.AddComponent<NrRays>();
        rays.at = at;
        rays.length = (2.2f + 0.9f * tier) * s;
        rays.width = (0.22f + 0.05f * tier) * s;
        rays.count = 8 + 3 * tier;
        rays.life = 0.24f + 0.05f * tier;
        rays.body = tone.body;
        return rays;
    }

    /// <summary>
    /// The mesh is marked dynamic because Draw rebuilds it up to twelve times a second.
    /// </summary>
    private void Awake() {
        mesh = new Mesh { name = "JJK_nrfx_rays" };
        mesh.MarkDynamic();
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }

    /// <summary>
    /// The mesh was created in code, so it is destroyed with the component rather than left behind.
    /// </summary>
    private void OnDestroy() {
        if (mesh) Destroy(mesh);
    }

    private void LateUpdate() {
        // Unscaled time keeps the rays' life independent of Time.timeScale.
        t += Time.unscaledDeltaTime;
        if (t >= life) { Destroy(gameObject); return; }

        Camera cam = CamUtil.Main;
        if (cam) {
            // Sit between the point and the camera, facing the camera.
            Vector3 toCam = cam.transform.position - at;
            float dist = Mathf.Max(0.1f, toCam.magnitude);
            // The mesh moves toward the camera by the smaller of 0.35 of the distance and 0.6 of
            // the length, then shrinks to keep its screen size: distance 10 and length 4 give lead
            // 2.4 and scale 0.76.
            float lead = Mathf.Min(dist * 0.35f, length * 0.6f);
            Vector3 dir = toCam / dist;
            transform.position = at + dir * lead;
            // Local forward points away from the camera, so the XY plane that Draw fills faces the
            // viewer.
            transform.rotation = Quaternion.LookRotation(-dir, cam.transform.up);
            transform.localScale = Vector3.one * ((dist - lead) / dist);
        }

        // Redrawing with a new seed twelve times a second makes the rays flicker at that rate
        // instead of every frame.
        if (t >= nextDraw) { nextDraw = t + 1f / 12f; seed += 1; Draw(); }
    }

    private void Draw() {
        v.Clear(); c.Clear(); triBody.Clear(); triCore.Clear();

        float k = t / life;
        // They lengthen over their life and thin out as they fade.
        float reach = Mathf.Lerp(0.75f, 1.15f, k);
        // Width stays full until 55% of life, then falls linearly to zero: k 0.775 gives 0.5.
        float fade = k < 0.55f ? 1f : 1f - (k - 0.55f) / 0.45f;

        // The same seed and instance give the same rays, so the pattern only changes when the seed
        // changes; a different object gets a different pattern.
        var rng = new System.Random(seed * 7919 + GetInstanceID());
        // Each ray stays in its own sector of 360/count degrees, jittered over the first 80% of
        // it, so neighbours never cross; 14 rays give sectors of about 25.7 degrees.
        float step = 360f / count;

        for (int i = 0; i < count; i++) {
            float ang = (i * step + (float)rng.NextDouble() * step * 0.8f) * Mathf.Deg2Rad;
            float len = length * reach * Mathf.Lerp(0.45f, 1f, (float)rng.NextDouble());
            float w = width * fade * Mathf.Lerp(0.6f, 1.25f, (float)rng.NextDouble());

            Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
            Vector3 side = new Vector3(-dir.y, dir.x, 0f);
            // Wedges start at 8% of their length, leaving a gap at the centre.
            float r0 = len * 0.08f;

            Wedge(dir, side, r0, len, w, body, 0f, triBody);
            // The core wedge is shorter and narrower, and its negative z places it nearer the
            // camera than the body.
            Wedge(dir, side, r0, len * 0.82f, w * 0.42f, core, -0.01f * length, triCore);
        }

        // Clear comes before setting subMeshCount and the new vertices, so stale triangle indices
        // never point past the new vertex list.
        mesh.Clear();
        mesh.subMeshCount = 2;
        mesh.SetVertices(v);
        mesh.SetColors(c);
        mesh.SetTriangles(triBody, 0);
        mesh.SetTriangles(triCore, 1);
        mesh.RecalculateBounds();
    }

    private void Wedge(Vector3 dir, Vector3 side, float r0, float len, float w, Color col,
        float z, List<int> tri) {
        // b is the index the three new vertices start at, so the triangle refers to them even as
        // the lists grow.
        int b = v.Count;
        Vector3 o = new Vector3(0f, 0f, z);
        v.Add(dir * r0 + side * (w * 0.5f) + o);
        v.Add(dir * r0 - side * (w * 0.5f) + o);
        v.Add(dir * len + o);
        // Colors are converted to linear space before being stored in the vertices.
        Color lin = col.linear;
        c.Add(lin); c.Add(lin); c.Add(lin);
        tri.Add(b); tri.Add(b + 1); tri.Add(b + 2);
    }

    /// <summary>
    /// These defaults apply only when the component is added without Burst; Burst sets length,
    /// width, count, life and body.
    /// </summary>
    public float length = 10f;
    public float width = 1f;
    public float life = 0.32f;
    public int count = 12;
    public Color core = Color.white;
    public Color body = Color.white;

    /// <summary>
    /// These scratch lists are reused by every Draw, which clears them first, so no new lists are
    /// allocated per redraw.
    /// </summary>
    private readonly List<Vector3> v = new List<Vector3>();
    private readonly List<Color> c = new List<Color>();
    private readonly List<int> triBody = new List<int>();
    private readonly List<int> triCore = new List<int>();
}
}
