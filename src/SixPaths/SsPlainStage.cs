/*
 * Records which stage a summoned susanoo body was built as.
 */
using UnityEngine;

namespace NR.SixPaths
{
    public class SsPlainStage : MonoBehaviour
    {
        public int Stage;
    }
}
