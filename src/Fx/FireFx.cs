/*
 * Builds the fire effects for a projectile and its impact out of particle emitters, lights, sounds
 * and damage. Arrow puts all of its emitters and a flickering point light on an inactive
 * GameObject, then sets the layer and activates it. Explode only creates a GameObject carrying
 * FugaBlast and fills its public fields. FugaBlast's Start coroutine then plays the impact in
 * stages: a fireball with a full blast, a fire pillar 0.42 s later with a smaller blast, about
 * three seconds of repeated damage, and a final fade before the object destroys itself. Update
 * fades the light using lightPeak, which Start raises partway through.
 */
using System.Collections;
using UnityEngine;
using BepInEx;
using Landfall.TABS;

namespace NR.Fx
{
    public static class FireFx
    {
        /// <summary>
        /// Stretches the intensity factor away from 1 before passing it to FxLib.HDR: k = 2.4
        /// becomes 1 + 1.4 * 1.6 = 3.24, while k = 1 stays 1.
        /// </summary>
        static Color HDR(Color c, float k) { return FxLib.HDR(c, 1f + (k - 1f) * 1.6f); }


        // ================= FUGA ARROW (body projectile) =================
        public static GameObject Arrow(Vector3 pos, Quaternion rot, float size = 1f)
        {
            // Kept inactive while emitters, light and flicker are added, and only activated at the
            // end once everything is configured.
            var go = new GameObject("JJK_FugaArrow"); go.SetActive(false);
            go.transform.SetPositionAndRotation(pos, rot);
            var t = go.transform;
            // Core and head both sit at +0.5 * size on local z, so they lead the emitters that
            // follow.
            var a = new PSB(t, "core", FxMat.Get("glow_core.png", Blend.Additive, HDR(new Color(1f, 0.92f, 0.7f), 2.4f), true, 25))
                .Main(1f, 0.12f, 0.12f, 0f, 0f, 0.9f * size, 1.1f * size).Rate(26).Local()
                .Pos(new Vector3(0, 0f, 0.5f * size)).AlphaOverLife((0f, 0.7f), (0.5f, 1f), (1f, 0f));
            var h = new PSB(t, "head", FxMat.Get("flare_star4.png", Blend.Additive, HDR(new Color(1f, 0.8f, 0.4f), 2.2f), true, 24))
                .Main(1f, 0.1f, 0.14f, 0f, 0f, 2f * size, 2.8f * size).Rate(24).Local()
                .Rotation(-8f, 8f).Pos(new Vector3(0, 0f, 0.5f * size))
                .SizeOverLife((0f, 0.7f), (0.5f, 1f), (1f, 0.6f)).AlphaOverLife((0f, 0.6f), (0.5f, 1f), (1f, 0f));
            FxLib.Halo(t, "halo", new Color(1f, 0.42f, 0.08f), 0.45f, 20).Main(1f, 0.3f, 0.3f, 0f, 0f, 3.4f * size, 4.2f * size).Rate(10).Local().AlphaOverLife((0f, 0f), (0.4f, 0.8f), (1f, 0f));
            // Flames and wisps come from boxes stretched along local z and shifted toward negative
            // z, so they fill the space behind the core and head.
            FxLib.Fire(t, "flames", false, 0.9f, 22).Main(1f, 0.3f, 0.55f, 0f, 1.5f, 1.3f * size, 2.2f * size).Rate(7).RateDistance(1.4f).Max(160)
                .Box(new Vector3(0.3f, 0.3f, 2.4f) * size).ShapePos(new Vector3(0, 0, -1f * size))
                .Rotation(0, 360).SizeOverLife((0f, 0.6f), (1f, 1.3f)).AlphaOverLife((0f, 0f), (0.15f, 1f), (0.6f, 0.8f), (1f, 0f));
            FxLib.Fire(t, "wisps", true, 0.8f, 23).Main(1f, 0.4f, 0.8f, 0f, 2f, 1.3f * size, 2.4f * size).Rate(5).RateDistance(0.9f).Max(120)
                .Box(new Vector3(0.5f, 0.5f, 3f) * size).ShapePos(new Vector3(0, 0, -1.6f * size))
                .Rotation(0, 360).AlphaOverLife((0f, 0f), (0.2f, 0.9f), (1f, 0f));
            // The time rate is set to zero, which leaves RateDistance as the only emission setting
            // for the smoke.
            FxLib.Smoke(t, "smoke", new Color(0.85f, 0.58f, 0.45f, 0.3f), 18).Main(1f, 0.7f, 1.2f, 0f, 1f, 1.2f * size, 2.0f * size).RateDistance(0.7f).Rate(0)
                .Rotation(0, 360).SizeOverLife((0f, 0.6f), (1f, 1.6f));
            FxLib.Embers(t, "embers", 1f, 21).Main(1f, 0.5f, 1.2f, 0.5f, 3f, 0.12f * size, 0.3f * size, true, 0.2f).RateDistance(4f).Rate(16)
                .Sphere(0.4f * size, 1f).Noise(1.5f, 0.5f, 0.5f).AlphaOverLife((0f, 1f), (0.7f, 1f), (1f, 0f));
            // The light's range scales with size (16 at size 1), and shadows are off.
            var li = go.AddComponent<Light>(); li.type = LightType.Point; li.color = new Color(1f, 0.6f, 0.25f); li.range = 16f * size; li.intensity = 5f; li.shadows = LightShadows.None;
            go.AddComponent<LightFlicker>();
            FxUtil.SetLayer(go); go.SetActive(true);
            return go;
        }


        // ================= FUGA BLAST (impact) =================
        public static FugaBlast Explode(Vector3 ground, Vector3 normal, float scale, Unit owner, float damage, bool unscaled = false)
        {
            // Start does not run inside AddComponent, so the fields assigned below are already set
            // when the coroutine begins.
            var go = new GameObject("JJK_FugaBlast");
            go.transform.position = ground;
            var b = go.AddComponent<FugaBlast>();
            b.scale = scale; b.owner = owner; b.damage = damage; b.normal = normal;
            return b;
        }
    }


    public class FugaBlast : MonoBehaviour
    {
        /// <summary>
        /// The damage value feeds three stages: the first Blast at full value, the pillar Blast at
        /// 0.45 of it, and burn ticks at 0.07 each.
        /// </summary>
        public float scale = 1f; public Unit owner; public float damage = 900f; public Vector3 normal = Vector3.up;
        /// <summary>
        /// t is the time accumulated by Update, and lightPeak is the base intensity Update scales;
        /// Start sets it to 12 and later to 15.
        /// </summary>
        Light glow; float t, lightPeak;


        static Color HDR(Color c, float k) { return FxLib.HDR(c, 1f + (k - 1f) * 1.6f); }


        /// <summary>
        /// Written as an IEnumerator so Unity runs Start as a coroutine, and the yields below split
        /// the effect into timed stages.
        /// </summary>
        IEnumerator Start()
        {
            float s = scale;
            var p = transform.position;
            // R = 9 at scale 1 and sets the other radii: 4.95 for the pillar blast, 4.5 for burn
            // ticks, 7.2 for ground-fire scatter and 8.1 for the scorch.
            float R = 9f * s;
            Finale.Hold(4.8f);

            // A rotation of -90 degrees about x turns +z into +y, and 90 degrees lays the XY plane
            // flat onto XZ. up is paired with hemisphere and cone shapes, flat with circle shapes.
            Vector3 up = new Vector3(-90f, 0, 0), flat = new Vector3(90f, 0, 0);

            // ---------- FIREBALL (impact) ----------
            var fb = new GameObject("fireball"); fb.SetActive(false);
            // Parenting with worldPositionStays false leaves fb at the root's origin. Its world
            // position is still set again below, after the root moves.
            fb.transform.SetParent(transform, false);
            var fbt = fb.transform;
            new PSB(fbt, "flash", FxMat.Get("glow_core.png", Blend.Additive, HDR(new Color(1f, 0.93f, 0.75f), 3.2f), true, 30))
                .Main(0.1f, 0.14f, 0.18f, 0f, 0f, 15f * s, 17f * s, false).Burst(0f, 1, 1, 0.05f)
                .Pos(new Vector3(0, 1.5f * s, 0)).SizeOverLife((0f, 0.3f), (0.3f, 1f), (1f, 1.3f)).AlphaOverLife((0f, 1f), (1f, 0f)).MaxScreen(8f);
            // Two bursts 0.06 s apart give a double ring that grows from 2 * s to 44 * s.
            new PSB(fbt, "ringH", FxMat.Get("ring_shock.png", Blend.Alpha, new Color(1f, 0.62f, 0.3f, 0.75f), true, 8))
                .Main(0.1f, 0.6f, 0.7f, 0f, 0f, 1f, 1f, false).Burst(0f, 1, 1, 0.05f).Burst(0.06f, 1, 1, 0.05f)
                .Horizontal().Pos(new Vector3(0, 0.2f, 0)).SizeOverLife((0f, 2f * s), (1f, 44f * s)).AlphaOverLife((0f, 1f), (1f, 0f)).MaxScreen(8f);
            // The four bursts release 8 + 7 + 7 + 5 = 27 fireball particles over 0.28 s.
            FxLib.Fireball(fbt, "ball", 0.95f, 26).Main(0.5f, 1.2f, 2f, 5f * s, 14f * s, 7f * s, 11f * s, false)
                .Burst(0f, 8, 1, 0.05f).Burst(0.07f, 7, 1, 0.05f).Burst(0.16f, 7, 1, 0.05f).Burst(0.28f, 5, 1, 0.05f)
                .Hemisphere(1.8f * s).ShapeRot(up).Pos(new Vector3(0, 0.8f * s, 0))
                .Rotation(0, 360).Drag(0.45f).SizeOverLife((0f, 0.3f), (0.35f, 1f), (1f, 1.45f)).SortDistance().MaxScreen(8f);
            FxLib.Fire(fbt, "front", false, 0.92f, 27).Main(0.3f, 0.9f, 1.5f, 13f * s, 23f * s, 3.4f * s, 5.4f * s, false)
                .Burst(0f, 26, 1, 0.05f).Burst(0.08f, 22, 1, 0.05f).Burst(0.2f, 14, 1, 0.05f)
                .Circle(1.6f * s, 0.3f, 360f).ShapeRot(flat).Pivot(new Vector3(0, 0.36f, 0))
                .Rotation(-10, 10).Drag(0.3f).SizeOverLife((0f, 0.5f), (0.3f, 1f), (1f, 0.85f)).AlphaOverLife((0f, 0f), (0.1f, 1f), (0.65f, 0.9f), (1f, 0f)).MaxScreen(6f);
            FxLib.Fire(fbt, "frontWisps", true, 0.85f, 28).Main(0.3f, 1f, 1.7f, 12f * s, 24f * s, 3f * s, 5f * s, false)
                .Burst(0f, 20, 1, 0.05f).Burst(0.12f, 16, 1, 0.05f)
                .Circle(1.6f * s, 0.3f, 360f).ShapeRot(flat).Pivot(new Vector3(0, 0.3f, 0))
                .Rotation(-14, 14).Drag(0.3f).AlphaOverLife((0f, 0f), (0.15f, 0.9f), (1f, 0f)).MaxScreen(6f);
            FxLib.DustWave(fbt, "dust", new Color(0.52f, 0.43f, 0.36f, 0.75f), 6).Main(0.2f, 1.4f, 2.2f, 14f * s, 24f * s, 5f * s, 8f * s, false)
                .Burst(0f, 16, 1, 0.05f).Circle(2f * s, 0.2f, 360f).ShapeRot(flat).Pivot(new Vector3(0, 0.3f, 0)).Drag(0.3f)
                .SizeOverLife((0f, 0.6f), (1f, 1.5f)).MaxScreen(6f);
            FxLib.Halo(fbt, "glow", new Color(1f, 0.5f, 0.12f), 0.5f, 5).Main(0.1f, 0.9f, 1.1f, 0f, 0f, 20f * s, 24f * s, false)
                .Burst(0f, 2, 1, 0.05f).Pos(new Vector3(0, 2f * s, 0))
                .SizeOverLife((0f, 0.4f), (0.3f, 1f), (1f, 1.2f)).AlphaOverLife((0f, 0.9f), (1f, 0f)).MaxScreen(8f);
            FxLib.Embers(fbt, "embers", 1.15f, 29).Main(0.3f, 1.2f, 3.2f, 10f * s, 34f * s, 0.16f * s, 0.5f * s, false, 0.5f).Burst(0f, 120, 1, 0.05f)
                .Hemisphere(1.2f * s).ShapeRot(up).Drag(0.9f).Noise(1.5f, 0.4f, 0.5f).AlphaOverLife((0f, 1f), (0.7f, 1f), (1f, 0f)).Max(400);
            new PSB(fbt, "streaks", FxMat.Get("streak.png", Blend.Additive, HDR(new Color(1f, 0.75f, 0.4f), 1.8f), true, 27))
                .Main(0.1f, 0.2f, 0.4f, 30f * s, 70f * s, 0.22f * s, 0.5f * s, false).Burst(0f, 40, 1, 0.05f).Hemisphere(1f * s).ShapeRot(up)
                .Stretch(0.3f, 0.05f).Drag(2f).AlphaOverLife((0f, 1f), (1f, 0f));
            // Rocks use a lit material and a rock mesh, spin in 3D, collide, and shrink to zero
            // only in the last 15% of their life.
            new PSB(fbt, "rocks", FxMat.Lit(new Color(0.45f, 0.38f, 0.33f), null, 0.05f))
                .Main(0.1f, 2.5f, 4.5f, 9f * s, 26f * s, 0.2f * s, 0.6f * s, false, 2.2f).Burst(0f, 26, 1, 0.05f).Cone(50f, 2f * s, 1f).ShapeRot(up).Pos(new Vector3(0, 0.3f, 0))
                .MeshMode(FxMesh.Rock).StartRot3D(Vector3.zero, new Vector3(360f, 360f, 360f)).Spin3D(300f)
                .Collide(0.25f, 0.5f, 0.05f, 0.5f).SizeOverLife((0f, 1f), (0.85f, 1f), (1f, 0f));

            FxUtil.SetLayer(fb);
            fb.SetActive(true);

            // The light sits on the root object, so raising the root below also raises the light.
            glow = gameObject.AddComponent<Light>(); glow.type = LightType.Point; glow.color = new Color(1f, 0.6f, 0.26f);
            glow.range = 70f * s; glow.shadows = LightShadows.None; glow.renderMode = LightRenderMode.ForcePixel;
            lightPeak = 12f; glow.intensity = lightPeak;

            // The root, and with it the light, is lifted 2.5 * s along the surface normal. Without
            // the next line, the fireball child would move up with it instead of staying at the
            // ground point.
            transform.position = p + normal * 2.5f * s;
            fbt.position = p;

            Sfx.Explosion(p, 3f * s);
            ScreenFx.Shake(p, 12f * s);
            var cam = CamUtil.Main;
            // With no camera the distance is 999, so the flash is skipped unless 70 * s exceeds
            // that.
            float dist = cam ? Vector3.Distance(cam.transform.position, p) : 999f;
            // Flash alpha falls with distance: 0.7 at the camera and 0.45 at 35 m for s = 1, down
            // to 0.2 at the 70 * s cutoff.
            if (dist < 70f * s) ScreenFx.Flash(new Color(1f, 0.88f, 0.66f, Mathf.Lerp(0.7f, 0.2f, dist / (70f * s))), 0.03f, 0.4f);

            Craters.Spawn(p, normal, 3.4f * s, true, false, 90f, true);

            Blast(p, R, damage, 1f);
            // This delay separates the fireball from the pillar, and everything after it runs 0.42
            // s later.
            yield return new WaitForSeconds(0.42f);

            // ---------- PILLAR ----------
            var col = new GameObject("column"); col.SetActive(false);
            // The column is placed at p in world space, which undoes the root's raised offset,
            // just as was done for the fireball.
            col.transform.SetParent(transform, false); col.transform.position = p;
            var ct = col.transform;
            // At s = 1, the pillar quads range from 11.9 to 16.8 wide and from 19.2 to 28.8 tall.
            float H = 24f * s, W = 14f * s;
            FxLib.Pillar(ct, "pillar", 0.95f, 27, Blend.Alpha).Main(3f, 1.3f, 1.8f, 0f, 0f, 1f, 1f).Rate(12).Max(60)
                .Vertical().Size3D(new Vector3(W * 0.85f, H * 0.8f, 1f), new Vector3(W * 1.2f, H * 1.2f, 1f))
                .Box(new Vector3(3.4f * s, 0.1f, 3.4f * s)).ShapePos(new Vector3(0, H * 0.5f, 0)).Velocity(new Vector3(0, 1.8f * s, 0), false)
                .AlphaOverLife((0f, 0f), (0.15f, 1f), (0.7f, 0.95f), (1f, 0f)).SizeOverLife((0f, 0.7f), (0.3f, 1f), (1f, 1.12f)).SortDistance().MaxScreen(8f);
            FxLib.Pillar(ct, "pillarCore", 0.4f, 28, Blend.Additive).Main(2.8f, 1f, 1.4f, 0f, 0f, 1f, 1f).Rate(4).Max(24)
                .Vertical().Size3D(new Vector3(W * 0.5f, H * 0.9f, 1f), new Vector3(W * 0.7f, H * 1.1f, 1f))
                .ShapePos(new Vector3(0, H * 0.45f, 0)).Velocity(new Vector3(0, 3f * s, 0), false)
                .AlphaOverLife((0f, 0f), (0.2f, 1f), (1f, 0f)).MaxScreen(8f);
            FxLib.Fire(ct, "base", false, 0.9f, 29).Main(3.2f, 0.8f, 1.3f, 3f * s, 7f * s, 4.5f * s, 7.5f * s).Rate(20)
                .Circle(2.8f * s, 1f, 360f).ShapeRot(flat).Pivot(new Vector3(0, 0.36f, 0)).Velocity(new Vector3(0, 3f * s, 0), false)
                .Rotation(-10, 10).SizeOverLife((0f, 0.6f), (0.4f, 1f), (1f, 0.85f)).AlphaOverLife((0f, 0f), (0.15f, 1f), (0.7f, 0.85f), (1f, 0f)).MaxScreen(6f);
            FxLib.Fireball(ct, "risers", 0.9f, 30).Main(2.6f, 1.2f, 1.8f, 2f * s, 5f * s, 6f * s, 9f * s).Rate(5)
                .Circle(2.2f * s, 1f, 360f).ShapeRot(flat).Pos(new Vector3(0, 1.5f * s, 0)).Velocity(new Vector3(0, 13f * s, 0), false)
                .Rotation(0, 360).Drag(0.08f).SizeOverLife((0f, 0.4f), (1f, 1.5f)).MaxScreen(8f)
                .BookRange(8, 8, 0.05f, 0.56f, true).AlphaOverLife((0f, 0f), (0.12f, 0.9f), (0.6f, 0.8f), (1f, 0f));
            FxLib.Fire(ct, "wisps", true, 0.8f, 31).Main(3.4f, 1f, 1.8f, 10f * s, 20f * s, 4f * s, 8f * s).Rate(16)
                .Circle(3.2f * s, 1f, 360f).ShapeRot(flat).Pos(new Vector3(0, 1f * s, 0)).Velocity(new Vector3(0, 8f * s, 0), false)
                .Rotation(-20, 20).Noise(4f * s, 0.25f, 0.5f).AlphaOverLife((0f, 0f), (0.2f, 0.9f), (1f, 0f)).MaxScreen(6f);
            FxLib.Embers(ct, "embersUp", 1.15f, 32).Main(3.4f, 1.4f, 3.2f, 8f * s, 24f * s, 0.16f * s, 0.45f * s, true, -0.2f)
                .Rate(90).Max(500).Circle(3f * s, 1f, 360f).ShapeRot(flat).Velocity(new Vector3(0, 9f * s, 0), false)
                .Noise(4f * s, 0.35f, 0.5f).AlphaOverLife((0f, 1f), (0.7f, 1f), (1f, 0f));
            new PSB(ct, "ring2", FxMat.Get("ring_shock.png", Blend.Alpha, new Color(1f, 0.7f, 0.36f, 0.7f), true, 8))
                .Main(0.1f, 0.8f, 0.9f, 0f, 0f, 1f, 1f, false).Burst(0f, 1, 1, 0.05f).Horizontal().Pos(new Vector3(0, 0.25f, 0))
                .SizeOverLife((0f, 3f * s), (1f, 56f * s)).AlphaOverLife((0f, 1f), (1f, 0f)).MaxScreen(8f);
            // The smoke starts at H * 0.72 (17.28 at s = 1), near the top of the pillar, after a 1
            // s delay.
            FxLib.SmokeLoop(ct, "smoke", new Color(0.85f, 0.55f, 0.42f, 0.45f), 7).Main(4.6f, 2.6f, 4f, 1f * s, 2f * s, 10f * s, 15f * s).Rate(2.4f).Delay(1f)
                .Circle(1.2f * s, 1f, 360f).ShapeRot(flat).Pos(new Vector3(0, H * 0.72f, 0)).Velocity(new Vector3(0, 5f * s, 0), false)
                .Rotation(-12, 12).SizeOverLife((0f, 0.55f), (1f, 1.5f)).AlphaOverLife((0f, 0f), (0.25f, 0.9f), (1f, 0f)).MaxScreen(8f);
            FxUtil.SetLayer(col);
            col.SetActive(true);

            // Update reads lightPeak every frame, so from here the light is based on 15 instead of
            // 12.
            lightPeak = 15f;
            Sfx.Any(p, 1f, 1f, "fire_column", "Effects/WizardExplosion");
            Sfx.Play("Effects/FireArrowEffect", p, 0.9f, 0.9f, 14f, 300f, false);
            // roar stays null when no fire_loop clip exists, and the null check before FadeOut
            // covers that case.
            var roar = Sfx.Has("fire_loop") ? Sfx.Play("fire_loop", p, 0.8f, 0.9f, 14f, 280f, true) : null;

            ScreenFx.Shake(p, 9f * s);
            // The second blast hits a smaller area with weaker falloff damage and 0.6 of the push.
            Blast(p, R * 0.55f, damage * 0.45f, 0.6f);

            // The number of ground fires scales with s and is clamped: s = 1 gives 6, s = 0.5
            // gives 3 raised to 4, and s = 3 gives 18 capped at 14.
            int fl = Mathf.Clamp(Mathf.RoundToInt(6f * s), 4, 14);
            for (int i = 0; i < fl; i++)
            {
                // Each fire lands at a random point within 0.8 * R. It is grounded from 2 m above
                // and skipped if the ground height differs from p by 4 m or more.
                var off = Random.insideUnitCircle * R * 0.8f;
                var gp = Combat.Ground(p + new Vector3(off.x, 2f, off.y));
                if (Mathf.Abs(gp.y - p.y) < 4f) FxLib.Spawn("ground_fire", gp, Random.Range(0.8f, 1.5f) * Mathf.Min(1.6f, s));
            }

            // The time check happens before each wait, so a tick can land after 3 s. Ticks fall at
            // about 0.4, 0.8, … 3.2 s, eight in all, adding about 0.56 * damage.
            float burnUntil = Time.time + 3.0f;
            while (Time.time < burnUntil)
            {
                yield return new WaitForSeconds(0.4f);
                // Without an owner there is no damage, but the shake continues.
                if (owner)
                    foreach (var u in Combat.EnemiesIn(owner, p, R * 0.5f))
                        Combat.Damage(u, damage * 0.07f, Vector3.up, owner, false);
                ScreenFx.Shake(p, 2.5f * s);
            }

            // Emission stops while live particles finish their lifetimes, so the pillar fades
            // instead of vanishing.
            foreach (var e in col.GetComponentsInChildren<ParticleSystem>()) e.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (roar) Sfx.FadeOut(roar, 2.2f);
            Craters.Scorch(p, normal, R * 0.9f, 60f);

            // The 5 s wait lets the remaining particles and the sound fade before Destroy removes
            // the root and all its children.
            yield return new WaitForSeconds(5f);
            Destroy(gameObject);
        }


        void Blast(Vector3 p, float radius, float dmg, float push)
        {
            // Enemies are looked up relative to the owner, so nothing is hit without one.
            if (!owner) return;
            foreach (var e in Combat.EnemiesIn(owner, p, radius))
            {
                var d = Combat.Pos(e) - p; float dist = d.magnitude;
                // The vertical part of the direction is raised to at least a quarter of the
                // distance, so targets are always pushed upward: (8, 0, 0) becomes (8, 2, 0).
                d.y = Mathf.Max(0.25f * dist, d.y);
                // Falloff runs linearly from 1 at the centre to 0.4 at the edge of the radius; at
                // 4.5 of 9 it is 0.7.
                float f = 1f - Mathf.Clamp01(dist / radius) * 0.6f;
                Combat.Damage(e, dmg * f, d.normalized, owner, false);
                // The launch is 26 along the direction plus 11 upward, both scaled by falloff and
                // push.
                Combat.Launch(e, (d.normalized * 26f + Vector3.up * 11f) * f * push, owner, 6f, 0.8f);
            }
        }


        void Update()
        {
            t += Time.deltaTime;
            if (!glow) return;
            // The envelope is 1 for the first 0.4 s, then 0.75 until 3.2 s, then falls linearly to
            // 0 by 4.8 s, after which the light stays dark.
            float env = t < 0.4f ? 1f : (t < 3.2f ? 0.75f : Mathf.Clamp01(1f - (t - 3.2f) / 1.6f) * 0.75f);
            // Perlin noise in [0, 1] makes the flicker factor 0.8 to 1.2. For example, at t = 1
            // the intensity is between 9 and 13.5 with lightPeak 15.
            glow.intensity = lightPeak * env * (0.8f + 0.4f * Mathf.PerlinNoise(t * 11f, 0.37f));
        }
    }
}
