/*
 * Builds a spare animated body that follows its owner's lifetime. `Make` creates an avatar from
 * the P1 content in the owner's team material, remembers the owner's unit, applies hand poses from
 * animation events, adds an aura at power 2 and can poof it in. `LateUpdate` counts the time the
 * owner has been missing or dead and calls `Poof` after half a second. While the body exists,
 * `LateUpdate` also ticks its animation and sets its detail level from the camera distance.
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
    // A spare body in the owner's team material, standing alone and driven by its own
    // animations. It poofs away shortly after its owner falls.
    public class SnPuppet : MonoBehaviour
    {
        public HeroAvatar A { get; private set; }
        private SnAura aura;
        private Unit owner;
        private bool owned;
        private float ownerGone;

        public static SnPuppet Make(SnLook owner, Vector3 ground, float yaw, bool poof = true)
        {
            if (SnContent.P1 == null) return null;
            HeroAvatar a = HeroAvatar.Create(SnContent.P1, false, owner ? owner.TeamMaterial : null);
            if (!a) return null;
            a.gameObject.name = "JJK_sn_puppet";
            SnPuppet p = a.gameObject.AddComponent<SnPuppet>();
            p.owner = owner ? owner.GetComponent<Unit>() : null;
            // Only a puppet made with an owner is tied to it; without one the owner check never
            // runs.
            p.owned = p.owner;
            p.A = a;
            a.Place(ground, yaw);
            a.Player.OnEvent += (c, e) =>
            {
                // Events other than hand poses are ignored by this handler.
                if (e.name != "hand" || e.pose == null || !p.A) return;
                if (e.side == "L" || e.side == "both") p.A.SetHand("L", e.pose);
                if (e.side == "R" || e.side == "both") p.A.SetHand("R", e.pose);
            };
            p.aura = SnAura.On(a);
            if (p.aura) p.aura.SetPower(2);
            p.Face("determined");
            if (poof)
            {
                SnFx.ClonePoof(ground + Vector3.up);   // `ground` is Place's PIVOT, not the bottom
                SnLook.PoofSound(ground + Vector3.up);
            }
            return p;
        }

        public void Play(string clip, float speed = 1f, float crossfade = 0.05f)
        {
            AnimClip c = AnimClip.Get(clip);
            if (c != null && A) A.Player.Play(c, crossfade, speed, true);
        }

        public void Face(string name)
        {
            if (!A) return;
            HeroFace f = SnFace.Get(name);
            A.SetFace(f.eye, f.brow, f.mouth, f.cyber, 0);
        }

        public void Place(Vector3 ground, float yaw) { if (A) A.Place(ground, yaw); }

        private void LateUpdate()
        {
            if (owned)
            {
                if (!owner || !owner.data || owner.data.Dead)
                {
                    // The timer only grows while the owner is missing or dead, and it is never
                    // reset.
                    ownerGone += Time.deltaTime;
                    // Clearing `owned` first means the poof runs once; returning skips the
                    // animation tick for that frame.
                    if (ownerGone > 0.5f) { owned = false; Poof(); return; }
                }
            }
            if (!A) { Destroy(this); return; }
            A.Player.Tick(Time.deltaTime);
            Camera cam = CamUtil.Main;
            if (cam) A.Lod((cam.transform.position - A.transform.position).magnitude);
        }

        public void Poof()
        {
            if (!A) return;
            SnFx.ClonePoof(A.ChestPos);
            SnLook.PoofSound(A.ChestPos);
            if (aura) aura.Off();
            // This component sits on the avatar's object, so it is destroyed along with the body.
            Destroy(A.gameObject);
        }
    }
}
