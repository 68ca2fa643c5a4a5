/*
 * Hooks a collision weapon's damage callback and answers each hit with an impact effect, a punch
 * sound and a screen shake, then calls FistsFor(0.45f) on the owning unit's CharVisuals.
 */
using UnityEngine;
using NR.Content;
using NR.Fx;

namespace NR.Abilities
{
    /// <summary>Impact effect, sound and shake on each hit of a fist/kick weapon; heavier above 260 damage.</summary>
    public class HeroFistFX : MonoBehaviour
    {
        public bool dark;
        CollisionWeapon cw;
        Landfall.TABS.Unit owner;
        float last;
        void Start()
        {
            cw = GetComponent<CollisionWeapon>(); owner = GetComponentInParent<Landfall.TABS.Unit>();
            if (cw) cw.AddDealDamageAction(OnHit);
        }
        void OnHit(Collision c, float damage, Vector3 dir)
        {
            // Hits closer than 0.05 s apart are dropped, so one blow with several contacts plays
            // only once.
            if (Time.time - last < 0.05f) return; last = Time.time;
            // Falls back to this object's position when the collision has no contacts. A near-zero
            // direction is replaced by forward for the rotation.
            Vector3 p = c != null && c.contactCount > 0 ? c.GetContact(0).point : transform.position;
            bool big = damage > 260f;
            FxLib.Spawn(dark ? (big ? "impact_dark_heavy" : "impact_dark") : (big ? "impact_heavy" : "impact"), p,
                Quaternion.LookRotation(dir.sqrMagnitude > 0.001f ? dir : Vector3.forward), big ? 0.9f : 0.75f);
            Sfx.Punch(p, big);
            ScreenFx.Shake(p, big ? 1.2f : 0.4f);
            if (owner)
            {
                var vis = owner.GetComponent<CharVisuals>();
                if (vis) vis.FistsFor(0.45f);
            }
        }
    }
}
