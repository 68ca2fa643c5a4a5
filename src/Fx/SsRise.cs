/*
 * Raises a ring of half-buried stones out of the ground around a point, holds them there with a
 * growing tremble, then drops them or throws them outward, and sinks and shrinks each one after it
 * lands. Each stone runs its own state machine (SPAWNED, RISING, FALLING, LANDING) driven by
 * Update against a shared clock t. Drop and Blast each switch the whole set to falling only once,
 * guarded by the shared released flag. Stones that have not started rising at that moment are
 * destroyed instead. If neither is called, Update calls Drop itself once t passes hold.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    public class SsRise : MonoBehaviour
    {
        /// <summary>
        /// True once Drop or Blast has run, whether called from outside or by the automatic drop in
        /// Update.
        /// </summary>
        public bool Released { get { return released; } }

        public static SsRise Make(Vector3 centre, float r0, float r1, int count, float seconds, float height,
            float size = 1f, float hold = 8f)
        {
            GameObject root = SsK.Root("rise", centre, Quaternion.identity);
            SsRise s = root.AddComponent<SsRise>();
            s.centre = centre;
            // The automatic drop never comes before `seconds`; for example, seconds 3 with the
            // default hold 8 gives 8, and seconds 10 gives 10.
            s.hold = Mathf.Max(seconds, hold);
            s.mat = NrMat.Earth(SsK.Earth(centre, 0.45f), 0.42f);
            for (int i = 0; i < count; i++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Taking the square root of the random value pushes radii outward, so stones cover
                // the area more evenly than a plain uniform radius would; with r0 = 0 the disc is
                // covered uniformly.
                float rr = Mathf.Lerp(r0, r1, Mathf.Sqrt(UnityEngine.Random.value));
                Vector3 at = SsK.Ground(centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr);
                // Base size is 0.2 to 0.8 times `size`, and about 18% of stones are 1.7 times
                // larger, up to 1.36 for size 1.
                float sz = UnityEngine.Random.Range(0.2f, 0.8f) * size * (UnityEngine.Random.value < 0.18f ? 1.7f : 1f);
                GameObject o = MdK.Obj("stone", root.transform, MdMesh.Rock(UnityEngine.Random.Range(0, 30), 1, 0.25f), s.mat, true);
                // Each stone starts sunk 0.62 of its size below the ground point; RISING adds that
                // back, so the stone emerges before it climbs.
                o.transform.position = at - Vector3.up * sz * 0.62f;
                o.transform.rotation = UnityEngine.Random.rotation;
                o.transform.localScale = new Vector3(sz, sz * UnityEngine.Random.Range(0.55f, 0.9f), sz * UnityEngine.Random.Range(0.8f, 1.2f));
                // Lerp clamps its factor, so a 0.2 stone keeps 0.92 of its rise height and stones
                // of size 1 or more keep 0.6: bigger stones lift less.
                float drag = Mathf.Lerp(1f, 0.6f, sz);
                // Start delays spread over the first 60% of `seconds`, and each rise lasts 70 to
                // 100% of it, so the last stone can still be rising up to 1.6 × seconds in.
                s.stones.Add(new Stone
                {
                    t = o.transform, home = o.transform.position, size = sz, rot0 = o.transform.rotation,
                    height = height * UnityEngine.Random.Range(0.45f, 1f) * drag,
                    start = UnityEngine.Random.Range(0f, seconds * 0.6f),
                    rise = seconds * UnityEngine.Random.Range(0.7f, 1f),
                    spin = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(10f, 35f)
                });
            }
            NrK.Go(root, 60f);
            return s;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // Tremble ramps from 0 to 1 over half of hold, with a floor of 0.5 s; for hold 8 it
            // reaches full strength at 4 s. The jolt below then scales from 0.3 to 1.3 times 5% of
            // the stone's size.
            tremble = Mathf.Clamp01(t / Mathf.Max(0.5f, hold * 0.5f));
            foreach (Stone s in stones)
            {
                // Destroyed stones stay in the list with t cleared, and Unity's null check skips
                // them here.
                if (!s.t)
                {
                    continue;
                }
                switch (s.state)
                {
                    case SPAWNED:
                        // After release, stones still waiting never start. Drop and Blast have
                        // already destroyed them.
                        if (released || t < s.start)
                        {
                            break;
                        }
                        s.state = RISING;
                        Puff(s.home, s.size);
                        break;
                    case RISING:
                        float e = Mathf.Clamp01((t - s.start) / s.rise);
                        // An ease-out curve: halfway through the rise (e = 0.5), 1 − 0.5^2.2 ≈
                        // 0.78 of the height is already reached.
                        float y = s.height * (1f - Mathf.Pow(1f - e, 2.2f));
                        Vector3 jolt = Random.insideUnitSphere * s.size * 0.05f * (0.3f + tremble);
                        // The 0.62 × size burial offset is eased back in during the first fifth of
                        // the rise (e × 5 reaches 1 at e = 0.2), on top of the main climb and the
                        // random jolt.
                        s.t.position = s.home + Vector3.up * (y + s.size * 0.62f * SsK.EaseOut(Mathf.Clamp01(e * 5f))) + jolt;
                        s.t.rotation = s.rot0 * Quaternion.Euler(s.spin * (t - s.start));
                        // Drop sets released, so this fires only once, even though every rising
                        // stone checks it in the same loop.
                        if (t > hold && !released)
                        {
                            Drop(0.4f);
                        }
                        break;
                    case FALLING:
                        // Gravity is scaled by 2.4 so stones fall faster than normal physics
                        // would.
                        s.vel += Physics.gravity * 2.4f * dt;
                        s.t.position += s.vel * dt;
                        s.t.Rotate(s.spin * 4f * dt, Space.World);
                        // A stone lands when its lower edge (a quarter of its size below the
                        // pivot) reaches the ground height sampled at release. The vel.y < 0 test
                        // keeps a blasted stone that is still moving upward from landing early.
                        if (s.t.position.y - s.size * 0.25f <= s.landY && s.vel.y < 0f)
                        {
                            Land(s);
                        }
                        break;
                    case LANDING:
                        // s.start was set by Land to 4 to 7 s after impact. Until then the stone
                        // rests; after that it sinks and shrinks each frame until it is destroyed.
                        if (t > s.start)
                        {
                            s.t.position += Vector3.down * 0.3f * dt;
                            // Shrinking by a factor of (1 − 0.8·dt) per frame is roughly
                            // exponential decay. From 1.0 the x scale falls below 0.03 after about
                            // 4.4 s.
                            s.t.localScale *= 1f - 0.8f * dt;
                            if (s.t.localScale.x < 0.03f)
                            {
                                Object.Destroy(s.t.gameObject);
                                s.t = null;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Lets every raised stone fall almost straight down from where it is, with a downward
        /// speed of 3 to 7 plus a little random sideways motion.
        /// </summary>
        public void Drop(float spread = 0.08f)
        {
            if (released)
            {
                return;
            }
            released = true;
            foreach (Stone s in stones)
            {
                if (s.t)
                {
                    if (s.state == SPAWNED)
                    {
                        Object.Destroy(s.t.gameObject);
                        s.t = null;
                        continue;
                    }
                    s.state = FALLING;
                    s.vel = Vector3.down * Random.Range(3f, 7f) + Random.insideUnitSphere * 0.6f;
                    // Landing height is the ground directly under the stone at the moment of
                    // release.
                    s.landY = SsK.Ground(s.t.position).y;
                    s.start = t + Random.Range(0f, spread);
                }
            }
        }

        // Throws the raised stones away from `from`; near stones fly harder than far ones.
        public void Blast(Vector3 from, float speed)
        {
            // Shares the released guard with Drop, so whichever of the two is called first wins
            // and the other does nothing.
            if (released)
            {
                return;
            }
            released = true;
            foreach (Stone s in stones)
            {
                if (s.t)
                {
                    if (s.state == SPAWNED)
                    {
                        Object.Destroy(s.t.gameObject);
                        s.t = null;
                        continue;
                    }
                    Vector3 off = s.t.position - from;
                    // Distance is clamped to at least 1, which keeps the speed factor finite. It
                    // also means off/d is shorter than a unit vector for stones closer than 1.
                    float d = Mathf.Max(1f, off.magnitude);
                    Vector3 away = (off / d + Vector3.up * 0.5f).normalized;
                    s.state = FALLING;
                    // The speed factor 6/d is clamped to 0.35..1.4. At d = 3 it gives 2, which
                    // clamps to 1.4; d = 10 gives 0.6; anything beyond about 17 gives 0.35. That
                    // factor is then multiplied by speed and a random 0.7 to 1.2.
                    s.vel = away * speed * Mathf.Clamp(6f / d, 0.35f, 1.4f) * Random.Range(0.7f, 1.2f);
                    // Ground height is sampled 0.6 s of horizontal travel ahead, roughly where the
                    // thrown stone comes down rather than under its start point.
                    s.landY = SsK.Ground(s.t.position + new Vector3(s.vel.x, 0f, s.vel.z) * 0.6f).y;
                }
            }
        }

        void Land(Stone s)
        {
            s.state = LANDING;
            s.start = t + Random.Range(4f, 7f);
            Vector3 p = s.t.position;
            // Snaps the stone onto the sampled ground height, raised by 12% of its size, so the
            // impact effects start from a consistent point.
            p.y = s.landY + s.size * 0.12f;
            s.t.position = p;
            GameObject land = SsK.Root("stone_land", p, Quaternion.identity);
            Transform tr = land.transform;
            new NrP(tr, "dust").Life(0.45f, 0.8f).Speed(1.5f, 4f).Size(0.3f * s.size + 0.1f, 0.6f * s.size + 0.15f)
                .Burst(6).Circle(s.size * 0.4f).Rot3D().Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.15f).Force(Vector3.up * 1.2f).Spin3D(40);
            new NrP(tr, "chips").Life(0.6f, 1f).Speed(2f, 5f).Size(0.05f, 0.12f + 0.1f * s.size)
                .Burst(6).Cone(50f, s.size * 0.3f).Gravity(2.5f).Rot3D().Mesh(mat, NrMesh.Rocks)
                .SizeOver(NrCurves.Hold).Spin3D(300).Collide(0.3f, 0.5f);
            NrK.Go(land, 1.4f);
            // Only stones larger than 0.45 shake the camera area.
            if (s.size > 0.45f)
            {
                NrK.Shake(p, 1.5f);
            }
        }

        void Puff(Vector3 p, float size)
        {
            // Effects are placed at the stone's buried starting position, so the dust appears
            // where the stone breaks out.
            GameObject o = SsK.Root("stone_tear", p, Quaternion.identity);
            new NrP(o.transform, "dust").Life(0.4f, 0.7f).Speed(0.6f, 1.6f).Size(0.18f + 0.3f * size, 0.3f + 0.5f * size)
                .Burst(4).Circle(size * 0.4f).Rot3D().Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.2f).Force(Vector3.up * 0.6f);
            new NrP(o.transform, "grit").Life(0.4f, 0.8f).Speed(0.8f, 2f).Size(0.03f, 0.07f)
                .Burst(5).Cone(30f, size * 0.3f).Gravity(1.6f).Rot3D().Mesh(mat, NrMesh.Rocks).SizeOver(NrCurves.Hold);
            NrK.Go(o, 1f);
        }

        readonly List<Stone> stones = new List<Stone>();
        Material mat;
        /// <summary>
        /// Seconds accumulated by Update since the component was created. Stone start times and
        /// hold are all measured on this clock.
        /// </summary>
        float t;
        float hold;
        float tremble;
        Vector3 centre;
        bool released;
        const int SPAWNED = 0;
        const int RISING = 1;
        const int FALLING = 2;
        const int LANDING = 3;

        class Stone
        {
            public Transform t;
            public Vector3 home;
            public Vector3 vel;
            public Vector3 spin;
            public float size;
            public float height;
            public float start;
            public float rise;
            public float landY;
            public int state;
            public Quaternion rot0;
        }
    }
}
