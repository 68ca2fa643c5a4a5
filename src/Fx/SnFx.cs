/*
 * Static entry points that build visual effects at a point or on a transform. The usual path
 * clamps a size or duration into a range, creates a root through SnK.Root at a given or
 * ground-snapped point, adds NrP emitters coloured from SnTones, calls NrK.Shake, and passes the
 * root to NrK.Go with a duration. Longer effects instead add a component to a new GameObject and
 * let it run: orb shots, staff forming, dome, lava rain, fusion, transfer and cloak. The shared
 * state is small: three lazily built materials, the charges map that links AvatarCharge to a later
 * AvatarForm by instance ID, and the SnCloak.Live registry that holds one cloak per body.
 * AvatarCharge has to run before AvatarForm for the stored lift to be flung. Without it,
 * AvatarForm looks for any stored lift within 6 units.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using NR.Hero;

namespace NR.Fx
{
    public static class SnFx
    {
        /// <summary>
        /// Cached materials behind the Gold, Lava and Dark properties, built on first read by Mat.
        /// </summary>
        private static Material gold;
        private static Material lava;
        private static Material dark;

        public const float KunitsukamiMerge = 0.75f;

        /// <summary>
        /// Lazy getter. Unity's overloaded bool test treats a destroyed Material as false, so a
        /// destroyed cache is rebuilt on the next read. Lava and Dark below work the same way.
        /// </summary>
        internal static Material Gold
        {
            get
            {
                if (!gold) return gold = Mat(new Color(1f, 0.78f, 0.2f, 0.55f));
                return gold;
            }
        }

        internal static Material Lava
        {
            get
            {
                if (!lava) return lava = Mat(new Color(1f, 0.35f, 0.05f, 0.9f));
                return lava;
            }
        }

        internal static Material Dark
        {
            get
            {
                if (!dark) return dark = Mat(new Color(0.03f, 0.03f, 0.04f, 1f));
                return dark;
            }
        }

        /// <summary>
        /// Builds a Standard-shader material in the given colour. Any alpha below 1 switches it to
        /// premultiplied transparency; opaque colours such as Dark's alpha of 1 keep the default
        /// opaque setup.
        /// </summary>
        private static Material Mat(Color c)
        {
            var mat = new Material(Shader.Find("Standard")) { color = c, name = "JJK_sn_standin" };
            if (c.a < 1f)
            {
                // Standard shader mode 3 with One / OneMinusSrcAlpha blending, no depth writes,
                // the premultiply keyword and queue 3000 (the Transparent queue). All of these
                // must be set together for alpha to blend.
                mat.SetFloat("_Mode", 3f);
                mat.SetInt("_SrcBlend", (int)BlendMode.One);
                mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                mat.SetInt("_ZWrite", 0);
                mat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                mat.renderQueue = 3000;
            }
            UnityEngine.Object.DontDestroyOnLoad(mat);
            return mat;
        }

        /// <summary>
        /// Spawns an Object-only primitive with the given material, position and scale. The
        /// collider is destroyed so the shape never takes part in physics. Destroy is deferred, so
        /// the collider still exists until the end of the frame.
        /// </summary>
        internal static GameObject Shape(PrimitiveType type, Material mat, Vector3 pos, Vector3 scale, string name)
        {
            var go = GameObject.CreatePrimitive(type);
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = "JJK_sn_" + name;
            go.transform.position = pos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>
        /// Runs a coroutine on the plugin's MonoBehaviour, so static code can start routines.
        /// Returns null and starts nothing when there is no plugin instance.
        /// </summary>
        internal static Coroutine Run(IEnumerator routine)
        {
            if (!NRPlugin.Instance) return null;
            return NRPlugin.Instance.StartCoroutine(routine);
        }

        /// <summary>
        /// Adds SnOrbStyle only if it is not already present, then calls Setup every time. Repeat
        /// calls therefore restyle the same component instead of stacking new ones.
        /// </summary>
        public static void StyleOrbs(MdOrbs orbs)
        {
            if (!orbs) return;
            var style = orbs.GetComponent<SnOrbStyle>();
            if (!style) style = orbs.gameObject.AddComponent<SnOrbStyle>();
            style.Setup(orbs);
        }

        public static void OrbShot(Transform orb, Vector3 to, float speed, Action<Vector3> onHit)
        {
            // With no orb to fly, the hit callback still fires at once with the target point, so
            // callers always get their onHit.
            if (!orb)
            {
                onHit?.Invoke(to);
                return;
            }
            var go = new GameObject("JJK_snfx_orbshot");
            go.AddComponent<SnOrbShot>().Go(orb, to, speed, onHit);
        }

        /// <summary>
        /// Gold flash, ripples, sparks and dark flecks oriented to a surface normal. Size is
        /// clamped to 0.3..3; for example, size 2 gives a star of 3 units and a shake of 3 + 2·2 =
        /// 7.
        /// </summary>
        public static void ShieldBlock(Vector3 pos, Vector3 normal, float size)
        {
            // A near-zero normal cannot be normalised or aimed at, so it falls back to world
            // forward.
            if (normal.sqrMagnitude < 0.0001f) normal = Vector3.forward;
            normal.Normalize();
            var s = Mathf.Clamp(size, 0.3f, 3f);
            var tone = SnTones.Gold;
            // The root sits 0.08 units out along the normal. The up hint switches to forward when
            // the normal is within about 18° of vertical, because LookRotation has no stable roll
            // when forward and up are parallel.
            var root = SnK.Root("shield_hit", pos + normal * 0.08f,
                Quaternion.LookRotation(normal, Mathf.Abs(normal.y) > 0.95f ? Vector3.forward : Vector3.up));
            var t = root.transform;
            new NrP(t, "star").Life(0.07f, 0.07f).Size(1.5f * s, 1.5f * s).Burst(1, 0f).Point().Roll()
                .Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.8f, true)).Color(tone.core);
            // Three ripples start 0, 0.05 and 0.1 s apart, each pushed a further 0.02 units along
            // the normal.
            for (int i = 0; i < 3; i++)
            {
                new NrP(t, "ripple" + i).Delay(i * 0.05f).Life(0.24f, 0.24f).Size(1.9f * s, 1.9f * s).Burst(1, 0f).Point()
                    .LocalAlign().At(Vector3.forward * 0.02f * i, new Vector3(90f, 0f, 0f))
                    .Mesh(NrMat.Flat(1.7f, true), new[] { NrMesh.BandThin })
                    .Steps(new[] { (0f, tone.core), (0.3f, tone.body), (0.68f, tone.dark) })
                    .SizeOver(NrCurves.C(new[] { 0f, 0.2f, 0.3f, 0.75f, 1f, 1f }));
            }
            new NrP(t, "glance").Life(0.16f, 0.32f).Speed(9f * s, 18f * s).Size(0.05f * s, 0.09f * s).Burst(14, 0f)
                .Circle(0.25f * s, 0f, false, 360f).Gravity(0.8f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0f, 0f).Color(tone.core, tone.body)
                .SizeOver(NrCurves.Shrink).Drag(0.25f, 0f, 0f)
                .Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.8f, true), true, 0.1f);
            new NrP(t, "flecks").Life(0.25f, 0.45f).Speed(4f * s, 9f * s).Size(0.08f * s, 0.16f * s).Burst(10, 0f)
                .Circle(0.6f * s, 0f, false, 360f).Rot3D()
                .Mesh(NrMat.Tint(SnTones.OrbBlack, 1f, true), new[] { NrMesh.Shard })
                .SizeOver(NrCurves.Shrink).Drag(0.22f, 0f, 0f).Spin3D(500f);
            NrK.Shake(pos, 3f + 2f * s);
            NrK.Go(root, 0.8f);
        }

        /// <summary>
        /// Makes sure the staff object is active before SnStaffForm drives it. The duration is
        /// floored at 0.15 s.
        /// </summary>
        public static void StaffForm(Transform staff, float seconds)
        {
            if (!staff) return;
            if (!staff.gameObject.activeSelf) staff.gameObject.SetActive(true);
            var go = new GameObject("JJK_snfx_staffform");
            go.AddComponent<SnStaffForm>().Go(staff, Mathf.Max(0.15f, seconds));
        }

        /// <summary>
        /// Snaps to the ground below pos, then configures SnDome before calling Build, so Build
        /// sees the clamped radius (at least 1.5), seconds (at least 0.4), the lava flag and the
        /// tick callback. NrK.Go gets the dome's seconds plus 2.5.
        /// </summary>
        public static void ShurikenDome(Vector3 pos, float radius, float seconds, bool lava, Action<float> onTick)
        {
            var ground = SnK.Ground(pos, out _);
            var root = SnK.Root(lava ? "lava_dome" : "dome", ground, Quaternion.identity);
            var dome = root.AddComponent<SnDome>();
            dome.radius = Mathf.Max(1.5f, radius);
            dome.seconds = Mathf.Max(0.4f, seconds);
            dome.lava = lava;
            dome.onTick = onTick;
            dome.Build();
            NrK.Go(root, dome.seconds + 2.5f);
        }

        /// <summary>
        /// The radius is floored at 2 before SnLavaRain.Setup. Each rock is reported through
        /// onRock.
        /// </summary>
        public static void LavaRain(Vector3 pos, float radius, Action<Vector3> onRock)
        {
            var root = SnK.Root("lava_rain", SnK.Ground(pos));
            root.AddComponent<SnLavaRain>().Setup(Mathf.Max(2f, radius), onRock);
            NrK.Go(root, 4f);
        }

        /// <summary>
        /// Size is clamped to 0.4..6 and the radius is 4.6·s. A blast is "low" when pos is less
        /// than 4·s above the ground. A low blast is anchored on the ground, has its centre raised
        /// 0.6·s and adds ground rings, dust, debris and an optional crater. A high blast stays at
        /// pos. Example: s = 1 at 3 units up gives low, radius 4.6 and 32 lumps.
        /// </summary>
        public static void BeastBallBlast(Vector3 pos, float size, bool weight = true)
        {
            var s = Mathf.Clamp(size, 0.4f, 6f);
            var ground = SnK.Ground(pos, out var normal);
            var low = pos.y - ground.y < 4f * s;
            var at = low ? ground : pos;
            var root = SnK.Root("beast_blast", at, Quaternion.identity);
            var t = root.transform;
            var tone = SnTones.Beast;
            var radius = 4.6f * s;
            var mid = Vector3.up * (low ? 0.6f * s : 0f);
            // weight controls the screen flash and is also passed on to NrBoom.Blast.
            if (weight) ScreenFx.Flash(new Color(1f, 0.97f, 1f), 0.04f, 0.12f);
            NrBoom.Blast(at, radius * 0.5f, tone, low, 0f, weight);
            new NrP(t, "star").Life(0.12f, 0.12f).Size(radius * 2.6f, radius * 2.6f).Burst(1, 0f).Point().Roll()
                .At(mid, Vector3.zero).Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 3.4f, true)).Color(Color.white);
            new NrP(t, "core").Life(0.22f, 0.22f).Size(radius * 0.9f, radius * 0.9f).Burst(1, 0f).Point().Rot3D()
                .At(mid, Vector3.zero).Mesh(NrMat.Flat(3f, true), new[] { NrMesh.Ball }).Color(tone.core)
                .SizeOver(NrCurves.C(new[] { 0f, 0.6f, 0.3f, 1f, 1f, 0f }));
            new NrP(t, "fireball").Delay(0.03f).Life(0.75f, 0.75f).Size(radius * 1.7f, radius * 1.7f).Burst(1, 0f).Point()
                .Rot3D().At(mid, Vector3.zero).Mesh(NrMat.Flat(2f, true), new[] { NrMesh.Blob(2) })
                .Steps(new[] { (0f, Color.white), (0.12f, tone.core), (0.4f, tone.body), (0.75f, tone.dark) })
                .SizeOver(NrCurves.C(new[] { 0f, 0.3f, 0.2f, 1f, 0.6f, 0.92f, 1f, 0f })).Spin3D(30f);
            new NrP(t, "shell").Delay(0.04f).Life(0.55f, 0.55f).Size(radius * 3.4f, radius * 3.4f).Burst(1, 0f).Point()
                .At(mid, Vector3.zero).Color(tone.body).Mesh(NrMat.Erode(1.5f), new[] { NrMesh.Sphere })
                .SizeOver(NrCurves.Shock).Alpha(new[] { (0f, 0.55f), (0.3f, 0.42f), (1f, 0.2f) });
            new NrP(t, "shell2").Delay(0.1f).Life(0.5f, 0.5f).Size(radius * 2.4f, radius * 2.4f).Burst(1, 0f).Point()
                .At(mid, Vector3.zero).Color(tone.core).Mesh(NrMat.Erode(1.8f), new[] { NrMesh.Sphere })
                .SizeOver(NrCurves.Shock).Alpha(new[] { (0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f) });
            // The lump count grows with size: RoundToInt(26 + 6·s) gives 32 at s = 1 and 62 at s =
            // 6. Speeds scale with √s, so larger blasts do not throw lumps in proportion to their
            // size.
            new NrP(t, "lumps").Delay(0.03f).Life(0.55f, 1f).Speed(14f * Mathf.Sqrt(s), 30f * Mathf.Sqrt(s))
                .Size(0.6f * s, 1.3f * s).Burst(Mathf.RoundToInt(26f + 6f * s), 0f).Hemi(radius * 0.25f, 1f)
                .At(mid, Vector3.zero).Rot3D().Mesh(NrMat.Flat(1.8f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, Color.white), (0.15f, tone.core), (0.45f, tone.body), (0.8f, tone.dark) })
                .SizeOver(NrCurves.Pop).Drag(0.12f, 0f, 0f).Spin3D(90f);
            new NrP(t, "streaks").Life(0.25f, 0.45f).Speed(40f, 75f).Size(0.08f * s, 0.16f * s).Burst(30, 0f)
                .Hemi(radius * 0.2f, 1f).At(mid, Vector3.zero)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f, true), 0f, 0f).Color(Color.white, tone.core)
                .SizeOver(NrCurves.Shrink).Drag(0.15f, 0f, 0f)
                .Trail(0.35f, NrCurves.Taper, NrMat.Flat(1.8f, true), true, 0.1f);
            if (low)
            {
                // A child rotated from world up to the ground normal, so the rings, dust and
                // debris under it lie flat on slopes.
                var flat = new GameObject("flat").transform;
                flat.SetParent(t, false);
                flat.rotation = Quaternion.FromToRotation(Vector3.up, normal);
                SnK.GroundRing(flat, Vector3.zero, radius * 4.5f, 0.6f, tone, 1.7f, true);
                SnK.GroundRing(flat, Vector3.up * 0.04f, radius * 3f, 0.45f,
                    new NrTone { core = Color.white, body = tone.core, dark = tone.body, glow = 1.8f }, 1.9f, false);
                // The dust count is 40 + 6·s rounded and kept in 40..80; for example, s = 1 gives
                // 46.
                SnK.DustRing(flat, radius * 0.5f, 18f + 4f * s, Mathf.Clamp(Mathf.RoundToInt(40f + 6f * s), 40, 80), 0.85f, 1.9f);
                new NrP(flat, "bank").Delay(0.15f).Life(1.4f, 2.2f).Speed(3f * Mathf.Sqrt(s), 7f * Mathf.Sqrt(s))
                    .Size(1.1f * s, 1.8f * s).Burst(Mathf.RoundToInt(16f + 3f * s), 0f).Hemi(radius * 0.4f, 1f).Rot3D()
                    .Mesh(NrMat.Lit(NrTones.SmokeLight), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.1f, 0f, 0f)
                    .Force(Vector3.up * 1.2f).Spin3D(20f).MaxSize(30f);
                SnK.Pebbles(flat, 30, 16f * Mathf.Sqrt(s), 0.25f * s);
                // The debris count is clamped to 12..36 (s = 1 gives 16, s = 6 gives 36), and the
                // debris size factor is clamped to 0.8..2.4.
                SnDebris.Throw(ground, radius * 0.6f, Mathf.Clamp(Mathf.RoundToInt(12f + 4f * s), 12, 36),
                    14f + 3f * s, 6f + 2f * s, 0.28f, Mathf.Clamp(s * 0.8f, 0.8f, 2.4f), null);
                // The crater only appears for low blasts with the BlastCrater toggle on. It is
                // scheduled 0.05 s after the blast through SnK.At.
                if (BlastCrater)
                    SnK.At(root, 0.05f, () => SnK.Crater(ground, radius * 1.15f, 3f));
            }
            NrK.Shake(at, 30f + 2f * s);
            NrK.Go(root, 3.2f);
        }

        /// <summary>
        /// Charge-up around the avatar, with duration clamped to 0.3..6 s. The effects centre on
        /// B[1] when it is set and on the avatar transform otherwise.
        /// </summary>
        public static void AvatarCharge(HeroAvatar him, float seconds)
        {
            if (!him) return;
            seconds = Mathf.Clamp(seconds, 0.3f, 6f);
            var tone = SnTones.Gold;
            var chest = him.B[1] ? him.B[1] : him.transform;
            SnK.Gather(chest, chest.position, 9f, seconds, tone, 110f, 1.6f);
            var ground = SnK.Ground(him.transform.position);
            SnK.Rumble(ground, 8f, seconds, 1.3f);
            // The rising lift finishes at 95% of the charge time. It is stored under the avatar's
            // instance ID so that AvatarForm can find it and fling it.
            var lift = SnLift.Rise(ground, 2.4f, 10f, 26, 1f, 4.2f, seconds * 0.95f, 1.2f);
            charges[him.GetInstanceID()] = lift;
            SnK.Cracks(ground, 1.2f, 6f, 8, 20f);
            var root = SnK.Root("avatar_charge", chest.position);
            // NrFollow keeps the charge emitters on the chest transform while the avatar moves.
            root.AddComponent<NrFollow>().target = chest;
            var t = root.transform;
            new NrP(t, "core").Life(seconds, seconds).Size(0.7f, 0.7f).Burst(1, 0f).Point().Rot3D()
                .Mesh(NrMat.Flat(2f, true), new[] { NrMesh.Ball }).Color(tone.body)
                .SizeOver(NrCurves.C(new[] { 0f, 0f, 0.15f, 0.2f, 0.9f, 1f, 1f, 1.15f })).Spin3D(200f);
            // The looping shell emits 4 per second for the whole charge.
            new NrP(t, "shell").Loop(1f).Duration(seconds).Rate(4f).Life(0.22f, 0.22f).Size(2.4f, 2.4f).Point().Rot3D()
                .Color(tone.body).Mesh(NrMat.Erode(1.4f), new[] { NrMesh.Sphere })
                .SizeOver(NrCurves.C(new[] { 0f, 1f, 1f, 0.25f })).Alpha(new[] { (0f, 0.5f), (1f, 0.25f) });
            new NrP(t, "licks").Duration(seconds).Rate(40f).Life(0.3f, 0.55f).Speed(0.5f, 1.5f).Size(0.12f, 0.3f)
                .Sphere(0.5f, 1f).Rot3D().Mesh(NrMat.Flat(1.5f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, tone.core), (0.2f, tone.body), (0.62f, tone.dark) })
                .SizeOver(NrCurves.C(new[] { 0f, 0.6f, 0.15f, 1f, 1f, 0f })).Force(Vector3.up * 5f).Spin3D(140f);
            NrK.Go(root, seconds + 0.8f);
        }

        /// <summary>
        /// Applies the skin and runs its Form, then plays a burst scaled by k = max(0.4,
        /// Scale/5.5). For example, Scale 11 gives k = 2, height 24, a pillar burst of
        /// RoundToInt(56·√2) = 79 and a ground ring 92 wide. Duration is clamped to 0.2..6 s.
        /// </summary>
        public static void AvatarForm(HeroAvatar avatar, float seconds)
        {
            if (!avatar) return;
            seconds = Mathf.Clamp(seconds, 0.2f, 6f);
            SnAvatarSkin.Apply(avatar);
            // Of may return null, so the null-conditional skips Form when no skin is attached.
            SnAvatarSkin.Of(avatar)?.Form(seconds);
            var k = Mathf.Max(0.4f, avatar.Scale / 5.5f);
            var height = 12f * k;
            var ground = SnK.Ground(avatar.transform.position, out var normal);
            // The root is rotated from up to the ground normal, so the pillar and rings follow the
            // slope under the avatar.
            var root = SnK.Root("avatar_form", ground, Quaternion.FromToRotation(Vector3.up, normal));
            var t = root.transform;
            var tone = SnTones.Gold;
            var mid = Vector3.up * 1.3f;
            SnK.Flash(t, mid, 14f * k, tone.core, 3.2f, true);
            new NrP(t, "core").Life(0.16f, 0.16f).Size(4f * k, 4f * k).Burst(1, 0f).Point().Rot3D().At(mid, Vector3.zero)
                .Mesh(NrMat.Flat(2.8f, true), new[] { NrMesh.Ball }).Color(tone.core).SizeOver(NrCurves.Shrink);
            SnK.Pillar(t, Vector3.zero, 3.6f * k, 34f * k, 0.75f, tone);
            new NrP(t, "pillar").Life(0.5f, 0.95f).Speed(height * 1.1f, height * 2.2f).Size(1f * k, 2.2f * k)
                .Burst(Mathf.RoundToInt(56f * Mathf.Sqrt(k)), 0f).Cone(14f, 1f * k, true).Rot3D()
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, tone.core), (0.22f, tone.body), (0.68f, tone.dark) })
                .SizeOver(NrCurves.Pop).Drag(0.13f, 0f, 0f).Spin3D(90f);
            new NrP(t, "outward").Life(0.45f, 0.85f).Speed(14f * k, 26f * k).Size(0.6f * k, 1.2f * k).Burst(30, 0f)
                .Circle(1.2f * k, 0f, true, 360f).At(Vector3.up * 0.6f, Vector3.zero).Rot3D()
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, tone.core), (0.2f, tone.body), (0.66f, tone.dark) })
                .SizeOver(NrCurves.Pop).Drag(0.15f, 0f, 0f).Force(Vector3.up * 4f).Spin3D(90f);
            new NrP(t, "streams").Life(0.8f, 1.2f).Speed(12f * k, 20f * k).Size(0.55f * k, 0.9f * k).Burst(18, 0f)
                .Cone(30f, 1.2f * k, true).At(Vector3.up * 0.3f, Vector3.zero).Color(tone.core, tone.body)
                .Orbit(0f, 2.6f, 0f, 0f).Noise(1.4f, 0.3f, true, 0.5f).Drag(0.16f, 0.5f, 0f).TrailsOnly()
                .Trail(0.35f, NrCurves.Stroke, NrMat.Flat(1.6f, true), true, 0.1f);
            new NrP(t, "shell").Life(0.45f, 0.45f).Size(16f * k, 16f * k).Burst(1, 0f).Point()
                .At(Vector3.up * height * 0.45f, Vector3.zero).Color(tone.body)
                .Mesh(NrMat.Erode(1.4f), new[] { NrMesh.Sphere }).SizeOver(NrCurves.Shock)
                .Alpha(new[] { (0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f) });
            SnK.GroundRing(t, Vector3.zero, 46f * k, 0.6f, tone, 1.7f, true);
            SnK.GroundRing(t, Vector3.up * 0.03f, 20f * k, 0.4f, SnTones.Dust, 1.1f, false);
            SnK.DustRing(t, 2.5f * k, 20f * k, 46, 0.85f, 1.8f);
            SnK.Pebbles(t, 18, 13f * k, 0.22f * k);
            SnK.Cracks(ground, 2f * k, 10f * k, 12, 25f);
            SnDebris.Throw(ground, 5f * k, 14, 12f * Mathf.Sqrt(k), 7f, 0.3f, 1.3f * Mathf.Sqrt(k), null);
            // Prefers the lift stored by AvatarCharge for this exact avatar and otherwise searches
            // for a nearby one. The inner check skips a lift whose object has been destroyed.
            if (charges.TryGetValue(avatar.GetInstanceID(), out var lift) || TakeCharge(avatar.transform.position, out lift))
            {
                if (lift) lift.Fling(ground, 11f);
            }
            NrK.Shake(ground, 24f);
            new NrP(t, "rise").Duration(seconds).Rate(36f).Life(0.5f, 0.9f).Speed(4f * k, 9f * k).Size(0.5f * k, 1.1f * k)
                .Circle(2.6f * k, 1f, true, 360f).Rot3D().Mesh(NrMat.Flat(1.55f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, tone.core), (0.22f, tone.body), (0.66f, tone.dark) })
                .SizeOver(NrCurves.Pop).Force(Vector3.up * 8f * k).Drag(0.08f, 0f, 0f).Spin3D(90f);
            // Runs when the forming ends. The avatar may be gone by then, so the callback returns
            // early. Otherwise it bursts at B[1], or at 55% of the height above the feet, and adds
            // a separate ground ring under that point.
            SnK.At(root, seconds, () =>
            {
                if (!avatar) return;
                var at = avatar.B[1] ? avatar.B[1].position : avatar.transform.position + Vector3.up * height * 0.55f;
                var whole = SnK.Root("avatar_whole", at);
                new NrP(whole.transform, "shell").Life(0.4f, 0.4f).Size(15f * k, 15f * k).Burst(1, 0f).Point()
                    .Color(tone.body).Mesh(NrMat.Erode(1.5f), new[] { NrMesh.Sphere }).SizeOver(NrCurves.Shock)
                    .Alpha(new[] { (0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f) });
                new NrP(whole.transform, "star").Life(0.1f, 0.1f).Size(10f * k, 10f * k).Burst(1, 0f).Point().Roll()
                    .Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 2.8f, true)).Color(tone.core);
                var ring = SnK.Root("avatar_whole_ring", SnK.Ground(at));
                SnK.GroundRing(ring.transform, Vector3.zero, 36f * k, 0.5f, tone, 1.5f, true);
                NrK.Go(ring, 1f);
                NrK.Shake(at, 12f);
                NrK.Go(whole, 0.8f);
            });
            NrK.Go(root, seconds + 2f);
        }

        /// <summary>
        /// Linear scan of charges that returns the first live lift whose Centre is within 6 units
        /// of near (36 is 6 squared). Dictionary enumeration order decides which lift wins when
        /// several are in range.
        /// </summary>
        private static bool TakeCharge(Vector3 near, out SnLift lift)
        {
            lift = null;
            foreach (var pair in charges)
            {
                if (pair.Value && (pair.Value.Centre - near).sqrMagnitude < 36f)
                {
                    lift = pair.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Duration is clamped to 0.15..6 s. Unlike AvatarForm this does not call Apply, so Fade
        /// only runs when a skin is already attached. Without B[1], the effect starts 6·s above the
        /// feet.
        /// </summary>
        public static void AvatarFade(HeroAvatar avatar, float seconds)
        {
            if (!avatar) return;
            seconds = Mathf.Clamp(seconds, 0.15f, 6f);
            SnAvatarSkin.Of(avatar)?.Fade(seconds);
            var s = Mathf.Max(0.4f, avatar.Scale / 5.5f);
            var at = avatar.B[1] ? avatar.B[1].position : avatar.transform.position + Vector3.up * 6f * s;
            var root = SnK.Root("avatar_fade", at);
            root.AddComponent<NrFollow>().target = avatar.B[1] ? avatar.B[1] : avatar.transform;
            var tone = SnTones.Gold;
            SnK.Flames(root.transform, "shed", 30, 3f * s, 2f * s, 6f * s, 0.5f * s, 1.1f * s, tone, 1.5f, 0.5f, 0.9f);
            // Fires at 90% of the fade. If the avatar has been destroyed, the puff appears at the
            // captured start point instead of above its feet.
            SnK.At(root, seconds * 0.9f, () =>
            {
                var from = avatar ? avatar.transform.position + Vector3.up * 1.3f : at;
                var gone = SnK.Root("avatar_gone", from);
                SnK.Flames(gone.transform, "puff", 18, 0.6f, 3f, 8f, 0.3f, 0.7f, tone, 1.6f, 0.3f, 0.6f);
                new NrP(gone.transform, "ring").Life(0.2f, 0.2f).Size(5f, 5f).Burst(1, 0f).Point().Rot3D()
                    .Mesh(NrMat.Flat(1.7f, true), new[] { NrMesh.Ring })
                    .Steps(new[] { (0f, tone.core), (0.4f, tone.body) }).SizeOver(NrCurves.Shock);
                NrK.Go(gone, 1f);
            });
            NrK.Go(root, seconds + 1.2f);
        }

        /// <summary>
        /// Applies the skin and hands the avatar to a fresh SnFusion. The false argument is the
        /// only difference from KunitsukamiRush below, which passes true.
        /// </summary>
        public static void Kunitsukami(HeroAvatar avatar)
        {
            if (!avatar) return;
            SnAvatarSkin.Apply(avatar);
            var go = new GameObject("JJK_snfx_kunitsukami");
            go.AddComponent<SnFusion>().Go(avatar, false);
        }

        public static void KunitsukamiRush(HeroAvatar avatar)
        {
            if (!avatar) return;
            SnAvatarSkin.Apply(avatar);
            var go = new GameObject("JJK_snfx_kunitsukami");
            go.AddComponent<SnFusion>().Go(avatar, true);
        }

        /// <summary>
        /// Hit spark aimed along dir, with power clamped to 0.3..2.5. Layers are added in tiers: a
        /// second ring at p ≥ 1, a cone and smoke at p ≥ 0.8, and a ground ring, dust and pebbles
        /// at p ≥ 1.2 when SnK.Above(pos) is under 2.2.
        /// </summary>
        public static void Impact(Vector3 pos, Vector3 dir, float power)
        {
            var tone = SnTones.Gold;
            var p = Mathf.Clamp(power, 0.3f, 2.5f);
            // A zero direction falls back to forward. The same near-vertical up swap as in
            // ShieldBlock keeps LookRotation stable.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            var root = SnK.Root("impact", pos,
                Quaternion.LookRotation(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.forward : Vector3.up));
            var t = root.transform;
            new NrP(t, "star").Life(0.07f, 0.07f).Size(1.7f * p, 1.7f * p).Burst(1, 0f).Point().Roll()
                .Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.8f, true)).Color(tone.core);
            new NrP(t, "disc").Life(0.05f, 0.05f).Size(0.8f * p, 0.8f * p).Burst(1, 0f).Point()
                .Billboard(NrMat.Cut(NrTex.Disc, 0.5f, 3f, true)).Color(Color.white);
            new NrP(t, "ring").Delay(0.02f).Life(0.16f, 0.16f).Size(2.1f * p, 2.1f * p).Burst(1, 0f).Point().LocalAlign()
                .At(Vector3.forward * 0.12f, new Vector3(90f, 0f, 0f)).Mesh(NrMat.Flat(1.6f, true), new[] { NrMesh.BandThin })
                .Steps(new[] { (0f, tone.core), (0.25f, tone.body), (0.65f, tone.dark) }).SizeOver(NrCurves.Shock);
            if (p >= 1f)
            {
                new NrP(t, "ring2").Delay(0.05f).Life(0.2f, 0.2f).Size(3.2f * p, 3.2f * p).Burst(1, 0f).Point().LocalAlign()
                    .At(Vector3.forward * 0.45f * p, new Vector3(90f, 0f, 0f))
                    .Mesh(NrMat.Flat(1.5f, true), new[] { NrMesh.BandThin })
                    .Steps(new[] { (0f, tone.body), (0.5f, tone.dark) }).SizeOver(NrCurves.Shock);
            }
            // The glint count is RoundToInt(6 + 5·p): 11 at p = 1, and 8 at p = 0.3, because 7.5
            // rounds to the even 8.
            new NrP(t, "glints").Life(0.18f, 0.35f).Speed(9f * p, 18f * p).Size(0.05f * p, 0.09f * p)
                .Burst(Mathf.RoundToInt(6f + 5f * p), 0f).Cone(40f, 0.05f, false).Gravity(1f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0f, 0f).Color(tone.core, tone.body)
                .SizeOver(NrCurves.Shrink).Drag(0.3f, 0f, 0f)
                .Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.8f, true), true, 0.1f);
            new NrP(t, "flame").Life(0.2f, 0.42f).Speed(3f * p, 9f * p).Size(0.14f * p, 0.3f * p)
                .Burst(Mathf.RoundToInt(6f + 5f * p), 0f).Cone(50f, 0.1f, false).Rot3D()
                .Mesh(NrMat.Flat(1.5f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, tone.core), (0.22f, tone.body), (0.6f, tone.dark) })
                .SizeOver(NrCurves.Pop).Drag(0.25f, 0f, 0f).Spin3D(200f);
            if (p >= 0.8f)
            {
                // RoundToInt(8·p) gives 6 streaks at the threshold p = 0.8 and 20 at p = 2.5.
                new NrP(t, "cone").Delay(0.02f).Life(0.15f, 0.28f).Speed(24f * p, 40f * p).Size(0.05f, 0.09f)
                    .Burst(Mathf.RoundToInt(8f * p), 0f).Cone(16f, 0.2f, false)
                    .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2f, true), 0f, 0f).Color(tone.core, tone.body)
                    .SizeOver(NrCurves.Shrink).Drag(0.2f, 0f, 0f)
                    .Trail(0.3f, NrCurves.Taper, NrMat.Flat(1.7f, true), true, 0.1f);
                new NrP(t, "puff").Life(0.18f, 0.32f).Speed(3f * p, 6f * p).Size(0.14f * p, 0.26f * p).Burst(6, 0f)
                    .Cone(35f, 0.1f, false).Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs)
                    .SizeOver(NrCurves.Shrink).Drag(0.3f, 0f, 0f).Spin3D(60f);
            }
            if (p >= 1.2f && SnK.Above(pos) < 2.2f)
            {
                var ground = SnK.Ground(pos, out var normal);
                var groundRoot = SnK.Root("impact_ground", ground, Quaternion.FromToRotation(Vector3.up, normal));
                SnK.GroundRing(groundRoot.transform, Vector3.zero, 5f * p, 0.32f, SnTones.Dust, 1.05f, false);
                new NrP(groundRoot.transform, "dust").Life(0.3f, 0.5f).Speed(6f * p, 11f * p).Size(0.14f * p, 0.26f * p)
                    .Burst(14, 0f).Circle(0.4f, 0f, true, 360f).At(Vector3.up * 0.15f, Vector3.zero).Rot3D()
                    .Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
                    .SizeOver(NrCurves.C(new[] { 0f, 0.4f, 0.15f, 1f, 1f, 0f })).Drag(0.15f, 0f, 0f).Spin3D(40f);
                SnK.Pebbles(groundRoot.transform, 6, 6f * p, 0.12f);
                NrK.Go(groundRoot, 1.6f);
            }
            // Shake runs from 3.2 at the lowest power to 12 at the highest.
            NrK.Shake(pos, 2f + 4f * p);
            NrK.Go(root, 0.9f);
        }

        /// <summary>
        /// The SnFlight build and the NrK.Go duration use the same clamp of 0.2..20 s. The root is
        /// given 1.4 s beyond the flight.
        /// </summary>
        public static void FlightTrail(Transform t, float seconds)
        {
            if (!t) return;
            var root = SnK.Root("flight", t.position);
            root.AddComponent<SnFlight>().Build(t, Mathf.Clamp(seconds, 0.2f, 20f));
            NrK.Go(root, Mathf.Clamp(seconds, 0.2f, 20f) + 1.4f);
        }

        /// <summary>
        /// A small ground burst aligned to the ground normal under pos, with no size parameter.
        /// </summary>
        public static void LiftOff(Vector3 pos)
        {
            var ground = SnK.Ground(pos, out var normal);
            var root = SnK.Root("liftoff", ground, Quaternion.FromToRotation(Vector3.up, normal));
            var t = root.transform;
            var tone = SnTones.Gold;
            SnK.GroundRing(t, Vector3.zero, 6.5f, 0.3f,
                new NrTone { core = Color.white, body = tone.core, dark = tone.body, glow = 1.6f }, 1.5f, true);
            MdK.Dust(t, Vector3.zero, 0.5f, 9f, 16, 0.45f, 0.9f);
            SnK.Pebbles(t, 6, 5f, 0.1f);
            new NrP(t, "flicker").Life(0.25f, 0.45f).Speed(2f, 5f).Size(0.12f, 0.26f).Burst(14, 0f)
                .Circle(0.35f, 0.4f, true, 360f).At(Vector3.up * 0.1f, Vector3.zero).Rot3D()
                .Mesh(NrMat.Flat(1.5f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, tone.core), (0.2f, tone.body), (0.62f, tone.dark) })
                .SizeOver(NrCurves.Pop).Force(Vector3.up * 5f).Drag(0.2f, 0f, 0f);
            new NrP(t, "gust").Life(0.25f, 0.4f).Speed(8f, 14f).Size(0.05f, 0.08f).Burst(10, 0f)
                .Circle(0.4f, 0f, true, 360f).At(Vector3.up * 0.2f, Vector3.zero)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 1.8f, true), 0f, 0f).Color(Color.white, tone.core)
                .SizeOver(NrCurves.Shrink).Drag(0.3f, 0f, 0f)
                .Trail(0.3f, NrCurves.Taper, NrMat.Flat(1.6f, true), true, 0.1f);
            NrK.Shake(ground, 3f);
            NrK.Go(root, 1.6f);
        }

        /// <summary>
        /// Three staggered arcs. The root is pulled back 0.8·reach along the slash direction, so
        /// the tip (0.8·reach forward in local space) lands exactly on pos. With size 1, reach is
        /// 1.05 and the root sits 0.84 behind pos.
        /// </summary>
        public static void ClawSlash(Vector3 pos, Quaternion rot, float size = 1f)
        {
            var tone = SnTones.Gold;
            var s = Mathf.Max(0.3f, size);
            var reach = 1.05f * s;
            var forward = rot * Vector3.forward;
            var root = SnK.Root("claw", pos - forward * reach * 0.8f, rot);
            var t = root.transform;
            for (int i = 0; i < 3; i++)
            {
                var arc = NrArc.Make(t, "mark" + i, 1.7f, 1.15f);
                // The marks sit at −0.22·s, 0 and +0.22·s vertically. The outer two get 93% of the
                // middle radius.
                arc.transform.localPosition = new Vector3(0f, (i - 1) * 0.22f * s, 0f);
                arc.radius = reach * (1f - Mathf.Abs(i - 1) * 0.07f);
                arc.width = 0.15f * s;
                arc.sweep = 140f;
                arc.headTime = 0.06f;
                arc.tailDelay = 0.035f;
                arc.tailTime = 0.16f;
                // t is 0, −0.016 and −0.032 for the three marks in turn.
                arc.t = -i * 0.016f;
                arc.core = tone.core;
                arc.body = tone.body;
                arc.rim = tone.dark;
                arc.rag = 0.5f;
                arc.coreShare = 0.18f;
                arc.rimShare = 0.32f;
            }
            var tip = Vector3.forward * reach * 0.8f;
            new NrP(t, "star").Delay(0.03f).Life(0.07f, 0.07f).Size(1.1f * s, 1.1f * s).Burst(1, 0f).Point().Roll()
                .At(tip, Vector3.zero).Billboard(NrMat.Cut(NrTex.Star, 0.5f, 3f, true)).Color(tone.core);
            new NrP(t, "glints").Delay(0.03f).Life(0.2f, 0.4f).Speed(9f * s, 18f * s).Size(0.05f * s, 0.09f * s).Burst(8, 0f)
                .Cone(35f, 0.05f, false).At(tip, new Vector3(0f, 90f, 0f)).Gravity(1f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2f, true), 0f, 0f).Color(tone.core, tone.body)
                .SizeOver(NrCurves.Shrink).Drag(0.3f, 0f, 0f)
                .Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.8f, true), true, 0.1f);
            new NrP(t, "bits").Delay(0.03f).Life(0.25f, 0.45f).Speed(4f * s, 9f * s).Size(0.1f * s, 0.2f * s).Burst(8, 0f)
                .Cone(50f, 0.1f, false).At(tip, new Vector3(0f, 90f, 0f)).Rot3D()
                .Mesh(NrMat.Flat(1.5f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, tone.core), (0.25f, tone.body), (0.68f, tone.dark) })
                .SizeOver(NrCurves.Pop).Drag(0.2f, 0f, 0f);
            NrK.Go(root, 0.6f);
        }

        /// <summary>
        /// Ground-level roar cone. dir is flattened to horizontal and the half-angle clamped to
        /// 15..85°. scale = range/12, so a 12-unit roar uses the base particle speeds and a 24-unit
        /// roar doubles them.
        /// </summary>
        public static void Roar(Vector3 pos, Vector3 dir, float range, float angle)
        {
            var tone = SnTones.Gold;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            angle = Mathf.Clamp(angle, 15f, 85f);
            var ground = SnK.Ground(pos, out var normal);
            var root = SnK.Root("roar", ground, Quaternion.LookRotation(dir));
            var t = root.transform;
            var scale = range / 12f;
            // heights and talls are paired by index with the four waves. Each wave's range shrinks
            // by 8% of range per index (0.9, 0.82, 0.74, 0.66 of range), and the fourth Setup
            // argument steps 0, 0.12, 0.24, 0.36.
            var heights = new[] { 0f, 0.25f, 0.05f, 0.4f };
            var talls = new[] { 1.5f, 1.1f, 1.3f, 0.9f };
            for (int i = 0; i < heights.Length; i++)
            {
                var wave = new GameObject("wave" + i).AddComponent<NrRoarWave>();
                wave.transform.SetParent(t, false);
                wave.transform.localPosition = Vector3.up * heights[i];
                wave.Setup(tone, range * (0.9f - i * 0.08f), angle, 0.12f * i, 0.42f, scale);
                wave.tall = talls[i];
            }
            // The dust arc spans angle·1.6 degrees and is rotated by −90 − 0.8·angle to centre it
            // on the roar direction.
            new NrP(t, "dust").Life(0.8f, 1.3f).Speed(14f * scale, 26f * scale).Size(0.35f, 0.7f).Burst(30, 0f)
                .Circle(0.6f, 0f, true, angle * 1.6f)
                .At(Vector3.up * 0.25f, new Vector3(0f, -90f - angle * 0.8f, 0f)).Rot3D()
                .Vel(Vector3.up * 1.2f, false).Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.11f, 0f, 0f).Spin3D(40f);
            new NrP(t, "pebbles").Life(0.9f, 1.4f).Speed(7f * scale, 14f * scale).Size(0.07f, 0.16f).Burst(12, 0f)
                .Cone(angle * 0.6f, 0.5f, false).At(Vector3.up * 0.15f, new Vector3(-18f, 0f, 0f)).Gravity(2.5f)
                .Rot3D().Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks).Spin3D(300f)
                .SizeOver(NrCurves.Hold).Collide(0.3f, 0.5f, 0f);
            // The crack fan is wrapped so a failure only logs a warning and the shake and root
            // setup below still run. Crack length is range/2 clamped to 3..8. The count is
            // range·0.45 rounded into 3..7; for example, range 12 gives 5.
            try
            {
                NrCrater.CrackFan(ground, normal, dir, angle * 0.75f, 1.1f, Mathf.Clamp(range * 0.5f, 3f, 8f),
                    Mathf.Clamp(Mathf.RoundToInt(range * 0.45f), 3, 7), 25f);
            }
            catch (Exception ex)
            {
                NRPlugin.Log.LogWarning("sn roar cracks: " + ex.Message);
            }
            NrK.Shake(ground, 6f);
            NrK.Go(root, 1.6f);
        }

        /// <summary>
        /// Shatters the staff along the line MdFx.StaffLine reports. When no line is found, the
        /// effect is skipped but the staff is still hidden.
        /// </summary>
        public static void StaffBreak(Transform staff)
        {
            if (!staff) return;
            if (MdFx.StaffLine(staff, out var start, out var end))
            {
                // The root sits at the midpoint and faces from start to end, so local z runs along
                // the staff.
                var root = SnK.Root("staffbreak", (start + end) * 0.5f, Quaternion.LookRotation((end - start).normalized));
                var t = root.transform;
                var length = (end - start).magnitude;
                var shards = new NrP(t, "shards").Life(0.9f, 1.4f).Speed(2f, 6.5f).Size(0.06f, 0.16f).Burst(22, 0f)
                    .Rot3D().Gravity(2.2f).Mesh(SnMat.Orb, new[] { NrMesh.Shard, NrMesh.Rock(1), NrMesh.Rock(2) })
                    .SizeOver(NrCurves.Hold).Spin3D(400f).Collide(0.3f, 0.5f, 0f).ps.shape;
                // The shard and spark emitters use a box only a few hundredths wide and as deep as
                // the staff on z. This spreads the spawns over its whole length, and
                // randomDirectionAmount 1 scatters the shards in every direction.
                shards.shapeType = ParticleSystemShapeType.Box;
                shards.scale = new Vector3(0.06f, 0.06f, length);
                shards.randomDirectionAmount = 1f;
                var sparks = new NrP(t, "sparks").Life(0.15f, 0.3f).Speed(5f, 10f).Size(0.04f, 0.07f).Burst(10, 0f)
                    .Gravity(1f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2f, true), 0f, 0f)
                    .Color(SnTones.Gold.core, SnTones.Gold.body).SizeOver(NrCurves.Shrink).Drag(0.3f, 0f, 0f).ps.shape;
                sparks.shapeType = ParticleSystemShapeType.Box;
                sparks.scale = new Vector3(0.05f, 0.05f, length);
                NrK.Go(root, 2f);
            }
            staff.gameObject.SetActive(false);
        }

        /// <summary>
        /// Layers a white smoke poof of size 1.15 under a separate gold star, flames and glints at
        /// the same point.
        /// </summary>
        public static void ClonePoof(Vector3 pos)
        {
            Smoke(pos, 1.15f);
            var root = SnK.Root("clone_gold", pos);
            var tone = SnTones.Gold;
            new NrP(root.transform, "star").Delay(0.02f).Life(0.06f, 0.06f).Size(1.6f, 1.6f).Burst(1, 0f).Point().Roll()
                .Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.8f, true)).Color(tone.core);
            SnK.Flames(root.transform, "flames", 10, 0.35f, 2f, 5f, 0.12f, 0.26f, tone, 1.5f, 0.25f, 0.5f);
            new NrP(root.transform, "glints").Life(0.15f, 0.3f).Speed(5f, 10f).Size(0.04f, 0.07f).Burst(8, 0f)
                .Sphere(0.3f, 1f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0f, 0f).Color(tone.core, tone.body)
                .SizeOver(NrCurves.Shrink).Drag(0.3f, 0f, 0f)
                .Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.8f, true), true, 0.1f);
            NrK.Go(root, 0.8f);
        }

        /// <summary>
        /// Generic smoke poof, with size floored at 0.2. It uses NrK.Root rather than SnK.Root and
        /// returns whatever NrK.Go returns for the root.
        /// </summary>
        private static GameObject Smoke(Vector3 pos, float size)
        {
            var s = Mathf.Max(0.2f, size);
            var root = NrK.Root("poof", pos, Quaternion.identity);
            var t = root.transform;
            new NrP(t, "star").Life(0.075f, 0.075f).Size(2.2f * s, 2.2f * s).Burst(1, 0f).Point().Roll()
                .Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.6f, true)).Color(Color.white);
            new NrP(t, "cloud").Life(0.5f, 0.8f).Speed(1.4f * s, 3.6f * s).Size(0.6f * s, 1f * s).Burst(16, 0.035f)
                .Sphere(0.34f * s, 1f).Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs)
                .SizeOver(NrCurves.Poof).Drag(0.26f, 0f, 0f).Force(Vector3.up * 0.8f).Spin3D(40f);
            new NrP(t, "shade").Life(0.45f, 0.7f).Speed(1.8f * s, 4f * s).Size(0.45f * s, 0.8f * s).Burst(9, 0.05f)
                .Sphere(0.3f * s, 1f).Rot3D().Mesh(NrMat.Lit(NrTones.SmokeLight), NrMesh.Blobs)
                .SizeOver(NrCurves.Poof).Drag(0.28f, 0f, 0f).Spin3D(40f);
            new NrP(t, "wisps").Life(0.28f, 0.5f).Speed(5f * s, 8f * s).Size(0.18f * s, 0.34f * s).Burst(8, 0.035f)
                .Sphere(0.3f * s, 1f).Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs)
                .SizeOver(NrCurves.Shrink).Drag(0.22f, 0f, 0f);
            return NrK.Go(root, 1.2f);
        }

        /// <summary>
        /// Only the destination is required; from is passed through as given. The object stays
        /// inactive while SnTransfer is set up and the layer assigned. Unity delays Awake and
        /// OnEnable of components on inactive objects, so they run after Go and the layer change.
        /// </summary>
        public static void ChakraTransfer(Transform from, Transform to)
        {
            if (!to) return;
            var go = new GameObject("JJK_snfx_transfer");
            go.SetActive(false);
            go.AddComponent<SnTransfer>().Go(from, to);
            FxUtil.SetLayer(go);
            go.SetActive(true);
        }

        /// <summary>
        /// One cloak per body, where body is the owning Unit's transform or the hierarchy root.
        /// Calling again while a cloak is live extends it by seconds instead of adding a second
        /// one.
        /// </summary>
        public static void ChakraCloak(Transform unit, float seconds)
        {
            if (!unit) return;
            var owner = unit.GetComponentInParent<Unit>();
            var body = owner ? owner.transform : unit.root;
            // Dead keys are collected first and removed afterwards, because a Dictionary cannot be
            // changed while it is enumerated. This drops entries whose body or cloak has been
            // destroyed, so destroyed cloaks cannot block a new one.
            var dead = new List<Transform>();
            foreach (var pair in SnCloak.Live)
            {
                if (!pair.Key || !pair.Value) dead.Add(pair.Key);
            }
            foreach (var key in dead) SnCloak.Live.Remove(key);
            if (SnCloak.Live.TryGetValue(body, out var live) && live)
            {
                live.Extend(seconds);
                return;
            }
            var go = new GameObject("JJK_snfx_cloak");
            // The cloak is registered in Live before the object is activated, so the registry
            // already holds it when its Awake and OnEnable run.
            go.SetActive(false);
            var cloak = go.AddComponent<SnCloak>();
            cloak.Go(body, seconds);
            SnCloak.Live[body] = cloak;
            go.SetActive(true);
        }

        public static bool DomeCrater = false;
        /// <summary>
        /// When true, low BeastBallBlast calls also dig a crater.
        /// </summary>
        public static bool BlastCrater = false;
        public static bool OwnFormation = true;
        /// <summary>
        /// Lifts from AvatarCharge, keyed by the avatar's GetInstanceID. AvatarForm reads them
        /// directly, and TakeCharge scans them by distance.
        /// </summary>
        private static readonly Dictionary<int, SnLift> charges = new Dictionary<int, SnLift>();
        public static float CloakSeconds = 10f;
    }
}
