/*
 * Builds particle effects on first use, keeps one template per effect name, and hands out
 * activated copies. Spawn looks a name up in the template cache and calls Build's name switch on a
 * miss. Each builder creates an inactive root through Root, layers PSB emitters on it through
 * chained calls, and often adds an FxLight. The shared helpers (Smoke, Burst, Fire and others)
 * choose between the TabsLook variant, a painted texture that H finds in the asset pack, and a
 * procedural fallback. HDR brightens base colours for additive layers. Those TabsLook and H checks
 * run only when a template is built, so changing either has no effect on cached effects until
 * Reset empties the cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx {
    /// Visual-effect library.
    public static class FxLib {
        /// <summary>
        /// Template cache keyed by the name passed to Spawn, not by the root's own name. "impact"
        /// and "impact_heavy" both build a root named "impact" but are cached as separate entries.
        /// Entries are filled only by Spawn and emptied only by Reset.
        /// </summary>
        static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Fraction of the requested boost that HDR actually applies. With k = 2, the brightest
        /// channel gets 1 + 1 × 0.38 = 1.38 instead of 2.
        /// </summary>
        public const float Glow = 0.38f;

        /// True when the Assets pack ships this texture, so each effect
        /// can prefer the richer asset and keep its procedural look otherwise.
        public static bool H(string tex) => JAssets.Has("tex/" + tex);
        /// <summary>
        /// Returns a copy of the colour with its alpha replaced. Color is a struct, so the caller's
        /// value is not changed. Used to build the start and end keys of colour-over-life
        /// gradients.
        /// </summary>
        public static Color A(Color c, float a) { c.a = a; return c; }
        /// HDR color coupled to its own opacity, so turning an effect's
        /// alpha down never leaves an add-blended flash lit bright.
        public static Color HDR(Color c, float k) {
            // The strongest channel's multiplier grows linearly with k and is damped by Glow. k =
            // 1 gives 1 (no change), k = 2.8 gives 1.684, and k = 6 gives 2.9. A k below 1 dims
            // the colour.
            float glow = 1f + (k - 1f) * Glow;
            // m is the brightest channel. A colour that is black or almost black is returned as
            // is, which also avoids dividing by zero in the next step.
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (m <= 0.0001f) return c;
            // s measures saturation as 0 for grey and 1 when the weakest channel is zero. White
            // gives s = 0. Red (1, 0.05, 0.05) gives s = 0.95.
            float s = 1f - Mathf.Min(c.r, Mathf.Min(c.g, c.b)) / m;
            // Weaker channels get a smaller boost as saturation rises. At s = 0 they share the
            // full glow. At s = 1 they get 0.4 × glow + 0.6. This keeps a saturated colour from
            // washing out towards white.
            float thresh = Mathf.Lerp(glow, 1f, s * 0.6f);
            // Cap on the brightest channel after the boost. It is 3 for s at or below 0.5, falls
            // linearly, and reaches 1.25 for s at or above 0.9. Strongly saturated colours
            // therefore cannot be pushed very bright.
            float cap = Mathf.Lerp(3f, 1.25f, Mathf.InverseLerp(0.5f, 0.9f, s));
            // When the boosted peak passes the cap, glow is cut so that m × glow equals the cap
            // exactly. thresh is then clamped so a weaker channel never outgrows the peak. Worked
            // example for Purple (0.4, 0.1, 1) at k = 2.8: glow is 1.684, s is 0.9, cap is 1.25,
            // so glow becomes 1.25 and thresh falls from 1.315 to 1.25.
            if (m * glow > cap) { var f = cap / (m * glow); glow *= f; thresh = Mathf.Min(thresh, glow); }
            // Any channel equal to the maximum gets glow, and the others get thresh. Alpha passes
            // through unchanged. Worked example for Blue at k = 2.6: glow is 1.608, cap is 1.6,
            // glow is cut to 1.6, and thresh is 1.309, giving about (0.236, 0.681, 1.6). Red at k
            // = 2.4 comes out as (1.25, 0.061, 0.061).
            return new Color(c.r * (c.r >= m ? glow : thresh), c.g * (c.g >= m ? glow : thresh), c.b * (c.b >= m ? glow : thresh), c.a);
        }

        /// <summary>
        /// Base palette in the 0–1 range. Additive layers mostly pass these colours through HDR,
        /// while alpha-blended layers use them or similar tints directly.
        /// </summary>
        public static readonly Color BlueCore = new Color(0.75f, 0.92f, 1f);
        public static readonly Color Blue = new Color(0.18f, 0.52f, 1f);
        public static readonly Color BlueDeep = new Color(0.05f, 0.18f, 0.85f);
        public static readonly Color Red = new Color(1f, 0.05f, 0.05f);
        public static readonly Color RedHot = new Color(1f, 0.32f, 0.26f);
        public static readonly Color Purple = new Color(0.4f, 0.1f, 1f);
        public static readonly Color PurpleHot = new Color(0.72f, 0.5f, 1f);
        public static readonly Color Cyan = new Color(0.55f, 0.95f, 1f);
        public static readonly Color Blood = new Color(0.7f, 0.05f, 0.08f);
        public static readonly Color FireYellow = new Color(1f, 0.82f, 0.24f);
        public static readonly Color FireOrange = new Color(1f, 0.48f, 0.1f);

        // warm dust kicked up by footwork
        static readonly Color StepTint = new Color(0.84f, 0.8f, 0.7f, 0.9f);

        /// <summary>
        /// Destroys every cached template and clears the cache. The next Spawn of each name
        /// rebuilds it, picking up the current TabsLook and texture state. The if (t) check skips
        /// templates that were already destroyed.
        /// </summary>
        public static void Reset() {
            foreach (var t in templates.Values) if (t) Object.Destroy(t);
            templates.Clear();
        }

        /// Spawns one effect object. Unknown names return null.
        public static GameObject Spawn(string name, Vector3 pos, Quaternion rot,
                                       float scale = 1f, Transform parent = null) {
            // Rebuilds when the name is missing, and also when a cached template was destroyed,
            // because Unity's overloaded bool test treats a destroyed object as false.
            if (!templates.TryGetValue(name, out var src) || !src) {
                // A builder that throws is logged and treated like an unknown name. One failing
                // effect then yields null instead of breaking the caller.
                try { src = Build(name); } catch (System.Exception e) {
                    NRPlugin.Log.LogWarning($"fx {name} failed to build: {e.Message}"); src = null; }
                // Failures are not cached, so an unknown or broken name runs Build again, and logs
                // again, on every Spawn.
                if (!src) return null;
                // The template is set up once here: its layer is set and it is parked under
                // DB.Pool, keeping local coordinates because worldPositionStays is false. Copies
                // inherit both from the template.
                FxUtil.SetLayer(src);
                src.transform.SetParent(DB.Pool, false);
                templates[name] = src;
            }
            // The template is still inactive from Root, and Instantiate copies that state. Setting
            // the name and scale on the inactive copy happens before any of its components wake
            // up. A null parent leaves the copy at the scene root.
            var go = Object.Instantiate(src, pos, rot, parent);
            // The copy is named after the requested effect name, so "blink_red" is distinguishable
            // from "blink" even though both templates use the root name "blink".
            go.name = "JJK_fx_" + name;
            // Only the heavy effects call Finale.Hold, and the durations rise with the size of the
            // effect: 2.6 for purple_nova, 1.3 for red_blast and purple_burst, and 0.7 for
            // black_flash, blue_implode and crater_burst. Every other name skips the call.
            if (name == "purple_nova") Finale.Hold(2.6f);
            else if (name == "red_blast" || name == "purple_burst") Finale.Hold(1.3f);
            else if (name == "black_flash" || name == "blue_implode" || name == "crater_burst") Finale.Hold(0.7f);
            // A scale of 1 leaves the localScale copied from the template untouched. Any other
            // value replaces it with a uniform scale on all three axes.
            if (scale != 1f) go.transform.localScale = Vector3.one * scale;
            // Activation comes last, so emitters start playing at the final position, rotation and
            // scale.
            go.SetActive(true);
            return go;
        }

        /// Spawns with no rotation and no parent.
        public static GameObject Spawn(string name, Vector3 pos, float scale = 1f)
            => Spawn(name, pos, Quaternion.identity, scale, null);

        /// Plays at full rate through hit-stop.
        public static GameObject SpawnUnscaled(string name, Vector3 pos, Quaternion rot, float scale = 1f) {
            // Same as Spawn, followed by FxUtil.Unscaled on the copy. A null result from an
            // unknown name is passed straight through.
            var go = Spawn(name, pos, rot, scale);
            FxUtil.Unscaled(go);
            return go;
        }

        // ---------------- build helpers ----------------

        /// Named, self-cleaning effect root.
        public static GameObject Root(string n, float life) {
            // Roots start inactive, so layers added by the builder do not play while the template
            // is being assembled. The template then stays dormant in the pool and only the copies
            // from Spawn are activated.
            var g = new GameObject(n);
            g.SetActive(false);
            // FxLife receives the root's lifetime here. Because it sits on the template, every
            // copy carries the same lifetime. Petals skips Root and so has no FxLife.
            FxLife.On(g, life);
            return g;
        }

        /// Ground dust: the painted smoke puff flipbook when shipped, the
        /// alpha smoke sheet otherwise.
        public static PSB Smoke(Transform t, string name, Color tint, int q = 0) {
            // Every helper checks in the same order: the TabsLook variant first, then a painted
            // texture found by H, then a procedural sheet. A shipped texture is therefore ignored
            // while TabsLook.On is set.
            if (TabsLook.On) return TabsLook.Puff(t, name, tint, 0.45f);
            // The painted puff plays as an 8 × 8 book. The fallback smoke sheet is a 4 × 4 sheet
            // at rate 1. Both use Blend.Alpha, so the tint's alpha controls opacity.
            if (H("fx_smoke_puff.png"))
                return new PSB(t, name, FxMat.Get("fx_smoke_puff.png", Blend.Alpha, tint, true, q, true))
                    .Book(8, 8, true);
            return new PSB(t, name, FxMat.Get("smoke_sheet.png", Blend.Alpha, tint, true, q))
                .Sheet(4, 4, 1f);
        }

        /// Looping smoke: the painted smoke loop when one is shipped, the
        /// plain smoke otherwise.
        public static PSB SmokeLoop(Transform t, string name, Color tint, int q = 0) {
            // Without a painted loop this falls back to Smoke, which goes through its own
            // painted-then-procedural check, so the fallback may still be the painted puff.
            if (TabsLook.On) return TabsLook.Puff(t, name, tint, 0.45f);
            if (H("fx_smoke_loop.png"))
                return new PSB(t, name, FxMat.Get("fx_smoke_loop.png", Blend.Alpha, tint, true, q, true))
                    .BookLoop(8, 8, 1f, true);
            return Smoke(t, name, tint, q);
        }

        /// Ground dust wave: the shipped painted wave, the procedural
        /// smoke otherwise.
        public static PSB DustWave(Transform t, string name, Color tint, int q = 0) {
            // Uses a slightly larger TabsLook puff value than Smoke (0.5 instead of 0.45). When
            // the painted wave is missing it falls back to Smoke.
            if (TabsLook.On) return TabsLook.Puff(t, name, tint, 0.5f);
            if (H("fx_dust_wave.png"))
                return new PSB(t, name, FxMat.Get("fx_dust_wave.png", Blend.Alpha, tint, true, q, true))
                    .Book(8, 8, true);
            return Smoke(t, name, tint, q);
        }

        /// Energy burst: the shipped burst sheet, the orb swirl sheet otherwise.
        public static PSB Burst(Transform t, string name, Color tint, int q = 0,
                                Blend blend = Blend.Alpha) {
            // Never looks at TabsLook. The caller's blend is passed to both branches, so additive
            // bursts stay additive whichever texture is found.
            if (H("fx_energy_burst.png"))
                return new PSB(t, name, FxMat.Get("fx_energy_burst.png", blend, tint, true, q, true))
                    .Book(8, 8, true);
            return new PSB(t, name, FxMat.Get("orb_swirl_sheet.png", blend, tint, true, q))
                .Sheet(4, 4, 1f);
        }

        /// Plasma: the shipped looping plasma sheet, the orb swirl at double
        /// rate otherwise.
        public static PSB Plasma(Transform t, string name, Color tint, int q = 0,
                                 Blend blend = Blend.Alpha) {
            // The orb swirl fallback runs at rate 2 where Burst runs the same sheet at rate 1. The
            // painted plasma plays as a looping book.
            if (H("fx_plasma.png"))
                return new PSB(t, name, FxMat.Get("fx_plasma.png", blend, tint, true, q, true))
                    .BookLoop(8, 8, 1f, true);
            return new PSB(t, name, FxMat.Get("orb_swirl_sheet.png", blend, tint, true, q))
                .Sheet(4, 4, 2f);
        }

        /// soft glow halo around a charging part
        public static PSB Halo(Transform t, string name, Color c, float alpha, int q = 0) {
            // The alpha argument replaces c's own alpha. The blend is always Alpha, so an HDR
            // colour passed here is not added on top of the scene.
            return new PSB(t, name, FxMat.Get("glow_soft.png", Blend.Alpha, new Color(c.r, c.g, c.b, alpha), true, q));
        }

        /// Flame effects: painted sheets when the pack ships them (wisp is
        /// the wisp flame, otherwise the flame loop), the additive aura
        /// sheet as the fallback
        public static PSB Fire(Transform t, string name, bool wisp, float alpha = 0.85f, int q = 0) {
            // wisp picks both the TabsLook strength (1.4 instead of 1) and the painted texture.
            // The painted tint uses channels above 1 to brighten the sheet. The additive fallback
            // ignores alpha entirely and uses HDR(FireOrange, 2), which works out to about (1.25,
            // 0.564, 0.117).
            if (TabsLook.On) return TabsLook.Flames(t, name, wisp ? 1.4f : 1f);
            string tex = wisp ? "fx_fire_wisp.png" : "fx_fire_loop.png";
            if (H(tex))
                return new PSB(t, name, FxMat.Get(tex, Blend.Alpha, new Color(1.3f, 1.22f, 1.15f, alpha), true, q, true))
                    .BookLoop(8, 8, 1f, true);
            return new PSB(t, name, FxMat.Get("aura_sheet.png", Blend.Additive, HDR(FireOrange, 2f), true, q))
                .Sheet(4, 4, 1f);
        }

        /// Animated fireball: the shipped painted sheet, the orb swirl
        /// when it is absent
        public static PSB Fireball(Transform t, string name, float alpha = 0.95f, int q = 0) {
            // The painted explosion plays once as an 8 × 8 book with a brightened tint. The
            // fallback is the additive orb swirl in HDR(FireOrange, 2.2). FireIgnite narrows the
            // painted book's frame range afterwards with BookRange.
            if (TabsLook.On) return TabsLook.Fireball(t, name);
            if (H("fx_explosion.png"))
                return new PSB(t, name, FxMat.Get("fx_explosion.png", Blend.Alpha, new Color(1.35f, 1.25f, 1.15f, alpha), true, q, true))
                    .Book(8, 8, true);
            return new PSB(t, name, FxMat.Get("orb_swirl_sheet.png", Blend.Additive, HDR(FireOrange, 2.2f), true, q))
                .Sheet(4, 4, 1f);
        }

        /// Looping rising fire pillar: the shipped painted pillar, the
        /// flame loop otherwise.
        public static PSB Pillar(Transform t, string name, float alpha = 0.95f, int q = 0,
                                 Blend blend = Blend.Alpha) {
            // The painted pillar is an 8 × 4 looping book at rate 2. Without it, the pillar falls
            // back to Fire's flame loop with the same alpha and queue value.
            if (TabsLook.On) return TabsLook.Flames(t, name, 2.2f, blend == Blend.Additive ? 1.4f : 1f);
            if (H("fx_fire_pillar.png"))
                return new PSB(t, name, FxMat.Get("fx_fire_pillar.png", blend, new Color(1.3f, 1.22f, 1.15f, alpha), true, q, true))
                    .BookLoop(8, 4, 2f, true);
            return Fire(t, name, false, alpha, q);
        }

        /// Floating embers: the shipped ember sheet with a random start
        /// frame, small additive sparks otherwise
        public static PSB Embers(Transform t, string name, float bright = 1f, int q = 0) {
            // bright scales the painted tint's colour channels and, in the fallback, the HDR boost
            // itself. The painted sheet starts each ember on a random one of its 16 frames so
            // neighbouring embers do not animate in step.
            if (TabsLook.On) return TabsLook.Embers(t, name, bright);
            if (H("fx_ember.png"))
                return new PSB(t, name, FxMat.Get("fx_ember.png", Blend.Alpha,
                    new Color(1.3f * bright, 1.2f * bright, 1.1f * bright, 1f), true, q))
                    .Sheet(4, 4).SheetStartFrameRandom(16);
            return new PSB(t, name, FxMat.Get("spark.png", Blend.Additive, HDR(FireOrange, 2.6f * bright), true, q));
        }

        /// Hit debris chips, a round ink dot stand-in when the sheet is
        /// absent
        static PSB Chips(Transform t, string name, Color tint) {
            // The queue value is fixed at 2 here, unlike the other helpers. Only the painted chip
            // sheet gets the random start frame across its 16 cells.
            if (TabsLook.On) return TabsLook.Chips(t, name, tint);
            if (H("debris_chips.png"))
                return new PSB(t, name, FxMat.Get("debris_chips.png", Blend.Alpha, tint, true, 2))
                    .Sheet(4, 4).SheetStartFrameRandom(16);
            return new PSB(t, name, FxMat.Get("ink_blot_1.png", Blend.Alpha, tint, true, 2));
        }

        /// <summary>
        /// Maps each effect name to its builder and is called only by Spawn. Several names share a
        /// builder with different arguments. A name not in the switch is logged and returns null,
        /// which Spawn passes on.
        /// </summary>
        static GameObject Build(string name) {
            switch (name) {
                // Four names come from the two flags: heavy adds layers and raises counts and
                // sizes, and dark swaps the white and cyan palette for a red one.
                case "impact": return Impact(false, false);
                case "impact_heavy": return Impact(true, false);
                case "impact_dark": return Impact(false, true);
                case "impact_dark_heavy": return Impact(true, true);
                case "black_flash": return BlackFlash();
                // The plain blink passes the same values as BlueCore and Cyan. The red variant
                // swaps both colours, but both variants build a root named "blink".
                case "blink": return Blink(new Color(0.75f, 0.92f, 1f), Cyan);
                case "blink_red": return Blink(new Color(1f, 0.35f, 0.3f), new Color(1f, 0.6f, 0.5f));
                case "infinity_ripple": return InfinityRipple();
                case "dust_ring": return DustRing();
                case "step_dust": return StepDust(false);
                case "run_dust": return StepDust(true);
                case "stomp_dust": return StompDust();
                case "land_dust": return LandDust();
                case "crater_burst": return CraterBurst();
                case "break_dust": return BreakDust();
                case "dash_burst": return DashBurst();
                case "cut_spark": return CutSpark();
                case "metal_spark": return MetalSpark();
                case "cleave_burst": return CleaveBurst();
                case "red_blast": return RedBlast();
                case "red_muzzle": return RedMuzzle();
                case "blue_implode": return BlueImplode();
                case "purple_burst": return PurpleBurst();
                case "purple_nova": return PurpleNova();
                case "void_flash": return VoidFlash();
                case "domain_shatter": return DomainShatter();
                // Both heal variants and both eye flare variants differ only in the tint handed to
                // the shared builder.
                case "heal": return Heal(new Color(0.7f, 1f, 0.9f));
                case "heal_red": return Heal(new Color(1f, 0.45f, 0.4f));
                case "eye_flare": return EyeFlare(Cyan);
                case "eye_flare_red": return EyeFlare(new Color(1f, 0.25f, 0.2f));
                case "fire_ignite": return FireIgnite();
                case "ground_fire": return GroundFire();
                case "ember_burst": return EmberBurst();
                case "shrine_rise": return ShrineRise();
                case "petals": return Petals();
                case "launch_trail": return LaunchTrail();
            }
            NRPlugin.Log.LogWarning($"Unknown fx {name}");
            return null;
        }

        /// Hit impact: black ink starburst, white flare star, core glow,
        /// shock ring, sparks, ink lines and a dust puff. The heavy version
        /// adds an energy burst, a second ring and a light. The dark
        /// version tints everything red.
        static GameObject Impact(bool heavy, bool dark) {
            // k multiplies several Main ranges on every layer by 1.8 for heavy hits. The heavy
            // root also lives 1.6 s instead of 1 s to fit the extra layers.
            float k = heavy ? 1.8f : 1f;
            var root = Root("impact", heavy ? 1.6f : 1f);
            var t = root.transform;
            // flare is the hot core colour and accent is the colour sparks and the flash fade
            // towards. The dark variant uses a pale pink flare and a red accent, and the light
            // variant uses white and Cyan.
            var flare = dark ? new Color(1f, 0.82f, 0.78f) : Color.white;
            var accent = dark ? new Color(1f, 0.20f, 0.15f) : Cyan;

            // black ink starburst
            new PSB(t, "ink", FxMat.Get("flare_star8.png", Blend.Alpha, new Color(0, 0, 0, .95f), true, 18))
                .Main(0.10f, 0.09f, 0.11f, 0, 0, 2.3f * k, 2.9f * k)
                .Burst(0, 1, 1, 0.05f).Rotation(-30, 30)
                .SizeOverLife((0, 0.5f), (0.3f, 1.0f), (1, 0.2f)).AlphaOverLife((0, 1), (0.7f, 1), (1, 0));

            // white flare star with a color tint at the end
            new PSB(t, "flash", FxMat.Get("flare_star4.png", Blend.Additive, HDR(flare, 2.8f), true, 20))
                .Main(0.10f, 0.10f, 0.14f, 0, 0, 1.5f * k, 2.1f * k)
                .Burst(0, 1, 1, 0.05f).Rotation(-25, 25)
                .SizeOverLife((0, 0.4f), (0.25f, 1), (1, 0))
                .ColorOverLife((0, A(Color.white, 1)), (1, A(accent, 0)));

            // soft core glow
            new PSB(t, "core", FxMat.Get("glow_core.png", Blend.Additive, HDR(flare, 2f), true, 21))
                .Main(0.10f, 0.08f, 0.10f, 0, 0, 0.9f * k, 1.1f * k)
                .Burst(0, 1, 1, 0.05f)
                .SizeOverLife((0, 1), (1, 1.6f)).AlphaOverLife((0, 1), (1, 0));

            // expanding shock ring
            new PSB(t, "ring", FxMat.Get("ring_shock.png", Blend.Additive,
                    HDR(dark ? new Color(1f, 0.5f, 0.45f) : new Color(0.8f, 0.95f, 1f), 1.6f), true, 19))
                .Main(0.10f, 0.22f, 0.26f, 0, 0, 0.4f * k, 0.4f * k)
                .Burst(0, 1, 1, 0.05f)
                .SizeOverLife((0, 0.3f), (1, 5.5f)).AlphaOverLife((0, 1), (0.6f, 0.5f), (1, 0));

            // hot sparks
            new PSB(t, "sparks", FxMat.Get("streak.png", Blend.Additive, HDR(flare, 1.9f), true, 19))
                .Main(0.10f, 0.12f, 0.26f, 9f * k, 24f * k, 0.18f, 0.34f).Sphere(0.08f, 1)
                .Burst(0, heavy ? 26 : 14, 1, 0.05f).Stretch(0.12f, 0.035f).Drag(3)
                .Color(Color.white, accent).AlphaOverLife((0, 1), (1, 0));

            // ink motion lines behind the sparks give the hit its
            // black leading edge
            new PSB(t, "inklines", FxMat.Get("streak.png", Blend.Alpha, new Color(0f, 0f, 0f, 0.9f), true, 17))
                .Main(0.10f, 0.10f, 0.18f, 14f * k, 26f * k, 0.12f, 0.20f)
                .Burst(0, heavy ? 10 : 6, 1, 0.05f).Sphere(0.1f, 1)
                .Stretch(0.20f, 0.03f).Drag(4).AlphaOverLife((0, 1), (1, 0));

            // soft puff that blends the burst into the surface
            Smoke(t, "dust", new Color(1f, 1f, 1f, 0.7f), 5)
                .Main(0.10f, 0.4f, 0.65f, 1.2f, 3f, 0.6f * k, 1.1f * k)
                .Burst(0, heavy ? 6 : 3, 1, 0.05f).Sphere(0.1f, 1).Rotation(0, 360).Drag(4)
                .SizeOverLife((0, 0.6f), (1, 1.5f)).AlphaOverLife((0, 0.9f), (0.5f, 0.6f), (1, 0));

            // Heavy hits add a burst sheet, a second thick ring and a light. The second ring's
            // Burst time is 0.03 rather than 0, so it fires just after the first ring.
            if (heavy) {
                Burst(t, "burst", HDR(dark ? new Color(1f, 0.35f, 0.3f) : new Color(0.7f, 0.9f, 1f), 1.8f), 18)
                    .Main(0.10f, 0.35f, 0.4f, 0, 0, 5f, 6f)
                    .Burst(0, 1, 1, 0.05f).Rotation(0, 360)
                    .AlphaOverLife((0, 1), (0.6f, 0.8f), (1, 0));
                new PSB(t, "ring2", FxMat.Get("ring_thick.png", Blend.Additive,
                        HDR(dark ? new Color(1f, 0.3f, 0.25f) : new Color(0.7f, 0.9f, 1f), 1.2f), true, 19))
                    .Main(0.10f, 0.30f, 0.34f, 0, 0, 0.6f, 0.6f)
                    .Burst(0.03f, 1, 1, 0.05f).Rotation(0, 360)
                    .SizeOverLife((0, 0.4f), (1, 7f)).AlphaOverLife((0, 0.9f), (1, 0));
                // The light colour follows the same dark/light choice as the burst and ring2
                // colours above it.
                FxLight.Add(root, dark ? new Color(1f, 0.35f, 0.3f) : new Color(0.7f, 0.9f, 1f), 8f, 6f, 0.25f);
            }
            return root;
        }

        /// Black Flash: red comic bolts, a red burst and glow over a dark
        /// core, red sparks, black motion lines and a red shockwave ring.
        static GameObject BlackFlash() {
            // Root lifetime is 1.6 s. The bolts fire in three Burst calls of 5, 4 and 3 particles
            // at times 0, 0.06 and 0.12, giving 12 bolts over the first eighth of a second.
            var root = Root("black_flash", 1.6f);
            var t = root.transform;

            // red comic bolts from the 2x2 sheet animation
            new PSB(t, "bolts", FxMat.Get("blackflash_sheet.png", Blend.Alpha, Color.white, true, 20))
                .Main(0.25f, 0.16f, 0.30f, 0, 0.5f, 1.8f, 3.8f)
                .Burst(0, 5, 1, 0.05f).Burst(0.06f, 4, 1, 0.05f).Burst(0.12f, 3, 1, 0.05f)
                .Sphere(0.35f, 1).Rotation(0, 360)
                .Sheet(2, 2, 3f)
                .AlphaOverLife((0, 1), (0.7f, 1), (1, 0));

            // central burst bloom
            Burst(t, "burst", HDR(new Color(1f, 0.1f, 0.15f), 2.2f), 19)
                .Main(0.10f, 0.40f, 0.45f, 0, 0, 5f, 6f)
                .Burst(0, 1, 1, 0.05f).Rotation(0, 360)
                .AlphaOverLife((0, 1), (0.6f, 0.8f), (1, 0));

            // red glow halo
            new PSB(t, "redglow", FxMat.Get("glow_soft.png", Blend.Additive, HDR(new Color(1f, 0.05f, 0.1f), 3f), true, 18))
                .Main(0.10f, 0.25f, 0.30f, 0, 0, 3.5f, 4f).Burst(0, 1, 1, 0.05f)
                .SizeOverLife((0, 0.5f), (0.2f, 1f), (1, 1.3f)).AlphaOverLife((0, 1), (1, 0));

            // dark core behind the bolts
            new PSB(t, "darkcore", FxMat.Get("glow_soft.png", Blend.Alpha, new Color(0, 0, 0, 1), true, 25))
                .Main(0.10f, 0.18f, 0.20f, 0, 0, 1.6f, 1.8f).Burst(0, 1, 1, 0.05f)
                .SizeOverLife((0, 1.6f), (1, 0.2f)).AlphaOverLife((0, 1), (1, 0));

            // hot red sparks
            new PSB(t, "redsparks", FxMat.Get("spark.png", Blend.Additive, HDR(new Color(1f, 0.15f, 0.2f), 2.5f), true, 19))
                .Main(0.20f, 0.2f, 0.50f, 8f, 26f, 0.12f, 0.26f).Burst(0, 34, 1, 0.05f)
                .Sphere(0.2f, 1).Stretch(0.08f, 0.04f).Drag(2.5f)
                .AlphaOverLife((0, 1), (1, 0));

            // black radial motion lines
            new PSB(t, "inklines", FxMat.Get("streak.png", Blend.Alpha, new Color(0, 0, 0, 0.95f), true, 17))
                .Main(0.10f, 0.12f, 0.22f, 16f, 34f, 0.14f, 0.26f).Burst(0, 16, 1, 0.05f)
                .Sphere(0.15f, 1).Stretch(0.22f, 0.03f).Drag(4).AlphaOverLife((0, 1), (1, 0));

            // shockwave ring
            new PSB(t, "ring", FxMat.Get("ring_thick.png", Blend.Additive, HDR(new Color(1f, 0.1f, 0.15f), 1.6f), true, 19))
                .Main(0.10f, 0.28f, 0.30f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f).Rotation(0, 360)
                .SizeOverLife((0, 0.4f), (1, 8f)).AlphaOverLife((0, 1), (1, 0));

            // The light colour is the same red as the burst and ring colours, without the HDR
            // boost.
            FxLight.Add(root, new Color(1f, 0.1f, 0.15f), 8f, 3.36f, 0.35f);
            return root;
        }

        /// Sword cut sparks: a bright core glint, a red spark spray, dark
        /// blood spatter and a little mist.
        static GameObject CutSpark() {
            // A small contact effect with a 1 s root. The spray and the blood both use Cone, so
            // they follow the emitter's facing. The spawn rotation therefore sets the direction of
            // the cut.
            var root = Root("cut_spark", 1.0f);
            var t = root.transform;

            // core glint at the contact
            new PSB(t, "glint", FxMat.Get("flare_star4.png", Blend.Additive, HDR(Color.white, 2.6f), true, 34))
                .Main(0.10f, 0.08f, 0.12f, 0, 0, 0.9f, 1.4f).Burst(0, 1, 1, 0.05f)
                .Rotation(-45, 45)
                .SizeOverLife((0, 0.3f), (0.3f, 1f), (1, 0));

            // the spray: a narrow cone of red-faded streaks
            new PSB(t, "spray", FxMat.Get("spark.png", Blend.Additive, HDR(new Color(1f, 0.16f, 0.12f), 2.2f), true, 31))
                .Main(0.15f, 0.2f, 0.5f, 5f, 16f, 0.08f, 0.2f, false, 1.2f)
                .Burst(0.03f, 16, 1, 0.05f).Cone(22, 0.05f, 1)
                .Stretch(0.07f, 0.035f).Drag(1.5f)
                .AlphaOverLife((0, 1), (1, 0));

            // dark blood spatter
            new PSB(t, "ink", FxMat.Get("ink_blot_1.png", Blend.Alpha, new Color(0.02f, 0f, 0f, .95f), true, 29))
                .Main(0.15f, 0.25f, 0.45f, 3, 9f, 0.12f, 0.32f, false, 1.5f)
                .Burst(0.03f, 5, 1, 0.05f).Cone(30, 0.05f, 1)
                .Rotation(0, 360).AlphaOverLife((0, 1), (0.6f, 1), (1, 0));

            // small red mist under the cut
            if (!TabsLook.On)
                Smoke(t, "mist", new Color(0.45f, 0.05f, 0.06f, 0.5f), 6)
                    .Main(0.10f, 0.35f, 0.55f, 0.5f, 1.5f, 0.7f, 1.2f)
                    .Burst(0.04f, 2, 1, 0.05f).Rotation(0, 360)
                    .AlphaOverLife((0, 0.8f), (1, 0));

            return root;
        }

        /// Blocked strike: a short glint, a gold-to-orange spark cone, one
        /// long streak and a grit puff.
        static GameObject MetalSpark() {
            // The shortest contact effect, with a 0.9 s root. The spark Color range runs from pale
            // gold to orange, and the streak is a single particle.
            var root = Root("metal_spark", 0.9f);
            var t = root.transform;

            // short glint held on the contact
            new PSB(t, "glint", FxMat.Get("flare_star4.png", Blend.Additive, HDR(Color.white, 2.6f), true, 34))
                .Main(0.10f, 0.05f, 0.07f, 0, 0, 0.45f, 0.65f).Burst(0, 1, 1, 0.05f)
                .Rotation(-45, 45)
                .SizeOverLife((0, 0.6f), (0.3f, 1f), (1, 0));

            // small spark cluster thrown in a cone from the contact
            new PSB(t, "sparks", FxMat.Get("spark.png", Blend.Additive, HDR(new Color(1f, 0.8f, 0.4f), 2.4f), true, 31))
                .Main(0.10f, 0.18f, 0.40f, 6f, 15f, 0.05f, 0.1f, false, 1.6f)
                .Burst(0f, 10, 1, 0.05f).Cone(40, 0.02f, 1)
                .Stretch(0.06f, 0.035f).Drag(1.6f)
                .Color(new Color(1f, 0.95f, 0.75f), new Color(1f, 0.55f, 0.15f))
                .SizeOverLife((0, 1), (1, 0));

            // one fast long streak
            new PSB(t, "streak", FxMat.Get("streak.png", Blend.Additive, HDR(Color.white, 2.0f), true, 32))
                .Main(0.10f, 0.08f, 0.12f, 22f, 32f, 0.04f, 0.06f, false, 0f)
                .Burst(0f, 1, 1, 0.05f).Cone(30, 0.01f, 1)
                .Stretch(0.25f, 0.03f)
                .SizeOverLife((0, 1), (1, 0));

            // grey grit puffs
            Smoke(t, "grit", new Color(0.55f, 0.55f, 0.57f, 0.7f), 4)
                .Main(0.10f, 0.25f, 0.45f, 0.3f, 1f, 0.22f, 0.36f)
                .Burst(0.02f, 2, 1, 0.05f).Rotation(0, 360).Drag(3)
                .AlphaOverLife((0, 0.8f), (1, 0));

            return root;
        }

        /// Cleave: a bright white core flash, a black ink starburst, a wide
        /// red spark spray, dark blood blots, red mist and a red ring.
        static GameObject CleaveBurst() {
            // The same pieces as CutSpark at a larger scale: 60 sparks emitted from a Sphere
            // instead of a Cone, 14 blots, 6 mist puffs, a ring and a light, under a 1.6 s root.
            var root = Root("cleave_burst", 1.6f);
            var t = root.transform;

            // hot white core flash the instant the line opens
            new PSB(t, "flash", FxMat.Get("glow_core.png", Blend.Additive, HDR(Color.white, 3.5f), true, 33))
                .Main(0.10f, 0.12f, 0.14f, 0, 0, 3.6f, 4.2f).Burst(0, 1, 1, 0.05f)
                .SizeOverLife((0, 0.3f), (0.3f, 1f), (1, 1.3f)).AlphaOverLife((0, 1), (1, 0));

            // big black ink starburst
            new PSB(t, "ink", FxMat.Get("flare_star8.png", Blend.Alpha, new Color(0, 0, 0, .95f), true, 28))
                .Main(0.10f, 0.14f, 0.16f, 0, 0, 5.2f, 6f)
                .Burst(0, 1, 1, 0.05f).Rotation(0, 360)
                .SizeOverLife((0, 0.4f), (0.3f, 1), (1, 0.3f)).AlphaOverLife((0, 1), (0.7f, 1), (1, 0));

            // the spray: wide red spark cloud
            new PSB(t, "spray", FxMat.Get("spark.png", Blend.Additive, HDR(new Color(1f, 0.14f, 0.1f), 2.4f), true, 31))
                .Main(0.2f, 0.30f, 0.8f, 8f, 26f, 0.1f, 0.26f, false, 1.4f)
                .Burst(0, 60, 1, 0.05f).Sphere(0.3f, 1)
                .Stretch(0.07f, 0.035f).Drag(1.2f)
                .AlphaOverLife((0, 1), (1, 0));

            // dark blood blots tumbling out of the cut
            new PSB(t, "blots", FxMat.Get("ink_blot_0.png", Blend.Alpha, new Color(0.05f, 0f, 0f, .95f), true, 29))
                .Main(0.2f, 0.40f, 0.8f, 5f, 15f, 0.25f, 0.7f, false, 1.2f)
                .Burst(0, 14, 1, 0.05f).Sphere(0.3f, 1).Rotation(0, 360)
                .RotOverLife(-180, 180).AlphaOverLife((0, 1), (0.7f, 1), (1, 0));

            // red mist hanging on the cut
            Smoke(t, "mist", new Color(0.4f, 0.04f, 0.05f, 0.6f), 6)
                .Main(0.10f, 0.6f, 1f, 1f, 3f, 1.4f, 2.2f)
                .Burst(0.02f, 6, 1, 0.05f).Sphere(0.3f, 1).Rotation(0, 360).Drag(2f)
                .AlphaOverLife((0, 0.9f), (1, 0));

            // bright ring snapping wide across the cut
            new PSB(t, "ring", FxMat.Get("ring_thick.png", Blend.Additive, HDR(new Color(1f, 0.2f, 0.15f), 1.6f), true, 30))
                .Main(0.10f, 0.30f, 0.32f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f).Rotation(0, 360)
                .SizeOverLife((0, 0.4f), (1, 9f)).AlphaOverLife((0, 1), (1, 0));

            FxLight.Add(root, new Color(1f, 0.25f, 0.2f), 8f, 2.52f, 0.3f);
            return root;
        }

        /// Blink: upward streaks and sparkles over the body, a ground ring
        /// and a dust puff.
        static GameObject Blink(Color streak, Color sparkle) {
            // Both layers over the body emit from a Box and are raised by ShapePos 1 unit on y.
            // The streaks also get an upward Velocity of 12 on y.
            var root = Root("blink", 1.1f);
            var t = root.transform;

            new PSB(t, "streaks", FxMat.Get("streak.png", Blend.Additive, HDR(streak, 1.9f), true, 14))
                .Main(0.15f, 0.15f, 0.3f, 0.5f, 2f, 0.12f, 0.2f)
                .Burst(0, 20, 1, 0.05f).Box(new Vector3(0.6f, 2f, 0.6f)).ShapePos(new Vector3(0, 1f, 0))
                .Velocity(new Vector3(0, 12f, 0), false).Stretch(0.2f, 0.05f)
                .AlphaOverLife((0, 1), (1, 0));

            new PSB(t, "sparkle", FxMat.Get("flare_star4.png", Blend.Additive, HDR(sparkle, 2f), true, 15))
                .Main(0.2f, 0.2f, 0.4f, 0.2f, 1f, 0.1f, 0.28f)
                .Burst(0, 12, 1, 0.05f).Box(new Vector3(0.8f, 2f, 0.8f)).ShapePos(new Vector3(0, 1f, 0))
                .Rotation(0, 90)
                .SizeOverLife((0, 0), (0.2f, 1), (1, 0));

            // The ground ring and the dust sit slightly above the root (0.08 and 0.15), which
            // keeps them from starting below the ground.
            new PSB(t, "groundring", FxMat.Get("ring_shock.png", Blend.Additive, HDR(streak, 1.2f), true, 13))
                .Main(0.1f, 0.3f, 0.3f, 0, 0, 0.5f, 0.5f).Burst(0, 1, 1, 0.05f).Horizontal()
                .Pos(new Vector3(0, 0.08f, 0))
                .SizeOverLife((0, 0.4f), (1, 6f)).AlphaOverLife((0, 1), (1, 0));

            // The dust emits from a Circle turned 90° on x by ShapeRot, so the circle lies in the
            // ground plane around the feet.
            Smoke(t, "dust", new Color(1f, 1f, 1f, 0.6f), 4)
                .Main(0.1f, 0.4f, 0.6f, 1.5f, 3.5f, 0.7f, 1.1f)
                .Burst(0, 6, 1, 0.05f).Circle(0.4f, 1, 360).ShapeRot(new Vector3(90, 0, 0))
                .Pos(new Vector3(0, 0.15f, 0)).Rotation(0, 360).Drag(4)
                .AlphaOverLife((0, 0.9f), (1, 0));

            return root;
        }

        /// Dash: a smoke jet thrown backward, a ground ring, motion lines
        /// and kicked-up chips.
        static GameObject DashBurst() {
            // The jet, the lines and the chips all aim through ShapeRot with 180° on y, so they
            // are thrown opposite to the spawn rotation's forward.
            var root = Root("dash_burst", 1.6f);
            var t = root.transform;

            Smoke(t, "jet", new Color(0.95f, 0.93f, 0.9f, 0.8f), 4)
                .Main(0.1f, 0.5f, 0.9f, 6f, 14f, 1.2f, 2.2f)
                .Burst(0, 10, 1, 0.05f).Cone(18, 0.3f, 1).ShapeRot(new Vector3(-12, 180, 0))
                .Pos(new Vector3(0, 0.3f, 0)).Rotation(0, 360).Drag(4)
                .SizeOverLife((0, 0.5f), (1, 1.6f)).AlphaOverLife((0, 0.9f), (1, 0));

            // The ring uses the painted dust ring when it is shipped and the thick ring otherwise.
            // DustRing and CraterBurst make the same choice.
            new PSB(t, "ring", FxMat.Get(H("dust_ring.png") ? "dust_ring.png" : "ring_thick.png", Blend.Alpha,
                    new Color(1f, 1f, 1f, 0.8f), true, 5))
                .Main(0.1f, 0.4f, 0.45f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f).Horizontal()
                .Pos(new Vector3(0, 0.1f, 0)).Rotation(0, 360)
                .SizeOverLife((0, 1.5f), (1, 9f)).AlphaOverLife((0, 0.9f), (1, 0));

            new PSB(t, "lines", FxMat.Get("streak.png", Blend.Additive, HDR(Color.white, 1.4f), true, 14))
                .Main(0.1f, 0.12f, 0.22f, 20f, 40f, 0.1f, 0.18f)
                .Burst(0, 14, 1, 0.05f).Cone(10, 0.6f, 1).ShapeRot(new Vector3(0, 180, 0))
                .Pos(new Vector3(0, 1f, 0)).Stretch(0.3f, 0.05f)
                .AlphaOverLife((0, 1), (1, 0));

            Chips(t, "chips", new Color(0.3f, 0.27f, 0.24f, 1f))
                .Main(0.1f, 0.6f, 1.2f, 4f, 11f, 0.1f, 0.3f, false, 2f)
                .Burst(0, 12, 1, 0.05f).Cone(35, 0.3f, 1).ShapeRot(new Vector3(-50, 180, 0))
                .Rotation(0, 360).RotOverLife(-360, 360);

            return root;
        }

        /// Launch trail: smoke puffs shed at a steady rate.
        static GameObject LaunchTrail() {
            // The only builder here that emits continuously with Rate(26) instead of Burst. The
            // puffs stop once the 1.2 s root lifetime set in Root is up.
            var root = Root("launch_trail", 1.2f);
            Smoke(root.transform, "puffs", new Color(1f, 1f, 1f, 0.55f), 4)
                .Main(0.6f, 0.4f, 0.7f, 0f, 0.5f, 0.6f, 1.1f).Rate(26)
                .Rotation(0, 360)
                .SizeOverLife((0, 0.5f), (1, 1.4f)).AlphaOverLife((0, 0.8f), (1, 0));
            return root;
        }

        /// Infinity / time-stop ripple: pale cyan ripples, a thick ring and
        /// a white glint. All additive, so the battlefield shows through.
        static GameObject InfinityRipple() {
            // Two ripples fire 0.08 apart, with a thick ring and a glint underneath. The root
            // lives just 0.9 s.
            var root = Root("infinity_ripple", 0.9f);
            var t = root.transform;

            new PSB(t, "ripple", FxMat.Get("ripple.png", Blend.Additive,
                    HDR(new Color(0.75f, 0.95f, 1f), 1.5f), true, 12))
                .Main(0.10f, 0.45f, 0.5f, 0, 0, 0.35f, 0.35f)
                .Burst(0, 1, 1, 0.05f).Burst(0.08f, 1, 1, 0.05f)
                .SizeOverLife((0, 0.3f), (1, 3.4f)).AlphaOverLife((0, 0.9f), (1, 0));

            new PSB(t, "hex", FxMat.Get("ring_thick.png", Blend.Additive,
                    HDR(new Color(0.6f, 0.85f, 1f), 1f), true, 11))
                .Main(0.10f, 0.30f, 0.30f, 0, 0, 0.6f, 0.6f)
                .Burst(0, 1, 1, 0.05f)
                .SizeOverLife((0, 0.6f), (1, 1.7f)).AlphaOverLife((0, 0.7f), (1, 0));

            new PSB(t, "glint", FxMat.Get("flare_star4.png", Blend.Additive, HDR(Color.white, 1.6f), true, 13))
                .Main(0.10f, 0.12f, 0.15f, 0, 0, 0.5f, 0.7f).Burst(0, 1, 1, 0.05f)
                .Rotation(-20, 20)
                .SizeOverLife((0, 1), (1, 0));

            return root;
        }

        /// Footwork dust: a rearward kick behind the heel and a low puff
        /// spread under the sole. Runs add a little kicked grit.
        static GameObject StepDust(bool run) {
            // run picks the root name and raises the kick's Main ranges and count (7 instead of
            // 5), narrows its cone (30 instead of 40) and tilts it further back. Both variants use
            // StepTint.
            var root = Root(run ? "run_dust" : "step_dust", 1.3f);
            var t = root.transform;

            // kick thrown up and back behind the heel
            Smoke(t, "kick", StepTint, 4)
                .Main(0.10f, 0.45f, 0.75f, run ? 2f : 1.2f, run ? 4f : 2.6f,
                      run ? 0.5f : 0.40f, run ? 0.85f : 0.7f)
                .Burst(0, run ? 7 : 5, 1, 0.05f).Cone(run ? 30 : 40, 0.1f, 1)
                .ShapeRot(new Vector3(run ? -25f : -20f, 180, 0))
                .Pos(new Vector3(0, 0.06f, 0)).Rotation(0, 360).Drag(run ? 4 : 3.5f)
                .Velocity(new Vector3(0, 0.3f, 0), false)
                .SizeOverLife((0, 0.55f), (0.35f, 1f), (1, 0.85f))
                .AlphaOverLife((0, 1f), (0.55f, 1f), (1, 0));

            // thin puff spread under the foot
            Smoke(t, "sole", StepTint, 4)
                .Main(0.10f, 0.35f, 0.6f, 0.6f, 1.3f, 0.35f, 0.55f)
                .Burst(0, 3, 1, 0.05f).Circle(0.12f, 1, 360)
                .ShapeRot(new Vector3(90, 0, 0))
                .Pos(new Vector3(0, 0.04f, 0)).Rotation(0, 360).Drag(3)
                .SizeOverLife((0, 0.6f), (0.3f, 1f), (1, 0.8f))
                .AlphaOverLife((0, 1f), (0.5f, 1f), (1, 0));

            // runs keep a tiny kicked-grit scatter
            if (run) {
                // Only runs add grit, thrown back and up through ShapeRot -40 on x and 180 on y.
                Chips(t, "grit", new Color(0.42f, Glow, 0.32f, 1f))
                    .Main(0.10f, 0.3f, 0.55f, 2f, 4.5f, 0.06f, 0.12f, false, 2.5f)
                    .Burst(0, 4, 1, 0.05f).Cone(35, 0.08f, 1)
                    .ShapeRot(new Vector3(-40, 180, 0));
            }
            return root;
        }

        /// Powerful step: a heavy low dust ring from the planted foot, a
        /// rearward kick and a few pebbles.
        static GameObject StompDust() {
            // A stronger take on the step: a 9-puff circle spread flat and a 3-puff kick, both in
            // StepTint, plus 5 pebbles.
            var root = Root("stomp_dust", 1.6f);
            var t = root.transform;
            Smoke(t, "ring", StepTint, 4)
                .Main(0.10f, 0.6f, 1.0f, 1.8f, 3.4f, 0.65f, 1.0f)
                .Burst(0, 9, 1, 0.05f).Circle(0.22f, 1, 360).ShapeRot(new Vector3(90, 0, 0))
                .Pos(new Vector3(0, 0.08f, 0)).Rotation(0, 360).Drag(4)
                .Velocity(new Vector3(0, 0.3f, 0), false)
                .SizeOverLife((0, 0.5f), (0.3f, 1f), (1, 0.9f))
                .AlphaOverLife((0, 1f), (0.55f, 1f), (1, 0));
            Smoke(t, "kick", StepTint, 4)
                .Main(0.10f, 0.5f, 0.8f, 1.5f, 3f, 0.6f, 0.9f)
                .Burst(0, 3, 1, 0.05f).Cone(35, 0.12f, 1).ShapeRot(new Vector3(-20, 180, 0))
                .Pos(new Vector3(0, 0.08f, 0)).Rotation(0, 360).Drag(3.5f)
                .SizeOverLife((0, 0.55f), (0.35f, 1f), (1, 0.85f))
                .AlphaOverLife((0, 1f), (0.55f, 1f), (1, 0));
            // Pebbles adds its layer to the same transform, so the rocks share this root's 1.6 s
            // lifetime.
            Pebbles(t, 5);
            return root;
        }

        /// Landing: a wide low dust ring and a few pebbles.
        static GameObject LandDust() {
            // Like StompDust but with a wider 12-puff ring, no kick and 4 pebbles.
            var root = Root("land_dust", 1.6f);
            var t = root.transform;
            Smoke(t, "ring", StepTint, 4)
                .Main(0.10f, 0.55f, 0.9f, 2.5f, 4.5f, 0.6f, 1f)
                .Burst(0, 12, 1, 0.05f).Circle(0.3f, 1, 360).ShapeRot(new Vector3(90, 0, 0))
                .Pos(new Vector3(0, 0.08f, 0)).Rotation(0, 360).Drag(4.5f)
                .Velocity(new Vector3(0, 0.3f, 0), false)
                .SizeOverLife((0, 0.5f), (0.3f, 1f), (1, 0.9f))
                .AlphaOverLife((0, 1f), (0.55f, 1f), (1, 0));
            Pebbles(t, 4);
            return root;
        }

        /// Loose pebbles kicked clear of a heavy landing or stomp: lit rock
        /// meshes that collide so they bounce across the ground.
        static void Pebbles(Transform t, int n) {
            // The only layers in this file that use FxMat.Lit with a Rock mesh and Collide.
            // CraterBurst repeats these settings with larger values. The count n is the only input
            // that changes between callers.
            new PSB(t, "pebbles", FxMat.Lit(new Color(0.55f, 0.5f, 0.44f), null, 0.05f))
                .Main(0.1f, 0.7f, 1.1f, 2f, 4.5f, 0.04f, 0.09f, false, 2.5f)
                .Burst(0, n, 1, 0.05f).Cone(40, 0.15f, 1).ShapeRot(new Vector3(-90, 0, 0))
                .Pos(new Vector3(0, 0.05f, 0)).MeshMode(FxMesh.Rock)
                .StartRot3D(Vector3.zero, new Vector3(360, 360, 360)).Spin3D(260)
                .Collide(0.28f, 0.45f, 0.05f, 0.5f)
                .SizeOverLife((0f, 1f), (0.85f, 1f), (1f, 0f));
        }

        /// Soft expanding ring of dust: billowing puffs thrown outward and a
        /// flat ring growing wide on the ground.
        static GameObject DustRing() {
            var root = Root("dust_ring", 1.8f);
            var t = root.transform;
            // TabsLook.On is read once here and widens the emission circle (1.1 instead of 0.6).
            // It also lowers drag (1.6 instead of 5) and raises the speed range, so the TabsLook
            // puffs travel further.
            bool tabs = TabsLook.On;
            Smoke(t, "dust", new Color(0.96f, 0.95f, 0.93f, 0.8f), 4)
                .Main(0.1f, 0.6f, 1.1f, tabs ? 7f : 5f, tabs ? 12f : 9f, 1.3f, 2.4f)
                .Burst(0, 22, 1, 0.05f).Circle(tabs ? 1.1f : 0.6f, 1, 360).ShapeRot(new Vector3(90, 0, 0))
                .Pos(new Vector3(0, 0.3f, 0)).Rotation(0, 360).Drag(tabs ? 1.6f : 5)
                .SizeOverLife((0, 0.6f), (1, 1.5f))
                .AlphaOverLife((0, 0.9f), (0.5f, 0.6f), (1, 0));

            // settled-dust ring expanding wide on the ground
            new PSB(t, "ring", FxMat.Get(H("dust_ring.png") ? "dust_ring.png" : "ring_thick.png", Blend.Alpha,
                    new Color(1f, 1f, 1f, 0.85f), true, 5))
                .Main(0.1f, 0.45f, 0.5f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f).Horizontal()
                .Pos(new Vector3(0, 0.1f, 0)).Rotation(0, 360)
                .SizeOverLife((0, 1), (1, 11f))
                .AlphaOverLife((0, 0.9f), (1, 0));
            return root;
        }

        /// Crater impact: a flat centre flash, a wide dust ring, rolling and
        /// rising smoke, bouncing rocks, thrown chips and outward streaks.
        static GameObject CraterBurst() {
            // The longest root here apart from petals and ground fire, at 4.5 s, to fit rocks that
            // fall and bounce. Most layers aim up through ShapeRot -90 on x.
            var root = Root("crater_burst", 4.5f);
            var t = root.transform;

            new PSB(t, "flash", FxMat.Get("glow_soft.png", Blend.Additive,
                    HDR(new Color(1f, 0.97f, 0.92f), 1.6f), true, 9))
                .Main(0.1f, 0.14f, 0.16f, 0, 0, 8f, 9f).Burst(0, 1, 1, 0.05f).Horizontal()
                .Pos(new Vector3(0, 0.2f, 0)).AlphaOverLife((0, 0.9f), (1, 0));
            // Two ring particles fire 0.07 apart. Each grows from 2.5 to 9 by 40% of its life and
            // to 15 at the end, so it expands fastest early on.
            new PSB(t, "ring", FxMat.Get(H("dust_ring.png") ? "dust_ring.png" : "ring_thick.png", Blend.Alpha,
                    new Color(1f, 1f, 1f, 0.9f), true, 6))
                .Main(0.1f, 0.6f, 0.65f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f).Burst(0.07f, 1, 1, 0.05f)
                .Horizontal().Pos(new Vector3(0, 0.12f, 0)).Rotation(0, 360)
                .SizeOverLife((0, 2.5f), (0.4f, 9f), (1, 15f))
                .AlphaOverLife((0, 0.95f), (0.5f, 0.6f), (1, 0));
            Smoke(t, "roll", new Color(0.93f, 0.9f, 0.86f, 0.85f), 4)
                .Main(0.15f, 0.9f, 1.6f, 6f, 12f, 2f, 3.6f)
                .Burst(0f, 18, 1, 0.05f).Circle(1.2f, 1, 360).ShapeRot(new Vector3(90, 0, 0))
                .Pos(new Vector3(0, 0.5f, 0)).Rotation(0, 360).Drag(4.5f)
                .SizeOverLife((0, 0.55f), (1, 1.6f))
                .AlphaOverLife((0, 0.95f), (0.5f, 0.7f), (1, 0));
            Smoke(t, "column", new Color(0.88f, 0.85f, 0.8f, 0.8f), 5)
                .Main(0.2f, 1f, 1.8f, 3f, 9f, 2f, 3.2f)
                .Burst(0.02f, 7, 1, 0.05f).Cone(16, 0.8f, 1).ShapeRot(new Vector3(-90, 0, 0))
                .Pos(new Vector3(0, 0.3f, 0)).Rotation(0, 360).Drag(2.5f)
                .SizeOverLife((0, 0.6f), (1, 1.7f))
                .AlphaOverLife((0, 0.9f), (0.5f, 0.6f), (1, 0));

            // lit rock meshes thrown up and out
            new PSB(t, "rocks", FxMat.Lit(new Color(0.7f, 0.65f, 0.6f), null, 0.05f))
                .Main(0.1f, 2.6f, 4f, 6f, 17f, 0.14f, 0.42f, false, 2.4f)
                .Burst(0, 16, 1, 0.05f).Cone(48, 1f, 1).ShapeRot(new Vector3(-90, 0, 0))
                .Pos(new Vector3(0, 0.25f, 0)).MeshMode(FxMesh.Rock)
                .StartRot3D(Vector3.zero, new Vector3(360, 360, 360)).Spin3D(260)
                .Collide(0.28f, 0.45f, 0.05f, 0.5f)
                .SizeOverLife((0f, 1f), (0.85f, 1f), (1f, 0f));
            // small chips thrown out
            Chips(t, "chips", new Color(0.32f, 0.29f, 0.26f, 1f))
                .Main(0.1f, 0.9f, 1.8f, 7f, 20f, 0.12f, 0.34f, false, 2.2f)
                .Burst(0, 26, 1, 0.05f).Cone(55, 0.9f, 1).ShapeRot(new Vector3(-90, 0, 0))
                .Rotation(0, 360).RotOverLife(-400, 400)
                .AlphaOverLife((0, 1), (0.8f, 1), (1, 0));

            // outward streaks
            new PSB(t, "streaks", FxMat.Get("streak.png", Blend.Additive,
                    HDR(Color.white, 1.2f), true, 8))
                .Main(0.10f, 0.14f, 0.26f, 18f, 36f, 0.12f, 0.22f, false, 0)
                .Burst(0, 16, 1, 0.05f).Hemisphere(0.5f).ShapeRot(new Vector3(-90, 0, 0))
                .Stretch(0.28f, 0.04f).Drag(3)
                .AlphaOverLife((0, 0.9f), (1, 0));

            return root;
        }

        /// Break dust: a puff of settling dust and a scatter of fine grit.
        static GameObject BreakDust() {
            // A 3 s root with 6 puffs and 12 grit chips emitted from small spheres. There is no
            // ring, flash or light.
            var root = Root("break_dust", 3f);
            var t = root.transform;
            Smoke(t, "puffs", new Color(0.9f, 0.87f, 0.82f, 0.62f), 4)
                .Main(0.12f, 0.6f, 1.1f, 0.5f, 2f, 0.45f, 0.85f)
                .Burst(0f, 6, 1, 0.05f).Sphere(0.3f, 1).Rotation(0, 360).Drag(3.5f)
                .SizeOverLife((0, 0.6f), (1, 1.5f))
                .AlphaOverLife((0, 0.75f), (0.5f, 0.4f), (1, 0));
            Chips(t, "grit", new Color(0.35f, 0.32f, 0.28f, 1f))
                .Main(0.1f, 0.5f, 0.9f, 2.5f, 7f, 0.03f, 0.08f, false, 2.2f)
                .Burst(0f, 12, 1, 0.05f).Sphere(0.2f, 1).Rotation(0, 360)
                .RotOverLife(-400, 400).AlphaOverLife((0, 1), (0.8f, 1), (1, 0));
            return root;
        }

        /// Punch muzzle flash: a hot star at the fist, a red burst, a
        /// forward cone of red streaks and two rings snapping open.
        static GameObject RedMuzzle() {
            // The star, burst and ring use Rotation or AlignLocal with no Cone. The 40 streaks are
            // the only layer aimed by the emitter's facing through the narrow 14° cone.
            var root = Root("red_muzzle", 1.2f);
            var t = root.transform;

            // 8-point star pinned to the contact, short-lived
            new PSB(t, "flash", FxMat.Get("flare_star8.png", Blend.Additive,
                    HDR(new Color(1f, 0.8f, 0.75f), 3.5f), true, 22))
                .Main(0.1f, 0.12f, 0.16f, 0, 0, 3.5f, 4.5f).Burst(0, 1, 1, 0.05f)
                .Rotation(0, 360)
                .SizeOverLife((0, 0.3f), (0.3f, 1f), (1, 0));

            // red burst and a fast forward cone of streaks
            Burst(t, "burst", HDR(Red, 2.4f), 21).Main(0.1f, 0.3f, 0.36f, 0, 0, 4f, 5f)
                .Burst(0, 2, 1, 0.05f).Rotation(0, 360)
                .AlphaOverLife((0, 1), (1, 0));
            // The fastest speed range here (30–60) combined with high drag (2.5). The Stretch
            // setting draws the streaks as elongated lines.
            new PSB(t, "cone", FxMat.Get("streak.png", Blend.Additive,
                    HDR(RedHot, 2.2f), true, 20))
                .Main(0.1f, 0.14f, 0.30f, 30f, 60f, 0.18f, 0.40f)
                .Burst(0, 40, 1, 0.05f).Cone(14, 0.2f, 1)
                .Stretch(0.30f, 0.05f).Drag(2.5f)
                .AlphaOverLife((0, 1), (1, 0));

            // two thick rings aligned to the emitter
            new PSB(t, "ring", FxMat.Get("ring_thick.png", Blend.Additive,
                    HDR(new Color(1f, 0.35f, 0.3f), 1.8f), true, 19))
                .Main(0.1f, 0.3f, 0.3f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f)
                .Burst(0.05f, 1, 1, 0.05f)
                .AlignLocal()
                .SizeOverLife((0, 0.5f), (1, 9f)).AlphaOverLife((0, 1), (1, 0));

            // The light colour is close to the ring's base colour, without the HDR boost.
            FxLight.Add(root, new Color(1f, 0.3f, 0.25f), 12.8f, 3.78f, 0.3f);
            return root;
        }

        /// Red blast: a hot flash, red burst and plasma, vertical and
        /// horizontal shock rings, lightning, sparks and red smoke.
        static GameObject RedBlast() {
            // A 4 s root. Every layer except the flash and the smoke fires at time 0. The
            // horizontal ring and the smoke fire slightly later, at 0.02 and 0.05.
            var root = Root("red_blast", 4f);
            var t = root.transform;
            new PSB(t, "flash", FxMat.Get("glow_core.png", Blend.Additive,
                    HDR(new Color(1f, 0.6f, 0.5f), 2.2f), true, 22))
                .Main(0.1f, 0.12f, 0.15f, 0, 0, 6f, 7f).Burst(0, 1, 1, 0.05f)
                .SizeOverLife((0, 0.5f), (0.3f, 1f), (1, 1.4f)).AlphaOverLife((0, 1), (1, 0));
            Burst(t, "burst", HDR(Red, 2.6f), 21).Main(0.3f, 0.5f, 0.7f, 0, 0, 9f, 12f)
                .Burst(0, 3, 1, 0.05f).Rotation(0, 360)
                .AlphaOverLife((0, 1), (0.6f, 0.9f), (1, 0));
            Plasma(t, "plasma", HDR(new Color(1f, 0.25f, 0.2f), 2f), 20)
                .Main(0.3f, 0.5f, 0.8f, 0, 0, 5f, 7f).Burst(0, 3, 1, 0.05f)
                .Rotation(0, 360).RotOverLife(120, 300)
                .SizeOverLife((0, 0.5f), (1, 1.6f)).AlphaOverLife((0, 1), (1, 0));
            // TabsLook.On halves the final ring sizes: ring_v ends at 12 instead of 24, and ring_h
            // at 15 instead of 30.
            float world = TabsLook.On ? 0.5f : 1f;
            new PSB(t, "ring_v", FxMat.Get("ring_thick.png", Blend.Additive,
                    HDR(new Color(1f, 0.3f, 0.2f), 1.8f), true, 19))
                .Main(0.1f, 0.5f, 0.55f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f).Rotation(0, 360)
                .SizeOverLife((0, 0.5f), (1, 24f * world)).AlphaOverLife((0, 1), (1, 0));
            new PSB(t, "ring_h", FxMat.Get("ring_shock.png", Blend.Additive,
                    HDR(new Color(1f, 0.45f, 0.35f), 1.6f), true, 19))
                .Main(0.1f, 0.6f, 0.65f, 0, 0, 1f, 1f).Burst(0.02f, 1, 1, 0.05f).Horizontal()
                .SizeOverLife((0, 0.5f), (1, 30f * world)).AlphaOverLife((0, 1), (1, 0));
            new PSB(t, "bolts", FxMat.Get("lightning_sheet.png", Blend.Additive,
                    HDR(RedHot, 2.6f), true, 23))
                .Main(0.3f, 0.1f, 0.18f, 0, 0, 3f, 6f)
                .Burst(0, 6, 1, 0.05f).Burst(0.1f, 5, 1, 0.05f).Burst(0.2f, 3, 1, 0.05f)
                .Sphere(1.5f, 1).Rotation(0, 360).Sheet(2, 2, 3f, false);
            new PSB(t, "sparks", FxMat.Get("spark.png", Blend.Additive, HDR(RedHot, 2.5f), true, 20))
                .Main(0.3f, 0.4f, 1f, 15f, 48f, 0.25f, 0.5f).Burst(0, 70, 1, 0.05f)
                .Sphere(0.5f, 1).Stretch(0.06f, 0.04f).Drag(1.5f)
                .Color(RedHot, Color.white)
                .AlphaOverLife((0, 1), (1, 0));
            Smoke(t, "smoke", new Color(Glow, 0.16f, 0.16f, 0.8f), 5)
                .Main(0.3f, 1.2f, 2.2f, 4f, 12f, 3f, 5f)
                .Burst(0.05f, 14, 1, 0.05f).Sphere(1, 1)
                .Rotation(0, 360).Drag(3)
                .SizeOverLife((0, 0.6f), (1, 1.6f))
                .AlphaOverLife((0, 0.9f), (0.5f, 0.6f), (1, 0));
            // TabsLook adds a dedicated fireball layer of 12 particles. It is added on top of the
            // shared layers rather than replacing any of them.
            if (TabsLook.On)
                TabsLook.Blast(t, "fireballs", new Color(1f, 0.85f, 0.8f), Red,
                    new Color(0.4f, 0.04f, 0.06f), 2f)
                    .Main(0.1f, 0.35f, 0.6f, 3f, 9f, 0.7f, 1.2f).Burst(0, 12, 1, 0.05f)
                    .Sphere(0.6f, 1).Drag(2.5f).SizeOverLife((0, 0.6f), (0.25f, 1), (1, 0));
            FxLight.Add(root, new Color(1f, 0.25f, 0.2f), 27.2f, 5.46f, 0.8f);
            return root;
        }

        /// Blue implosion: streaks rush inward, a cool flash swells at the
        /// centre, then a blue burst, rings, shards, lightning and dust.
        static GameObject BlueImplode() {
            // Timing drives this effect. The inward streaks fire at 0, the flash at 0.1, and the
            // burst, ring, shards and first bolts at 0.12–0.14. The horizontal ring and the dust
            // fire at 0.16.
            var root = Root("blue_implode", 2.6f);
            var t = root.transform;

            // inward-rushing pale streaks
            new PSB(t, "suck", FxMat.Get("streak.png", Blend.Additive, HDR(BlueCore, 2f), true, 20))
                .Main(0.12f, 0.12f, 0.16f, 0, 0, 0.2f, 0.4f)
                .Burst(0, 50, 1, 0.05f).Sphere(5, 0.1f).Radial(-34)
                .Stretch(0.30f, 0.05f).Local()
                .AlphaOverLife((0, 0), (0.3f, 1), (1, 1));

            // cool flash at the centre just after the pull
            new PSB(t, "flash", FxMat.Get("glow_core.png", Blend.Additive,
                    HDR(new Color(0.5f, 0.8f, 1f), 2.2f), true, 22))
                .Main(0.1f, 0.13f, 0.16f, 0, 0, 5f, 6f).Burst(0.1f, 1, 1, 0.05f)
                .SizeOverLife((0, 1.4f), (1, 0.1f)).AlphaOverLife((0, 1), (1, 0));

            // blue burst on release
            Burst(t, "burst", HDR(Blue, 2.6f), 21).Main(0.3f, 0.5f, 0.6f, 0, 0, 9f, 11f)
                .Burst(0.14f, 2, 1, 0.05f).Rotation(0, 360)
                .AlphaOverLife((0, 1), (0.6f, 0.9f), (1, 0));
            // The vertical ring grows to 18 and the horizontal ring_h to 22. Both fire after the
            // pull has finished.
            new PSB(t, "ring", FxMat.Get("ring_thick.png", Blend.Additive, HDR(Blue, 2f), true, 19))
                .Main(0.1f, 0.4f, 0.45f, 0, 0, 1f, 1f).Burst(0.14f, 1, 1, 0.05f).Rotation(0, 360)
                .SizeOverLife((0, 0.5f), (1, 18f)).AlphaOverLife((0, 1), (1, 0));
            new PSB(t, "ring_h", FxMat.Get("ring_shock.png", Blend.Additive, HDR(BlueCore, 1.5f), true, 19))
                .Main(0.1f, 0.5f, 0.55f, 0, 0, 1f, 1f).Burst(0.16f, 1, 1, 0.05f).Horizontal()
                .SizeOverLife((0, 0.5f), (1, 22f)).AlphaOverLife((0, 1), (1, 0));
            new PSB(t, "shards", FxMat.Get("spark.png", Blend.Additive, HDR(BlueCore, 2.2f), true, 20))
                .Main(0.2f, 0.3f, 0.7f, 12f, 34f, 0.2f, 0.45f).Burst(0.14f, 50, 1, 0.05f)
                .Sphere(0.5f, 1).Stretch(0.06f, 0.04f).Drag(2f)
                .AlphaOverLife((0, 1), (1, 0));
            new PSB(t, "bolts", FxMat.Get("lightning_sheet.png", Blend.Additive,
                    HDR(BlueCore, 2.4f), true, 23))
                .Main(0.3f, 0.1f, 0.16f, 0, 0, 3f, 5.5f)
                .Burst(0.12f, 6, 1, 0.05f).Burst(0.2f, 4, 1, 0.05f)
                .Sphere(1.2f, 1).Rotation(0, 360).Sheet(2, 2, 3f, false);
            Smoke(t, "dust", new Color(0.72f, 0.78f, 0.9f, 0.75f), 5)
                .Main(0.2f, 0.9f, 1.5f, 4f, 10f, 2f, 3.5f)
                .Burst(0.16f, 12, 1, 0.05f).Sphere(1, 1).Rotation(0, 360).Drag(3)
                .AlphaOverLife((0, 0.9f), (1, 0));
            // The light colour is a fixed blue, separate from the HDR colours used on the layers.
            FxLight.Add(root, new Color(0.3f, 0.6f, 1f), 22.4f, 4.62f, 0.7f);
            return root;
        }

        /// Purple burst: a centre flash, a purple burst, double ring,
        /// lightning and a spark spray.
        static GameObject PurpleBurst() {
            // A 3.2 s root. Everything fires at time 0 except the second ring (0.08) and two later
            // bolt bursts (0.1 and 0.2). The HDR(Purple, 2.8) burst colour works out to about
            // (0.5, 0.125, 1.25) after the saturation cap.
            var root = Root("purple_burst", 3.2f);
            var t = root.transform;

            // centre flash
            new PSB(t, "flash", FxMat.Get("glow_core.png", Blend.Additive,
                    HDR(new Color(0.8f, 0.5f, 1f), 2.4f), true, 22))
                .Main(0.1f, 0.14f, 0.18f, 0, 0, 6f, 7f).Burst(0, 1, 1, 0.05f)
                .SizeOverLife((0, 0.3f), (0.2f, 1f), (1, 1.6f)).AlphaOverLife((0, 1), (1, 0));
            // purple burst and a double ring snapping wide
            Burst(t, "burst", HDR(Purple, 2.8f), 21).Main(0.3f, 0.5f, 0.7f, 0, 0, 10f, 13f)
                .Burst(0, 3, 1, 0.05f).Rotation(0, 360)
                .AlphaOverLife((0, 1), (0.6f, 0.9f), (1, 0));
            new PSB(t, "ring", FxMat.Get("ring_thick.png", Blend.Additive,
                    HDR(Purple, 2.2f), true, 19))
                .Main(0.1f, 0.55f, 0.6f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f)
                .Burst(0.08f, 1, 1, 0.05f).Rotation(0, 360)
                .SizeOverLife((0, 0.5f), (1, 26f)).AlphaOverLife((0, 1), (1, 0));
            // lightning, then the spark spray
            new PSB(t, "bolts", FxMat.Get("lightning_sheet.png", Blend.Additive,
                    HDR(PurpleHot, 2.5f), true, 23))
                .Main(0.3f, 0.12f, 0.2f, 0, 0, 3f, 6f)
                .Burst(0, 6, 1, 0.05f).Burst(0.1f, 6, 1, 0.05f).Burst(0.2f, 4, 1, 0.05f)
                .Sphere(1.5f, 1).Rotation(0, 360).Sheet(2, 2, 3f, false);
            new PSB(t, "sparks", FxMat.Get("spark.png", Blend.Additive, HDR(PurpleHot, 2.5f), true, 20))
                .Main(0.3f, 0.4f, 1f, 18f, 50f, 0.3f, 0.6f).Burst(0, 70, 1, 0.05f)
                .Sphere(1, 1).Stretch(0.06f, 0.04f).Drag(1.2f)
                .AlphaOverLife((0, 1), (1, 0));
            FxLight.Add(root, new Color(0.7f, 0.3f, 1f), 32f, 5.88f, 1f);
            return root;
        }

        /// <summary>
        /// The largest effect here, with a 6 s root. It layers a white flash and a dark disc fired
        /// 0.05 later, plasma, a burst in two waves, three horizontal rings 0.15 apart that grow to
        /// 70, 160 sparks, smoke starting at 0.25 and a big light. HDR(Color.white, 6) gives 2.9 on
        /// every channel, just under the grey cap of 3. The bolts use Burst(0, 8, 8, 0.12), the
        /// only burst here with a third argument other than 1. Spawn calls Finale.Hold(2.6) for
        /// this name.
        /// </summary>
        static GameObject PurpleNova() {
            var root = Root("purple_nova", 6f);
            var t = root.transform;
            // white-hot flash
            new PSB(t, "white", FxMat.Get("glow_core.png", Blend.Additive, HDR(Color.white, 6f), true, 26))
                .Main(0.1f, 0.5f, 0.55f, 0, 0, 20f, 22f).Burst(0, 1, 1, 0.05f)
                .SizeOverLife((0, 0.1f), (0.25f, 1f), (1, 1.5f)).AlphaOverLife((0, 1), (0.5f, 0.8f), (1, 0));
            // dark core disc
            new PSB(t, "dark", FxMat.Get("glow_soft.png", Blend.Alpha, new Color(0.05f, 0f, 0.1f, 0.95f), true, 24))
                .Main(0.1f, 1.6f, 1.7f, 0, 0, 20f, 21f).Burst(0.05f, 1, 1, 0.05f)
                .SizeOverLife((0, 0.2f), (0.3f, 1f), (1, 1.15f)).AlphaOverLife((0, 0.95f), (0.7f, 0.85f), (1, 0));
            // plasma field
            Plasma(t, "plasma", HDR(Purple, 2.6f), 25).Main(0.6f, 1.2f, 1.8f, 0, 0, 14f, 20f)
                .Burst(0.05f, 5, 1, 0.05f).Rotation(0, 360).RotOverLife(-90, 90)
                .SizeOverLife((0, 0.25f), (0.3f, 1f), (1, 1.25f)).AlphaOverLife((0, 1), (0.7f, 0.9f), (1, 0));
            // big purple burst
            Burst(t, "burst", HDR(PurpleHot, 3f), 25).Main(0.4f, 0.8f, 1.2f, 0, 0, 22f, 30f)
                .Burst(0, 3, 1, 0.05f).Burst(0.2f, 2, 1, 0.05f).Rotation(0, 360)
                .AlphaOverLife((0, 1), (0.6f, 0.9f), (1, 0));
            // ring wavefront
            new PSB(t, "ring", FxMat.Get("ring_thick.png", Blend.Additive, HDR(Purple, 2.4f), true, 23))
                .Main(0.1f, 0.9f, 1f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f).Burst(0.15f, 1, 1, 0.05f)
                .Burst(0.3f, 1, 1, 0.05f).Horizontal()
                .SizeOverLife((0, 1), (1, 70f)).AlphaOverLife((0, 1), (1, 0));
            // repeated lightning bursts
            new PSB(t, "bolts", FxMat.Get("lightning_sheet.png", Blend.Additive,
                    HDR(PurpleHot, 2.8f), true, 27))
                .Main(1.2f, 0.12f, 0.22f, 0, 0, 6f, 14f)
                .Burst(0, 8, 8, 0.12f).Sphere(8, 1).Rotation(0, 360).Sheet(2, 2, 3f, false);
            // spark spray
            new PSB(t, "sparks", FxMat.Get("spark.png", Blend.Additive, HDR(PurpleHot, 2.6f), true, 22))
                .Main(0.5f, 0.8f, 2f, 20f, 70f, 0.4f, 0.9f).Burst(0, 160, 1, 0.05f)
                .Sphere(2f, 1).Stretch(0.06f, 0.04f).Drag(0.8f)
                .AlphaOverLife((0, 1), (1, 0));
            // The smoke waits 0.25 s, so it appears once the flash and burst have had time to
            // fade.
            Smoke(t, "smoke", new Color(0.3f, 0.22f, 0.4f, 0.75f), 6)
                .Main(0.5f, 2.2f, 3.6f, 6f, 18f, 6f, 10f)
                .Burst(0.25f, 26, 1, 0.05f).Sphere(4f, 1).Rotation(0, 360)
                .Drag(2f).SizeOverLife((0, 0.5f), (1, 1.6f))
                .AlphaOverLife((0, 0.9f), (0.5f, 0.6f), (1, 0));
            // The light colour is a fixed violet separate from the layer colours. The other
            // FxLight.Add arguments are the largest in this file.
            FxLight.Add(root, new Color(0.75f, 0.4f, 1f), 72f, 6.72f, 2.2f);
            return root;
        }

        /// Void release: a wide flat ring, scattered star glints and fast
        /// violet streaks.
        static GameObject VoidFlash() {
            // A 1.6 s root. It has a two-particle horizontal ring that grows to 40, 60 glints
            // spread over a Sphere of radius 14, and 90 fast streaks.
            var root = Root("void_flash", 1.6f);
            var t = root.transform;
            new PSB(t, "ring", FxMat.Get("ring_thick.png", Blend.Additive,
                    HDR(new Color(0.8f, 0.9f, 1f), 2.4f), true, 23))
                .Main(0.1f, 0.5f, 0.5f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f).Burst(0.08f, 1, 1, 0.05f)
                .Horizontal()
                .SizeOverLife((0, 1), (1, 40f)).AlphaOverLife((0, 1), (1, 0));
            new PSB(t, "stars", FxMat.Get("flare_star4.png", Blend.Additive,
                    HDR(new Color(0.85f, 0.95f, 1f), 2.4f), true, 22))
                .Main(0.3f, 0.4f, 0.9f, 0, 2f, 0.3f, 1.2f)
                .Burst(0, 60, 1, 0.05f).Sphere(14f, 1).Rotation(-30, 30)
                .SizeOverLife((0, 0), (0.2f, 1f), (1, 0));
            new PSB(t, "streaks", FxMat.Get("streak.png", Blend.Additive,
                    HDR(new Color(0.8f, 0.6f, 1f), 2f), true, 21))
                .Main(0.2f, 0.2f, 0.4f, 30f, 60f, 0.2f, 0.5f)
                .Burst(0, 90, 1, 0.05f).Sphere(1, 1).Stretch(0.35f, 0.06f)
                .AlphaOverLife((0, 1), (1, 0));
            FxLight.Add(root, new Color(0.7f, 0.8f, 1f), 32f, 4.2f, 0.5f);
            return root;
        }

        /// Domain shatter: dark shards flung outward and tumbling, with
        /// violet glints among them.
        static GameObject DomainShatter() {
            var root = Root("domain_shatter", 3.5f);
            var t = root.transform;
            // Both layers in DomainShatter pass 0 as their last FxMat.Get argument, as do both
            // Heal layers. The shards are dark ink blots with alpha blending, so they show against
            // bright backgrounds.
            new PSB(t, "shards", FxMat.Get("ink_blot_1.png", Blend.Alpha, new Color(0.02f, 0.02f, 0.05f, 1f), true, 0))
                .Main(0.3f, 1.2f, 2.2f, 10f, 30f, 0.8f, 3f, false, 0.6f).Burst(0, 90, 1, 0.05f)
                .Sphere(1, 0)
                .Rotation(0, 360).RotOverLife(-200, 200).AlphaOverLife((0, 1), (0.7f, 1), (1, 0));
            new PSB(t, "glints", FxMat.Get("flare_star4.png", Blend.Additive, HDR(new Color(0.8f, 0.7f, 1f), 2f), true, 0))
                .Main(0.3f, 0.5f, 1.2f, 6f, 20f, 0.5f, 1.2f).Burst(0, 60, 1, 0.05f)
                .Sphere(1, 0).Rotation(0, 360)
                .SizeOverLife((0, 1), (1, 0));
            return root;
        }

        /// Heal: glowing motes rising around the body and a ground ring.
        static GameObject Heal(Color c) {
            // The motes use Rate(40) instead of Burst, so they keep rising until the 2.5 s root
            // expires. Their Box emitter is raised 1 unit so the motes surround the body.
            var root = Root("heal", 2.5f);
            var t = root.transform;
            new PSB(t, "motes", FxMat.Get("glow_core.png", Blend.Additive, HDR(c, 1.8f), true, 0))
                .Main(1.2f, 0.8f, 1.4f, 0.2f, 0.6f, 0.08f, 0.2f)
                .Rate(40).Box(new Vector3(0.7f, 1.6f, 0.7f)).ShapePos(new Vector3(0, 1f, 0))
                .Velocity(new Vector3(0, 1.5f, 0), false)
                .AlphaOverLife((0, 0), (0.2f, 1), (1, 0));
            new PSB(t, "ring", FxMat.Get("ring_shock.png", Blend.Additive, HDR(c, 1f), true, 0))
                .Main(0.1f, 0.8f, 0.8f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f).Horizontal()
                .Pos(new Vector3(0, 0.1f, 0))
                .SizeOverLife((0, 0.3f), (1, 3.5f)).AlphaOverLife((0, 1), (1, 0));
            return root;
        }

        /// Eye flare: a white eye glow and a tinted star glint.
        static GameObject EyeFlare(Color c) {
            var root = Root("eye_flare", 1.6f);
            var t = root.transform;
            // Both layers call Local(), unlike most layers here, so a glow attached to a moving
            // head keeps up with it.
            new PSB(t, "glow", FxMat.Get("eye_glow.png", Blend.Additive, HDR(Color.white, 2.5f), true, 30))
                .Main(0.1f, 1.2f, 1.2f, 0, 0, 0.45f, 0.45f).Burst(0, 1, 1, 0.05f).Local()
                .SizeOverLife((0, 0.2f), (0.1f, 1.2f), (0.4f, 0.9f), (1, 0))
                .AlphaOverLife((0, 1), (1, 0));
            new PSB(t, "star", FxMat.Get("flare_star4.png", Blend.Additive, HDR(c, 3f), true, 31))
                .Main(0.1f, 0.6f, 0.6f, 0, 0, 0.9f, 0.9f).Burst(0.05f, 1, 1, 0.05f).Local()
                .Rotation(-10, 10)
                .SizeOverLife((0, 0), (0.15f, 1.2f), (1, 0));
            return root;
        }

        /// Ignition: a yellow flash, a fireball puff, short flames and
        /// rising embers.
        static GameObject FireIgnite() {
            // A 1.4 s root. It has a flash and a fireball puff, flames in two bursts 0.1 apart, 20
            // embers and a warm light.
            var root = Root("fire_ignite", 1.4f);
            var t = root.transform;
            new PSB(t, "flash", FxMat.Get("glow_core.png", Blend.Additive, HDR(FireYellow, 3f), true, 22))
                .Main(0.1f, 0.14f, 0.18f, 0, 0, 1.6f, 2f).Burst(0, 1, 1, 0.05f)
                .SizeOverLife((0, 0.3f), (0.3f, 1f), (1, 1.3f)).AlphaOverLife((0, 1), (1, 0));
            // BookRange takes an 8 × 8 book and limits it to the 0.02–0.42 span, which only
            // affects the painted explosion branch of Fireball. It is called after SizeOverLife.
            Fireball(t, "puff", 0.9f, 20)
                .Main(0.1f, 0.35f, 0.5f, 0.2f, 0.8f, 0.7f, 1f)
                .Burst(0, 3, 1, 0.05f).Rotation(0, 360)
                .SizeOverLife((0, 0.5f), (1, 1.3f)).BookRange(8, 8, 0.02f, 0.42f, true)
                .AlphaOverLife((0, 1), (0.6f, 0.9f), (1, 0));
            Fire(t, "flame", false, 0.85f, 21)
                .Main(0.3f, 0.4f, 0.7f, 0.3f, 1.2f, 0.6f, 1f)
                .Burst(0, 4, 1, 0.05f).Burst(0.1f, 3, 1, 0.05f).Sphere(0.1f, 1)
                .Pivot(new Vector3(0, 0.3f, 0)).Rotation(-12, 12)
                .AlphaOverLife((0, 0), (0.2f, 1), (1, 0));
            Embers(t, "embers", 1f, 21)
                .Main(0.2f, 0.4f, 0.9f, 2f, 7f, 0.12f, 0.3f, false, -0.3f)
                .Burst(0, 20, 1, 0.05f).Sphere(0.15f, 1).Drag(1.5f)
                .AlphaOverLife((0, 1), (1, 0));
            FxLight.Add(root, new Color(1f, 0.6f, 0.25f), 7.2f, 2.52f, 0.4f);
            return root;
        }

        /// Burning ground: looping flames, wisps and embers in a ring,
        /// smoke above and a flickering point light.
        static GameObject GroundFire() {
            var root = Root("ground_fire", 9f);
            var t = root.transform;
            // FxLife.On is applied a second time with an extra 6.5. That value matches the 6.5
            // first Main argument on every emitter below.
            FxLife.On(root, 9f, 6.5f);
            // The flames, wisps and embers all emit with Rate from flat circles of radius 1–1.1,
            // and each caps MaxScreen at 4 except the embers. The smoke loop sits 2.2 above them
            // and is skipped under TabsLook.
            Fire(t, "flames", false, 0.8f, 12)
                .Main(6.5f, 0.7f, 1.1f, 0.2f, 0.8f, 1.6f, 2.8f, true, 0f)
                .Rate(9).Circle(1.1f, 1, 360).ShapeRot(new Vector3(90, 0, 0))
                .Pivot(new Vector3(0, Glow, 0)).Rotation(-8, 8)
                .SizeOverLife((0, 0.5f), (0.3f, 1f), (1, 0.8f))
                .AlphaOverLife((0, 0), (0.15f, 1), (0.75f, 0.9f), (1, 0)).MaxScreen(4f);
            Fire(t, "wisps", true, 0.7f, 13)
                .Main(6.5f, 0.8f, 1.4f, 1f, 2.4f, 1.4f, 2.4f, true, 0f)
                .Rate(7).Circle(1f, 1, 360).ShapeRot(new Vector3(90, 0, 0))
                .Pivot(new Vector3(0, 0.3f, 0)).Rotation(-12, 12)
                .AlphaOverLife((0, 0), (0.2f, 0.9f), (1, 0)).MaxScreen(4f);
            Embers(t, "embers", 1f, 14)
                .Main(6.5f, 0.8f, 1.8f, 1.5f, 4f, 0.1f, 0.26f, true, -0.25f)
                .Rate(14).Circle(1.1f, 1, 360).ShapeRot(new Vector3(90, 0, 0))
                .Noise(1.2f, 0.6f, 0.5f)
                .AlphaOverLife((0, 1), (0.7f, 1), (1, 0));
            if (!TabsLook.On)
                SmokeLoop(t, "smoke", new Color(0.85f, 0.56f, 0.43f, 0.4f), 3)
                    .Main(6.5f, 1.8f, 2.8f, 0.8f, 1.6f, 2.6f, 4f, true, 0f)
                    .Rate(1.6f).Circle(0.6f, 1, 360).ShapeRot(new Vector3(90, 0, 0))
                    .Pos(new Vector3(0, 2.2f, 0)).Rotation(-10, 10)
                    .SizeOverLife((0, 0.6f), (1, 1.4f))
                    .AlphaOverLife((0, 0), (0.25f, 0.8f), (1, 0));
            // Under TabsLook the effect ends here without a light. Otherwise a point light and a
            // LightFlicker are added to the template, and Instantiate copies both components to
            // every spawned copy.
            if (TabsLook.On) return root;
            var light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.55f, 0.2f);
            light.range = 9f;
            light.intensity = 2.5f;
            // Shadows are off for this light. It is added by hand rather than through FxLight, and
            // LightFlicker on the same root sits alongside it.
            light.shadows = LightShadows.None;
            root.AddComponent<LightFlicker>();
            return root;
        }

        /// A burst of embers drifting outward.
        static GameObject EmberBurst() {
            // A single ember layer: 70 embers emitted at once from a sphere, with Noise for drift
            // and a 3 s root.
            var root = Root("ember_burst", 3f);
            Embers(root.transform, "embers", 1.1f, 22)
                .Main(0.3f, 1f, 2.4f, 4f, 16f, 0.14f, 0.4f, false, 0.3f)
                .Burst(0, 70, 1, 0.05f).Sphere(0.6f, 1).Drag(1.2f).Noise(1.5f, 0.5f, 0.5f)
                .AlphaOverLife((0, 1), (0.7f, 1), (1, 0));
            return root;
        }

        /// Shrine rising: a wide ring of dark red dust and a huge red
        /// ground shockwave.
        static GameObject ShrineRise() {
            // Dust rises in two waves (20 particles, then 14 after 0.2) from a flat circle of
            // radius 6. A horizontal red ring grows from 4 to 60 in two waves.
            var root = Root("shrine_rise", 4f);
            var t = root.transform;
            Smoke(t, "dust", new Color(0.25f, 0.05f, 0.06f, 0.8f), 4)
                .Main(0.6f, 1.4f, 2.4f, 5f, 12f, 3f, 5f)
                .Burst(0, 20, 1, 0.05f).Burst(0.2f, 14, 1, 0.05f).Circle(6f, 0.2f, 360)
                .ShapeRot(new Vector3(90, 0, 0))
                .Pos(new Vector3(0, 0.6f, 0)).Rotation(0, 360).Drag(3)
                .SizeOverLife((0, 0.6f), (1, 1.7f))
                .AlphaOverLife((0, 0.9f), (0.5f, 0.6f), (1, 0));
            new PSB(t, "ring", FxMat.Get("ring_shock.png", Blend.Additive,
                    HDR(new Color(1f, 0.15f, 0.12f), 1.8f), true, 19))
                .Main(0.1f, 0.9f, 1f, 0, 0, 1f, 1f).Burst(0, 1, 1, 0.05f).Burst(0.2f, 1, 1, 0.05f)
                .Horizontal().Pos(new Vector3(0, 0.15f, 0))
                .SizeOverLife((0, 4f), (1, 60f)).AlphaOverLife((0, 1), (1, 0));
            return root;
        }

        /// Drifting petals: the shipped petal sheet, dark red ink blots
        /// otherwise. Lives until the caller removes it.
        static GameObject Petals() {
            // Created without Root, so there is no FxLife and nothing here ends it. The root is
            // still made inactive, which Spawn's activation relies on.
            var root = new GameObject("petals");
            root.SetActive(false);
            var t = root.transform;
            // The petal sheet is shown untinted (white) and animated. The ink blot fallback is
            // tinted dark red and stays static, because only the petal texture gets a sheet.
            string tex = H("petal_debris.png") ? "petal_debris.png" : "ink_blot_2.png";
            var petals = new PSB(t, "petals", FxMat.Get(tex, Blend.Alpha,
                    tex == "ink_blot_2.png" ? new Color(0.4f, 0.02f, 0.03f, 1f) : Color.white, true, 9))
                .Main(4f, 2.5f, 4.5f, 1f, 4f, 0.2f, 0.75f, true, 0f)
                .Rate(42).Max(260).Sphere(1, 1).Rotation(0, 360).RotOverLife(-160, 160)
                .Noise(2.2f, 0.25f, 0.4f).Velocity(new Vector3(0.8f, 1.6f, 0.3f), false)
                .AlphaOverLife((0, 0), (0.15f, 1), (0.8f, 1), (1, 0));
            // Each petal starts on a random one of the 16 sheet frames so the falling petals do
            // not flip in unison.
            if (tex == "petal_debris.png")
                petals.Sheet(4, 4).SheetStartFrameRandom(16);
            // The returned root holds a single continuous layer at Rate(42), with Max(260) on the
            // particle count, Noise and an upward Velocity.
            return root;
        }
    }
}
