/*
 * Plain record of a clip name, an event name, a time, a speed and a fade.
 */
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
namespace NR.SixPaths
{
    public struct SxStand{public string Clip;public string Ev;public float At;public float Speed,Fade;}
}
