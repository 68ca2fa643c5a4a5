/*
 * Runs delayed callbacks as coroutines on one lazily created host object that survives scene
 * loads. Delays of 0.001 s or less run at once. A callback's exception is logged as a warning and
 * not rethrown.
 */
using System;
using System.Collections;
using UnityEngine;

namespace NR.Abilities
{
    public class Runner : MonoBehaviour
    {
        private static Runner inst;

        public static Runner I
        {
            get
            {
                // The host is created on first access, and again if it was destroyed.
                if (inst) return inst;
                var go = new GameObject("ER_Runner");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<Runner>();
                return inst;
            }
        }

        public static void Delay(float seconds, Action fn)
        {
            if (seconds <= 0.001f)
            {
                Run(fn);
                return;
            }
            I.StartCoroutine(I.Co(seconds, fn));
        }

        private IEnumerator Co(float s, Action fn)
        {
            yield return new WaitForSeconds(s);
            Run(fn);
        }

        private static void Run(Action fn)
        {
            try { fn(); }
            catch (Exception e) { NRPlugin.Log.LogWarning("runner: " + e.Message); }
        }
    }
}
