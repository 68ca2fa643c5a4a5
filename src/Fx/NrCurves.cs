using UnityEngine;

namespace NR.Fx
{
    /// <summary>
    /// The shared curves of the effects: size over life, trail width, trail life and noise strength.
    /// Times run 0 to 1 over a particle's life (or a trail's length, head to tail), values are
    /// multipliers on the start size or width.
    /// </summary>
    public static class NrCurves
    {
        /// <summary>A curve through (time, value) pairs, e.g. C(0f, 0.3f, 0.1f, 1f, 1f, 0f) swells from 0.3 to 1 by
        /// 0.1 and falls to 0 at the end. Times must ascend. A new curve is built on every call.</summary>
        public static AnimationCurve C(params float[] timeValuePairs)
        {
            // A lone trailing number has no partner and is dropped; with no pair at all the curve is
            // a flat 1, which leaves whatever it scales unchanged.
            int n = timeValuePairs == null ? 0 : timeValuePairs.Length / 2;
            if (n == 0) return new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            var t = new float[n];
            var v = new float[n];
            for (int i = 0; i < n; i++) { t[i] = timeValuePairs[2 * i]; v[i] = timeValuePairs[2 * i + 1]; }

            // Slope of each span between neighbouring keys. Two keys at the same time would divide
            // by zero, so such a span counts as flat.
            float Slope(int i) => t[i + 1] > t[i] ? (v[i + 1] - v[i]) / (t[i + 1] - t[i]) : 0f;

            var keys = new Keyframe[n];
            for (int i = 0; i < n; i++)
            {
                float tan;
                if (n == 1) tan = 0f;
                // The end keys take the slope of their only span, so two keys give a straight line:
                // C(0,1, 1,0) falls evenly from 1 to 0.
                else if (i == 0) tan = Slope(0);
                else if (i == n - 1) tan = Slope(n - 2);
                else
                {
                    float a = Slope(i - 1), b = Slope(i);
                    // A peak, a dip or the edge of a plateau is kept flat, so the curve turns there
                    // instead of overshooting past the key: the 1.15 of Pop stays the top.
                    // Otherwise the key takes the mean of both slopes and the curve runs on smoothly.
                    tan = a * b <= 0f ? 0f : (a + b) * 0.5f;
                }
                keys[i] = new Keyframe(t[i], v[i], tan, tan);
            }
            return new AnimationCurve(keys);
        }

        // --- named shapes -------------------------------------------------------------------
        // Each is built anew on every access, so a caller that edits its curve never changes the
        // shape for anyone else.

        /// <summary>1 down to 0 evenly: sparks and chips that dwindle away; trail life shortening with age.</summary>
        public static AnimationCurve Shrink => C(0f, 1f, 1f, 0f);

        /// <summary>Bursts in from 0.3 past full size to 1.15, settles at 1, then shrinks to nothing.</summary>
        public static AnimationCurve Pop => C(0f, 0.3f, 0.12f, 1.15f, 0.35f, 1f, 1f, 0f);

        /// <summary>Dust billow: grows slowly to full size by 0.6 of its life, swells a little more, and only
        /// collapses over the last fifth.</summary>
        public static AnimationCurve PopLate => C(0f, 0.3f, 0.6f, 1f, 0.82f, 1.05f, 1f, 0f);

        /// <summary>Shock front: starts at a tenth of its size and races outward, slowing as it reaches full size.
        /// It never shrinks; the colour steps or alpha fade it out.</summary>
        public static AnimationCurve Shock => C(0f, 0.1f, 0.15f, 0.6f, 0.4f, 0.88f, 1f, 1f);

        /// <summary>Full size for three quarters of the life, then shrinks away.</summary>
        public static AnimationCurve Hold => C(0f, 1f, 0.75f, 1f, 1f, 0f);

        /// <summary>Trail width: full at the head, thinning fast and then slowly into a fine tail.</summary>
        public static AnimationCurve Taper => C(0f, 1f, 0.3f, 0.6f, 1f, 0f);

        /// <summary>Ember flicker in size, starting and ending at 0; the same curve as <see cref="TabsLook.Flicker"/>.</summary>
        public static AnimationCurve Flicker => TabsLook.Flicker;

        /// <summary>Brush-stroke trail width: narrow at the head, full just behind it, then tapering to a point.</summary>
        public static AnimationCurve Stroke => C(0f, 0.35f, 0.2f, 1f, 0.6f, 0.7f, 1f, 0f);

        /// <summary>Smoke puff: opens almost at once to 1.1, settles, lingers and shrinks late.</summary>
        public static AnimationCurve Poof => C(0f, 0.5f, 0.08f, 1.1f, 0.3f, 1f, 0.7f, 0.8f, 1f, 0f);

        /// <summary>0 up to 1 evenly: noise that starts still and grows as the particle ages.</summary>
        public static AnimationCurve Ramp => C(0f, 0f, 1f, 1f);
    }
}
