using System.Collections;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using NR;
using NR.Anim;
using NR.Fx;
using NR.Hero;

namespace NR.SixPaths
{
    // The combos' footwork: runs the fighters to their marks on their own
    // run clips, plus small helpers for leads, delayed numbing, the chakra
    // orb, hands and clip reach.
    public static class SxFoot
    {
        private static readonly Color GoldGhost = new Color(1f, 0.82f, 0.3f, 0.4f);
        private static readonly Color BlueGhost = new Color(0.55f, 0.75f, 1f, 0.4f);

        public static readonly Vector3 PalmOffset = new Vector3(-0.04f, -0.16f, 0.0f);

        public static Color Ghost(bool selbezo)
        {
            return selbezo ? GoldGhost : BlueGhost;
        }

        // Put `l` into the fighter's own run at `speed` metres a second. A
        // body without a run clip is left as it is.
        public static void Run(HeroLook l, float speed)
        {
            if (!l || !l.Avatar)
            {
                return;
            }
            AnimClip run = AnimClip.Get(l.RunClip);
            if (run == null)
            {
                return;
            }
            float rate = run.Speed > 0f ? speed / (run.Speed * l.Avatar.transform.localScale.x) : 1.3f;
            l.Avatar.Player.Play(run, 0.08f, Mathf.Clamp(rate, 0.6f, 2.5f), true);
        }

        // March both fighters to two points over `seconds`, each facing the
        // way he travels, and seat them at the end facing `face`.
        public static IEnumerator RunIn(SxRun r, Vector3 nTo, Vector3 sTo,
            Vector3 face, float seconds)
        {
            SnLook N = r.N;
            SsLook S = r.S;

            // Too short a time, or a missing body, places both fighters at once facing `face`.
            if (seconds <= 0.02f || !N.Avatar || !S.Avatar)
            {
                SxKit.Put(N, nTo, SxKit.Dir(nTo, face, Vector3.forward));
                SxKit.Put(S, sTo, SxKit.Dir(sTo, face, Vector3.forward));
                yield break;
            }
            Vector3 n0 = N.Avatar.transform.position;
            Vector3 s0 = S.Avatar.transform.position;
            Run(N, SxKit.Flat(n0, nTo) / seconds);
            Run(S, SxKit.Flat(s0, sTo) / seconds);
            // Stops early if either body is lost. The snap below still sets both at their marks.
            for (float t = 0f; t < seconds && N.Avatar && S.Avatar; t += Time.deltaTime)
            {
                float k = t / seconds;
                // Covers 92% of the way in the first 85% of the time, then the last 8% more
                // slowly, so they ease onto their marks.
                float a = k < 0.85f ? (k / 0.85f) * 0.92f : 0.92f + ((k - 0.85f) / 0.15f) * 0.08f;
                Vector3 na = SxKit.G(Vector3.Lerp(n0, nTo, a));
                Vector3 sa = SxKit.G(Vector3.Lerp(s0, sTo, a));
                // Each fighter faces along his own start-to-mark line. He falls back to facing
                // `face` only when that line has no length.
                SxKit.Put(N, na, SxKit.Dir(n0, nTo, SxKit.Dir(na, face, Vector3.forward)));
                SxKit.Put(S, sa, SxKit.Dir(s0, sTo, SxKit.Dir(sa, face, Vector3.forward)));
                yield return null;
            }
            // Sets the exact marks and facing whatever the frame timing left.
            SxKit.Put(N, nTo, SxKit.Dir(nTo, face, Vector3.forward));
            SxKit.Put(S, sTo, SxKit.Dir(sTo, face, Vector3.forward));
        }

        // A lead for the longer of the two crossings: none under a metre,
        // else a fifteenth of the distance, clamped.
        public static float LeadFor(SxPair p, Vector3 nTo, Vector3 sTo)
        {
            float dist = Mathf.Max(SxKit.Flat(p.NPos, nTo), SxKit.Flat(p.SPos, sTo));
            return dist < 1f ? 0f : Mathf.Clamp(dist / 15f, 0.35f, 1.2f);
        }

        /// <summary>
        /// The target is checked alive now and again after the wait, since it may die in between.
        /// </summary>
        public static void NumbLater(Unit v, float after, float seconds)
        {
            if (Combat.Alive(v))
            {
                SxRun.Tail(NumbCo(v, after, seconds));
            }
        }

        private static IEnumerator NumbCo(Unit v, float after, float seconds)
        {
            // Counts scaled game time, so pausing or slowing the game delays the numbing.
            yield return new WaitForSeconds(after);
            if (Combat.Alive(v))
            {
                SsJutsu.Numb(v, seconds);
            }
        }

        // Takes one of his ready orbs and flies it into his palm over
        // `seconds`; the orb is given back when the run is undone.
        public static Transform OrbToPalm(SxRun r, SnLook n, float seconds)
        {
            MdOrbs orbs = n ? n.Orbs : null;
            Transform hand = n && n.Avatar ? n.Avatar.B[9] : null;
            // Nothing is taken when no orb is ready or there is no right hand to fly it to.
            if (!orbs || !hand || orbs.Ready == 0)
            {
                return null;
            }
            Transform orb = orbs.Take();
            if (!orb)
            {
                return null;
            }
            r.Go(Fly(orb, hand, seconds));
            // Undo gives the orb back even if the flight was cut short.
            r.Undo.Add(() =>
            {
                if (orbs && orb)
                {
                    orbs.Give(orb);
                }
            });
            return orb;
        }

        private static IEnumerator Fly(Transform orb, Transform palm, float seconds)
        {
            Vector3 from = orb.position;
            Vector3 s0 = orb.localScale;
            for (float t = 0f; orb && palm && t < seconds; t += Time.deltaTime)
            {
                float k = t / seconds;
                // k squared starts slow and speeds up into the palm. The target is re-read every
                // frame, so the orb follows a moving hand.
                orb.position = Vector3.Lerp(from, palm.position, k * k);
                // Shrinks to 30% size by the end, then to nothing once it arrives.
                orb.localScale = s0 * (1f - 0.7f * k);
                yield return null;
            }
            if (orb)
            {
                orb.localScale = Vector3.zero;
            }
        }

        // His right hand's bone, where one rides the body.
        public static Transform Palm(HeroLook l)
        {
            return l && l.Avatar ? l.Avatar.B[9] : null;
        }

        // The hand the clip first poses as `chidori`, `claw` or `spread`;
        // the right hand where the clip poses none.
        public static Transform ChidoriHand(HeroLook l, string clip)
        {
            if (!l || !l.Avatar)
            {
                return null;
            }
            AnimClip ac = AnimClip.Get(clip);
            if (ac != null)
            {
                foreach (AnimClip.Event e in ac.Events)
                {
                    if (e.name != "hand")
                    {
                        continue;
                    }
                    // Only the first matching hand event counts. Side "L" gives bone 6, and any
                    // other side gives the right hand.
                    if (e.pose == "chidori" || e.pose == "claw" || e.pose == "spread")
                    {
                        return l.Avatar.B[e.side == "L" ? 6 : 9];
                    }
                }
            }
            return l.Avatar.B[9];
        }

        // The flat reach of the clip's strike event, at least 0.6; the
        // fallback where the clip has no strike point.
        public static float Reach(string clip, float fallback)
        {
            AnimClip.Event? st = AnimClip.Get(clip)?.Strike;
            if (!st.HasValue || !st.Value.hasAt)
            {
                return fallback;
            }
            // Only the horizontal offset counts. Example: a strike at (0.3, 1, 0.4) gives 0.5,
            // which is raised to 0.6.
            return Mathf.Max(0.6f, new Vector2(st.Value.at.x, st.Value.at.z).magnitude);
        }
    }
}
