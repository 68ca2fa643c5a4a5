/*
 * Keeps per-unit combat modifiers in static dictionaries keyed by Unit: a time until which the
 * unit cannot be hit, a timed outgoing damage multiplier, and an incoming damage multiplier.
 * Filter combines them so a damage path can drop a hit or scale it. The class also builds
 * short-lived visual effects: afterimages baked from an avatar pose and faded by the nested
 * GhostFade, ground debris, flat or camera-facing quads driven by FxQuad, and a fullscreen image
 * coroutine. The effect objects destroy themselves when their time runs out. GhostFade frees the
 * baked meshes it is handed, and FxQuad frees its material instance.
 */
using System.Collections.Generic;
using System.Linq;
using DamageNumbersPro;
using HarmonyLib;
using Landfall.TABS;
using NR.Abilities;
using NR.Fx;
using UnityEngine;
using UnityEngine.UI;

namespace NR.Hero
{
    // Shared tools for the move kit. Everything here is additive and uses only public members.
    public static class MoveKit
    {
        /// <summary>
        /// Maps a unit to the Time.time until which every hit on it is dropped. Nothing here
        /// removes entries; once the time passes they simply stop matching.
        /// </summary>
        public static readonly Dictionary<Unit, float> Untouchable = new Dictionary<Unit, float>();

        // x = until, y = outgoing damage multiplier.
        public static readonly Dictionary<Unit, Vector2> Boost = new Dictionary<Unit, Vector2>();

        // victim -> damage multiplier on everything it takes.
        public static readonly Dictionary<Unit, float> Armour = new Dictionary<Unit, float>();

        /// <summary>
        /// Unity's bool conversion is false for a destroyed unit, so stale keys read as not
        /// untouchable. The comparison is strict, so protection has ended at exactly t.
        /// </summary>
        public static bool IsUntouchable(Unit u) =>
            u && Untouchable.TryGetValue(u, out float t) && Time.time < t;

        /// <summary>
        /// Example: Boost[u] = (12, 1.5) gives 1.5 while Time.time &lt; 12 and 1 afterwards. A
        /// missing entry or a destroyed unit also gives 1.
        /// </summary>
        public static float BoostOf(Unit u) =>
            u && Boost.TryGetValue(u, out Vector2 b) && Time.time < b.x ? b.y : 1f;

        // Returning false eats the hit completely.
        public static bool Filter(Unit victim, Unit damager, Vector3 dir, ref float damage)
        {
            // The hit is dropped before any multiplier is worked out, so no boost can get through.
            if (IsUntouchable(victim))
            {
                return false;
            }
            if (damager)
            {
                // Worked: 100 damage with an attacker boost of 1.5 and victim armour of 0.6 gives
                // 100 × 1.5 × 0.6 = 90. Armour has no expiry time.
                damage *= BoostOf(damager);
            }
            if (victim && Armour.TryGetValue(victim, out float a))
            {
                damage *= a;
            }
            return true;
        }

        public static Material GhostMat
        {
            get
            {
                // The material is created once and shared by every ghost part. DontDestroyOnLoad
                // keeps it alive across scene loads, and if it is destroyed anyway the bool check
                // rebuilds it.
                if (ghostMat)
                {
                    return ghostMat;
                }
                ghostMat = new Material(FxMat.PSU) { name = "JJK_v7_ghost" };
                FxMat.Setup(ghostMat, Blend.Alpha, false, 5);
                ghostMat.mainTexture = Texture2D.whiteTexture;
                Object.DontDestroyOnLoad(ghostMat);
                return ghostMat;
            }
        }

        private static Material ghostMat;

        // Snapshot a HeroAvatar's current pose as a white mesh. The avatar keeps
        // animating underneath while the ghost sits where it was - afterimage, not a pause.
        public static void Ghost(HeroAvatar a, Color c, float life = 0.4f)
        {
            if (!a)
            {
                return;
            }
            List<Mesh> owned = new List<Mesh>();
            var mats = new List<Matrix4x4>();
            // Bake fills owned and mats and returns the count n; only the first n entries of each
            // list are used.
            int n = a.Bake(owned, mats);
            if (n == 0)
            {
                // When nothing was baked, no root object is created.
                return;
            }
            GameObject root = new GameObject("JJK_v7_ghost");
            for (int i = 0; i < n; i++)
            {
                GameObject p = FxMesh.MeshObj("part", owned[i], GhostMat, root.transform);
                // Position comes from the matrix's fourth column and rotation from the matrix
                // itself; the matrix's scale is not copied.
                p.transform.SetPositionAndRotation(mats[i].GetColumn(3), mats[i].rotation);
            }
            // Only the first n meshes go to GhostFade, which destroys them when the ghost is
            // destroyed.
            root.AddComponent<GhostFade>().Init(owned.Take(n).ToList(), c, life);
            FxUtil.SetLayer(root);
        }

        // Meshes that belong to another object: fade them, never free them.
        public static void FadeGhost(GameObject root, Color c, float life)
        {
            // A null list makes GhostFade skip freeing meshes, but the root itself is still
            // destroyed when the fade ends.
            root.AddComponent<GhostFade>().Init(null, c, life);
        }

        // ---------------------------------------------------------------- world helpers
        // Debris chunks coloured from the actual ground.
        public static void Debris(Vector3 at, Vector3 up, int count, float speed, float size = 0.12f)
        {
            // The ground is probed from 1.5 above the point, and its normal gn feeds the colour
            // sample.
            Vector3 grd = Combat.Ground(at + Vector3.up * 1.5f, out Vector3 gn);
            Color gc = GroundColor.Sample(grd, gn, 1.2f);
            for (int i = 0; i < count; i++)
            {
                Vector3 same = grd + Random.insideUnitSphere * 0.5f;
                // Chunks spread within a 0.5 radius but all start 0.1 above the ground height,
                // whatever height the random offset picked.
                same.y = grd.y + 0.1f;
                // The direction is up jittered by up to 0.45 and normalised, and the speed is
                // scaled by 0.6–1.1. For example, a speed of 10 launches chunks at 6–11.
                Vector3 shot = (up + Random.insideUnitSphere * 0.45f).normalized * speed * Random.Range(0.6f, 1.1f);
                Cracks.Chunk(same, shot, size * Random.Range(0.6f, 1.4f), gc);
            }
        }

        // A flat or camera-facing quad.
        public static FxQuad Quad(string tex, Vector3 at, float size, Color c, float life, bool additive = true)
        {
            // Falls back to glow_soft.png when FxLib.H rejects the name. Each quad gets its own
            // material instance, which FxQuad destroys.
            Material m = FxMat.Instance(FxMat.Get((FxLib.H(tex) ? tex : "glow_soft.png"),
                additive ? Blend.Additive : Blend.Alpha, c, true, 45, false));
            GameObject g = FxMesh.MeshObj("JJK_v7_quad", FxMesh.Quad, m, null);
            g.transform.position = at;
            // FxQuad reads this scale on its first LateUpdate as its base size.
            g.transform.localScale = Vector3.one * size;
            FxQuad q = g.AddComponent<FxQuad>();
            q.mat = m;
            q.color = c;
            q.life = life;
            FxUtil.SetLayer(g);
            return q;
        }

        // A ring sitting flat on the ground, pulsing.
        public static FxQuad GroundCircle(Vector3 ground, float radius, Color c, float life, string tex = "cs_warn_circle.png")
        {
            // The quad size is radius × 2 / 0.92, so a radius of 3 gives about 6.52. The ring is
            // lifted 0.06 off the ground and uses alpha blending.
            FxQuad q = Quad(FxLib.H(tex) ? tex : "ring_thick.png", ground + Vector3.up * 0.06f, radius * 2f / 0.92f, c, life, false);
            q.flat = true;
            q.pulse = true;
            return q;
        }

        // Make two units pass through each other, and restore. All colliders of both units.
        public static void IgnorePair(Unit a, Unit b, bool ignore)
        {
            if (!a || !b)
            {
                return;
            }
            // Inactive colliders are included, so the setting also covers parts that are enabled
            // later. Calling again with ignore false restores the pairs.
            Collider[] ca = a.GetComponentsInChildren<Collider>(true);
            Collider[] cb = b.GetComponentsInChildren<Collider>(true);
            foreach (Collider x in ca)
            {
                foreach (Collider y in cb)
                {
                    // x != y matters when both arguments are the same unit.
                    if (x && y && x != y)
                    {
                        Physics.IgnoreCollision(x, y, ignore);
                    }
                }
            }
        }

        // A fullscreen image, fade in/hold/fade out.
        public static System.Collections.IEnumerator Panel(string tex, float hold,
            float fadeIn = 0.35f, float fadeOut = 0.5f)
        {
            // Both checks run before anything is created, so a missing texture or disabled
            // cutscenes leave no object behind.
            if (!JAssets.Has("tex/" + tex))
            {
                yield break;
            }
            if (!NRPlugin.CutscenesOn)
            {
                yield break;
            }
            GameObject go = new GameObject("JJK_v7_panel");
            Canvas cv = go.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = 30600;
            GameObject holder = new GameObject("img");
            holder.transform.SetParent(go.transform, false);
            RawImage img = holder.AddComponent<RawImage>();
            img.texture = JAssets.Tex("tex/" + tex, true, TextureWrapMode.Clamp, false);
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Anchors from 0 to 1 with zero offsets stretch the image over the whole screen.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            float t = 0f;
            float total = fadeIn + hold + fadeOut;
            // The loop also ends if the panel object is destroyed elsewhere.
            while (t < total && go)
            {
                // Worked with the defaults and hold 1 (total 1.85): at t = 0.1, a ≈ 0.29; from
                // 0.35 to 1.35, a = 1; at t = 1.6, a = 1 − 0.25/0.5 = 0.5. The scale meanwhile
                // grows 4% over the whole run.
                float a = t < fadeIn ? t / fadeIn : (t > fadeIn + hold ? 1f - (t - fadeIn - hold) / fadeOut : 1f);
                float sc = 1f + 0.04f * (t / total);
                img.color = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                rt.localScale = Vector3.one * sc;
                // Unscaled time keeps the panel running even when the time scale is slowed or
                // zero.
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            if (go)
            {
                Object.Destroy(go);
            }
        }

        private class GhostFade : MonoBehaviour
        {
            private List<Mesh> meshes;
            private Color c;
            private float life;
            private float t;
            private readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            private Renderer[] rs;

            public void Init(List<Mesh> m, Color col, float l)
            {
                meshes = m;
                c = col;
                life = l;
                // Renderers are gathered once here, so children added later are not faded.
                rs = GetComponentsInChildren<Renderer>();
                Apply();
            }

            private void Apply()
            {
                // Alpha falls with the square of the remaining fraction; halfway through, k = 0.5
                // and alpha is a quarter of c.a.
                float k = 1f - Mathf.Clamp01(t / life);
                mpb.SetColor("_Color", new Color(c.r, c.g, c.b, c.a * k * k));
                foreach (Renderer r in rs)
                {
                    if (r)
                    {
                        r.SetPropertyBlock(mpb);
                    }
                }
            }

            private void Update()
            {
                // Unscaled time, so the ghost fades on schedule even under slow motion.
                t += Time.unscaledDeltaTime;
                if (t >= life)
                {
                    Destroy(gameObject);
                    return;
                }
                Apply();
            }

            private void OnDestroy()
            {
                // The list is null for FadeGhost, whose meshes belong to someone else.
                if (meshes != null)
                {
                    foreach (Mesh m in meshes)
                    {
                        if (m)
                        {
                            Destroy(m);
                        }
                    }
                }
            }
        }
    }

    // A quad that fades and pulses its own material's _Color and frees the material when done.
    public class FxQuad : MonoBehaviour
    {
        public Material mat;
        public Color color;
        public float life = 1f;
        public float t;
        public bool flat;
        public bool pulse;
        public Transform follow; // sticks to a transform instead of staying put
        public Vector3 offset;
        public float grow;       // scale multiplier per second
        /// <summary>
        /// A value of -1 marks that the base scale has not been captured yet; the first LateUpdate
        /// records it.
        /// </summary>
        private float baseScale = -1f;

        private void LateUpdate()
        {
            t += Time.unscaledDeltaTime;
            if (t >= life)
            {
                Destroy(gameObject);
                return;
            }
            if (baseScale < 0f)
            {
                baseScale = transform.localScale.x;
            }
            if (follow)
            {
                transform.position = follow.position + offset;
            }
            // Growth is linear in time: grow 0.5 at t = 1 gives 1.5 times the base scale.
            float gs = baseScale * (1f + grow * t);
            transform.localScale = Vector3.one * gs;
            Camera cam = CamUtil.Main;
            if (flat)
            {
                // A 90° turn about x lays the quad flat on the ground.
                transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            }
            else if (cam)
            {
                // The forward axis points from the camera through the quad, which keeps it turned
                // toward the view.
                transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position,
                    cam.transform.up);
            }
            // Fades in over 0.12 s and out over the last 0.25 s. With life 1: t = 0.06 gives 0.5,
            // and t = 0.9 gives 0.4.
            float a = Mathf.Clamp01(t / 0.12f) * Mathf.Clamp01((life - t) / 0.25f);
            if (pulse)
            {
                // The pulse scales alpha between 0.4 and 1.0 at 14 rad/s.
                a *= 0.7f + 0.3f * Mathf.Sin(t * 14f);
            }
            if (mat)
            {
                mat.SetColor("_Color", new Color(color.r, color.g, color.b, color.a * a));
            }
        }

        private void OnDestroy()
        {
            if (mat)
            {
                // Destroying the material stops the per-quad instance made by Quad from leaking.
                Destroy(mat);
            }
        }
    }
}
