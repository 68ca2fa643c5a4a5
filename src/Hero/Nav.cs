/*
 * Answers walkability questions against Combat.MapMask using capsule queries sized by a scale
 * factor, and plans paths with a grid A* search centred on the start point. Path first tries a
 * straight capsule sweep. Failing that, it expands 8-neighbour cells whose height comes from
 * Combat.Ground, caching free and blocked cells in a per-call Ctx. It stops at the goal cell, at a
 * near-goal cell with a clear line, or when the iteration budget runs out. The chain of visited
 * cells is then shortened by keeping only points that Clear can reach directly.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Hero
{
    public static class Nav
    {
        private const float Cell = 0.7f;
        private const float Rad = 0.3f;

        /// <summary>
        /// Shared result buffers that every call reuses; Unity fills at most 16 entries per query.
        /// </summary>
        private static readonly Collider[] over = new Collider[16];
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        public static bool Free(Vector3 p, float scale = 1f)
        {
            // The capsule spans 0.55 to 1.6 above the feet with radius 0.3, all times scale. For
            // example, scale 2 gives 1.1 to 3.2 with radius 0.6.
            int n = Physics.OverlapCapsuleNonAlloc(p + Vector3.up * (0.55f * scale), p + Vector3.up * (1.6f * scale),
                Rad * scale, over, Combat.MapMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                // Colliders attached to a rigidbody do not block; only static map geometry does.
                if (over[i] && !over[i].attachedRigidbody)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool Clear(Vector3 a, Vector3 b, float scale = 1f)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.02f)
            {
                // Moves shorter than 0.02 are treated as clear without a cast.
                return true;
            }
            Vector3 h0 = a + Vector3.up * (0.6f * scale), h1 = a + Vector3.up * (1.55f * scale);
            // The swept capsule is slightly thinner (0.27) than the one Free tests, so a spot that
            // Free accepts can still be swept through.
            int n = Physics.CapsuleCastNonAlloc(h0, h1, 0.27f * scale, d / len, hits, len, Combat.MapMask,
                    QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit rh = hits[i];
                // Hits at distance 0 are overlaps at the start of the sweep. Skipping them keeps a
                // unit touching a wall from being blocked in every direction.
                if (!rh.collider || rh.collider.attachedRigidbody || rh.distance <= 0f)
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        // True when the map has a solid top surface in the band between two heights - a wall
        // taller than you that you'd rather fly over than path around. The top is found
        // by a downward ray from above the hit point.
        public static bool WallBetween(Vector3 a, Vector3 b, out float top)
        {
            top = 0f;
            Vector3 d = b - a;
            // Only the horizontal direction counts; the height difference between a and b is
            // ignored.
            d.y = 0f;
            float len = d.magnitude;
            if (len < 0.5f)
            {
                return false;
            }
            d /= len;
            if (!Combat.StaticCast(a + Vector3.up * 0.6f, d, len, out RaycastHit h, 0f))
            {
                return false;
            }
            // A roof or floor ahead of you is not a wall.
            if (Vector3.Dot(h.normal, Vector3.up) > 0.6f)
            {
                return false;
            }
            // The probe drops from 8 above a point 0.35 past the hit. Example: a.y = 0 and top = 2
            // gives true, since 2 > 0.9.
            Vector3 top0 = Combat.Ground(h.point + d * 0.35f + Vector3.up * 8f);
            top = top0.y;
            return top > a.y + 0.9f;
        }

        /// <summary>
        /// Per-call search state, passed by ref so the free and blocked caches that GridFree fills
        /// persist across neighbour checks.
        /// </summary>
        private struct Ctx
        {
            public Dictionary<long, Vector3> free;
            public HashSet<long> blocked;
            public Vector3 from;
            public float cell;
            public float step;
            public float scale;
        }

        /// <summary>
        /// x and z are cell offsets from the start, g is the cost so far, f is g plus the
        /// straight-line estimate, and parent is an index into visited.
        /// </summary>
        private struct Node
        {
            public int x, z;
            public float g, f;
            public int parent;
            public Vector3 p;
        }

        public static List<Vector3> Path(Vector3 from, Vector3 to, float scale = 1f, int budget = 1600)
        {
            var r = new Ctx { from = from, scale = scale };
            var outl = new List<Vector3>();
            if (Clear(r.from, to, r.scale))
            {
                outl.Add(to);
                return outl;
            }
            r.step = 0.9f * scale;
            // The cell size grows only once scale exceeds about 1.18. Scale 1 keeps 0.7, while
            // scale 2 gives 0.7 × 1.7 = 1.19.
            r.cell = Cell * Mathf.Max(1f, scale * 0.85f);
            r.free = new Dictionary<long, Vector3>();
            r.blocked = new HashSet<long>();

            // The goal cell is rounded, so a target 5 east with cell 0.7 gives gx = 7.
            int gx = Mathf.RoundToInt((to.x - from.x) / r.cell), gz = Mathf.RoundToInt((to.z - from.z) / r.cell);
            var open = new List<Node>();
            var byKey = new Dictionary<long, Node>();
            open.Add(new Node { x = 0, z = 0, g = 0f, f = Vector2.Distance(Vector2.zero, new Vector2(gx, gz)) * r.cell, parent = -1, p = from });
            var visited = new List<Node>();
            int goalIdx = -1, iter = 0;
            float best = float.MaxValue;
            int bestIdx = -1;

            while (open.Count > 0 && iter < budget)
            {
                // A linear scan picks the lowest f. Duplicate entries for a cell can sit in the
                // open list; later copies are skipped below once the cell is closed.
                int bi = 0;
                for (int i = 1; i < open.Count; i++)
                {
                    if (open[i].f < open[bi].f)
                    {
                        bi = i;
                    }
                }
                Node cur = open[bi];
                open.RemoveAt(bi);
                long ck = Key(cur.x, cur.z);
                if (byKey.ContainsKey(ck))
                {
                    continue;
                }
                byKey[ck] = cur;
                int ci = visited.Count;
                visited.Add(cur);
                iter++;
                float h = Vector2.Distance(new Vector2(cur.x, cur.z), new Vector2(gx, gz)) * r.cell;
                // Tracks the visited cell closest to the goal as a fallback when the budget runs
                // out.
                if (h < best)
                {
                    best = h;
                    bestIdx = ci;
                }
                // Within 1.6 cells of the goal, a clear straight sweep to the target also ends the
                // search.
                if ((cur.x == gx && cur.z == gz) || (h < r.cell * 1.6f && Clear(cur.p, to, r.scale)))
                {
                    goalIdx = ci;
                    break;
                }
                for (int ox = -1; ox <= 1; ox++)
                {
                    for (int oz = -1; oz <= 1; oz++)
                    {
                        if (ox == 0 && oz == 0)
                        {
                            continue;
                        }
                        int nx = cur.x + ox, nz = cur.z + oz;
                        if (byKey.ContainsKey(Key(nx, nz)))
                        {
                            continue;
                        }
                        if (!GridFree(nx, nz, cur.p.y, out Vector3 np, ref r))
                        {
                            continue;
                        }
                        // Neighbours higher or lower than one step are not reachable from this
                        // cell.
                        if (Mathf.Abs(np.y - cur.p.y) > r.step)
                        {
                            continue;
                        }
                        // No diagonal corner cut: both side cells must be free.
                        if (ox != 0 && oz != 0
                            && (!GridFree(cur.x + ox, cur.z, cur.p.y, out _, ref r)
                                || !GridFree(cur.x, cur.z + oz, cur.p.y, out _, ref r)))
                        {
                            continue;
                        }
                        // A diagonal costs 1.4142 cells, and each unit of height change adds 0.8.
                        // With cell 0.7, a diagonal that climbs 0.5 costs 0.99 + 0.4 ≈ 1.39.
                        float cost = cur.g + ((ox != 0 && oz != 0) ? 1.4142f : 1f) * r.cell + Mathf.Abs(np.y - cur.p.y) * 0.8f;
                        float hh = Vector2.Distance(new Vector2(nx, nz), new Vector2(gx, gz)) * r.cell;
                        open.Add(new Node { x = nx, z = nz, g = cost, f = cost + hh, parent = ci, p = np });
                    }
                }
            }

            int bi2 = goalIdx >= 0 ? goalIdx : bestIdx;
            // Index 0 is the start cell itself. If neither a goal nor a closer cell was found,
            // only the target is returned.
            if (bi2 <= 0)
            {
                outl.Add(to);
                return outl;
            }
            var raw = new List<Vector3>();
            int k = bi2;
            // Walks the parents back, stopping at index 0 so the start point is left out.
            while (k > 0)
            {
                raw.Add(visited[k].p);
                k = visited[k].parent;
            }
            raw.Reverse();
            // The exact target is appended only when the goal was reached; a budget fallback ends
            // at the closest cell.
            if (goalIdx >= 0)
            {
                raw.Add(to);
            }

            Vector3 last = r.from;
            int i0 = 0;
            // From the last kept point, the farthest raw point with a clear sweep is kept. If none
            // is clear, the next point is kept, so the loop always advances.
            while (i0 < raw.Count)
            {
                int j = i0;
                for (int t = raw.Count - 1; t > i0; t--)
                {
                    if (Clear(last, raw[t], r.scale))
                    {
                        j = t;
                        break;
                    }
                }
                outl.Add(raw[j]);
                last = raw[j];
                i0 = j + 1;
            }
            return outl;
        }

        /// <summary>
        /// x goes in the high 32 bits and z in the low 32 as unsigned. The uint cast stops a
        /// negative z from sign-extending over x.
        /// </summary>
        internal static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        private static bool GridFree(int x, int z, float nearY, out Vector3 g, ref Ctx ctx)
        {
            long k = Key(x, z);
            if (ctx.free.TryGetValue(k, out g))
            {
                return true;
            }
            if (ctx.blocked.Contains(k))
            {
                return false;
            }
            Vector3 world = new Vector3(ctx.from.x + x * ctx.cell, nearY, ctx.from.z + z * ctx.cell);
            // The ground probe starts step + Rad above the current height, so a floor up to one
            // step higher can still be found.
            g = Combat.Ground(world + Vector3.up * (ctx.step + Rad));
            // Cells whose ground lies more than 6 below the current height are treated as blocked,
            // like occupied ones.
            if (g.y < nearY - 6f || !Free(g, ctx.scale))
            {
                ctx.blocked.Add(k);
                return false;
            }
            ctx.free[k] = g;
            return true;
        }
    }
}
