using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Landfall.TABS.AI;
using Landfall.TABS;
using NR.Content;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace NR.Fx
{
    /// <summary>
    /// Control-volume cut for one unit: the mesh is kept as captured and the live mesh is rebuilt
    /// from it, with triangles clipped against the hole's signed distance so only the part
    /// outside the cut remains.
    /// </summary>
    public class ClipMesh : MonoBehaviour
    {
        private Mesh mesh;
        private int[][] full;
        private Vector3[] verts;
        private Vector3[] norms;
        private Color[] cols;
        private Vector2[] uvs;
        private CraterUnion.Hole owner;
        private Bounds wb;   // captured bounds in world space
        private bool cut;    // the mesh had been rewritten

        internal void Capture(Mesh m, CraterUnion.Hole h)
        {
            mesh = m; owner = h;
            verts = m.vertices;
            norms = m.normals;
            // Normals, colours and UVs whose count differs from the vertex count are dropped
            // rather than indexed out of range during clipping.
            if (norms != null && norms.Length != verts.Length) norms = null;
            cols = m.colors;
            if (cols != null && cols.Length != verts.Length) cols = null;
            uvs = m.uv;
            if (uvs != null && uvs.Length != verts.Length) uvs = null;
            full = new int[m.subMeshCount][];
            for (int s = 0; s < full.Length; s++) full[s] = m.GetTriangles(s);
            // The world bounds come from the centre, min and max of the local bounds only, so a
            // rotated or skewed transform can give a box that misses some corners.
            wb = new Bounds(transform.TransformPoint(m.bounds.center), Vector3.zero);
            wb.Encapsulate(transform.TransformPoint(m.bounds.min));
            wb.Encapsulate(transform.TransformPoint(m.bounds.max));
            cut = false;
        }
        internal bool Near(Vector3 c, float r) => wb.SqrDistance(c) < r * r;

        // Clip the captured topology against the hole and leave the cut faces open. The mesh is
        // rebuilt while anything is cut and once more after that, which restores the full mesh.
        internal void Clip()
        {
            if (!mesh || full == null) return;
            Transform t = transform;
            int n = verts.Length;
            float[] sd = new float[n];
            bool intersects = false;
            for (int i = 0; i < n; i++)
            { sd[i] = CraterUnion.Cut(t.TransformPoint(verts[i]), owner); intersects |= sd[i] > 0f; }
            // Nothing intersects and the mesh was never rewritten, so the live mesh already
            // matches the capture and the rebuild is skipped.
            if (!intersects && !cut) return;
            // The lists start as copies of the captured arrays so the original indices stay valid
            // and new intersection vertices are appended after them.
            List<Vector3> nv = new List<Vector3>(verts);
            List<Vector3> nn = norms != null ? new List<Vector3>(norms) : null;
            List<Color> nc = cols != null ? new List<Color>(cols) : null;
            List<Vector2> nu = uvs != null ? new List<Vector2>(uvs) : null;
            List<int>[] subs = new List<int>[full.Length];
            List<int> poly = new List<int>(4);
            for (int s = 0; s < full.Length; s++)
            {
                int[] tr = full[s];
                List<int> ns = subs[s] = new List<int>(tr.Length);
                for (int i = 0; i + 2 < tr.Length; i += 3)
                {
                    int p = tr[i], q = tr[i + 1], r = tr[i + 2];
                    bool a = sd[p] <= 0f, b = sd[q] <= 0f, c = sd[r] <= 0f;
                    if (a && b && c) { ns.Add(p); ns.Add(q); ns.Add(r); continue; }
                    // All three vertices are inside the cut, so the whole triangle is dropped.
                    if (!a && !b && !c) continue;
                    // Intersected: clip against the surface, keep the part outside the cut.
                    poly.Clear();
                    Edge(p, q, sd, nv, nn, nc, nu, poly);
                    Edge(q, r, sd, nv, nn, nc, nu, poly);
                    Edge(r, p, sd, nv, nn, nc, nu, poly);
                    // Fan-triangulate the clipped polygon: one kept vertex gives a triangle, two
                    // give a quad split into two triangles.
                    for (int f = 1; f + 1 < poly.Count; f++)
                    { ns.Add(poly[0]); ns.Add(poly[f]); ns.Add(poly[f + 1]); }
                }
            }
            mesh.Clear();
            // Past 65000 vertices the 16-bit index format can no longer address every vertex, so
            // the mesh is switched to 32-bit indices.
            if (nv.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(nv);
            if (nn != null) mesh.SetNormals(nn);
            if (nc != null) mesh.SetColors(nc);
            if (nu != null) mesh.SetUVs(0, nu);
            mesh.subMeshCount = full.Length;
            // The false argument skips bounds recalculation per submesh; bounds are recalculated
            // once below.
            for (int s = 0; s < full.Length; s++) mesh.SetTriangles(subs[s], s, false);
            mesh.RecalculateBounds();
            // Remembering whether this pass cut anything makes the next pass with no intersection
            // rebuild once more and restore the full mesh, then stop.
            cut = intersects;
        }

        // Walk one edge, adding the kept endpoint and, where the edge crosses the boundary,
        // the intersection vertex with every attribute blended across the cut.
        private static void Edge(int p, int q, float[] f, List<Vector3> v, List<Vector3> nm, List<Color> c, List<Vector2> uv, List<int> poly)
        {
            bool ip = f[p] <= 0f, iq = f[q] <= 0f;
            if (ip) poly.Add(p);
            if (ip == iq) return;
            // Interpolation factor where the signed distance crosses zero; for f[p] = -1 and f[q]
            // = 3, t = 0.25, a quarter of the way from p to q.
            float t = f[p] / (f[p] - f[q]);
            // The new vertex index is the count before it is added.
            poly.Add(v.Count);
            v.Add(Vector3.Lerp(v[p], v[q], t));
            // Lerped normals are shorter than unit length, so they are normalised again.
            if (nm != null) nm.Add(Vector3.Lerp(nm[p], nm[q], t).normalized);
            if (c != null) c.Add(Color.Lerp(c[p], c[q], t));
            if (uv != null) uv.Add(Vector2.Lerp(uv[p], uv[q], t));
        }
    }

    /// <summary>
    /// Per-piece control for a mesh made of separate pieces: a piece whose centre lies in another
    /// hole or its area is dropped whole; triangles outside the listed pieces are always kept.
    /// </summary>
    public class PieceMesh : MonoBehaviour
    {
        private Mesh mesh;
        private int[] full;
        private List<CraterUnion.Piece> pieces;  // ranges in `full`, in local space
        private CraterUnion.Hole owner;

        internal void Capture(Mesh m, List<CraterUnion.Piece> p, CraterUnion.Hole h)
        { mesh = m; pieces = p; owner = h; full = m.GetTriangles(0); }

        internal void Clip()
        {
            if (!mesh || full == null || pieces == null) return;
            List<int> keep = new List<int>(full.Length);
            // Piece centres are in the parent's local space when there is a parent, otherwise in
            // this object's own space.
            Transform space = transform.parent ? transform.parent : transform;
            int done = 0;
            foreach (CraterUnion.Piece p in pieces)
            {
                // Copy the unlisted triangles between the previous piece and this one; they are
                // always kept.
                for (int i = done; i < p.t0 && i < full.Length; i++) keep.Add(full[i]);
                // Max keeps the cursor from moving backwards if pieces overlap or are out of
                // order.
                done = Mathf.Max(done, p.t1);
                Vector3 wc = space.TransformPoint(p.c);
                // A piece is dropped whole when its centre falls inside another hole or its
                // surrounding area; the 0.98 and 0.90 factors are passed through to those checks.
                if (CraterUnion.InOther(wc, owner, 0.98f)) continue;
                if (CraterUnion.InOtherArea(wc, owner, 0.90f)) continue;
                for (int i = p.t0; i < p.t1 && i < full.Length; i++) keep.Add(full[i]);
            }
            // Triangles after the last listed piece are always kept.
            for (int i = done; i < full.Length; i++) keep.Add(full[i]);
            mesh.SetTriangles(keep, 0, false);
        }
    }

    /// <summary>
    /// Runs one cinematic: a stage in front of the caster with a puppet of it, the game paused,
    /// the interface hidden and a letterbox shown. Timelines drive it through the helpers below.
    /// </summary>
    public class Cutscene : MonoBehaviour
    {
        public static Cutscene Active;
        public const int Layer = 3;

        public Unit Caster;
        public CinePuppet Puppet;
        public Transform Stage;
        public Camera Cam;
        public bool Skipped;
        public float T;         // seconds since the cutscene started (real time)
        public float Clock;     // scaled cinema time; time-scale and hit-stop do not affect it
        private float maxClock;

        // Playback rate of the cinema clock.
        public static float Speed = 1f;
        private float prevScale = 1f;
        private readonly List<Canvas> hiddenCanvases = new List<Canvas>();
        private readonly List<Renderer> hiddenUnits = new List<Renderer>();
        private readonly List<Light> disabledLights = new List<Light>();
        private readonly List<GameObject> ownLights = new List<GameObject>();

        private CharVisuals vis;
        private bool lightsOverridden;
        private bool isolated;
        private Color ambSky, ambEq, ambGround, ambLight;
        private AmbientMode ambMode;
        private float ambIntensity;
        private int savedMask;
        private CameraClearFlags savedClear;
        private Color savedBg;
        private GameObject backdrop;
        private bool backdropPlate;
        private bool savedFog;
        private bool fogSaved;
        private Action onEnd;

        public static bool Playing => Active != null;
        /// <summary>
        /// The frame step is capped at 0.1 s so a hitch does not jump the timeline forward, then
        /// scaled by the playback rate.
        /// </summary>
        private float Dt => Mathf.Min(Time.unscaledDeltaTime, 0.1f) * Speed;

        /// <summary>True when a full-screen story frame can replace the world safely.</summary>
        public static bool CanPlay(Unit caster)
        {
            if (!NRPlugin.Cinematic || Playing || !caster) return false;
            // Below 0.3 the game counts as technically paused, and a cut is not started.
            if (Time.timeScale < 0.3f) return false;         // never on a technical pause
            if (CamDirector.Active) return false;            // never mid-sequence
            CharVisuals v = caster.GetComponent<CharVisuals>();
            return v != null && v.Data != null && CamUtil.Main;
        }

        /// <summary>Start one cut. maxSeconds is the longest it may run before we cut it off;
        /// onEnd runs once the world is back. The cutscene owns the camera from here.</summary>
        public static Cutscene Begin(Unit caster, float maxSeconds, Action onEnd = null)
        {
            if (!NRPlugin.CutscenesOn) return null;
            if (!CanPlay(caster)) return null;
            // The camera hold is one second longer than the cut so it is not released before End
            // runs.
            if (!CamDirector.Take(maxSeconds + 1.0f)) return null;   // the camera is already taken
            var go = new GameObject("JJK_Cutscene");
            var c = go.AddComponent<Cutscene>();
            c.Caster = caster;
            c.onEnd = onEnd;
            // The cut is forced to end 1.5 s of cinema time after its nominal length, which leaves
            // room for the closing steps.
            c.maxClock = maxSeconds + 1.5f;
            c.Setup();
            // Active is set only after Setup, so Playing stays false while the stage is built.
            Active = c;
            return c;
        }

        private void Setup()
        {
            Cam = CamUtil.Main;
            vis = Caster.GetComponent<CharVisuals>();
            Vector3 ground = Combat.Ground(Combat.Pos(Caster));
            Vector3 fwd = Combat.Forward(Caster);
            Stage = new GameObject("stage").transform;
            Stage.SetParent(transform, false);
            Stage.position = ground;
            Stage.rotation = Quaternion.LookRotation(fwd, Vector3.up);

            Material clothMat = null;
            foreach (var smr in Caster.GetComponentsInChildren<SkinnedMeshRenderer>())
                if (smr.name == "TabsUnit" && smr.sharedMaterials.Length > 1) { clothMat = smr.sharedMaterials[1]; break; }
            Puppet = CinePuppet.Create(vis.Data, clothMat);
            Puppet.transform.SetParent(Stage, false);
            Puppet.transform.localPosition = Vector3.zero;
            Puppet.transform.localRotation = Quaternion.identity;
            Puppet.Parts.BlindfoldOn = vis.Parts.BlindfoldOn;
            Puppet.Parts.Apply();
            vis.Hide(true);

            // The time scale saved before hit-stop is preferred, so ending the cut does not
            // restore a hit-stop slow motion.
            prevScale = ScreenFx.HitStopBase > 0f ? ScreenFx.HitStopBase : Time.timeScale;
            Time.timeScale = 0f;

            // Every canvas that is not the mod's own is hidden while a cut is up.
            foreach (var cv in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                // Canvases whose names start with JJK are left visible, as are already disabled
                // ones, which are also not re-enabled later.
                if (!cv || !cv.enabled || cv.name.StartsWith("JJK")) continue;
                cv.enabled = false;
                hiddenCanvases.Add(cv);
            }
            savedMask = Cam.cullingMask;
            savedClear = Cam.clearFlags;
            savedBg = Cam.backgroundColor;
            // Layer 2 is removed and the stage layer added, so the camera sees the world and the
            // stage without layer 2.
            Cam.cullingMask = (savedMask & ~(1 << 2)) | (1 << Layer);
            SetLayer(Stage, Layer);

            ScreenFx.ClearTitles();
            ScreenFx.Letterbox(true);
            // The plate is repositioned before every cull, so it follows the camera even when
            // shots cut.
            Camera.onPreCull += PlaceBackdrop;
        }

        // Keeps a texture plate facing the camera at half the far plane (at most 400), sized to
        // cover the view.
        private void PlaceBackdrop(Camera c)
        {
            if (!backdrop || !backdropPlate || c != Cam) return;
            float d = Mathf.Min(c.farClipPlane * 0.5f, 400f);
            // Plate height covering the vertical field of view at distance d, with 30 percent
            // margin.
            float h = 2f * d * Mathf.Tan(c.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.3f;
            Transform b = backdrop.transform;
            b.SetPositionAndRotation(c.transform.position + c.transform.forward * d, c.transform.rotation);
            // The plate is parented to the stage, so its size is set in world terms.
            float w = Mathf.Max(h, h * c.aspect);
            SetWorldScale(b, new Vector3(w, w, 1f));
        }

        private static void SetWorldScale(Transform t, Vector3 world)
        {
            Vector3 p = t.parent ? t.parent.lossyScale : Vector3.one;
            // Dividing by the parent's world scale gives the wanted world size; the 1e-5 floor
            // avoids division by zero.
            t.localScale = new Vector3(world.x / Mathf.Max(1e-5f, p.x),
                                       world.y / Mathf.Max(1e-5f, p.y),
                                       world.z / Mathf.Max(1e-5f, p.z));
        }

        private void Update()
        {
            if (Active != this) return;
            // Keep enforcing the layer: anything spawned mid-cut (popups, hit sparks) lands here too.
            if (Stage) SetLayer(Stage, Layer);
            T += Time.unscaledDeltaTime;
            Clock += Dt;
            // Time scale is forced to zero every frame, so anything else changing it mid-cut is
            // undone.
            Time.timeScale = 0f;
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Escape)) Skipped = true;
            // The cut ends when the cinema clock passes its limit or the caster is destroyed.
            if (Clock > maxClock || !Caster) End();
        }

        // ---- timeline helpers ------------------------------------------------

        // The stage's local space: keyframes are authored in front of the caster.
        public Vector3 P(Vector3 local) => Stage ? Stage.TransformPoint(local) : local;
        public Vector3 P(float x, float y, float z) => P(new Vector3(x, y, z));
        public Vector3 D(Vector3 local) => Stage ? Stage.TransformDirection(local) : local;

        // ---- coroutine tools -------------------------------------------------
        /// <summary>Run a timeline whose steps may themselves be IEnumerators: nested ones are
        /// run in place, anything else yielded is handed to Unity (a WaitForSeconds, or null =
        /// next frame). Stops on an exception or once this cut is no longer active.</summary>
        public IEnumerator Run(IEnumerator timeline)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(timeline);
            // Nested timelines are run on a stack in this one coroutine, so the first step of an
            // inner one runs in the same frame it was yielded.
            while (stack.Count > 0 && Active == this)
            {
                var top = stack.Peek();
                bool moved;
                object cur = null;
                try { moved = top.MoveNext(); if (moved) cur = top.Current; }
                catch (Exception e) { NRPlugin.Log.LogError("Cutscene timeline: " + e); break; }
                if (!moved) { stack.Pop(); continue; }
                if (cur is IEnumerator inner) stack.Push(inner);
                else yield return cur;
            }
        }

        /// <summary>Seconds of cinema-clock time that end the instant the player skips.</summary>
        public IEnumerator Wait(float seconds)
        {
            float t = 0f;
            while (t < seconds && !Skipped && Active == this) { t += Dt; yield return null; }
        }

        /// <summary>Linear 0-1 over seconds; calls step(u) each frame until it reaches 1 or a skip.</summary>
        public IEnumerator Over(float seconds, Action<float> step)
        {
            float t = 0f;
            while (t < seconds && !Skipped && Active == this)
            {
                // u is clamped before the step, and after the loop a final step(1) is made even on
                // a skip, so the end state is always applied while the cut is active.
                step(Mathf.Clamp01(t / seconds));
                t += Dt;
                yield return null;
            }
            if (Active == this) step(1f);
        }

        public void Shot(Vector3 localPos, Vector3 localLook, float fov, bool cut = true, float lerp = 6f, float roll = 0f)
            => CamDirector.Shot(P(localPos), P(localLook), fov, cut, lerp, roll);

        public void ShotWorld(Vector3 pos, Vector3 look, float fov, bool cut = true, float lerp = 6f, float roll = 0f)
            => CamDirector.Shot(pos, look, fov, cut, lerp, roll);

        /// <summary>Replace the world with a solid-colour backdrop, or with a texture plate when
        /// one is named and available.</summary>
        public void Void(Color bg, string texture = null, float plateGain = 1f)
        {
            if (!Cam) return;
            isolated = true;
            Cam.cullingMask = 1 << Layer;
            // Only the stage layer is drawn, over a solid colour.
            Cam.clearFlags = CameraClearFlags.SolidColor;
            Cam.backgroundColor = bg;
            // Fog off while isolated.
            if (!fogSaved) { fogSaved = true; savedFog = RenderSettings.fog; }
            RenderSettings.fog = false;
            PostFx.Pure(true);
            if (backdrop) Destroy(backdrop);
            // Bright colours are pushed above 1 for the colour fallback.
            Color c = bg.maxColorComponent > 0.9f ? new Color(bg.r * 2.4f, bg.g * 2.4f, bg.b * 2.4f, 1f) : bg;
            backdropPlate = texture != null && JAssets.Has("tex/" + texture);
            if (backdropPlate)
                backdrop = FxMesh.MeshObj("backdrop", FxMesh.Quad, FxMat.UnlitTex(texture, new Color(plateGain, plateGain, plateGain), 1000), Stage);
            else
            {
                // A large sphere around the stage, unlit in the colour.
                backdrop = FxMesh.MeshObj("backdrop", FxMesh.Sphere(true), FxMat.Unlit(c, 1000), Stage);
                // With no texture plate, the sphere at scale 400 stays fixed to the stage and is
                // not moved by PlaceBackdrop.
                backdrop.transform.localScale = Vector3.one * 400f;
            }
            backdrop.layer = Layer;
        }

        public void World(bool effects = true)
        {
            if (!Cam) return;
            isolated = false;
            // Without effects, layer 2 is kept hidden; the stage layer is always drawn.
            Cam.cullingMask = (effects ? savedMask : (savedMask & ~(1 << 2))) | (1 << Layer);
            Cam.clearFlags = savedClear;
            Cam.backgroundColor = savedBg;
            if (fogSaved) { RenderSettings.fog = savedFog; fogSaved = false; }
            PostFx.Pure(false);
            if (backdrop) { Destroy(backdrop); backdrop = null; }
        }

        /// <summary>A point light parented to the stage that lights only the stage layers.</summary>
        public Light Point(Vector3 localPos, Color c, float range, float intensity)
        {
            var go = new GameObject("JJK_point");
            go.transform.SetParent(Stage, false);
            go.transform.localPosition = localPos;
            go.layer = Layer;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            // Layer 2 is lit together with the stage so effects placed there still receive the
            // cut's light.
            l.cullingMask = (1 << Layer) | (1 << 2);    // the stage and effects, nothing from the arena
            l.renderMode = LightRenderMode.ForcePixel;
            return l;
        }

        /// <summary>Give the cut its own light: a flat ambient plus one directional key and an
        /// optional rim. Scene lights stay off until RestoreLights.</summary>
        public void Lights(Color ambient, Vector3 keyDirLocal, Color keyColor, float keyIntensity,
                           Vector3? rimDirLocal = null, Color? rimColor = null, float rimIntensity = 0f)
        {
            if (!lightsOverridden)
            {
                lightsOverridden = true;
                ambMode = RenderSettings.ambientMode;
                ambSky = RenderSettings.ambientSkyColor;
                ambEq = RenderSettings.ambientEquatorColor;
                ambGround = RenderSettings.ambientGroundColor;
                ambLight = RenderSettings.ambientLight;
                ambIntensity = RenderSettings.ambientIntensity;
                // Scene lights are disabled only on the first call; later calls only swap the
                // cut's own key and rim lights.
                foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                {
                    if (!l || !l.enabled) continue;
                    // Lights on the stage layer or layer 2, and ones named JJK, are treated as the
                    // cut's own and left on.
                    if (l.gameObject.layer == Layer || l.gameObject.layer == 2) continue;  // the cut's own
                    if (l.name.StartsWith("JJK")) continue;
                    l.enabled = false;
                    disabledLights.Add(l);
                }
            }
            foreach (var g in ownLights) if (g) Destroy(g);
            ownLights.Clear();

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;

            ownLights.Add(MakeLight("JJK_key", keyDirLocal, keyColor, keyIntensity));
            if (rimDirLocal.HasValue && rimIntensity > 0f)
                ownLights.Add(MakeLight("JJK_rim", rimDirLocal.Value, rimColor ?? Color.white, rimIntensity));
        }

        private GameObject MakeLight(string n, Vector3 dirLocal, Color c, float intensity)
        {
            var g = new GameObject(n);
            g.transform.SetParent(Stage, false);
            g.layer = Layer;
            g.transform.rotation = Quaternion.LookRotation(D(dirLocal.normalized));
            var l = g.AddComponent<Light>();
            l.type = LightType.Directional;
            l.color = c;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            l.cullingMask = (1 << Layer) | (1 << 2);
            return g;
        }

        public void RestoreLights()
        {
            if (!lightsOverridden) return;
            lightsOverridden = false;
            foreach (var g in ownLights) if (g) Destroy(g);
            ownLights.Clear();
            foreach (var l in disabledLights) if (l) l.enabled = true;
            disabledLights.Clear();
            RenderSettings.ambientMode = ambMode;
            RenderSettings.ambientSkyColor = ambSky;
            RenderSettings.ambientEquatorColor = ambEq;
            RenderSettings.ambientGroundColor = ambGround;
            RenderSettings.ambientLight = ambLight;
            RenderSettings.ambientIntensity = ambIntensity;
        }

        /// <summary>Parent an effect into the stage so it cuts with the scene and survives hit-stop.
        /// Its particle simulation speed is scaled by the cinema speed.</summary>
        public GameObject Own(GameObject g, bool keepAfter = false)
        {
            if (!g) return g;
            // With keepAfter the effect stays in its parent, so it is not destroyed with the stage
            // when the cut ends.
            if (!keepAfter) g.transform.SetParent(Stage, true);
            FxUtil.Unscaled(g);
            SetLayer(g.transform, Layer);
            if (Speed != 1f)
                foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var m = ps.main;
                    // Multiplied, so calling Own twice on the same object applies the speed twice.
                    m.simulationSpeed *= Speed;
                }
            return g;
        }

        private static void SetLayer(Transform t, int layer)
        {
            if (t.gameObject.layer != layer) t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        /// <summary>Hide every other unit near the stage for the length of the cutscene. The world
        /// is going away behind a letterbox, so a standing crowd would only show through it.</summary>
        public void ClearStage(float radius)
        {
            if (!Stage) return;
            Vector3 origin = Stage.position;
            foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                if (!u || u == Caster) continue;
                Vector3 p = u.data && u.data.mainRig ? u.data.mainRig.position : u.transform.position;
                // Distance is measured on the ground plane; height is ignored.
                p.y = origin.y;
                if ((p - origin).sqrMagnitude > radius * radius) continue;
                foreach (var r in u.GetComponentsInChildren<Renderer>())
                {
                    // Renderers already disabled are skipped so RestoreStage does not turn on ones
                    // the game had hidden.
                    if (!r || !r.enabled) continue;
                    r.enabled = false;
                    hiddenUnits.Add(r);
                }
            }
        }

        public void RestoreStage()
        {
            foreach (var r in hiddenUnits) if (r) r.enabled = true;
            hiddenUnits.Clear();
        }

        public void End()
        {
            Camera.onPreCull -= PlaceBackdrop;
            // An instance that is no longer the active cut only removes itself and leaves shared
            // state alone.
            if (Active != this) { Destroy(gameObject); return; }
            // Active is cleared before restoring, so timelines and Update stop acting on this cut.
            Active = null;
            // Each restore step is guarded on its own so one failure does not leave the camera,
            // lights or units in cutscene state.
            try { World(); } catch { }
            // World adds the stage layer back, so the original mask is reapplied afterwards.
            try { if (Cam) Cam.cullingMask = savedMask; } catch { }
            try { RestoreStage(); } catch { }
            try { RestoreLights(); } catch { }
            try { if (vis) vis.Hide(false); } catch { }
            foreach (var cv in hiddenCanvases) if (cv) cv.enabled = true;
            hiddenCanvases.Clear();
            // A saved scale near zero would leave the game frozen, so 1 is used instead.
            Time.timeScale = prevScale > 0.01f ? prevScale : 1f;
            ScreenFx.Letterbox(false);
            ScreenFx.ClearTints();
            PostFx.CineOff();
            CamDirector.Release();
            // The callback runs once the world is back on.
            try { onEnd?.Invoke(); }
            catch (Exception e) { NRPlugin.Log.LogWarning("Cutscene end callback: " + e.Message); }
            Destroy(gameObject);
        }

        // Hot-reload or a teardown: do not leave the camera or time scale wedged.
        private void OnDestroy()
        {
            Camera.onPreCull -= PlaceBackdrop;
            // Only the active cut restores shared state; End has already cleared Active, so a
            // normal end does not run this twice.
            if (Active == this)
            {
                if (fogSaved) RenderSettings.fog = savedFog;   // never leave the fog the cut turned off
                try { RestoreStage(); } catch { }
                Active = null;
                try { RestoreLights(); } catch { }
                Time.timeScale = prevScale > 0.01f ? prevScale : 1f;
                ScreenFx.Letterbox(false);
                ScreenFx.ClearTints();
                PostFx.CineOff();
                CamDirector.Release();
                foreach (var cv in hiddenCanvases) if (cv) cv.enabled = true;
                if (Cam)
                {
                    Cam.cullingMask = savedMask;
                    Cam.clearFlags = savedClear;
                    Cam.backgroundColor = savedBg;
                }
            }
        }
    }

}
