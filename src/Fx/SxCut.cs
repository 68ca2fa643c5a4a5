using System;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>Fires a callback when an active storm is cut away.</summary>
    public class SxCut : MonoBehaviour
    {
        public Action onCut;
        /// <summary>
        /// Fire runs the callback once, even if the scale check and destroy both fire.
        /// </summary>
        bool fired;

        void Fire()
        {
            if (fired) return;
            fired = true;
            // An error thrown by the callback is logged and does not stop the cut from being
            // handled.
            try { onCut?.Invoke(); } catch (Exception e) { NRPlugin.Log.LogWarning("sxfx cut: " + e.Message); }
        }

        void LateUpdate()
        {
            // NR cuts an ability by scaling its handle down to nothing.
            if (transform.localScale.x < 0.98f) Fire();
        }

        /// <summary>
        /// Destroying the handle counts as a cut as well.
        /// </summary>
        void OnDestroy() { Fire(); }
    }
}
