/*
 * Summons a susanoo for a PlainLook in stages 0 to 2 and tags each body with its stage so later
 * calls can compare. A request for a higher stage builds a new body that grows in while the
 * current one fades out. Keep registers the body under the shared key with a fade-out callback.
 * OnEvent forwards the body's animation events to props and hands.
 */
using UnityEngine;
using NR.Hero;
using NR.Fx;
using NR.Anim;
using NR.Abilities;

namespace NR.SixPaths
{
    public static class SsPlain
    {
        public const string Key = "susanoo";

        public static int StageOf(PlainLook l)
        {
            // Gives -1 when no susanoo is out or it carries no stage tag.
            BigAvatar s = l != null ? l.Summoned(Key) : null;
            SsPlainStage tag = s != null ? s.GetComponent<SsPlainStage>() : null;
            return tag != null ? tag.Stage : -1;
        }

        public static BigAvatar Susanoo(PlainLook l, int stage, float grow = 0.6f, bool form = true)
        {
            if (l == null || l.Avatar == null) return null;
            // Out-of-range stages are clamped, so a request for 5 yields stage 2.
            stage = Mathf.Clamp(stage, 0, 2);
            BigAvatar cur = l.Summoned(Key);
            // Never downgrades: an equal or higher stage already out is returned unchanged.
            if (cur != null && StageOf(l) >= stage) return cur;
            HeroModel.Pack pk = SsContent.SusanooPack(stage);
            // If the new body can't be built, the existing summon, possibly null, is returned.
            if (pk == null) return cur;
            BigAvatar s = BigAvatar.Make(l, pk,
                SsLook.SuIdle(stage), SsLook.SuWalk(stage),
                SsContent.Seat[stage], null);
            if (s == null) return cur;
            // The stage's base scale times half the look's size, clamped to 1 to 1.5. Size 4 gives
            // a factor of 1.5, and size 1 gives 1.
            s.Body.Scale = SsContent.StageScale[stage] * Mathf.Clamp(l.Size * 0.5f, 1f, 1.5f);
            s.TurnSpeed = stage >= 2 ? 110f : 160f;
            SsSusanooSkin.Apply(s.Body, stage);
            SsLook.MountProps(s.Body, stage);
            s.gameObject.AddComponent<SsPlainStage>().Stage = stage;
            s.OnEvent += (c, e) => OnEvent(s, e);
            s.HideOwner(false);
            if (grow > 0) s.GrowIn(grow);
            if (form) SsFx.SusanooForm(s.Body, stage, Mathf.Max(0.5f, grow));
            // The replaced summon fades over at least 0.3 s.
            if (cur != null) { if (cur.Body) SsFx.SusanooFade(cur.Body, Mathf.Max(0.3f, grow)); cur.Fade(Mathf.Max(0.3f, grow)); }
            // Registered for 4 seconds at first.
            Keep(l, s, 4f);
            if (form) HeroSfx.Pick(l.Avatar.ChestPos, 0.8f, "ss_susanoo_flames", "md_limbo_summon");
            return s;
        }

        public static void Keep(PlainLook l, BigAvatar b, float seconds)
        {
            if (l == null || b == null) return;
            l.KeepSummon(Key, b, seconds, x => { if (x && x.Body) SsFx.SusanooFade(x.Body, 0.6f); if (x) x.Fade(0.6f); });
        }

        private static void OnEvent(BigAvatar s, AnimClip.Event e)
        {
            if (s == null || s.Body == null) return;
            // A state of "show", "on", "1" or "true" displays the prop; any other state hides it.
            if (e.name == "prop" && !string.IsNullOrEmpty(e.prop))
                SsLook.HoldProp(s.Body, e.prop, e.state == "show" || e.state == "on" || e.state == "1" || e.state == "true");
            else if (e.name == "hand" && e.pose != null)
            {
                if (e.side == "L" || e.side == "both") s.Body.SetHand("L", e.pose);
                if (e.side == "R" || e.side == "both") s.Body.SetHand("R", e.pose);
            }
        }

        public static void Guard(PlainLook l, int phase)
        {
            if (l == null) return;
            // Phase 3 and above passes 1.3 and 0.55; lower phases pass 1.15 and 0.65.
            PlainKit.Boost(l.Unit, phase >= 3 ? 1.3f : 1.15f, phase >= 3 ? 0.55f : 0.65f);
        }
    }
}
