/*
 * Builds a standalone giant body and drives its size, placement, animation and detail level every
 * frame. `Make` creates an avatar from the Kurama content, skins it, starts an idle clip and
 * attaches this component, which stores the ground position and yaw. `LateUpdate` then moves
 * `grow` toward `target` at `rate` per second, re-places the body, scales it through `Apply` and
 * ticks its animation player. `Size`, `Fade` and `FadeAfter` only change `target`, `rate` or the
 * pending fade time, and the body is destroyed once a zero target has been reached.
 */
using HarmonyLib;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using TFBGames;
using UnityEngine;

namespace NR.SixPaths
{
    // A giant body standing on its own, NOT attached to the warrior, with its own skeleton
    // and its own animations. It grows in and fades out through its scale.
    public class SnGiant : MonoBehaviour
    {
        public HeroAvatar Body { get; private set; }

        private float grow;
        private Vector3 pos;
        private float yaw;
        private float fadeFor;
        private float target = 1f;
        private float rate = 1f;
        private float fadeAt = -1f;

        public static SnGiant Make(Vector3 ground, float yaw, float growSeconds)
        {
            if (SnContent.Kurama == null) return null;
            HeroAvatar a = HeroAvatar.Create(SnContent.Kurama, false, null);
            if (!a) return null;
            a.gameObject.name = "JJK_sn_giant";
            SnAvatarSkin.Apply(a);
            SnLook.ShowKuni(a);
            SnGiant g = a.gameObject.AddComponent<SnGiant>();
            g.Body = a;
            g.pos = ground;
            g.yaw = yaw;
            // With no grow time the body starts at full size; otherwise it starts at 0.1, so 2
            // seconds gives `rate` 0.5 and reaches 1 after 1.8 seconds.
            g.grow = growSeconds > 0 ? 0.1f : 1f;
            g.rate = 1f / Mathf.Max(0.05f, growSeconds);
            AnimClip idle = AnimClip.Get(SnLook.Has("ka_idle", "nk_idle", "nr_idle"));
            if (idle != null) a.Player.Play(idle, 0f);
            a.Place(ground, yaw);
            g.Apply();
            return g;
        }

        public float Scale { get { return Body ? Body.Scale : 1f; } }

        public void Place(Vector3 ground, float y) { pos = ground; yaw = y; if (Body) Body.Place(pos, yaw); }

        public void Play(string clip, float speed = 1f, float crossfade = 0.15f)
        {
            AnimClip c = AnimClip.Get(clip);
            if (c != null && Body) Body.Player.Play(c, crossfade, speed, true);
        }

        /// <summary>
        /// Only the target changes, so the previous rate still applies; a target of 0 destroys the
        /// body once `grow` reaches it.
        /// </summary>
        public void Size(float k) { target = Mathf.Clamp01(k); }

        public void Fade(float seconds) { target = 0f; rate = 1f / Mathf.Max(0.05f, seconds); }

        // `Fade` after a beat. One pending call at a time.
        public void FadeAfter(float after, float seconds)
        {
            // Overwrites any earlier pending fade, and `LateUpdate` only fires it while `fadeAt`
            // is above zero.
            fadeAt = Time.time + after;
            fadeFor = seconds;
        }

        private void Apply()
        {
            // Smoothstep, so it blooms rather than pops.
            float k = grow * grow * (3f - 2f * grow);
            // For example, `grow` 0.25 gives k = 0.0625 × 2.5 ≈ 0.156, and 0.5 gives 0.5; the
            // floor of 0.001 keeps the scale from reaching zero.
            Body.transform.localScale = Vector3.one * Body.Scale * Mathf.Max(0.001f, k);
        }

        private void LateUpdate()
        {
            if (!Body) { Destroy(this); return; }
            // The fade is cleared before it fires, so it runs once.
            if (fadeAt > 0f && Time.time >= fadeAt) { fadeAt = -1f; Fade(fadeFor); }
            grow = Mathf.MoveTowards(grow, target, rate * Time.deltaTime);
            if (target <= 0f && grow <= 0f)
            {
                Destroy(Body.gameObject);
                return;
            }
            Body.Place(pos, yaw);
            Apply();
            Body.Player.Tick(Time.deltaTime);
            Camera cam = CamUtil.Main;
            // The camera distance is divided by half the body scale, never by less than 1, so at
            // scale 10 a camera 50 units away counts as 10; with no camera, 10 is used.
            Body.Lod(cam ? (cam.transform.position - Body.transform.position).magnitude / Mathf.Max(1f, Body.Scale * 0.5f) : 10f);
        }
    }
}
