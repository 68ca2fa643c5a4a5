using NR.Abilities;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.Selbezo
{
    /// <summary>Fx both mods call.</summary>
    public static class NrCombat
    {
        /// <summary>Fling by velocity, not impulse. The victim's animation is stopped and the
        /// body is handed to <see cref="NrFlight"/>, which controls drag and speed in the air.</summary>
        public static void Fly(Landfall.TABS.Unit u, Vector3 velocity, Landfall.TABS.Unit by,
            float spin = 8f, float impact = 1f)
        {
            // Units without a main rig cannot be flown and are skipped.
            if (!u || !u.data || !u.data.mainRig) return;
            VictimAnim.Stop(u);
            var flight = u.GetComponent<NrFlight>(); if (!flight) flight = u.gameObject.AddComponent<NrFlight>(); flight.Begin(velocity, by, spin, impact);
        }

        /// <summary>Claims the unit through the gore bridge.</summary>
        public static void Claim(Landfall.TABS.Unit u)
        {
            if (u) GoreLink.Do("Claim", u);
        }

        /// <summary>Detach pieces where the jutsu hit, through the gore bridge.</summary>
        public static void Spray(Landfall.TABS.Unit u, Vector3 p, Vector3 dir, float amount)
        {
            if (u) GoreLink.Do("HitSpray", u, p, dir, amount);
        }

        /// <summary>Blow enemies out flat from a centre, weaker toward the edge of
        /// <paramref name="radius"/>.</summary>
        /// <param name="burst">Flat distance under which a body killed by the blast is burst
        /// instead of flung.</param>
        public static int Blast(Landfall.TABS.Unit by, Vector3 c, float radius, float speed,
            float up, float damage, Landfall.TABS.Unit skip = null, float burst = 0f)
        {
            int n = 0;
            foreach (var u in Combat.EnemiesIn(by, c, radius))
            {
                if (!u || u == skip || !u.data || !u.data.mainRig) continue;
                var d = Combat.Pos(u) - c; d.y = 0;
                // Falloff runs from full strength at the centre to 40% at the edge; at half the
                // radius it is 0.7.
                float nf = 1f - Mathf.Clamp01(d.magnitude / radius) * .6f;
                // A unit exactly at the centre gets a random flat direction to avoid normalizing a
                // zero vector.
                var dir = d.sqrMagnitude > .0001f ? d.normalized : UnityEngine.Random.onUnitSphere;
                dir.y = 0;
                Claim(u);
                Combat.Damage(u, damage * nf, dir, by);
                // Close kills inside the burst distance are burst; if that kill fails, the body is
                // flung instead and still counted.
                if (d.magnitude < burst && u.data.Dead && HeroKills.Kill(u,
                    Combat.Chest(u), dir + Vector3.up * .5f, by, 0, 1.3f)) n++;
                else { Fly(u, dir.normalized * speed * nf + Vector3.up * up * nf, by, 10f, 1f); n++; }
            }
            return n;
        }
    }
}
