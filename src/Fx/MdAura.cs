/*
 * Attaches a timed purple aura to a hero avatar. On extends a live aura, or adds a new component
 * and builds a root that follows the avatar, holding looping flames and strokes, a one-shot pop
 * and ground ring, and a dynamic spark mesh. LateUpdate advances the clock and hides sparks while
 * the avatar is invisible. It also redraws the sparks about twelve times a second from the current
 * bone positions. End runs when time runs out or the avatar or root is gone: it stops emission,
 * gives the root 1.2 seconds to fade and removes the component, whose OnDestroy frees the mesh.
 */
using System.Collections.Generic;
using Landfall.TABS;
using NR.Hero;
using UnityEngine;

namespace NR.Fx
{
    /// A purple aura on an avatar: body flames, rising strokes, a burst and a ground ring as it starts, and sparks at
    /// the body parts. One instance per avatar; calling On again extends it.
    public class MdAura : MonoBehaviour
    {
        HeroAvatar a;
        /// <summary>
        /// t counts seconds since this component started; seconds is the end time on that same
        /// clock, and nextDraw is the clock time of the next spark redraw.
        /// </summary>
        float seconds, t, nextDraw;
        GameObject fx;
        ParticleSystem flames, strokes;
        Mesh sparks;
        MeshRenderer sparkR;
        /// <summary>
        /// Once this is set the component is removing itself, and On adds a fresh component instead
        /// of extending this one.
        /// </summary>
        bool ending;

        /// <summary>
        /// Buffers reused for the spark mesh and cleared on every draw.
        /// </summary>
        readonly List<Vector3> v = new List<Vector3>();
        readonly List<Color> c = new List<Color>();
        readonly List<int> tri = new List<int>();

        public static MdAura On(HeroAvatar a, float seconds)
        {
            var ex = a.GetComponent<MdAura>();
            // Example: an aura at t 2 ending at 5 that gets a call with 4 seconds now ends at 6,
            // while a call with 1 second leaves it at 5, so a call never shortens an aura.
            if (ex != null && !ex.ending) { ex.seconds = Mathf.Max(ex.seconds, ex.t + seconds); return ex; }
            var n = a.gameObject.AddComponent<MdAura>();
            n.a = a;
            n.seconds = seconds;
            n.Build();
            return n;
        }

        void Build()
        {
            var tn = MdTones.Purple;
            // Sizes follow the avatar's scale, never below half.
            float s = Mathf.Max(0.5f, a.Scale);
            fx = NrK.Root("aura", a.transform.position, Quaternion.identity);
            fx.AddComponent<NrFollow>().target = a.transform;
            var par = fx.transform;
            var sk = MdFx.Body(a);
            var g = new NrP(par, "flames").Loop(1f).Rate(95f).Life(0.25f, 0.45f).Speed(0.1f, 0.5f)
                .Size(0.09f * s, 0.19f * s).Rot3D().Mesh(NrMat.Flat(1.4f, true), NrMesh.Blobs)
                .Steps((0f, tn.core), (0.18f, tn.body), (0.6f, tn.dark))
                .SizeOver(NrCurves.C(0f, 0.4f, 0.15f, 1f, 1f, 0f))
                .Force(Vector3.up * 4.5f)
                .Spin3D(160f).Max(240);
            // Flames come off the skinned body when MdFx.Body finds one; otherwise they come from
            // a sphere of radius 0.45×scale raised by the scale above the root.
            if (sk) g.Skin(sk);
            else
                g.Sphere(0.45f * s, 1f).At(Vector3.up * 1f * s);
            flames = g.ps;
            // Flame strokes rising off the body: thin purple trails, body tone to dark.
            strokes = new NrP(par, "strokes").Local().Loop(1f).Rate(11f).Life(0.6f, 0.9f).Speed(0.4f, 1f)
                .Size(0.15f * s, 0.24f * s).Circle(0.55f * s, 0.3f, true).At(Vector3.up * 0.1f)
                .Vel(new Vector3(0f, 3.4f * s, 0f), true).Orbit(0f, 4.2f, 0f, 0.3f).Noise(0.6f, 0.8f, true, 0.5f)
                .Color(tn.body, tn.dark).TrailsOnly().Trail(0.55f, NrCurves.Stroke, NrMat.Flat(1.5f, true), true, 0.1f).Max(40).ps;
            // Burst as it takes.
            new NrP(par, "pop").Life(0.3f, 0.3f).Size(2.4f * s, 2.4f * s).Burst(1, 0f).Point().At(Vector3.up * 1f * s)
                .Color(tn.body).Mesh(NrMat.Erode(1.3f), NrMesh.Sphere).SizeOver(NrCurves.Shock)
                .Alpha((0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f));
            MdK.GroundRing(par, Vector3.zero, 4.2f * s, 0.3f, tn, 1.4f);
            // The burn glow: purple sparks scattered at the body parts (rebuilt each draw from the live bone positions).
            sparks = new Mesh { name = "JJK_mdfx_aura_sparks" };
            // Marked dynamic because its vertices are replaced on every redraw.
            sparks.MarkDynamic();
            var go = NrK.MeshObj("sparks", par, sparks, NrMat.Flat(1.8f, true));
            sparkR = go.GetComponent<MeshRenderer>();
            // A lifetime of float.MaxValue keeps the root alive until End or OnDestroy sets its
            // driver's life 1.2 seconds past the driver's own clock.
            NrK.Go(fx, float.MaxValue);
        }

        void LateUpdate()
        {
            t += Time.deltaTime;
            // A destroyed avatar or root ends the aura at once.
            if (a == null || fx == null) { End(); return; }
            bool vis = a.Visible;
            // Only the sparks are hidden while the avatar is invisible; flames and strokes keep
            // running.
            if (sparkR) sparkR.enabled = vis && !ending;
            if (!ending && t >= seconds) { End(); return; }
            if (ending) return;
            // Between redraws the last spark mesh stays on screen.
            if (t >= nextDraw)
            {
                nextDraw = t + 0.083333336f; // ~12/s
                DrawSparks();
            }
        }

        void DrawSparks()
        {
            v.Clear();
            c.Clear();
            tri.Clear();
            var cam = CamUtil.Main;
            Vector3 fwd = cam ? cam.transform.forward : Vector3.forward;
            int[] bones = { 1, 4, 7, 5, 8, 0, 11, 14, 3 };
            // Integer Random.Range excludes its upper bound, so each draw has 2 or 3 sparks, which
            // is at most 12 quads and 48 vertices.
            int n = Random.Range(2, 4);
            var tone = MdTones.Purple;
            for (int i = 0; i < n; i++)
            {
                Transform bn = a.B[bones[Random.Range(0, bones.Length)]];
                // A missing bone skips that spark, so a draw can end up empty.
                if (!bn) continue;
                Vector3 p = bn.position + Random.insideUnitSphere * 0.18f * a.Scale;
                Vector3 d = Random.onUnitSphere;
                float reach = Random.Range(0.3f, 0.6f) * a.Scale;
                float r0 = 0.032f * a.Scale;
                // A little ragged spark: a few jagged points along the reach, each a short camera-facing quad, core
                // colour at the root, body colour beyond.
                var pts = new List<Vector3> { p };
                int seg = 4;
                for (int j = 1; j <= seg; j++) pts.Add(p + d * reach * j / seg + Random.insideUnitSphere * reach * 0.22f);
                for (int j = 0; j < seg; j++)
                {
                    var u = pts[j];
                    var e = pts[j + 1];
                    // Crossing the segment with the view direction gives a camera-facing
                    // half-width that tapers from r0 on the root segment to 0.55×r0 on the last,
                    // since j/4×0.6 reaches 0.45 at j 3.
                    Vector3 rv = Vector3.Cross(e - u, fwd).normalized * r0 * (1f - j / (float)seg * 0.6f);
                    int vi = v.Count;
                    v.Add(u - rv);
                    v.Add(u + rv);
                    v.Add(e + rv);
                    v.Add(e - rv);
                    Color color = (j == 0 ? tone.core : tone.body).linear;
                    c.Add(color);
                    c.Add(color);
                    c.Add(color);
                    c.Add(color);
                    tri.Add(vi);
                    tri.Add(vi + 1);
                    tri.Add(vi + 2);
                    tri.Add(vi);
                    tri.Add(vi + 2);
                    tri.Add(vi + 3);
                }
            }
            // Authored in world space, shifted into the renderer object's space.
            Vector3 ro = sparkR ? sparkR.transform.position : Vector3.zero;
            for (int k = 0; k < v.Count; k++) v[k] -= ro;
            // Cleared first so the new triangle list never refers to vertices left over from a
            // larger previous draw.
            sparks.Clear();
            sparks.SetVertices(v);
            sparks.SetColors(c);
            sparks.SetTriangles(tri, 0);
            sparks.RecalculateBounds();
        }

        void End()
        {
            if (ending) return;
            ending = true;
            // StopEmitting lets particles already emitted finish their life instead of vanishing.
            if (flames) flames.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (strokes) strokes.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (sparkR) sparkR.enabled = false;
            if (fx)
            {
                var d = NrK.Driver(fx);
                // Gives the root 1.2 more seconds on its driver's clock so the emitted particles
                // can fade out.
                d.life = d.t + 1.2f;
            }
            // Removing the component triggers OnDestroy, where ending is already set, so the
            // root's lifetime is not set a second time.
            Destroy(this);
        }

        void OnDestroy()
        {
            // The mesh was created at runtime and is not freed with the component, so it is
            // destroyed here.
            if (sparks) Destroy(sparks);
            // Covers removal without End, such as destruction of the avatar's object, giving the
            // root the same 1.2 second fade.
            if (!ending && fx)
            {
                var d = NrK.Driver(fx);
                d.life = d.t + 1.2f;
            }
        }
    }
}
