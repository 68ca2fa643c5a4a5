using UnityEngine;

namespace NR.Anim
{
    /// Evaluates clips onto a mount's bone transforms, with crossfades and a scriptable overlay layer.
    public class ClipPlayer
    {
        public AnimClip Current => cur;
        /// <summary>
        /// Fraction of the clip played, clamped to 0..1; with no clip or a zero-length clip it
        /// reports 1 so callers treat it as done.
        /// </summary>
        public float Time01 => cur != null && cur.Length > 0f ? Mathf.Clamp01(t / cur.Length) : 1f;
        public float Elapsed => t;
        /// <summary>
        /// A looping clip never finishes; a one-shot finishes once elapsed time reaches its length,
        /// even if speed is zero.
        /// </summary>
        public bool Finished => cur == null || (!cur.Loop && t >= cur.Length);

        /// (clip, event) fired from keyframe events.
        public event System.Action<AnimClip, AnimClip.Event> OnEvent;

        public ClipPlayer(Transform[] bones, Vector3 hipRest)
        {
            Bones = bones;
            HipRest = hipRest;
            for (int i = 0; i < 16; i++) Additive[i] = Quaternion.identity;
        }

        /// Start `c`, crossfading from whatever was playing over `crossfade` seconds.
        public void Play(AnimClip c, float crossfade = 0.12f, float speed = 1f, bool restart = true)
        {
            if (c == null) return;
            // Replaying the same clip without restart only retunes speed and keeps time, events
            // and any running crossfade.
            if (c == cur && !restart) { Speed = speed; return; }
            if (cur != null && crossfade > 0f)
            {
                // The outgoing clip keeps its own clock so it continues moving while fading out.
                prev = cur; prevT = t; fade = 0f; fadeLen = crossfade;
            }
            else { prev = null; fade = 1f; }
            cur = c; t = 0f; nextEvent = 0; loopIdx = 0; Speed = speed;
        }

        public void Stop() { cur = null; prev = null; }

        public void Tick(float dt)
        {
            if (cur == null) return;
            t += dt * Speed;
            // The fade clock uses raw dt, not Speed, so crossfade length is in real seconds
            // regardless of playback speed.
            if (prev != null) { prevT += dt * Speed; fade += dt; if (fade >= fadeLen) prev = null; }
            // Fire keyframe events, handling loop wrap.
            if (cur.Events.Count > 0)
            {
                float wrapped = t, loopNo = cur.Loop && cur.Length > 0 ? Mathf.FloorToInt(t / cur.Length) : 0f;
                if (cur.Loop && cur.Length > 0)
                {
                    // On entering a new loop the event cursor rewinds so each loop fires its
                    // events again; skipping several loops in one tick fires them only once.
                    if ((int)loopNo != loopIdx)
                    {
                        // Events left over from the loop just finished fire before the rewind.
                        var pc = cur;
                        while (pc == cur && nextEvent < pc.Events.Count)
                        {
                            var pe = pc.Events[nextEvent++];
                            try { OnEvent?.Invoke(pc, pe); } catch (System.Exception ex) { NRPlugin.Log.LogWarning("clip event: " + ex.Message); }
                        }
                        if (pc != cur) { Apply(); return; }
                        loopIdx = (int)loopNo; nextEvent = 0;
                    }
                    wrapped = t - loopNo * cur.Length;
                }
                var c = cur;
                // Stops if a handler calls Play with another clip, so events from the old clip
                // never fire against the new one.
                while (c == cur && nextEvent < c.Events.Count && c.Events[nextEvent].t <= wrapped)
                {
                    var e = c.Events[nextEvent++];
                    try { OnEvent?.Invoke(c, e); } catch (System.Exception x) { NRPlugin.Log.LogWarning("clip event: " + x.Message); }
                }
            }
            Apply();
        }

        /// Evaluate the current pose onto the bones now.
        public void Apply()
        {
            if (cur == null) return;
            // Ease the crossfade in; a linear blend looks mechanical.
            float w = prev != null && fadeLen > 0f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fade / fadeLen)) : 1f;
            for (int i = 0; i < 16; i++)
            {
                if (!Bones[i]) continue;
                Quaternion q = cur.SampleRot(i, t);
                if (prev != null) q = Quaternion.Slerp(prev.SampleRot(i, prevT), q, w);
                // The additive layer is applied after the clip pose, so it rotates in the bone's
                // local frame on top of the sampled rotation.
                Bones[i].localRotation = q * Additive[i];
            }
            // Hip: the clip's own shift plus the per-frame offset.
            if (Bones[0])
            {
                Vector3 hip = cur.SampleHip(t);
                if (prev != null) hip = Vector3.Lerp(prev.SampleHip(prevT), hip, w);
                // HipOffset is added after blending, so it is never crossfaded.
                Bones[0].localPosition = hip + HipOffset;
            }
        }

        /// Current root displacement of the playing clip.
        public Vector3 Root()
        {
            if (cur == null) return Vector3.zero;
            return cur.SampleRoot(t);
        }

        public readonly Transform[] Bones;
        public readonly Vector3 HipRest;
        public float Speed = 1f;
        public bool Unscaled;
        public readonly Quaternion[] Additive = new Quaternion[16];  // per-frame additive pose layer
        public Vector3 HipOffset;                                     // per-frame hip offset on top of the clip

        AnimClip cur, prev;
        float t, prevT, fade, fadeLen;
        int nextEvent;
        int loopIdx;
    }
}
