/*
 * Holds a unit paralysed for a time. Apply adds the component or reuses an existing one, and Start
 * strips gravity and movement once and attaches a particle effect to the head. FixedUpdate blocks
 * attacks and damps and twitches the bodies each physics step, and Restore undoes Start and
 * removes the component. A repeat Apply only extends until and sets floatUp, since Start does not
 * run again.
 */
using UnityEngine;
using Landfall.TABS;
using NR.Fx;

namespace NR.Abilities
{
    /// <summary>
    /// Paralysis: no attacking, no walking, drifts weightless, twitches.
    /// Used by the Overload techniques.
    /// </summary>
    public class NRParalyzed : MonoBehaviour
    {
        public float until;
        public static NRParalyzed Apply(Unit u, float seconds, bool floatUp = true)
        {
            if (!Combat.Alive(u)) return null;
            var p = u.GetComponent<NRParalyzed>(); if (!p) p = u.gameObject.AddComponent<NRParalyzed>();
            // Never shortens an active paralysis: with until at 5 and the time at 3, Apply(u, 1)
            // keeps 5, while Apply(u, 4) moves it to 7.
            p.until = Mathf.Max(p.until, Time.time + seconds);
            p.floatUp = floatUp;
            return p;
        }

        Unit unit;
        Rigidbody[] rigs;
        Behaviour gravity;
        MovementHandler mh;
        float savedMult = 1f;
        public bool floatUp = true;
        GameObject fx;
        float twitch;

        void Start()
        {
            unit = GetComponent<Unit>();
            if (!unit || !unit.data) { Destroy(this); return; }
            rigs = Combat.Rigs(unit);
            gravity = unit.GetComponentInChildren<GravityHandler>();
            if (gravity) gravity.enabled = false;
            mh = unit.GetComponentInChildren<MovementHandler>();
            if (mh) { savedMult = mh.multiplier; mh.multiplier = 0f; }
            foreach (var r in rigs) if (r) r.useGravity = false;
            if (unit.data.head)
            {
                fx = new GameObject("JJK_Overload"); fx.SetActive(false);
                fx.transform.SetParent(unit.data.head, false);
                new PSB(fx.transform, "static", FxMat.Get("flare_star4.png", Blend.Additive, new Color(1.8f, 1.9f, 2.2f), true, 15, false))
                    .Main(1f, 0.08f, 0.2f, 0.2f, 1.2f, 0.08f, 0.3f, true)
                    .Rate(28).Sphere(0.35f, 1f)
                    .Rotation(0f, 90f)
                    .SizeOverLife((0, 1), (1, 0));
                FxUtil.SetLayer(fx); fx.SetActive(true);
            }
        }

        void FixedUpdate()
        {
            if (!unit || !unit.data || unit.data.Dead || Time.time > until) { Restore(); return; }
            // Renewing a 0.25 s stop on every step keeps attacks blocked for as long as the
            // component lives.
            try { if (unit.data.weaponHandler) unit.data.weaponHandler.StopAttacksFor(0.25f); } catch { }
            twitch -= Time.fixedDeltaTime;
            foreach (var r in rigs)
            {
                if (!r || r.isKinematic) continue;
                // At 50 steps per second this leaves under 0.2% of the speed after one second.
                r.velocity *= 0.88f;
                r.angularVelocity *= 0.85f;
                if (floatUp) r.AddForce(Vector3.up * 0.9f, ForceMode.Acceleration);   // weightless
            }
            if (twitch <= 0f)
            {
                // twitch starts at 0, so the first twitch comes on the first step; later twitches
                // are 0.18 to 0.45 s apart.
                twitch = Random.Range(0.18f, 0.45f);
                var r = rigs.Length > 0 ? rigs[Random.Range(0, rigs.Length)] : null;
                if (r) r.AddTorque(Random.onUnitSphere * 6f, ForceMode.VelocityChange);
            }
        }

        void Restore()
        {
            if (gravity) gravity.enabled = true;
            if (mh) mh.multiplier = savedMult;
            if (rigs != null) foreach (var r in rigs) if (r) r.useGravity = true;
            if (fx) Destroy(fx);
            Destroy(this);
        }

        /// <summary>
        /// Also removes the effect when the component is destroyed by anything other than Restore.
        /// </summary>
        void OnDestroy() { if (fx) Destroy(fx); }
    }
}
