/*
 * Prepares an effect's object tree: SetLayer moves every child, inactive ones included, onto
 * Layer, and Unscaled switches its particle systems and Fx animation components to unscaled time.
 * Both do nothing for a null or destroyed object.
 */
using UnityEngine;

namespace NR.Fx {
  /* Machinery for an effect living in unscaled time. */
  public static class FxUtil {
    public const int Layer = 2; // Ignore Raycast

    public static void SetLayer(GameObject g) {
      if(!g) return;
      foreach(Transform t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
    }

    public static void Unscaled(GameObject g) {
      if(!g) return;
      foreach(ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true)) {
        // Writing through the local copy of the main module still updates the particle system.
        var m = ps.main; m.useUnscaledTime = true;
      }
      foreach(FxLife c in g.GetComponentsInChildren<FxLife>(true)) c.unscaled = true;
      foreach(FxScale c in g.GetComponentsInChildren<FxScale>(true)) c.unscaled = true;
      foreach(FxFade c in g.GetComponentsInChildren<FxFade>(true)) c.unscaled = true;
      foreach(FxSpin c in g.GetComponentsInChildren<FxSpin>(true)) c.unscaled = true;
      foreach(FxLight c in g.GetComponentsInChildren<FxLight>(true)) c.unscaled = true;
      foreach(FxScroll c in g.GetComponentsInChildren<FxScroll>(true)) c.unscaled = true;
    }
  }
}
