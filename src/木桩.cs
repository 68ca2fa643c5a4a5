/*
 * Empty marker that blocks further stump escapes for its unit.
 */
using Landfall.TABS;
using UnityEngine;

public class 木桩 : MonoBehaviour
{  
}
