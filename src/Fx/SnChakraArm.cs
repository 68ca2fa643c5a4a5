/*
 * Draws a reaching golden arm as one world-space mesh, rebuilt every LateUpdate from a root just
 * above the owner transform out to a tip point. Make creates the arm, builds its mesh and particle
 * systems, and sets the tip at the root. The Reach and Retract coroutines, which the caller must
 * start, move the tip; Grab makes the tip follow a target; MoveTip overrides the tip for a single
 * frame through the driven flag. LateUpdate works out the tip and the curl, then Draw computes the
 * Bezier controls c1 and c2 that Shed reuses for embers. Retract ends in Gone, which destroys the
 * object.
 */
using System.Collections.Generic;
using UnityEngine;
using NR.Abilities;

namespace NR.Fx
{
    // A floating, golden chakra arm. The hand reaches out along a cubic Bezier
    // curve, grabs a target and follows it, and is retracted back to the root.
    // The arm is one dynamic tube mesh rebuilt each frame, with a shaded hull,
    // a flattened palm and five curling digits.
    public class SnChakraArm : MonoBehaviour
    {
        public Vector3 Tip { get { return tip; } }

        // Flat golden shading: light toward the sun, dark underneath, a darker rim on the hull.
        static readonly Color ColLight = NrK.Hex("FFEFA6"), ColBody = NrK.Hex("FFB81C"), ColUnder = NrK.Hex("F07A10"),
                              ColRim = NrK.Hex("D9500A"), ColClaw = NrK.Hex("B8320A");

        /// <summary>
        /// from supplies the root each frame, and if it is destroyed the arm puffs out; held is the
        /// grabbed target the tip follows.
        /// </summary>
        Transform from, held;
        /// <summary>
        /// lastTip is last frame's tip, used for speed and distance; heldOffset is the grip offset
        /// from the target, capped at 0.6 * scale.
        /// </summary>
        Vector3 tip, lastTip, heldOffset;
        /// <summary>
        /// t is age in seconds; close is the current curl from 0 (open) to 1 (closed), easing
        /// toward closeTarget; nextWob is when new wobble targets are drawn; travelled is distance
        /// moved since the last speed ring.
        /// </summary>
        float t, close, closeTarget, nextWob, travelled;
        float scale = 1f, elbow = 1f;        // which side the elbow bows (alternates per limb)
        /// <summary>
        /// Advances exactly like t; it only drives the 25-second auto-retract.
        /// </summary>
        float life;
        Vector3 lastRoot;                    // last root seen while the owner existed
        Vector3 wobA, wobB, wobAt, wobBt;    // smoothed wobble directions
        /// <summary>
        /// Shared across all arms: its parity alternates the elbow sign between successive arms.
        /// </summary>
        static int made;
        /// <summary>
        /// driven is set by MoveTip and cleared at the end of each LateUpdate, so an external
        /// driver must call MoveTip every frame; retracting blocks a second Retract and stops
        /// embers.
        /// </summary>
        bool driven, retracting, reaching;
        Mesh mesh;
        ParticleSystem flames, rings;
        /// <summary>
        /// Vertex, color and index buffers reused every frame; each triangle gets its own three
        /// vertices, so colors are flat per face.
        /// </summary>
        readonly List<Vector3> v = new List<Vector3>();
        readonly List<Color> c = new List<Color>();
        readonly List<int> tri = new List<int>();
        Vector3 c1, c2;                      // cubic Bezier control points, drawn in the mesh
        /// <summary>
        /// Static and shared by all arms, refreshed at the start of each Tube call.
        /// </summary>
        static Vector3 sun;

        // Start at the hand; Reach() then carries the hand out with it.
        public static SnChakraArm Make(Transform from, float scale)
        {
            var go = new GameObject("JJK_snfx_chakra_arm"); go.layer = 2;
            var a = go.AddComponent<SnChakraArm>();
            // Scale is floored at 0.2 so the radii and thresholds below never collapse.
            a.from = from; a.scale = Mathf.Max(0.2f, scale);
            // First arm made gets +1 times a random 0.7 to 1.1, the next -1 times that range, so
            // paired limbs bow to opposite sides.
            a.elbow = (made++ % 2 == 0 ? 1f : -1f) * Random.Range(0.7f, 1.1f);
            // Tip starts at the root, so Draw shows nothing until the tip is more than 0.05 *
            // scale away.
            a.tip = a.lastTip = a.Root();
            // Build must run before the first LateUpdate, since Draw writes into the mesh it
            // creates.
            a.Build(); a.Erupt();
            return a;
        }

        // Glide the hand, not the arm: the tip moves on a single eased glide and the
        // curve follows it.
        public System.Collections.IEnumerator Reach(Vector3 at, float seconds)
        {
            reaching = true; closeTarget = 0f;
            // T is floored at 0.02 so tt / T never divides by zero.
            Vector3 start = tip; float T = Mathf.Max(0.02f, seconds), tt = 0f;
            float a = (at - start).magnitude;
            // The rise is 12% of the distance, capped at 3: a 10-unit reach peaks 1.2 units up.
            // Sin(PI * e) is zero at both ends, so the glide starts and lands exactly.
            Vector3 up = Vector3.up * Mathf.Min(3f, a * 0.12f);          // a rise in the way, not straight
            // Checking this stops the loop once the component has been destroyed.
            while (tt < T && this)
            {
                tt += Time.deltaTime; float u = Mathf.Clamp01(tt / T);
                // Cubic ease-out: at u = 0.5, e = 1 - 0.125 = 0.875, so most of the travel happens
                // early.
                float e = 1f - (1f - u) * (1f - u) * (1f - u);           // ease-out
                // While MoveTip has set driven, the glide leaves the tip alone for that step.
                if (!driven) tip = Vector3.Lerp(start, at, e) + up * Mathf.Sin(Mathf.PI * e);
                yield return null;
            }
            // Snaps to the exact target in case the last frame's u landed short of 1.
            if (this) { tip = at; reaching = false; }
        }

        public void Grab(Transform target)
        {
            // A null target releases the hold and opens the hand.
            held = target; if (!target) { closeTarget = 0f; return; }
            closeTarget = 1f;
            heldOffset = tip - target.position;
            // Keeps the direction but limits the length: with scale 1, an offset of 1.0 becomes
            // 0.6. The tip jumps to target + offset on the next LateUpdate.
            if (heldOffset.magnitude > 0.6f * scale) heldOffset = heldOffset.normalized * 0.6f * scale;
            // The grab effect is placed at the current tip, not at the target.
            Clamp(tip);
        }

        /// <summary>
        /// Wins over both the held target and the Reach glide, but only for the frame it is called
        /// in.
        /// </summary>
        public void MoveTip(Vector3 p) { tip = p; driven = true; }

        // Pull the hand back to the root, then puff out.
        public System.Collections.IEnumerator Retract(float seconds)
        {
            // A second call exits at once, which keeps LateUpdate's timeout from stacking
            // retracts.
            if (retracting) yield break;
            retracting = true; held = null; closeTarget = 0f;
            Vector3 start = tip; float T = Mathf.Max(0.02f, seconds), tt = 0f;
            while (tt < T && this)
            {
                tt += Time.deltaTime; float u = Mathf.Clamp01(tt / T);
                // Ease-in (u * u: halfway in time is a quarter of the way). Root() is read every
                // step, so the hand homes in on a moving owner.
                tip = Vector3.Lerp(start, Root(), u * u);
                yield return null;
            }
            // If the arm was destroyed during the pull, no puff is spawned.
            if (!this) yield break;
            Gone();
        }

        Vector3 Root()
        {
            // Once the owner is destroyed the last root seen is reused; before any valid read it
            // is the zero vector.
            if (!from) return lastRoot;
            lastRoot = from.position + Vector3.up * 0.08f * scale;
            return lastRoot;
        }

        // One dynamic mesh rebuilt each frame, plus ember and ring particle systems.
        void Build()
        {
            mesh = new Mesh { name = "JJK_snfx_arm" };
            mesh.MarkDynamic();
            // Draw writes world positions, so the mesh object is placed at the world origin.
            MdK.Obj("arm", transform, mesh, SnMat.Solid(1.45f), false).transform.position = Vector3.zero;
            var fx = new GameObject("fx");
            // The fx holder stays inactive while both systems are configured, then is activated at
            // the end.
            fx.SetActive(false); fx.transform.SetParent(transform, false);
            NrTone tone = SnTones.Gold;
            flames = new NrP(fx.transform, "flames").Loop(1f).Life(0.25f, 0.45f)
                .Size(0.10f * scale, 0.20f * scale).Point().Rot3D()
                .Mesh(NrMat.Flat(1.5f, true), NrMesh.Blobs)
                .Steps((0f, tone.core), (0.24f, tone.body), (0.64f, tone.dark))
                .SizeOver(NrCurves.C(0f, 0.5f, 0.15f, 1f, 1f, 0f))
                .Force(Vector3.up * 4f).Spin3D(160f).Max(220).ps;
            // Emission is off: embers come only from Shed's explicit Emit calls.
            var fe = flames.emission; fe.enabled = false;
            var r = new NrP(fx.transform, "rings").Loop(10f).Life(0.18f, 0.18f).Size(1f, 1f)
                .Max(30).Mesh(NrMat.Flat(1.7f, true), NrMesh.BandThin)
                .SizeOver(NrCurves.C(0f, 0.3f, 0.35f, 0.8f, 1f, 1f))
                .Steps((0f, tone.core), (0.5f, tone.body));
            // 3D start rotation is enabled so the rotation3D passed in LateUpdate's Emit is
            // applied to each ring.
            var rm = r.ps.main; rm.startRotation3D = true;
            var re = r.ps.emission; re.enabled = false;
            rings = r.ps;
            FxUtil.SetLayer(fx); fx.SetActive(true);
            flames.Play(); rings.Play();
        }

        // Burst at the palm — flames up and one shockwave ring.
        void Erupt()
        {
            // Erupts at the root, where the hand starts.
            Vector3 at = Root();
            GameObject b = SnK.Root("arm_erupt", at);
            NrTone tone = SnTones.Gold;
            SnK.Flames(b.transform, "burst", 10, 0.2f * scale, 2f * scale, 5f * scale,
                0.14f * scale, 0.3f * scale, tone, 1.50f, 0.25f, 0.50f);
            new NrP(b.transform, "ring").Life(0.16f, 0.16f).Size(1.4f * scale, 1.4f * scale)
                .Burst(1, 0f).Point().Rot3D().Mesh(NrMat.Flat(1.7f, true), NrMesh.Ring)
                .Steps((0f, tone.core), (0.4f, tone.body)).SizeOver(NrCurves.Shock);
            NrK.Go(b, 0.8f);
        }

        // Grab: star, ring, sparks and flames at the grip, a little ground collar if it's low, a touch of shake.
        void Clamp(Vector3 p)
        {
            var a = SnTones.Gold;
            Vector3 dir = p - Root();
            // Falls back to world forward when the grip point sits on the root, so the rotation
            // below stays defined.
            Vector3 fwd = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            // Swaps the up hint when fwd is nearly vertical; LookRotation with a parallel up
            // vector would be degenerate.
            GameObject go = SnK.Root("arm_grab", p, Quaternion.LookRotation(fwd, Mathf.Abs(fwd.y) > 0.95f ? Vector3.forward : Vector3.up));
            Transform g = go.transform; float s = scale;
            new NrP(g, "star").Life(0.07f, 0.07f).Size(1.6f * s, 1.6f * s).Burst(1, 0f).Point().Roll()
                .Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.8f, true)).Color(a.core);
            new NrP(g, "ring").Life(0.16f, 0.16f).Size(2f * s, 2f * s).Burst(1, 0f).Point().LocalAlign()
                .At(Vector3.zero, new Vector3(90, 0, 0)).Mesh(NrMat.Flat(1.6f, true), NrMesh.BandThin)
                .Steps((0f, a.core), (0.3f, a.body), (0.7f, a.dark)).SizeOver(NrCurves.Shock);
            new NrP(g, "glints").Life(0.15f, 0.3f).Speed(6f * s, 12f * s).Size(0.05f, 0.08f).Burst(8, 0f)
                .Sphere(0.3f * s, 1f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0f, 0f).Color(a.core, a.body)
                .SizeOver(NrCurves.Shrink).Drag(0.3f, 0f, 0f).Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.8f, true), true, 0.1f);
            SnK.Flames(g, "flames", 8, 0.25f * s, 1.5f * s, 4f * s, 0.12f * s, 0.26f * s, a, 1.50f, 0.25f, 0.45f);
            float h = SnK.Above(p);
            // The dust collar is added only when SnK.Above returns less than 1.6 * scale.
            if (h < 1.6f * s)
            {
                Vector3 l = SnK.Ground(p);
                GameObject ring = SnK.Root("arm_grab_dust", l);
                SnK.DustRing(ring.transform, 0.4f * s, 5f * s, 10, 0.45f * s, 0.9f);
                NrK.Go(ring, 1.3f);
            }
            // Shake grows with the square root of scale: scale 4 gives 10, not 20.
            NrK.Shake(p, 5f * Mathf.Sqrt(s));
            NrK.Go(go, 0.8f);
        }

        void Gone()
        {
            // Uses Root(), so when the owner is gone the puff appears at the last root seen.
            Vector3 place = Root();
            GameObject b = SnK.Root("arm_gone", place);
            SnK.Flames(b.transform, "puff", 7, 0.15f * scale, 1f * scale, 3f * scale,
                0.12f * scale, 0.24f * scale, SnTones.Gold, 1.50f, 0.20f, 0.40f);
            NrK.Go(b, 0.6f);
            Destroy(gameObject);
        }

        // Late, so the held target has already moved this frame.
        void LateUpdate()
        {
            float dt = Time.deltaTime; t += dt; life += dt;
            // Outside battle the arm is removed without a puff after a one-second grace period.
            if (!NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }   // battle ended
            // If the owner transform is destroyed, the arm puffs out at the owner's last root, because
            // Root falls back to the last position it saw.
            if (!from && !retracting) { Gone(); return; }                         // owner is gone
            // A grab never releases on its own — take it back after long enough.
            if (life > 25f && !retracting) StartCoroutine(Retract(0.2f));
            // Following the held target is skipped when MoveTip drives the tip or the arm is
            // retracting.
            if (held && !driven && !retracting) tip = held.position + heldOffset; // carried hand
            driven = false;
            // A step of dt / 0.08 per frame means a full open-to-closed change takes 0.08 seconds.
            close = Mathf.MoveTowards(close, closeTarget, dt / 0.08f);
            if (t >= nextWob)
            {
                // Every 1/12 of a second new wobble targets are drawn.
                nextWob = t + 1f / 12f;                  // ~12 new directions a second
                wobAt = Random.insideUnitSphere; wobBt = Random.insideUnitSphere;
            }
            // Frame-rate independent smoothing: at 60 fps each frame moves about 21% of the way
            // toward the target.
            wobA = Vector3.Lerp(wobA, wobAt, 1f - Mathf.Exp(-14f * dt));
            wobB = Vector3.Lerp(wobB, wobBt, 1f - Mathf.Exp(-14f * dt));

            Vector3 root = Root();
            Draw(root);

            // A ring needs both more than 1.3 * scale travelled since the last one and a speed
            // above 9 units per second; 0.2 units a frame at 60 fps is 12, which qualifies.
            travelled += (tip - lastTip).magnitude;
            Vector3 vel = (tip - lastTip) / Mathf.Max(0.0001f, dt);
            if (rings && travelled > 1.3f * scale && vel.magnitude > 9f)
            {
                travelled = 0f;
                rings.Emit(new ParticleSystem.EmitParams
                {
                    position = tip, applyShapeToPosition = false,
                    rotation3D = Quaternion.FromToRotation(Vector3.up, vel.normalized).eulerAngles, startSize = 1.2f * scale,
                }, 1);
            }
            // Updated after the speed check, so next frame measures this frame's movement.
            lastTip = tip;
            // Runs after Draw because it reuses the c1 and c2 Draw just computed.
            Shed(root, dt);
        }

        /// <summary>
        /// Cubic Bernstein form: u = 0 gives a, u = 1 gives d, and b, cc only pull the curve.
        /// </summary>
        Vector3 Bez(Vector3 a, Vector3 b, Vector3 cc, Vector3 d, float u)
        {
            float o = 1 - u;
            return o * o * o * a + 3 * o * o * u * b + 3 * o * u * u * cc + u * u * u * d;
        }

        void Draw(Vector3 root)
        {
            // Buffers are cleared first, so a too-short arm leaves an empty mesh and no hand.
            v.Clear(); c.Clear(); tri.Clear();
            Vector3 full = tip - root; float len = full.magnitude;
            if (len > 0.05f * scale)
            {
                Vector3 fwd = SnK.Flat(full, Vector3.forward);
                // n is horizontal and perpendicular to fwd; elbow scales and signs it, setting the
                // side and depth of the bow.
                float s = scale; Vector3 n = Vector3.Cross(Vector3.up, fwd) * elbow;
                // Both controls rise, bow sideways and wobble in proportion to length, so a longer
                // arm arcs more. The root control leans forward and the tip control leans back.
                c1 = root + Vector3.up * (0.16f * len + 0.35f * s) + fwd * 0.2f * len + n * 0.14f * len + wobA * 0.05f * len;
                c2 = tip + Vector3.up * (0.12f * len + 0.15f * s) - fwd * 0.25f * len + n * 0.08f * len + wobB * 0.04f * len;

                // Roughly one segment per 0.22 * scale: a 3-unit arm at scale 1 gets round(13.6) =
                // 14, clamped to 8 through 30.
                int segs = Mathf.Clamp(Mathf.RoundToInt(len / (0.22f * s)), 8, 30);
                var path = new List<Vector3>(segs + 1); var rad = new List<float>(segs + 1);
                for (int i = 0; i <= segs; i++)
                {
                    float u = i / (float)segs;
                    path.Add(Bez(root, c1, c2, tip, u));
                    // The profile is 0.30 at the root, 0.36 at a quarter, back to 0.30 at 0.6,
                    // then 0.22 at the tip.
                    float r = u < 0.25f ? Mathf.Lerp(0.30f, 0.36f, u / 0.25f)
                        : u < 0.6f ? Mathf.Lerp(0.36f, 0.30f, (u - 0.25f) / 0.35f)
                        : Mathf.Lerp(0.30f, 0.22f, (u - 0.6f) / 0.4f);
                    // A ±7% ripple travels along the arm over time.
                    r *= s * (1f + 0.07f * Mathf.Sin(u * 17f + t * 9f));
                    // Pinches the root: at u = 0 the radius is at most 0.12 * scale, and the limit
                    // grows with u * len * 0.5.
                    rad.Add(Mathf.Min(r, 0.12f * s + u * len * 0.5f));
                }
                Tube(path, rad, 7, false);
                var hull = new List<float>(rad.Count);
                foreach (float r in rad) hull.Add(r * 1.16f + 0.012f * s);
                // The hull is 16% wider plus a small offset, wound in reverse and colored ColRim;
                // where back faces are culled it shows only as a dark rim around the body.
                Tube(path, hull, 7, true);

                // The hand is aimed along the last 6% of the curve, so it lines up with the arm's
                // end.
                Vector3 dir = tip - Bez(root, c1, c2, tip, 0.94f);
                dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : fwd;
                Hand(tip, dir);
            }
            mesh.Clear();
            mesh.SetVertices(v); mesh.SetColors(c); mesh.SetTriangles(tri, 0);
            // Bounds are recalculated because the vertices move every frame.
            mesh.RecalculateBounds();
        }

        Color Shade(Vector3 n, bool rim)
        {
            if (rim) return ColRim.linear;
            // Faces lit by the sun (dot above 0.35) get the light color, steeply downward faces
            // the under color, and the rest the body color; all are converted to linear.
            Color cc = Vector3.Dot(n, sun) > 0.35f ? ColLight : n.y < -0.35f ? ColUnder : ColBody;
            return cc.linear;
        }

        void Tube(List<Vector3> path, List<float> rad, int sides, bool hull)
        {
            sun = Craters.SunDir;         // read it once per tube, not per quad
            int n = path.Count; var ring = new Vector3[n, sides];
            var right = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                // Central-difference tangent, one-sided at the two ends.
                Vector3 fwd = (path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
                if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.up;
                // The first ring's side vector comes from world up (or right when near vertical);
                // each later ring projects the previous side onto its own plane, so the tube does
                // not twist.
                Vector3 r = i == 0 ? Vector3.Cross(fwd, Mathf.Abs(fwd.y) < 0.9f ? Vector3.up : Vector3.right).normalized
                                   : Vector3.ProjectOnPlane(right, fwd).normalized;
                if (r.sqrMagnitude < 1e-6f) r = Vector3.Cross(fwd, Vector3.right).normalized;
                right = r;
                Vector3 u = Vector3.Cross(fwd, r);
                for (int k = 0; k < sides; k++)
                {
                    float a = k / (float)sides * Mathf.PI * 2f;
                    ring[i, k] = path[i] + (r * Mathf.Cos(a) + u * Mathf.Sin(a)) * rad[i];
                }
            }
            // Joins consecutive rings with quads, wrapping the last side around to the first.
            for (int i = 0; i < n - 1; i++)
                for (int k = 0; k < sides; k++)
                {
                    int k2 = (k + 1) % sides;
                    Quad(ring[i, k], ring[i, k2], ring[i + 1, k2], ring[i + 1, k], hull);
                }
            // Only the root end is capped; the tip end stays open.
            for (int k = 0; k < sides; k++)
                Tri(path[0], ring[0, (k + 1) % sides], ring[0, k], hull);
        }

        void Quad(Vector3 a, Vector3 b, Vector3 cc, Vector3 d, bool hull)
        {
            Tri(a, b, cc, hull); Tri(a, cc, d, hull);
        }

        void Tri(Vector3 a, Vector3 b, Vector3 cc, bool hull, Color? col = null)
        {
            Vector3 nrm = Vector3.Cross(b - a, cc - a);
            // Zero-area triangles are dropped, so nothing divides by a zero-length normal.
            if (nrm.sqrMagnitude < 1e-12f) return;
            nrm.Normalize();
            // An explicit color, used for claws, overrides normal-based shading.
            Color cl = col.HasValue ? col.Value.linear : Shade(nrm, hull);
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(cc);
            c.Add(cl); c.Add(cl); c.Add(cl);
            // The normal is computed before the winding flip, but hull faces use the rim color
            // whatever their normal.
            if (hull) { tri.Add(i); tri.Add(i + 2); tri.Add(i + 1); }     // facing inward
            else { tri.Add(i); tri.Add(i + 1); tri.Add(i + 2); }
        }

        // A flattened palm with its hull, then five digits that curl with the
        // close amount.
        void Hand(Vector3 p, Vector3 fwd)
        {
            float s = scale;
            // ty is the palm's up, perpendicular to fwd; world forward stands in when fwd is
            // vertical.
            Vector3 ty = Vector3.ProjectOnPlane(Vector3.up, fwd);
            if (ty.sqrMagnitude < 0.0001f) ty = Vector3.ProjectOnPlane(Vector3.forward, fwd);
            ty.Normalize();
            Vector3 tx = Vector3.Cross(ty, fwd);              // across the face
            // The palm spans from 0.16 behind the tip to 0.22 past it.
            var pv = new List<Vector3> { p - fwd * 0.16f * s, p + fwd * 0.22f * s };
            var pr = new List<float> { 0.27f * s, 0.32f * s };
            PalmTube(pv, pr, tx, ty, false);
            var pr2 = new List<float> { pr[0] * 1.16f + 0.012f * s, pr[1] * 1.16f + 0.012f * s };
            PalmTube(pv, pr2, tx, ty, true);

            // Four fingers, then an opposed thumb out of the outside.
            float[] side = { -0.22f, -0.075f, 0.075f, 0.22f };
            for (int fi = 0; fi < 5; fi++)
            {
                bool thumb = fi == 4;
                Vector3 mcp; Vector3 base_;
                if (thumb)
                {
                    // The thumb starts from the tx side and turns -55 degrees about ty.
                    mcp = p + tx * 0.36f * s - ty * 0.05f * s;
                    base_ = Quaternion.AngleAxis(-55f, ty) * fwd;
                }
                else
                {
                    mcp = p + fwd * 0.27f * s + tx * side[fi] * s * 1.5f;
                    // The finger spread angles come out as -13.5, -4.5, 4.5 and 13.5 degrees.
                    base_ = Quaternion.AngleAxis((fi - 1.5f) * 9f, ty) * fwd;
                }
                Vector3 ax = Vector3.Cross(base_, ty).normalized;
                // The curl, 12 degrees open to 72 closed, is applied at each of the three joints,
                // so a closed digit bends up to 216 degrees.
                float curl = Mathf.Lerp(12f, 72f, close);
                // Three phalanges per digit, tapering to a point.
                var pts = new List<Vector3> { mcp }; var rs = new List<float> { 0.1f * s };
                Vector3 q = mcp, d = base_;
                float[] len = thumb ? new[] { 0.19f, 0.16f, 0.15f } : new[] { 0.22f, 0.18f, 0.21f };
                for (int ph = 0; ph < 3; ph++)
                {
                    d = Quaternion.AngleAxis(curl, ax) * d;
                    q += d * len[ph] * s;
                    pts.Add(q);
                    // Radii taper 0.1, 0.088, 0.072, then 0 at the tip point.
                    rs.Add(ph == 2 ? 0f : (0.088f - 0.016f * ph) * s);
                }
                Finger(pts, rs);
            }
        }

        void PalmTube(List<Vector3> path, List<float> rad, Vector3 side, Vector3 up, bool hull)
        {
            var ring = new Vector3[2, 6];
            for (int i = 0; i < 2; i++)
                for (int k = 0; k < 6; k++)
                {
                    float a = k / 6f * Mathf.PI * 2f;
                    // An ellipse 1.35 wide by 0.55 thick gives the palm its flat shape.
                    ring[i, k] = path[i] + (side * Mathf.Cos(a) * 1.35f + up * Mathf.Sin(a) * 0.55f) * rad[i];
                }
            for (int k = 0; k < 6; k++)
            {
                int k2 = (k + 1) % 6;
                Quad(ring[0, k], ring[0, k2], ring[1, k2], ring[1, k], hull);
                // Unlike Tube, both ends are capped.
                Tri(path[0], ring[0, k2], ring[0, k], hull);
                Tri(path[1], ring[1, k], ring[1, k2], hull);
            }
        }

        void Finger(List<Vector3> pts, List<float> rr)
        {
            int n = pts.Count; var ring = new Vector3[n, 5];
            for (int i = 0; i < n; i++)
            {
                Vector3 fwd = (pts[Mathf.Min(i + 1, n - 1)] - pts[Mathf.Max(i - 1, 0)]).normalized, f = fwd;
                // Each ring builds its frame from scratch without carrying the side vector along;
                // digits are short enough for this.
                Vector3 r = Vector3.Cross(f, Mathf.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 u = Vector3.Cross(fwd, r);
                for (int k = 0; k < 5; k++)
                {
                    float a = k / 5f * Mathf.PI * 2f;
                    ring[i, k] = pts[i] + (r * Mathf.Cos(a) + u * Mathf.Sin(a)) * rr[i];
                }
            }
            for (int i = 0; i < n - 1; i++)
                for (int k = 0; k < 5; k++)
                {
                    int k2 = (k + 1) % 5;
                    // The last segment closes to a point as a cone in the claw color.
                    if (i == n - 2)
                        Tri(ring[i, k], ring[i, k2], pts[i + 1], false, ColClaw);   // claw tip
                    else Quad(ring[i, k], ring[i, k2], ring[i + 1, k2], ring[i + 1, k], false);
                }
        }

        // Embers shed along the curve, more for a longer arm.
        void Shed(Vector3 root, float dt)
        {
            // Embers stop while retracting.
            if (!flames || retracting) return;
            float len = (tip - root).magnitude;
            // Count per frame: at dt 1/60, len 4 and scale 1, (14 + 36) / 60 ≈ 0.83, plus a random
            // 0 to 1, rounds to 1 or 2; capped at 8.
            int burst = Mathf.Min(8, Mathf.RoundToInt(dt * (14f + 9f * len / scale) + Random.value));
            for (int i = 0; i < burst; i++)
            {
                float u = Random.value;
                // Spawns at a random point on the same curve Draw used, jittered within 0.18 *
                // scale.
                Vector3 at = Bez(root, c1, c2, tip, u) + Random.insideUnitSphere * 0.18f * scale;
                flames.Emit(new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = Vector3.up * Random.Range(0.6f, 1.4f) * scale + Random.insideUnitSphere * 0.5f,
                    startSize = Random.Range(0.1f, 0.22f) * scale, startLifetime = Random.Range(0.25f, 0.45f),
                    rotation3D = Random.insideUnitSphere * 180f, applyShapeToPosition = false,
                }, 1);
            }
        }

        /// <summary>
        /// The mesh was created in code, so it is destroyed along with the component.
        /// </summary>
        void OnDestroy() { if (mesh) Destroy(mesh); }
    }
}
