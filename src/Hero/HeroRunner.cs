/*
 * Runs coroutines on one hidden GameObject that is created on the first Run and kept across scene
 * loads. Delay wraps an action in a coroutine that waits in scaled or unscaled time.
 */
using System.Collections;
using UnityEngine;

namespace NR.Hero;

/// <summary>Persistent driver for coroutines.</summary>
public class HeroRunner : MonoBehaviour
{
    static HeroRunner inst;
    public static void Run(IEnumerator co) { if (!inst) { var go = new GameObject("JJK_HeroRunner"); Object.DontDestroyOnLoad(go); inst = go.AddComponent<HeroRunner>(); } inst.StartCoroutine(co); }

    public static void Delay(float seconds, System.Action a) { Run(DelayCo(seconds, a, false)); }
    public static void Delay(float seconds, System.Action a, bool realtime) { Run(DelayCo(seconds, a, realtime)); }
    static IEnumerator DelayCo(float s, System.Action a, bool realtime)
    {
        if (realtime) yield return new WaitForSecondsRealtime(s); else yield return new WaitForSeconds(s);
        // An exception from the action is logged as a warning and goes no further.
        try { a(); } catch (System.Exception e) { NRPlugin.Log.LogWarning("delay: " + e.Message); }
    }
}
