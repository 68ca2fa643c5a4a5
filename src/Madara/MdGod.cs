using NR.Hero;
using UnityEngine;

namespace NR.Madara
{
    /// <summary>Raises a plain character to a god phase: a stronger boost and a mark that remembers the phase.</summary>
    public static class MdPlain
    {
        /// <summary>Phase 3 and above gets the bigger boost.</summary>
        public static void God(PlainLook l, int phase)
        {
            if (!l) return;
            // Phases 3 and above get 1.35; any lower phase, including 0 or negative, gets 1.2.
            float boost = phase >= 3 ? 1.35f : 1.2f;
            PlainKit.Boost(l.Unit, boost, 0.85f);
            PlainBuff.On(l, 0.003f);
            MdGodMark gm = l.GetComponent<MdGodMark>(); if (!gm) gm = l.gameObject.AddComponent<MdGodMark>();
            // The mark keeps the highest phase reached, so a lower phase call never downgrades it.
            gm.Phase = Mathf.Max(gm.Phase, phase);
        }

        public static int PhaseOf(PlainLook l)
        {
            MdGodMark m = l ? l.GetComponent<MdGodMark>() : null;
            // A character without a mark counts as phase 1.
            return m ? m.Phase : 1;
        }
    }

    public class MdGodMark : MonoBehaviour { public int Phase = 1; }
}
