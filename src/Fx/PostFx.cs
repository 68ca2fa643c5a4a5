using System;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace NR.Fx
{
    /// <summary>
    /// The mod's post-processing switches, as global quick volumes on the layer the game's own
    /// volumes live on (the layer its camera reads volumes from):
    /// - Cinematic: the look of a directed shot while CamDirector holds the camera, a soft black
    ///   vignette and a little more contrast.
    /// - Pure: while a cutscene shows its stage over a flat backdrop, the game's grading and
    ///   vignette are overridden with neutral values so the backdrop colour comes out as given.
    /// Stacking by priority: the game's volumes, then Cinematic (1100), then Pure (1150), then
    /// UltRunner's ult volumes (1210 and up), which keep working over both.
    /// A switch is remembered while no layer is known yet and takes effect on the next call.
    /// </summary>
    public static class PostFx
    {
        static int layer = -1;
        static PostProcessVolume cine, pure;
        static bool cineOn, pureOn;

        /// <summary>
        /// The layer of the game's post-processing volumes, found once a volume exists in the
        /// loaded scenes and kept from then on; -1 while there is none (callers retry later).
        /// </summary>
        public static int Layer()
        {
            if (layer >= 0) return layer;
            foreach (var v in UnityEngine.Object.FindObjectsOfType<PostProcessVolume>())
                if (v) { layer = v.gameObject.layer; break; }
            return layer;
        }

        public static void Cinematic(bool on) { cineOn = on; Apply(); }

        public static void Pure(bool on) { pureOn = on; Apply(); }

        /// <summary>Everything the cutscenes switched on goes off: the cinematic look and the
        /// pure backdrop both, so an aborted cutscene leaves nothing behind.</summary>
        public static void CineOff() { cineOn = false; pureOn = false; Apply(); }

        static void Apply()
        {
            if (cineOn || pureOn) Build();
            // Weight is the whole switch: a volume at 0 leaves the picture untouched.
            if (cine) cine.weight = cineOn ? 1f : 0f;
            if (pure) pure.weight = pureOn ? 1f : 0f;
        }

        static void Build()
        {
            if (cine && pure) return;
            try
            {
                int l = Layer();
                if (l < 0) return;
                if (!cine)
                {
                    var cg = UltRunner.New<ColorGrading>();
                    cg.contrast.Override(12f);
                    cg.saturation.Override(-6f);
                    var vg = UltRunner.New<Vignette>();
                    vg.intensity.Override(0.28f);
                    vg.smoothness.Override(0.45f);
                    vg.color.Override(Color.black);
                    cine = UltRunner.Vol(l, 1100f, cg, vg);
                }
                if (!pure)
                {
                    var cg = UltRunner.New<ColorGrading>();
                    cg.postExposure.Override(0f);
                    cg.saturation.Override(0f);
                    cg.contrast.Override(0f);
                    var vg = UltRunner.New<Vignette>();
                    vg.intensity.Override(0f);
                    pure = UltRunner.Vol(l, 1150f, cg, vg);
                }
            }
            catch (Exception e) { NRPlugin.Log.LogWarning("post volumes: " + e.Message); }
        }
    }
}
