/*
 * Summons the Kurama avatar for a plain unit and drives its footstep effects, and also gives plain
 * units a cloak. `Kurama` returns any avatar already summoned under `Key`; otherwise it builds
 * one, scales and skins it, grows it in and plays the form effect. It routes the avatar's
 * animation events to `Step` and registers it through `Keep` for 4 seconds, with a fade when that
 * ends. `Cloak` applies a speed boost and keeps an aura on an `SnCloakMark` component, which
 * `HasAvatar` later reads.
 */
using HarmonyLib;
using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.SixPaths
{
    // ============================================================ kurama plain form
    // The Kurama avatar, summoned from a PLAIN unit.
    public static class SnPlain
    {
        public const string Key = "kurama";

        public static BigAvatar Kurama(PlainLook l, float grow = 0.6f, bool form = true)
        {
            if (!l || !l.Avatar || SnContent.Kurama == null) return null;
            BigAvatar a = l.Summoned(Key);
            if (a) return a;
            a = BigAvatar.Make(l, SnContent.Kurama, SnLook.Has("ka_idle", "nk_idle", "nr_idle"),
                SnLook.Has("ka_walk", "nk_walk", "nr_walk"), SnContent.Seat, null);
            if (!a) return null;
            // The unit size is halved and clamped to 1–1.5, so size 2 or less gives 5.5, and size
            // 4 gives 5.5 × 1.5 = 8.25.
            a.Body.Scale = 5.5f * Mathf.Clamp(l.Size * 0.5f, 1f, 1.5f);
            SnAvatarSkin.Apply(a.Body);
            SnLook.ShowKuni(a.Body);
            a.HideOwner(false);
            a.GrowIn(grow);
            if (form)
            {
                SnFx.AvatarForm(a.Body, grow);
                // If the dedicated sound is missing, a generic transform burst plays instead.
                if (HeroSfx.Has("sn_avatar_form")) HeroSfx.Exact(l.Avatar.transform.position, 0.7f, "sn_avatar_form");
                else HeroSfx.Pick(l.Avatar.transform.position, 0.8f, "nr_transform_burst");
            }
            a.OnEvent += (c, e) => Step(a, e);
            Keep(l, a, 4f);
            return a;
        }

        public static void Keep(PlainLook l, BigAvatar a, float seconds)
        {
            if (l && a)
                l.KeepSummon(Key, a, seconds, (b) =>
                {
                    if (b && b.Body) SnFx.AvatarFade(b.Body, 0.6f);
                    if (b) b.Fade(0.6f);
                });
        }

        private static void Step(BigAvatar a, AnimClip.Event e)
        {
            if (!a || !a.Body) return;
            if (e.name == "hand" && e.pose != null)
            {
                if (e.side == "L" || e.side == "both") a.Body.SetHand("L", e.pose);
                if (e.side == "R" || e.side == "both") a.Body.SetHand("R", e.pose);
                return;
            }
            // Foot planted = a dust puff where the foot meets the floor.
            if (e.name == "foot" || e.name == "stomp" || e.name == "land")
            {
                // Side "L" takes bone 12; any other side, "both" included, takes bone 15.
                Transform foot = a.Body.B[e.side == "L" ? 12 : 15];
                Vector3 w = foot ? foot.position : a.transform.position;
                Vector3 g = Combat.Ground(w + Vector3.up);   // measure only, never snap the body
                // A foot still in the air raises no dust.
                if (w.y - g.y > 0.6f * a.Scale) return;
                FxLib.Spawn("stomp_dust", g + Vector3.up * 0.05f,
                    Quaternion.LookRotation(a.Forward), 3.2f);
                ScreenFx.Shake(g, 1.6f);
            }
        }

        // The cloak: a speed boost and an aura, stronger with the avatar.
        public static void Cloak(PlainLook l, bool avatar)
        {
            if (!l || !l.Avatar) return;
            PlainKit.Boost(l.Unit, avatar ? 1.3f : 1.15f, avatar ? 0.7f : 0.9f);
            SnCloakMark m = l.GetComponent<SnCloakMark>(); if (!m) m = l.gameObject.AddComponent<SnCloakMark>();
            if (!m.aura) m.aura = SnAura.On(l.Avatar);
            if (m.aura) m.aura.SetPower(avatar ? 2 : 1);
            // The flag is OR-ed, so it stays set after a later non-avatar cloak, even though that
            // call drops the aura power back to 1.
            m.Avatar |= avatar;
        }

        public static bool HasAvatar(PlainLook l)
        {
            SnCloakMark m = l ? l.GetComponent<SnCloakMark>() : null;
            return m && m.Avatar;
        }
    }

    public class SnCloakMark : MonoBehaviour
    {
        public SnAura aura;
        public bool Avatar;
        /// <summary>
        /// Destroying the mark also switches its aura off.
        /// </summary>
        private void OnDestroy() { if (aura) aura.Off(); }
    }
}
