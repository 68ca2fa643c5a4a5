/*
 * Spawns count arms and moves their tips in two timed phases: first outward from 0.8 units to 92%
 * of radius around centre, then an 80 degree turn at that radius. After that, each arm retracts
 * through a coroutine started on a SxFxRunner added to the arm. Sweep is an iterator and does
 * nothing until a caller starts it as a coroutine.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>コルーチン実行役。</summary>
    public class SxFxRunner : MonoBehaviour
    {
        public static SxFxRunner On(GameObject root)
        {
            // Components use Unity's overloaded null, so the lookup is tested with Unity's own
            // null check rather than ??. Here a live GameObject is assumed.
            var runner = root.GetComponent<SxFxRunner>();
            return runner != null ? runner : root.AddComponent<SxFxRunner>();
        }
    }

    /// <summary>腕の列を作り、扇を描かせてから引っ込める。</summary>
    public static class SxArms
    {
        /// <summary>centre の周りに count 本を旋回させる。</summary>
        public static System.Collections.IEnumerator Sweep(Transform from, Vector3 centre, Vector3 fwd, float radius, int count)
        {
            var list = new List<SnChakraArm>();
            var angles = new List<float>();
            // Heading in degrees, with 0 along +Z and 90 along +X, the same convention Around
            // uses; fwd (1,0,0) gives 90.
            float baseDeg = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            for (int i = 0; i < count; i++)
            {
                var arm = SnChakraArm.Make(from, 1.35f);
                list.Add(arm);
                // Evenly spaced with up to 8 degrees of jitter: count 4 and baseDeg 0 give about
                // 0, 90, 180 and 270. With count 0 the loop never divides, and both phases move
                // nothing.
                angles.Add(baseDeg + i * 360f / count + UnityEngine.Random.Range(-8f, 8f));
            }
            // 中心から外へひらく
            float t0 = 0.1f, t = 0f;
            while (t < t0)
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / t0);
                // Ease-out cubic: halfway through, p 0.5 gives e 0.875.
                float e = 1 - (1 - p) * (1 - p) * (1 - p);
                for (int i = 0; i < list.Count; i++)
                    if (list[i]) list[i].MoveTip(Around(centre, angles[i], Mathf.Lerp(0.8f, radius * 0.92f, e)));
                yield return null;
            }
            // 刃の列が旋回して扇を描く
            t0 = 0.32f; t = 0f;
            while (t < t0)
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / t0);
                float e = p * p * (3 - 2 * p);
                for (int i = 0; i < list.Count; i++)
                    if (list[i]) list[i].MoveTip(Around(centre, angles[i] + 80f * e, radius * 0.92f));
                yield return null;
            }
            // Each surviving arm's Retract runs on a runner on that arm, so it keeps going after
            // Sweep finishes and does not depend on the object running Sweep.
            foreach (var a in list) if (a) SxFxRunner.On(a.gameObject).StartCoroutine(a.Retract(0.18f));
        }

        static Vector3 Around(Vector3 centre, float deg, float r)
        {
            float rad = deg * Mathf.Deg2Rad;
            return SxK.Ground(centre + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * r)
                   + Vector3.up * 1.1f;
        }
    }
}
