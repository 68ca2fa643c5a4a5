/*
 * Camera control for one unit's cinematic shots. Shot takes the director on its first successful
 * call and then reuses it for further shots, clearing view blockers around the kept points each
 * time. Shake works only while the camera is held. Release restores the cleared objects and hands
 * the director back.
 */
using Landfall.TABS;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using System.Linq;
using UnityEngine;

namespace NR.SixPaths {
    public class SnCam {
        Unit unit;
        HeroLook look;
        ShotClear clear;
        bool taken;
        public bool On { get { return taken; } }
        public SnCam(Unit unit, HeroLook look) { this.unit = unit; this.look = look; }
        /// <summary>Take the local shot; false when the camera can't be taken.</summary>
        public bool Shot(Vector3 pos, Vector3 at, float fov, bool cut, float maxSeconds,
            params Vector3[] keep) {
            if (look && look.Plain) return false;   // the plain form keeps its camera
            if (!taken) {
                Camera cam = CamUtil.Main;
                // The first take needs the cinematic setting, a main camera within 75 of the
                // target, an idle director, and a successful Take for maxSeconds.
                if (!NRPlugin.Cinematic || !cam
                    || (cam.transform.position - at).sqrMagnitude > 75f * 75f
                    || CamDirector.Active || !CamDirector.Take(maxSeconds)) return false;
                taken = true;
            }
            if (clear == null) clear = new ShotClear(unit, look);
            // With no keep points, only the target is kept clear.
            clear.Clear(pos, keep != null && keep.Length > 0 ? keep : new[] { at });
            CamDirector.Shot(pos, at, fov, cut, 6f, 0f);
            return true;
        }
        public void Shake(float amplitude, float seconds) {
            if (taken) CamDirector.Shake(amplitude, seconds);
        }
        public void Release() {
            if (clear != null) clear.Restore();
            if (taken) {
                taken = false;
                CamDirector.Release();
            }
        }
    }
}
