/*
 * Plays a lightning strike at a ground point in three timed phases, all driven from LateUpdate by
 * the elapsed time t. Make reuses a nearby storm or creates one, and Build sets up the child
 * visuals. While t is below charge the cloud eye glows and drops flickering bolts. For the next
 * Dive seconds a three-layer head and a five-segment body sweep along a Bezier arc to the ground.
 * Strike then fires exactly once, running the callback and the impact burst, and the aftermath
 * fades a spine and ground arcs until the object destroys itself. OnDestroy ends the storm.
 */
using System;
using UnityEngine;

namespace NR.Fx
{
    public class SsKirin : MonoBehaviour
    {
        /// <summary>
        /// Default charge time in seconds. Hold always uses this value, even when Make lengthens a
        /// new storm's charge to 0.8.
        /// </summary>
        public static float Charge = 0.45f;
        /// <summary>
        /// Dive duration in seconds. It is the divisor that turns time since the charge ended into
        /// dive progress d.
        /// </summary>
        public static float Dive = 0.42f;
        public bool blind = true;

        private SsStorm storm;
        private Vector3 ground, sky;
        private Action onStrike;
        /// <summary>
        /// t is seconds since spawn. charge is this instance's charge time. lastStep starts at -1
        /// so the first frame always counts as a fresh tick.
        /// </summary>
        private float size = 1f, t, charge, lastStep = -1f;
        private bool struck;
        private SsBolts bolts, body;
        private SsBolts.Bolt spine;
        private Transform glow;
        private Transform[] head = new Transform[3];
        /// <summary>
        /// Five body segments that are reused across dive frames; only their endpoints and widths
        /// change each frame.
        /// </summary>
        private readonly SsBolts.Bolt[] chain = new SsBolts.Bolt[5];
        private Vector3 headPos, lastHead, from, ctrl, side;
        private bool flipped;
        private GameObject mark;

        /// <summary>
        /// size is clamped to 0.5..3, so a requested 5 becomes 3. The storm is held for 0.45 + 0.42
        /// + 3 = 3.87 s with the defaults.
        /// </summary>
        public static SsKirin Make(Vector3 ground, Action onStrike, float size = 1)
        {
            var g = SsK.Ground(ground);
            var sk = SsStorm.Near(g, 8);
            var charge = Charge;
            // A newly made storm gets a longer 0.8 s charge, and every later timing in this object
            // uses the per-instance charge.
            if (!sk) { sk = SsStorm.Make(g, 7f, 0.7f, 0f); charge = 0.8f; }
            sk.Hurry(charge); sk.Hold(Charge + Dive + 3f);
            var go = SsK.Root("kirin", g, Quaternion.identity);
            var k = go.AddComponent<SsKirin>();
            k.storm = sk; k.ground = g; k.onStrike = onStrike; k.charge = charge;
            k.size = Mathf.Clamp(size, .5f, 3f);
            k.sky = sk.Eye;
            k.Build();
            FxUtil.SetLayer(go); go.SetActive(true);
            return k;
        }

        private void Build()
        {
            var tn = SsTones.Kirin;

            bolts = SsBolts.Make(transform, "kirin_bolts", tn, 2.8f, 1.5f);
            bolts.autoDestroy = false;
            body = SsBolts.Make(transform, "kirin_body", tn, 2.8f, 1.5f);
            body.autoDestroy = false; body.coreShare = .4f; body.bodyShare = .7f;

            // bright eye anchor — scaled on its own so it visibly pops while charging
            var egGo = SsK.Obj("eye_glow", transform, NrMesh.Ball, NrMat.Tint(tn.core, hdr: 3));
            glow = egGo.transform;
            glow.position = sky; glow.localScale = Vector3.zero;

            var colors = new[] { tn.dark, tn.body, tn.core };
            var offsets = new[] { .3f, .6f, .9f };
            var scales = new[] { 1f, 1.35f, 2.2f };
            // The three head layers go dark, body, core with growing scale and band offset. They
            // stay hidden until Head shows them during the dive.
            for (var i = 0; i < 3; i++)
            {
                var h = SsK.Obj("head" + i, transform, SsMesh.Quad, SsMat.Band(SsTex.KirinHead, offsets[i], colors[i], scales[i], 2460 + i));
                head[i] = h.transform; h.SetActive(false);
            }

            mark = SsK.Root("kirin_mark", ground, Quaternion.identity);
            var m = mark.transform;
            // site effect — faint static rising around the strike point while the cloud charges
            new NrP(m, "static").Loop(1).Rate(40).Life(.15f, .35f).Speed(1, 4).Size(.03f, .06f).Circle(2.5f * size, 1, true).ShapeRot(new Vector3(-90, 0, 0)).At(Vector3.up * .1f).Vel(Vector3.up * 3, false).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f), length: 0, velocity: 0).Color(tn.core, tn.body).SizeOver(NrCurves.Shrink).Max(120);
            // Ring life is 70% of charge, e.g. 0.45 × 0.7 = 0.315 s. ring1 starts 0.15 s later.
            new NrP(m, "ring0").Delay(0 * .15f).Life(charge * .7f, charge * .7f).Size3(new Vector3(9f * size, 1, 9f * size)).Burst(1, 0).Point().At(Vector3.up * .08f).Mesh(NrMat.Flat(1.8f), NrMesh.BandThin).Steps((0f, tn.dark), (.4f, tn.body), (.8f, tn.core)).SizeOver(NrCurves.C(0, 1, 1, .08f));
            new NrP(m, "ring1").Delay(1 * .15f).Life(charge * .7f, charge * .7f).Size3(new Vector3(9f * size, 1, 9f * size)).Burst(1, 0).Point().At(Vector3.up * .08f).Mesh(NrMat.Flat(1.8f), NrMesh.BandThin).Steps((0f, tn.dark), (.4f, tn.body), (.8f, tn.core)).SizeOver(NrCurves.C(0, 1, 1, .08f));
            // The site marker outlives the dive by 0.2 s, e.g. 0.45 + 0.42 + 0.2 = 1.07 s with the
            // defaults.
            NrK.Go(mark, charge + Dive + .2f);
        }

        private void LateUpdate()
        {
            var dt = Time.deltaTime; t += dt;
            var tn = SsTones.Kirin;
            if (storm)
            {
                // Cloud charge ramps from 0 to 1 across the charge phase and is clamped afterward.
                // sky follows the storm eye every frame, so a moving cloud drags all bolt
                // endpoints with it.
                storm.Charge = Mathf.Clamp01(t / charge);
                sky = storm.Eye;
                // no shake while the cloud builds — the scene stays placid until the bolt goes
            }
            // step ticks 12 times a second. fresh is true only on a tick's first frame, so random
            // bolts spawn at 12 Hz whatever the frame rate, and Hash(step) flicker holds steady
            // within a tick.
            var step = Mathf.Floor(Time.time * 12);
            var fresh = step != lastStep; lastStep = step;

            if (t < charge)
            {
                var f = t / charge;
                glow.position = sky;
                // Scale grows quadratically. At f = 0.5, 1.2 + 3.2 × 0.25 = 2.0, then it is
                // multiplied by size and the per-tick flicker factor.
                glow.localScale = Vector3.one * (1.2f + 3.2f * f * f) * size * (.85f + .3f * SsK.Hash(step));
                if (fresh)
                    for (int i = 1 + Mathf.RoundToInt(3 * f), n = 0; n < i; n++)
                    {
                        var drop = sky + new Vector3(UnityEngine.Random.Range(-4f, 4f), -UnityEngine.Random.Range(3, 4 + 8 * f), UnityEngine.Random.Range(-4f, 4f)) * size;
                        bolts.Add(new SsBolts.Bolt { a = sky, b = drop, width = .3f * size, life = .17666668f, jag = .16f, seg = .8f, forks = 2, taper = .1f });
                    }
                // Returning here keeps the dive and strike code from running during the charge.
                return;
            }

            // d runs 0..1 across the dive, e.g. 0.21 s after the charge ends gives 0.21 / 0.42 =
            // 0.5.
            var d = (t - charge) / Dive;
            if (!struck && d < 1)
            {
                glow.localScale = Vector3.one * 4.4f * size * (1 - d);

                // streak from the sky to the strike point
                if (d <= dt / Dive + .0001f || side == Vector3.zero) Swoop();
                // The curve parameter blends 60% ease-in with 40% linear progress, so the head is
                // already moving on the first dive frame.
                var z = SsK.EaseIn(d) * .6f + d * .4f;
                headPos = MdK.Bezier(from, ctrl, ground + Vector3.up * 1.2f * size, z);
                // Heading is found by sampling 0.02 further along the curve. Near the end the
                // clamp to 1 can make both points equal, hence the downward fallback.
                var dir = MdK.Bezier(from, ctrl, ground + Vector3.up * 1.2f * size, Mathf.Min(1f, z + .02f)) - headPos;
                if (dir.sqrMagnitude < 1e-6f) dir = Vector3.down;
                // Head length grows over the dive. With size 1 it goes from 8.8 to 12.1.
                var hl = 11f * size * Mathf.Lerp(.8f, 1.1f, d);
                // The body ends 55% of a head length behind the head centre, so the layers overlap
                // it.
                var tip = headPos - dir.normalized * hl * .55f;

                for (int i = 0; i < chain.Length; i++)
                {
                    // The travelled part of the curve, 0..z, is split into five equal spans. At z
                    // = 0.5, segment 2 spans 0.2..0.3. The first segment starts at the eye and the
                    // last ends at tip.
                    var u0 = z * i / chain.Length; var v0 = z * (i + 1) / chain.Length;
                    var a = i == 0 ? sky : MdK.Bezier(from, ctrl, ground + Vector3.up * 1.2f * size, u0);
                    var b = i == chain.Length - 1 ? tip : MdK.Bezier(from, ctrl, ground + Vector3.up * 1.2f * size, v0);
                    if (!chain[i].IsAlive())
                        chain[i] = body.Add(new SsBolts.Bolt { a = a, b = b, width = 1.9f * size, life = 0, jag = .07f, seg = .8f, forks = 2, taper = .85f });
                    chain[i].a = a; chain[i].b = b;
                    // Width rises toward the head: segment 0 gets lerp(1.3, 2.1, 0.2) = 1.46,
                    // segment 4 gets 2.1.
                    chain[i].width = Mathf.Lerp(1.3f, 2.1f, (i + 1f) / chain.Length) * size;
                }
                if (fresh)
                    for (int i = 0; i < 3; i++)
                    {
                        // Three side sparks per tick start at random points within the first
                        // 10–90% of the travelled curve.
                        var u0 = UnityEngine.Random.Range(.1f, .9f) * z;
                        var seg = MdK.Bezier(from, ctrl, ground + Vector3.up * 1.2f * size, u0);
                        bolts.Add(new SsBolts.Bolt { a = seg + UnityEngine.Random.insideUnitSphere * 1.5f * size, b = seg + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(3f, 6f) * size, width = .4f * size, life = .17666668f, jag = .18f, seg = .6f, forks = 2 });
                    }
                Head(headPos, dir, d);
                lastHead = headPos;
                return;
            }

            // struck makes this run exactly once, on the first frame past the dive.
            if (!struck) Strike();

            // after is the number of seconds since the dive ended.
            var after = t - charge - Dive;
            foreach (var h in head) if (h) h.gameObject.SetActive(false);
            foreach (var c in chain) if (c.IsAlive()) c.Kill();
            // The spine is created only within 0.05 s of the strike. Once killed it is not
            // recreated.
            if (!spine.IsAlive() && after < .05f)
                spine = body.Add(new SsBolts.Bolt { a = sky, b = ground, width = 3.2f * size, life = 0, jag = .05f, seg = 1.2f, forks = 4, taper = .7f });
            if (spine != null)
            {
                spine.a = sky; spine.b = ground;
                // The spine fades linearly over 0.55 s, e.g. at after = 0.275 its scale is 0.5
                // times the flicker.
                spine.scale = Mathf.Max(0, 1f - after / .55f) * (.8f + .4f * SsK.Hash(step));
                if (after > .55f) spine.Kill();
            }
            glow.localScale = Vector3.zero;

            if (fresh && after < 1.4f)
                for (int i = after < .3f ? 6 : 2, n = 0; n < i; n++)
                {
                    var dir = UnityEngine.Random.Range(0f, Mathf.PI * 2); var v = new Vector3(Mathf.Cos(dir), 0, Mathf.Sin(dir));
                    var org = ground + v * UnityEngine.Random.Range(0f, 2) * size;
                    var len = after < .3f ? UnityEngine.Random.Range(6f, 12f) : UnityEngine.Random.Range(1.5f, 4);
                    var tip = SsK.Ground(org + v * len * size) + Vector3.up * .05f;
                    bolts.Add(new SsBolts.Bolt { a = org + Vector3.up * .1f, b = tip, width = (after < .3f ? .22f : .08f) * size, life = .17666668f, jag = .16f, seg = .5f, forks = 2, taper = .3f });
                }

            // Destruction at 2.2 s also fires OnDestroy, which ends the storm.
            if (after > 2.2f) Destroy(gameObject);
        }

        // pick the approach once at the start of the dive: from either side of the camera, arcing down to the strike point
        private void Swoop()
        {
            var cam = CamUtil.Main;
            // The approach axis is the camera's right vector flattened to horizontal, with a fixed
            // right axis as the fallback. A coin flip picks the side.
            var right = cam ? cam.transform.right : Vector3.right; right.y = 0;
            side = right.sqrMagnitude > 1e-4f ? right.normalized : Vector3.right;
            if (UnityEngine.Random.value < .5f) side = -side;
            // span is the eye's height above ground, at least 6. For a height of 20 and size 1,
            // from is 15 units to the side and 1.5 up, and ctrl is 2 units to the other side and 7
            // down. The ctrl offset ignores size.
            var span = Mathf.Max(6, sky.y - ground.y);
            from = sky + side * .75f * span * size + Vector3.up * 1.5f;
            ctrl = sky - side * .1f * span - Vector3.up * .35f * span;
        }

        private void Head(Vector3 p, Vector3 move, float d)
        {
            // Without a camera the heads are left as they were.
            var cam = CamUtil.Main; if (!cam) return;
            var camF = cam.transform.forward;
            // The heading is projected into the screen plane. Quads face along the camera forward,
            // rolled so their up axis is perpendicular to the on-screen motion.
            var flat = Vector3.ProjectOnPlane(move, camF);
            if (flat.sqrMagnitude < 1e-6f) flat = -cam.transform.up;
            flat.Normalize();

            var across = Vector3.Dot(flat, cam.transform.right);
            // flipped changes only when sideways motion is clear, above 0.2, so a near-vertical
            // dive does not flicker between mirror states. Mirroring uses a negative x scale.
            if (Mathf.Abs(across) > 0.2f) flipped = across < 0;
            var up = Vector3.Cross(camF, flat) * (flipped ? -1f : 1f);
            var rot = Quaternion.LookRotation(camF, up);

            var h = 11f * size * Mathf.Lerp(.8f, 1.1f, d);
            for (int i = 0; i < 3; i++)
            {
                var t = head[i]; t.gameObject.SetActive(true);
                // Each layer sits 0.3 head lengths behind p. Higher layers are pulled 0.15 units
                // per index toward the camera so the core draws over the darker layers.
                t.position = p - flat * h * .3f - camF * .15f * i;
                t.rotation = rot;
                t.localScale = new Vector3(flipped ? -h : h, h, h);
            }
        }

        private void Strike()
        {
            struck = true;
            var tn = SsTones.Kirin; var S = size;
            // Callback exceptions are caught and logged, so the impact visuals still play.
            try { onStrike?.Invoke(); } catch (Exception e) { NRPlugin.Log.LogWarning("kirin strike: " + e.Message); }
            if (blind) SsK.Blind(ground, 80, new Color(.92f, .96f, 1, 1), .06f, .25f);

            var go = SsK.Root("kirin_strike", ground, Quaternion.identity);
            var t = go.transform;
            SsK.Star(t, Vector3.up * 2f * S, 16f * S, .12f, tn.core, 3.5f);
            new NrP(t, "core").Life(.16f, .16f).Size(6f * S, 6f * S).Burst(1, 0).Point().At(Vector3.up * 1.5f * S).Rot3D().Mesh(NrMat.Flat(3.2f, true), NrMesh.Ball).Color(tn.core).SizeOver(NrCurves.C(0, 1, .4f, .8f, 1, 0));
            new NrP(t, "disc").Life(.12f, .12f).Size3(new Vector3(10 * S, 1, 10 * S)).Burst(1, 0).Point().At(Vector3.up * .1f).Mesh(NrMat.Flat(3f, true), NrMesh.Band).Color(tn.core).SizeOver(NrCurves.C(0, .6f, 1, 1.1f));
            SsK.Shell(t, Vector3.up * 1.5f * S, 15 * S, .45f, tn.body, 1.5f); SsK.Shell(t, Vector3.up * 1.5f * S, 9 * S, .3f, tn.core, 1.8f);
            SsK.GroundRing(t, Vector3.zero, 18 * S, .45f, tn, 1.6f, .1f);
            NrFx.DustRing(t, 2.2f * S, 24 * S, 44, .85f * S, 1.8f);
            NrFx.Pebbles(t, 18, 13 * S, .2f * S);
            SsK.Glints(t, "glints", 40, 26 * S, .1f * S, tn, .55f).At(Vector3.up);
            new NrP(t, "smoke").Delay(.15f).Duration(1.2f).Rate(22).Life(1, 1.6f).Speed(1, 3).Size(.6f * S, 1.3f * S).Circle(2.5f * S, 1, true).At(Vector3.up * .4f).Rot3D().Mesh(NrMat.Lit(NrTones.SmokeLight), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Force(Vector3.up * 2.2f).Drag(.08f, 0, 0).Spin3D(30).Max(80);

            // Sixteen ground arcs are spaced 22.5° apart, each jittered by ±0.2 rad and reaching
            // 7–14 units × size.
            for (int i = 0; i < 16; i++)
            {
                var dir = i / 16f * Mathf.PI * 2 + UnityEngine.Random.Range(-.2f, .2f);
                var v = new Vector3(Mathf.Cos(dir), 0, Mathf.Sin(dir));
                var foot = SsK.Ground(ground + v * UnityEngine.Random.Range(7f, 14f) * S) + Vector3.up * .05f;
                bolts.Add(new SsBolts.Bolt { a = ground + Vector3.up * .3f, b = foot, width = .3f * S, life = .3f, jag = .14f, seg = .7f, forks = 3, taper = .25f });
            }
            NrK.Go(go, 3);

            if (SsFx.Craters) SsK.Crater(CraterKind.ShockRing, ground, 6.5f * S, 3, Vector3.down);
            if (storm && storm.Rise) storm.Rise.Blast(ground, 18f * S);
            // Clearing the charge and holding 0.6 s lets the cloud settle after the hit.
            if (storm) { storm.Charge = 0; storm.Hold(.6f); }
            // Shake grows with the square root of size: size 3 gives about 52.
            NrK.Shake(ground, 30f * Mathf.Sqrt(S));
        }

        private void OnDestroy() { if (storm) storm.End(); }
    }

    public static class SsBoltExt
    {
        public static bool IsAlive(this SsBolts.Bolt b)
        {
            // A null bolt counts as dead, so fresh chain slots and the unset spine both report
            // false.
            return b != null && !b.dead;
        }
    }
}
