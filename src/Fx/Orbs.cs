/*
 * Builds the Blue, Red and Purple orb effects and two effects that follow a transform: a coloured
 * aura and a hand-held flame. Each builder creates an inactive GameObject, stacks particle layers
 * under its transform with the PSB and FxLib fluent builders, adds a point light, sets the layer
 * through FxUtil, and only then activates the object. The caller owns the returned object and ends
 * it through Release. Release stops emission, fades the light and destroys the object after a
 * delay, so effects wind down instead of vanishing.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;
using TMPro;

namespace NR.Fx
{
    /// <summary>
    /// Holds no state. Every orb size value is multiplied by the size argument, but light
    /// intensities and emission rates stay fixed.
    /// </summary>
    public static class Orbs
    {
        // ════════════════════════════════════════════════════════════════════
        // 4) ORBS — Gojo's Blue / Red / Hollow Purple
        static Color HDR(Color c, float k) { return FxLib.HDR(c, k); }

        /// <summary>
        /// Leaves the object inactive while its components and child layers are added. Their enable
        /// callbacks therefore run once, when End or the follower builders call SetActive(true),
        /// rather than partway through setup.
        /// </summary>
        static GameObject Begin(string name, Vector3 pos)
        {
            // The position is set before any child is parented, so children created with local
            // settings sit on the orb centre from the start.
            var g = new GameObject(name); g.SetActive(false); g.transform.position = pos; return g;
        }
        /// <summary>
        /// Must be the last step of each orb builder, because it is the only place the object is
        /// activated. A builder that skipped it would return an invisible object.
        /// </summary>
        static GameObject End(GameObject g, Color lightCol, float range, float intensity)
        {
            // Shadows are turned off below. Point-light shadows would render several extra shadow
            // passes for a short-lived effect.
            var l = g.AddComponent<Light>(); l.type = LightType.Point; l.color = lightCol;
            l.range = range; l.intensity = intensity; l.shadows = LightShadows.None;
            // Called before SetActive, so every child layer added earlier is already on the effect
            // layer when it first renders.
            FxUtil.SetLayer(g);
            g.SetActive(true); return g;
        }

        // BLUE ─────────────────────────────────────────────────────────────────
        public static GameObject Blue(Vector3 pos, float size = 1f)
        {
            // Blue is built in layers from the outside in. There is a wide halo and a plasma mass,
            // then a dark under-core, then an additive rim and core. On top come inward motes,
            // arcs and a ring pulse.
            var g = Begin("JJK_BlueOrb", pos);
            // Every layer below is created under this transform, so moving or destroying the orb
            // carries all of them.
            var t = g.transform;

            // atmospheric halo of soft clouds
            FxLib.Halo(t, "halo", new Color(0.12f, 0.42f, 1.0f), 0.6f, 10)
                .Main(1, 0.5f, 0.5f, 0, 0, 3.6f * size, 4f * size).Rate(10)
                .Local().AlphaOverLife((0, 0), (0.4f, 0.8f), (1, 0));

            // charged blue PLASMA ball: swirling electric plasma that churns and
            // dances around a fixed centre. Alpha-blended so it reads as a
            // solid energy mass rather than see-through lightning wisps.
            FxLib.Plasma(t, "plasma", new Color(0.16f, 0.5f, 1.25f, 1f), 11, Blend.Alpha)
                .Main(1, 0.9f, 0.9f, 0, 0, 2.5f * size, 2.9f * size).Rate(4)
                .Local().Rotation(0f, 360f).RotOverLife(-260f, -420f)
                .AlphaOverLife((0, 0), (0.25f, 1), (0.75f, 1), (1, 0));

            // dark under-core so the plasma reads as a charged ball, not empty
            new PSB(t, "dark", FxMat.Get("glow_soft.png", Blend.Alpha, new Color(0.00f, 0.02f, 0.14f, 0.92f), true, 12))
                .Main(1, 0.4f, 0.4f, 0, 0, 1.25f * size, 1.3f * size).Rate(8).Local()
                .AlphaOverLife((0, 0), (0.3f, 1), (0.7f, 1), (1, 0));

            // hot blue rim + bright core
            new PSB(t, "rim", FxMat.Get("ring_thick.png", Blend.Additive, HDR(FxLib.BlueCore, 1.7f), true, 13))
                .Main(1, 0.3f, 0.3f, 0, 0, 1.2f * size, 1.26f * size).Rate(12).Local().Rotation(0f, 360f)
                .AlphaOverLife((0, 0), (0.3f, 1), (0.7f, 1), (1, 0));
            // The core is the smallest Blue layer but has the highest rate, 20. At size 1 its last
            // two Main values are 0.4 to 0.5, against 1.2 to 1.26 for the rim.
            new PSB(t, "core", FxMat.Get("glow_core.png", Blend.Additive, HDR(FxLib.BlueCore, 1.8f), true, 14))
                .Main(1, 0.25f, 0.25f, 0, 0, 0.4f * size, 0.5f * size).Rate(20).Local()
                .AlphaOverLife((0, 0), (0.3f, 1), (1, 0));

            // whole-ball INFLOW: bright motes stream radially toward the ball's fixed
            // centre — a full compressing sphere of gathering power with no outward
            // vent, so every mote visibly travels into the orb.
            new PSB(t, "inflow", FxMat.Get("streak.png", Blend.Additive, HDR(FxLib.BlueCore, 2.0f), true, 9))
                .Main(1, 0.28f, 0.36f, 0, 0, 0.12f * size, 0.22f * size).Rate(100)
                .Sphere(3.8f * size, 0.20f).Radial(-12f * size).Stretch(0.25f, 0.06f) // inward-only: no sparks-out
                .Local().AlphaOverLife((0, 0), (0.3f, 1), (1, 0.4f));

            // lightning arcs ringing the core, twisting with the shell
            new PSB(t, "arcs", FxMat.Get("lightning_sheet.png", Blend.Additive, HDR(FxLib.BlueCore, 2.3f), true, 15))
                .Main(1, 0.07f, 0.12f, 0, 0, 1.3f * size, 2.6f * size).Rate(14)
                .Sphere(0.4f * size, 1f).Rotation(0f, 360f)
                .Sheet(2, 2, 2f).Local();

            // resonance ring pulse
            new PSB(t, "ring", FxMat.Get("ripple.png", Blend.Alpha,
                    new Color(0.15f, 0.45f, 1.1f, 0.8f), true, 8))
                .Main(1, 0.6f, 0.6f, 0, 0, 5.4f * size, 5.4f * size).Rate(4).Local()
                .SizeOverLife((0, 1), (1, 0.2f)).AlphaOverLife((0, 0), (0.3f, 0.7f), (1, 0));

            // The light range follows size, so at size 2 it is 20, but the intensity stays 2.6. A
            // bigger orb lights a wider area without getting brighter at its centre.
            return End(g, new Color(0.25f, 0.5f, 1f), 10f * size, 2.6f);
        }

        // RED ──────────────────────────────────────────────────────────────────
        public static GameObject Red(Vector3 pos, float size = 1f)
        {
            // Red follows the same pattern as Blue, with a smaller halo and plasma. Its plasma
            // RotOverLife values are positive, 320 to 520, where Blue's are negative, so the two
            // spin in opposite directions.
            var g = Begin("JJK_RedOrb", pos);
            // The sparks layer below is the only Red layer that gets nonzero fourth and fifth Main
            // values, 3 to 7 times size. It is also the only one built without Local().
            var t = g.transform;

            // The halo's last two Main values are 2.8 to 3.2 times size, smaller than Blue's 3.6
            // to 4.
            FxLib.Halo(t, "halo", new Color(1.0f, 0.08f, 0.06f), 0.6f, 10)
                .Main(1, 0.45f, 0.45f, 0, 0, 2.8f * size, 3.2f * size).Rate(10)
                .Local().AlphaOverLife((0, 0), (0.4f, 0.9f), (1, 0));

            // churning red plasma ball — alpha-blended solid mass (Reversed/Red)
            FxLib.Plasma(t, "plasma", new Color(1.15f, 0.05f, 0.04f, 1f), 11, Blend.Alpha)
                .Main(1, 0.7f, 0.7f, 0, 0, 1.7f * size, 2.1f * size).Rate(5)
                .Local().Rotation(0f, 360f).RotOverLife(320f, 520f)
                .AlphaOverLife((0, 0), (0.25f, 1), (0.75f, 1), (1, 0));

            // violent crimson velocity core
            new PSB(t, "core", FxMat.Get("glow_core.png", Blend.Additive, new Color(1.3f, 0.45f, 0.40f), true, 13))
                .Main(1, 0.2f, 0.2f, 0, 0, 0.8f * size, 0.9f * size).Rate(28).Local()
                .AlphaOverLife((0, 0), (0.3f, 1), (1, 0));

            // four-point burst star flaring in the core
            new PSB(t, "star", FxMat.Get("flare_star4.png", Blend.Additive, HDR(new Color(1, 0.45f, 0.35f), 1.6f), true, 14))
                .Main(1, 0.12f, 0.2f, 0, 0, 1.6f * size, 2.4f * size).Rate(10).Local()
                .Rotation(0f, 360f).SizeOverLife((0, 0.2f), (0.4f, 1), (1, 0));

            // sparks flung outward from the orb
            new PSB(t, "sparks", FxMat.Get("spark.png", Blend.Additive, HDR(FxLib.RedHot, 2.2f), true, 9))
                .Main(1, 0.15f, 0.30f, 3f * size, 7f * size, 0.08f * size, 0.16f * size).Rate(55)
                .Sphere(0.35f * size, 1f)                 // spawn inside a small sphere around the centre
                .Stretch(0.08f, 0.04f)                   // sparks, not blobs
                .AlphaOverLife((0, 1), (1, 0));          // fade out over lifetime

            // electric arcs around the core
            new PSB(t, "arcs", FxMat.Get("lightning_sheet.png", Blend.Additive, HDR(FxLib.RedHot, 2.3f), true, 15))
                .Main(1, 0.06f, 0.10f, 0, 0, 1.0f * size, 2.0f * size).Rate(13)
                .Sphere(0.3f * size, 1f).Rotation(0f, 360f)
                .Sheet(2, 2, 2f).Local();

            // The range is 9 times size, slightly shorter than Blue's 10. The intensity, 2.6, is
            // the same as Blue's.
            return End(g, new Color(1f, 0.2f, 0.15f), 9f * size, 2.6f);
        }

        // PURPLE ───────────────────────────────────────────────────────────────
        public static GameObject Purple(Vector3 pos, float size = 1f)
        {
            // Purple is the largest orb. Its halo reaches 8.5 to 9.5 times size and its light
            // range is 20 times size. It stacks a blue-tinted and a red-tinted plasma volume.
            var g = Begin("JJK_PurpleOrb", pos);
            // Layers here reuse child names found in Blue and Red ("halo", "dark", "rim", "core",
            // "arcs", "sparks"). Only the two plasma layers and "trail" have names of their own.
            var t = g.transform;

            // The 0.58, 0.10, 1.0 tint sits between the Blue and Red halo colours.
            FxLib.Halo(t, "halo", new Color(0.58f, 0.10f, 1.0f), 0.6f, 10)
                .Main(1, 0.5f, 0.5f, 0, 0, 8.5f * size, 9.5f * size).Rate(10)
                .Local().AlphaOverLife((0, 0), (0.4f, 0.9f), (1, 0));

            // two contra-rotating plasma volumes merging — alpha-blended
            // (both Red and Blue)
            FxLib.Plasma(t, "plasmaBlue", new Color(0.34f, 0.26f, 1.2f, 0.95f), 11, Blend.Alpha)
                .Main(1, 0.9f, 0.9f, 0, 0, 5.2f * size, 5.8f * size).Rate(4)
                .Local().Rotation(0f, 360f).RotOverLife(-320f, -480f)
                .AlphaOverLife((0, 0), (0.25f, 0.95f), (0.75f, 0.95f), (1, 0));
            // This layer mirrors plasmaBlue but uses positive RotOverLife values, 320 to 480, so
            // the two volumes spin against each other. It is also slightly smaller, at 4.6 to 5.2
            // against 5.2 to 5.8.
            FxLib.Plasma(t, "plasmaRed", new Color(1.05f, 0.08f, 0.8f, 0.9f), 11, Blend.Alpha)
                .Main(1, 0.9f, 0.9f, 0, 0, 4.6f * size, 5.2f * size).Rate(4)
                .Local().Rotation(0f, 360f).RotOverLife(320f, 480f)
                .AlphaOverLife((0, 0), (0.25f, 0.95f), (0.75f, 0.95f), (1, 0));

            // dense dark nucleus at the centre
            new PSB(t, "dark", FxMat.Get("glow_soft.png", Blend.Alpha, new Color(0.12f, 0f, 0.17f, 0.8f), true, 12))
                .Main(1, 0.4f, 0.4f, 0, 0, 2.6f * size, 2.8f * size).Rate(8).Local()
                .AlphaOverLife((0, 0), (0.3f, 1), (0.7f, 1), (1, 0));

            // intense rim + bright core
            new PSB(t, "rim", FxMat.Get("ring_thick.png", Blend.Additive, HDR(FxLib.PurpleHot, 1.8f), true, 13))
                .Main(1, 0.3f, 0.3f, 0, 0, 2.7f * size, 2.85f * size).Rate(12).Local().Rotation(0f, 360f)
                .AlphaOverLife((0, 0), (0.3f, 1), (0.7f, 1), (1, 0));
            // The core colour is near white, boosted by HDR to a factor of 2, rather than
            // PurpleHot. This keeps the centre brighter than the magenta rim around it.
            new PSB(t, "core", FxMat.Get("glow_core.png", Blend.Additive, HDR(new Color(1f, 0.85f, 1f), 2f), true, 14))
                .Main(1, 0.25f, 0.25f, 0, 0, 1.6f * size, 1.9f * size).Rate(24).Local()
                .AlphaOverLife((0, 0), (0.3f, 1), (1, 0));

            // twisting magenta lightning around the core
            new PSB(t, "arcs", FxMat.Get("lightning_sheet.png", Blend.Additive, HDR(FxLib.PurpleHot, 2.5f), true, 15))
                .Main(1, 0.07f, 0.12f, 0, 0, 3.0f * size, 6.0f * size).Rate(18)
                .Sphere(1.4f * size, 1f).Rotation(0f, 360f)
                .Sheet(2, 2, 2f).Local();

            // sparks flung outward from around the whole orb
            new PSB(t, "sparks", FxMat.Get("spark.png", Blend.Additive, HDR(FxLib.PurpleHot, 2.3f), true, 9))
                .Main(1, 0.25f, 0.5f, 4f * size, 10f * size, 0.15f * size, 0.3f * size).Rate(80)
                .Sphere(2.2f * size, 1f)
                .Stretch(0.07f, 0.04f)
                .AlphaOverLife((0, 1), (1, 0));

            // trail of ghosts
            new PSB(t, "trail", FxMat.Get("glow_soft.png", Blend.Alpha, new Color(0.55f, 0.15f, 1f, 0.55f), true, 8))
                .Main(1, 0.6f, 1f, 0, 0, 5f * size, 7f * size).RateDistance(3f)
                .AlphaOverLife((0, 0.8f), (1, 0)).SizeOverLife((0, 1), (1, 0.3f));

            // Purple has the strongest light of the three orbs: intensity 3.2 and range 20 times
            // size. At size 1 that is twice Blue's range.
            return End(g, new Color(0.5f, 0.2f, 1f), 20f * size, 3.2f);
        }

        // ════════════════════════════════════════════════════════════════════
        // 5) AURA / POWER — follows a target (charging, combat, Idle Transfiguration)
        // ════════════════════════════════════════════════════════════════════
        public static GameObject Aura(Transform follow, Color c, float height = 2f, float density = 1f)
        {
            // Uses a plain inactive object instead of Begin, because the position comes from
            // FxFollow rather than a fixed point.
            var go = new GameObject("JJK_Aura"); go.SetActive(false);
            // The offset is one unit down, so the aura's layer origins sit below the followed
            // transform.
            var fol = go.AddComponent<FxFollow>(); fol.target = follow; fol.offset = new Vector3(0, -1f, 0);
            // The aura adds no light and never calls End, so Release's light-fading branch does
            // nothing for it.
            var t = go.transform;

            // The max channel is floored at 0.001 so the divisions below never divide by zero. For
            // a black colour the tint becomes (0, 0, 0, 0.5).
            float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b), 0.001f);
            // Scales the colour so its brightest channel becomes 1.15 while the hue is kept, and
            // fixes alpha at 0.5. For example, (0.2, 0.4, 0.8) gives mx 0.8 and a tint of (0.2875,
            // 0.575, 1.15, 0.5).
            Color tint = new Color(c.r / mx * 1.15f, c.g / mx * 1.15f, c.b / mx * 1.15f, 0.5f);

            // Exactly one "flames" layer is built. It uses SmokeLoop when FxLib.H returns true for
            // fx_smoke_loop.png, and otherwise falls back to the aura_sheet flipbook.
            if (FxLib.H("fx_smoke_loop.png"))
            {
                // The density argument only multiplies emission rates, here 8 times density. Sizes
                // and speeds are unchanged, so a density of 0 leaves the layer emitting nothing.
                FxLib.SmokeLoop(t, "flames", tint, 5)
                    .Main(1, 0.55f, 0.95f, 0.3f, 0.9f, 1.5f, 2.3f).Rate(8 * density)
                    .Box(new Vector3(0.5f, 0.1f, 0.5f)).ShapePos(new Vector3(0, 1f, 0))
                    .Velocity(new Vector3(0, 1.4f, 0)).Rotation(-8f, 8f)
                    .AlphaOverLife((0, 0), (0.3f, 0.8f), (1, 0))
                    .SizeOverLife((0, 0.75f), (1, 1.15f));
            }
            else
            {
                // The fallback uses a 4 by 4 sheet and a higher base rate, 14, with a stronger
                // upward velocity of 2.5 against 1.4.
                new PSB(t, "flames", FxMat.Get("aura_sheet.png", Blend.Alpha, tint, true, 5))
                    .Main(1, 0.4f, 0.7f, 0.5f, 1.2f, 0.9f, 1.5f).Rate(14 * density)
                    .Box(new Vector3(0.7f, 0.2f, 0.7f)).ShapePos(new Vector3(0, 0.4f, 0)).Velocity(new Vector3(0, 2.5f, 0))
                    .Sheet(4, 4, 1f)
                    .AlphaOverLife((0, 0), (0.3f, 0.8f), (1, 0))
                    .SizeOverLife((0, 0.6f), (1, 1.2f));
            }

            // The mote box is height tall and raised by half of it. With height 2 the box is
            // centred 1 unit up, so its bottom sits at the shape origin.
            new PSB(t, "motes", FxMat.Get("glow_core.png", Blend.Additive, HDR(c, 2.0f), true, 6))
                .Main(1, 0.6f, 1.0f, 0.2f, 0.8f, 0.05f, 0.12f).Rate(30 * density)
                .Box(new Vector3(0.9f, height, 0.9f)).ShapePos(new Vector3(0, height * 0.5f, 0))
                .Velocity(new Vector3(0, 1.8f, 0))
                .AlphaOverLife((0, 0), (0.2f, 1), (1, 0));

            // Sets the layer before activation, as End does for the orbs.
            FxUtil.SetLayer(go); go.SetActive(true); return go;
        }

        // Hand-held flame: a small fireball at the hand with wisps, a warm glow,
        // rising embers and a flickering point light.
        public static GameObject HandFlame(Transform follow, float size = 1f)
        {
            // This effect follows a transform but, unlike Aura, sets no offset. It is the only
            // builder here that adds LightFlicker.
            var go = new GameObject("JJK_HandFlame"); go.SetActive(false);
            // The FxFollow reference is not kept, because only its target needs setting.
            go.AddComponent<FxFollow>().target = follow;
            // The flame, wisp, glow and ember layers all parent here, using sorting values from 19
            // to 22.
            var t = go.transform;

            // main flame body: swells, then shrinks slightly as it fades
            FxLib.Fire(t, "flame", false, 0.85f, 20)
                .Main(1, 0.40f, 0.65f, 0.20f, 0.60f, 0.34f * size, 0.6f * size).Rate(11)
                .Sphere(0.06f * size, 1f).Pivot(new Vector3(0f, 0.3f, 0f))   // tight source just above the hand
                .Rotation(-10f, 10f)
                .SizeOverLife((0, 0.5f), (0.30f, 1.0f), (1, 0.70f))
                .AlphaOverLife((0, 0), (0.20f, 1), (0.70f, 0.9f), (1, 0));

            // wisps carry beyond their own anchor, wilder side-to-side
            FxLib.Fire(t, "wisp", true, 0.75f, 21)
                .Main(1, 0.45f, 0.80f, 0.60f, 1.40f, 0.30f * size, 0.6f * size).Rate(8)
                .Sphere(0.08f * size, 1f).Pivot(new Vector3(0f, 0.25f, 0f))
                .Rotation(-15f, 15f)
                .AlphaOverLife((0, 0), (0.2f, 0.9f), (1, 0));

            // soft warm glow directly around the fingertip
            FxLib.Halo(t, "glow", new Color(1f, 0.45f, 0.10f), 0.4f, 19)
                .Main(1, 0.30f, 0.30f, 0, 0, 1.1f * size, 1.4f * size).Rate(10).Local()
                .AlphaOverLife((0, 0), (0.4f, 0.8f), (1, 0));
            // The embers' Main call takes two extra arguments, true and -0.3, that no other layer
            // here passes.
            FxLib.Embers(t, "embers", 1f, 22)
                .Main(1, 0.4f, 1.0f, 0.8f, 2.4f, 0.07f, 0.18f, true, -0.3f)
                .Rate(22).Sphere(0.12f * size, 1f)   // embers spawn around the flame's base
                .Noise(1.0f, 0.6f, 0.5f)    // lively waver
                .AlphaOverLife((0, 1), (0.7f, 1), (1, 0));

            // real dynamic local light
            var l = go.AddComponent<Light>(); l.type = LightType.Point;
            // The light range scales with size, 7 times size, while the intensity stays at 3.5.
            l.color = new Color(1f, 0.55f, 0.2f); l.range = 7 * size; l.intensity = 3.5f;
            // LightFlicker is added after the Light exists. Release later removes it before
            // starting the fade.
            l.shadows = LightShadows.None; go.AddComponent<LightFlicker>();

            // Layer assignment and activation happen last, matching the other builders.
            FxUtil.SetLayer(go); go.SetActive(true); return go;
        }


        /// <summary>
        /// Accepts any effect from this class. The fade argument sets both the light fade duration
        /// and, plus 0.6 seconds, when the object is destroyed.
        /// </summary>
        public static void Release(GameObject g, float fade = 0.8f)
        {
            // Unity's bool conversion treats both null and already-destroyed objects as false, so
            // a repeated call returns here.
            if (!g)
            {
                return;
            }
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>())
            {
                // The true argument also stops child systems. StopEmitting lets particles already
                // alive finish their lifetimes, which the delayed Destroy below allows for.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            var flicker = g.GetComponent<LightFlicker>();
            if (flicker)
            {
                // Removes the flicker so that only the fade component added below changes the
                // light.
                UnityEngine.Object.Destroy(flicker);
            }
            var l = g.GetComponent<Light>();
            if (l)
            {
                // The fade starts from the light's current intensity. Across the fade duration it
                // follows the linear curve from 1 down to 0.
                var fl = g.AddComponent<FxLight>(); fl.l = l; fl.peak = l.intensity; fl.duration = fade;
                fl.curve = AnimationCurve.Linear(0, 1, 1, 0);
            }
            foreach (var trail in g.GetComponentsInChildren<TrailRenderer>())
            {
                // Stops new trail segments while the existing segments remain until the object is
                // destroyed.
                trail.emitting = false;
            }
            // With the default fade of 0.8 the object is destroyed after 1.4 seconds. That leaves
            // 0.6 seconds beyond the light fade for the remaining particles and trails.
            UnityEngine.Object.Destroy(g, fade + 0.6f);
        }
    }
}
