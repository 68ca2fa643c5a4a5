// Stand-in for Unity's AnimationCurve, Keyframe, WrapMode, Gradient and its keys: real Hermite/Bezier evaluation and gradient blending.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Default, Once and Clamp; this stub has only these three.
    /// </summary>
    public enum WrapMode { Loop = 2, PingPong = 4, ClampForever = 8 }
    /// <summary>
    /// Unity also names Both (3); here it must be cast, though the bit tests in Segment still
    /// honour it.
    /// </summary>
    public enum WeightedMode { None = 0, In = 1, Out = 2 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public WeightedMode weightedMode;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) : this(time, value, inTangent, outTangent, 1f / 3f, 1f / 3f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
            this.inWeight = inWeight; this.outWeight = outWeight; weightedMode = WeightedMode.None;
        }
    }

    public class AnimationCurve
    {
        List<Keyframe> k = new List<Keyframe>();
        public WrapMode preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever;

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => k.ToArray();
            set { k = new List<Keyframe>(value ?? Array.Empty<Keyframe>()); k.Sort((a, b) => a.time.CompareTo(b.time)); }
        }
        public int length => k.Count;
        public Keyframe this[int index] => k[index];

        /// <summary>
        /// Unity also offers an AddKey(time, value) overload, MoveKey and RemoveKey; this stub has
        /// only this one way to change keys.
        /// </summary>
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < k.Count && k[i].time < key.time) i++;
            if (i < k.Count && k[i].time == key.time) return -1;
            k.Insert(i, key);
            return i;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float s = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        public float Evaluate(float time)
        {
            int n = k.Count;
            if (n == 0) return 0f;
            if (n == 1) return k[0].value;
            float t0 = k[0].time, t1 = k[n - 1].time, span = t1 - t0;
            if (time < t0) time = Wrap(time, t0, span, preWrapMode);
            else if (time > t1) time = Wrap(time, t0, span, postWrapMode);
            if (time <= t0) return k[0].value;
            if (time >= t1) return k[n - 1].value;
            int i = 0;
            while (k[i + 1].time < time) i++;
            return Segment(k[i], k[i + 1], time);
        }

        static float Wrap(float time, float t0, float span, WrapMode m)
        {
            if (span <= 0f) return t0;
            if (m == WrapMode.Loop) return t0 + Mathf.Repeat(time - t0, span);
            if (m == WrapMode.PingPong) { float r = Mathf.Repeat(time - t0, span * 2f); return t0 + (r > span ? span * 2f - r : r); }
            return time;
        }

        static float Segment(Keyframe a, Keyframe b, float time)
        {
            float dx = b.time - a.time;
            if (dx <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            bool wOut = (a.weightedMode & WeightedMode.Out) != 0, wIn = (b.weightedMode & WeightedMode.In) != 0;
            if (wOut || wIn)
            {
                float w0 = wOut ? a.outWeight : 1f / 3f, w1 = wIn ? b.inWeight : 1f / 3f;
                float x1 = a.time + w0 * dx, y1 = a.value + w0 * dx * a.outTangent;
                float x2 = b.time - w1 * dx, y2 = b.value - w1 * dx * b.inTangent;
                float lo = 0f, hi = 1f, u = 0.5f;
                for (int it = 0; it < 40; it++)
                {
                    u = (lo + hi) * 0.5f;
                    if (Bez(a.time, x1, x2, b.time, u) < time) lo = u; else hi = u;
                }
                return Bez(a.value, y1, y2, b.value, u);
            }
            float t = (time - a.time) / dx, t2 = t * t, t3 = t2 * t;
            float m0 = a.outTangent * dx, m1 = b.inTangent * dx;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * m0 + (t3 - t2) * m1 + (-2f * t3 + 3f * t2) * b.value;
        }
        static float Bez(float p0, float p1, float p2, float p3, float u)
        {
            float v = 1f - u;
            return v * v * v * p0 + 3f * v * v * u * p1 + 3f * v * u * u * p2 + u * u * u * p3;
        }
    }

    public enum GradientMode { Blend = 0, Fixed = 1 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])ck.Clone();
            set { ck = (GradientColorKey[])value.Clone(); Array.Sort(ck, (a, b) => a.time.CompareTo(b.time)); }
        }
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])ak.Clone();
            set { ak = (GradientAlphaKey[])value.Clone(); Array.Sort(ak, (a, b) => a.time.CompareTo(b.time)); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Pick(ck.Length, i => ck[i].time, i => ck[i].color, time);
            c.a = Pick(ak.Length, i => ak[i].time, i => new Color(ak[i].alpha, 0f, 0f), time).r;
            return c;
        }

        Color Pick(int n, Func<int, float> t, Func<int, Color> v, float time)
        {
            if (n == 0) return Color.white;
            if (time <= t(0)) return v(0);
            for (int i = 1; i < n; i++)
            {
                if (time > t(i)) continue;
                if (mode == GradientMode.Fixed) return v(i);
                float d = t(i) - t(i - 1);
                return Color.LerpUnclamped(v(i - 1), v(i), d > 0f ? (time - t(i - 1)) / d : 1f);
            }
            return v(n - 1);
        }
    }
}
