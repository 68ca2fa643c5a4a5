/*
 * Keeps a static registry of crater holes, each shaped by a frame, a radial outline, a depth and a
 * profile, and keeps the meshes around them clipped so that crossing holes read as one cavity.
 * Open records a hole and a snapshot of its frame pose, links it with the overlapping live holes
 * and reclips both, then optionally digs the ground. Parts, rims, cracks and plates attached later
 * are re-clipped through Reclip whenever a neighbour appears, merges or dies. A Keeper object,
 * created on the first Open, merges each hole on a later frame. Merging sets the hole's area and
 * bridges close craters that face the same way, once per pair. Every 0.4 s of unscaled time the
 * Keeper also drops holes that are no longer Alive and reclips what lay near them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx {
  /* Records each crater hole and makes a set of them behave like one: where two cross,
     every part is clipped against the others, and close craters are bridged. */
  public static class CraterUnion {
    public enum Profile { Funnel, Scoop, Dish, Trench }
    public struct Piece {
      public int t0, t1;
      public Vector3 c;
    }
    /// <summary>
    /// Public fields hold the shape given to Open. pos, up, toLocal and toWorld are set only in
    /// Open, so the queries built on them test the hole as it was when it opened, even if the frame
    /// moves later.
    /// </summary>
    public class Hole {
      public Transform frame;
      public CraterHole.Outline outline;
      /// <summary>
      /// Fraction of the outline radius inside which the default profile stays at full depth.
      /// </summary>
      public float depth, halfLen, floor = 0.45f;
      public Profile profile;
      public int seed;
      /// <summary>
      /// A hole marked bridge is skipped by Merge and is never bridged to another hole.
      /// </summary>
      internal bool bridge;
      internal bool merged, crater;
      /// <summary>
      /// Frame count at Open; the Keeper waits until a later frame before merging the hole.
      /// </summary>
      internal int born;
      internal Vector3 pos, up;
      internal Matrix4x4 toLocal, toWorld;
      internal readonly List<ClipMesh> parts = new List<ClipMesh>();
      internal readonly List<PieceMesh> rims = new List<PieceMesh>();
      internal readonly List<Hole> touching = new List<Hole>();
      internal readonly List<Transform> plates = new List<Transform>();
      // Alive means the frame exists and is not sinking away.
      public bool Alive { get {
        if(!frame) return false;
        // The parent lookup runs at most every 0.5 s of unscaled time and stops once a SinkAway is
        // found and cached, so a SinkAway added above the frame later is picked up within half a
        // second.
        if(!sink && Time.unscaledTime >= look) { look = Time.unscaledTime + 0.5f; sink = frame.GetComponentInParent<Craters.SinkAway>(); }
        return !sink || !sink.Sinking;
      } }
      private Craters.SinkAway sink; float look;
      // The body reaches past the frame: end caps push the mouth out by `halfLen`.
      public float Reach { get { return outline.Max + halfLen + 0.1f; } }
      /// <summary>
      /// Falls back to the origin once the frame is destroyed.
      /// </summary>
      public Vector3 Centre { get { return frame ? frame.position : Vector3.zero; } }

      /// <summary>
      /// Returns the depth below the mouth at local (x, z), and 0 on or outside the outline. The
      /// outline radius is looked up by angle, so an irregular outline bends every profile.
      /// </summary>
      public float DepthLocal(float x, float z) {
        if(profile == Profile.Trench) {
          // Stadium: the axis is the closest point of the segment, so the cross-section
          // stays at full depth along the whole slot and caps turn round into ends.
          float dz = Mathf.Max(0, Mathf.Abs(z) - halfLen);
          // Distance to the slot's centre segment. Example: halfLen 2, x 0, z 3 gives dz 1 and q
          // 1; with R 2 that is u 0.5.
          float q = Mathf.Sqrt(x * x + dz * dz);
          float R = outline.At(Mathf.Atan2(z, x));
          float u = q / Mathf.Max(0.01f, R);
          if(u >= 1f) return 0;
          // Depth tapers toward the length ends.
          float az = halfLen > 0.01f ? 1f - 0.45f * Mathf.Clamp01(Mathf.Abs(z) / (halfLen + R)) : 1f;
          // With u 0.5 this gives depth * 0.75^0.7, about 0.82 of depth before the taper.
          return depth * az * Mathf.Pow(1 - u * u, 0.7f);
        }
        float r = Mathf.Sqrt(x * x + z * z);
        float R2 = outline.At(Mathf.Atan2(z, x));
        float t = r / Mathf.Max(0.01f, R2);
        if(t >= 1f) return 0;
        switch(profile) {
          // Quarter-ellipse section: full depth at the centre and vertical walls at the outline.
          case Profile.Scoop: return depth * Mathf.Sqrt(1 - t * t);
          // At t 0.5 this gives 0.75 * 0.9375, about 0.70 of depth.
          case Profile.Dish: return depth * (1 - t * t) * (1 - 0.25f * t * t);
          default:
            // Any other profile gets a flat floor out to `floor` and then a near-linear wall,
            // since the two exponents combine to about 1.06.
            if(t <= floor) return depth;
            // Example: floor 0.45 and t 0.725 give a ratio of 0.5, so the depth is about 0.48 of
            // full.
            float q = Mathf.Pow((1 - t) / (1 - floor), 1.1764705f);
            return depth * Mathf.Pow(q, 0.9f);
        }
      }
      /// <summary>
      /// Uses the live frame, unlike InsideOpened and InArea.
      /// </summary>
      public float DepthAt(Vector3 w) {
        if(!frame) return 0;
        Vector3 p = frame.InverseTransformPoint(w);
        return DepthLocal(p.x, p.z);
      }
      /// <summary>
      /// Tests the footprint only, ignoring height. k scales the outline, so a k below 1 shrinks
      /// the test region.
      /// </summary>
      public bool Inside(Vector3 w, float k) {
        if(!frame) return false;
        Vector3 p = frame.InverseTransformPoint(w);
        if(profile == Profile.Trench) {
          float dz = Mathf.Max(0, Mathf.Abs(p.z) - halfLen);
          return Mathf.Sqrt(p.x * p.x + dz * dz) < outline.At(Mathf.Atan2(p.z, p.x)) * k;
        }
        return Mathf.Sqrt(p.x * p.x + p.z * p.z) < outline.At(Mathf.Atan2(p.z, p.x)) * k;
      }
      /// <summary>
      /// Uses the pose snapshot from Open, so it still answers after the frame is gone.
      /// </summary>
      public bool InsideOpened(Vector3 w, float k) {
        Vector3 p = toLocal.MultiplyPoint3x4(w);
        if(profile == Profile.Trench) {
          float dz = Mathf.Max(0, Mathf.Abs(p.z) - halfLen);
          return Mathf.Sqrt(p.x * p.x + dz * dz) < outline.At(Mathf.Atan2(p.z, p.x)) * k;
        }
        return Mathf.Sqrt(p.x * p.x + p.z * p.z) < outline.At(Mathf.Atan2(p.z, p.x)) * k;
      }
      /// <summary>
      /// True when the hole has real depth here and the point lies above the floor at that (x, z).
      /// There is no upper bound, so points above the mouth count too.
      /// </summary>
      public bool Carves(Vector3 w, float eps) {
        if(!frame) return false;
        Vector3 p = frame.InverseTransformPoint(w);
        float d = DepthLocal(p.x, p.z);
        return d > eps && p.y > -d + eps;
      }
      /// <summary>
      /// Bounding-sphere test: the centre distance is compared with the sum of both Reach values.
      /// </summary>
      public bool Overlaps(Hole o) {
        return o != null && o.frame && frame && (o.Centre - Centre).magnitude < Reach + o.Reach;
      }
      // The disc of radius `area` about the frame as it was when the hole opened.
      public bool InArea(Vector3 w, float k) {
        // `area` starts at outline.Max in Open and is widened by Merge.
        Vector3 p = toLocal.MultiplyPoint3x4(w);
        // Only a trench collapses its length axis; other profiles use raw z, so they test a plain
        // disc.
        float dz = profile == Profile.Trench ? Mathf.Max(0, Mathf.Abs(p.z) - halfLen) : p.z;
        return p.x * p.x + dz * dz < area * area * k * k;
      }
      public float area;
    }

    /// <summary>
    /// All holes in Open order, including dead ones until the Keeper prunes them.
    /// </summary>
    static readonly List<Hole> holes = new List<Hole>();
    static readonly List<ClipMesh> cracks = new List<ClipMesh>();
    /// <summary>
    /// Pair keys of bridged holes, so each pair is bridged at most once; cleared only by ClearAll.
    /// </summary>
    static readonly HashSet<long> bridges = new HashSet<long>();
    /// <summary>
    /// Created lazily and kept across scene loads.
    /// </summary>
    static Keeper keeper;

    public static IReadOnlyList<Hole> All { get { return holes; } }

    /// <summary>
    /// Returns null without a frame or outline, and depth is clamped to at least 0.01. Failures in
    /// linking or digging are logged, and the hole is still returned.
    /// </summary>
    public static Hole Open(Transform frame, CraterHole.Outline outline, float depth,
      Profile profile, float floor = 0.45f, float halfLen = 0, bool dig = true) {
      if(!frame || outline == null) return null;
      if(!keeper) {
        var go = new GameObject("JJK_CraterUnion");
        Object.DontDestroyOnLoad(go);
        keeper = go.AddComponent<Keeper>();
      }
      Hole h = new Hole {
        frame = frame, outline = outline, depth = Mathf.Max(0.01f, depth), profile = profile,
        floor = floor, halfLen = halfLen, seed = Random.Range(0, int.MaxValue)
      };
      h.pos = frame.position; h.up = frame.up; h.toLocal = frame.worldToLocalMatrix;
      h.toWorld = frame.localToWorldMatrix;
      h.area = outline.Max; h.born = Time.frameCount;
      holes.Add(h);
      // Lets Of find the hole from its frame.
      frame.gameObject.AddComponent<HoleTag>().hole = h;
      try { Relink(h); } catch(System.Exception e) { NRPlugin.Log.LogWarning("crater union: " + e.Message); }
      if(dig) try { CraterGround.Dig(h); } catch(System.Exception e) { NRPlugin.Log.LogWarning("crater dig: " + e.Message); }
      return h;
    }

    public static Hole Of(Transform frame) {
      HoleTag t = frame ? frame.GetComponent<HoleTag>() : null;
      return t ? t.hole : null;
    }

    class HoleTag : MonoBehaviour { public Hole hole; }

    /// <summary>
    /// Reuses a ClipMesh already on the object and guards the list with Contains, so adding the
    /// same filter twice recaptures the mesh instead of duplicating it.
    /// </summary>
    public static void AddPart(Hole h, MeshFilter mf) {
      if(h == null || !mf || !mf.sharedMesh) return;
      try {
        ClipMesh c = mf.GetComponent<ClipMesh>(); if (!c) c = mf.gameObject.AddComponent<ClipMesh>();
        c.Capture(mf.sharedMesh, h);
        if(!h.parts.Contains(c)) h.parts.Add(c);
        c.Clip();
      } catch(System.Exception e) { NRPlugin.Log.LogWarning("crater union part: " + e.Message); }
    }

    public static void AddRim(Hole h, MeshFilter mf, List<Piece> pieces) {
      if(h == null || !mf || !mf.sharedMesh || pieces == null) return;
      try {
        PieceMesh p = mf.GetComponent<PieceMesh>(); if (!p) p = mf.gameObject.AddComponent<PieceMesh>();
        p.Capture(mf.sharedMesh, pieces, h);
        if(!h.rims.Contains(p)) h.rims.Add(p);
        p.Clip();
      } catch(System.Exception e) { NRPlugin.Log.LogWarning("crater union rim: " + e.Message); }
    }

    // A crack mesh that belongs to no hole; it is clipped against all of them.
    public static void AddCrack(MeshFilter mf) {
      if(!mf || !mf.sharedMesh) return;
      try {
        ClipMesh c = mf.GetComponent<ClipMesh>(); if (!c) c = mf.gameObject.AddComponent<ClipMesh>();
        // A null hole means the crack is owned by no hole.
        c.Capture(mf.sharedMesh, null);
        cracks.Add(c);
        c.Clip();
      } catch(System.Exception e) { NRPlugin.Log.LogWarning("crater union crack: " + e.Message); }
    }

    /// <summary>
    /// Builds links in both directions and reclips each neighbour, because the new hole may cut
    /// into it, then reclips the new hole against them.
    /// </summary>
    static void Relink(Hole h) {
      h.touching.Clear();
      foreach(Hole o in holes)
        if(o != h && o.Alive && h.Overlaps(o)) {
          h.touching.Add(o);
          if(!o.touching.Contains(h)) o.touching.Add(h);
          Reclip(o);
        }
      Reclip(h);
      // Already-placed cracks that may now lie in the footprint.
      ClipCracksNear(h.Centre, h.Reach);
    }

    /// <summary>
    /// Destroyed crack components are pruned before the proximity test.
    /// </summary>
    static void ClipCracksNear(Vector3 c, float r) {
      cracks.RemoveAll(x => !x);
      foreach(ClipMesh m in cracks) if(m && m.Near(c, r)) m.Clip();
    }

    /// <summary>
    /// Destroyed parts, rims and plates are pruned first, so the loops below only see live objects.
    /// </summary>
    internal static void Reclip(this Hole h) {
      h.parts.RemoveAll(x => !x);
      h.rims.RemoveAll(x => !x);
      h.plates.RemoveAll(x => !x);
      foreach(ClipMesh c in h.parts) c.Clip();
      foreach(PieceMesh p in h.rims) p.Clip();
      // A plate stays visible only while its centre lies outside every other hole.
      foreach(Transform p in h.plates) p.gameObject.SetActive(!InOther(p.position, h, 0.98f) && !InOtherArea(p.position, h, 0.9f));
    }

    // Surface dressing: clipped by the plate gate, removed with the frame.
    public static void AddPlates(Hole h, IEnumerable<Transform> list) {
      if(h == null || list == null) return;
      foreach(Transform t in list) if(t) h.plates.Add(t);
      try { Reclip(h); } catch(System.Exception e) { NRPlugin.Log.LogWarning("crater union plates: " + e.Message); }
    }

    // Inside the area of another live hole.
    internal static bool InOtherArea(Vector3 w, Hole self, float k) {
      // Scans every hole, not only the touching list, because areas can reach past the overlap
      // links.
      for(int i = 0; i < holes.Count; i++) {
        Hole o = holes[i];
        if(o != self && o.Alive && o.InArea(w, k)) return true;
      }
      return false;
    }

    // The highest hole mouth over `w`, in world space. NaN where no hole covers the point.
    public static float GroundOver(Vector3 w) {
      // NaN marks "no hole covers the point", since every finite height is a valid answer.
      float best = float.NaN;
      for(int i = 0; i < holes.Count; i++) {
        Hole h = holes[i];
        if(!h.Alive) continue;
        Vector3 q = h.toLocal.MultiplyPoint3x4(w);
        // Keeps only points from 1 unit above the mouth down to 3 units below the deepest point,
        // in the hole's local units.
        if(q.y > 1f || q.y < -(h.depth + 3f)) continue;
        if(!h.InsideOpened(w, 1.05f)) continue;
        // Projects the point onto the mouth plane and back to world space, so a tilted hole gives
        // the mouth height under the point. The highest of these heights wins.
        float y = h.toWorld.MultiplyPoint3x4(new Vector3(q.x, 0f, q.z)).y;
        if(float.IsNaN(best) || y > best) best = y;
      }
      return best;
    }
    public static bool Under(Vector3 w) {
      for(int i = 0; i < holes.Count; i++) {
        Hole h = holes[i];
        if(!h.Alive) continue;
        Vector3 q = h.toLocal.MultiplyPoint3x4(w);
        // A point counts as under a hole when it is no more than 0.03 above the mouth, no more
        // than depth + 3 below it, and inside the opened outline.
        if(q.y > 0.03f || q.y < -(h.depth + 3f)) continue;
        if(h.InsideOpened(w, 1.0f)) return true;
      }
      return false;
    }

    // Runs once per hole, a frame after it opened: reclips its neighbours and bridges
    // it to nearby craters that face the same way.
    static void Merge(Hole h) {
      // Marked first, so a dead hole or a throwing merge is never retried.
      h.merged = true;
      if(!h.Alive || h.bridge) return;
      float cr = Craters.RadiusOf(h.frame);
      h.crater = cr > 0;
      // Example: outline.Max 2, halfLen 0 and crater radius 3 give max(2, 3.75) = 3.75.
      h.area = Mathf.Max(h.outline.Max + h.halfLen, cr * 1.25f);
      // Iterates a copy, so the loop survives any change made to holes by the calls inside it.
      foreach(Hole o in new List<Hole>(holes)) {
        if(o == h || !o.Alive) continue;
        // Distance measured in the plane of h, ignoring height difference along its up.
        float d = Vector3.ProjectOnPlane(o.pos - h.pos, h.up).magnitude;
        if(d > h.area + o.area + 0.5f) continue;
        Reclip(o);
        // Requiring o to be merged already means each pair is considered once, when the later of
        // the two merges.
        if(o.bridge || !o.merged || !h.crater || !o.crater) continue;
        // Up vectors must lie within about 26 degrees of each other.
        if(Vector3.Dot(h.up, o.up) < 0.9f) continue;
        float gap = d - (h.outline.Max + h.halfLen) - (o.outline.Max + o.halfLen);
        // Example: both outlines 2, both areas 2.5. A bridge needs d below 4.5 and a gap above
        // -0.3, which means d above 3.7.
        if(d >= (h.area + o.area) * 0.9f || gap <= -0.15f * Mathf.Min(h.outline.Max, o.outline.Max)) continue;
        long key = Key(h, o);
        if(!bridges.Contains(key)) { bridges.Add(key); try { CraterKinds.Bridge(h, o); } catch(System.Exception e) { NRPlugin.Log.LogWarning("crater bridge: " + e.Message); } }
      }
      Reclip(h);
    }

    /// <summary>
    /// Order-independent pair key: the smaller seed is shifted up and XORed with the larger.
    /// </summary>
    static long Key(Hole a, Hole b) {
      long x = a.seed, y = b.seed;
      return x < y ? ((x << 31) ^ y) : ((y << 31) ^ x);
    }

    /// <summary>
    /// Deepest depth over all live holes, 0 where none covers the point.
    /// </summary>
    public static float DepthAt(Vector3 w) {
      float deepest = 0;
      foreach(Hole h in holes) if(h.Alive) deepest = Mathf.Max(deepest, h.DepthAt(w));
      return deepest;
    }

    // How far w lies inside the holes that dig it, with a depth-dependent margin; -1
    // where none does. `self` = whose `touching` list to use (all holes when null).
    internal static float Cut(Vector3 w, Hole self) {
      // With a null self, every hole is tested.
      List<Hole> list = self != null ? self.touching : holes;
      float best = -1;
      for(int i = 0; i < list.Count; i++) {
        Hole o = list[i];
        if(o == self || !o.Alive) continue;
        Vector3 l = o.frame.InverseTransformPoint(w);
        float d = o.DepthLocal(l.x, l.z);
        // Example: d 1 gives a margin of 0.2. A point at l.y -0.5 scores min(0.8, 0.3) = 0.3.
        // Outside the outline d is 0, so the score is negative.
        float m = 0.06f + 0.14f * d;
        float g = Mathf.Min(d - m, l.y + d - m);
        if(g > best) best = g;
      }
      // Scores at or below -1 are reported as -1.
      return best;
    }

    /// <summary>
    /// Footprint-only counterpart of Cut, with the outline scaled by k and depth ignored.
    /// </summary>
    internal static bool InOther(Vector3 w, Hole self, float k) {
      List<Hole> list = self != null ? self.touching : holes;
      for(int i = 0; i < list.Count; i++) {
        Hole o = list[i];
        if(o != self && o.Alive && o.Inside(w, k)) return true;
      }
      return false;
    }

    public static void ClearAll() {
      // Leaves the Keeper and the attached components in place.
      holes.Clear(); bridges.Clear(); cracks.Clear();
      // The ground under restores with the holes that dug it.
      CraterGround.RestoreAll();
    }

    // Merges new holes and drops holes whose frame has sunk away.
    class Keeper : MonoBehaviour {
      float next;
      void Update() {
        for(int i = 0; i < holes.Count; i++) {
          Hole h = holes[i];
          // A hole is never merged on the frame it opened.
          if(h.merged || Time.frameCount <= h.born) continue;
          try { Merge(h); } catch(System.Exception e) { NRPlugin.Log.LogWarning("crater merge: " + e.Message); }
        }
        if(Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.4f;
        // Runs backwards so RemoveAt leaves the unvisited indices valid.
        for(int i = holes.Count - 1; i >= 0; i--) {
          Hole h = holes[i];
          if(!h.Alive) {
            holes.RemoveAt(i);
            foreach(Hole o in h.touching) { o.touching.Remove(h); if(o.Alive) Reclip(o); }
            // Also reclips holes near by area that were never linked, because plates are gated by
            // InOtherArea over all holes.
            foreach(Hole o in holes) if(o.Alive && Vector3.Distance(o.pos, h.pos) < o.area + h.area + 0.5f) Reclip(o);
            try { CraterGround.Forget(h); } catch(System.Exception e) { NRPlugin.Log.LogWarning("crater undig: " + e.Message); }
          }
        }
      }
    }
  }
}
