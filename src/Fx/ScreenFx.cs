using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NR.Fx
{
    /// <summary>
    /// Global juice for the fight: screen flashes, centre speed-lines, panel slashes,
    /// impact frames, vignette, hit-stop, camera shake and black letterbox bars.
    /// Drawn on a top screen-space overlay canvas; the UI is animated here so every
    /// mover can call the same one-liners. All toggled by NRPlugin.CfgScreenEffects.
    /// </summary>
    public class ScreenFx : MonoBehaviour
    {
        // ---- instance / layers ----
        private static ScreenFx inst;
        private Canvas canvas;
        private Transform lTint, lSlash, lTitle;
        private RawImage flash, lines, burst, impact, vignette, barTop, barBottom, overlay;
        private RawImage curtainL, curtainR, gag;
        private float gagStart, gagUntil;
        private Vector2 gagCentre;
        private Color linesCol = Color.white, vigCol = Color.black;

        // ---- animation state ----
        private float flashT, flashDur, flashHold;
        private Color flashCol;
        private AnimationCurve flashCurve;
        private float linesUntil, linesAlpha, linesTarget;
        private float burstUntil, burstStart;
        private Color burstCol;
        private float impactUntil;
        private float vigTarget, vigA;
        private float barTarget, bar;
        private float overlayUntil;

        public static ScreenFx I
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed instance as missing, so a
                // new one is built lazily. DontDestroyOnLoad keeps it across scene loads.
                if (inst) return inst;
                var go = new GameObject("JJK_ScreenFx");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<ScreenFx>();
                inst.Build();
                return inst;
            }
        }

        public static bool Enabled => NRPlugin.CfgScreenEffects.Value;

        private void Build()
        {
            // high sorting order: drawn above the HUD/timer
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Layers are created in back-to-front order below, because later siblings draw on top.
            canvas.sortingOrder = 32000;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

            // layer order back to front
            vignette = Full("vignette", JAssets.Tex("tex/glow_soft.png"), new Color(0,0,0,0));
            // sample only the centre of the glow texture
            vignette.uvRect = new Rect(0.5f, 0.5f, 0, 0);
            lTint = Layer("tints");
            burst = Full("burst", JAssets.Tex("tex/burst_lines.png"), new Color(1,1,1,0));
            gag = Full("gag", Texture2D.whiteTexture, new Color(1,1,1,0));
            gag.gameObject.SetActive(false);
            lines = Full("lines", JAssets.Tex("tex/speedlines_radial.png"), new Color(1,1,1,0));
            lSlash = Layer("slashes");
            overlay = Full("overlay", Texture2D.whiteTexture, new Color(1,1,1,0));
            impact = Full("impact", JAssets.Tex("tex/impact_frame.png"), new Color(1,1,1,0));
            curtainL = Side("curtainL", true);
            curtainR = Side("curtainR", false);
            barTop = Bar("barTop", true);
            barBottom = Bar("barBottom", false);
            lTitle = Layer("titles");
            flash = Full("flash", Texture2D.whiteTexture, new Color(1,1,1,0));
            // additive material for the glowing slash styles (black == no light)
            var addShader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (addShader)
            {
                addMat = new Material(addShader) { name = "JJK_ui_add" };
                // half-grey tint keeps the shader at its standard strength
                addMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }
        }

        private Transform Layer(string n)
        {
            var go = new GameObject(n, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rt = go.transform as RectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return go.transform;
        }

        private RawImage Full(string n, Texture t, Color c, Transform parent = null)
        {
            var go = new GameObject(n);
            go.transform.SetParent(parent != null ? parent : transform, false);
            var ri = go.AddComponent<RawImage>();
            ri.texture = t;
            ri.color = c;
            ri.raycastTarget = false;
            var rt = ri.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            // square art (radials, impact frames, rings) must not be stretched to 16:9
            if (t && t != Texture2D.whiteTexture && Mathf.Abs(t.width - t.height) < 4)
            {
                var arf = go.AddComponent<AspectRatioFitter>();
                arf.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                arf.aspectRatio = 1f;
            }
            return ri;
        }

        private RawImage Bar(string n, bool top)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            var ri = go.AddComponent<RawImage>();
            ri.texture = Texture2D.whiteTexture;
            ri.color = Color.black;
            ri.raycastTarget = false;
            var rt = ri.rectTransform;
            rt.anchorMin = new Vector2(0, top ? 1 : 0);
            rt.anchorMax = new Vector2(1, top ? 1 : 0);
            rt.pivot = new Vector2(0.5f, top ? 1 : 0);
            rt.sizeDelta = new Vector2(0, 0);
            return ri;
        }

        private RawImage Side(string n, bool left)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            var ri = go.AddComponent<RawImage>();
            ri.texture = Texture2D.whiteTexture;
            ri.color = Color.white;
            ri.raycastTarget = false;
            var rt = ri.rectTransform;
            rt.anchorMin = new Vector2(left ? 0 : 1, 0);
            rt.anchorMax = new Vector2(left ? 0 : 1, 1);
            rt.pivot = new Vector2(left ? 0 : 1, 0.5f);
            rt.sizeDelta = new Vector2(0, 0);
            go.SetActive(false);
            return ri;
        }

        /// <summary>Curtains: wipe the screen closed/open with the
        /// given colour, from the edges inwards. 0 = clear, 1 = fully closed.</summary>
        public static void Curtain(Color c, float closed)
        {
            // Hiding curtains before anything exists does not create the overlay just to hide
            // them.
            if (!inst && closed <= 0f) return;
            var s = I;
            // Very small values count as open, so a curtain easing to 0 switches off instead of
            // leaving a sliver.
            bool on = closed > 0.001f && Enabled;
            if (s.curtainL.gameObject.activeSelf != on)
            {
                s.curtainL.gameObject.SetActive(on);
                s.curtainR.gameObject.SetActive(on);
            }
            if (!on) return;
            s.curtainL.color = c;
            s.curtainR.color = c;
            // Each half covers up to half the width plus 2 px, so the halves overlap with no seam
            // when closed. At 1920 px wide and closed = 1, each is 962 px.
            float w = Screen.width * 0.5f * Mathf.Clamp01(closed) + 2;
            s.curtainL.rectTransform.sizeDelta = new Vector2(w, 0);
            s.curtainR.rectTransform.sizeDelta = new Vector2(w, 0);
        }

        private void LateUpdate()
        {
            // The canvas is switched back on every frame if it was disabled.
            if (!canvas.enabled) canvas.enabled = true;
            // unscaled so effects keep running through hit-stop; clamped against frame spikes
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // ---- screen flash ----
            if (flashT < flashDur + flashHold)
            {
                flashT += dt;
                // Alpha stays 1 for flashHold seconds, then follows the curve over flashDur. The
                // 0.01 floor keeps a zero fade from dividing by zero.
                float a = flashT < flashHold ? 1f : flashCurve.Evaluate(Mathf.Clamp01((flashT - flashHold) / Mathf.Max(0.01f, flashDur)));
                var c = flashCol; c.a *= a;
                flash.color = c;
            }
            else if (flash.color.a != 0)
            {
                flash.color = new Color(0, 0, 0, 0);
            }

            // ---- centre speed lines (reshuffled every frame) ----
            linesTarget = Time.unscaledTime < linesUntil ? linesAlpha : 0f;
            var lc = lines.color;
            // Alpha moves 4 units per second toward the target, so 0 to 1 takes 0.25 s. That eases
            // both the start and the end of the lines.
            lc = new Color(linesCol.r, linesCol.g, linesCol.b, Mathf.MoveTowards(lc.a, linesTarget, dt * 4f));
            lines.color = lc;
            // The random spin and scale run only while visible, so the radial art never looks
            // static.
            if (lc.a > 0.001f)
            {
                lines.rectTransform.localRotation = Quaternion.Euler(0, 0, Random.Range(0f, 360f));
                float j = 1f + Random.Range(0f, 0.06f);
                lines.rectTransform.localScale = new Vector3(j, j, 1);
            }

            // ---- radial burst (fast charge pops, ult banners) ----
            if (Time.unscaledTime < burstUntil)
            {
                float bt = Mathf.InverseLerp(burstStart, burstUntil, Time.unscaledTime);
                var bc = burstCol;
                // The sine rises and falls over the burst and peaks at 1.2 times the colour's
                // alpha halfway through.
                bc.a *= Mathf.Sin(bt * Mathf.PI) * 1.2f;
                burst.color = bc;
                // It turns 25 degrees over the burst, with ±2 degrees of jitter each frame.
                burst.rectTransform.localRotation = Quaternion.Euler(0, 0, bt * 25f + Random.Range(-2f, 2f));
                float bs = 1f + bt * 0.6f;
                burst.rectTransform.localScale = new Vector3(bs, bs, 1);
            }
            else if (burst.color.a != 0) burst.color = new Color(1, 1, 1, 0);

            // ---- reaction gag: whole-screen reaction art ----
            if (gag.gameObject.activeSelf)
            {
                float gt = Mathf.InverseLerp(gagStart, gagUntil, Time.unscaledTime);
                if (gt >= 1f)
                {
                    gag.gameObject.SetActive(false);
                }
                else
                {
                    // full strength through the beat, soft tail out; shrinks
                    // slightly with a small jitter
                    gag.color = new Color(1, 1, 1, gt < 0.6f ? 1f : 1f - (gt - 0.6f) / 0.4f);
                    // Scale shrinks from about 1.47 to 1.35 over the beat, with up to 0.02 of
                    // random jitter.
                    float gs = 1.35f + 0.12f * (1f - gt) + Random.Range(0f, 0.02f);
                    gag.rectTransform.localScale = new Vector3(gs, gs, 1);
                    // The viewport centre becomes a pixel offset from screen centre, with up to 6
                    // px of shake.
                    gag.rectTransform.anchoredPosition = new Vector2(
                        (gagCentre.x - 0.5f) * Screen.width,
                        (gagCentre.y - 0.5f) * Screen.height) + Random.insideUnitCircle * 6f;
                    gag.rectTransform.localRotation = Quaternion.Euler(0, 0, Random.Range(-1.5f, 1.5f));
                }
            }

            // ---- impact frame ----
            impact.color = Time.unscaledTime < impactUntil ? Color.white : new Color(1, 1, 1, 0);

            // ---- full-screen image overlay (tutorial beats) ----
            if (overlay.color.a > 0 && Time.unscaledTime > overlayUntil)
                overlay.color = new Color(1, 1, 1, 0);

            // ---- vignette, letterbox ----
            vigA = Mathf.MoveTowards(vigA, vigTarget, dt * 2f);
            vignette.color = new Color(vigCol.r, vigCol.g, vigCol.b, vigA);
            // The bars move at half the screen height per second, so the default 0.105 opens in
            // about 0.21 s.
            bar = Mathf.MoveTowards(bar, barTarget, dt * 0.5f);
            float px = Screen.height * bar;
            barTop.rectTransform.sizeDelta = new Vector2(0, px);
            barBottom.rectTransform.sizeDelta = new Vector2(0, px);

            // ---- tints (persistent, eased) ----
            if (tints.Count > 0)
            {
                List<string> dead = null;
                foreach (var kv in tints)
                {
                    var ti = kv.Value;
                    var c = ti.img.color;
                    // The easing uses exp(-speed·dt), so the ease takes the same time at any frame
                    // rate. A speed of 6 covers about 63% of the remaining gap in 1/6 s.
                    c = Color.Lerp(c, ti.target, 1f - Mathf.Exp(-ti.speed * dt));
                    // The alpha snaps to the target once within 0.004, so the ease ends instead of
                    // approaching forever.
                    if (Mathf.Abs(c.a - ti.target.a) < 0.004f) c = ti.target;
                    ti.img.color = c;
                    // Finished tints are collected and removed after the loop, because removing
                    // from a dictionary during foreach throws.
                    if (ti.target.a <= 0 && c.a <= 0.004f) (dead ?? (dead = new List<string>())).Add(kv.Key);
                }
                if (dead != null) foreach (var k in dead) { Destroy(tints[k].img.gameObject); tints.Remove(k); }
            }

            // ---- slashes: the bar streaks in along its angle, then thins
            //      and fades; finished bars go back to the pool.
            for (int i = linesLive.Count - 1; i >= 0; i--)
            {
                var ln = linesLive[i];
                ln.t += dt;
                float draw = Mathf.Clamp01(ln.t / ln.drawTime);
                // The fade spans life minus drawTime. The 0.01 floor guards a life shorter than
                // the draw-in.
                float vanish = Mathf.Clamp01((ln.t - ln.drawTime) / Mathf.Max(0.01f, ln.life - ln.drawTime));
                // Length grows over drawTime. Thickness and alpha fall with square and cube
                // curves, so the bar holds its shape early and then collapses quickly.
                ln.img.rectTransform.sizeDelta = new Vector2(ln.length * draw, ln.thick * (1f - vanish * vanish));
                var c = ln.img.color;
                c.a = 1f - vanish * vanish * vanish;
                ln.img.color = c;
                if (ln.t >= ln.life)
                {
                    ln.img.gameObject.SetActive(false);
                    // Finished bars are pooled inactive and reused by Slash instead of being
                    // destroyed.
                    linePool.Push(ln.img);
                    linesLive.RemoveAt(i);
                }
            }
        }

        public static void Flash(Color c, float hold, float fade)
        {
            if (!Enabled) return;
            var s = I;
            // Resetting flashT restarts the flash even while one is already running. The newest
            // call wins.
            s.flashCol = c; s.flashT = 0; s.flashHold = hold; s.flashDur = fade;
            // full strength for the hold, then an eased fade-out
            s.flashCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
        }

        public static void SpeedLines(Color c, float alpha, float seconds)
        {
            if (!Enabled) return;
            var s = I;
            // A later call replaces the colour and alpha, and may shorten the lines as well as
            // extend them.
            s.linesCol = c; s.linesAlpha = alpha; s.linesUntil = Time.unscaledTime + seconds;
        }

        /// <summary>A fast radial burst that swells, turns and fades over
        /// <paramref name="seconds"/>.</summary>
        public static void Burst(Color c, float seconds)
        {
            if (!Enabled) return;
            var s = I;
            s.burstCol = c; s.burstStart = Time.unscaledTime; s.burstUntil = Time.unscaledTime + seconds;
        }

        public static void ImpactFrame(float seconds = 0.05f, bool red = false)
        {
            if (!Enabled) return;
            var s = I;
            // The red frame is used only if its texture exists. Otherwise the plain frame is
            // shown.
            string path = red && JAssets.Has("tex/impact_frame_red.png") ? "tex/impact_frame_red.png" : "tex/impact_frame.png";
            s.impact.texture = JAssets.Tex(path);
            s.impactUntil = Time.unscaledTime + seconds;
        }

        /// <summary>A single whole-screen reaction frame that punches in, holds for
        /// <paramref name="seconds"/> and fades. <paramref name="worldPoint"/> anchors
        /// the art on whoever is reacting (corner subjects drift the art towards
        /// their side). Texture name under tex/; a missing texture, a running
        /// cutscene or an off-screen subject is a silent no-op.</summary>
        public static void Gag(string tex, float seconds, Vector3 worldPoint)
        {
            if (!Enabled || string.IsNullOrEmpty(tex)
                || !JAssets.Has("tex/" + tex) || Cutscene.Playing) return;
            var cam = CamUtil.Main;
            if (!cam) return;
            var vp = cam.WorldToViewportPoint(worldPoint);
            // The gag is skipped if the subject is behind the camera or more than 10% outside the
            // viewport.
            if (vp.z <= 0 || vp.x < -0.1f || vp.x > 1.1f || vp.y < -0.1f || vp.y > 1.1f) return;
            var s = I;
            s.gag.texture = JAssets.Tex("tex/" + tex, false);
            s.gag.gameObject.SetActive(true);
            s.gagStart = Time.unscaledTime;
            s.gagUntil = Time.unscaledTime + seconds;
            // keep the big art mostly on screen even when the subject hugs a corner
            s.gagCentre = new Vector2(Mathf.Clamp(vp.x, 0.2f, 0.8f), Mathf.Clamp(vp.y, 0.25f, 0.75f));
        }

        /// <summary>Whole-screen image overlay (tutorial explanation frames).
        /// Texture name under Resources/tex/.</summary>
        public static void Overlay(string tex, float seconds, float alpha = 1f)
        {
            if (!Enabled || !JAssets.Has("tex/" + tex)) return;
            var s = I;
            s.overlay.texture = JAssets.Tex("tex/" + tex, false);
            s.overlay.color = new Color(1, 1, 1, alpha);
            s.overlayUntil = Time.unscaledTime + seconds;
        }

        /// <param name="a">0..1 strength; eased each frame.</param>
        public static void Vignette(float a) { I.vigTarget = a; I.vigCol = Color.black; }
        public static void Vignette(float a, Color c) { I.vigTarget = a; I.vigCol = c; }

        /// <param name="fraction">of screen height.</param>
        public static void Letterbox(bool on, float fraction = 0.105f)
        {
            // Turning the letterbox off before anything exists does not create the overlay.
            if (!inst && !on) return;
            I.barTarget = on ? fraction : 0;
        }

        /// <summary>Persistent screen tint keyed by id; fades to transparent when
        /// the target alpha is 0 and then gets destroyed.</summary>
        public static void Tint(string id, Color target, float speed = 6f, bool snap = false)
        {
            // Fade-outs are still allowed with effects disabled, so tints can clear. Only new
            // visible tints are refused.
            if (!Enabled && target.a > 0) return;
            var s = I;
            Tinted t;
            if (!s.tints.TryGetValue(id, out t))
            {
                // A zero-alpha request for an unknown id creates nothing.
                if (target.a <= 0) return;
                // A new tint starts at the target colour with alpha 0, so it fades in instead of
                // popping.
                t = new Tinted { img = s.Full("tint_" + id, Texture2D.whiteTexture, new Color(target.r, target.g, target.b, 0), s.lTint) };
                s.tints[id] = t;
            }
            t.target = target; t.speed = speed;
            // Snap sets the colour at once, but the easing loop still tracks the target
            // afterwards.
            if (snap) t.img.color = target;
        }

        private readonly Dictionary<string, Tinted> tints = new Dictionary<string, Tinted>();
        private class Tinted { public RawImage img; public Color target; public float speed; }

        /// <summary>Kill pending tech title cards (new round / round over).</summary>
        public static void ClearTitles()
        {
            if (!inst) return;
            // Bumping the generation cancels cards still waiting out their delay. Destroying the
            // children removes the cards already shown.
            inst.titleGen++;
            for (int i = inst.lTitle.childCount - 1; i >= 0; i--) Destroy(inst.lTitle.GetChild(i).gameObject);
        }

        /// <summary>Open the curtains and fade out all persistent tints quickly
        /// (new round / round over).</summary>
        public static void ClearTints()
        {
            if (!inst) return;
            Curtain(Color.white, 0f);
            // Every tint fades to alpha 0 at speed 12 or faster. The tint loop then destroys each
            // one once it is transparent.
            foreach (var kv in inst.tints) { var ti = kv.Value; ti.target = new Color(ti.target.r, ti.target.g, ti.target.b, 0); ti.speed = Mathf.Max(ti.speed, 12f); }
        }

        /// <summary>Diagonal bar slash at a viewport point on the action: streaks in,
        /// thins and fades. uv: 0..1. Red, orange and white styles draw additively
        /// (black == no light); without their texture the plain streak is used,
        /// black for the black styles.</summary>
        public static void Slash(Vector2 pos, float angleDeg, SlashStyle style = SlashStyle.BlackWhite,
                                 float thickness = 0.045f, float life = 0.4f, float length = 2.6f)
        {
            if (!Enabled) return;
            var s = I;
            RawImage img = s.linePool.Count > 0 ? s.linePool.Pop() : null;
            // The unity null check also catches a pooled image whose object was destroyed, and
            // builds a fresh one.
            if (!img)
            {
                var go = new GameObject("slash");
                go.transform.SetParent(s.lSlash, false);
                img = go.AddComponent<RawImage>();
                img.raycastTarget = false;
            }
            string pack; bool additive = false;
            switch (style)
            {
                case SlashStyle.RedBlack: pack = "slash_rb.png"; break;
                case SlashStyle.Red: pack = "slash_red.png"; additive = true; break;
                case SlashStyle.Orange: pack = "slash_orange.png"; additive = true; break;
                case SlashStyle.White: pack = "slash_white.png"; additive = true; break;
                default: pack = "slash_bw.png"; break;
            }
            // If the styled texture is missing, the plain streak is used. It stays additive for
            // the red, orange and white styles.
            if (!JAssets.Has("tex/" + pack)) { pack = "streak.png"; additive = style != SlashStyle.BlackWhite && style != SlashStyle.RedBlack; }
            img.texture = JAssets.Tex("tex/" + pack, false);
            // Without the additive shader, the glowing styles fall back to the default material.
            img.material = additive && s.addMat ? s.addMat : null; // straight alpha otherwise
            // The plain streak is tinted black for the black styles, and the styled art keeps its
            // own colours.
            img.color = (pack == "streak.png" && !additive) ? Color.black : Color.white;
            img.gameObject.SetActive(true);
            var rt = img.rectTransform;
            float diag = Mathf.Sqrt(Screen.width * (float)Screen.width + Screen.height * (float)Screen.height);
            // The length is a fraction of the screen diagonal. The default 2.6 gives a bar 1.3
            // diagonals long, longer than the screen in any direction.
            float len = diag * length * 0.5f;
            var dir = new Vector2(Mathf.Cos(angleDeg * Mathf.Deg2Rad), Mathf.Sin(angleDeg * Mathf.Deg2Rad));
            // The start point is backed off half a length along the angle, so the bar's midpoint
            // sits on pos.
            var p0 = new Vector2(pos.x * Screen.width, pos.y * Screen.height) - dir * len * 0.5f;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0, 0.5f);
            rt.anchoredPosition = p0;
            rt.localRotation = Quaternion.Euler(0, 0, angleDeg);
            rt.sizeDelta = new Vector2(0, Screen.height * thickness);
            // drawTime is fixed at 0.06 s for every slash.
            s.linesLive.Add(new Line { img = img, life = life, drawTime = 0.06f, thick = Screen.height * thickness, length = len });
        }

        /// <summary>Ambient burst: random panel slashes, 30% red by default.</summary>
        public static void SlashBurst(int count, float life = 0.45f, float redShare = 0.3f)
        {
            if (!Enabled) return;
            for (int i = 0; i < count; i++)
            {
                // half of the red share orange, half red; then white thin strips,
                // red/black, and black/white for the rest
                float rb = Random.value;
                // With redShare 0.3, rolls below 0.15 are orange, below 0.3 red, below 0.45 white,
                // below 0.55 red/black, and the rest black/white.
                var style = rb < redShare * 0.5f ? SlashStyle.Orange
                    : rb < redShare ? SlashStyle.Red
                    : rb < redShare + 0.15f ? SlashStyle.White
                    : rb < redShare + 0.25f ? SlashStyle.RedBlack
                    : SlashStyle.BlackWhite;
                float th = style == SlashStyle.White ? Random.Range(0.006f, 0.014f) : Random.Range(0.02f, 0.06f);
                Slash(new Vector2(Random.Range(0.1f, 0.9f), Random.Range(0.1f, 0.9f)),
                    Random.Range(-75f, 75f) + (Random.value < 0.5f ? 0f : 180f),
                    style, th, life * Random.Range(0.7f, 1.3f), 2.6f);
            }
        }

        /// <summary>Technique name card held on screen (viewport anchor, fade in/out).
        /// Position is in viewport space; height as a fraction of screen height.</summary>
        public static void TechTitle(string tex, float seconds, Vector2 pos, float heightFrac, float delay = 0f, float slam = 0.12f, Rect? uv = null)
        {
            if (!TitleCards) return;
            Title(tex, seconds, pos, heightFrac, delay, slam, uv);
        }

        public static void Title(string tex, float seconds, Vector2 pos, float heightFrac, float delay = 0f, float slam = 0.12f, Rect? uv = null)
        {
            if (!TitleCards) return;
            if (!JAssets.Has("tex/" + tex)) return;
            // A missing uv rect means the whole texture.
            I.StartCoroutine(I.TitleCo(tex, seconds, pos, heightFrac, delay, slam, uv ?? new Rect(0, 0, 1, 1)));
        }

        private int titleGen;
        // title cards are opt-in
        public static bool TitleCards = false;
        private IEnumerator TitleCo(string tex, float seconds, Vector2 pos, float heightFrac, float delay, float slam, Rect uv)
        {
            // The generation is captured at start. Any ClearTitles call after this ends the card.
            int gen = titleGen;
            if (delay > 0) yield return new WaitForSecondsRealtime(delay);
            if (gen != titleGen) yield break;
            var tx = JAssets.Tex("tex/" + tex, false);
            var go = new GameObject("title_" + tex);
            go.transform.SetParent(lTitle, false);
            var ri = go.AddComponent<RawImage>();
            ri.texture = tx;
            ri.raycastTarget = false;
            ri.uvRect = uv;
            var rt = ri.rectTransform;
            rt.anchorMin = rt.anchorMax = pos;
            float h = Screen.height * heightFrac;
            // keep the art's native ratio within the uv rect
            float w = h * (tx.width * uv.width) / Mathf.Max(1f, tx.height * uv.height);
            rt.sizeDelta = new Vector2(w, h);
            float t = 0;
            while (t < seconds)
            {
                if (gen != titleGen || !go) yield break;
                t += Time.unscaledDeltaTime;
                // The card fades in over 0.1 s and out over the last 0.35 s. A card shorter than
                // 0.35 s never reaches full alpha.
                float a = Mathf.Clamp01(t / 0.1f) * Mathf.Clamp01((seconds - t) / 0.35f);
                // slams in over-sized and settles to full size
                float s = 1f + slam - slam * Mathf.Clamp01(t / 0.22f);
                s += 0.035f * (t / seconds); // slow zoom through the hold
                go.transform.localScale = new Vector3(s, s, 1);
                ri.color = new Color(1, 1, 1, a);
                yield return null;
            }
            Destroy(go);
        }

        public static void Shake(Vector3 at, float strength)
        {
            // the camera director owns the camera while active
            if (CamDirector.Active)
            {
                // The director gets a scaled, clamped amplitude. Strength 5 gives 0.1, and
                // anything outside the clamp is limited to the range 0.01–0.25.
                CamDirector.Shake(Mathf.Clamp(strength * 0.02f, 0.01f, 0.25f), 0.35f);
                return;
            }
            try
            {
                // A random direction is used, so repeated hits do not all push the same way.
                if (ScreenShake.Instance)
                    ScreenShake.Instance.AddForce(UnityEngine.Random.onUnitSphere * strength, at);
            }
            catch { }
        }

        // Hit-stop: briefly scales time down, then restores the captured scale.
        // Skipped while a cutscene plays, and the restore leaves a time scale
        // changed by someone else alone. A second freeze while one is running
        // is ignored.
        public static float HitStopBase => I && I.hitstopDepth > 0 ? I.hitstopPrev : -1f;

        public static void HitStop(float seconds, float scale = 0.05f)
        {
            if (seconds <= 0f || Cutscene.Playing) return;
            // Runs on the singleton, so it creates the instance if none exists yet.
            I.StartCoroutine(I.HitStopCo(seconds, scale));
        }

        private int hitstopDepth;
        private float hitstopPrev = 1f;

        private IEnumerator HitStopCo(float seconds, float scale)
        {
            // A second freeze is dropped while one runs, and so is any freeze when time is already
            // below 0.2. Without this, a nested freeze would capture the slowed scale as the value
            // to restore.
            if (hitstopDepth > 0 || Time.timeScale < 0.2f) yield break;
            hitstopDepth++;
            float prev = Time.timeScale;
            hitstopPrev = prev;
            Time.timeScale = prev * scale;
            float t = 0;
            // Counts captureDeltaTime when a fixed capture rate is set, so the freeze lasts the
            // same number of recorded frames. Otherwise it counts real time, because scaled time
            // barely moves during the freeze.
            while (t < seconds) { yield return null; t += Time.captureDeltaTime > 0 ? Time.captureDeltaTime : Time.unscaledDeltaTime; }
            // Restores only if the time scale still equals the value this freeze set. A scale
            // changed meanwhile, or a cutscene that started, is left alone.
            if (!Cutscene.Playing && Mathf.Abs(Time.timeScale - prev * scale) < 0.001f)
                Time.timeScale = prev;
            hitstopDepth--;
        }

        // ---------- movers ----------
        private readonly List<Line> linesLive = new List<Line>();
        private class Line { public RawImage img; public float t, life, drawTime, thick, length; }
        private readonly Stack<RawImage> linePool = new Stack<RawImage>();
        private Material addMat;
    }
}
