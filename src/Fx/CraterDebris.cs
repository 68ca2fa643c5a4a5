/*
 * Declares an empty MonoBehaviour component with no fields or methods.
 */
using UnityEngine;

namespace NR.Fx
{
    public class CraterDebris : MonoBehaviour
    {
    }
}
