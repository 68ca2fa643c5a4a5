/*
 * Builds the visual effects that combat moves trigger. Some public methods pass straight to an
 * effect type's own Make or Strike. The others build a root GameObject, hang particle bursts,
 * rings, shells, bolts, dust and debris under it in local space, give the root a lifetime through
 * SxK.Go, and return it. The ground effects first snap their point with SxK.Ground and usually
 * turn the root to the ground normal. A few builders search the scene for an effect already placed
 * near the point (a held charge, a cross, a storm, a rising effect) and take it over, burst it or
 * drop it. That effect has to exist before the call for this to happen.
 */
using UnityEngine;
namespace NR.Fx
{
    // Effect builders that the moves call. Each one builds its effect and returns its root
    // (or the component that runs it), already timed to clean itself up.
    public static class SxFx
    {
        // ------------------------------------------------------------------ THE SEAL
        // A sun glyph and a moon glyph over the two points, rings and bolts between them.
        // target may be null, in which case the seal stays where it started; otherwise it
        // follows the target's torso.
        public static GameObject SealTouch(Landfall.TABS.Unit target, Vector3 sunPoint, Vector3 moonPoint)
        {
            // Takes the torso only when both the unit and its data exist. Unity's bool conversion
            // also treats a destroyed unit as missing, so a dead target makes the seal stand still
            // instead of throwing.
            Transform body = target && target.data ? target.data.torso : null;
            Vector3 mid = (sunPoint + moonPoint) * 0.5f;
            // Sets the centre that the outward directions are measured from. With a torso, the
            // glyphs push away from the body; without one, they push away from the midpoint of the
            // two aspects.
            Vector3 at = body ? body.position : mid;
            GameObject root = SxK.Root("seal", mid);
            // Without a follower the root stays at mid. The offset is the root's starting
            // displacement from the torso: a torso at (0,1,0) and a mid at (2,1,0) store (2,0,0).
            if (body)
            {
                NrFollow f = root.AddComponent<NrFollow>();
                f.target = body;
                f.offset = mid - body.position;
            }
            Transform ft = root.transform;
            // directions from the centre out to each aspect
            Vector3 toSun = (sunPoint - at).sqrMagnitude > 0.0001f ? (sunPoint - at).normalized : Vector3.left;
            Vector3 toMoon = (moonPoint - at).sqrMagnitude > 0.0001f ? (moonPoint - at).normalized : Vector3.right;
            // billboards up and out from each aspect, pushed toward the camera
            Camera cam = CamUtil.Main;
            // Gives the direction from the centre toward the main camera. Vector3.back is the
            // fallback when no camera is found.
            Vector3 camFwd = cam ? SxK.Flat(cam.transform.position - at, Vector3.back) : Vector3.back;
            // Example: a sun aspect at (0,1,0), pointing left with the camera behind, is pushed
            // 0.6 left, 0.7 up and 1.1 toward the viewer. The glyph lands at (-0.6,1.7,-1.1).
            Vector3 sunPos = sunPoint + toSun * 0.6f + Vector3.up * 0.7f + camFwd * 1.1f;
            Vector3 moonPos = moonPoint + toMoon * 0.6f + Vector3.up * 0.7f + camFwd * 1.1f;
            SxBill sun = SxBill.Glyph(SxTex.Sun, SxTones.Sun, sunPos, 2.8f, 1.8f);
            sun.hold = 0.75f; sun.spin = 40f; sun.tremble = 0.02f;
            // Each glyph records its own offset from the torso, captured at creation, so it keeps
            // its place beside the body instead of at the seal root.
            if (body)
            {
                sun.follow = body;
                sun.offset = sunPos - body.position;
            }
            SxBill moon = SxBill.Glyph(SxTex.Moon, SxTones.Moon, moonPos, 2.6f, 1.7f);
            // The 0.03 s delay makes the moon glyph appear just after the sun, the same stagger
            // the violet ring and the second star use.
            moon.hold = 0.75f; moon.roll = -20f; moon.tremble = 0.02f; moon.delay = 0.03f;
            if (body)
            {
                moon.follow = body;
                moon.offset = moonPos - body.position;
            }
            // a star on each aspect
            SxK.Star(ft, ft.InverseTransformPoint(sunPoint), 3.2f, 0.09f, SxTones.Sun.core, 3.0f);
            SxK.Star(ft, ft.InverseTransformPoint(moonPoint), 3.0f, 0.09f, SxTones.Moon.core, 3.0f, true, 0.03f);
            // two rings, gold and violet, tilted opposite ways along the link
            Vector3 linkDir = (moonPoint - sunPoint).sqrMagnitude > 0.0001f ? (moonPoint - sunPoint).normalized : Vector3.right;
            // The ring's normal is turned from up toward up*0.4 + linkDir. For a link along +X
            // that target is (1,0.4,0), so the normal tilts about 68 degrees toward the moon side.
            new NrP(ft, "ring_gold").Life(0.7f, 0.7f).Size(5f, 5f).Burst(1, 0f).Point().LocalAlign()
                .At(Vector3.zero, Quaternion.FromToRotation(Vector3.up, Vector3.up * 0.4f + linkDir).eulerAngles)
                .Mesh(NrMat.Flat(1.8f, true), NrMesh.BandThin)
                .Steps(new[] { (0f, Color.white), (0.2f, SxTones.Gold.core), (0.6f, SxTones.Gold.body) })
                .SizeOver(NrCurves.C(0f, 1f, 0.5f, 0.42f, 0.85f, 0.38f, 1f, 0f));

            // This ring uses up*0.4 - linkDir, the mirror of the gold tilt. The violet band
            // therefore leans about 68 degrees the other way and the two bands cross over the
            // seal.
            new NrP(ft, "ring_violet").Delay(0.04f).Life(0.7f, 0.7f).Size(5.4f, 5.4f).Burst(1, 0f).Point().LocalAlign()
                .At(Vector3.zero, Quaternion.FromToRotation(Vector3.up, Vector3.up * 0.4f - linkDir).eulerAngles)
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.BandThin)
                .Steps(new[] { (0f, Color.white), (0.2f, SxTones.Ripple.core), (0.6f, SxTones.Ripple.body) })
                .SizeOver(NrCurves.C(0f, 1f, 0.5f, 0.42f, 0.85f, 0.38f, 1f, 0f));
            // the ripples float out through the seal, and a shell holds around it
            MdK.Ripples(ft, Vector3.zero, SxTones.Ripple, 3, 0.2f, 5f, 0.36f, 0.08f, 1.6f);
            SxK.Shell(ft, Vector3.zero, 3.6f, 0.26f, SxTones.Gold.core, 1.4f);
            // bolts from the sun aspect to the moon aspect, one every 0.1 s
            SsBolts lightning = SsBolts.Make(ft, "seal_bolts", SxTones.Ripple, 2.8f, 1.5f);
            for (int i = 0; i < 6; i++)
                lightning.Add(new SsBolts.Bolt
                {
                    a = sunPoint, b = moonPoint, width = 0.09f, life = 0.22f, delay = i * 0.1f,
                    jag = 0.25f, seg = 0.25f, forks = 1, bend = UnityEngine.Random.Range(0.25f, 0.45f),
                });
            // gold lumps around the sun aspect, sparks around the moon aspect
            SxK.Lumps(ft, "gold", 10, 0.2f, 2f, 6f, 0.15f, 0.32f, SxTones.Gold, 1.6f, 0.25f, 0.5f)
                .At(ft.InverseTransformPoint(sunPoint));
            // Fourteen short streaks burst from the moon aspect in its tones and shrink as they
            // go, matching the gold lumps thrown from the sun aspect just above.
            new NrP(ft, "moon_sparks")
                .Life(0.15f, 0.3f).Speed(4f, 9f).Size(0.04f, 0.08f).Burst(14)
                .Sphere(0.2f, 1f).At(ft.InverseTransformPoint(moonPoint))
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f), 0f, 0f)
                .Color(SxTones.Moon.core, SxTones.Moon.body).SizeOver(NrCurves.Shrink).Drag(0.25f);
            // dust and ground rings only when the seal is close enough to the ground
            Vector3 mdWorldMd = SxK.Ground(mid);
            if (mid.y - mdWorldMd.y < 5f)
            {
                // The ground layer is its own root, not a child of the seal. It stays on the
                // ground, does not follow the target, and gets its own 1.4 s lifetime.
                GameObject gnd = SxK.Root("seal_ground", mdWorldMd);
                MdK.Dust(gnd.transform, Vector3.zero, 0.8f, 9f, 18, 0.6f, 0.9f);
                SxK.GroundRing(gnd.transform, Vector3.zero, 9f, 0.4f,
                    new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 1.6f }, 1.6f);
                // The second ring sits 0.04 higher so the two rings do not share one plane.
                SxK.GroundRing(gnd.transform, Vector3.up * 0.04f, 6f, 0.34f, SxTones.Ripple, 1.4f);
                SxK.Go(gnd, 1.4f);
            }
            SxK.Shake(mid, 9f);
            // The seal root is returned with a 1.3 s lifetime. The glyphs and the ground root are
            // separate objects and are not tied to that return value.
            return SxK.Go(root, 1.3f);
        }
        // ------------------------------------------------------------------ THE MOON
        public static SxMoon Moon(Vector3 ground, Vector3 center, float tearRadius, float gatherSeconds)
        {
            // A pass-through: the moon effect's creation and timing live in SxMoon.Make.
            return SxMoon.Make(ground, center, tearRadius, gatherSeconds);
        }
        // ------------------------------------------------------------------ SCORCH MERGE
        // A dark void, gold and red rings, black tongues and lumps, gold lumps, rays and embers.
        public static GameObject ScorchMerge(Vector3 at, Vector3 dir)
        {
            // A zero direction is replaced by world forward, so the root always has a valid
            // facing.
            Vector3 d = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            // The root faces d, so the root's local forward runs along d. Offsets such as
            // Vector3.forward * 0.6 below therefore push along the move's direction.
            GameObject root = SxK.Root("scorch_merge", at, SsK.Look(d));
            Transform t = root.transform;
            SxK.Star(t, Vector3.zero, 18f, 0.12f, Color.white, 3.4f, true, 0f);
            SxK.Star(t, Vector3.zero, 12f, 0.1f, SsTones.Ember, 3f, false, 0.03f);
            SxK.Black(t, "void", false, p => p.Life(0.2f, 0.2f).Size(5f, 5f).Burst(1).Point().Rot3D()
                .SizeOver(NrCurves.C(0f, 0.4f, 0.3f, 1f, 1f, 0f)));
            // A 90 degree turn about X maps local up onto local forward. The band mesh's up axis
            // then lines up with d, and the ring flares across the direction of travel.
            new NrP(t, "ring_gold").Life(0.3f, 0.3f).Size(16f, 16f).Burst(1).Point().LocalAlign()
                .At(Vector3.zero, new Vector3(90f, 0f, 0f))
                .Mesh(NrMat.Flat(1.8f, true), NrMesh.BandThin)
                .Steps(new[] { (0f, Color.white), (0.25f, SxTones.Gold.core), (0.65f, SxTones.Gold.body) })
                .SizeOver(NrCurves.Shock);
            // This ring is smaller, starts 0.04 s later and sits 0.6 units ahead along d, so it
            // reads as a second wave chasing the gold one.
            new NrP(t, "ring_red").Delay(0.04f).Life(0.32f, 0.32f).Size(12f, 12f).Burst(1).Point().LocalAlign()
                .At(Vector3.forward * 0.6f, new Vector3(90f, 0f, 0f))
                .Mesh(NrMat.Flat(1.7f, true), NrMesh.BandThin)
                .Steps(new[] { (0f, SsTones.Ember), (0.3f, SsTones.BlackRim), (0.7f, SsTones.Black) })
                .SizeOver(NrCurves.Shock);
            SxK.Shell(t, Vector3.zero, 14f, 0.34f, SsTones.BlackRim, 1.4f);
            // The tongues use a positive upward force and a wide size curve, while the lumps below
            // are thrown faster and spun. The two sets of black particles therefore rise and
            // scatter differently.
            SxK.Black(t, "tongues", true, p => p.Life(0.3f, 0.55f).Speed(6f, 14f).Size(1.4f, 2.8f).Burst(26)
                .Sphere(1.2f, 1f).SizeOver(NrCurves.C(0f, 0f, 0.1f, 1f, 0.35f, 0.75f, 1f, 0f))
                .Drag(0.18f).Force(Vector3.up * 3f));
            SxK.Black(t, "lumps", false, p => p.Life(0.35f, 0.6f).Speed(10f, 22f).Size(0.5f, 1.1f).Burst(24)
                .Sphere(1f, 1f).Rot3D().SizeOver(NrCurves.Pop).Drag(0.16f).Spin3D(160f));
            SxK.Lumps(t, "gold", 18, 1f, 10f, 22f, 0.4f, 0.9f, SxTones.Gold, 1.7f, 0.3f, 0.6f);
            SxK.Rays(t, "rays", 24, 60f, 0.16f, new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 2f }, 0.3f, 2.4f);
            new NrP(t, "embers").Life(0.3f, 0.7f).Speed(8f, 18f).Size(0.08f, 0.16f).Burst(40).Sphere(1f, 1f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f), 0f, 0f).Color(SsTones.Ember, SsTones.BlackRim)
                .SizeOver(NrCurves.Flicker).Drag(0.2f);
            SxK.Shake(at, 20f);
            // The merge root lives 1.2 s, which covers the longest particle life above, the 0.7 s
            // embers.
            return SxK.Go(root, 1.2f);
        }
        // ------------------------------------------------------------------ SCORCH PINWHEEL
        public static SxPinwheel ScorchPinwheel(Vector3 at, Vector3 dir, float radius)
        {
            return SxPinwheel.Make(at, dir, radius);
        }
        // ------------------------------------------------------------------ SCORCH DOME
        public static GameObject ScorchDome(Vector3 ground, float radius, float seconds)
        {
            // ScorchDome and BlazeImpact make the same call with the same arguments, so they give
            // identical domes.
            return SxBlackDome.Make(ground, radius, seconds).gameObject;
        }
        // ------------------------------------------------------------------ FLAME STREAM
        public static GameObject FlameStream(Vector3 from, Transform to, float seconds)
        {
            return SxStream.Make(from, to, seconds).gameObject;
        }
        // ------------------------------------------------------------------ ARMOUR
        // An armour that follows the avatar for the given length.
        public static SxArmour ArmourOn(NR.Hero.BigAvatar kurama, float seconds)
        {
            // A missing or destroyed avatar returns null instead of an armour. Otherwise the
            // armour is built from the avatar's Body and Rider.
            return kurama ? SxArmour.Make(kurama.Body, kurama.Rider, seconds) : null;
        }
        public static SxArmour ArmourOn(NR.Hero.HeroAvatar kurama, float seconds, NR.Hero.HeroAvatar rider = null)
        {
            // This overload passes the avatars straight to SxArmour.Make; rider defaults to null.
            return SxArmour.Make(kurama, rider, seconds);
        }

        // ------------------------------------------------------------------ THE GIANT SLASH
        // A ring swept around the caster from fromDeg to toDeg, relative to fwd.
        public static GameObject GiantSlash(Vector3 center, Vector3 fwd, float radius, float fromDeg, float toDeg, float seconds)
        {
            return SxSweep.Make(center, fwd, radius, fromDeg, toDeg, seconds).gameObject;
        }

        // A burst at `at`, with two strikes along their directions after burstDelay.
        public static GameObject TwinStrike(Vector3 at, Vector3 dirN, Vector3 dirS, float burstDelay)
        {
            return SxTwin.Make(at, dirN, dirS, burstDelay).gameObject;
        }

        // ------------------------------------------------------------------ FIRE STYLE: IGNITED
        // Sets a thrown object alight; null when nothing was added.
        public static GameObject BlazeIgnite(Transform shuriken)
        {
            // Returns null when SxIgnite.On gives nothing back, or gives a destroyed component, so
            // callers must check the result.
            SxIgnite b = SxIgnite.On(shuriken);
            return b ? b.gameObject : null;
        }

        // The black dome where a burning shuriken lands.
        public static GameObject BlazeImpact(Vector3 ground, float radius, float seconds)
        {
            return SxBlackDome.Make(ground, radius, seconds).gameObject;
        }

        // ------------------------------------------------------------------ STORM STYLE: SPREAD
        public static GameObject StormSpread(Vector3 center, float radius, float seconds)
        {
            // The spread effect hands back its Handle object, not its own GameObject, as the thing
            // to keep or destroy.
            return SxStormSpread.Make(center, radius, seconds).Handle;
        }

        // ------------------------------------------------------------------ STORM STYLE: LIGHTNING
        public static GameObject StormBolt(Vector3 sky, Vector3 ground, float size)
        {
            return SxBoltFx.Strike(sky, ground, size);
        }

        // ------------------------------------------------------------------ THE FINAL CHARGE
        public static GameObject FinalCharge(NR.Hero.BigAvatar kurama, NR.Hero.BigAvatar susanoo, Vector3 ground, float seconds, bool ballAndArrow = true)
        {
            // Each avatar is reduced to its Body, or to null when the avatar is missing. A missing
            // avatar is therefore passed to SxFinalCharge.Make as null rather than causing an
            // error here.
            return SxFinalCharge.Make(kurama ? kurama.Body : null, susanoo ? susanoo.Body : null, ground, seconds, ballAndArrow).gameObject;
        }
        public static GameObject FinalCharge(NR.Hero.HeroAvatar kurama, NR.Hero.HeroAvatar susanoo, Vector3 ground, float seconds, bool ballAndArrow = true)
        {
            return SxFinalCharge.Make(kurama, susanoo, ground, seconds, ballAndArrow).gameObject;
        }
        // ------------------------------------------------------------------ THE FINAL SHOTS
        // Releases the ball and the arrow of a charge held near the launch points (or makes new
        // ones) and sends both at `to` over flightSeconds.
        public static GameObject FinalShots(Vector3 ballFrom, Vector3 arrowFrom, Vector3 to, float flightSeconds)
        {
            // The flight time is kept at 0.1 s or more because the speeds below divide by it. With
            // a request of 0, a 50-unit shot would fly at 500 units a second instead of dividing
            // by zero.
            float dur = Mathf.Max(0.1f, flightSeconds);
            // Only a charge within 60 units of the midpoint of the two launch points is taken
            // over. Beyond that, new pieces are made.
            SxFinalCharge charge = SxFinalCharge.Near((ballFrom + arrowFrom) * 0.5f, 60f);
            GameObject root = SxK.Root("final_shots", (ballFrom + arrowFrom) * 0.5f);
            Transform ft = root.transform;
            SxK.Blind((ballFrom + arrowFrom) * 0.5f, 150f, Color.white, .06f, .25f);

            // take over the charge's ball and arrow
            SnBeastBall ball = charge ? charge.Ball : null;
            SxBow arrow = charge ? charge.Arrow : null;
            if (charge) charge.Release();

            // a flash, a ring and a shell at each launch point, and a ground ring under it
            Vector3 ballPos = ball ? ball.transform.position : ballFrom;
            Vector3 arrowPos = arrow ? arrow.Head : arrowFrom;
            // Runs once for the ball (Beast tones) and once for the arrow (Ixrora tones), each
            // with its own flash, ring, shell and ground ring.
            foreach (var (p, t) in new[] { (ballPos, SxTones.Beast), (arrowPos, SxTones.Ixrora) })
            {
                // The ring is aimed at the target. If the target is within 0.01 units of the
                // launch point, world forward is used instead.
                Vector3 d = (to - p).sqrMagnitude > 0.0001f ? (to - p).normalized : Vector3.forward;
                Vector3 rel = ft.InverseTransformPoint(p);
                SxK.Star(ft, rel, 20f, 0.12f, Color.white, 3.4f);
                new NrP(ft, "ring").Life(0.3f, 0.3f).Size(20f, 20f).Burst(1).Point().LocalAlign()
                    .At(rel, Quaternion.FromToRotation(Vector3.up, d).eulerAngles)
                    .Mesh(NrMat.Flat(1.8f, true), NrMesh.BandThin)
                    .Steps(new[] { (0f, Color.white), (0.3f, t.body), (0.7f, t.dark) })
                    .SizeOver(NrCurves.Shock);
                SxK.Shell(ft, rel, 16f, 0.3f, t.body, 1.5f);
                Vector3 gp = SxK.Ground(p);
                // Each launch point gets its own ground root, separate from the shots root,
                // destroyed after 2.2 s.
                var gnd = SxK.Root("final_shot_ground", gp);
                SxK.GroundRing(gnd.transform, Vector3.zero, 40f, 0.5f, t, 1.6f);
                SnK.DustRing(gnd.transform, 4f, 30f, 46, 0.85f, 1.8f);
                SxK.Go(gnd, 2.2f);
            }

            // fire the ball; without a held one, make one at ballFrom
            if (ball)
            {
                // A held ball takes the charge's diameter when it is above 0.1, so the ball keeps
                // its charged size.
                if (charge && charge.Diameter > 0.1f) ball.size = charge.Diameter;
                // The speed is distance over flight time. A ball 60 units from the target with a
                // 1.5 s flight is fired at 40 units a second.
                ball.Fire(to, (to - ballPos).magnitude / dur);
            }
            else
            {
                // Without a held ball, a temporary anchor is placed at ballFrom and destroyed
                // after 0.2 s. A new 4.4 ball is made on it and fired the same way.
                var b = new GameObject("JJK_sxfx_final_ball_at") { transform = { position = ballFrom } };
                Object.Destroy(b, 0.2f);
                SnBeastBall shot = SnBeastBall.Make(b.transform, 4.4f);
                shot.Fire(to, (to - ballFrom).magnitude / dur);
            }
            // A missing arrow is drawn fresh from arrowFrom toward the target, so the arrow below
            // is never null.
            if (!arrow) arrow = SxBow.Draw(arrowFrom, to, 0.15f, 26f);
            // The arrow gets 82% of the flight time. For a 1 s flight it is loosed over 0.82 s
            // while the ball takes the full second.
            arrow.Loose(to, dur * 0.82f);

            // air rings along the flight, and ground thrown up where the flight runs low
            Vector3 mid = (ballPos + arrowPos) * 0.5f;
            Vector3 along = to - mid;
            float alongLen = along.magnitude;
            Vector3 alongDir = alongLen > 0.001f ? along / alongLen : Vector3.forward;
            // one ring about every 7 units, between 2 and 20
            int dashes = Mathf.Clamp(Mathf.RoundToInt(alongLen / 7f), 2, 20);
            for (int i = 0; i < dashes; i++)
            {
                // Rings sit at the centres of equal slices. With 5 rings that is 0.1, 0.3, 0.5,
                // 0.7 and 0.9 of the way along.
                float f = (i + 0.5f) / dashes;
                Vector3 p = mid + along * f;
                // Each ring appears at 90% of the time the shots need to reach it. A ring halfway
                // along a 1 s flight starts at 0.45 s, just ahead of the shots.
                new NrP(ft, "air" + i).Delay(dur * f * 0.9f).Life(0.28f, 0.28f).Size(11f, 11f).Burst(1).Point().LocalAlign()
                    .At(ft.InverseTransformPoint(p), Quaternion.FromToRotation(Vector3.up, alongDir).eulerAngles)
                    .Mesh(NrMat.Flat(1.7f, true), NrMesh.Ring)
                    .SizeOver(NrCurves.C(0f, 0.3f, 0.35f, 0.8f, 1f, 1f))
                    .Steps(new[] { (0f, Color.white), (0.6f, SxTones.Ixrora.body) });
                Vector3 gd = SxK.Ground(p);
                // Ground is thrown up only under points within 12 units of the ground below them.
                // It starts at the full dur * f, a beat after the air ring at the same point.
                if (p.y - gd.y < 12f)
                    new NrP(ft, "plough" + i).Delay(dur * f).Life(0.5f, 0.9f).Speed(6f, 14f).Size(0.7f, 1.4f).Burst(10)
                        .Circle(2f, 0f, true, 360f).At(ft.InverseTransformPoint(gd) + Vector3.up * 0.2f)
                        .Rot3D().Vel(Vector3.up * 5f).Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                        .SizeOver(NrCurves.PopLate).Drag(0.12f).Spin3D(40f);
            }
            SxK.Shake(mid, 28f);
            // The root outlives the flight by 2.4 s so the late ploughs and rings can finish.
            return SxK.Go(root, dur + 2.4f);
        }

        // ------------------------------------------------------------------ THE VALLEY
        // The final impact: a dome, shells, lumps and rays, a lightning pillar from the storm's
        // eye (or from high above) down to the ground, ground bolts, rings, walls, smoke and rocks.
        public static GameObject FinalValley(Vector3 ground, float size)
        {
            // Example: size 4 is clamped to 3, giving mult ≈ 1.73. Size 2 gives mult ≈ 1.41.
            // Lengths and radii scale with sz, while speeds and spreads scale with its square root
            // so a big valley does not fly apart too fast.
            float sz = Mathf.Clamp(size, 0.3f, 3f);
            float mult = Mathf.Sqrt(sz);
            // The ground normal turns the root below, so the dome, rings and walls lie along a
            // slope instead of world up.
            Vector3 g = SxK.Ground(ground, out Vector3 gNormal);
            NrBoom.Blast(g, 7f * sz, SxTones.Fused, true, 0f, false);
            NrUltimate.Impact(g, 7f * sz, SxTones.Fused, 3, 0f, true);
            // The root's local up is the ground normal. Vector3.up offsets such as c therefore
            // rise away from the surface.
            var root = SxK.Root("final_valley", g, Quaternion.FromToRotation(Vector3.up, gNormal));
            Transform t = root.transform;
            NrTone tone = SxTones.Beast;
            // The bright core, shells, rays and glints are centred 4 units above the ground at
            // size 1 (12 at size 3).
            Vector3 c = Vector3.up * 4f * sz;
            SxK.Star(t, c, 70f * sz, 0.16f, Color.white, 4f);
            new NrP(t, "core").Life(0.22f, 0.22f).Size(22f * sz, 22f * sz).Burst(1).Point().At(c).Rot3D()
                .Mesh(NrMat.Flat(3.4f, true), NrMesh.Ball).Color(Color.white)
                .SizeOver(NrCurves.C(0f, 0.7f, 0.3f, 1f, 1f, 0f));
            // The dome blobs pass from white to the class's two fixed dome colours, DomeBody and
            // DomeDark, over their life.
            new NrP(t, "dome").Delay(0.03f).Life(1.1f, 1.5f).Speed(3f * mult, 9f * mult).Size(15f * sz, 24f * sz).Burst(16)
                .Hemi(9f * sz, 1f).At(Vector3.zero).Rot3D().Mesh(NrMat.Flat(1.25f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, Color.white), (0.06f, DomeBody), (0.45f, DomeDark) })
                .SizeOver(NrCurves.C(0f, 0.1f, 0.14f, 0.95f, 0.5f, 1f, 0.78f, 0.8f, 1f, 0f)).Drag(0.2f).Spin3D(25f);
            new NrP(t, "dome_rim").Delay(0.05f).Life(1.3f, 1.3f).Size(49f * sz, 49f * sz).Burst(1).Point()
                .At(Vector3.zero).Rot3D().Color(tone.core).Mesh(NrMat.Erode(1.7f), NrMesh.Sphere)
                .SizeOver(NrCurves.C(0f, 0.1f, 0.16f, 0.95f, 0.5f, 1f, 0.78f, 0.82f, 1f, 0f))
                .Alpha((0f, 0.42f), (0.7f, 0.34f), (1f, 0.2f)).Spin3D(-20f);
            new NrP(t, "shell").Delay(0.05f).Life(0.7f, 0.7f).Size(70f * sz, 70f * sz).Burst(1).Point()
                .At(c).Color(tone.body).Mesh(NrMat.Erode(1.5f), NrMesh.Sphere)
                .SizeOver(NrCurves.Shock).Alpha((0f, 0.55f), (0.3f, 0.42f), (1f, 0.2f));
            new NrP(t, "shell2").Delay(0.12f).Life(0.6f, 0.6f).Size(52f * sz, 52f * sz).Burst(1).Point()
                .At(c).Color(SxTones.Ixrora.core).Mesh(NrMat.Erode(1.8f), NrMesh.Sphere)
                .SizeOver(NrCurves.Shock).Alpha((0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f));
            new NrP(t, "lumps").Delay(0.03f).Life(0.6f, 1.1f).Speed(22f * mult, 46f * mult).Size(1.4f * sz, 3f * sz).Burst(60)
                .Hemi(5f * sz, 1f).At(Vector3.up * sz).Rot3D().Mesh(NrMat.Flat(1.9f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, Color.white), (0.15f, tone.core), (0.45f, tone.body), (0.8f, tone.dark) })
                .SizeOver(NrCurves.Pop).Drag(0.12f).Spin3D(90f);
            SxK.Rays(t, "rays", 46, 90f * mult, 0.3f * sz,
                new NrTone { core = Color.white, body = SxTones.Ixrora.core, dark = SxTones.Ixrora.body, glow = 2f }, 0.45f, 2.6f).At(c);
            SsK.Glints(t, "glints", 70, 46f * mult, 0.2f * sz, SxTones.Ixrora, 0.8f).At(c);
            // the pillar comes down from a nearby storm's eye, else from straight above
            SsStorm storm = SsStorm.Near(g, 4f);
            Vector3 top = g + Vector3.up * 90f * sz;
            if (storm)
            {
                // The storm's eye is used only if it lies within 25 units horizontally, because
                // its height is ignored. An eye 20 units to the side is used; one 30 units away is
                // not.
                Vector2 off = new Vector2(storm.Eye.x - g.x, storm.Eye.z - g.z);
                if (off.magnitude < 25f) top = storm.Eye;
            }
            SsBolts pillar = SsBolts.Make(t, "pillar", SxTones.Ixrora, 3.2f, 1.5f);
            // These share values are set on the pillar only. The ground bolts below keep whatever
            // SsBolts.Make gives them.
            pillar.coreShare = 0.45f;
            pillar.bodyShare = 0.72f;
            // The pillar's endpoints are world points from the top to the ground point, not
            // offsets in the rotated root's space.
            pillar.Add(new SsBolts.Bolt
            {
                a = top, b = g, width = 14f * sz, life = 0.95f, jag = 0.05f, seg = 3f, forks = 8, taper = 0.7f,
                widthOverLife = NrCurves.C(0f, 0.4f, 0.05f, 1.15f, 0.3f, 1f, 0.7f, 0.7f, 1f, 0f),
            });
            SsBolts groundBolts = SsBolts.Make(t, "ground_bolts", SxTones.Ixrora, 2.8f, 1.5f);
            // Thirty bolts, one per 12 degree slot, each jittered by up to 0.1 radians (about 6
            // degrees), so they spread evenly without a visible pattern.
            for (int i = 0; i < 30; i++)
            {
                float ang = i / 30f * Mathf.PI * 2f + Random.Range(-0.1f, 0.1f);
                // Each far end is 26 to 52 units out at size 1, dropped to the ground there and
                // lifted 0.05 so the bolt ends on the surface.
                Vector3 far = SxK.Ground(g + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * Random.Range(26f, 52f) * sz) + Vector3.up * 0.05f;
                groundBolts.Add(new SsBolts.Bolt
                {
                    a = g + Vector3.up * 0.8f, b = far, width = 1.3f * sz, life = 0.5f,
                    delay = Random.Range(0.02f, 0.2f), jag = 0.1f, seg = 1.8f, forks = 4, taper = 0.25f,
                    grow = 0.12f,
                });
            }
            // Adding up*1.3 to a unit-sphere point leaves a y of at least 0.3 before normalizing.
            // These ten bolts therefore always climb away from the ground rather than dive into
            // it.
            for (int i = 0; i < 10; i++)
                groundBolts.Add(new SsBolts.Bolt
                {
                    a = g + Vector3.up * 3f,
                    b = g + (Random.onUnitSphere + Vector3.up * 1.3f).normalized * Random.Range(20f, 34f) * sz,
                    width = 1f * sz, life = 0.45f, delay = Random.Range(0f, 0.2f), jag = 0.14f, seg = 1.6f,
                    forks = 3, taper = 0.2f,
                });
            // The three ground rings shrink from 100 to 70 to 40 units at size 1 and are stacked
            // 0.04 apart in height, so they do not share one plane.
            SxK.GroundRing(t, Vector3.zero, 100f * sz, 0.85f,
                new NrTone { core = Color.white, body = SxTones.Ixrora.core, dark = tone.body, glow = 1.8f }, 1.8f);
            SxK.GroundRing(t, Vector3.up * 0.04f, 70f * sz, 0.7f,
                new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 1.8f }, 1.9f);
            SxK.GroundRing(t, Vector3.up * 0.08f, 40f * sz, 0.5f, tone, 1.8f);
            SxShockWall.Make(t, 10f * sz, 50f * sz, 6f * sz, 0.9f,
                new NrTone { core = Color.white, body = SxTones.Ixrora.core, dark = tone.body, glow = 1.8f }, 0f);
            SxShockWall.Make(t, 6f * sz, 34f * sz, 4f * sz, 0.75f,
                new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 1.8f }, 0.06f);
            SnK.DustRing(t, 21f * sz, 30f * mult, 90, 0.85f, 2.4f);
            MdK.Dust(t, Vector3.zero, 20f * sz, 22f * mult, 60, 2.6f, 2.2f);
            NrFx.Pebbles(t, 40, 24f * mult, 0.35f);
            new NrP(t, "smoke").Delay(0.5f).Duration(2f).Rate(46f).Life(1.4f, 2.2f).Speed(2f, 6f).Size(2.6f * sz, 4.6f * sz)
                .Circle(22f * sz, 0.25f, true, 360f).At(Vector3.up * 0.8f).Rot3D()
                .Mesh(NrMat.Lit(NrTones.SmokeLight), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Force(Vector3.up * 4f).Drag(0.06f).Spin3D(25f).Max(160).MaxSize(40f);
            // Debris, falling rocks and cracks are placed at the world ground point, not under the
            // root, so they are not turned with the ground normal.
            SnDebris.Throw(g, 14f * sz, 36, 15f, 12f, 0.35f, 2.2f * sz);
            SxRockRain.Make(g, 42f * sz, 3.5f);
            SxK.Cracks(g, 6f * sz, 26f * sz, 14, 30f);
            SxK.Shake(g, 50f);
            // The valley root lives 4.2 s, long enough for the smoke, which starts at 0.5 s and
            // emits for 2 s.
            return SxK.Go(root, 4.2f);
        }

        // ------------------------------------------------------------------ BACK TO BACK
        // Six gold arcs around the caster, bolts out over the ground, rings and dust, and six
        // arms swept by a runner.
        public static GameObject BackToBack(Vector3 center, Vector3 fwd, float radius)
        {
            // The radius is held between 2 and 20, and every ring, arc and bolt distance below is
            // derived from it.
            float r = Mathf.Clamp(radius, 2f, 20f);
            Vector3 g = SxK.Ground(center);
            // The facing is flattened with a forward fallback, so the root stays level even when
            // fwd points up or down.
            Vector3 nf = SxK.Flat(fwd, Vector3.forward);
            // The root faces nf, so the arc angles and arm sweeps below are measured from the
            // caster's facing.
            var root = SxK.Root("back_to_back", g, Quaternion.LookRotation(nf));
            Transform t = root.transform;
            SxK.Star(t, Vector3.up * 1.3f, 9f, 0.1f, Color.white, 3.2f);
            SxK.Shell(t, Vector3.up * 1.2f, 6f, 0.3f, SxTones.Gold.core, 1.5f);
            SxK.Shell(t, Vector3.up * 1.2f, 4.6f, 0.26f, SxTones.Bolt.body, 1.6f, 0.03f);
            // six arcs, 60 degrees apart
            for (int i = 0; i < 6; i++)
            {
                var s = NrArc.Make(t, "sweep" + i, 1.9f, 1.25f);
                s.transform.localPosition = Vector3.up * 1.1f;
                s.radius = r * 0.95f;
                s.width = -r * 0.15f;
                s.sweep = 80f;
                // The arc centres sit at 40, 100, 160, 220, 280 and 340 degrees. Each arc sweeps
                // 80 degrees, so neighbouring arcs overlap by 20 degrees and close the circle.
                s.centre = i * 60f + 40f;
                s.segments = 24;
                s.headTime = 0.32f;
                s.tailDelay = 0.1f;
                s.tailTime = 0.4f;
                s.t = -0.1f;
                s.core = Color.white;
                s.body = SxTones.Gold.body;
                s.rim = SxTones.Gold.dark;
                s.coreShare = 0.15f;
                s.rimShare = 0.3f;
                s.rag = 0.45f;
            }
            // bolts out over the whole field
            SsBolts bolts = SsBolts.Make(t, "bolts", SxTones.Bolt, 2.8f, 1.5f);
            for (int i = 0; i < 16; i++)
            {
                // Sixteen bolts, one per 22.5 degree slot, each jittered by up to 0.15 radians.
                // With r = 10 their far ends land 6 to 11 units out.
                float a = i / 16f * Mathf.PI * 2f + Random.Range(-0.15f, 0.15f);
                Vector3 far = SxK.Ground(g + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(r * 0.6f, r * 1.1f)) + Vector3.up * 0.1f;
                bolts.Add(new SsBolts.Bolt
                {
                    a = g + Vector3.up * 1.2f, b = far, width = 0.6f, life = 0.36f,
                    delay = Random.Range(0f, 0.12f), jag = 0.15f, seg = 0.6f, forks = 3, taper = 0.25f,
                    grow = 0.05f,
                });
            }
            SsK.Glints(t, "sparks", 30, 20f, 0.09f, SxTones.Bolt, 0.4f).At(Vector3.up * 1.2f);
            SxK.Lumps(t, "gold", 26, 0.8f, 10f, 20f, 0.35f, 0.8f, SxTones.Gold, 1.7f, 0.3f, 0.6f)
                .At(Vector3.up * 1f);
            SxK.GroundRing(t, Vector3.zero, r * 2.6f, 0.45f,
                new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 1.8f }, 1.8f);
            SxK.GroundRing(t, Vector3.up * 0.04f, r * 1.8f, 0.36f, SxTones.Bolt, 1.8f);
            SnK.DustRing(t, 1f, r * 2.2f, 44, 0.8f, 1.5f);
            NrFx.Pebbles(t, 16, 10f, 0.2f);
            // Go's return value is not used here; the root is returned at the end, after the arms
            // are started.
            SxK.Go(root, 2.5f);
            // the six arms run on a coroutine on their own object
            var arms = SxK.Live("back_to_back_arms", g + Vector3.up * 1.3f);
            var runner = SxFxRunner.On(arms);
            runner.StartCoroutine(SxArms.Sweep(arms.transform, g, nf, r, 6));
            // Destroying the arms object after 2 s also stops the coroutine running on it. The
            // sweep has to finish within that time.
            Object.Destroy(arms, 2f);
            SxK.Shake(g, 16f);
            return root;
        }
        // ------------------------------------------------------------------ X SLASH
        // Two smears crossing at `at`: gold with flame lumps, and bolt-toned with bolts.
        public static GameObject CrossSlash(Vector3 at, Vector3 dirN, Vector3 dirS)
        {
            GameObject root = SxK.Root("cross_slash", at);
            Transform t = root.transform;
            // Rolls of +28 and -28 degrees tilt the two blades 56 degrees apart, so they read as
            // an X even when dirN and dirS are close.
            Smear(t, at, dirN, 28f, new NrTone { core = Color.white, body = SxTones.Gold.body, dark = SxTones.Gold.dark, glow = 2f }, false);
            Smear(t, at, dirS, -28f, new NrTone { core = Color.white, body = SxTones.Bolt.body, dark = SxTones.Bolt.dark, glow = 2f }, true);
            SxK.Star(t, Vector3.zero, 4.5f, 0.08f, Color.white, 3.2f);
            SxCross.Make(at);
            SxK.Shake(at, 9f);
            return SxK.Go(root, 0.9f);
        }

        static void Smear(Transform parent, Vector3 at, Vector3 dir, float roll, NrTone tone, bool bolts)
        {
            // The blade faces the flattened direction and is then rolled about that facing.
            Quaternion rot = Quaternion.LookRotation(SxK.Flat(dir, Vector3.forward)) * Quaternion.Euler(0f, 0f, roll);
            var h = new GameObject("smear");
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            h.layer = 2;
            h.transform.SetParent(parent, false);
            // The holder is set back along its forward by 2.2 * 0.85 = 1.87 units. The tip point
            // below, local forward * 1.87, therefore lands exactly on `at`, where the two smears
            // cross.
            h.transform.SetPositionAndRotation(at - rot * Vector3.forward * 2.2f * 0.85f, rot);
            // a wide arc and a narrower lead arc inside it, both in the smear's tone
            NrArc blade = NrArc.Make(h.transform, "arc", 2.3f, 1.3f);
            blade.radius = 2.2f; blade.width = 0.55f; blade.sweep = 150f;
            blade.headTime = 0.06f; blade.tailDelay = 0.03f; blade.tailTime = 0.2f;
            blade.core = tone.core; blade.body = tone.body; blade.rim = tone.dark;
            blade.rag = 0.45f; blade.coreShare = 0.22f; blade.rimShare = 0.3f;
            NrArc lead = NrArc.Make(h.transform, "arc2", 2.0f, 1.2f);
            // The lead arc is smaller and narrower than the 2.2-radius blade, so it runs inside
            // it. Its start time of -0.015 sets it just ahead of the blade.
            lead.radius = 1.8479999f; lead.width = 0.2f; lead.sweep = 120f;
            lead.headTime = 0.07f; lead.tailDelay = 0.025f; lead.tailTime = 0.15f; lead.t = -0.015f;
            lead.core = tone.core; lead.body = tone.body; lead.rim = tone.dark;
            lead.rag = 0.5f; lead.coreShare = 0.3f; lead.rimShare = 0.3f;
            // glints thrown off the tip, with trails
            Vector3 tip = Vector3.forward * 2.2f * 0.85f;
            // The glint cone is set at the tip and turned 90 degrees about Y from the holder's
            // facing. The 12 trailing glints fly off to one side of the blade.
            new NrP(h.transform, "glints").Delay(0.03f).Life(0.2f, 0.4f).Speed(10f, 20f).Size(0.06f, 0.12f).Burst(12).Cone(35f, 0.05f)
                .At(tip, new Vector3(0f, 90f, 0f)).Gravity(1f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f), 0f, 0f).Color(tone.core, tone.body)
                .SizeOver(NrCurves.Shrink).Drag(0.3f)
                .Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.9f, true), true);
            if (bolts)
            {
                SsBolts zap = SsBolts.Make(h.transform, "bolts", SxTones.Bolt, 2.8f, 1.5f);
                for (int i = 0; i < 5; i++)
                {
                    // Five short bolts start on the blade's 2.2-unit circle within 60 degrees
                    // either side of its facing, converted to world points. They are staggered
                    // 0.03 s apart from 0.02 s.
                    float ang = Mathf.Deg2Rad * Random.Range(-60f, 60f);
                    Vector3 p = h.transform.TransformPoint(new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 2.2f);
                    zap.Add(new SsBolts.Bolt { a = p, b = p + Random.onUnitSphere * 1.6f, width = 0.1f, life = 0.18f, delay = 0.02f + i * 0.03f, jag = 0.3f, seg = 0.25f, forks = 1 });
                }
            }
            else
                SxK.Lumps(h.transform, "flame", 10, 0.1f, 3f, 8f, 0.18f, 0.36f, SxTones.Gold, 1.6f, 0.25f, 0.45f).At(tip);
        }
        // The crossing bursts: a held cross near `at` bursts itself, otherwise a cross is burst
        // at `at`, facing the camera.
        public static GameObject CrossBurst(Vector3 at, float size)
        {
            // The blast is made on every call, whether or not a held cross is found.
            NrBoom.Blast(at, 2.4f * size, SxTones.Fused, false, 0f, true);
            // Only a cross within 3.5 units is treated as held. A held cross bursts with the given
            // size and its own object is returned.
            SxCross held = SxCross.Near(at, 3.5f);
            if (held)
            {
                held.Burst(size);
                return held.gameObject;
            }
            Camera cam = CamUtil.Main;
            // With no held cross, a new one is burst facing the camera, using the camera's right
            // and up axes, or world right and up when there is no camera. Nothing lasting is
            // returned, so the result is null.
            SxCross.BurstAt(at, size, cam ? cam.transform.right : Vector3.right, cam ? cam.transform.up : Vector3.up);
            return null;
        }
        // ------------------------------------------------------------------ SKY CRASH
        // A small landing: streaks falling in, a flash, rings, dust and lumps.
        public static GameObject SkyCrash(Vector3 ground, float size)
        {
            // Size is held to 0.3..3. Radii, heights and lump sizes scale with it, while lump
            // speeds stay fixed.
            float sz = Mathf.Clamp(size, 0.3f, 3f);
            Vector3 g = SxK.Ground(ground, out Vector3 gNormal);
            NrBoom.Blast(g, 3f * sz, SxTones.Sun, true, 0f, true);
            var root = SxK.Root("sky_crash", g, Quaternion.FromToRotation(Vector3.up, gNormal));
            Transform t = root.transform;
            // Fourteen streaks start 7 units up at size 1, inside a 0.8-unit circle, and are sent
            // straight down fast. The short life means they appear only as a flash of falling
            // light.
            new NrP(t, "fall").Life(0.1f, 0.16f).Speed(0f, 0.5f).Size(0.08f, 0.16f).Burst(14)
                .Circle(0.8f * sz, 1f, true, 360f).At(Vector3.up * 7f * sz).Vel(Vector3.down * 52f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f), 0f, 0f).Color(Color.white, SxTones.Gold.core)
                .SizeOver(NrCurves.Shrink);
            SxK.Star(t, Vector3.up * 0.6f, 4.5f * sz, 0.09f, Color.white, 3.2f);
            new NrP(t, "flash").Life(0.07f, 0.07f).Size(5f * sz, 5f * sz).Burst(1).Point().At(Vector3.up * 0.15f)
                .Flat(NrMat.Cut(NrTex.Disc, 0.5f, 2.6f)).Color(Color.white);
            SxK.GroundRing(t, Vector3.zero, 9f * sz, 0.4f,
                new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 1.8f }, 1.8f);
            SxK.GroundRing(t, Vector3.up * 0.04f, 6f * sz, 0.32f, SxTones.Ripple, 1.7f);
            SxK.Shell(t, Vector3.up * 0.6f, 4f * sz, 0.24f, SxTones.Gold.core, 1.4f);
            SnK.DustRing(t, 0.6f * sz, 12f * sz, 26, 0.7f, 1.3f);
            MdK.Dust(t, Vector3.zero, 0.6f * sz, 8f * sz, 14, 0.7f, 1f);
            NrFx.Pebbles(t, 12, 9f * sz, 0.18f);
            SxK.Lumps(t, "lumps", 8, 0.3f, 4f, 9f, 0.2f * sz, 0.42f * sz, SxTones.Gold, 1.6f, 0.25f, 0.45f)
                .At(Vector3.up * 0.4f);
            SnDebris.Throw(g, 1.6f * sz, 6, 9f, 4f, 0.22f, 0.8f * sz);
            // The shake strength grows with size, 10 per unit, unlike the fixed shakes of the
            // larger crashes.
            SxK.Shake(g, 10f * sz);
            return SxK.Go(root, 1.6f);
        }
        // ------------------------------------------------------------------ AVATAR CRASH
        // The big landing. `size` is clamped to 0.3..3; speeds and spreads scale with its
        // square root.
        public static GameObject AvatarCrash(Vector3 ground, float size)
        {
            float sz = Mathf.Clamp(size, 0.3f, 3f);
            float mult = Mathf.Sqrt(sz);
            Vector3 g = SxK.Ground(ground, out Vector3 gNormal);
            NrBoom.Blast(g, 7f * sz, SxTones.Fused, true, 0f, true);
            // a rising effect nearby is dropped
            if (SxRising.Near(g, 30f) is SxRising r) r.Drop();
            SxK.ImpactFrame(g, 140f, 0.06f, 0.07f, 0.12f);
            var root = SxK.Root("avatar_crash", g, Quaternion.FromToRotation(Vector3.up, gNormal));
            Transform t = root.transform;
            // The flash core, shells and rays are centred 2 units above the ground per unit of
            // size.
            Vector3 c = Vector3.up * 2f * sz;
            SxK.Star(t, c, 34f * sz, 0.12f, Color.white, 3.6f);
            new NrP(t, "flash").Life(0.08f, 0.08f).Size(30f * sz, 30f * sz).Burst(1).Point().At(Vector3.up * 0.2f)
                .Flat(NrMat.Cut(NrTex.Disc, 0.5f, 2.6f)).Color(Color.white).MaxSize(2000f);
            new NrP(t, "core").Life(0.18f, 0.18f).Size(14f * sz, 14f * sz).Burst(1).Point().At(c).Rot3D()
                .Mesh(NrMat.Flat(3.0f, true), NrMesh.Ball).Color(Color.white)
                .SizeOver(NrCurves.C(0f, 0.7f, 0.3f, 1f, 1f, 0f));
            // The fire blobs pass from white through two golds into purple, joining the gold and
            // violet layers that follow.
            new NrP(t, "fire").Delay(0.02f).Life(0.45f, 0.80f).Speed(6f * mult, 16f * mult).Size(2.2f * sz, 4.2f * sz).Burst(26)
                .Hemi(3f * sz, 1f).At(Vector3.up * 0.5f).Rot3D().Mesh(NrMat.Flat(1.8f, true), NrMesh.Blobs)
                .Steps(new[] { (0f, Color.white), (0.12f, SxTones.Gold.core), (0.4f, SxTones.Gold.body), (0.72f, SxTones.Purple.dark) })
                .SizeOver(NrCurves.Pop).Drag(0.14f).Spin3D(60f);
            // gold and violet shells
            new NrP(t, "shell_gold").Delay(0.03f).Life(0.5f, 0.5f).Size(36f * sz, 36f * sz).Burst(1).Point()
                .At(c).Color(SxTones.Gold.core).Mesh(NrMat.Erode(1.6f), NrMesh.Sphere)
                .SizeOver(NrCurves.Shock).Alpha((0f, 0.55f), (0.3f, 0.42f), (1f, 0.2f));
            new NrP(t, "shell_violet").Delay(0.08f).Life(0.45f, 0.45f).Size(28f * sz, 28f * sz).Burst(1).Point()
                .At(c).Color(SxTones.Purple.body).Mesh(NrMat.Erode(1.6f), NrMesh.Sphere)
                .SizeOver(NrCurves.Shock).Alpha((0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f));
            // Both lump sets start sz above the ground. Their speeds use mult, so at size 3 the
            // gold lumps fly at about 28 to 59 units a second instead of 16 to 34.
            SxK.Lumps(t, "gold", 34, 2f * sz, 16f * mult, 34f * mult, 0.8f * sz, 1.8f * sz, SxTones.Gold, 1.8f, 0.45f, 0.9f).At(Vector3.up * sz);
            SxK.Lumps(t, "violet", 28, 2f * sz, 14f * mult, 30f * mult, 0.7f * sz, 1.6f * sz, SxTones.Purple, 1.7f, 0.45f, 0.85f).At(Vector3.up * sz);
            // rays, two pillars, two ground rings and two shock walls
            var rays = SxK.Rays(t, "rays", 36, 70f * mult, 0.24f * sz,
                new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 2f }, 0.38f, 2.6f);
            rays.At(c);
            // The two pillars differ in radius and height (7/40 against 4.5/30 at size 1). The
            // second is lifted 0.05 so they do not share one base plane.
            SnK.Pillar(t, Vector3.zero, 7f * sz, 40f * sz, 0.75f, SxTones.Gold);
            SnK.Pillar(t, Vector3.up * 0.05f, 4.5f * sz, 30f * sz, 0.6f,
                new NrTone { core = SxTones.Purple.core, body = SxTones.Purple.body, dark = SxTones.Purple.dark, glow = 1.5f });
            SxK.GroundRing(t, Vector3.zero, 70f * sz, 0.7f,
                new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 1.8f }, 1.9f);
            SxK.GroundRing(t, Vector3.up * 0.04f, 50f * sz, 0.6f, SxTones.Purple, 1.45f);
            SxShockWall.Make(t, 4f * sz, 32f * sz, 4f * sz, 0.7f,
                new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 1.8f }, 0f);
            SxShockWall.Make(t, 3f * sz, 24f * sz, 3f * sz, 0.6f,
                new NrTone { core = SxTones.Purple.core, body = SxTones.Purple.body, dark = SxTones.Purple.dark, glow = 1.6f }, 0.05f);
            SnK.DustRing(t, 5f * sz, 30f * mult, 70, 0.85f, 2f);
            MdK.Dust(t, Vector3.zero, 6f * sz, 22f * mult, 44, 1.8f, 1.6f);
            NrFx.Pebbles(t, 30, 18f * mult, 0.3f);
            // smoke rising after the blast
            new NrP(t, "smoke").Delay(0.35f).Life(1.3f, 2f).Speed(2f, 6f).Size(2f * sz, 3.6f * sz).Burst(26)
                .Hemi(7f * sz, 1f).Rot3D()
                .Mesh(NrMat.Lit(NrTones.SmokeLight), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.08f).Force(Vector3.up * 2f).Spin3D(20f).MaxSize(30f);
            // Debris and cracks use the world ground point instead of the rotated root, like the
            // valley.
            SnDebris.Throw(g, 8f * sz, 28, 15f, 10f, 0.32f, 1.7f * sz);
            SxK.Cracks(g, 3f * sz, 16f * sz, 12, 28f);
            SxK.Shake(g, 34f);
            // The crash root lives 3.2 s, covering the smoke that starts at 0.35 s and lives up to
            // 2 s.
            return SxK.Go(root, 3.2f);
        }

        // ------------------------------------------------------------------ the gather
        public static SxRising Rising(Vector3 ground, float radius, float seconds, int count)
        {
            // A pass-through: the rising effect's timing and count are handled in SxRising.Make.
            return SxRising.Make(ground, radius, seconds, count);
        }

        /// <summary>
        /// Makes a named root on layer 2 (Unity's Ignore Raycast) at a position and rotation. A
        /// life above zero schedules its destruction; zero or less leaves it alive until something
        /// else removes it.
        /// </summary>
        internal static GameObject Root(string name, Vector3 at, Quaternion rot, float life)
        {
            var go = new GameObject("JJK_sxfx_" + name);
            go.layer = 2;
            go.transform.SetPositionAndRotation(at, rot);
            if (life > 0f) Object.Destroy(go, life);
            return go;
        }

        /// <summary>
        /// A public static switch, on by default, shared by every caller.
        /// </summary>
        public static bool ImpactFrames = true;
        /// <summary>
        /// The two fixed dome colours are parsed from hex once, when the class is first used, and
        /// fed to the valley dome's colour steps.
        /// </summary>
        static readonly Color DomeBody = NrK.Hex("7A44E8");
        static readonly Color DomeDark = NrK.Hex("460C5E");
    }
}
