/*
 * Throws a batch of rock chunks up and out from a ground point and flies each one by hand through
 * a rise, a hover and a fast fall, then hands it to a physics chunk where it lands. Throw builds
 * the host object and every chunk at once, all sharing one material. Update then moves every chunk
 * each frame using the shared timer t. The host destroys itself once no chunk is left, or after
 * its first second if the battle has ended, and OnDestroy removes any chunk objects still flown by
 * hand.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NR.Fx
{
    // Rocks thrown up and out; each hangs a moment, falls, and lands as a
    // physics chunk.
    //   SnDebris r = SnDebris.Throw(centre, radius, count, up, outward, hang, size);
    public class SnDebris : MonoBehaviour
    {
        private class Chunk
        {
            public Transform t;
            public Vector3 pos, vel, spin;
            public float size, hang = -1f, groundY;
            public int state;                   // 0 up 1 hang 2 drop 9 dead
            public Mesh mesh;
            public Material mat;
        }
        private readonly List<Chunk> list = new List<Chunk>();
        /// <summary>
        /// Seconds since the host was created; Update uses it for the out-of-battle teardown and to
        /// keep the host alive for at least 0.3 s.
        /// </summary>
        private float t;

        public static SnDebris Throw(Vector3 centre, float radius, int count,
            float up, float outward, float hang, float size = 1f,
            System.Nullable<Color> colour = default)
        {
            var s = new GameObject("JJK_snfx_debris") { layer = 2 }.AddComponent<SnDebris>();
            Vector3 ground = SnK.Ground(centre, out Vector3 n);
            s.transform.position = ground;
            // Uses the given colour, or a ground sample over the radius clamped to 1–8, then
            // blends 35% toward the rock tone and forces alpha to 1.
            Color c = Color.Lerp(colour ?? GroundColor.Sample(ground, n,
                Mathf.Clamp(radius, 1f, 8f)),
                NrTones.Rock, 0.35f);
            c.a = 1f;
            var mat = NrMat.Earth(c, 0.6f);
            // Count is clamped to 1–60, so zero or a negative count still throws one chunk.
            for (int i = 0; i < Mathf.Clamp(count, 1, 60); i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Start point: a random angle, 0.1–1 × radius out from the ground point and 0.4
                // above it; with radius 4 that is 0.4–4 units out.
                Vector3 home0 = ground + dir * Random.Range(0.1f, 1f) * radius + Vector3.up * 0.4f;
                // Chunk size is 0.3–0.8 × size, with about a 15% chance of being 1.6× larger, so
                // size 1 gives 0.3 to 1.28.
                float r = Random.Range(0.3f, 0.8f) * size * (Random.value < 0.15f ? 1.6f : 1f);

                // The mesh is stored in the Chunk so the physics chunk that replaces it on landing
                // keeps the same shape.
                Mesh m = MdMesh.Rock(Random.Range(1, 12), 1, .24f);
                var o = MdK.Obj("JJK_snfx_chunk", null, m, mat, true);
                o.transform.position = home0;
                o.transform.rotation = Random.rotation;
                o.transform.localScale = new Vector3(r * Random.Range(.85f, 1.3f),
                    r * Random.Range(.6f, 1f), r * Random.Range(.85f, 1.3f));

                s.list.Add(new Chunk
                {
                    t = o.transform, pos = home0, size = r, mesh = m, mat = mat,
                    vel = dir * outward * Random.Range(.5f, 1.2f)
                          + Vector3.up * Mathf.Min(up, 15f) * Random.Range(.65f, 1.1f),
                    spin = Random.onUnitSphere * Random.Range(90f, 300f),
                    hang = hang * Random.Range(.6f, 1.4f), groundY = ground.y,
                });
            }
            return s;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // Once the battle ends, the effect is removed after one second, and OnDestroy clears
            // the chunks.
            if (!NR.Abilities.NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }
            bool any = false;
            int landed = 0;
            foreach (var c in list)
            {
                // Skips chunks that have landed or whose object was destroyed elsewhere; any stays
                // false only when every chunk is skipped.
                if (c.state == 9 || !c.t) continue;
                any = true;
                switch (c.state)
                {
                    case 0:
                        // Rising: gravity is 19/s² and horizontal speed decays at 1.2/s. Below 1.2
                        // upward speed the chunk starts hanging with 15% of its velocity; an
                        // initial upward speed of 10 reaches that after about 0.46 s.
                        c.vel += Vector3.down * 19f * dt;
                        c.vel.x *= 1f - 1.2f * dt; c.vel.z *= 1f - 1.2f * dt;
                        if (c.vel.y < 1.2f) { c.state = 1; c.vel *= .15f; }
                        break;
                    case 1:
                        c.hang -= dt;
                        // Frame-rate independent exponential ease toward rest at rate 6/s.
                        c.vel = Vector3.Lerp(c.vel, Vector3.zero, 1f - Mathf.Exp(-6f * dt));
                        if (c.hang <= 0f)
                        {
                            // Falls at 6 down plus the leftover horizontal drift. Ground is
                            // re-probed from 0.3 above the current position down 80 units, keeping
                            // the old height on a miss.
                            c.state = 2; c.vel = Vector3.down * 6f + new Vector3(c.vel.x, 0f, c.vel.z);
                            RaycastHit hit;
                            c.groundY = Combat.StaticCast(c.pos + Vector3.up * 0.3f, Vector3.down, 80f, out hit, 0f)
                                ? hit.point.y : c.groundY;
                        }
                        break;
                    case 2:
                        c.vel += Vector3.down * 60f * dt;
                        // Lands when its lower edge, 35% of size below the centre, reaches the
                        // ground, and is snapped to rest exactly there.
                        if (c.pos.y - c.size * .35f <= c.groundY)
                        {
                            c.pos.y = c.groundY + c.size * .35f;
                            c.t.position = c.pos;
                            landed++;
                            Slam(c.pos, c.size);
                            // real physics from here: it slides and rests
                            MdChunk.Throw(c.pos, new Vector3(c.vel.x * .2f, Random.Range(1f, 2.5f), c.vel.z * .2f),
                                c.size, c.mat, Random.Range(8f, 12f), c.mesh, null);
                            Destroy(c.t.gameObject);
                            // Marking it 9 and continuing skips the shared movement code below for
                            // the destroyed object.
                            c.state = 9; continue;
                        }
                        break;
                }
                // Shared integration for the rise, hang and drop states; spin runs at 30% while
                // hanging.
                c.pos += c.vel * dt;
                c.t.position = c.pos;
                c.t.Rotate(c.spin * dt * (c.state == 1 ? .3f : 1f), Space.World);
            }
            // One shake per frame covers every landing that frame: strength 2 + landings, capped
            // at 10.
            if (landed > 0) SnK.Shake(transform.position, Mathf.Min(10f, 2f + landed));
            // Only removes the host after 0.3 s, so an empty frame at the very start does not end
            // it.
            if (!any && t > .3f) Destroy(gameObject);
        }

        private static void Slam(Vector3 p, float size)
        {
            var root = SnK.Root("debris_hit", p, Quaternion.identity);
            // Effect scale never drops below 0.4, so small chunks still kick up visible dust.
            float k = Mathf.Max(0.4f, size);
            new NrP(root.transform, "dust").Life(.4f, .8f).Speed(2.5f * k, 5.5f * k)
                .Size(.25f * k, .55f * k).Burst(6).Circle(k * 0.35f, 0f, true, 360f)
                .At(Vector3.down * k * 0.25f).Rot3D().Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(.12f).Force(Vector3.up * 0.6f).Spin3D(40f);
            NrK.Go(root, 1f);
        }
        private void OnDestroy()
        {
            foreach (var c in list)
                if (c.t && c.state != 9) Object.Destroy(c.t.gameObject);
        }
    }
}
