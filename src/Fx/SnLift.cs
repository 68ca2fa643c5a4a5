/*
 * Tears pieces out of a disc of ground, raises them over time and holds them up until one release
 * call takes them away. Rise builds the host inactive, lets Setup make every piece hidden with a
 * staggered start, then activates it. Update runs each piece through wait, a 0.1 s tear out of the
 * ground, a smoothstep rise, and a hover with bob, jitter and optional orbit. Release then sends
 * pieces falling (Drop), off as physics chunks (Fling) or homing on a target (Pull). Only the
 * first release has any effect, and Drop fires by itself 8 s after the rise time. Pieces still
 * waiting or tearing at release are removed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NR.Fx
{
    // Lifts pieces of the ground and holds them up.
    //
    //   SnLift lift = SnLift.Rise(centre, r0, r1, count, h0, h1, seconds, size);
    //   lift.Orbit     = speed;       // drift around the centre while up
    //   lift.Drop()                   every held piece falls, lands and
    //                                 tumbles on as a physics chunk
    //   lift.Fling(origin, speed)     every held piece is thrown away from
    //                                 the origin as a physics chunk
    //   lift.Pull(to, seconds, done)  every held piece flies into the target;
    //                                 done fires when the last arrives
    public class SnLift : MonoBehaviour
    {
        public Vector3 Centre => centre;
        /// <summary>
        /// Counts dead pieces too, since the list is only cleared in OnDestroy.
        /// </summary>
        public int Count => pieces.Count;
        // rotation speed in degrees per second about the centre, 0 = fixed
        public float Orbit;
        // starting downward speed of a piece when Drop releases it
        public float DropSpeed = 9f;
        public static SnLift Rise(Vector3 centre,
            float r0, float r1, int count,         // disc radius it takes from, inner ring first
            float h0, float h1,                    // rise height range
            float seconds, float size = 1f)
        {
            var go = new GameObject("JJK_snfx_lift");
            // Count is clamped to 1–60 and seconds to at least 0.2; the object is activated only
            // after Setup and SetLayer have run.
            go.SetActive(false);
            go.layer = 2;
            SnLift l = go.AddComponent<SnLift>();
            l.Setup(centre, r0, r1, Mathf.Clamp(count, 1, 60), h0, h1,
                Mathf.Max(0.2f, seconds), size);
            FxUtil.SetLayer(l.gameObject);
            go.SetActive(true);
            return l;
        }
        private class Piece
        {
            public Transform t;
            public Mesh mesh;
            public Vector3 home;        // ground point it was cut from
            public Vector3 top;
            public Vector3 pos, vel, spin, jit;
            public Quaternion rot;
            public float start, riseDur, size, groundY, angle, radius, lift;
            public int state;           // 0 wait 1 tear 2 rise 3 held 4 drop 5 pull 9 dead
            public bool slab;           // slab or loose rock
        }
        private readonly List<Piece> pieces = new List<Piece>();
        /// <summary>
        /// groundN is the ground normal at the centre; it tilts every piece's tear offset, rise
        /// direction and start rotation.
        /// </summary>
        private Vector3 centre, groundN = Vector3.up;
        private Material topMat, sideMat, rockMat;
        private ParticleSystem shed;
        /// <summary>
        /// nextJit limits jitter updates to 12 per second, and autoDrop is the time at which Drop
        /// runs unprompted.
        /// </summary>
        private float t, nextJit, autoDrop = 10f, landShake;
        private Transform pullTo;
        /// <summary>
        /// pullDur stays 0 until Pull runs, which is what gates the completion check in Update.
        /// </summary>
        private float pullDur, pullT;
        private System.Action onPulled;
        /// <summary>
        /// released is set by the first Drop, Fling or Pull, and makes every later call return
        /// early.
        /// </summary>
        private bool pulledDone, released;

        private void Setup(Vector3 c0, float r0, float r1, int count,
            float h0, float h1, float seconds, float size)
        {
            centre = SnK.Ground(c0, out groundN);
            transform.position = centre;
            Color g = GroundColor.Sample(centre, groundN, Mathf.Clamp(r1, 1f, 8f));
            topMat = NrMat.Earth(g, 0.42f);
            // Side colour is the ground colour moved 30% toward rock, darkened to 90% and made
            // opaque again.
            Color s = Color.Lerp(g, NrTones.Rock, 0.3f) * 0.9f; s.a = 1f;
            sideMat = NrMat.Earth(s, 0.62f);
            Color k = Color.Lerp(g, NrTones.Rock, 0.35f); k.a = 1f;
            rockMat = NrMat.Earth(k, 0.6f);
            autoDrop = seconds + 8f;
            // A looping system with emission turned off, so its particles come only from ShedAt's
            // manual Emit.
            shed = new NrP(transform, "shed").Loop(1f).Life(0.5f, 0.9f)
                .Size(0.08f, 0.2f).Rot3D().Gravity(1.2f)
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                .SizeOver(NrCurves.C(0f, 0.5f, .2f, 1f, 1f, 0f)).Spin3D(60f).Max(400).ps;
            var em = shed.emission; em.enabled = false;
            for (int i = 0; i < count; i++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                // The square root of a random value spreads pieces evenly by area between r0 and
                // r1; with r0 1 and r1 5, a roll of 0.25 gives sqrt 0.5 and a radius of 3.
                float rr = Mathf.Lerp(r0, r1, Mathf.Sqrt(Random.value));
                Vector3 d = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rr;
                // Ground is probed from 2 above; if the hit is more than 3 off the centre height,
                // the flat point is used instead.
                Vector3 home = SnK.Ground(centre + d + Vector3.up * 2f);
                if (Mathf.Abs(home.y - centre.y) > 3f) home = centre + d;
                // About 86% are slabs. Size is 0.35–0.85 × size, with a 10% chance of 1.35×
                // larger.
                bool slab = Random.value < 0.86f;
                float ss = Random.Range(0.35f, 0.85f) * size * (Random.value < 0.1f ? 1.35f : 1f);
                var p = new Piece
                {
                    home = home, size = ss, slab = slab, angle = ang, radius = rr,
                    start = Random.Range(0f, 0.22f) * seconds,
                    riseDur = seconds * Random.Range(0.75f, 1f),
                    lift = Random.Range(h0, h1) * (slab ? 1f : 1.1f),
                    spin = Random.onUnitSphere * Random.Range(18f, 60f),
                    rot = Quaternion.FromToRotation(Vector3.up, groundN) *
                        Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up),
                };
                Build(p);
                // Kept hidden until its start time in Update.
                p.t.gameObject.SetActive(false);
                pieces.Add(p);
            }
        }

        private void Build(Piece p)
        {
            Mesh m;
            Material[] mats;
            if (p.slab)
            {
                // low wide prism, top is the ground, bottom angled in and down
                var b = new MdBuild { ambient = 1f, direct = 0f };
                int sides = Random.Range(5, 8);
                List<Vector3> top = new List<Vector3>();
                float a0 = Random.value * 6.28f;
                for (int i = 0; i < sides; i++)
                {
                    // Corners are evenly spaced around a random start angle, each jittered ±0.25
                    // rad, at a radius of 0.35–0.55.
                    float a = a0 + i * Mathf.PI * 2f / sides + Random.Range(-.25f, .25f);
                    float rr = 0.5f * Random.Range(0.7f, 1.1f);
                    top.Add(new Vector3(Mathf.Cos(a) * rr, Random.Range(-.03f, .03f), Mathf.Sin(a) * rr));
                }
                // The ring is reversed, and the two fans below use opposite index orders, so the
                // top and bottom faces wind in opposite directions.
                top.Reverse();
                float h = Random.Range(0.3f, 0.55f);
                // The top fan uses submesh 0 (topMat); the bottom fan and the side quads use
                // submesh 1 (sideMat).
                for (int i = 1; i + 1 < top.Count; i++) b.Tri(top[0], top[i + 1], top[i], Color.white, 0, false);
                Vector3 dn = Vector3.down * h;
                List<Vector3> bot = new List<Vector3>();
                // Each bottom vertex is pulled in to 60–85% and pushed down by 0.8–1.2 × h on its
                // own, so the underside is uneven.
                foreach (var v in top) bot.Add(v * Random.Range(.6f, .85f) + dn * Random.Range(.8f, 1.2f));
                for (int i = 1; i + 1 < bot.Count; i++) b.Tri(bot[0], bot[i], bot[i + 1], Color.white, 1, false);
                for (int i = 0; i < top.Count; i++)
                {
                    // j wraps to 0 so the last side quad closes the ring.
                    int j = (i + 1) % top.Count;
                    b.Quad(top[i], top[j], bot[j], bot[i], Color.white, 1, false);
                }
                m = b.Make("sn_slab");
                mats = new[] { topMat, sideMat };
            }
            else
            {
                // Instantiate makes a separate mesh, since Throw later rescales this piece's
                // vertices in place.
                m = Object.Instantiate(MdMesh.Rock(Random.Range(1, 12), 1, .26f));
                // Shrunk again to 0.8 scale below, so a rock ends up at 0.6 of a slab with the
                // same roll.
                p.size *= 0.75f;  // rocks come out smaller than slabs
                m.name = "JJK_snfx_rock";
                mats = new[] { rockMat };
            }
            var o = MdK.Obj("JJK_snfx_piece", null, m, mats, true);
            o.GetComponent<MeshRenderer>().receiveShadows = true;
            o.transform.localScale = Vector3.one * p.size * (p.slab ? 1f : 0.8f);
            // Throw clears this ownership before passing the mesh on to a physics chunk.
            MdK.Own(o, m);
            p.t = o.transform; p.mesh = m;
        }

        public void Drop()
        {
            if (released) return;
            released = true;
            foreach (var p in pieces)
                if (p.state < 4 && p.t)
                {
                    // Pieces still waiting or tearing are removed rather than dropped.
                    if (p.state < 2) { Kill(p); continue; }
                    p.state = 4; p.vel = Vector3.down * DropSpeed * Random.Range(.85f, 1.15f);
                    // A start delay of up to 0.06 s keeps pieces from falling in lockstep; until
                    // then, case 4 only shakes them in place.
                    p.start = t + Random.Range(0f, .06f);
                    RaycastHit hit;
                    // Ground is re-probed from the piece's current position, falling back to its
                    // home height on a miss.
                    p.groundY = Combat.StaticCast(p.pos + Vector3.up * 0.3f, Vector3.down, 60f, out hit, 0f)
                        ? hit.point.y : p.home.y;
                }
        }
        // fly away from a point, each on its own arc
        public void Fling(Vector3 from, float speed)
        {
            if (released) return;
            released = true;
            foreach (var p in pieces)
            {
                // Pieces already falling, being pulled or dead are left alone.
                if (!p.t || p.state >= 4) continue;
                if (p.state < 2) { Kill(p); continue; }
                Vector3 dir = SnK.Flat(p.pos - from, Random.onUnitSphere)
                              * speed * Random.Range(.7f, 1.2f)
                              + Vector3.up * speed * Random.Range(.25f, .55f);
                Throw(p, dir);
            }
        }
        // every held piece flies into a point and shrinks as it nears it.
        // onAllIn fires once the last one reaches it.
        public void Pull(Transform to, float seconds, System.Action onAllIn = null)
        {
            if (released || !to) return;
            released = true;
            // pullDur is at least 0.1; pullT only advances while the target still exists.
            pullTo = to; pullDur = Mathf.Max(.1f, seconds); pullT = 0f;
            onPulled = onAllIn;
            foreach (var p in pieces)
            {
                if (!p.t || p.state >= 4) continue;
                if (p.state < 2) { Kill(p); continue; }
                p.state = 5; p.vel = Vector3.up * 2f;
                // A small upward kick, with starts staggered over the first 30% of pullDur.
                p.start = t + Random.Range(0f, .3f) * pullDur;
            }
        }

        private void Kill(Piece p)
        {
            p.state = 9;
            if (p.t) Object.Destroy(p.t.gameObject);
        }
        // bakes the piece's scale into its mesh and hands it to a physics chunk
        private void Throw(Piece p, Vector3 v)
        {
            // Marked dead first, so the piece counts as gone even if its object was already
            // destroyed.
            p.state = 9;
            if (!p.t) return;
            var owner = p.t.GetComponent<Craters.MeshOwner>();
            if (owner) owner.mesh = null;  // Own() destroys any mesh you hand over
            var mats = p.t.GetComponent<MeshRenderer>().sharedMaterials;
            // Reads x as the uniform scale, matching how Build and the pull state set the scale;
            // baking it in lets the physics chunk show the same size at scale 1.
            float s = p.t.localScale.x;
            Mesh m = p.mesh;
            var vs = m.vertices;
            for (int i = 0; i < vs.Length; i++) vs[i] *= s;
            m.vertices = vs;
            m.RecalculateBounds();
            MdChunk.ThrowMesh(p.t.position, p.t.rotation, v, m, mats,
                Random.Range(8f, 12f));
            // The mesh now belongs to the physics chunk, so the piece drops its reference.
            p.mesh = null;
            Object.Destroy(p.t.gameObject);
        }

        private void Update()
        {
            float dt = Time.deltaTime; t += dt;
            if (!NR.Abilities.NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }
            // True at most 12 times a second, when the jitter offsets are renewed.
            bool jiggle = t >= nextJit;
            if (jiggle) nextJit = t + 1f / 12f;
            if (!released && t > autoDrop) Drop();
            if (pullTo) pullT += dt;
            bool any = false; int landed = 0;
            foreach (var p in pieces)
            {
                if (p.state == 9) continue;
                // An object destroyed elsewhere marks its piece dead.
                if (!p.t) { p.state = 9; continue; }
                any = true;
                switch (p.state)
                {
                    case 0:
                        if (t < p.start) continue; p.state = 1;
                        p.t.gameObject.SetActive(true);
                        // Appears a quarter of its size sunk into the ground along the normal, and
                        // spawns the tear dust.
                        p.pos = p.home - groundN * p.size * 0.25f;
                        p.t.SetPositionAndRotation(p.pos, p.rot);
                        Tear(p); continue;
                    case 1:
                    {
                        // The tear lasts 0.1 s, lifting from −0.25 to +0.3 × size along the normal
                        // with a tilt of up to 8 degrees.
                        float k = (t - p.start) / 0.1f;
                        p.pos = p.home + groundN * Mathf.Lerp(-p.size * .25f, p.size * 0.3f,
                            MdK.EaseOut(k));
                        p.t.SetPositionAndRotation(p.pos, p.rot *
                            Quaternion.Euler(p.spin.normalized * 8f * MdK.EaseOut(k)));
                        if (k >= 1f) p.state = 2; continue;
                    }
                    case 2: case 3:
                    {
                        // The rise begins after the 0.1 s tear; ke is a smoothstep of u, so u 0.25
                        // gives 0.156 and u 0.5 gives 0.5.
                        float u = Mathf.Clamp01((t - p.start - 0.1f) / p.riseDur);
                        float ke = u * u * (3f - 2f * u);
                        if (u >= 1f) p.state = 3;
                        // angle feeds Cos and Sin directly, so it advances by Orbit × dt as
                        // radians, ramping from 40% to full speed as the piece rises.
                        if (Orbit != 0f) p.angle += Orbit * dt * Mathf.Lerp(.4f, 1f, ke);
                        Vector3 d = new Vector3(Mathf.Cos(p.angle), 0f, Mathf.Sin(p.angle)) * p.radius;
                        // While orbiting, the base is rebuilt on the circle around the centre,
                        // keeping home's height offset; otherwise it is home exactly.
                        Vector3 @base = Orbit != 0f
                            ? centre + d + (p.home.y - centre.y) * Vector3.up
                            : p.home;
                        // Held pieces bob by up to 5% of their size, with the phase offset by
                        // their start time.
                        Vector3 bob = p.state == 3
                            ? Vector3.up * Mathf.Sin((t + p.start * 7f) * 2.1f) * 0.05f * p.size : Vector3.zero;
                        // Jitter is kept in p.jit and only added to the drawn position, never to
                        // p.pos.
                        if (jiggle) p.jit = Random.insideUnitSphere * 0.035f * Mathf.Sqrt(p.size);
                        p.pos = @base + groundN * (p.size * 0.3f + p.lift * ke) + bob;
                        // Spin slows to half speed as the rise completes.
                        p.rot = p.rot * Quaternion.Euler(p.spin * dt * Mathf.Lerp(1f, .5f, ke));
                        p.t.SetPositionAndRotation(p.pos + p.jit, p.rot);
                        // The chance per frame is dt × 6 × size; a size 0.5 piece at 60 fps sheds
                        // on about 5% of frames.
                        if (Random.value < dt * 6f * p.size) ShedAt(p.pos - Vector3.up * p.size * .25f, p.size);
                        continue;
                    }
                    case 4:
                        // While waiting for its staggered start, the piece only trembles around
                        // its held position.
                        if (t < p.start) { p.t.position = p.pos + Random.insideUnitSphere * 0.03f; continue; }
                        p.vel += Vector3.down * 70f * dt;
                        p.pos += p.vel * dt;
                        p.rot = p.rot * Quaternion.Euler(p.spin * dt * 2f);
                        // Lands when its centre is 0.3 × size above the ground, then gets a small
                        // random kick as a physics chunk.
                        if (p.pos.y - p.size * .3f <= p.groundY)
                        {
                            p.pos.y = p.groundY + p.size * .3f;
                            p.t.SetPositionAndRotation(p.pos, p.rot);
                            Land(p.pos, p.size); landed++;
                            Throw(p, new Vector3(Random.Range(-1.5f, 1.5f), Random.Range(1f, 2.5f), Random.Range(-1.5f, 1.5f)));
                            continue;
                        }
                        p.t.SetPositionAndRotation(p.pos, p.rot); continue;
                    case 5:
                    {
                        // If the target is destroyed mid-pull, the piece is thrown on with its
                        // current velocity.
                        if (!pullTo) { Throw(p, p.vel); continue; }
                        if (t < p.start)
                        { p.t.position = p.pos + Random.insideUnitSphere * 0.04f * p.size; continue; }
                        Vector3 to = pullTo.position - p.pos;
                        float d2 = to.magnitude;
                        // Pull toward the target ramps from 40 to 120 over pullDur, and speed is
                        // capped at 60.
                        p.vel += to / Mathf.Max(0.01f, d2) * Mathf.Lerp(40f, 120f, Mathf.Clamp01(pullT / pullDur)) * dt;
                        p.vel = Vector3.ClampMagnitude(p.vel, 60f);
                        p.pos += p.vel * dt;
                        p.rot = p.rot * Quaternion.Euler(p.spin * dt * 4f);
                        // Inside 2.5 units of the target, the piece shrinks toward 35% of its
                        // scale.
                        float f = Mathf.Clamp01(d2 / 2.5f);
                        p.t.SetPositionAndRotation(p.pos, p.rot);
                        p.t.localScale = Vector3.one * p.size * (p.slab ? 1f : 0.8f) * Mathf.Lerp(.35f, 1f, f);
                        // The catch radius of 0.6 grows by this frame's travel, so fast pieces
                        // cannot skip past the target.
                        if (d2 < 0.6f + p.vel.magnitude * dt) { Crush(p.pos, p.size); Kill(p); }
                        continue;
                    }
                }
            }
            if (landed > 0)
            {
                landShake += landed;
                // Shake strength is 3 + 1.5 per landing this frame, capped at 14.
                SnK.Shake(centre, Mathf.Min(14f, 3f + landed * 1.5f));
            }
            // After Pull, the callback fires once, on the first frame with no piece in state 5;
            // this can be the very next frame if none was held. Exceptions are logged.
            if (pullDur > 0f && !pulledDone)
            {
                bool left = false;
                foreach (var p in pieces) if (p.state == 5) left = true;
                if (!left) { pulledDone = true;
                    try { onPulled?.Invoke(); } catch (System.Exception e) { NRPlugin.Log.LogWarning("lift pull: " + e.Message); } }
            }
            // Once every piece is gone, the host is removed 1.2 s later.
            if (!any && t > 0.5f) Destroy(gameObject, 1.2f);
        }

        private void ShedAt(Vector3 p, float size)
        {
            if (!shed) return;
            shed.Emit(new ParticleSystem.EmitParams
            {
                position = p + Random.insideUnitSphere * size * 0.3f,
                velocity = Vector3.down * Random.Range(0.2f, 0.8f),
                startSize = Random.Range(0.06f, 0.16f) * Mathf.Sqrt(size),
                startLifetime = Random.Range(0.5f, 0.9f),
                rotation3D = Random.insideUnitSphere * 180f,
                applyShapeToPosition = false
            }, 1);
        }

        private void Tear(Piece p)
        {
            // The tear burst is turned to the ground normal so it sprays away from the surface.
            var root = SnK.Root("tear", p.home, Quaternion.FromToRotation(Vector3.up, groundN));
            new NrP(root.transform, "dust").Life(.45f, .8f).Speed(1.2f, 2.8f)
                .Size(.22f * p.size + .1f, .45f * p.size + .15f)
                .Burst(5).Circle(p.size * 0.45f, 0f, true, 360f).Rot3D()
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate)
                .Drag(.15f).Force(Vector3.up * 0.8f).Spin3D(40f);
            new NrP(root.transform, "chips").Life(.5f, .9f).Speed(1.5f, 3.5f)
                .Size(.04f, .1f).Burst(4).Cone(40f, p.size * 0.3f, true)
                .Gravity(2.5f).Rot3D().Mesh(NrMat.Earth(NrTones.Rock, .4f), NrMesh.Rocks)
                .SizeOver(NrCurves.Hold).Spin3D(300f);
            NrK.Go(root, 1.1f);
        }
        private static void Land(Vector3 p, float size)
        {
            var root = SnK.Root("slam", p, Quaternion.identity);
            var t = root.transform;
            // Landing effects never shrink below a scale of 0.4.
            float k = Mathf.Max(0.4f, size);
            new NrP(t, "dust").Life(.45f, .85f).Speed(3f * k, 6.5f * k).Size(.3f * k, .6f * k)
                .Burst(7).Circle(k * 0.4f, 0f, true, 360f).At(Vector3.down * k * 0.2f)
                .Rot3D().Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(.12f).Force(Vector3.up * 0.6f).Spin3D(40f);
            new NrP(t, "chips").Life(.5f, .9f).Speed(2f * k, 5f * k).Size(.05f * k, .12f * k)
                .Burst(5).Cone(50f, k * 0.3f, true).Gravity(2.5f).Rot3D()
                .Mesh(NrMat.Earth(NrTones.Rock, .4f), NrMesh.Rocks)
                .SizeOver(NrCurves.Hold).Spin3D(300f);
            NrK.Go(root, 1.1f);
        }
        private static void Crush(Vector3 p, float size)
        {
            // Unlike the landing effect, the crush burst scales with size directly, with no floor.
            var root = SnK.Root("crush", p, Quaternion.identity);
            new NrP(root.transform, "chips").Life(.2f, .4f).Speed(2f, 5f)
                .Size(.05f * size, .14f * size).Burst(6).Sphere(size * 0.3f, 1f)
                .Rot3D().Mesh(NrMat.Earth(NrTones.Rock, .4f), NrMesh.Rocks)
                .SizeOver(NrCurves.Shrink).Drag(.2f).Spin3D(400f);
            new NrP(root.transform, "dust").Life(.25f, .45f).Speed(1f, 2.5f)
                .Size(.2f * size, .4f * size).Burst(3).Sphere(size * 0.3f, 1f)
                .Rot3D().Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                .SizeOver(NrCurves.Pop).Drag(.2f);
            NrK.Go(root, 0.6f);
        }
        private void OnDestroy()
        {
            // Removes pieces still flown by hand; thrown or killed pieces already destroyed their
            // own objects.
            foreach (var p in pieces)
                if (p.t && p.state != 9) Object.Destroy(p.t.gameObject);
            pieces.Clear();
        }
    }
}
