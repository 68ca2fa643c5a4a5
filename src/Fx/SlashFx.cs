using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using Landfall.TABS;

namespace NR.Fx
{
    /// <summary>
    /// Domain slashes: a flickering cluster of rapid black & white cut-lines (each pass a different
    /// angle, some full-length, some wispy) that lingers and fades.
    ///
    /// The character is real drawn artwork (tex/slash_bw/rb/red.png). If tex/slash_orange.png /
    /// tex/slash_white.png are present those get used too. LineRenderers are pooled. Time-alive so
    /// they can flicker in the domain clash.
    ///
    /// Usage: SlashFx.Cut(victim) · SlashFx.Grid(center, size, style) ·
    ///        SlashFx.Line(a, b, width, style, delay:..) · SlashFx.Storm(center, radius, count)
    /// </summary>
    public static class SlashFx
    {
        static readonly Stack<SlashLine> pool = new Stack<SlashLine>();
        static GameObject poolRoot;

        /// <summary>The slash character sheet for a style. Each style uses its own sheet from tex/
        /// if present, else falls back to a recoloured streak.</summary>
        public static Material Mat(SlashStyle style)
        {
            // 1) A slash sheet for the style (tex/slash_<style>.png), tinted close to 1 so it keeps
            //    its native look.
            // 2) Otherwise the shared streak sheet recoloured to the palette.
            switch (style)
            {
                case SlashStyle.RedBlack:
                    if (JAssets.Has("tex/slash_rb.png")) return FxMat.Get("slash_rb.png", Blend.Alpha, Color.white, true, 30, false);
                    return FxMat.Get("streak.png", Blend.Alpha, new Color(0.25f, 0f, 0f, 1f), true, 30, false); // fallback
                case SlashStyle.Red:
                    if (JAssets.Has("tex/slash_red.png")) return FxMat.Get("slash_red.png", Blend.Alpha, new Color(1.5f, 1.25f, 1.25f, 1f), true, 32, false);
                    return FxMat.Get("streak.png", Blend.Additive, new Color(3.0f, 0.5f, 0.3f, 1f), true, 32, false);
                case SlashStyle.Orange:
                    if (JAssets.Has("tex/slash_orange.png")) return FxMat.Get("slash_orange.png", Blend.Alpha, new Color(1.5f, 1.3f, 1.25f, 1f), true, 32, false);
                    return FxMat.Get("streak.png", Blend.Additive, new Color(3.0f, 1.4f, 0.3f, 1f), true, 32, false);
                case SlashStyle.White:
                    if (JAssets.Has("tex/slash_white.png")) return FxMat.Get("slash_white.png", Blend.Additive, new Color(1.5f, 1.5f, 1.6f, 1f), true, 32, false);
                    return FxMat.Get("streak.png", Blend.Additive, new Color(2.5f, 2.5f, 2.5f, 1f), true, 32, false);
                default:
                    if (JAssets.Has("tex/slash_bw.png")) return FxMat.Get("slash_bw.png", Blend.Alpha, Color.white, true, 30, false);
                    return FxMat.Get("streak.png", Blend.Alpha, new Color(0f, 0f, 0f, 1f), true, 30, false);
            }
        }

        public static SlashLine Line(Vector3 a, Vector3 b, float width, SlashStyle style = SlashStyle.BlackWhite,
                                     float life = 0.42f, float delay = 0f, bool unscaled = false, float drawTime = 0.05f)
        {
            SlashLine s = null;
            while (pool.Count > 0 && !s) s = pool.Pop();
            if (!s)
            {
                if (!poolRoot)
                {
                    poolRoot = new GameObject("JJK_Slashes");
                    // The root survives scene loads so pooled lines are not destroyed along with
                    // the scene that spawned them.
                    Object.DontDestroyOnLoad(poolRoot);
                }
                var go = new GameObject("slash");
                go.transform.SetParent(poolRoot.transform, false);
                // Layer 2 is Unity's built-in Ignore Raycast layer, so slash cards never block
                // raycasts.
                go.layer = 2;
                s = go.AddComponent<SlashLine>();
                s.lr = go.AddComponent<LineRenderer>();
                s.lr.positionCount = 2;
                s.lr.textureMode = LineTextureMode.Stretch;
                s.lr.alignment = LineAlignment.View;          // flat card facing the camera
                s.lr.shadowCastingMode = ShadowCastingMode.Off;
                s.lr.receiveShadows = false;
                s.lr.useWorldSpace = true;
                s.lr.numCapVertices = 0;
            }
            // Assigned on every reuse because a pooled line may last have been used with a
            // different style.
            s.lr.sharedMaterial = Mat(style);
            s.Begin(a, b, width, life, delay, unscaled, drawTime);
            return s;
        }

        internal static void Recycle(SlashLine s)
        {
            // Inactive objects get no Update, so a parked line costs nothing until it is reused.
            s.gameObject.SetActive(false);
            pool.Push(s);
        }

        /// <summary>A line that passes through a point: half reaches the centre +/- half length.</summary>
        public static SlashLine Through(Vector3 center, Vector3 dir, float length, float width,
                                        SlashStyle style = SlashStyle.BlackWhite, float life = 0.42f,
                                        float delay = 0f, bool unscaled = false)
        {
            dir.Normalize();
            // Lines always grow from the first point to the second, so flipping the direction
            // randomises which end the cut draws from.
            if (Random.value < 0.5f) dir = -dir; // randomize which end is a tip
            return Line(center - dir * length * 0.5f, center + dir * length * 0.5f,
                        width, style, life, delay, unscaled);
        }

        // A perpendicular-to-view cut direction (so a single slash reads as a slash through the
        // target's chest from the camera's POV, not edge-on).
        static Vector3 RandomCutDir(Vector3 viewDir)
        {
            Vector3 d = Random.onUnitSphere;
            // Removes the component along the view direction, leaving a direction in the screen
            // plane so the cut never reads edge-on.
            d -= viewDir * Vector3.Dot(d, viewDir);
            // A random direction almost parallel to the view leaves too short a remainder to
            // normalise reliably, so a fixed sideways axis is used instead.
            if (d.sqrMagnitude < 0.01f) d = Vector3.Cross(viewDir, Vector3.up);
            return d.normalized;
        }

        /// <summary>The standard slash on a victim — a long cut through the chest, often with a
        /// hairline streak, fading. `delay` shifts when it shows up (for cast-keyframe sync).</summary>
        public static void Cut(Unit victim, SlashStyle style = SlashStyle.BlackWhite, float size = 1f, float delay = 0f)
        {
            if (!victim || !victim.data) return;
            // Jitter within a 0.25 radius so repeated cuts on one victim don't stack exactly.
            Cut(Combat.Chest(victim) + Random.insideUnitSphere * 0.25f, style, size, delay);
        }

        public static void Cut(Vector3 p, SlashStyle style = SlashStyle.BlackWhite, float size = 1f, float delay = 0f)
        {
            Camera cam = CamUtil.Main;
            Vector3 dir = RandomCutDir(cam ? (p - cam.transform.position).normalized : Vector3.forward);
            // No drawTime is passed here, so the default 0.05 s draw applies.
            Through(p, dir, Random.Range(4.5f, 7.5f) * size, Random.Range(0.28f, 0.42f) * size, style, 0.40f, delay);
            if (Random.value < 0.6f)
                Through(p, dir, Random.Range(6f, 9f) * size, 0.07f * size, SlashStyle.White, 0.30f, delay); // hairline streak
            FxLib.Spawn("cut_spark", p, Quaternion.LookRotation(dir), size);
        }

        /// <summary>The clash grid — two crossed sets of parallel slashes around one point, each
        /// appearing a beat after the last.</summary>
        public static void Grid(Vector3 center, float size, SlashStyle style = SlashStyle.BlackWhite, float interval = 0.022f)
        {
            Camera cam = CamUtil.Main;
            Vector3 fwd = cam ? (center - cam.transform.position).normalized : Vector3.forward;
            Vector3 d1 = RandomCutDir(fwd);
            Vector3 axis = Vector3.Cross(fwd, d1).normalized;
            axis = Quaternion.AngleAxis(Random.Range(-18f, 18f), fwd) * axis;
            int lines = 5;
            float delay = 0f;
            for (int i = 0; i < lines; i++)
            {
                // Centres the five lines on the point: i = 0..4 gives offsets -2..2 times 0.42 *
                // size, so with size 1 the lines span -0.84 to 0.84.
                float off = (i - (lines - 1) * 0.5f) * 0.42f * size;
                Through(center + axis * off, d1, 3.6f * size, 0.20f * size, style, 0.55f, delay);
                // Every slash is delayed one interval after the previous one; ten lines with the
                // default 0.022 put the last at 0.198 s.
                delay += interval;
                // cross-hatch the other way for the lattice look
                Through(center + d1 * off, axis, 3.6f * size, 0.20f * size, (i % 2 == 0 ? style : SlashStyle.RedBlack), 0.55f, delay);
                delay += interval;
            }
        }

        /// <summary>Randomised storm of mixed-style slashes. Pass unscaled for in-menu /
        /// pause-state use.</summary>
        public static void Storm(Vector3 center, float radius, int count, float height = 9f, bool unscaled = false)
        {
            Camera cam = CamUtil.Main;
            for (int i = 0; i < count; i++)
            {
                Vector2 r = Random.insideUnitCircle * radius;
                Vector3 p = center + new Vector3(r.x, Random.Range(0.4f, height), r.y);
                Vector3 dir = RandomCutDir(cam ? (p - cam.transform.position).normalized : Vector3.forward);
                float roll = Random.value;
                // Cumulative thresholds give BlackWhite 52%, RedBlack 14%, Red 14%, Orange 10%,
                // White 10%.
                SlashStyle st = roll < 0.52f ? SlashStyle.BlackWhite : roll < 0.66f ? SlashStyle.RedBlack : roll < 0.80f ? SlashStyle.Red : roll < 0.90f ? SlashStyle.Orange : SlashStyle.White;
                float len = Random.Range(7f, 26f);
                // White slashes stay hairline-thin, matching the hairline streak used by Cut.
                float w = (st == SlashStyle.White) ? Random.Range(0.05f, 0.12f) : Random.Range(0.22f, 0.60f);
                Through(p, dir, len, w, st, Random.Range(0.28f, 0.50f), Random.Range(0f, 0.12f), unscaled);
            }
        }
    }

    /// <summary>A single animated slash — LineRenderer grown from end A to end B over time, then
    /// pooled. Self-managed update loop so it works outside GameState.IsRunning (menus, story,
    /// the domain clash while a cast pauses the battle).</summary>
    public class SlashLine : MonoBehaviour
    {
        public LineRenderer lr;
        Vector3 a, b;
        float width, life, delay, t, drawTime;
        bool unscaled;

        public void Begin(Vector3 a, Vector3 b, float width, float life, float delay, bool unscaled, float drawTime)
        {
            this.a = a; this.b = b; this.width = width; this.life = life; this.delay = delay;
            this.unscaled = unscaled; this.drawTime = drawTime;
            // Reset is required because a pooled line still holds the elapsed time from its last
            // use.
            t = 0f;
            lr.SetPosition(0, a);
            lr.SetPosition(1, a);                          // start collapsed; grows from A to B
            lr.widthMultiplier = width;
            // A recycled line ends fully faded at alpha 0, so colour must be reset or it would
            // reappear invisible.
            lr.startColor = lr.endColor = Color.white;
            // With a delay the line stays hidden; Update re-enables it once the delay has elapsed.
            lr.enabled = delay <= 0f;
            gameObject.SetActive(true);
        }

        void Update()
        {
            t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
            float lt = t - delay;
            if (lt < 0f) return;                            // waiting on delay (sync to a keyframe)
            if (!lr.enabled) lr.enabled = true;

            // 1) the line draws from A to B (fast — a snap of the cut)
            float draw = Mathf.Clamp01(lt / drawTime);
            lr.SetPosition(1, Vector3.Lerp(a, b, draw));

            // 2) then thins out and fades over the rest of its life
            float k = Mathf.Clamp01((lt - drawTime) / Mathf.Max(0.01f, life - drawTime));
            // Full thickness for the first 30% of the fade, then a linear drop to 0 at k = 1.
            float thick = (k < 0.3f) ? 1f : (1f - (k - 0.3f) / 0.7f);
            // Squared for a faster taper that floors at 15% of the width. At k = 0.65, thick = 0.5
            // gives 0.15 + 0.85 * 0.25 = 0.3625.
            lr.widthMultiplier = width * (0.15f + 0.85f * thick * thick);
            // Opaque for the first half of the fade, then alpha falls linearly, e.g. k = 0.75
            // gives 0.5.
            var c = new Color(1f, 1f, 1f, (k < 0.5f) ? 1f : (1f - (k - 0.5f) * 2f));
            lr.startColor = lr.endColor = c;

            // Deactivating the line in Recycle stops this Update until Begin reactivates it.
            if (lt >= life) SlashFx.Recycle(this);
        }
    }
}
