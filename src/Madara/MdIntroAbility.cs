/*
 * Plays a one-time intro cinematic for this hero once it is in battle with its unit, look and
 * avatar present, unless it is a shadow. Update sets `did` before checking the cutscene setting
 * and the clip, so a disabled or missing intro is never retried, and the coroutine starts only if
 * TryLock succeeds. Do brackets the clip with Begin and Finish, hides the orbs and staff first,
 * and brings them in on the clip's "orbs" and "staff" events. Both are shown again after the clip,
 * so they end visible whether or not the events fired. A camera shot is taken only when the camera
 * is near, no director is active and one can be taken, and it is released at the end.
 */
using System.Collections;
using Landfall.TABS;
using UnityEngine;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;

namespace NR.Madara
{
    public class MdIntroAbility : MadaraAbility
    {
        private bool did;
        public override bool Cinematic => true;

        protected override void Update()
        {
            base.Update();
            if (did || !unit || !NRAbility.InBattle || !ML || !A || IsShadow) return;
            did = true;
            if (!NRPlugin.CutscenesOn || !AnimClip.Has("md_intro")) return;
            if (!TryLock()) return;
            StartCoroutine(Do());
        }

        private IEnumerator Do()
        {
            Begin();
            // The unit stays untouchable until 2.3 s from now.
            MoveKit.Untouchable[unit] = Time.time + 2.3f;
            ShotClear shots = new ShotClear(unit, look);
            bool cam = false;
            if (NRPlugin.Cinematic && CameraNear(A.HeadPos, 30f) && !CamDirector.Active && CamDirector.Take(2.4f))
            {
                cam = true;
                Vector3 fwd = Fwd;
                Vector3 head = A.HeadPos;
                float sc = A.Scale;
                // The camera sits 2.6 units ahead of the head, 0.7 to its right and 0.25 below it,
                // all scaled by the avatar; at scale 2 that is 5.2, 1.4 and 0.5.
                Vector3 cp = head + fwd * 2.6f * sc + Vector3.Cross(Vector3.up, fwd) * 0.7f * sc - Vector3.up * 0.25f * sc;
                shots.Clear(cp, head, A.ChestPos);
                CamDirector.Shot(cp, head - Vector3.up * 0.3f * sc, 40f, true, 6f);
            }
            if (Orbs) Orbs.Show(false);
            A.ShowProp("staff", false);
            look.Emote("closed", 0.5f);
            yield return Play("md_intro", null, e =>
            {
                if (e == "orbs")
                {
                    look.Emote("disdain", 1.5f);
                    if (Orbs) Orbs.Form(0.56f);
                    HeroSfx.Pick(A.ChestPos, 0.9f, "md_orb_form");
                }
                else if (e == "staff")
                {
                    A.ShowProp("staff", true);
                    MdFx.StaffForm(A.PropTransform("staff"), 0.45f);
                    HeroSfx.Pick(A.ChestPos, 0.9f, "md_staff_form");
                }
                else if (e == "plant")
                {
                    look.Emote("smug", 2f);
                    HeroSfx.Pick(A.transform.position, 0.6f, "nr_body_land");
                }
            }, 1f, 0f, new[] { "orbs", "staff", "plant" }, 1.5f, 0.06f);
            if (Orbs) Orbs.Show(true);
            if (A) A.ShowProp("staff", true);
            shots.Restore();
            if (cam) CamDirector.Release();
            Finish();
        }
    }
}
