using UnityEngine;

namespace NR.Fx {

// What is under the hit, and is it the level or just something left on it.
//   Ground — the level itself
//   Object — anything placed on the level, with where the ray met it
public static class CraterSurface {
  public enum Kind { None, Ground, Object }

  // `point` and `normal` are the impact. `col`/`at`/`n` come back as the solid
  // found under the strike.
  public static Kind Classify(Vector3 point, Vector3 normal,
                              out Collider col, out Vector3 at, out Vector3 n) {
    col = null;
    at = point;
    // A near-zero normal cannot be normalized reliably, so it falls back to straight up.
    n = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;

    // Try the normal ray, then a straight-down ray from above, then a long one.
    RaycastHit hit;
    // Each ray starts above the surface so it can hit the face the impact point lies on.
    if (!CraterGround.Surface(point + n * 1.2f, -n, 3.2f, out hit)
        && !CraterGround.Surface(point + Vector3.up * 1.2f, Vector3.down, 3.2f, out hit)
        && !CraterGround.Surface(point + Vector3.up * 4f, Vector3.down, 6f, out hit)) {
      return Kind.None;
    }
    // The collider is passed through CraterGround.Original before it is judged or returned.
    col = CraterGround.Original(hit.collider);
    at = hit.point;
    n = hit.normal;

    // A steep face is a placed object.
    if (hit.normal.y < 0.6f) return Kind.Object;
    return IsGround(col, at, n) ? Kind.Ground : Kind.Object;
  }

  private static bool IsGround(Collider c, Vector3 p, Vector3 n) {
    if (!c) return false;
    if (c is TerrainCollider) return true;         // terrain tile is the level

    // A wide floor tile is the level, judged from the collider's footprint.
    Vector3 size = c.bounds.size;
    // Both sides must exceed 24 units.
    if (size.x > 24f && size.z > 24f) return true;

    if (n.y < 0.85f) return false;

    // Ground reads the same in every direction around: a step off the hit
    // point must find a surface at about the same height. A standalone rock
    // finds a ledge or air instead.
    for (int i = 0; i < 4; i++) {
      // Four diagonal steps 3 units out, at 45, 135, 225 and 315 degrees.
      Vector3 step = Quaternion.Euler(0f, i * 90f + 45f, 0f) * Vector3.forward * 3f;
      RaycastHit near;
      if (!CraterGround.Surface(p + step + Vector3.up * 1.5f, Vector3.down, 3f, out near)
          || Mathf.Abs(near.point.y - p.y) > 0.6f) {
        return false;
      }
    }
    return true;
  }
}

}
