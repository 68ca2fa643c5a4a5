/*
 * Turns impacts into surface damage and debris. Hit first merges older crack marks near the point,
 * then asks Shatter whether the struck collider broke. On a break it drops marks inside the broken
 * volume, shakes the screen, may crater the ground below, and stops. Otherwise it builds a crack
 * object through RealCrack (sized by FaceReach), and adds chips, dust, sound and a push on loose
 * rigidbodies. Chunk and ChunkBox throw physics debris that shares six cached rock meshes and
 * per-colour materials. The static marks and chunks lists are trimmed oldest-first and emptied by
 * ClearAll.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    /// Surface damage from hits: a carved crack dent on the struck face,
    /// or a full break handed off to Shatter, plus loose rock chunks and
    /// rubble pieces thrown by impacts.
    public static class Cracks
    {
        /// <summary>
        /// Caps on the tracked lists; when one is exceeded, entries at index 0, the oldest, are
        /// destroyed first.
        /// </summary>
        const int MaxMarks = 60, MaxChunks = 90;
        /// <summary>
        /// Crack roots created by Hit; entries can already be destroyed by FadeAway, so every loop
        /// tests them before use.
        /// </summary>
        static readonly List<GameObject> marks = new List<GameObject>();
        static readonly List<GameObject> chunks = new List<GameObject>();
        /// <summary>
        /// Built lazily by ChunkMesh on first request.
        /// </summary>
        static Mesh[] chunkMeshes;
        /// <summary>
        /// Keyed by the packed quantised colour computed in ChunkMat.
        /// </summary>
        static readonly Dictionary<int, Material> chunkMats = new Dictionary<int, Material>();

        /// <summary>
        /// Destroys every tracked mark and chunk still alive, empties both lists, then has Shatter
        /// restore what it broke.
        /// </summary>
        public static void ClearAll()
        {
            foreach (var m in marks) if (m) Object.Destroy(m);
            foreach (var c in chunks) if (c) Object.Destroy(c);
            marks.Clear(); chunks.Clear();
            Shatter.RestoreAll();
        }

        public static void Hit(Collider c, Vector3 point, Vector3 normal, float size, Vector3 dir)
        {
            // A near-zero normal is replaced by the reverse of the travel direction, so the crack
            // faces back toward the hitter.
            if (normal.sqrMagnitude < .01f) normal = -dir;
            normal.Normalize();
            // Example: size 2 gives 1.1; size 0.2 gives 0.11, clamped up to 0.3; size 6 gives 3.3,
            // clamped down to 2.4.
            float r = Mathf.Clamp(size * .55f, .3f, 2.4f);

            // A new hit on top of an older crack replaces it and grows.
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                var old = marks[i];
                if (!old) { marks.RemoveAt(i); continue; }
                // The threshold is (r/2)², so a mark within half the radius is replaced. Each
                // merge grows r by 25% up to 2.8, and later marks are then tested against the
                // larger radius; for example r=1 merges within 0.5 and becomes 1.25.
                if ((old.transform.position - point).sqrMagnitude < r * r * .25f)
                {
                    Object.Destroy(old);
                    marks.RemoveAt(i);
                    r = Mathf.Min(r * 1.25f, 2.8f);
                }
            }

            // Colour is sampled before Shatter.Hit, which may alter or remove the struck surface.
            var colour = GroundColor.Sample(point, normal, r);
            var result = Shatter.Hit(c, point, normal, dir, size, out var spot);

            // On a break, spot holds the bounds of the broken mass, filled in by Shatter.Hit.
            if (result == Shatter.Result.Broke)
            {
                // Every fracture on the old surface dies with it.
                spot.Expand(.5f);
                // Bounds.Expand adds 0.5 to the size, so marks up to 0.25 outside the broken box
                // are also removed, along with any already destroyed.
                for (int i = marks.Count - 1; i >= 0; i--)
                    if (!marks[i] || spot.Contains(marks[i].transform.position))
                    {
                        if (marks[i]) Object.Destroy(marks[i]);
                        marks.RemoveAt(i);
                    }
                // Shake strength is size*1.5 clamped to 1..5. The ground crater follows only for
                // steep downward hits (dir.y below -0.45) above size 0.8, cast from just above the
                // spot centre.
                ScreenFx.Shake(point, Mathf.Clamp(size * 1.5f, 1f, 5f));
                // Punched down through the broken mass: mark the ground below.
                if (dir.y < -.45f && size > .8f &&
                    Combat.StaticCast(spot.center + Vector3.up * .3f, Vector3.down, spot.extents.y + 4f, out var up, 0f) &&
                    CraterSurface.Classify(up.point, up.normal, out _, out _, out _) == CraterSurface.Kind.Ground)
                    Craters.Spawn(up.point, up.normal, Mathf.Clamp(size * .6f, .6f, 2.2f), true, true, 80f, false, 0f);
                // A break skips the crack mark, chips, dust, sound and the rigidbody push.
                return;
            }

            // Cracked results become a shallow plate crack. Any other result that is not Broke
            // gets a dented crack.
            bool plate = result == Shatter.Result.Cracked;

            // Root for the crack geometry; RealCrack builds its pieces in this object's frame.
            var fgo = new GameObject("JJK_Crack");
            fgo.transform.position = point;
            // Local up is mapped onto the normal, with a random spin about it so repeated hits do
            // not show the same outline orientation.
            fgo.transform.rotation = Quaternion.AngleAxis(Random.Range(0f, 360f), normal) *
                                     Quaternion.FromToRotation(Vector3.up, normal);

            var insides = new List<GameObject>();
            // Plate cracks cap the radius at 0.7 and skip the dent. When RealCrack builds nothing,
            // the root is turned to look into the surface, and it is still tracked and faded.
            if (!RealCrack(fgo.transform, c, point, normal, size, plate ? Mathf.Min(r, .7f) : r, colour,
                           insides, dent: !plate))
                fgo.transform.rotation = Quaternion.LookRotation(-normal);

            // Inner geometry gets a separate layer from CraterHole after the root's layer is set.
            FxUtil.SetLayer(fgo);
            foreach (var g in insides) CraterHole.SetInsideLayer(g);

            // The mark is destroyed after 70 seconds, leaving a dead reference that the next Hit
            // prunes.
            fgo.AddComponent<FadeAway>().life = 70f;
            marks.Add(fgo);
            while (marks.Count > MaxMarks)
            {
                GameObject f = marks[0]; marks.RemoveAt(0);
                if (f) Object.Destroy(f);
            }

            // Chips fly only for dented cracks, not plates.
            if (!plate) Shatter.Chips(c, point, normal, dir, size, 1f);

            // Plate dust scale is size*0.35 within 0.2..0.5. The burst is tilted to the normal,
            // and its scale follows the possibly merged radius r.
            if (plate) FxLib.Spawn("break_dust", point + normal * .05f, Quaternion.identity, Mathf.Clamp(size * .35f, .2f, .5f));
            else FxLib.Spawn("crater_burst", point + normal * .05f, Quaternion.FromToRotation(Vector3.up, normal), Mathf.Clamp(r * .35f, .2f, 1f));

            // Only free, non-kinematic bodies that are not part of a Unit are pushed. The impulse
            // is size*350 along dir, so size 1 gives 350.
            var rb = c ? c.attachedRigidbody : null;
            if (rb && !rb.isKinematic && !rb.GetComponentInParent<Unit>())
                rb.AddForceAtPosition(dir.normalized * size * 350f, point, ForceMode.Impulse);

            // Whether any variant exists is checked on the first name only. Random.Range(0, 4)
            // with int bounds picks one of four variants, 0 to 3.
            if (Sfx.Has("wall_crack_0")) Sfx.Play("wall_crack_" + Random.Range(0, 4), point, .9f, Random.Range(.92f, 1.08f), 6f, 140f, false, null, .75f, .03f);
            else Sfx.Impact(point, size * .7f);
        }

        /// One hole carved into the face: a jagged outline, with a dented
        /// basin when the face is flat enough around the hit to hold it.
        static bool RealCrack(Transform frame, Collider c, Vector3 point, Vector3 normal, float size, float r,
                              Color colour, List<GameObject> insides, bool dent = true)
        {
            // A false return tells Hit that no crack geometry exists, so it reorients the root.
            if (!CraterHole.Available) return false;
            // One System.Random seeded from Unity's generator drives every shape choice for this
            // crack.
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            float Rnd(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            // The dent may only go as deep as the flat face around the hit allows.
            float reach = FaceReach(c, point, normal, Mathf.Max(.5f, r * 1.2f));
            // Example: size 2 gives 0.34. If reach is 0.4, depth becomes min(0.34, 0.2) = 0.2.
            // Below 0.05 the dent is dropped and depth is held at 0.05 for the crevice maths.
            float depth = Mathf.Min(Mathf.Clamp(.1f + size * .12f, .12f, .55f), reach * .5f);
            if (depth < .05f) { dent = false; depth = .05f; }
            // Sun direction in frame-local space, as CraterHole expects for shading.
            var light = frame.InverseTransformDirection(Craters.SunDir);

            // One hole per hit: the outline is the whole crack.
            CraterHole.Outline rimW = new CraterHole.Outline(r, rng);
            if (dent)
            {
                // The basin uses half the allowed depth.
                var in0 = CraterHole.Build(frame, rimW, depth * .5f, colour, light, rng, false, true);
                if (in0) insides.Add(in0);
            }
            // Radiating hairline crevices; currently none are drawn.
            int cranny = 0;
            // Crevice width grows with size; size 2 gives 0.034, within 0.014..0.05.
            float melt = Mathf.Clamp(.012f + size * .011f, .014f, .05f);
            float baseH = Rnd(0f, 6.28f);
            for (int b = 0; b < cranny; b++)
            {
                // Crevices are spread evenly around the circle from a random base heading, each
                // jittered by up to 0.35 rad.
                float h = baseH + b * Mathf.PI * 2 / cranny + Rnd(-.35f, .35f);
                float len = r * Rnd(.7f, 1.25f) + depth;
                // A dented crevice starts at 80% of the rim radius in its heading; otherwise it
                // starts near the centre, at depth*0.2.
                var path = CrackPath(new Vector3(Mathf.Cos(h), 0f, Mathf.Sin(h)) * (dent ? rimW.At(h) * .8f : depth * .2f), h, len, rng);
                float w = melt * Rnd(.75f, 1.15f);
                var go = CraterHole.Crevice(frame, path, w, .004f, w * Rnd(1.8f, 2.6f), colour, light, .2f, true, true);
                if (go) insides.Add(go);

                // Occasional side branch off the middle of the crevice.
                if (path.Count > 4 && rng.NextDouble() < .45)
                {
                    // The branch starts at the crevice's middle point and turns 0.5 to 0.9 rad to
                    // either side.
                    var fork = path[path.Count / 2];
                    float f = h + (rng.NextDouble() < .5 ? -1f : 1f) * Rnd(.5f, .9f);
                    var branch = CrackPath(fork, f, len * Rnd(.3f, .5f), rng);
                    var bgo = CraterHole.Crevice(frame, branch, w * .6f, .003f, w * 1.5f, colour, light, .2f, true, true);
                    if (bgo) insides.Add(bgo);
                }
            }
            return true;
        }

        /// Jagged meandering path: heading wander plus a slow pull back
        /// toward `heading`, so the crack wanders without spiralling.
        static List<Vector3> CrackPath(Vector3 start, float heading, float len, System.Random rng)
        {
            float Rnd(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            var path = new List<Vector3> { start };
            var p = start; float ang = heading;
            // Step length is len/7 clamped to 0.025..0.11. For example, len 0.7 takes about seven
            // 0.1 steps, and len 2 about nineteen 0.11 steps; each step adds one point after the
            // start.
            float seg = Mathf.Clamp(len / 7f, .025f, .11f);
            for (float t = 0; t < len; t += seg)
            {
                // A random turn of up to ±0.5 rad is followed by a 35% pull back to the heading.
                // LerpAngle works in degrees and handles wrap-around.
                ang += Rnd(-.5f, .5f);
                ang = Mathf.LerpAngle(ang * Mathf.Rad2Deg, heading * Mathf.Rad2Deg, .35f) * Mathf.Deg2Rad;
                // Each step's length is jittered between 75% and 120% of seg.
                p += new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * seg * Rnd(.75f, 1.2f);
                path.Add(p);
            }
            return path;
        }

        /// How far from the hit the hit's own face stays flat: 8 directions
        /// in its plane, each stepping out until a ray misses the collider,
        /// meets a steep normal or steps too far in or out of the plane.
        static float FaceReach(Collider c, Vector3 point, Vector3 normal, float max)
        {
            // Without a collider nothing limits the face, so the full max is returned.
            if (!c) return max;
            // Up is crossed with the normal unless the normal is near vertical, where right is
            // used to avoid a zero-length cross product.
            var across = Vector3.Cross(normal, Mathf.Abs(normal.y) < .9f ? Vector3.up : Vector3.right).normalized;
            float best = max;
            for (int d = 0; d < 8; d++)
            {
                var dir = Quaternion.AngleAxis(d * 45f, normal) * across;
                // Starts at half the first step, so a direction that fails immediately still gives
                // a small non-zero reach; with max 0.6, steps run 0.1..0.6 and reach starts at
                // 0.05.
                float reach = max / 12f;
                for (int k = 1; k <= 6; k++)
                {
                    float dist = max * k / 6f;
                    var q = point + dir * dist;
                    // Probes cast from 0.5 above the plane over 1.2 units. They stop at a miss, at
                    // a normal tilted past about 57 degrees (dot below 0.55), or at an offset from
                    // the plane beyond 0.12 plus a quarter of the distance.
                    if (!c.Raycast(new Ray(q + normal * .5f, -normal), out var h, 1.2f) ||
                        Vector3.Dot(h.normal, normal) < .55f ||
                        Mathf.Abs(Vector3.Dot(h.point - point, normal)) > .12f + dist * .25f)
                        break;
                    reach = dist;
                }
                // The narrowest direction wins, so one nearby edge limits the whole dent.
                best = Mathf.Min(best, reach);
            }
            return best;
        }

        /// Decal patch laid over the surface under `point`: a 7x7 grid
        /// whose vertices ray-cast along -normal into `c` and sit just
        /// above what they hit; vertices that miss go transparent.
        static void SurfaceDecal(Transform parent, Collider c, Vector3 point, Vector3 normal,
                                 float radius, string tex, Color tint, int order)
        {
            const int SubN = 6; // 6 -> 7x7 = 49 verts
            const int Vtx = (SubN + 1) * (SubN + 1);
            var v = new Vector3[Vtx];
            var uv = new Vector2[Vtx];
            var col = new Color[Vtx];
            var tris = new List<int>();
            var across = Vector3.Cross(normal, Mathf.Abs(normal.y) < .9f ? Vector3.up : Vector3.right).normalized;
            var along = Vector3.Cross(normal, across);
            // A random angle rotates the grid within the plane so repeated decals do not line up.
            float a = Random.Range(0f, 2 * Mathf.PI);
            float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
            // Fixed lift over the surface plus a little per layer.
            float lift = .012f + order * .006f;
            for (int j = 0; j <= SubN; j++)
                for (int i = 0; i <= SubN; i++)
                {
                    // Grid coordinates run from -1 to 1 and are then scaled by radius, so the
                    // patch spans 2*radius across.
                    float x = i / (float)SubN * 2 - 1, y = j / (float)SubN * 2 - 1;
                    var local = (across * (x * ca - y * sa) + along * (x * sa + y * ca)) * radius;
                    var q = point + local;
                    RaycastHit h = default; bool hit = c && c.Raycast(new Ray(q + normal * .5f, -normal), out h, 1.2f);
                    // Hit vertices follow the real surface normal; missed ones stay on the hit
                    // plane.
                    if (hit) q = h.point + h.normal * lift;
                    else q += normal * lift;
                    int vi = j * (SubN + 1) + i;
                    // Local, so the parent's transform carries it.
                    v[vi] = parent.InverseTransformPoint(q);
                    uv[vi] = new Vector2(x * .5f + .5f, y * .5f + .5f);
                    // Hit vertices carry white so the tint reads raw;
                    // missed vertices go transparent.
                    col[vi] = hit ? Color.white : new Color(1f, 1f, 1f, 0f);
                }
            for (int j = 0; j < SubN; j++)
                for (int i = 0; i < SubN; i++)
                {
                    int vi0 = j * (SubN + 1) + i;
                    int vi1 = vi0 + 1;
                    // Cell corners: vi2 is the vertex one row up from vi0.
                    int vi2 = vi0 + SubN + 1;
                    int vi3 = vi2 + 1;
                    // Two triangles per cell, 36 cells in all, give 72 triangles.
                    tris.Add(vi0); tris.Add(vi2); tris.Add(vi1);
                    tris.Add(vi1); tris.Add(vi2); tris.Add(vi3);
                }
            var mesh = new Mesh { name = "JJK_crack" };
            mesh.vertices = v;
            mesh.uv = uv;
            mesh.colors = col;
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            var go = new GameObject(tex);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = FxMat.Get(tex, Blend.Alpha, tint, true, -398 + order, false);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.AddComponent<Craters.MeshOwner>().mesh = mesh;
        }

        static Mesh ChunkMesh(int i)
        {
            // The fixed seed 7 yields the same six shapes every run. Callers' indices wrap modulo
            // 6.
            if (chunkMeshes == null)
            {
                chunkMeshes = new Mesh[6];
                var bake = new System.Random(7); // always the same six
                for (int k = 0; k < chunkMeshes.Length; k++) chunkMeshes[k] = Rock(bake);
            }
            return chunkMeshes[i % chunkMeshes.Length];
        }

        /// Faceted 8-corner fragment around (0,0,0): a randomly displaced
        /// box, low-poly and flat-shaded.
        static Mesh Rock(System.Random rng)
        {
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            var p = new Vector3[8];
            // Bits 0, 1 and 2 of the index pick the corner's x, y and z sign. y is scaled by
            // 0.5..0.9 against 0.6..1 for x and z, so fragments come out flatter.
            for (int i = 0; i < 8; i++)
                p[i] = new Vector3(((i & 1) == 0 ? -.5f : .5f) * R(.6f, 1f),
                                   ((i & 2) == 0 ? -.5f : .5f) * R(.5f, .9f),
                                   ((i & 4) == 0 ? -.5f : .5f) * R(.6f, 1f));
            var v = new List<Vector3>(); var t = new List<int>();
            // Each face adds its own four vertices and splits into triangles (o,o+1,o+2) and
            // (o,o+2,o+3). Unshared vertices make RecalculateNormals give flat facets.
            void F(int a, int b, int c, int d)
            {
                int o = v.Count;
                v.Add(p[a]); v.Add(p[b]); v.Add(p[c]); v.Add(p[d]);
                t.Add(o); t.Add(o + 1); t.Add(o + 2); t.Add(o);
                t.Add(o + 2); t.Add(o + 3);
            }
            F(0, 2, 3, 1); F(4, 5, 7, 6);
            F(0, 4, 6, 2); F(1, 3, 7, 5); F(2, 6, 7, 3); F(0, 1, 5, 4);
            var m = new Mesh { name = "JJK_chunk" };
            m.SetVertices(v); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            Object.DontDestroyOnLoad(m);
            return m;
        }

        // One lit material per (quantised) colour, slightly darker than
        // the sampled surface colour.
        static Material ChunkMat(Color c)
        {
            // Each channel is rounded to 0..20, which fits in 5 bits, and packed into its own
            // field; grey 0.5 gives 10<<10 | 10<<5 | 10. Alpha is ignored.
            int k = Mathf.RoundToInt(c.r * 20) << 10 | Mathf.RoundToInt(c.g * 20) << 5 | Mathf.RoundToInt(c.b * 20);
            // A cached material that has been destroyed is rebuilt and replaces the entry.
            if (chunkMats.TryGetValue(k, out var m) && m) return m;
            m = FxMat.Lit(new Color(c.r * .9f, c.g * .9f, c.b * .9f, 1f), null, .05f);
            chunkMats[k] = m;
            return m;
        }

        public static GameObject Chunk(Vector3 p, Vector3 vel, float size, Color colour)
        {
            var go = new GameObject("JJK_chunk");
            go.layer = 20;
            go.transform.position = p;
            go.transform.rotation = Random.rotation;
            // Scale varies from 80% to 125% of size, so the collider and mass do not exactly match
            // each other.
            go.transform.localScale = Vector3.one * size * Random.Range(.8f, 1.25f);
            go.AddComponent<MeshFilter>().sharedMesh = ChunkMesh(Random.Range(0, 6));
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = ChunkMat(colour);
            mr.shadowCastingMode = ShadowCastingMode.On; // a floor shadow grounds it
            // Slightly smaller than the displayed shard so it rests on its edges.
            go.AddComponent<BoxCollider>().size = Vector3.one * .85f;
            var rb = go.AddComponent<Rigidbody>();
            // Mass goes with volume: size 0.1 gives 2.4, and size 0.05 gives 0.3. The result is
            // clamped to 0.2..40.
            rb.mass = Mathf.Clamp(size * size * size * 2400f, .2f, 40f);
            rb.drag = .15f; rb.angularDrag = .6f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.velocity = vel;
            rb.angularVelocity = Random.insideUnitSphere * 9f;
            // The piece lingers 10 to 14 seconds before ChunkLife sinks it.
            go.AddComponent<ChunkLife>().life = Random.Range(10f, 14f);
            // Shares the MaxChunks cap with ChunkBox pieces, so heavy rubble can push out small
            // chunks and the reverse.
            chunks.Add(go);
            while (chunks.Count > MaxChunks)
            {
                GameObject f = chunks[0]; chunks.RemoveAt(0);
                if (f) Object.Destroy(f);
            }
            return go;
        }

        /// Big rubble piece with the given scale, lying roughly flat.
        public static void ChunkBox(Vector3 p, Vector3 vel, Vector3 size, Color colour)
        {
            var go = new GameObject("JJK_piece");
            go.layer = 20;
            go.transform.position = p;
            // Tilt stays within ±12 degrees on x and z, with any yaw, so the piece lands lying
            // roughly flat.
            go.transform.rotation = Quaternion.Euler(Random.Range(-12f, 12f), Random.Range(0f, 360f), Random.Range(-12f, 12f));
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = ChunkMesh(Random.Range(0, 6));
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = ChunkMat(colour);
            mr.shadowCastingMode = ShadowCastingMode.On;
            go.AddComponent<BoxCollider>().size = Vector3.one * .85f;
            var rb = go.AddComponent<Rigidbody>();
            // Mass is volume*1800 within 0.3..60; a 1 x 0.5 x 1 piece gives 900, clamped to 60.
            rb.mass = Mathf.Clamp(size.x * size.y * size.z * 1800f, .3f, 60f);
            rb.drag = .1f; rb.angularDrag = .5f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.velocity = vel;
            rb.angularVelocity = Random.insideUnitSphere * 5f;
            // Rubble lingers longer than small chunks.
            go.AddComponent<ChunkLife>().life = Random.Range(16f, 22f);
            chunks.Add(go);
            while (chunks.Count > MaxChunks)
            {
                GameObject f = chunks[0]; chunks.RemoveAt(0);
                if (f) Object.Destroy(f);
            }
        }

        /// Debris clacks on its first hard impacts, then after `life`
        /// seconds stops colliding, sinks and is removed.
        class ChunkLife : MonoBehaviour
        {
            /// <summary>
            /// Seconds before the piece stops colliding and starts sinking; set by the spawner.
            /// </summary>
            public float life;
            float t; int clacks; float lastClack;
            void OnCollisionEnter(Collision col)
            {
                // A clack plays at most twice per piece, at least 0.2 s apart, and only at a
                // relative speed of 2.5 or more.
                if (clacks >= 2 || Time.time - lastClack < .2f || col.relativeVelocity.magnitude < 2.5f) return;
                clacks++;
                lastClack = Time.time;
                if (Sfx.Has("debris_hit_0")) Sfx.Play("debris_hit_" + Random.Range(0, 6), transform.position, .35f, Random.Range(.9f, 1.15f), 4f, 60f, false, null, .75f, .04f);
            }
            void Update()
            {
                // After life, the body turns kinematic with its collider off, sinks at 0.25 units
                // per second, and is destroyed two seconds later, about 0.5 units down.
                t += Time.deltaTime;
                if (t < life) return;
                var rb = GetComponent<Rigidbody>();
                if (rb && !rb.isKinematic)
                {
                    rb.isKinematic = true;
                    var col = GetComponent<Collider>();
                    if (col) col.enabled = false; // stops colliding once it settles
                }
                transform.position += Vector3.down * .25f * Time.deltaTime;
                if (t > life + 2f) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Destroys its object once life seconds have passed; Hit uses 70.
        /// </summary>
        class FadeAway : MonoBehaviour
        {
            public float life;
            float t;
            void Update()
            {
                t += Time.deltaTime;
                if (t > life) Destroy(gameObject);
            }
        }
    }
}
