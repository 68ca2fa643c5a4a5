/*
 * lays out a field of wooden spikes along a slam's path, builds every spike mesh up front and
 * keeps them hidden, then plays them out over time. Spawn makes the host object and calls Plan,
 * which walks outward from the slam, picks spots and a burst time for each, and has Make build
 * each spike's mesh. Update advances one shared clock; when a spike's time comes, Burst shows it,
 * lifts a heave of earth under it, fires the caller's callback and debris, and Update then grows,
 * holds and sinks it. the host removes itself once every spike is gone, or early once the battle
 * is over.
 */
using System;
using System.Collections.Generic;
using NR.Abilities;
using UnityEngine;
using Random = UnityEngine.Random;

namespace NR.Fx
{
    // the slam's shock wave shoots wooden spikes through the ground along its path. each one bursts out,
    // holds, then sinks back into the earth.
    public class MdForest : MonoBehaviour
    {
        /// <summary>
        /// the first spike bursts this many seconds after spawn. the value is also reused in Make
        /// as the least bend and as the knot strength
        /// </summary>
        public const float First = 0.08f;
        /// <summary>
        /// spikes are spread over this many seconds from the near end to the far end, so the last
        /// goes up at about First + Span, give or take 0.03
        /// </summary>
        public const float Span = 1.0f;
        /// <summary>
        /// the host is never removed before this many seconds, so an empty or finished forest still
        /// lives at least this long
        /// </summary>
        public const float Start = 1f;

        /// <summary>
        /// every planned spike, in planting order from near to far. entries stay in the list after
        /// their objects are destroyed
        /// </summary>
        private readonly List<Trunk> trunks = new List<Trunk>();
        private float stand = 12f;    // how long each one holds above the ground before going back down
        private float sinkTime = 1.6f;  // and how long the sinking takes
        /// <summary>
        /// seconds since spawn, the one clock every burst, grow and sink timing is measured against
        /// </summary>
        private float t;
        /// <summary>
        /// called with the base of each spike as it bursts. it may be null
        /// </summary>
        private System.Action<Vector3> onTrunk;
        private Color earth;        // dirt colour where it happens, for the ground it tears open
        private Trunk last;         // the one that came out last

        /// <summary>
        /// these three give null or zero until the first spike has burst
        /// </summary>
        public Transform LastTrunk { get { return last != null ? last.t : null; } }
        public float LastHeight { get { return last != null ? last.height : 0f; } }
        public Vector3 LastBase { get { return last != null ? last.basePos : Vector3.zero; } }

        /// <summary>
        /// one spike and its timing. Make builds it hidden, and its heave is only made when it
        /// bursts
        /// </summary>
        private class Trunk
        {
            public Transform t;
            public Transform heave;     // the slab of earth that came up with it. sinks back down behind it
            public Vector3 basePos;
            /// <summary>
            /// seconds after spawn when it bursts
            /// </summary>
            public float at;
            public float height;
            public bool up;
        }

        /// <summary>
        /// Plan places spots at along * dir, so a unit-length dir makes length and width read as
        /// metres
        /// </summary>
        public static MdForest Spawn(Vector3 from, Vector3 dir, float length, float width, System.Action<Vector3> onTrunk)
        {
            GameObject go = new GameObject("JJK_md_forest");
            // layer 2 is Unity's built-in Ignore Raycast layer; every object made here goes on it
            go.layer = 2;
            MdForest f = go.AddComponent<MdForest>();
            f.onTrunk = onTrunk;
            // all meshes are built right here during Spawn, and none show until Update reaches
            // their time
            f.Plan(from, dir, length, width);

            GameObject burst = NrK.Root("forest_slam", MdK.Ground(from));
            MdK.GroundRing(burst.transform, Vector3.zero, 4.4f, 0.28f, new NrTone
            {
                core = NrK.Hex("F6EEDA"),
                body = NrTones.DustPale,
                dark = NrK.Hex("9E9070"),
                glow = 1f
            }, 1.2f);
            MdK.Dust(burst.transform, Vector3.zero, 0.30f, 5f, 9, 0.35f, 0.7f);
            NrK.Go(burst, 1.4f);

            // and the ground itself cracks all the way out to where it ends
            NrCrater.CrackFan(from, Vector3.up, dir, 14f, 0.25f,
                Mathf.Min(length * 0.45f, 7f), 2, 14f);
            return f;
        }

        private void Plan(Vector3 from, Vector3 dir, float length, float width)
        {
            // side is flat and at a right angle to dir. rows spread along it and spikes tip about
            // it
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // the dirt colour is sampled once, at the middle of the path, and used for every heave
            earth = GroundColor.Sample(MdK.Ground(from + dir * length * 0.5f), Vector3.up, 4f);

            // steps of 1.05 to 1.45 from 1 metre out. if length is under 1, nothing is planted
            for (float along = 1f; along <= length; along += Random.Range(1.05f, 1.45f))
            {
                float along01 = along / length;
                // narrow where it starts, wide where it ends
                float band = Mathf.Lerp(1.1f, width, along01);
                // e.g. width 4.6 at the far end gives band 4.6 and round(4.0) = 4 rows, while near
                // the slam band is about 1.1 and round(0.96) = 1 row
                int rows = Mathf.Max(1, Mathf.RoundToInt(band / 1.15f));

                for (int row = 0; row < rows; row++)
                {
                    // only bands of 3 or more rows lose spots, so the narrow start is never gapped
                    if (rows > 2 && Random.value < 0.1f) continue;   // it should not look perfectly even
                    // row centres split the band evenly: 4 rows on a 4.6 band sit at -1.725,
                    // -0.575, 0.575 and 1.725 before the jitter
                    float across = rows == 1
                        ? 0f
                        : Mathf.Lerp(-band * 0.5f, band * 0.5f, (row + 0.5f) / rows)
                          + Random.Range(-0.3f, 0.3f);

                    Vector3 spot = from + dir * (along + Random.Range(-0.25f, 0.25f)) + side * across;
                    Vector3 normal;
                    Vector3 ground = NrK.Ground(spot, out normal);
                    // the spot is dropped when the ground found is more than 5 above or below it
                    if (Mathf.Abs(ground.y - spot.y) > 5f) continue;   // off the edge of the land

                    // far spikes are taller and thicker: 3 to 6.8 high and 0.24 to 0.5 thick, each
                    // ±20%
                    float height = Mathf.Lerp(3.0f, 6.8f, along01) * Random.Range(0.8f, 1.2f);
                    float r = Mathf.Lerp(0.24f, 0.5f, along01) * Random.Range(0.8f, 1.2f);
                    // a roll about dir in proportion to how far off centre the spot sits, up to 22
                    // degrees at the band's edge and opposite on the two sides
                    float up = band > 0.01f ? ((across / (band * 0.5f)) * 22f) : 0f;
                    Quaternion tilt = Quaternion.AngleAxis(Random.Range(10f, 26f), side)
                                    * Quaternion.AngleAxis(-up + Random.Range(-8f, 8f), dir);

                    // the ones nearest the slam come up first, so it visibly travels
                    float when = First + Span * Mathf.Clamp01((along - 1f) / Mathf.Max(0.5f, length - 1f))
                               + Random.Range(-0.03f, 0.03f);

                    // e.g. length 11, along 6 gives 0.08 + 1.0 * 5/10 = 0.58 s. the Max keeps the
                    // divisor at least 0.5 for paths under 1.5 long
                    trunks.Add(Make(ground, tilt, height, r, when));
                }
            }
        }

        private Trunk Make(Vector3 at, Quaternion tilt, float h, float r, float when)
        {
            GameObject go = new GameObject("trunk");
            go.layer = 2;
            go.transform.SetParent(transform, false);
            // a random spin about its own up axis on top of the planned tilt
            go.transform.SetPositionAndRotation(at, tilt * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up));

            // the sun is turned into the spike's local space, since the mesh is built in local
            // coordinates
            MdBuild b = new MdBuild(go.transform.InverseTransformDirection(Craters.SunDir))
            {
                ambient = 0.7f,
                direct = 0.5f
            };

            List<Vector3> ring = new List<Vector3>();
            List<float> rad = new List<float>();

            // a random lean and bend, so no two of them look cut from the same mould
            Vector3 lean = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward;
            float bend = Random.Range(First, 0.22f) * h;
            bool pointed = Random.value < 0.75f;

            // 11 rings, the first 0.6 below the ground point so the base is buried. the lean grows
            // with the square of the height fraction, so the bottom stays straight and the tip
            // bends most
            for (int i = 0; i <= 10; i++)
            {
                float a01 = i / 10f;
                Vector3 p = new Vector3(0f, Mathf.Lerp(-0.6f, h, a01), 0f)
                          + lean * bend * a01 * a01
                          + new Vector3(Mathf.Sin(a01 * 7f + h), 0f, Mathf.Cos(a01 * 5f + r * 9f)) * 0.05f * h * a01;
                ring.Add(p);
                // e.g. at a01 0.5 with r 0.4 the taper gives 0.4 * 0.69 = 0.276 before the knot
                // term, which moves it by up to 8%
                float rr = r * (1f - 0.62f * a01)
                           * (a01 < 0.12f ? Mathf.Lerp(1.4f, 1.0f, a01 / 0.12f) : 1f)     // a wide base
                           * (1f + First * Mathf.Sin(a01 * 13f + r * 20f));                // knots and grain
                // the last ring closes to a point for about three in four spikes; the rest keep
                // 0.3r as a flat cut top
                if (i == 10) rr = pointed ? 0f : r * 0.3f;
                rad.Add(rr);
            }

            int seed = UnityEngine.Random.Range(0, 3);
            Func<int, int, Color> bark = (ringIndex, s) =>
            {
                if (ringIndex < 0) return MdTones.BarkDark;
                if (ringIndex >= 10 && !pointed) return MdTones.WoodCut;   // the cut top of a blunt one
                // rings 0 to 2 share a tone, 3 to 5 the next, and so on through the three tones. s
                // and seed shift where the cycle starts
                switch ((s + ringIndex / 3 + seed) % 3)
                {
                    case 0: return MdTones.BarkDark;
                    case 1: return MdTones.Bark;
                    default: return MdTones.BarkLight;
                }
            };
            b.Tube(ring, rad, 7, bark, 0.16f, 0, true);

            // a branch or two off the sides, the way real wood does it
            int branches = Random.Range(1, 4);
            for (int n = 0; n < branches; n++)
            {
                // branches sprout from rings 5 to 7, around the middle of the trunk
                int ri = Random.Range(5, 8);
                Vector3 from = ring[ri];
                Vector3 dirB = ((Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward)
                                + Vector3.up * Random.Range(0.4f, 1f)).normalized;
                // length scales with h / 5, so a 5-high spike gets branches 0.7 to 1.5 long
                float len = Random.Range(0.7f, 1.5f) * (h / 5f);
                // a branch starts at 42% of the trunk radius at that ring and tapers to a point
                float bw = rad[ri] * 0.42f;
                List<Vector3> pts = new List<Vector3>
                {
                    from,
                    from + dirB * len * 0.5f + Vector3.up * 0.1f,
                    from + dirB * len + Vector3.up * 0.25f
                };
                b.Tube(pts, new[] { bw, bw * 0.6f, 0f }, 5, bark);
            }

            Mesh m = b.Make("trunk");
            MdK.Own(MdK.Obj("wood", go.transform, m, MdMat.Baked(false), true), m);
            // hidden until Burst turns it on
            go.SetActive(false);

            return new Trunk { t = go.transform, basePos = at, at = when, height = h };
        }

        // the slab of earth that the trunk comes through, lifted up with it
        private Transform Heave(Vector3 at, float r)
        {
            GameObject go = new GameObject("heave");
            go.layer = 2;
            go.transform.SetParent(transform, false);
            go.transform.position = at;

            MdBuild b = new MdBuild(Craters.SunDir)
            {
                ambient = 0.55f,
                direct = 0.55f
            };

            // a ring of broken-up slabs of earth, tipped up at their outer edges
            Color cut = Color.Lerp(earth, NrTones.Rock, 0.5f) * 0.75f;
            // multiplying by 0.75 also scaled alpha, so it is put back to opaque
            cut.a = 1f;

            int slabs = Random.Range(5, 8);
            float ang = Random.Range(0f, 6.28f);
            for (int i = 0; i < slabs; i++)
            {
                // each slab fills its share of the circle less a small random gap at both ends, so
                // neighbouring slabs don't touch
                float a0 = ang + i * Mathf.PI * 2f / slabs + Random.Range(0.04f, 0.1f);
                float a1 = ang + (i + 1) * Mathf.PI * 2f / slabs - Random.Range(0.04f, 0.1f);
                float r0 = r * 1.05f;
                // slabs run from just outside the trunk to 2.2 to 3 times its radius
                float r1 = r * Random.Range(2.2f, 3.0f);
                float tilt = Random.Range(25f, 55f);
                float am = (a0 + a1) * 0.5f;
                // edge is the tangent at the slab's middle angle and far the middle of its outer
                // rim. the slab turns 25 to 55 degrees about edge with far held in place
                Vector3 edge = Vector3.Cross(Vector3.up, P(am, 1f)).normalized;
                Vector3 far = P(am, r1);
                Quaternion q = Quaternion.AngleAxis(-tilt, edge);

                Vector3 P(float u, float rr) { return new Vector3(Mathf.Cos(u) * rr, 0f, Mathf.Sin(u) * rr); }

                List<Vector3> top = new List<Vector3> { P(a0, r0), P(a1, r0), P(a1, r1), P(a0, r1) };
                for (int i2 = 0; i2 < top.Count; i2++)
                    top[i2] = far + q * (top[i2] - far) + Vector3.up * 0.02f;
                // lifted 0.02 clear of the ground, then the point order is reversed to flip the
                // quad's winding
                top.Reverse();

                // given some thickness, so it reads as a hunk of ground and not a sheet
                b.Slab(top, Vector3.down * Random.Range(0.12f, 0.2f), earth, cut);
            }

            Mesh m = b.Make("heave");
            MdK.Own(MdK.Obj("slabs", go.transform, m, MdMat.Baked(true), true), m);
            // starts squashed to 5% height; Update grows it as the spike comes out
            go.transform.localScale = new Vector3(1f, 0.05f, 1f);
            return go.transform;
        }

        // nothing is here first, then it arrives
        private void Burst(Trunk k)
        {
            // set first, so Update never bursts the same spike twice
            k.up = true;
            k.t.gameObject.SetActive(true);
            // heave radius grows with height: a 5-high spike gets 0.55
            k.heave = Heave(k.basePos, 0.3f + k.height * 0.05f);

            last = k;
            // a throwing callback is logged and swallowed, so the debris and shake still run
            try { onTrunk?.Invoke(k.basePos); }
            catch (Exception e) { NRPlugin.Log.LogWarning("forest trunk: " + e.Message); }

            // chips and splinters down at the base, and the ground shuddering
            GameObject burst = NrK.Root("trunk_burst", k.basePos);
            Transform bt = burst.transform;
            MdK.Dust(bt, Vector3.zero, 0.4f, 5f, 8, 0.5f, 0.75f);

            new NrP(bt, "pebbles")
                .Life(0.8f, 1.2f).Speed(3f, 7f).Size(0.05f, 0.12f).Burst(6, 0f).Cone(35f, 0.3f)
                .Gravity(2.5f).Rot3D().Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks)
                .Spin3D(300f).SizeOver(NrCurves.Hold).Collide(0.3f, 0.5f, 0f);
            new NrP(bt, "splinters")
                .Life(0.3f, 0.55f).Speed(3f, 7f).Size(0.08f, 0.16f).Burst(5, 0f).Cone(30f, 0.2f)
                .Rot3D().Gravity(1.5f)
                .Mesh(NrMat.Earth(MdTones.WoodCut, 0.3f), new[] { NrMesh.Shard })
                .SizeOver(NrCurves.Hold).Spin3D(500f);

            NrK.Go(burst, 1.3f);
            NrK.Shake(k.basePos, 1.5f);
        }

        private void Update()
        {
            t += Time.deltaTime;
            // once the battle is over the forest is dropped, but never within the first Start
            // seconds
            if (!NRAbility.InBattle && t > Start)
            {
                Destroy(gameObject);
                return;
            }

            bool allGone = true;
            foreach (Trunk k in trunks)
            {
                // a destroyed spike reads as false, so finished ones are skipped and don't hold
                // off allGone
                if (!k.t) continue;

                if (!k.up)
                {
                    if (t < k.at) { allGone = false; continue; }
                    Burst(k);
                }

                // 0 at burst and 1 after 0.22 s, with no clamp, so it keeps growing past 1
                float a01 = (t - k.at) / 0.22f;                 // how long it takes to come out
                float y = MdK.Pop(a01, 1.12f);
                // width swells from 55% to full while the height pops with a 1.12 overshoot
                float r = Mathf.Lerp(0.55f, 1f, MdK.EaseOut(a01));

                // e.g. a spike bursting at 0.58 s starts sinking at 12.58 s and is gone at 14.18 s
                float sinkAt = k.at + stand;
                if (t > sinkAt)
                {
                    float s = Mathf.Clamp01((t - sinkAt) / sinkTime);
                    // it sinks by its full height while its scale keeps being set below
                    k.t.position = k.basePos - Vector3.up * (k.height * MdK.EaseIn(s));
                    if (k.heave) k.heave.position = k.basePos - Vector3.up * (0.6f * s);
                    if (s >= 1f)
                    {
                        // continue skips the scale writes on the objects just destroyed
                        Destroy(k.t.gameObject);
                        if (k.heave) Destroy(k.heave.gameObject);
                        continue;
                    }
                }
                // height scale never drops below 0.02, so it never reaches zero
                k.t.localScale = new Vector3(r, Mathf.Max(0.02f, y), r);

                if (k.heave)
                    k.heave.localScale = new Vector3(1f, Mathf.Max(0.05f, MdK.Pop(a01 * 1.3f, 1.25f)), 1f);
                allGone = false;
            }

            // the host goes only once every spike is destroyed and more than Start seconds have
            // passed
            if (allGone && t > Start) Destroy(gameObject);
        }
    }
}
