using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace NR.Fx
{
    /// <summary>A drawn lightning arrow. While held, a storm gathers over the stance, the shaft lights up and hums,
    /// bolts feed it on the beat from the storm's eye, and the head pops in at the tip. Loosed, the whole lit shaft
    /// travels as a beam with a line of rings along its path; at the mark comes a blast on the ground, arcs raking
    /// outward, and lightning down the column from the storm's eye.</summary>
    public class SsIxrora : MonoBehaviour
    {
        public static float Flight = .42f, ArrowLength = 20f, QuickForm = .30f;
        /// <summary>
        /// Arrows still being held, searched by Fire. Entries leave on Loose and on OnDestroy, so a
        /// destroyed or loosed arrow is never matched again.
        /// </summary>
        private static readonly List<SsIxrora> drawing = new List<SsIxrora>();
        private Vector3 from, to, dir;
        private Transform follow;
        private Action<Vector3> onHit;
        /// <summary>
        /// -1 marks "not yet" for loosedAt, hitAt, fireAt and lastStep; Loosed and the phase checks
        /// in LateUpdate test for &gt;= 0 or &lt; 0, so these must stay negative until set.
        /// </summary>
        private float t, draw, loosedAt = -1, hitAt = -1, fireAt = -1, lastStep = -1, nextFeed, nextRumble;
        private SsStorm storm;
        private SsRise rise;
        private SsBolts shaft, crackle, feeds, beam;
        private SsBolts.Bolt core, beamBolt;
        private List<SsBolts.Bolt> strands = new List<SsBolts.Bolt>();
        private Transform head;
        private ParticleSystem pull, vortex;
        private Vector3 groundAt;
        private bool headPopped;
        public bool Loosed => loosedAt >= 0;
        public Vector3 Head { get; private set; }

        public static SsIxrora Draw(Vector3 from, Vector3 to, float seconds)
        {
            // Draw time is floored at .3 s; smaller values would make the t / draw ratios and the
            // draw * .15 flare window collapse toward zero.
            var f = Make(from, to, Mathf.Max(.3f, seconds), true);
            drawing.Add(f);
            return f;
        }
        /// <summary>Fire: if one is being drawn by a nearby caster, loose it at <paramref name="to"/>.</summary>
        public static SsIxrora Fire(Vector3 from, Vector3 to, Action<Vector3> onHit)
        {
            // The nearest drawn arrow that belongs to this bow. There might be two drawn at once; the one from this stance.
            SsIxrora best = null;
            // Only arrows whose stored origin lies within 30 units of the firing point can be
            // claimed; beyond that a new quick arrow is made instead.
            var bd = 30f;
            foreach (var d in drawing)
                if (d && !d.Loosed)
                {
                    var e = (d.from - from).magnitude;
                    if (e < bd) { bd = e; best = d; }
                }
            if (best)
            {
                // The stored origin is overwritten with the firing point so the flight, rings and
                // beam start where the shot actually leaves.
                best.from = from;
                best.Loose(to, onHit);
                return best;
            }
            // Not drawn — a quick loose, the same thing on a brisk clock.
            var fx = Make(from, to, QuickForm, false);
            fx.onHit = onHit;
            // A quick loose has no one to call Loose, so it fires itself once its own clock
            // reaches QuickForm; with QuickForm = .30 that is the same .30 s used as its draw.
            fx.fireAt = QuickForm;
            return fx;
        }
        private static SsIxrora Make(Vector3 from, Vector3 to, float seconds, bool full)
        {
            var v = to - from;
            // A zero-length aim would normalize to zero and give no facing; forward is used so
            // Look and dir stay valid.
            if (v.sqrMagnitude < 1e-4f) v = Vector3.forward;
            var o = SsK.Root("ixrora", from, SsK.Look(v));
            var f = o.AddComponent<SsIxrora>();
            f.from = from; f.to = to; f.dir = v.normalized;
            f.draw = seconds;
            f.Build(full);
            FxUtil.SetLayer(o);
            o.SetActive(true);
            return f;
        }
        public void Follow(Transform bow) { follow = bow; }
        /// <summary>Re-aim the drawn form at a mark that is only known at the moment of firing (it moves while you compose).</summary>
        public void Loose(Vector3 to, Action<Vector3> onHit)
        {
            // Loosing twice would restart the flight and rebuild the beam; the second call is
            // ignored.
            if (Loosed) return;
            this.to = to;
            this.onHit = onHit;
            var v = to - from;
            // A mark on top of the origin keeps the previous direction rather than a zero vector.
            if (v.sqrMagnitude > 1e-4f) dir = v.normalized;
            Loose();
        }

        private void Build(bool full)
        {
            var T = SsTones.Ixrora;
            groundAt = SsK.GroundFar(from, 40f);
            storm = SsStorm.Near(groundAt, 40f);
            if (!storm && full)
                // The storm is the whole read of it — score one of its own if there is none to borrow.
                storm = SsStorm.Make(groundAt, 16f, draw * .75f, Mathf.Max(18f, from.y - groundAt.y + 14f));
            // The storm is held for the whole draw, the flight and 4 s more, so it outlasts the
            // impact that later reads its Eye.
            if (storm) storm.Hold(draw + Flight + 4f);
            if (full)
                rise = SsRise.Make(groundAt, 5, 20, 46, draw * .9f, 7f, 2.2f, 15f);

            // The instrument's blood: the shaft lighting up, the herald feeds, the crackle around the head.
            shaft = SsBolts.Make(transform, "ixrora_shaft", T);
            // These bolt sets are driven by hand every frame and must outlive individual bolts, so
            // they are not allowed to remove themselves.
            shaft.autoDestroy = false;
            shaft.coreShare = .45f; shaft.bodyShare = .72f;
            core = shaft.Add(new SsBolts.Bolt { a = from, b = from, width = .10f, jag = .004f, maxJag = .10f, seg = 2f, taper = .5f });
            for (int i = 0; i < 4; i++)
                strands.Add(shaft.Add(new SsBolts.Bolt { a = from, b = from, width = .05f, jag = .035f, maxJag = .5f, seg = .9f, taper = .6f }));
            crackle = SsBolts.Make(transform, "ixrora_crackle", T); crackle.autoDestroy = false;
            feeds = SsBolts.Make(transform, "ixrora_feeds", SsTones.Kirin); feeds.autoDestroy = false;

            // The head itself — the Mangekyō at the tip.
            var hd = SsK.Obj("head", transform, SsMesh.Broadhead(T.core, T.body, T.dark), SsMat.Shelled(3));
            head = hd.transform;
            // Starts at zero so the head is invisible until the pop curve grows it.
            head.localScale = Vector3.zero;

            // The pull: motes drawn in toward the hand from all around, following it the whole hold.
            var pg = SsK.Root("ixrora_pull", from, Quaternion.identity);
            pull = new NrP(pg.transform, "pull").Loop().Rate(0).Life(.2975f, .35f).Speed(-25.714287f, -21.857145f).Size(.06f, .12f).Max(400)
                .Sphere(9, 0)
                .Stretch(NrMat.Cut(NrTex.Dot, .3f, 2.8f, true), 6f, 0).Color(T.core, T.body)
                .SizeOver(NrCurves.C(0, .3f, .25f, 1f, 1f, 0)).ps;
            // The pull emitter lives on its own root, so it is made to track this object as the
            // hand moves.
            pg.AddComponent<NrFollow>().target = transform;
            NrK.Go(pg, 20f);
            var vg = SsK.Root("ixrora_vortex", groundAt, Quaternion.identity);
            // The column it feeds: dust orbiting and rising off the ground beneath the stance.
            vortex = new NrP(vg.transform, "dust").Loop().Rate(0).Life(.9f, 1f + .5f).Speed(.5f, 1.5f).Size(.6f, 1.2f)
                .Circle(14, .5f)
                .At(Vector3.up * .3f).Rot3D()
                .Orbit(0, 1.4f, 0, -5).Force(Vector3.up * 1f)
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Spin3D(40).Max(220).ps;
            NrK.Go(vg, 20f);

            // And a spark at the centre — felt more than seen.
            var sp = SsK.Root("ixrora_spark", from, Quaternion.identity);
            SsK.Star(sp.transform, Vector3.zero, 2.4f, .1f, T.core, 3f, false);
            NrK.Go(sp, .4f);
        }

        /// <summary>
        /// Runs each frame in three phases keyed on loosedAt and hitAt: held (loosedAt &lt; 0),
        /// flight (hitAt &lt; 0), after impact. Each phase returns before the next, so only one
        /// runs per frame.
        /// </summary>
        private void LateUpdate()
        {
            var dt = Time.deltaTime;
            t += dt;
            // The herald's 12 Hz clock — drawn from content time, not frames, so the same stance pulses the same
            // on any two GPUs and in a paused replay.
            var step = Mathf.Floor(Time.time * 12f);
            // Beat-driven effects fire only on the frame where the step index changes, not on
            // every frame.
            var stepChanged = step != lastStep;
            lastStep = step;

            if (!Loosed)
            {
                if (follow) from = follow.position;
                // ---- HELD: draw to 85%, then the final beat where it flares and tries to jump the hand. ----
                var p = Mathf.Clamp01(t / draw);
                // The length reaches full at 60% of the draw; e.g. draw 1 s, t .3 s gives
                // EaseOut(.5).
                var pulled = SsK.EaseOut(Mathf.Clamp01(t / (draw * .6f)));
                var len = Mathf.Lerp(1.5f, ArrowLength, pulled);
                // Flare is 0 until 85% of the draw and reaches 1 at the end; the .05 floor keeps
                // the divisor above zero for short draws.
                var flare = Mathf.Clamp01((t - draw * .85f) / Mathf.Max(.05f, draw * .15f));
                var jump = Random.insideUnitSphere * .06f * flare;
                // The arrow sits 18% ahead of the hand and 82% behind it, so the full 20 m shaft
                // puts the tip 3.6 m forward.
                var tip = from + dir * len * .18f + jump;
                var end = from - dir * len * .82f + jump;

                transform.position = from;
                Head = tip;
                core.a = end; core.b = tip; core.width = Mathf.Lerp(.25f, 3f, pulled) * (1 + .12f * flare);
                for (int i = 0; i < strands.Count; i++)
                {
                    strands[i].a = end + Random.insideUnitSphere * .02f;
                    strands[i].b = tip;
                    strands[i].width = Mathf.Lerp(.08f, .7f, pulled);
                }
                // The head pops in once the draw is a third along, with a slight flicker on the beat.
                var pop = SsK.EaseOut(Mathf.Clamp01((t - draw * .3f) / Mathf.Min(.18f, draw * .3f))) * (1 + .06f * SsK.Hash(step));
                head.position = tip - dir * .9f * pop;   // it sits well back from the tip, so only the pattern shows
                head.rotation = SsK.Look(dir);
                head.localScale = new Vector3(9.5f, 9.5f, 9f) * pop;
                // Pop runs once, on the first frame the head has any size.
                if (pop > 0 && !headPopped) { headPopped = true; Pop(tip); }

                var e = pull.emission;
                e.rateOverTime = new ParticleSystem.MinMaxCurve(30 + 260 * p);
                var ve = vortex.emission;
                // Dust at the ground only rises when this arrow made its own rise, i.e. for full
                // draws.
                ve.rateOverTime = (rise ? new ParticleSystem.MinMaxCurve(10 + 60 * p) : 0);
                if (stepChanged)
                    // On the beat: a few crackling bolts off the shaft, more as the draw fills.
                    for (int i = 0, n = 2 + Mathf.RoundToInt(9 * p); i < n; i++)
                    {
                        var f = Random.Range(0f, 1f);
                        var a = Vector3.Lerp(end, tip, f);
                        crackle.Add(new SsBolts.Bolt { a = a, b = a + Random.onUnitSphere * Random.Range(1f, 2.5f + 2f * p), width = .18f + .26f * p, life = .17666668f, jag = .30f, seg = .35f, forks = 1 });
                    }
                if (t >= nextFeed && storm)
                {
                    // Feed gaps shrink from about .55 s to .12 s as the draw fills, with ±30%
                    // jitter so the strikes do not fall in lockstep.
                    nextFeed = t + Mathf.Lerp(.55f, .12f, p) * Random.Range(.7f, 1.2f);
                    var eye = storm.Eye + Random.insideUnitSphere * 4f;
                    feeds.Add(new SsBolts.Bolt { a = eye, b = Vector3.Lerp(end, tip, Random.Range(.2f, .9f)), width = .28f + .2f * p, life = .2f, jag = .12f, seg = 1.2f, forks = 3, taper = .4f });
                }
                if (t >= nextRumble && rise)
                { nextRumble = t + .25f; NrK.Shake(groundAt, 2 + 7f * p); }

                // Loosed on its own clock for quick shots, or after 15 s held so an arrow never
                // stays drawn forever.
                if ((fireAt >= 0 && t >= fireAt) || t > 15f) Loose();
                return;
            }

            // ---- FLIGHT: the lit shaft travels to the mark as a beam. ----
            var f01 = (t - loosedAt) / Flight;
            if (hitAt < 0)
            {
                // Flight starts at the held tip position (18% of the shaft ahead of the hand),
                // matching where the head was drawn.
                var spark = from + dir * ArrowLength * .18f;
                var cur = Vector3.Lerp(spark, to, Mathf.Clamp01(f01));
                Head = cur;
                head.position = cur - dir * .9f;
                head.rotation = SsK.Look(dir);
                // The trailing end keeps the full shaft length behind the moving tip, so the arrow
                // keeps its full size in flight.
                var back = cur - dir * ArrowLength;
                core.a = back; core.b = cur;
                foreach (var s in strands) { s.a = back; s.b = cur; }
                beamBolt.a = spark - dir * 2f;
                beamBolt.b = back;
                // Impact runs once: it sets hitAt, which moves later frames into the after phase.
                if (f01 >= 1) Impact();
                return;
            }

            // ---- AFTER: only the two consequences are left. ----
            var d = t - hitAt;
            // The beam fades out linearly over the first .5 s after the hit.
            beamBolt.scale = Mathf.Max(0, 1f - d / .5f);
            // Arcs rake the ground outward from the strike.
            if (stepChanged && d < 1.8f)
            {
                // Ten long arcs per beat in the first .4 s, then three short ones until 1.8 s.
                for (int i = 0, n = d < .4f ? 10 : 3; i < n; i++)
                {
                    var a0 = Random.Range(0f, 6.2831855f);
                    var rr = Random.Range(0f, 4f);
                    var p0 = to + new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * rr;
                    var dist = d < .4f ? Random.Range(12f, 28f) : Random.Range(3f, 8f);
                    var p1 = SsK.Ground(p0 + new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * dist) + Vector3.up * .05f;
                    crackle.Add(new SsBolts.Bolt { a = p0 + Vector3.up * .2f, b = p1, width = d < .4f ? .5f : .15f, life = .18666667f, jag = .13f, seg = .9f, forks = 3, taper = .25f });
                }
            }
            // Everything after the hit ends within 2.6 s; the blast root has its own 3.2 s
            // lifetime.
            if (d > 2.6f) Destroy(gameObject);
        }

        /// <summary>The eye opens before the beam leaves — the moment the well is satisfied.</summary>
        private void Pop(Vector3 tip)
        {
            var T = SsTones.Ixrora;
            var g = SsK.Root("ixrora_head", tip, SsK.Look(dir));
            SsK.Star(g.transform, Vector3.zero, 6f, .09f, T.core, 3.2f, true);
            new NrP(g.transform, "ring")
                .Life(.25f, .25f).Size(7f, 7f).Burst(1).Point().LocalAlign().At(Vector3.zero, new Vector3(90, 0, 0))
                .Mesh(NrMat.Flat(1.8f), NrMesh.BandThin).Steps((0f, T.core), (.3f, T.body), (.7f, T.dark))
                .SizeOver(NrCurves.Shock);
            NrK.Go(g, .6f);
            NrK.Shake(tip, 6f);
        }

        /// <summary>Let go — the whole stiffened shaft is the arrow, as BIG AS IT WILL EVER BE, and it flies as a beam.</summary>
        private void Loose()
        {
            if (Loosed) return;
            loosedAt = t;
            drawing.Remove(this);
            var T = SsTones.Ixrora;

            if (pull) pull.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (vortex) vortex.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            // If loosed before the head ever popped, it is shown at full size at once so the
            // flight still has a head.
            if (!headPopped) { headPopped = true; head.localScale = new Vector3(9.5f, 9.5f, 9f); }

            // A blinding instant first, over the launch point.
            SsK.Blind(from, 90f, Color.white, .06f, .25f);
            var fl = SsK.Root("ixrora_loose", from, SsK.Look(dir));
            var ft = fl.transform;
            SsK.Star(ft, Vector3.zero, 24f, .12f, T.core, 3.6f, true);
            new NrP(ft, "core").Life(.14f, .14f).Size(7f, 7f).Burst(1).Point().Rot3D().Mesh(NrMat.Flat(3.2f), NrMesh.Ball).Color(T.core).SizeOver(NrCurves.Shrink);
            new NrP(ft, "ring").Life(.3f, .3f).Size(18f, 18f).Burst(1).Point().LocalAlign().At(Vector3.forward * 2, new Vector3(90, 0, 0))
                .Mesh(NrMat.Flat(1.8f), NrMesh.BandThin).Steps((0f, Color.white), (.3f, T.body), (.7f, T.dark))
                .SizeOver(NrCurves.Shock);
            SsK.Shell(ft, Vector3.zero, 14f, .30f, T.body, 1.5f);
            NrK.Go(fl, 1f);
            // And on the ground beneath: a ring and a ring of dust.
            var gf = SsK.Root("ixrora_loose_ground", groundAt, Quaternion.identity);
            SsK.GroundRing(gf.transform, Vector3.zero, 30, .5f, T, 1.6f, .10f);
            NrFx.DustRing(gf.transform, 4, 32, 50, .85f, 1.8f);
            NrK.Go(gf, 2.2f);
            if (rise) rise.Drop(.06f);
            if (storm && storm.Rise && !storm.Rise.Released) storm.Rise.Drop(.1f);

            // The beam: one wide bolt from behind the nock to the shaft's tail, fading out after it arrives.
            beam = SsBolts.Make(transform, "ixrora_beam", T);
            beam.autoDestroy = false;
            beam.coreShare = .45f; beam.bodyShare = .72f;
            beamBolt = beam.Add(new SsBolts.Bolt { a = from, b = from, width = 3.4f, jag = .01f, maxJag = .4f, seg = 3f, taper = .4f, forks = 3 });

            // The rings: one every ~6 m along the path, each lit as the beam passes it.
            var rings = SsK.Root("ixrora_rings", from, Quaternion.identity);
            // About one ring per 6 m, kept between 2 and 30; a 45 m path gives 8.
            var n = Mathf.Clamp(Mathf.RoundToInt((to - from).magnitude / 6f), 2, 30);
            for (int i = 0; i < n; i++)
            {
                // Rings sit at the centre of each slice of the path and are delayed by the same
                // fraction of Flight, so each lights as the beam passes.
                var u = (i + .5f) / n;
                new NrP(rings.transform, "ring" + i)
                    .Delay(Flight * u).Life(.25f, .25f).Size(6f, 6f).Burst(1).Point().LocalAlign()
                    .At(rings.transform.InverseTransformPoint(from + (to - from) * u), Quaternion.FromToRotation(Vector3.up, dir).eulerAngles).Mesh(NrMat.Flat(1.7f), NrMesh.Ring)
                    .SizeOver(NrCurves.C(0, .3f, .35f, .8f, 1f, 1f)).Steps((0f, Color.white), (.6f, T.body));
            }
            NrK.Go(rings, Flight + .6f);
            NrK.Shake(from, 26f);
        }

        /// <summary>Arrival: the blast at the ground, and lightning down the column from the storm's eye.</summary>
        private void Impact()
        {
            hitAt = t;
            var T = SsTones.Ixrora;
            head.gameObject.SetActive(false);
            core.Kill();
            foreach (var s in strands) s.Kill();
            // The hit callback runs inside a try so a failing listener cannot stop the blast from
            // being built.
            try { onHit?.Invoke(to); }
            catch (Exception ex) { NRPlugin.Log.LogWarning("ixrora hit: " + ex.Message); }

            var gnd = SsK.Ground(to);
            var bg = SsK.Root("ixrora_blast", gnd, Quaternion.identity);
            var tr = bg.transform;
            var up = Vector3.up * 3f;
            SsK.Star(tr, up, 36f, .14f, T.core, 4f, true);
            new NrP(tr, "core").Life(.2f, .2f).Size(13f, 13f).Burst(1).Point()
                .At(up).Rot3D().Mesh(NrMat.Flat(3.4f), NrMesh.Ball).Color(T.core)
                .SizeOver(NrCurves.C(0, .7f, .3f, 1f, 1f, 0));

            // The dome: lumpy shells opening over the strike, a core flare, and a fountain of lumps.
            new NrP(tr, "dome").Life(.75f, 1.05f).Speed(2f, 6f).Size(12f, 19f).Burst(14).Hemi(7f, 1f)
                .At(Vector3.up * .5f).Rot3D().Mesh(NrMat.Flat(1.5f), NrMesh.Blobs)
                .Steps((0f, T.core), (.3f, T.body), (.75f, T.dark))
                .SizeOver(NrCurves.C(0, .1f, .2f, .92f, .55f, 1f, .8f, .7f, 1f, 0)).Drag(.2f).Spin3D(25f);
            new NrP(tr, "dome_core").Life(.6f, .6f).Size(24f, 24f).Burst(1).Point()
                .At(Vector3.up * .5f).Rot3D().Mesh(NrMat.Flat(2.6f), NrMesh.Ball).Color(T.core)
                .SizeOver(NrCurves.C(0, .15f, .2f, .95f, .5f, .85f, 1f, 0));
            SsK.Shell(tr, up, 40f, .6f, T.body, 1.3f, .3f);
            new NrP(tr, "dome_lumps").Life(.5f, .9f).Speed(18f, 34f).Size(1f, 2.2f).Burst(46).Hemi(2f, 1f)
                .Rot3D().Mesh(NrMat.Flat(2f), NrMesh.Blobs)
                .Steps((0f, T.core), (.2f, T.body), (.65f, T.dark))
                .SizeOver(NrCurves.Pop).Drag(.18f).Spin3D(90f);

            // On the ground: ring, dust, pebbles, glints and a slow smoke rise.
            SsK.GroundRing(tr, Vector3.zero, 46, .7f, T, 1.7f, .1f);
            NrFx.DustRing(tr, 5, 40, 64, .85f, 2.2f);
            MdK.Dust(tr, Vector3.zero, 6f, 26f, 40, 2.2f, 2f);
            NrFx.Pebbles(tr, 30, 20f, .3f);
            SsK.Glints(tr, "glints", 60, 40f, .16f, T, .7f).At(up);
            new NrP(tr, "smoke")
                .Delay(.45f).Duration(1.8f).Rate(40f).Life(1.3f, 2.1f).Speed(2f, 5f).Size(2f, 3.8f)
                .Circle(6f, 1f, true, 360)
                .At(Vector3.up * .6f).Rot3D()
                .Mesh(NrMat.Lit(NrTones.SmokeLight), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate)
                .Force(Vector3.up * 4f).Drag(.06f).Spin3D(25f)
                .Max(140);

            // Lightning down the column, then arcs raking out along the ground and up into the air.
            var eye = storm ? storm.Eye : gnd + Vector3.up * 45f;
            crackle.Add(new SsBolts.Bolt { a = eye, b = gnd, width = 6f, life = .6f, jag = .05f, seg = 2.5f, forks = 6, taper = .7f,
                widthOverLife = NrCurves.C(0, .4f, .05f, 1.1f, .3f, 1f, .7f, .7f, 1f, 0) });
            for (int i = 0; i < 24; i++)
            {
                var a = i / 24f * Mathf.PI * 2f + Random.Range(-.12f, .12f);
                var p = SsK.Ground(gnd + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(16f, 32f)) + Vector3.up * .05f;
                crackle.Add(new SsBolts.Bolt { a = gnd + Vector3.up * .5f, b = p, width = 1.1f, life = .45f, jag = .12f, seg = 1.4f, forks = 3, taper = .25f });
            }
            for (int i = 0; i < 8; i++)
                crackle.Add(new SsBolts.Bolt
                {
                    a = gnd + Vector3.up * 2f,
                    b = gnd + (Random.onUnitSphere + Vector3.up * 1.2f).normalized * Random.Range(14f, 24f),
                    width = .9f, life = .4f, delay = Random.Range(0f, .15f), jag = .14f, seg = 1.4f, forks = 3, taper = .2f
                });
            NrK.Go(bg, 3.2f);

            if (SsFx.Craters) SsK.Crater(CraterKind.Fragments, gnd, 11f, 3.2f, dir);
            // After the hit the storm is held only one more second.
            if (storm) storm.Hold(1);
            NrK.Shake(gnd, 40f);
        }

        private void OnDestroy()
        {
            drawing.Remove(this);
            // A destroyed arrow leaves the storm a short half-second hold rather than the long one
            // set at build.
            if (storm) storm.Hold(.5f);
        }
    }
}
