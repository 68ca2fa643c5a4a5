using System.Collections.Generic;
using UnityEngine;

namespace NR
{
    /// <summary>
    /// Hides a creature's whole body, weapon and all, without killing it.
    ///
    /// The renderers are forced off for at most the given time and turned
    /// back on when the time runs out, when shown again, or when this
    /// component goes away.
    /// </summary>
    public class BodyHide : MonoBehaviour
    {
        private readonly List<Renderer> off = new List<Renderer>();
        private float until;

        public static void Hide(Landfall.TABS.Unit u, float maxSeconds)
        {
            if (!u)
            {
                return;
            }
            BodyHide b = u.GetComponent<BodyHide>();
            if (!b)
            {
                b = u.gameObject.AddComponent<BodyHide>();
            }
            // Calling Hide again extends the deadline to now plus maxSeconds rather than adding to
            // it, and time is measured in scaled game time.
            b.until = Time.time + maxSeconds;
            foreach (Renderer r in u.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that were already forced off are left out, so restoring never turns on
                // something this component did not hide.
                if (r && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    b.off.Add(r);
                }
            }
        }

        public static void Show(Landfall.TABS.Unit u)
        {
            BodyHide b = u ? u.GetComponent<BodyHide>() : null;
            if (b)
            {
                b.Restore();
            }
        }

        private void Update()
        {
            // A maxSeconds of zero or less restores the body on the first Update.
            if (Time.time > until)
            {
                Restore();
            }
        }

        private void OnDestroy()
        {
            Restore();
        }

        private void Restore()
        {
            foreach (Renderer r in off)
            {
                if (r)
                {
                    r.forceRenderingOff = false;
                }
            }
            off.Clear();
            // Restore also runs from OnDestroy, where the component is already being destroyed, so
            // a second Destroy is skipped.
            if (this)
            {
                Destroy(this);
            }
        }
    }
}
