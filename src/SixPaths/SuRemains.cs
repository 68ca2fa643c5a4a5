/*
 * Leaves a standalone copy of a susanoo's body playing a fade clip, while the real body and its
 * owner are hidden. The copy destroys itself when the clip ends. Last holds the newest remains, or
 * null if the latest call failed.
 */
using UnityEngine;
using NR.Anim;
using NR.Hero;
using NR.Fx;

namespace NR.SixPaths
{
    public class SuRemains : MonoBehaviour
    {
        private HeroAvatar a;
        private float t, len;
        public static SuRemains Last;

        public static bool Leave(BigAvatar s, int stage, float seconds)
        {
            Last = null;
            if (s == null || s.Body == null || s.Body.Pack == null) return false;
            HeroAvatar r = HeroAvatar.Create(s.Body.Pack, false, null);
            if (r == null) return false;
            r.gameObject.name = "JJK_SusanooRemains";
            r.Scale = s.Body.Scale;
            r.transform.localScale = s.Body.transform.localScale;
            r.Place(s.Body.transform.position, s.Yaw);
            SsSusanooSkin.Apply(r, Mathf.Clamp(stage, 0, 2));
            SuRemains rm = r.gameObject.AddComponent<SuRemains>();
            rm.a = r;
            // Stage 2 uses "su_cb_fade" when it exists, otherwise "su_fade". Without a clip, the
            // body's current clip replays for at least 0.3 s.
            AnimClip fade = AnimClip.Get(stage >= 2 && AnimClip.Has("su_cb_fade") ? "su_cb_fade" : "su_fade");
            if (fade != null) { r.Player.Play(fade); rm.len = fade.Length; }
            else { r.Player.Play(s.Body.Player.Current); rm.len = Mathf.Max(0.3f, seconds); }
            SsFx.SusanooFade(r, rm.len);
            HeroSfx.Pick(r.transform.position + Vector3.up * 2f * r.Scale, 1f, "ss_susanoo_fade", "md_orbs_crumble");
            s.Body.Show(false);
            s.HideOwner(false);
            Last = rm;
            return true;
        }

        private void Update()
        {
            // When the avatar is gone, only this component is removed.
            if (a == null) { Destroy(this); return; }
            t += Time.deltaTime;
            // The player is ticked here each frame.
            a.Player.Tick(Time.deltaTime);
            // The copy lingers 0.15 s past the clip's length.
            if (t >= len + 0.15f) Destroy(gameObject);
        }
    }
}
