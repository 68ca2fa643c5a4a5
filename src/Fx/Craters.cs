using System;
using System.Collections.Generic;
using UnityEngine;
using NR.Abilities;

namespace NR.Fx
{
    // Ground craters: one per confirmed ground impact, made of a bowl, a ring of
    // debris slabs, dust, wind gusts and, when asked for, a scorch mark and glow.
    public static class Craters
    {
        private const int MaxCraters = 40;
        private const int MaxMarks = 90;
        private static GameObject root;
        private static Material slabMat;
        static readonly List<GameObject> craters = new List<GameObject>();
        static readonly List<GameObject> marks = new List<GameObject>();

        // Outline and depth of the bowl built by the last Spawn (null when none was built).
        public static CraterHole.Outline LastOutline;
        public static float LastHoleDepth;

        // Depth of the bowl as a fraction of its radius, used when Spawn gets no
        // depth ratio of its own.
        public static float DepthRatio = 0.36f;

        static Transform Root
        {
            get
            {
                // Built lazily. The lists are cleared whenever the root has to be made again,
                // because the old entries would point at children of a root that is gone.
                if (root != null) return root.transform;
                root = new GameObject("JJK_Craters");
                root.AddComponent<Keeper>();
                craters.Clear();
                marks.Clear();
                return root.transform;
            }
        }


        // Clears with battles: the arena is rebuilt each battle so these belong to it.
        class Keeper : MonoBehaviour
        {
            bool wasBattle;
            void Update()
            {
                bool battle = NRAbility.InBattle;
                // Clears only on the frame a battle ends, from true to false. The first frame
                // after the keeper is created counts as "not in battle before", so nothing is
                // cleared then.
                if (wasBattle && !battle) { ClearAll(); Gore.ClearAll(); }
                wasBattle = battle;
            }
        }

        public static void ClearAll()
        {
            Cracks.ClearAll();
            NrCrater.ClearAll();
            CraterKinds.ClearAll();
            CraterUnion.ClearAll();
            foreach (var go in craters) if (go) UnityEngine.Object.Destroy(go);
            foreach (var go in marks) if (go) UnityEngine.Object.Destroy(go);
            craters.Clear();
            marks.Clear();
        }

        class CraterInfo : MonoBehaviour { public float radius; }

        // The mesh is a resource the OBJECT owns: it is destroyed together with the
        // object that shows it.
        public class MeshOwner : MonoBehaviour
        {
            public Mesh mesh;
            /// <summary>
            /// The mesh is created per object, so the object frees it when it goes; otherwise every
            /// crater would leave a mesh behind.
            /// </summary>
            void OnDestroy() { if (mesh) UnityEngine.Object.Destroy(mesh); }
        }

        internal static Material SlabMat
        {
            get
            {
                if (slabMat != null) return slabMat;
                slabMat = new Material(Shader.Find("Particles/Standard Unlit")) { name = "JJK_slab" };
                FxMat.Setup(slabMat, Blend.Opaque, false, 0);
                slabMat.SetColor("_Color", Color.white);
                // The slab material is shared by every crater and kept across scene loads.
                // ClearAll never destroys it.
                UnityEngine.Object.DontDestroyOnLoad(slabMat);
                return slabMat;
            }
        }

        // One entry point per ground-crater shape.
        public static GameObject Make(CraterKind kind, Vector3 pos, float radius,
                                      float power = 1f, Vector3 dir = default)
        {
            switch (kind)
            {
                case CraterKind.Pit:       return NrCrater.Spawn(pos, radius, power);
                case CraterKind.Giant:     return MdCrater.Spawn(pos, radius, power, false);
                case CraterKind.Lava:      return MdCrater.Spawn(pos, radius, power, true);
                case CraterKind.Erase:     MdErase.Spawn(pos, radius); return null;
                case CraterKind.Fragments: return CraterKinds.Fragments(pos, radius, power, dir);
                case CraterKind.Gouge:     return CraterKinds.Gouge(pos, radius, power, dir);
                case CraterKind.ShockRing: return CraterKinds.ShockRing(pos, radius, power);
                default:                   // Crater
                {
                    Vector3 n;
                    Vector3 p = Combat.Ground(pos + Vector3.up * 0.5f, out n);
                    return Spawn(p, n, radius);
                }
            }
        }

        // A confirmed impact, any shape: FRAGMENTS if a heavy move comes straight
        // down, a GOUGE if a fast one drags along the ground, CRATER otherwise.
        // Objects get cracks instead; surfaces the classifier rejects get nothing.
        public static void Impact(Vector3 point, Vector3 normal, float size, float speed,
                                  Vector3 dir = default)
        {
            CraterSurface.Kind kind = CraterSurface.Classify(point, normal,
                out Collider col, out Vector3 p2, out Vector3 n2);
            if (kind == CraterSurface.Kind.None) return;
            if (kind == CraterSurface.Kind.Object)
            {
                // Without a usable direction, the crack is driven straight into the surface along
                // the normal.
                Cracks.Hit(col, p2, n2, size, dir.sqrMagnitude > 0.0001f ? dir : -n2);
                ScreenFx.Shake(p2, Mathf.Clamp(size * 1.5f, 1f, 6f));
                return;
            }
            // The value is the cosine between the move and the inward normal. It is 1 when no
            // direction is given, so a bare impact counts as straight down.
            float flat = dir.sqrMagnitude > 0.0001f
                ? Vector3.Dot(dir.normalized, -n2) : 1f;       // +1 straight down .. 0 sideways
            // Fragments need size at least 1.1 and a steep move (cos above 0.55, about 57° from
            // the surface or steeper). Gouges need size at least 0.9, a shallow move (cos below
            // 0.35) and speed above 12.
            if (size >= 1.1f && flat > 0.55f)
                CraterKinds.Fragments(p2, size * 1.15f,
                    Mathf.Clamp(speed / 14f, 0.7f, 2.5f), dir);
            else if (size >= 0.9f && flat < 0.35f && speed > 12f)
                CraterKinds.Gouge(p2, size, Mathf.Clamp(speed / 16f, 0.7f, 2f), dir);
            else
                Spawn(p2, n2, size);
            Sfx.Impact(p2, size);
            ScreenFx.Shake(p2, Mathf.Clamp(size * 2.2f, 1.5f, 9f));
        }

        // Create a crater of the given radius on the ground at `point`.
        public static GameObject Spawn(Vector3 point, Vector3 normal, float radius,
                                       bool slabs = true, bool dust = true,
                                       float life = 80f, bool scorch = false,
                                       float depthRatio = 0f)
        {
            // Cleared first, so an early return (no surface, an object, or an existing crater
            // kept) also reports that no bowl was built.
            LastOutline = null;
            try { Corpses.Blast(point, radius * 2.2f, 5f + radius * 3f,
                null, radius >= 1.6f); }
            catch (Exception ex) { NRPlugin.Log.LogWarning("corpses: " + ex.Message); }
            // The clamp runs after Corpses.Blast, so the blast uses the radius as given. Only the
            // crater itself is held to the range 0.5 to 16.
            radius = Mathf.Clamp(radius, 0.5f, 16f);
            // A zero or near-zero normal cannot be normalized, so it falls back to straight up
            // before the classifier sees it.
            if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
            normal.Normalize();

            // One classifier decides the surface AND hands back a sane point/normal:
            // ground gets the crater, objects get a crack.
            CraterSurface.Kind kind = CraterSurface.Classify(point, normal,
                out Collider hitCol, out Vector3 p2, out Vector3 n2);
            if (kind == CraterSurface.Kind.None) return null;
            if (kind == CraterSurface.Kind.Object)
            {
                Cracks.Hit(hitCol, p2, n2, radius, -n2);
                return null;
            }
            // From here on, the classifier's corrected point and normal replace the caller's.
            point = p2; normal = n2;

            // One crater per spot is enough: a crater at least as big already there
            // is kept (only dusted again), a smaller one is removed and replaced.
            for (int oi = craters.Count - 1; oi >= 0; oi--)
            {
                var old = craters[oi];
                // Destroyed craters leave null entries behind; the walk runs from the end so
                // RemoveAt never shifts an entry that is still to be checked.
                if (!old) { craters.RemoveAt(oi); continue; }
                float dist = (old.transform.position - point).magnitude;
                var info = old.GetComponent<CraterInfo>();
                // Two craters count as the same spot when their centres are closer than 0.55 of
                // the larger radius. With an old radius of 4 and a new one of 2, that means closer
                // than 2.2.
                if (info && dist < Mathf.Max(info.radius, radius) * 0.55f)
                {
                    // The new crater only replaces the old one when it is more than 15% bigger.
                    // Against a radius of 4, a new radius up to 4.6 keeps the old crater, and 4.7
                    // replaces it.
                    if (radius <= info.radius * 1.15f)
                    {
                        if (dust) Dust(point, normal, radius);
                        return old;
                    }
                    craters.RemoveAt(oi);
                    UnityEngine.Object.Destroy(old);
                }
            }

            Color soil = GroundColor.Sample(point, normal, radius);
            // Seeded by the spot, so the same impact always gives the same shape.
            var rnd = new System.Random((int)(point.x * 73f + point.z * 131f + radius * 977f));

            var go = new GameObject("JJK_Crater");
            go.transform.SetParent(Root, false);
            go.transform.position = point;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal) *
                                    Quaternion.AngleAxis((float)rnd.NextDouble() * 360f, Vector3.up);
            go.AddComponent<CraterInfo>().radius = radius;
            CraterRocks.Blast(point, radius * 2.2f, 3f + radius);

            if (scorch)
            {                                        // lingering fire scar under the slabs
                if (JAssets.Has("tex/scorch.png"))
                    Decal(go.transform, "scorch", "scorch.png",
                          new Color(1f, 1f, 1f, 0.9f), radius * 2.6f, 0, normal);
                if (JAssets.Has("tex/scorch_glow.png"))
                    FxFade.On(Decal(go.transform, "scorchglow", "scorch_glow.png",
                              new Color(2.2f, 1.2f, 0.5f, 1f), radius * 1.9f, 3,
                              normal, Blend.Additive), new Color(2.2f, 1.2f, 0.5f, 1f), 9f,
                              new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.25f, 0.75f),
                                                 new Keyframe(1f, 0f)));
            }

            GameObject holeObj = null;
            if (slabs)
            {
                float holeR = radius * 0.60f;
                Vector3 sunLocal = go.transform.InverseTransformDirection(SunDir);

                CraterHole.Outline outline = new CraterHole.Outline(holeR, rnd);
                // The default depth is radius × 0.60 × 0.36. A radius of 5 gives a bowl 3 wide
                // with a depth of 1.08.
                float holeDepth = holeR * (depthRatio > 0f ? depthRatio : DepthRatio);

                // The bowl. Its outline is kept in Craters.LastOutline for others to share.
                holeObj = CraterHole.Build(go.transform, outline, holeDepth,
                                           soil, sunLocal, rnd, scorch, true);
                // LastOutline is set only when slabs are built. With slabs off it stays null from
                // the reset at the top, and LastHoleDepth keeps its old value.
                LastOutline = outline;
                LastHoleDepth = holeDepth;

                // Debris slabs around the bowl, built on the same outline so the rim
                // and the slabs meet.
                var gaps = new List<CraterRings.Gap>();
                var stubs = new List<CraterUnion.Piece>();
                Mesh ringMesh = CraterRings.Build(outline, radius, soil, sunLocal, rnd, gaps, stubs);
                var so = new GameObject("slabs");
                so.transform.SetParent(go.transform, false);
                so.AddComponent<MeshFilter>().sharedMesh = ringMesh;
                var smr = so.AddComponent<MeshRenderer>();
                smr.sharedMaterial = SlabMat;
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                smr.receiveShadows = false;
                so.AddComponent<MeshOwner>().mesh = ringMesh;
                // The slab ring joins this crater's union of pieces.
                CraterUnion.AddRim(CraterUnion.Of(go.transform),
                    so.GetComponent<MeshFilter>(), stubs);
                // The slabs pop up out of the ground with a slight overshoot.
                var push = so.AddComponent<FxScale>();
                push.from = new Vector3(0.96f, 0.05f, 0.96f);
                push.to = Vector3.one;
                push.duration = 0.18f;
                push.curve = new AnimationCurve(new Keyframe(0f, 0f),
                    new Keyframe(0.55f, 1.18f), new Keyframe(1f, 1f));
                // Starts at the "from" scale so the first frame doesn't show the full-size ring
                // before FxScale runs.
                so.transform.localScale = push.from;

                if (dust) Wind(go.transform, normal, radius, gaps, rnd);

                // A fading light in the bowl, so a scorched crater glows.
                if (scorch)
                {
                    var beam = new GameObject("JJK_hole_light");
                    beam.transform.SetParent(go.transform, false);
                    beam.transform.localPosition = new Vector3(0f, -holeR * 0.3f, 0f);
                    FxLight.Add(beam, new Color(1f, 0.45f, 0.15f),
                        radius * 2.2f, peak: 2.2f, dur: 9f,
                        curve: new AnimationCurve(new Keyframe(0f, 1f),
                                                  new Keyframe(0.3f, 0.7f),
                                                  new Keyframe(1f, 0f)));
                }
            }
            else
            {
                // No slabs: a dark disc in the soil's shade still marks where it hit.
                Color rimGlow = CraterLook.Under(soil);
                rimGlow.a = 0.85f;
                Decal(go.transform, "pit", "glow_soft.png", rimGlow,
                      radius * 1.3f, 1, normal);
            }

            FxUtil.SetLayer(go);
            CraterHole.SetInsideLayer(holeObj);
            go.AddComponent<DecalLift>();
            // The crater is added to the list before the cap runs. If the list was already full,
            // the crater dropped is the oldest one, never this one.
            craters.Add(go);
            go.AddComponent<SinkAway>().life = life;

            // Keep the world readable: past the cap the oldest crater sinks away
            // at once, or is destroyed when it can't.
            while (craters.Count > MaxCraters)
            {
                // The list is in creation order, so index 0 is the oldest. A crater that is
                // already sinking gets life 0 again, which has no further effect.
                var oldest = craters[0];
                craters.RemoveAt(0);
                if (oldest)
                {
                    var age = oldest.GetComponent<SinkAway>();
                    // Setting life to 0 starts the sink on the next Update. SinkAway then destroys
                    // the object about 2.2 seconds later.
                    if (age) age.life = 0f;
                    else UnityEngine.Object.Destroy(oldest);
                }
            }

            // With slabs the dust comes from the bowl, so it is sized to 0.55 of the radius.
            // Without slabs it covers the full disc.
            if (dust) Dust(point, normal, slabs ? radius * 0.55f : radius);
            if (dust && slabs)
            {
                // Only the first clip is checked. Variants 1 and 2 (and 1 for wind) are assumed to
                // exist with it.
                if (Sfx.Has("crater_break_0"))
                    Sfx.Play("crater_break_" + rnd.Next(0, 3), point,
                        Mathf.Clamp(0.5f + radius * 0.12f, 0.5f, 1f),
                        1f, 8f, 220f, loop: false, follow: null, spatial: 0.75f,
                        minInterval: 0.03f);
                if (Sfx.Has("crater_wind_0"))
                    Sfx.Play("crater_wind_" + rnd.Next(0, 2), point,
                        0.6f, 1f, 6f, 160f, loop: false, follow: null, spatial: 0.75f,
                        minInterval: 0.03f);
            }
            return go;
        }

        // Follow-through wind: puffs run out along a few of the gaps between the
        // slabs, each tilted from the surface normal toward its own azimuth, and
        // two ground rings spread out from the crater.
        static void Wind(Transform crater, Vector3 normal, float radius,
                         List<CraterRings.Gap> gaps, System.Random rng)
        {
            // Gust size grows with the square root of the radius. A radius of 4 gives a factor of
            // 2, and a radius of 16 gives 4.
            float az = Mathf.Sqrt(radius);
            int fired = 0;
            // Wants 6 plus 2.5 per unit of radius, held to 6..16. A radius of 2 gives 11.
            int want = Mathf.Clamp(Mathf.RoundToInt(6f + radius * 2.5f), 6, 16);
            // Spread the gusts evenly over the gaps instead of one per gap.
            int step = Mathf.Max(1, gaps.Count / want);
            // The loop ends when the gaps run out or enough gusts have fired. fired counts each
            // gap visited.
            for (int i = 0; i < gaps.Count && fired < want; fired++)
            {
                var g = gaps[i];
                Vector3 lp = new Vector3(Mathf.Cos(g.angle) * g.radius, 0.05f,
                                         Mathf.Sin(g.angle) * g.radius);
                Vector3 azw = crater.TransformDirection(
                    new Vector3(Mathf.Cos(g.angle), 0f, Mathf.Sin(g.angle)));
                Vector3 drift = (normal + azw * 0.35f).normalized;
                WindGust.Spawn(crater.TransformPoint(lp), drift,
                               (0.35f + 0.25f * (float)rng.NextDouble()) * az,
                               (1f + 1.2f * (float)rng.NextDouble()) * az,
                               0.6f + 0.25f * (float)rng.NextDouble(),
                               0.12f * (float)rng.NextDouble());
                i += step;
            }
            // One slow low ring going out far, so the blast's end is visible.
            Vector3 w = crater.position;
            GroundRing.Spawn(w + normal * 0.08f, normal, radius * 1.1f, radius * 2.8f, 0.7f);
            GroundRing.Spawn(w + normal * radius * 0.45f, normal, radius * 0.6f, radius * 1.9f, 0.55f,
                             12f);
        }

        public static void Track(GameObject go, float radius)
        {
            if (!go) return;
            // Keeps the world position when reparenting under the root. A crater made elsewhere is
            // then counted toward the same cap.
            go.transform.SetParent(Root, true);
            var ci = go.GetComponent<CraterInfo>();
            if (!ci) ci = go.AddComponent<CraterInfo>();
            ci.radius = radius;
            craters.Add(go);
            while (craters.Count > MaxCraters)
            {
                var oldest = craters[0];
                craters.RemoveAt(0);
                if (oldest)
                {
                    var age = oldest.GetComponent<SinkAway>();
                    if (age) age.life = 0f;
                    else UnityEngine.Object.Destroy(oldest);
                }
            }
        }

        // Remove an existing crater where a bigger one is about to be cut over it.
        // True when there is room; false means the existing crater is just as big.
        public static bool MakeRoom(Vector3 point, float radius)
        {
            for (int i = craters.Count - 1; i >= 0; i--)
            {
                var go = craters[i];
                if (!go) { craters.RemoveAt(i); continue; }
                var ci = go.GetComponent<CraterInfo>();
                if (!ci) continue;
                float dist = (go.transform.position - point).magnitude;
                // The spot and size rules match the check in Spawn, so both agree on when a crater
                // stands in the way.
                if (dist >= Mathf.Max(ci.radius, radius) * 0.55f) continue;
                // Returns as soon as a big enough crater is found. Smaller ones removed earlier in
                // the walk stay removed.
                if (radius <= ci.radius * 1.15f) return false;
                craters.RemoveAt(i);
                UnityEngine.Object.Destroy(go);
            }
            return true;
        }

        // Stone + dust charge bursting out of a ground crater.
        public static void Dust(Vector3 point, Vector3 normal, float radius)
        {
            var rot = Quaternion.FromToRotation(Vector3.up, normal);
            // Half the radius, held to 0.4..5. A radius of 3 gives a scale of 1.5.
            float scale = Mathf.Clamp(radius / 2f, 0.4f, 5f);
            FxLib.Spawn("crater_burst", point + normal * 0.1f, rot, scale);
        }

        // A dragged groove: a flat strip laid along the ground from a to b, drawn
        // with the cut-mark texture when present, a dark streak otherwise.
        public static void Groove(Vector3 a, Vector3 b, float width = 0.35f,
                                  float life = 40f)
        {
            Vector3 flat = b - a;
            // Flattened, so the length and the across direction ignore height. The height comes
            // from the ground samples instead.
            flat.y = 0f;
            float length = flat.magnitude;
            if (length < 0.3f) return;
            flat /= length;
            // One segment per 2.5 units, 1..16. A 7-unit groove gets 3 segments and 4 vertex
            // pairs.
            int segs = Mathf.Clamp(Mathf.CeilToInt(length / 2.5f), 1, 16);
            var go = new GameObject("JJK_Groove");
            go.transform.SetParent(Root, false);
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            Vector3 across = Vector3.Cross(Vector3.up, flat) * width * 0.5f;
            for (int i = 0; i <= segs; i++)
            {
                float t = (float)i / segs;
                Vector3 cp = Vector3.Lerp(a, b, t);
                Vector3 n, gp = Combat.Ground(cp + Vector3.up * 1.2f, out n);
                // A ground hit more than 3 units away from the line (a ledge or nothing below) is
                // ignored, and the line point is used instead.
                if (Mathf.Abs(gp.y - cp.y) > 3f) gp = cp;
                gp += n * 0.035f;
                verts.Add(gp - across);
                verts.Add(gp + across);
                uvs.Add(new Vector2(t, 0f));
                uvs.Add(new Vector2(t, 1f));
                if (i < segs)
                {
                    int v = i * 2;
                    tris.Add(v); tris.Add(v + 2); tris.Add(v + 1);
                    tris.Add(v + 1); tris.Add(v + 2); tris.Add(v + 3);
                }
            }
            var mesh = new Mesh { name = "JJK_groove" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            string tex = JAssets.Has("tex/cut_mark.png") ? "cut_mark.png" : "streak.png";
            var mat = FxMat.Get(tex, Blend.Alpha, tex == "streak.png"
                ? (Color?)new Color(0.03f, 0.02f, 0.03f, 0.95f)
                : new Color(1f, 1f, 1f, 0.95f), true, -396);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.AddComponent<MeshOwner>().mesh = mesh;
            FxUtil.SetLayer(go);
            FxFade.On(go, mat.GetColor("_Color"), life,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.85f, 1f),
                    new Keyframe(1f, 0f)));
            // Lives slightly past the fade, so it is gone only after it is fully transparent.
            FxLife.On(go, life + 0.1f);
            marks.Add(go);
            // Grooves and scorches share one cap of 90. Past it the oldest is destroyed at once,
            // with no sinking.
            while (marks.Count > MaxMarks)
            {
                var oldest = marks[0];
                marks.RemoveAt(0);
                if (oldest) UnityEngine.Object.Destroy(oldest);
            }
        }

        // A trench laid down a path: craters (without dust) at even steps along it.
        // Points far off the ground (cliffs, void) are skipped.
        public static void Trench(Vector3 a, Vector3 b, float width)
        {
            Vector3 dir = b - a;
            dir.y = 0f;
            float length = dir.magnitude;
            if (length < 1f) return;
            dir /= length;
            // Steps are at least 2.2 apart and slightly wider than the trench. At most 24 steps
            // are taken, so at most 25 craters.
            float step = Mathf.Max(width * 1.05f, 2.2f);
            int n = Mathf.Clamp(Mathf.CeilToInt(length / step), 1, 24);
            for (int i = 0; i <= n; i++)
            {
                Vector3 point = a + dir * (length * i / n);
                Vector3 normal, ground = Combat.Ground(point + Vector3.up * 1.5f, out normal);
                if (Mathf.Abs(ground.y - point.y) > 6f) continue;
                // These craters use 0.62 of the width as their radius. Neighbouring spots usually
                // fall within the merge distance of Spawn, so some steps keep the earlier crater.
                Spawn(ground, normal, width * 0.62f, slabs: true, dust: false);
            }
        }

        public static void Scorch(Vector3 point, Vector3 normal, float radius, float life = 40f)
        {
            if (!JAssets.Has("tex/scorch.png")) return;
            var go = new GameObject("JJK_Scorch");
            go.transform.SetParent(Root, false);
            go.transform.position = point;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal) *
                                    Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up);
            Decal(go.transform, "scorch", "scorch.png", new Color(1f, 1f, 1f, 0.92f),
                  radius, 0, normal);
            if (JAssets.Has("tex/scorch_glow.png"))
                FxFade.On(Decal(go.transform, "glow", "scorch_glow.png",
                          new Color(2.2f, 1.2f, 0.5f, 1f), radius * 0.8f, 3, normal,
                          Blend.Additive),
                          new Color(2.2f, 1.2f, 0.5f, 1f), 8f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            FxUtil.SetLayer(go);
            go.AddComponent<DecalLift>();
            go.AddComponent<SinkAway>().life = life;
            marks.Add(go);
            while (marks.Count > MaxMarks)
            {
                var oldest = marks[0];
                marks.RemoveAt(0);
                if (oldest) UnityEngine.Object.Destroy(oldest);
            }
        }

        // A flat disc on the ground: a grid of 4x4..12x12 quads, each vertex
        // height-sampled against the surface, with a planar UV, so a round texture
        // stays round. Order layers stacked decals so they never z-fight.
        public static GameObject Decal(Transform parent, string name, string tex, Color tint,
                                       float radius, int order, Vector3 normal,
                                       Blend blend = Blend.Alpha)
        {
            // About 1.6 quads per unit of radius plus 3, held to 4..12 per side. A radius of 2
            // gives 6×6.
            int n = Mathf.Clamp(Mathf.RoundToInt(radius * 1.6f) + 3, 4, 12);
            var vs = new Vector3[(n + 1) * (n + 1)];
            var uv = new Vector2[(n + 1) * (n + 1)];
            var tris = new int[n * n * 6];
            // Each order lifts the decal another 0.012 above 0.03 and draws it later in the queue
            // (-400 + order). A stacked decal then sits above the one beneath it.
            float lift = 0.03f + order * 0.012f;
            for (int j = 0; j <= n; j++)
            {
                for (int i = 0; i <= n; i++)
                {
                    float x = (float)i / n * 2f - 1f;
                    float z = (float)j / n * 2f - 1f;
                    Vector3 lp = new Vector3(x * radius, 0f, z * radius);
                    Vector3 wp = parent.TransformPoint(lp);
                    // Each vertex casts down from 1.6 above along the normal, up to 4 units. A
                    // miss keeps the flat plane point.
                    if (Combat.StaticCast(wp + normal * 1.6f, -normal, 4f, out RaycastHit rh, 0f))
                        wp = rh.point;
                    wp += normal * lift;
                    int k = j * (n + 1) + i;
                    vs[k] = parent.InverseTransformPoint(wp);
                    uv[k] = new Vector2(x * 0.5f + 0.5f, z * 0.5f + 0.5f);
                }
            }
            int t = 0;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int a0 = j * (n + 1) + i, b0 = a0 + 1, c0 = a0 + n + 1, d0 = c0 + 1;
                    tris[t++] = a0; tris[t++] = c0; tris[t++] = b0;
                    tris[t++] = b0; tris[t++] = c0; tris[t++] = d0;
                }
            var mesh = new Mesh { name = "JJK_decal" };
            mesh.vertices = vs; mesh.uv = uv; mesh.triangles = tris;
            mesh.RecalculateBounds();

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = FxMat.Get(tex, blend, tint, true, -400 + order);
            // Decals never cast or receive shadows.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.AddComponent<MeshOwner>().mesh = mesh;
            return go;
        }

        // The sun's direction for shading, from the scene's directional light (cached
        // per frame). Falls back to a high sun when the scene has none.
        static int sunFrame = -1;
        static Vector3 sunDirCache;
        internal static Vector3 SunDir
        {
            get
            {
                // Computed once per frame. Any number of craters in one frame share one light
                // search.
                if (sunFrame == Time.frameCount) return sunDirCache;
                sunFrame = Time.frameCount;
                Light best = RenderSettings.sun;
                // Falls back to the brightest active directional light when RenderSettings has no
                // sun.
                if (!best)
                    foreach (Light light in UnityEngine.Object.FindObjectsOfType<Light>())
                        if (light.type == LightType.Directional && light.isActiveAndEnabled
                            && (!best || light.intensity > best.intensity))
                            best = light;
                sunDirCache = best
                    ? -best.transform.forward
                    : new Vector3(0.3f, 0.8f, 0.4f).normalized;
                return sunDirCache;
            }
        }

        // Lifts crater decals off the ground the farther the camera is, so they
        // don't sink into it at a distance.
        class DecalLift : MonoBehaviour
        {
            Vector3 basePos;
            float next;
            void Start() { basePos = transform.position; }
            void LateUpdate()
            {
                // Checks every 0.15 s of unscaled time, so the lift still updates when the game is
                // paused or slowed.
                if (Time.unscaledTime < next) return;
                var sinkAway = GetComponent<SinkAway>();
                if (sinkAway && sinkAway.Sinking) return;
                next = Time.unscaledTime + 0.15f;
                Camera c = CamUtil.Main;
                if (!c) return;
                float d = Vector3.Distance(c.transform.position, basePos);
                // The lift grows by 0.0016 per unit of distance, starting past 12.5 units, and is
                // capped at 0.22 (reached at about 150 units). basePos is taken at Start, so a
                // parent that moves later is not followed.
                transform.position = basePos + transform.up *
                    Mathf.Clamp(d * 0.0016f - 0.02f, 0f, 0.22f);
            }
        }

        // Radius of the crater a transform belongs to, 0 when it belongs to none.
        internal static float RadiusOf(Transform t)
        {
            var ci = t ? t.GetComponentInParent<CraterInfo>() : null;
            return ci ? ci.radius : 0f;
        }

        // After its life is over the object sinks into the ground and is destroyed.
        public class SinkAway : MonoBehaviour
        {
            public float life = 60f;
            float t, sink;
            public bool Sinking { get { return t >= life; } }
            void Update()
            {
                t += Time.deltaTime;
                if (t < life) return;
                // Sinks 0.9 units a second for about 2.2 s, roughly 2 units down, then destroys
                // itself.
                sink += Time.deltaTime;
                transform.position -= transform.up * (Time.deltaTime * 0.9f);
                if (sink > 2.2f) UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
