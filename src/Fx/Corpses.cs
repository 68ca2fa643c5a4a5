using Landfall.TABS;
using UnityEngine;

namespace NR.Fx
{
    /// Corpse handling after a blast.
    public static class Corpses
    {
        /// No-op: Brutal sends the body to the Gore mod when it is present.
        public static void Blast(Vector3 c, float r, float force, Unit by, bool burst)
        {
        }
    }
}
