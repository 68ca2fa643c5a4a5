using System.Collections;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.SixPaths
{
    // Arena entry: orbs form around him and the cloak flares, then he lands and
    // settles into his fighting poise.
    public class SnIntroAbility : SnAbility
    {
        protected override bool AnyPhase => true;          // plays in any phase
        bool did, cine;
        public override bool Cinematic => cine;

        protected override void Update()
        {
            base.Update();
            // did is set before any branch, so the intro runs at most once per unit, whether
            // cinematic or quick.
            if (did || !unit || !NR.Abilities.NRAbility.InBattle || !SL || !A || IsClone) return;
            did = true;
            // Cutscenes off, no clip, or lock refused all fall back to the quick version.
            if (!NRPlugin.CutscenesOn || !AnimClip.Has("sn_intro") || !TryLock()) { Quick(); return; }
            cine = true;
            StartCoroutine(Do());
        }

        void Quick()   // cutscenes off or no clip — orbs and flare only, no camera or animation
        {
            if (Orbs) Orbs.Form(0.7f);
            if (A) { HeroSfx.Pick(A.ChestPos, 0.8f, "md_orb_form"); HeroSfx.Pick(A.ChestPos, 0.9f, "sn_cloak_flare", "nr_chakra_flare"); }
            // SL is captured so the delayed reset applies to the same component, and is skipped if
            // it is destroyed.
            if (SL) { SL.Glow(3); var sl = SL; HeroRunner.Delay(0.9f, () => { if (sl) sl.Glow(0); }); }
        }

        IEnumerator Do()
        {
            Begin();
            MoveKit.Untouchable[unit] = Time.time + 2.4f;       // untouchable during the reveal
            // camera in front of him, slightly to his right, framing the head.
            var cam = new SnCam(unit, look);
            float s = A.Scale;
            Vector3 facing = Fwd, head = A.HeadPos;
            Vector3 camEnd = head + facing * 2.8f * s + Vector3.Cross(Vector3.up, facing) * 0.8f * s - Vector3.up * 0.3f * s;
            cam.Shot(camEnd, head - Vector3.up * 0.35f * s, 40f, true, 2.6f, head, A.ChestPos);
            // orbs start hidden; the clip's "orbs" event forms them.
            if (Orbs) Orbs.Show(false);
            look.Emote("closed", 0.6f);
            yield return Play("sn_intro", null, e =>
            {
                if (e == "orbs") { look.Emote("determined", 1.5f); if (Orbs) Orbs.Form(0.6f);
                    HeroSfx.Pick(A.ChestPos, 0.9f, "sn_orb_form", "md_orb_form"); }
                else if (e == "flare") { if (SL) SL.Glow(3);
                    HeroSfx.Pick(A.ChestPos, 0.9f, "sn_cloak_flare", "nr_chakra_flare"); }
                else if (e == "land" || e == "plant") { look.Emote("smirk", 2.0f);
                    HeroSfx.Pick(A.transform.position, 0.6f, "nr_body_land"); }
            }, 1f, 0f, new[] { "orbs", "flare" }, 1.5f, 0.06f);
            if (Orbs) Orbs.Show(true);
            if (SL) SL.Glow(0);
            cam.Release();
            // Cinematic is reported only while the cutscene coroutine runs.
            cine = false;
            Finish();
        }
    }
}
