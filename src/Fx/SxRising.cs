using System.Collections.Generic;
using UnityEngine;
using NR.Abilities;

namespace NR.Fx
{
    /// <summary>Ground that rises in slabs around a point, with gold and purple
    /// motes drifting up, holds for a while, and then comes down — dust over the
    /// spot, pebbles thrown, the camera shaken.</summary>
    public class SxRising : MonoBehaviour
    {
        /// <summary>
        /// Only rises that haven't dropped. Drop and OnDestroy both remove entries from here.
        /// </summary>
        static readonly List<SxRising> live = new List<SxRising>();

        SnLift lift;
        GameObject rumble;
        ParticleSystem motes;
        float seconds, t, radius;
        bool dropped;
        public Vector3 Ground { get; private set; }
        public bool Dropped => dropped;

        public static SxRising Make(Vector3 at, float radius, float seconds, int count)
        {
            var ground = SxK.Ground(at);
            var g = SxK.Live("rising", ground);
            var self = g.AddComponent<SxRising>();
            self.Ground = ground;
            self.radius = Mathf.Clamp(radius, 2f, 40f); self.seconds = Mathf.Clamp(seconds, 0.3f, 12f);
            // A radius of 12 gives k = 1, 3 gives 0.5, and the cap of 40 gives about 1.83.
            float k = Mathf.Sqrt(self.radius / 12f);        // sizes follow the square root of the radius
            // The slabs run for 95% of the time, ending just before Update calls Drop.
            self.lift = SnLift.Rise(ground, self.radius * 0.22f, self.radius, Mathf.Clamp(count, 4, 60), 1.2f * k, 5.5f * k, self.seconds * 0.95f, Mathf.Clamp(2.4f * k, 1.2f, 3.2f));
            self.lift.DropSpeed = 13f;
            self.rumble = SnK.Rumble(ground, self.radius * 0.85f, self.seconds, 1.2f + 0.3f * k);
            SnK.Cracks(ground, self.radius * 0.18f, self.radius * 0.75f, 9, 22f);

            // A ring of motes rising around the stand.
            var mg = new GameObject("motes"); mg.SetActive(false); mg.transform.SetParent(g.transform, false);
            var p = new NrP(mg.transform, "motes").Duration(self.seconds).Life(0.7f, 1.2f).Speed(0.2f, 1f).Size(0.07f, 0.14f)
                .Circle(self.radius * 0.9f, 1f).At(Vector3.up * 0.3f, default).Vel(Vector3.up * 3.5f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.6f, true), 5f).Color(SxTones.Gold.core, SxTones.Purple.core)
                .SizeOver(NrCurves.C(0, 0, 0.2f, 1, 1, 0)).Max(400);
            // The emission rate ramps from 20% to full over the effect's duration.
            var em = p.ps.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(70f * k, NrCurves.C(0, 0.2f, 1, 1));
            self.motes = p.ps;

            FxUtil.SetLayer(mg);
            mg.SetActive(true);
            live.Add(self);
            return self;
        }

        /// <summary>A standing rise whose stand is within range of this point.</summary>
        public static SxRising Near(Vector3 p, float range)
        {
            // Distance is measured on the floor plane only. A match must be strictly under range,
            // and the closest one wins.
            SxRising best = null; float bd = range;
            foreach (var r in live)
            {
                if (!r || r.dropped) continue;
                var d = (r.Ground - p); d.y = 0;
                if (d.magnitude < bd) { bd = d.magnitude; best = r; }
            }
            return best;
        }

        /// <summary>Bring it down now.</summary>
        public void Drop()
        {
            // Runs once. Later calls do nothing.
            if (dropped) return;
            dropped = true;
            live.Remove(this);
            if (lift) lift.Drop();
            // Emission stops but live particles play out. The object is destroyed 2 s later so
            // they can finish.
            if (motes) motes.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (rumble) foreach (var q in rumble.GetComponentsInChildren<ParticleSystem>()) q.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            var g = SxK.Root("rising_drop", Ground); float k = Mathf.Sqrt(radius / 12f);
            SnK.DustRing(g.transform, radius * 0.7f, 9f * k, 36, 0.8f, 1.3f);
            NrFx.Pebbles(g.transform, 16, 7f * k, 0.18f);
            SxK.Go(g, 2f);
            SxK.Shake(Ground, 10f + 6f * k);
            Destroy(gameObject, 2f);
        }

        void Update()
        {
            t += Time.deltaTime;
            // Out of battle it simply goes once its first second has passed.
            if (!NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }
            if (!dropped && t >= seconds) Drop();
        }

        /// <summary>
        /// Lowers the slabs even when the object is destroyed without going through Drop.
        /// </summary>
        void OnDestroy() { live.Remove(this); if (!dropped && lift) lift.Drop(); }
    }
}
