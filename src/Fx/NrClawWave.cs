/*
 * Sweeps a three-bladed effect along the ground from a start point, cutting grooves, throwing rock
 * chunks and spraying particles as it goes. Spawn cleans up the inputs and finds the ground under
 * the start, then Setup builds the blades, particle systems and a separate grooves container, and
 * Launch fires the opening burst. Each frame Update moves a shared distance `gone` toward
 * `length`. For each blade it checks for walls, follows the ground height, places the blade
 * meshes, emits particles, and extends that blade's grooves in SegLen pieces through Grooves,
 * Segment and Chunks. Break ends a blade, and the wave is Done once the full length is covered or
 * no blade is left alive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>
    /// A bladed furrow of cracked earth swept along the ground. Three blades ride
    /// the same path - a middle one plus a right and a left of it - so it cuts
    /// three parallel grooves of fractured rock, chunks of slab along each, and
    /// a red tear where it starts.
    ///
    /// The outer blades start a little behind the middle one and stop short of
    /// it, and the whole path bends to one side, so the three read as a claw.
    /// </summary>
    public class NrClawWave : MonoBehaviour
    {
        /// <summary>
        /// Metres per second, used whenever Spawn is given a speed of 0.1 or less.
        /// </summary>
        public const float DefaultSpeed = 22f;

        /// <summary>Metres of groove filled in one hole.</summary>
        const float SegLen = 1.2f;

        /// <summary>In seconds.</summary>
        const float GrooveLife = 20f;

        /// <summary>
        /// Starts at the grounded start point, then follows the middle blade's ground point each
        /// frame.
        /// </summary>
        public Vector3 Front { get; private set; }
        /// <summary>
        /// Distance covered along dir so far, from 0 up to length.
        /// </summary>
        public float Gone => gone;
        public bool Done { get; private set; }

        /// <summary>
        /// The grounded start point. Every path point is measured from here along dir and side.
        /// </summary>
        Vector3 from;
        Vector3 dir;
        /// <summary>
        /// Horizontal unit vector to the right of dir. Lateral offsets from Across are applied
        /// along it.
        /// </summary>
        Vector3 side;
        float length, width, speed;
        /// <summary>
        /// t is the seconds since the wave started; gone is the path distance shared by all three
        /// blades.
        /// </summary>
        float t, gone;
        /// <summary>
        /// Base groove width and depth, before Taper and noise scale them.
        /// </summary>
        float gw, depth;

        /// <summary>
        /// Size factor taken from width, used for bursts, tapers, chunks and particle sizes. For
        /// example, width 2.6 gives 1 and width 6 is clamped to 2.
        /// </summary>
        float k;
        /// <summary>
        /// Signed sideways bend at the end of the path, 3.5 to 5 percent of length. Across adds
        /// arc·prog², so a 20 m wave bends up to 1 m and most of that bend comes late.
        /// </summary>
        float arc;
        /// <summary>
        /// Index 1 is the middle blade; 0 and 2 sit at negative and positive lateral offsets.
        /// </summary>
        Blade[] blades;
        ParticleSystem dust, chips, flames;
        GameObject grooves;
        Color ground, crackCol;

        /// <summary>
        /// One mesh shared by every blade and smear of every wave, built the first time BladeMesh
        /// is read.
        /// </summary>
        static Mesh bladeMesh;

        /// <summary>
        /// Flattens dir, falling back to forward when it is nearly vertical or zero. Clamps length
        /// to 1–40 and width to 0.6–8. The root's timeout covers the travel plus 2.5 s, so length
        /// 22 at the default speed gives 3.5 s.
        /// </summary>
        public static NrClawWave Spawn(Vector3 from, Vector3 dir, float length, float width, float speed)
        {
            // The y part is dropped before the length check, so a steep downward dir counts as too
            // short and becomes forward.
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
            dir.Normalize();
            length = Mathf.Clamp(length, 1f, 40f);
            width = Mathf.Clamp(width, 0.6f, 8f);
            speed = speed > 0.1f ? speed : DefaultSpeed;
            Vector3 g0 = NrK.Ground(from, out Vector3 n);
            var root = NrK.Root("claw_wave", g0, Quaternion.LookRotation(dir));
            var w = root.AddComponent<NrClawWave>();
            w.Setup(g0, n, dir, length, width, speed);
            NrK.Go(root, length / speed + 2.5f);
            return w;
        }

        /// <summary>
        /// State for one blade, updated by Update and used by Place, Spill, Grooves and Break.
        /// </summary>
        class Blade
        {
            public Transform t;
            /// <summary>
            /// Two trailing copies of the blade mesh drawn behind it as a smear.
            /// </summary>
            public Transform g1, g2;
            /// <summary>Plan metres off the shot line. 0 for the middle blade.</summary>
            public float lateral;
            /// <summary>
            /// built is how far along dir this blade's grooves already reach. It never decreases.
            /// </summary>
            public float height, built;
            public float groundY;
            /// <summary>
            /// Scale jitter, re-rolled together with roll on Place's 15 Hz tick.
            /// </summary>
            public float flick = 1f;
            /// <summary>
            /// seed offsets this blade's Perlin samples so the blades wobble differently; roll is
            /// degrees about the heading.
            /// </summary>
            public float seed, roll;
            /// <summary>
            /// Stays at -1 until the path first reaches s0, then holds the time the blade appeared.
            /// Break uses -1 to tell a blade that was never shown.
            /// </summary>
            public float born = -1f;
            /// <summary>
            /// Fractional particle counts carried between frames by Count.
            /// </summary>
            public float dustAcc, chipAcc, flameAcc;
            /// <summary>First and last metre this blade cuts, along the shot direction.</summary>
            public float s0, s1;
            /// <summary>
            /// grounded turns false when the ground ahead is 1.5 m or more from groundY. The blade
            /// then holds its height and cuts no grooves.
            /// </summary>
            public bool dead, grounded = true;

            /// <summary>
            /// Ground placement point and flattened heading, set in Update and read by Place, Spill
            /// and Break.
            /// </summary>
            public Vector3 pos, fwd;
        }

        void Setup(Vector3 g0, Vector3 n, Vector3 d, float len, float wid, float sp)
        {
            from = g0;
            dir = d;
            length = len;
            width = wid;
            speed = sp;
            Front = g0;

            // Cross(up, dir) gives the horizontal right-hand perpendicular. For dir = (0,0,1) it
            // is (1,0,0).
            side = Vector3.Cross(Vector3.up, dir).normalized;

            k = Mathf.Clamp(width / 2.6f, 0.5f, 2f);
            // Width 2 gives gw 0.3 and depth 0.345. Narrow or wide waves are held to 0.26–0.5.
            gw = Mathf.Clamp(0.15f * width, 0.26f, 0.5f);
            depth = gw * 1.15f;

            // The bend side is a coin flip for each wave.
            arc = (Random.value < 0.5f ? -1f : 1f) * Random.Range(0.035f, 0.05f) * length;

            ground = GroundColor.Sample(g0, n, 3f);
            // Crack colour is the sampled ground pulled 35 percent toward a fixed darker tone.
            crackCol = Color.Lerp(ground, new Color(0.36f, 0.31f, 0.27f), 0.35f);

            var tr = transform;
            NrTone red = NrTones.Red;

            // Blade height is 0.62 × width, kept between SegLen and 2.2. The middle blade is 6
            // percent taller and the outer ones 10 percent shorter, so width 2 gives 1.31 and
            // 1.12.
            float h = Mathf.Clamp(width * 0.62f, SegLen, 2.2f);
            blades = new Blade[3];
            for (int i = 0; i < 3; i++)
            {
                bool mid = i == 1;
                // (i - 1) gives -1, 0 and 1, so the outer blades sit 0.36 × width either side. For
                // width 2 that is ±0.72 m, before Across spreads it.
                var b = new Blade
                {
                    lateral = (i - 1) * width * 0.36f,
                    height = h * (mid ? 1.06f : 0.9f),
                    seed = Random.Range(0f, 100f),
                    groundY = g0.y, pos = g0, fwd = dir
                };
                // Outer blades start 0.6–1.3·k metres in and stop at 74–86 percent of length, so
                // the middle one leads and outlasts them. Setting built to s0 makes grooves begin
                // where the blade begins.
                b.s0 = mid ? 0f : Random.Range(0.6f, 1.3f) * k;
                b.s1 = mid ? length : length * Random.Range(0.74f, 0.86f);
                b.built = b.s0;

                b.t = NrK.MeshObj("blade" + i, tr, BladeMesh, NrMat.Flat(1.45f, true)).transform;
                b.g1 = NrK.MeshObj("smear" + i, tr, BladeMesh, NrMat.Tint(new Color(1f, 0.55f, 0.45f), 1.1f, true)).transform;
                b.g2 = NrK.MeshObj("smear_far" + i, tr, BladeMesh, NrMat.Tint(new Color(0.55f, 0.12f, 0.1f), 1f, true)).transform;
                // Zero scale keeps all three meshes hidden until Place first runs after the blade
                // is born.
                b.t.localScale = b.g1.localScale = b.g2.localScale = Vector3.zero;
                blades[i] = b;
            }

            // Created unparented, so it does not move or share lifetime with the wave's own
            // object.
            grooves = new GameObject("JJK_nr_grooves");
            grooves.transform.SetPositionAndRotation(g0, Quaternion.LookRotation(dir));
            grooves.AddComponent<Craters.SinkAway>().life = GrooveLife;
            NrCrater.Keep(grooves);

            Color dColor = Color.Lerp(NrTones.DustPale, ground, 0.35f);
            dColor.a = 1f;
            // The three looping systems below are fed one particle at a time by Spill through
            // Emit.
            dust = new NrP(tr, "dust")
                .Loop(1f).Life(0.5f, 0.9f).Point().Rot3D()
                .Mesh(NrMat.Dust(dColor), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate)
                .Drag(0.25f, 0f, 0f).Force(Vector3.up * 0.6f).Spin3D(40f)
                .Max(320).ps;

            Color cColor = Color.Lerp(ground, NrTones.Rock, 0.45f);
            cColor.a = 1f;
            chips = new NrP(tr, "chips")
                .Loop(1f).Life(0.9f, 1.5f).Point()
                .Gravity(2.5f).Rot3D()
                .Mesh(NrMat.Earth(cColor, 0.4f), NrMesh.Rocks)
                .Spin3D(300f).SizeOver(NrCurves.Hold)
                .Collide(0.3f, 0.5f, 0f)
                .Max(160).ps;

            flames = new NrP(tr, "flames")
                .Loop(1f).Life(0.2f, 0.4f).Point().Rot3D()
                .Mesh(NrMat.Flat(1.45f, true), NrMesh.Blobs)
                .Steps((0f, red.core), (0.2f, red.body), (0.6f, red.dark))
                .SizeOver(NrCurves.Pop).Drag(0.2f, 0f, 0f)
                .Force(Vector3.up * 3f).Spin3D(200f).Max(220).ps;

            // The opening burst is fired at the grounded start.
            Launch(g0);
        }

        /// <summary>
        /// Plays a one-off burst on its own root at the start: a star flash, a cone of red blobs, a
        /// ground ring and a dust ring, all scaled by k, plus a camera shake of 5·k.
        /// </summary>
        void Launch(Vector3 at)
        {
            NrTone red = NrTones.Red;
            var root = NrK.Root("claw_wave_tear", at, Quaternion.LookRotation(dir));
            Transform p = root.transform;

            new NrP(p, "star").Life(0.07f, 0.07f).Size(1.8f * k, 1.8f * k).Burst(1).Point().Roll()
                .At(new Vector3(0f, 0.8f * k, 0.4f)).Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 3f))
                .Color(red.core);

            new NrP(p, "tear").Life(0.25f, 0.45f).Speed(6f * k, 12f * k).Size(0.18f * k, 0.36f * k)
                .Burst(18).Cone(35f, 0.4f * k, false).At(new Vector3(0f, 0.6f * k, 0f)).Rot3D()
                .Mesh(NrMat.Flat(1.45f, true), NrMesh.Blobs)
                .Steps((0f, red.core), (0.2f, red.body), (0.6f, red.dark))
                .SizeOver(NrCurves.Pop).Drag(0.3f, 0f, 0f);

            NrFx.GroundRing(p, 3.2f * k, 0.3f, red, 1.4f, true);
            NrFx.DustRing(p, 0.5f * k, 6f * k, 14, 0.4f * k, 0.9f);
            NrK.Shake(at, 5f * k);
            NrK.Go(root, 1.4f);
        }

        /// <summary>
        /// Clamped smoothstep: 0.25 gives 0.15625, 0.5 gives 0.5 and anything at or past 1 gives 1.
        /// </summary>
        static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Sideways offset of a blade at distance d. Lateral grows from 60 to 115 percent over the
        /// path so the outer blades fan out, arc·prog² adds the bend, and two Perlin terms add
        /// wobbles of about ±0.08 and ±0.03 m. Example: lateral 0.72, arc 1 at halfway gives
        /// 0.72·0.875 + 0.25 = 0.88 before noise.
        /// </summary>
        float Across(Blade b, float d)
        {
            float prog = Mathf.Clamp01(d / length);
            return b.lateral * Mathf.Lerp(0.6f, 1.15f, prog) + arc * prog * prog
                 + 0.16f * (Mathf.PerlinNoise(b.seed, d * 0.5f) - 0.5f)
                 + 0.06f * (Mathf.PerlinNoise(b.seed + 3f, d * 1.6f) - 0.5f);
        }

        /// <summary>
        /// Stays at the start's height; callers find the ground themselves.
        /// </summary>
        Vector3 At(Blade b, float d) => from + dir * d + side * Across(b, d);

        /// <summary>
        /// Estimates the path slope with a central difference of Across over 0.5 m and turns it
        /// into a flat direction. A slope of 0.2 leans about 11 degrees off dir.
        /// </summary>
        Vector3 Heading(Blade b, float d)
        {
            Vector3 h = dir + side * ((Across(b, d + 0.25f) - Across(b, d - 0.25f)) / 0.5f);
            h.y = 0f;
            return h.sqrMagnitude > 1e-6f ? h.normalized : dir;
        }

        /// <summary>
        /// 0 at s0 and s1 and 1 in between. It rises over 1.4·k after the start and falls over
        /// 2.2·k before the end, so with k = 1, d = s0 + 0.7 gives 0.5.
        /// </summary>
        float Taper(Blade b, float d) =>
            Smooth01((d - b.s0) / (1.4f * k)) * Smooth01((b.s1 - d) / (2.2f * k));

        /// <summary>
        /// Width follows the taper, times a noise factor of 0.65–1.35.
        /// </summary>
        float GrooveW(Blade b, float d) => gw * Taper(b, d)
            * (0.65f + 0.7f * Mathf.PerlinNoise(b.seed + 7f, d * 0.9f));

        /// <summary>
        /// The 0.6 power lets depth reach most of its value sooner than width: a taper of 0.5 gives
        /// about 0.66 of depth.
        /// </summary>
        float GrooveD(Blade b, float d) => depth
            * Mathf.Pow(Taper(b, d), 0.6f)
            * (0.6f + 0.8f * Mathf.PerlinNoise(b.seed + 11f, d * 0.7f));

        /// <summary>
        /// Each frame advances reach, then steps every living blade from gone to reach before gone
        /// is updated. All blades therefore share the same span this frame.
        /// </summary>
        void Update()
        {
            if (Done) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            t += dt;

            // Starts at 35 percent speed and reaches full speed after 0.052 s.
            float sp = speed * Mathf.Clamp01(0.35f + t / 0.08f);
            float reach = Mathf.Min(length, gone + sp * dt);
            // True only on frames that cross a 1/15 s boundary, so the blade jitter in Place
            // updates at 15 Hz instead of every frame.
            bool tick = Mathf.Floor(t * 15f) != Mathf.Floor((t - dt) * 15f);

            // Counts blades not dead before their step, including any that break this frame. So
            // alive reaching zero ends the wave on the frame after the last break.
            int alive = 0;
            foreach (var b in blades)
            {
                if (b.dead) continue;
                alive++;
                // A blade waits until the path reaches its own start.
                if (reach < b.s0) continue;
                if (b.born < 0f) b.born = t;

                // next is where the blade is this frame. a is where it was, or its start on its
                // first frame.
                float next = Mathf.Min(reach, b.s1);
                Vector3 a = At(b, Mathf.Max(gone, b.s0));
                Vector3 hd = Heading(b, next);

                // The wall ray starts at 45 percent of blade height above the smoothed ground. It
                // runs along the heading for this frame's flat step plus 0.25 m.
                Vector3 so = new Vector3(a.x, b.groundY + 0.45f * b.height, a.z);
                float diff = Vector3.Distance(
                    new Vector3(a.x, 0f, a.z), new Vector3(At(b, next).x, 0f, At(b, next).z));
                // Only surfaces steeper than 60 degrees from up count as walls. The blade then
                // finishes its grooves up to 0.2 m short of the hit, never behind built, and
                // breaks there.
                if (Combat.StaticCast(so, hd, diff + 0.25f, out RaycastHit hit, 0f)
                    && hit.normal.y < 0.5f)
                {
                    float hard = Mathf.Max(b.built,
                        Vector3.Dot(hit.point - from, dir) - 0.2f);
                    Grooves(b, hard, true);
                    Vector3 bp = At(b, hard);
                    Break(b, new Vector3(bp.x, b.groundY, bp.z));
                    continue;
                }

                var np = At(b, next);
                // Ground is probed from SegLen above the next point. A jump of 1.5 m or more marks
                // the blade as airborne and leaves groundY unchanged.
                Vector3 ahead = Combat.Ground(np + Vector3.up * SegLen, out Vector3 skip);
                b.grounded = Mathf.Abs(ahead.y - b.groundY) < 1.5f;
                if (b.grounded)
                    b.groundY = Mathf.Lerp(b.groundY, ahead.y, 1f - Mathf.Exp(-dt * 30f));
                b.pos = new Vector3(np.x, b.groundY, np.z);
                b.fwd = hd;

                // Grows over 0.07 s from birth with a quarter-sine ease-out. The final scale also
                // drops to 75 percent where Taper is 0.
                float pop = Mathf.Clamp01((t - b.born) / 0.07f);
                float tp = Taper(b, next);
                Place(b, (pop < 1f ? Mathf.Sin(pop * Mathf.PI * 0.5f) : 1f) * Mathf.Lerp(0.75f, 1f, tp), tick);

                // Passes this frame's distance so particle counts scale with metres covered, not
                // with frames.
                Spill(b, reach - gone, tp);
                // Non-final calls lay only whole pieces that stay clear of the blade.
                if (b.grounded) Grooves(b, next, false);

                // At its end the blade closes its groove with a shorter final piece and breaks
                // where it stands.
                if (reach >= b.s1 - 0.001f)
                {
                    if (b.grounded) Grooves(b, b.s1, true);
                    Break(b, b.pos);
                }
            }

            gone = reach;

            /// <summary>The middle blade is the front.</summary>
            var mid = blades[1];
            // Dead blades are skipped, so once the middle blade breaks Front stays at its last
            // point.
            Front = new Vector3(mid.pos.x, mid.groundY, mid.pos.z);

            // At full length, any blades still alive close their grooves and break. Grooves are
            // closed only for blades that were born and are grounded, and an unborn blade's Break
            // just hides it.
            if (gone >= length - 0.001f)
            {
                foreach (var b in blades)
                {
                    if (b.dead) continue;
                    if (b.grounded && b.born >= 0f) Grooves(b, Mathf.Min(length, b.s1), true);
                    Break(b, b.pos);
                }
                Done = true;
            }
            else if (alive == 0) Done = true;
        }

        /// <summary>
        /// Draws the blade at b.pos, scaled by height × pop, sunk 4 percent of its height into the
        /// ground. On tick frames it re-rolls a ±4 degree roll and a ±4 percent scale flick, held
        /// until the next tick.
        /// </summary>
        void Place(Blade b, float pop, bool twos)
        {
            float h = b.height * pop;
            Quaternion rot = Quaternion.LookRotation(b.fwd);
            if (twos)
            {
                b.roll = Random.Range(-4f, 4f);
                b.flick = Random.Range(0.96f, 1.04f);
            }

            Vector3 sink = Vector3.up * (0.04f * h);
            b.t.SetPositionAndRotation(b.pos - sink, rot * Quaternion.Euler(0, 0, b.roll));
            b.t.localScale = Vector3.one * h * b.flick;

            // The smears appear 0.04 s after birth. They trail 0.45 and 0.9 blade heights behind
            // at 75 and 55 percent scale.
            bool moving = t - b.born > 0.04f;
            float trail = 0.45f * b.height;
            b.g1.SetPositionAndRotation(b.pos - b.fwd * trail - sink, rot);
            b.g1.localScale = moving ? new Vector3(0.75f, 0.78f, 0.75f) * h : Vector3.zero;
            b.g2.SetPositionAndRotation(b.pos - b.fwd * trail * 2f - sink, rot);
            b.g2.localScale = moving ? new Vector3(0.55f, 0.58f, 0.55f) * h : Vector3.zero;
        }

        /// <summary>
        /// Turns distance into particles: 6 flames per metre always, and 4.5 dust and 2.2 chips per
        /// metre times taper only when grounded. At 22 m/s and 60 fps a step is about 0.37 m,
        /// giving 2 flames with 0.2 carried over.
        /// </summary>
        void Spill(Blade b, float step, float tp)
        {
            float h = b.height / 1.5f;
            Vector3 right = Vector3.Cross(Vector3.up, b.fwd).normalized;

            int fla = Count(ref b.flameAcc, step * 6f);
            for (int i = 0; i < fla; i++)
                Emit(flames,
                    b.pos + Vector3.up * Random.Range(0.1f, 0.95f) * b.height
                          - b.fwd * Random.Range(0.1f, 0.4f) * b.height
                          + right * Random.Range(-0.1f, 0.1f),
                    -b.fwd * Random.Range(1f, 3f) + Vector3.up * Random.Range(0.5f, 2f)
                    + right * Random.Range(-0.8f, 0.8f),
                    Random.Range(0.12f, 0.26f) * h, Random.Range(0.2f, 0.4f));

            // Airborne blades still shed flames but throw no dust or chips.
            if (!b.grounded) return;

            int du = Count(ref b.dustAcc, step * 4.5f * tp);
            for (int i = 0; i < du; i++)
            {
                // Each puff goes to a random rim, thrown sideways, upward and forward.
                float s = Random.value < 0.5f ? -1f : 1f;
                Emit(dust,
                    b.pos + right * s * gw * 0.6f + Vector3.up * 0.1f,
                    right * s * Random.Range(1.5f, 4f) + Vector3.up * Random.Range(1f, 3f)
                    + b.fwd * Random.Range(0f, 3f),
                    Random.Range(0.2f, 0.42f) * k, Random.Range(0.5f, 0.9f));
            }

            int ch = Count(ref b.chipAcc, step * 2.2f * tp);
            for (int i = 0; i < ch; i++)
            {
                float s = Random.value < 0.5f ? -1f : 1f;
                Emit(chips,
                    b.pos + right * s * gw * 0.4f + Vector3.up * 0.05f,
                    right * s * Random.Range(2f, 5f) + Vector3.up * Random.Range(3f, 7f)
                    + b.fwd * Random.Range(1f, 4f),
                    Random.Range(0.05f, 0.14f) * k, Random.Range(0.9f, 1.5f));
            }
        }

        /// <summary>
        /// Adds to the accumulator, returns the whole part and keeps the fraction. For example, 0.8
        /// + 0.5 returns 1 and keeps 0.3, so low rates still emit now and then.
        /// </summary>
        static int Count(ref float acc, float add)
        {
            acc += add;
            int n = (int)acc;
            acc -= n;
            return n;
        }

        static void Emit(ParticleSystem p, Vector3 pos, Vector3 vel, float size, float life)
        {
            // A destroyed system is skipped rather than emitted into.
            if (!p) return;
            p.Emit(new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = vel,
                startSize = size,
                startLifetime = life,
                rotation3D = Random.insideUnitSphere * 180f,
                applyShapeToPosition = false
            }, 1);
        }

        /// <summary>
        /// Lays groove pieces from built toward upTo, at most SegLen long. When craters can't be
        /// made or the container is gone, built still advances so later calls and the wall logic
        /// keep the same progress.
        /// </summary>
        void Grooves(Blade b, float upTo, bool final)
        {
            upTo = Mathf.Min(upTo, b.s1);
            if (!CraterHole.Available || !grooves)
            {
                b.built = Mathf.Max(b.built, upTo);
                return;
            }
            // Gaps of 0.05 m or less are left unfilled.
            while (b.built < upTo - 0.05f)
            {
                float a = b.built;
                float z = Mathf.Min(a + SegLen, upTo);
                // While moving, only full pieces ending at least 0.15 m behind upTo are laid. With
                // built 0, upTo 1.3 lays nothing and upTo 1.4 lays 0–1.2. Final calls also lay the
                // shorter remainder.
                if (!final && a + SegLen > upTo - 0.15f) break;
                // Only the piece that reaches upTo on a final call is marked last.
                Segment(b, a, z, final && z >= upTo - 0.001f);
                b.built = z;
            }
        }

        /// <summary>
        /// Builds one groove piece between d0 and d1 on the ground under its back point, plus an
        /// optional side crack and rim chunks. The piece is skipped when that ground is 1.5 m or
        /// more from the blade's height or is not classified as Ground.
        /// </summary>
        void Segment(Blade b, float d0, float d1, bool last)
        {
            float across0 = Across(b, d0);

            var back = At(b, d0);
            Vector3 g = Combat.Ground(back + Vector3.up * SegLen, out Vector3 n);
            if (Mathf.Abs(g.y - b.groundY) > 1.5f) return;

            if (CraterSurface.Classify(g, n, out var floorCol, out g, out n) != CraterSurface.Kind.Ground)
                return;

            var sh = new GameObject("groove");
            sh.transform.SetParent(grooves.transform, true);
            // The piece faces dir flattened onto the ground, with the ground normal as up, falling
            // back to dir on a near-vertical normal.
            Vector3 fl = Vector3.ProjectOnPlane(dir, n);
            sh.transform.SetPositionAndRotation(g,
                Quaternion.LookRotation(fl.sqrMagnitude > 1e-4f ? fl.normalized : dir, n));

            float len = d1 - d0;
            // Pieces other than the last run 0.05 m past d1 so they overlap the next one.
            float over = last ? 0f : 0.05f;
            var line = new List<Vector3>();
            // The centreline is sampled at most every 0.25 m with at least 2 points, in local x
            // (offset from the start's Across) and z (distance from d0). For len 1.2 plus 0.05
            // that gives 6 points.
            int count = Mathf.Max(2, Mathf.CeilToInt((len + over) / 0.25f) + 1);
            for (int i = 0; i < count; i++)
            {
                float x = d0 + (len + over) * i / (count - 1);
                line.Add(new Vector3(Across(b, x) - across0, 0f, x - d0));
            }

            var sun = sh.transform.InverseTransformDirection(Craters.SunDir);
            // first marks the piece at the blade's start. Together with last, it is passed to
            // Crevice.
            bool first = d0 <= b.s0 + 0.001f;
            // Floors keep tapered ends from reaching zero width or depth. The end depth goes to
            // Crevice as a ratio of the start depth.
            float startW = Mathf.Max(0.035f, GrooveW(b, d0));
            float endW = Mathf.Max(0.02f, GrooveW(b, Mathf.Min(d1 + over, b.s1)));
            float startD = Mathf.Max(0.05f, GrooveD(b, d0));
            float endD = Mathf.Max(0.03f, GrooveD(b, Mathf.Min(d1 + over, b.s1)));
            GameObject intact = CraterHole.Crevice(sh.transform, line,
                startW, endW, startD, crackCol, sun, endD / startD, first, last);

            var rubble = new List<GameObject>();
            /// <summary>Now and then a thin side crack runs off the groove.</summary>
            float tp = Taper(b, (d0 + d1) * 0.5f);
            // Chance is 0.55 × taper, and only for pieces longer than 0.4 m.
            if (Random.value < 0.55f * tp && len > 0.4f)
            {
                float at = Random.Range(0.1f, len - 0.2f);
                float s = Random.value < 0.5f ? -1f : 1f;
                float ang = Random.Range(25f, 60f) * Mathf.Deg2Rad;
                float reach = Random.Range(0.4f, 1.3f) * k;
                float spurW = Random.Range(0.06f, 0.11f) * k;
                var spur = new List<Vector3>();
                // The crack starts 40 percent of the groove width out from the centreline, on side
                // s.
                var p = new Vector3(Across(b, d0 + at) - across0 + s * GrooveW(b, d0 + at) * 0.4f, 0f, at);
                for (int i = 0; i < 6; i++)
                {
                    spur.Add(p);
                    ang += Random.Range(-0.35f, 0.35f);
                    // Six points spaced reach/5 apart, each turning up to ±0.35 rad from a start
                    // of 25–60 degrees off forward.
                    p += new Vector3(s * Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * (reach / 5f);
                }
                GameObject crack = CraterHole.Crevice(sh.transform, spur, spurW, 0.006f,
                    spurW * Random.Range(2.4f, 3f), crackCol, sun, 0.2f, true, true);
                if (crack) rubble.Add(crack);
            }

            Chunks(sh.transform, b, d0, len, sun);

            FxUtil.SetLayer(sh);
            if (intact) CraterHole.SetInsideLayer(intact);
            foreach (var r in rubble) CraterHole.SetInsideLayer(r);
        }

        /// <summary>
        /// Builds one double-sided mesh of raised slab chunks along both rims of a groove piece.
        /// Colours come from the ground and the sun direction, and the mesh rises from flat when it
        /// appears.
        /// </summary>
        void Chunks(Transform fr, Blade b, float d0, float len, Vector3 sunLocal)
        {
            // A jittered 4–6 point ellipse, halfW across and halfL along, turned by yaw. lean is 1
            // on the edge facing the groove, so that edge lifts to hHigh and the chunk tilts away
            // from the groove.
            List<Vector3> OutlineAt(Vector3 centre, float halfW, float halfL,
                float yaw, float sideSign, float hHigh, float hLow)
            {
                int n = Random.Range(4, 7);
                var ring = new List<Vector3>();
                float cs = Mathf.Cos(yaw), ct = Mathf.Sin(yaw);
                for (int i = 0; i < n; i++)
                {
                    float ang = (i + Random.Range(-0.25f, 0.25f)) * Mathf.PI * 2f / n;
                    float rr = Random.Range(0.75f, 1.15f);
                    float ex = Mathf.Cos(ang) * halfW * rr;
                    float ez = Mathf.Sin(ang) * halfL * rr;
                    float lean = Mathf.Clamp01(0.5f - sideSign * ex / Mathf.Max(0.01f, 2f * halfW));
                    ring.Add(centre + new Vector3(ex * cs - ez * ct,
                        Mathf.Lerp(hLow, hHigh, lean),
                        ex * ct + ez * cs));
                }
                return ring;
            }

            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tri = new List<int>();
            Color top = ground.linear;
            float baseLit = Mathf.Max(0.3f, sunLocal.y);
            Color sideC = new Color(top.r * 0.42f, top.g * 0.37f, top.b * 0.34f, 1f);

            // Brightness is the sun term relative to the frame's base light, clamped to 0.5–1.2,
            // then multiplied by mul.
            Color Shade(Vector3 nn, float mul)
            {
                float sd = Mathf.Max(0.12f, Vector3.Dot(nn, sunLocal));
                float w = Mathf.Clamp(0.5f + 0.5f * sd / baseLit, 0.5f, 1.2f) * mul;
                return new Color(top.r * w, top.g * w, top.b * w, 1f);
            }

            // Both windings are added so the quad shows from either side.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 x, Color col)
            {
                int i = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(x);
                for (int k = 0; k < 4; k++) cols.Add(col);
                tri.Add(i); tri.Add(i + 1); tri.Add(i + 2);
                tri.Add(i); tri.Add(i + 2); tri.Add(i + 3);
                tri.Add(i); tri.Add(i + 2); tri.Add(i + 1);
                tri.Add(i); tri.Add(i + 3); tri.Add(i + 2);
            }

            // The top is a fan around the centroid, in both windings. Its normal is the summed
            // cross products flipped upward. Side skirts drop each rim point by 0.08·k, and always
            // to at least 0.03 below the frame plane.
            void Chunk(List<Vector3> ring, float shade)
            {
                Vector3 c = Vector3.zero;
                foreach (var v in ring) c += v;
                c /= ring.Count;

                Vector3 face = Vector3.zero;
                for (int i = 0; i < ring.Count; i++)
                    face += Vector3.Cross(ring[i] - c, ring[(i + 1) % ring.Count] - c);
                face = face.sqrMagnitude > 1e-8f ? face.normalized : Vector3.up;
                if (face.y < 0f) face = -face;
                Color top = Shade(face, shade);

                int ci = verts.Count;
                verts.Add(c); cols.Add(top);
                foreach (var v in ring) { verts.Add(v); cols.Add(top); }
                for (int i = 0; i < ring.Count; i++)
                {
                    int a = ci + 1 + i, bb = ci + 1 + (i + 1) % ring.Count;
                    tri.Add(ci); tri.Add(bb); tri.Add(a);
                    tri.Add(ci); tri.Add(a); tri.Add(bb);
                }
                for (int i = 0; i < ring.Count; i++)
                {
                    int j = (i + 1) % ring.Count;
                    Quad(ring[i], ring[j],
                        new Vector3(ring[j].x, Mathf.Min(ring[j].y - 0.08f * k, -0.03f), ring[j].z),
                        new Vector3(ring[i].x, Mathf.Min(ring[i].y - 0.08f * k, -0.03f), ring[i].z), sideC);
                }
            }

            // Chunk x positions are measured from the Across at d0, matching the groove's
            // centreline.
            float d = Across(b, d0);
            // Walks each rim separately, placing chunks at random gaps.
            for (int side = -1; side <= 1; side += 2)
            {
                float _run = Random.Range(0f, 0.3f) * k;
                while (_run < len - 0.05f)
                {
                    float mid = d0 + _run;
                    float tp2 = Taper(b, mid);
                    float diam = Random.Range(0.06f, 0.24f) * k * (0.5f + 0.5f * tp2);
                    // No chunks where taper is below 0.18. Elsewhere a chunk is skipped with
                    // chance 0.28 + 0.4·(1 − taper), so thinner ends get sparser rubble.
                    if (tp2 < 0.18f || Random.value < 0.28f + 0.4f * (1f - tp2))
                    {
                        _run += diam * 2f + Random.Range(0.05f, 0.2f) * k;
                        continue;
                    }
                    float w = Random.Range(0.05f, 0.15f) * k * (0.5f + 0.5f * tp2);
                    float off = GrooveW(b, mid) * 0.5f + Random.Range(0f, 0.1f) * k;
                    float hHigh = Random.Range(0.04f, 0.15f) * k * tp2;
                    // About one chunk in six stands 2.3 times taller.
                    if (Random.value < 0.18f) hHigh *= 2.3f;
                    var c = new Vector3(Across(b, mid + diam) - d + side * (off + w),
                        0f, _run + diam);
                    Chunk(OutlineAt(c, w, diam,
                        Random.Range(-0.45f, 0.45f), side, hHigh, Random.Range(-0.01f, 0.02f) * k),
                        Random.Range(0.86f, 1.1f));

                    // One in ten chunks adds a small loose shard further out from the groove.
                    if (Random.value < 0.1f)
                    {
                        var at = c + new Vector3(side * Random.Range(0.25f, 0.7f) * k,
                            0f, Random.Range(-0.2f, 0.2f));
                        float shard = Random.Range(0.05f, 0.12f) * k;
                        Chunk(OutlineAt(at, shard, shard,
                            Random.Range(0f, 3.1f), side,
                            Random.Range(0.03f, 0.08f) * k,
                            Random.Range(0.01f, 0.04f) * k), Random.Range(0.9f, 1.05f));
                    }
                    _run += diam * 2f + Random.Range(0.02f, 0.18f) * k;
                }
            }

            // A piece with no chunks gets no mesh object.
            if (verts.Count == 0) return;
            var mesh = new Mesh { name = "JJK_nr_groove_chunks" };
            // Past 65000 vertices the mesh switches to 32-bit indices, since 16-bit ones can
            // address only 65536.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject("chunks");
            go.transform.SetParent(fr, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Craters.SlabMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = false;
            go.AddComponent<Craters.MeshOwner>().mesh = mesh;

            // Chunks start squashed to 5 percent height and scale up over 0.12 s, with a curve
            // keyed 0, 1.25, 1.
            var rise = go.AddComponent<FxScale>();
            rise.from = new Vector3(1f, 0.05f, 1f);
            rise.to = Vector3.one;
            rise.duration = 0.12f;
            rise.curve = new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.55f, 1.25f), new Keyframe(1f, 1f));
            go.transform.localScale = rise.from;
        }

        /// <summary>
        /// Marks the blade dead so Update never touches it again. A blade that never appeared is
        /// only hidden. Otherwise a red shard and flame burst plus dust plays at the given point,
        /// the blade shrinks over 0.08 s and the smears vanish at once.
        /// </summary>
        void Break(Blade b, Vector3 at)
        {
            b.dead = true;
            if (b.born < 0f)
            {
                if (b.t) b.t.localScale = Vector3.zero;
                return;
            }

            NrTone red = NrTones.Red;
            float h = b.height;
            var root = NrK.Root("claw_wave_break", at, Quaternion.LookRotation(b.fwd));
            Transform p = root.transform;

            new NrP(p, "shards").Life(0.35f, 0.6f).Speed(4f * k, 9f * k).Size(0.14f * h, 0.3f * h)
                .Burst(10).Cone(50f, 0.3f * h, false).At(Vector3.up * 0.5f * h).Gravity(1.5f).Rot3D()
                .Mesh(NrMat.Flat(1.45f, true), NrMesh.Shard)
                .Steps((0f, red.core), (0.2f, red.body), (0.6f, red.dark))
                .SizeOver(NrCurves.Shrink).Spin3D(400f).Drag(0.15f, 0f, 0f);

            new NrP(p, "flame").Life(0.25f, 0.45f).Speed(1f, 3.5f).Size(0.2f * h, 0.38f * h)
                .Burst(8).Sphere(0.3f * h).At(Vector3.up * 0.5f * h).Rot3D()
                .Mesh(NrMat.Flat(1.45f, true), NrMesh.Blobs)
                .Steps((0f, red.core), (0.2f, red.body), (0.6f, red.dark))
                .SizeOver(NrCurves.Pop).Force(Vector3.up * 3f).Spin3D(150f);

            Color dc = Color.Lerp(NrTones.DustPale, ground, 0.35f);
            dc.a = 1f;
            new NrP(p, "dust").Life(0.6f, 1f).Speed(1.5f, 3.5f).Size(0.3f * k, 0.55f * k)
                .Burst(6).Sphere(0.4f * h).At(Vector3.up * 0.2f).Rot3D()
                .Mesh(NrMat.Dust(dc), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.2f, 0f, 0f).Force(Vector3.up * 0.6f).Spin3D(30f);

            // The burst root's timeout reuses SegLen, giving 1.2 s.
            NrK.Go(root, SegLen);

            if (b.t)
            {
                var shrink = b.t.gameObject.AddComponent<FxScale>();
                shrink.from = b.t.localScale;
                shrink.to = Vector3.zero;
                shrink.duration = 0.08f;
            }
            if (b.g1) b.g1.localScale = Vector3.zero;
            if (b.g2) b.g2.localScale = Vector3.zero;
        }

        /// <summary>
        /// Built once, then kept across scene loads with DontDestroyOnLoad.
        /// </summary>
        static Mesh BladeMesh
        {
            get
            {
                // p sweeps an arc from -50 to 72 degrees around (0.45, -0.55) in the YZ plane, and
                // q moves inward from radius 0.75. lo is 0 at both arc ends, so the crescent
                // tapers to points in both thickness and inset. sx mirrors the thickness to one
                // side.
                static Vector3 Pt(float p, float q, float sx)
                {
                    float a = Mathf.Lerp(-50f, 72f, p) * Mathf.Deg2Rad;
                    float lo = Mathf.Pow(Mathf.Sin(Mathf.PI * p), 0.75f);
                    float rad = 0.75f - 0.36f * lo * q;
                    return new Vector3(0.17f * lo * Mathf.Pow(Mathf.Sin(Mathf.PI * q), 0.7f) * sx,
                        0.45f + Mathf.Sin(a) * rad, -0.55f + Mathf.Cos(a) * rad);
                }

                if (bladeMesh) return bladeMesh;
                var v = new List<Vector3>();
                var c = new List<Color>();
                var t = new List<int>();
                NrTone red = NrTones.Red;
                // Colour bands run from the bright core at the outer edge to dark at the inner
                // edge, with linear colours written into the vertices.
                Color[] band = { red.core.linear, red.body.linear, red.body.linear, red.dark.linear };
                float[] across = { 0f, 0.22f, 0.5f, 0.78f, 1f };
                // Two mirrored sides × 4 bands × 16 steps give 128 quads and 512 vertices.
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int s = 0; s < 4; s++)
                        for (int i = 0; i < 16; i++)
                        {
                            float a0 = i / 16f, a1 = (i + 1f) / 16f;
                            int bs = v.Count;
                            v.Add(Pt(a0, across[s], side));
                            v.Add(Pt(a1, across[s], side));
                            v.Add(Pt(a1, across[s + 1], side));
                            v.Add(Pt(a0, across[s + 1], side));
                            for (int k = 0; k < 4; k++) c.Add(band[s]);
                            t.Add(bs); t.Add(bs + 1); t.Add(bs + 2);
                            t.Add(bs); t.Add(bs + 2); t.Add(bs + 3);
                        }
                }
                var m = new Mesh { name = "JJK_nrfx_claw_blade" };
                m.SetVertices(v);
                m.SetColors(c);
                m.SetTriangles(t, 0);
                m.RecalculateNormals();
                m.RecalculateBounds();
                Object.DontDestroyOnLoad(m);
                bladeMesh = m;
                return m;
            }
        }
    }
}
