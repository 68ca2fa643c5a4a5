using UnityEngine;

namespace NR.Fx
{
    /// <summary>
    /// A lightning bolt running from the storm down to a struck point — bright,
    /// forking, gone in a moment, with a crack of light at the ground.
    /// </summary>
    public static class SxBoltFx
    {
        public static GameObject Strike(Vector3 sky, Vector3 ground, float size)
        {
            // Size is clamped to 0.3..4 and scales nearly every part below, so a size of 4 makes
            // the flash, ring and arcs four times wider.
            size = Mathf.Clamp(size, 0.3f, 4f);
            NrTone tone = SxTones.Storm;

            Vector3 g = SxK.Ground(ground, out Vector3 normal);

            // The root is tilted to the ground normal, so the head, rings and dust lie along
            // sloped ground.
            var root = SxK.Root("storm_bolt", g, Quaternion.FromToRotation(Vector3.up, normal));
            var F = root.transform;

            var M = SsBolts.Make(F, "bolt", tone, 3f, 1.5f, 1f);
            // The main column, then a second, thinner bolt just after it.
            M.Add(new SsBolts.Bolt { a = sky, b = g, width = 1.4f * size, life = 0.32f,
                jag = 0.10f, maxJag = 2.4f, seg = 1.4f, forks = 5, taper = 0.45f, grow = 0.04f });
            // The second bolt starts up to 2 units away from the first and fires 0.1 seconds
            // later, so the strike looks like a double flash.
            M.Add(new SsBolts.Bolt { a = sky + Random.insideUnitSphere * 2f, b = g,
                width = 0.8f * size, life = 0.22f, delay = 0.1f,
                jag = 0.12f, maxJag = 2.6f, seg = 1.4f, forks = 3, taper = 0.4f });

            // A star of light just above the struck point.
            Vector3 head = Vector3.up * 0.6f;
            SxK.Star(F, head, 5f * size, 0.12f, Color.white, 3.2f);

            new NrP(F, "disc").Life(0.08f, 0.08f).Size(2.2f * size, 2.2f * size).Burst(1).Point()
                .At(head).Billboard(NrMat.Cut(NrTex.Disc, 0.5f, 3f, true))
                .Color(Color.white).SizeOver(NrCurves.Shrink);
            // Hotter and smaller than the rim: a tight point at the head.
            new NrP(F, "core").Life(0.16f, 0.16f).Size(1.6f * size, 1.6f * size).Burst(1)
                .Point().Rot3D().At(head)
                .Mesh(NrMat.Flat(3f, true), NrMesh.Ball).Color(tone.core)
                .SizeOver(NrCurves.C(0.00f,1f, 0.5f,0.8f, 1.00f,0f));
            // The ground gets a wide, low ring rather than a blown-up flat disc
            // sitting on the floor like a target.
            SxK.GroundRing(F, Vector3.zero, 9f * size, 0.35f, tone);
            SxK.Shell(F, head, 4.5f * size, 0.24f, tone.body, 1.4f);

            // Spark spread grows with the square root of size, slower than the other parts.
            SsK.Glints(F, "sparks", 18, 16f * Mathf.Sqrt(size), 0.08f, tone, 0.4f).At(head);

            // Arcs crawl from the crater out across the ground like lit fuses.
            SsBolts ground2 = SsBolts.Make(F, "crawl", tone, 2.8f, 1.5f, 1f);
            for (int i = 0; i < 6; i++)
            {
                float ang = Random.Range(0f, Mathf.PI * 2f);
                float len = Random.Range(2f, 4.5f) * size;
                // Each crawl end is snapped back to the ground and raised 0.05, so arcs follow
                // uneven terrain.
                Vector3 pt = SxK.Ground(g + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * len) + Vector3.up * 0.05f;
                ground2.Add(new SsBolts.Bolt { a = g + Vector3.up * 0.2f, b = pt, width = 0.36f * size,
                    life = 0.24f, delay = Random.Range(0f, 0.12f), jag = 0.16f, seg = 0.5f, forks = 2, taper = 0.2f });
            }

            // Dust and pebbles thrown out at the struck point.
            NrFx.DustRing(F, 0.5f * size, 9f * size, 16, 0.55f * size, 0.9f);
            NrFx.Pebbles(F, 8, 7f * size, 0.14f * size);

            // The sky flash gets its own root because the strike root sits at the ground; it lasts
            // 0.3 seconds.
            var flash = SxK.Root("storm_bolt_top", sky);
            var fL = flash.transform;
            SxK.Star(fL, Vector3.zero, 6f * size, 0.10f, Color.white, 2.6f);
            SxK.Go(flash, 0.3f);

            SxK.Shake(g, 5f + 4f * size);

            // The strike root is removed after 1.2 seconds and is also what the caller gets back.
            return SxK.Go(root, 1.2f);
        }
    }
}
