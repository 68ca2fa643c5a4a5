using UnityEngine;

namespace NR.Fx
{
    /// <summary>
    /// The flight FX, anchored to the flying target: speed rings behind it (fast only), motes around the body, ink streaks
    /// off the shoulders and low body, and dust off the ground when flying low. Moves with it, stops after the given time.
    /// </summary>
    public class MdFlightTrail : MonoBehaviour
    {
        Transform target;
        float seconds, t, travelled, groundCheck;
        float groundY = float.NaN;
        Vector3 last;
        bool started, stopped;
        ParticleSystem rings, sparks, dust;
        TrailRenderer[] streaks;

        public void Build(Transform t, float secs)
        {
            target = t; seconds = secs;

            var po = transform;
            var blk = MdTones.Purple;

            rings = new NrP(po, "rings").Loop(30).Life(0.22f, 0.22f).Size(1.8f, 1.8f).Max(40)
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.Ring).SizeOver(NrCurves.C(0, 0.25f, 0.35f, 0.75f, 1f, 1f))
                .Steps((0, Color.white), (0.6f, MdTones.Ripple.body)).ps;
            var rmain = rings.main; rmain.startRotation3D = true;
            // Rings are only placed by hand through Emit, with per-ring position and rotation.
            var remission = rings.emission; remission.enabled = false;

            // Motes around the body
            sparks = new NrP(po, "sparks").Loop(30).RateDist(2.2f).Life(0.25f, 0.5f).Speed(0.3f, 1.2f).Size(0.07f, 0.15f)
                .Sphere(0.35f).At(new Vector3(0, 1f, 0)).Rot3D()
                .Mesh(NrMat.Flat(1.5f, true), NrMesh.Blobs)
                .Steps((0, blk.core), (0.25f, blk.body), (0.62f, blk.dark))
                .SizeOver(NrCurves.Pop).Drag(0.2f, 0, 0).ps;
            dust = new NrP(po, "dust").Loop(30).Life(0.5f, 0.9f).Speed(1.5f, 4f).Size(0.3f, 0.6f).Circle(0.6f, 0).Rot3D()
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.15f, 0, 0)
                .Force(Vector3.up * 0.8f).Max(120).ps;                                                 // rises off, like dust off hooves
            var demission = dust.emission; demission.enabled = false;                                  // emitted from the ground point only

            // Ink streaks: two off the shoulders, a wider one low on the body. Offsets in target-local
            var offs = new[] { new Vector3(0.28f, 1.45f, 0), new Vector3(-0.28f, 1.45f, 0), new Vector3(0f, 0.2f, 0) };
            streaks = new TrailRenderer[offs.Length];
            for (int i = 0; i < offs.Length; i++)
            {
                var st = new GameObject("streak" + i) { layer = 2 };
                st.transform.SetParent(target, false);
                // Dividing by the target's world y scale keeps the world offsets close to
                // full-size values on smaller figures. The floor of 0.3 caps that at 3.33 times.
                st.transform.localPosition = offs[i] / Mathf.Max(0.3f, target.lossyScale.y);   // offsets were built for full size
                var tr = st.AddComponent<TrailRenderer>();
                tr.time = 0.28f; tr.minVertexDistance = 0.12f;
                tr.widthMultiplier = i == 2 ? 0.08f : 0.05f;
                tr.widthCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(0.35f, 0.75f), new Keyframe(1, 0));
                tr.sharedMaterial = NrMat.Flat(1.7f, true);
                var g = new Gradient { mode = GradientMode.Fixed };
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0.4f), new GradientColorKey(MdTones.Ripple.body, 1f) },
                          new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) });
                tr.colorGradient = g;
                tr.numCapVertices = 0; tr.numCornerVertices = 0;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; tr.receiveShadows = false;
                tr.alignment = LineAlignment.View;
                streaks[i] = tr;
            }
        }

        void LateUpdate()
        {
            // Time keeps counting after Stop, but nothing else runs.
            t += Time.deltaTime;
            if (stopped) return;
            // A lost target ends the trail the same way a timeout does.
            if (!target || t > seconds) { Stop(); return; }

            var p = target.position;
            if (!started)
            {
                started = true; last = p;
                transform.position = p;
                // The first frame only records the position, so the first frame's distance and
                // velocity don't count the spawn offset.
                return; // no jump-spawned backlog
            }
            transform.position = p;

            // Velocity from this frame's movement
            var vel = (p - last) / Mathf.Max(0.0001f, Time.deltaTime);
            travelled += (p - last).magnitude;
            last = p;
            float speed = vel.magnitude;

            // Rings: fast only, one per 4 units travelled, facing the direction of flight
            if (travelled >= 4f && speed > 9f && rings)
            {
                travelled = 0;
                rings.Emit(new ParticleSystem.EmitParams
                {
                    position = p + Vector3.up * 1f, applyShapeToPosition = false,
                    rotation3D = Quaternion.FromToRotation(Vector3.up, vel / speed).eulerAngles,
                    startSize = Mathf.Clamp(1.2f + speed * 0.04f, 1.4f, 2.6f),
                }, 1);
            }

            // Dust: off the ground when near it; the ground is probed every 0.15s
            if (dust && t >= groundCheck)
            {
                groundCheck = t + 0.15f;
                // NaN marks "no ground within 6 units", and it turns dust off until the next
                // probe.
                groundY = Combat.StaticCast(p + Vector3.up * 0.5f, Vector3.down, 6f, out var gh) ? gh.point.y : float.NaN;
            }
            if (dust && !float.IsNaN(groundY) && p.y - groundY < 4.5f && speed > 6f)
            {
                var sh = dust.shape;
                sh.position = dust.transform.InverseTransformPoint(new Vector3(p.x, groundY + 0.15f, p.z));
                // At 60 fps the chance is about 0.67 per frame, or about 40 particles a second
                // independent of frame rate, capped at one per frame.
                dust.Emit(Random.value < Time.deltaTime * 40f ? 1 : 0);     // brushing, not spraying
            }
        }

        void Stop()
        {
            stopped = true;
            if (sparks) sparks.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (streaks != null)
                foreach (var s in streaks)
                    if (s)
                    {
                        // The streak stops adding points and its tail fades over its time, and is
                        // then destroyed.
                        s.emitting = false; // dissolve, not keep growing
                        Destroy(s.gameObject, s.time + 0.05f);
                    }
        }

        void OnDestroy()
        {
            // Streaks are parented to the target rather than here, so they have to be removed on
            // their own.
            if (streaks != null) foreach (var s in streaks) if (s) Destroy(s.gameObject);
        }
    }
}
