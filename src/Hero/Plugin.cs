/*
 * Geometry helpers and a per-weapon shape cache that support hit and pose work on units. Geo holds
 * stateless math: a smoothstep curve, closest points between two segments, a two-bone elbow solve
 * that may pull its target into reach, and an in-place Gaussian solver. WeaponShape wraps a
 * weapon's solid colliders into one capsule in its rigidbody's local frame. It keeps static caches
 * of shapes, per-unit weapon lists and shield flags until Clear runs. HeroFace maps expression
 * names to eye, brow, mouth and cyber indices, falling back to neutral.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Landfall.TABS;
using Unity.Entities;
using TMPro;

namespace NR.Hero
{
    internal static class Geo
    {
        /// <summary>
        /// Smoothstep of the clamped input, with zero slope at both ends: 0.5 gives 0.5, and 0.25
        /// gives 0.0625 * 2.5 = 0.15625.
        /// </summary>
        public static float Smooth(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u);
        }

        // 二本の線分の最近点と距離。
        public static float SegSeg(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1,
            out Vector3 onP, out Vector3 onQ, out float tq)
        {
            // d and e are the segment directions and r runs from q0 to p0; t and w are the
            // parameters along P and Q in 0..1, and tq reports w.
            Vector3 d = p1 - p0, e = q1 - q0, r = p0 - q0;
            float s = d.sqrMagnitude, y = e.sqrMagnitude, f = Vector3.Dot(e, r);
            float t, w;
            // A segment with squared length at most 1e-8 counts as a point: two points give t = w
            // = 0, and a point P is projected onto Q with w clamped.
            if (s <= 1e-8f && y <= 1e-8f) { t = 0; w = 0; }
            else if (s <= 1e-8f) { t = 0; w = Mathf.Clamp01(f / y); }
            else
            {
                float c = Vector3.Dot(d, r);
                if (y <= 1e-8f) { w = 0; t = Mathf.Clamp01(-c / s); }
                else
                {
                    float b = Vector3.Dot(d, e), dn = s * y - b * b;
                    // When the segments are nearly parallel the denominator vanishes, so t starts
                    // at 0 and w then picks the matching point on Q.
                    t = dn > 1e-8f ? Mathf.Clamp01((b * f - c * y) / dn) : 0f;
                    // w is the parameter on Q's line nearest P(t); outside 0..1 it is clamped and
                    // t is recomputed as the point on P nearest that end of Q.
                    w = (b * t + f) / y;
                    if (w < 0) { w = 0; t = Mathf.Clamp01(-c / s); }
                    else if (w > 1) { w = 1; t = Mathf.Clamp01((b - c) / s); }
                }
            }
            onP = p0 + d * t; onQ = q0 + e * w; tq = w;
            return (onP - onQ).magnitude;
        }

        // 根元 a から手首 c までの二関節の肘位置。上腕 la と下腕 lb を保ち、pole 側へ曲げる。
        // c は届く範囲へ寄せる。
        public static Vector3 Mid(Vector3 a, ref Vector3 c, float la, float lb, Vector3 pole)
        {
            Vector3 dv = c - a; float d = dv.magnitude;
            // With the wrist on the root there is no reach axis, so the pole itself is returned
            // and c is left unchanged.
            if (d < 1e-5f) return pole;
            Vector3 axis = dv / d;
            // Reach is kept strictly between |la - lb| and la + lb so the triangle exists; with la
            // = lb = 1, a target 3 away is pulled in to 1.999 and c is moved along the axis.
            float nd = Mathf.Clamp(d, Mathf.Abs(la - lb) + 0.001f, la + lb - 0.001f);
            if (nd != d) { c = a + axis * nd; d = nd; }
            // h is the distance along the axis to the elbow circle and r is its radius: la = lb =
            // 1, d = 1.2 gives h = 0.6, r = 0.8.
            float h = (la * la - lb * lb + d * d) / (2f * d);
            float r = Mathf.Sqrt(Mathf.Max(0f, la * la - h * h));
            // Only the part of the pole direction perpendicular to the axis picks the bend side;
            // if the pole lies on the axis, the axis crossed with up is used, then world right.
            Vector3 u = pole - a; u -= axis * Vector3.Dot(u, axis);
            if (u.sqrMagnitude < 1e-8f) u = Vector3.Cross(axis, Vector3.up);
            if (u.sqrMagnitude < 1e-8f) u = Vector3.right;
            return a + axis * h + u.normalized * r;
        }

        // 正方ガウス。部分ピボット付き。
        public static bool Solve(float[,] A, float[] b, int n)
        {
            // Solves A x = b in place, with the solution left in b. A false result means a pivot
            // column fell below 1e-12, and both arrays are then left partly eliminated.
            for (int k = 0; k < n; ++k)
            {
                int m = k; float mv = Mathf.Abs(A[k, k]);
                // The pivot is the row with the largest magnitude in column k; it is swapped with
                // row k together with its b entry.
                for (int i = k + 1; i < n; ++i) if (Mathf.Abs(A[i, k]) > mv) { mv = Mathf.Abs(A[i, k]); m = i; }
                if (mv < 1e-12f) return false;
                if (m != k)
                {
                    for (int j = 0; j < n; ++j) { float x = A[k, j]; A[k, j] = A[m, j]; A[m, j] = x; }
                    float y = b[k]; b[k] = b[m]; b[m] = y;
                }
                for (int i = k + 1; i < n; ++i)
                {
                    float f = A[i, k] / A[k, k];
                    if (f == 0f) continue;
                    for (int j = k; j < n; ++j) A[i, j] -= f * A[k, j];
                    b[i] -= f * b[k];
                }
            }
            // Back substitution from the last row upward, overwriting b.
            for (int i = n - 1; i >= 0; --i)
            {
                float s = b[i];
                for (int j = i + 1; j < n; ++j) s -= A[i, j] * b[j];
                b[i] = s / A[i, i];
            }
            return true;
        }
    }

    // 武器の子colliderを、武器rbのlocal capsuleへ包んだ形。
    // 武器自身の寸法を使うので、アックス、シールド、メイス、ナイフ、杖を
    // 武器種の手作り表へ分けず、同じ規則で見る。
    internal class WeaponShape
    {
        /// <summary>
        /// a and b are the capsule segment ends and r its radius, in rb space under the rotation
        /// captured at build time; len is the full extent along the main axis.
        /// </summary>
        public Rigidbody rb;
        public Vector3 a;
        public Vector3 b;
        public float r;
        public float len;
        public Collider[] cols;

        /// <summary>
        /// Empties every cache; nothing else removes entries, so destroyed units and weapons stay
        /// as keys until this runs.
        /// </summary>
        public static void Clear()
        {
            shapes.Clear(); byUnit.Clear(); byUnitAt.Clear(); shields.Clear();
        }
        public static bool IsShield(CollisionWeapon w)
        {
            bool s;
            if (shields.TryGetValue(w, out s)) return s;
            // The name is matched case-insensitively and the result is stored on first query, so a
            // later rename is not seen.
            s = w.name.ToLowerInvariant().Contains("shield");
            shields[w] = s; return s;
        }

        private static readonly Dictionary<CollisionWeapon, WeaponShape> shapes
            = new Dictionary<CollisionWeapon, WeaponShape>();
        private static readonly Dictionary<Unit, CollisionWeapon[]> byUnit
            = new Dictionary<Unit, CollisionWeapon[]>();
        private static readonly Dictionary<Unit, float> byUnitAt
            = new Dictionary<Unit, float>();
        private static readonly CollisionWeapon[] none = new CollisionWeapon[0];
        private static readonly Dictionary<CollisionWeapon, bool> shields
            = new Dictionary<CollisionWeapon, bool>();
        public static CollisionWeapon[] Weapons(Unit u)
        {
            if (!u) return none;
            CollisionWeapon[] a; float at;
            // A unit's weapon list is reused for 2 seconds after its scan, then rescanned from its
            // children.
            if (byUnit.TryGetValue(u, out a) && byUnitAt.TryGetValue(u, out at)
                && Time.time - at < 2f) return a;
            a = u.GetComponentsInChildren<CollisionWeapon>();
            byUnit[u] = a; byUnitAt[u] = Time.time; return a;
        }
        public static WeaponShape Of(CollisionWeapon w)
        {
            if (!w) return null;
            WeaponShape s; if (shapes.TryGetValue(w, out s)) return s;
            // A null result from Make is cached as well, so a weapon without a rigidbody or solid
            // colliders is not retried.
            s = Make(w); shapes[w] = s; return s;
        }

        private struct Extent
        {
            public Rigidbody rb;
            public Quaternion inv;
            public Vector3 lo, hi;
        }

        private static WeaponShape Make(CollisionWeapon w)
        {
            // Uses the weapon's own rigidbody, else one up the hierarchy; only non-trigger
            // colliders attached to that body are counted.
            Extent t; t.rb = w.GetComponent<Rigidbody>(); if (!t.rb) t.rb = w.GetComponentInParent<Rigidbody>();
            if (!t.rb) return null;
            var cs = new List<Collider>();
            foreach (var c in w.GetComponentsInChildren<Collider>())
                if (c && !c.isTrigger && c.attachedRigidbody == t.rb) cs.Add(c);
            if (cs.Count == 0) return null;
            t.inv = Quaternion.Inverse(t.rb.rotation);
            // The bounds start inverted so that the first Grow sets them.
            t.lo = Vector3.one * float.MaxValue;
            t.hi = Vector3.one * float.MinValue;
            foreach (var c in cs)
            {
                Vector3 co, ext;
                var box = c as BoxCollider;
                var sp = c as SphereCollider;
                var cap = c as CapsuleCollider;
                var mc = c as MeshCollider;
                if (box != null) { co = box.center; ext = box.size * 0.5f; }
                else if (sp != null) { co = sp.center; ext = Vector3.one * sp.radius; }
                else if (cap != null) { co = cap.center; ext = Vector3.one * cap.radius; ext[cap.direction] = Mathf.Max(cap.radius, cap.height * 0.5f); }
                // MeshColliderはメッシュの境界箱。最後の保険だけworld AABBを使う。
                else if (mc != null && mc.sharedMesh) { co = mc.sharedMesh.bounds.center; ext = mc.sharedMesh.bounds.extents; }
                else { var bd0 = c.bounds; Grow(bd0.min, ref t); Grow(bd0.max, ref t); continue; }
                var tr = c.transform;
                // Each collider's local box goes through its transform, scale included, as eight
                // corners that Grow folds into body-local bounds.
                for (int i = 0; i < 8; ++i)
                    Grow(tr.TransformPoint(co + new Vector3(
                        (i & 1) == 0 ? -ext.x : ext.x,
                        (i & 2) == 0 ? -ext.y : ext.y,
                        (i & 4) == 0 ? -ext.z : ext.z)), ref t);
            }
            var size = t.hi - t.lo; var mid = (t.hi + t.lo) * 0.5f;
            // The main axis is the longest side, with ties going to x, then y.
            int al = size.x >= size.y && size.x >= size.z ? 0 : (size.y >= size.z ? 1 : 2);
            float half = 0f;
            for (int q = 0; q < 3; ++q) if (q != al) half = Mathf.Max(half, size[q] * 0.5f);
            // For size (0.1, 1.0, 0.3): the axis is y and r = 0.15. The segment half-length is 0.5
            // - 0.15 = 0.35, so the capsule spans the full 1.0.
            float r = Mathf.Clamp(half, 0.03f, 0.22f);
            var ax = Vector3.zero; ax[al] = 1f;
            // If the main half-length is below r, the segment collapses and the shape is a sphere
            // at mid.
            float sg = Mathf.Max(0f, size[al] * 0.5f - r);
            var s = new WeaponShape {
                rb = t.rb, a = mid - ax * sg, b = mid + ax * sg, r = r,
                len = size[al], cols = cs.ToArray() };
            return s;
        }

        private static void Grow(Vector3 world, ref Extent z)
        {
            // Measured from the body's current position with the rotation inverse captured in
            // Make, without scale.
            Vector3 p = z.inv * (world - z.rb.position);
            z.lo = Vector3.Min(z.lo, p); z.hi = Vector3.Max(z.hi, p);
        }
    }

    public struct HeroFace
    {
        public int eye;
        public int brow;
        public int mouth;
        /// <summary>
        /// Set to -1 when the expression has no cyber variant.
        /// </summary>
        public int cyber;

        public HeroFace(int eye, int brow, int mouth, int cyber = -1)
        {
            this.eye = eye; this.brow = brow; this.mouth = mouth; this.cyber = cyber;
        }

        public static HeroFace Get(string n)
        {
            HeroFace f;
            // A null or unknown name gives the neutral face, and the lookup is case-sensitive.
            if (n == null || !All.TryGetValue(n, out f)) return All["neutral"];
            return f;
        }

        public static readonly Dictionary<string, HeroFace> All = new Dictionary<string, HeroFace>
        {
            { "neutral", new HeroFace(0, 0, 0) },
            { "determined", new HeroFace(1, 4, 1) },
            { "angry", new HeroFace(2, 1, 11) },
            { "shocked", new HeroFace(3, 3, 5) },
            { "smirk", new HeroFace(4, 0, 4) },
            { "call", new HeroFace(5, 0, 0, 2) },
            { "crazed", new HeroFace(6, 5, 3, 1) },
            { "pain", new HeroFace(7, 1, 1) },
            { "sad", new HeroFace(8, 2, 8) },
            { "closed", new HeroFace(9, 0, 0) },
            { "dead", new HeroFace(12, 0, 5) },
            { "scream", new HeroFace(13, 5, 6) },
            { "cyberwhite", new HeroFace(14, 4, 11, 2) },
            { "aim", new HeroFace(15, 4, 0) },
            { "grin", new HeroFace(4, 0, 3) },
            { "bloodgrin", new HeroFace(6, 5, 7, 1) },
            { "shout", new HeroFace(2, 1, 2) },
        };
    }
}
