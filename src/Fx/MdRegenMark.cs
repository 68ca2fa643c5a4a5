using UnityEngine;

namespace NR.Fx
{
    /// <summary>
    /// Holds one public float, which starts at -9.
    /// </summary>
    public class MdRegenMark : MonoBehaviour
    {
        public float at = -9f;
    }
}
