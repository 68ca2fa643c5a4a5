/*
 * Keeps a Kyubi level from 1 to 3 on a PlainLook, together with its aura, and reapplies the boosts
 * on every Set. Update turns the aura off once the look dies.
 */
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.Selbezo {
  public class NrKyubiPlain : MonoBehaviour {
    private PlainLook look;

    private NrAura aura;

    public int Level { get; private set; }

    public static NrKyubiPlain Set(PlainLook l, int level) {
      if (!l || !l.Avatar) {
        return null;
      }
      NrKyubiPlain nrKyubiPlain = l.GetComponent<NrKyubiPlain>();
      if (!nrKyubiPlain) {
        nrKyubiPlain = l.gameObject.AddComponent<NrKyubiPlain>();
      }
      nrKyubiPlain.look = l;
      // The level never drops. For example, Level 2 followed by Set(l, 1) stays 2, and a request
      // for 5 becomes 3.
      nrKyubiPlain.Level = Mathf.Clamp(Mathf.Max(nrKyubiPlain.Level, level), 1, 3);
      if (!nrKyubiPlain.aura) {
        nrKyubiPlain.aura = NrAura.On(l.Avatar.transform, l.Avatar.Scale);
      }
      if (nrKyubiPlain.aura) {
        nrKyubiPlain.aura.SetLevel(nrKyubiPlain.Level);
      }
      // Boost is 1.4 at level 1, 1.55 at level 2 and 1.7 at level 3, applied again on every call.
      PlainKit.Boost(l.Unit, 1.4f + 0.15f * (nrKyubiPlain.Level - 1), 0.85f);
      // Gives 0.0035, 0.005 or 0.0065 for levels 1 to 3.
      PlainBuff.On(l, 0.002f + 0.0015f * nrKyubiPlain.Level);
      return nrKyubiPlain;
    }

    public static int LevelOf(PlainLook l) {
      NrKyubiPlain nrKyubiPlain = (l ? l.GetComponent<NrKyubiPlain>() : null);
      if (!nrKyubiPlain) {
        return 0;
      }
      return nrKyubiPlain.Level;
    }

    private void Update() {
      // The aura is cleared after Off, so OnDestroy will not turn it off a second time.
      if (aura && (!look || !look.Unit || look.Dying)) {
        aura.Off();
        aura = null;
      }
    }

    private void OnDestroy() {
      if (aura) {
        aura.Off();
      }
    }
  }
}
