/*
 * Keeps a unit's renderers hidden and flashes them briefly each time its weapon handler starts an
 * attack. Start subscribes to AttackStarted and OnDestroy unsubscribes. OnAttack stamps the time
 * and sends a ripple to the target, else the right hand, else this object. The renderer list is
 * rebuilt every second, taken from the hero avatar if there is one and skipping particle
 * renderers.
 */
using System.Collections.Generic;
using Landfall.TABS;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.Madara
{
    /// <summary>Keeps a character's renderers hidden, flickering them into view for a moment whenever it starts an attack.</summary>
    public class PlainShadow : MonoBehaviour
    {
        private Unit unit;
        private WeaponHandler wh;
        private readonly List<Renderer> rs = new List<Renderer>();
        private float collectAt;
        private float strikeAt = -9f;

        private void Start()
        {
            unit = GetComponent<Unit>();
            wh = GetComponentInChildren<WeaponHandler>();
            if (wh != null) wh.AttackStarted += OnAttack;
            Collect();
        }

        private void OnDestroy()
        {
            if (wh != null) wh.AttackStarted -= OnAttack;
        }

        private void Collect()
        {
            collectAt = Time.time + 1f;
            rs.Clear();
            HeroLook l = GetComponent<HeroLook>();
            GameObject go = l && l.Avatar ? l.Avatar.gameObject : gameObject;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (r && !(r is ParticleSystemRenderer)) rs.Add(r);
        }

        private void OnAttack(Unit u, Vector3 pos, Rigidbody target, Vector3 dir, WeaponHandler.ForceWeapon fw)
        {
            strikeAt = Time.time;
            MdFx.Ripple(target ? target.position :
                (unit && unit.data && unit.data.rightHand ? unit.data.rightHand.position : transform.position));
        }

        private void LateUpdate()
        {
            if (Time.time > collectAt) Collect();
            float f = Time.time - strikeAt;
            // Visible only in the first 0.33 s after a strike, while floor(f / 0.066) is even: on
            // 0–0.066 s, off to 0.132 s, on to 0.198 s, and so on. Because strikeAt starts at -9,
            // the renderers are hidden from the start.
            bool vis = f < 0.33f && (int)(f / 0.066f) % 2 == 0;
            foreach (Renderer r in rs) if (r) r.forceRenderingOff = !vis;
        }
    }
}
