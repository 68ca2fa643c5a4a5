using System.Collections;
using System.Collections.Generic;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>
    /// The Domain's living orbs: a ring of self-moving things that floats about the hero's body. When cast an orb flies out to its mark,
    /// one may open into a round ward, and when the ring is done <see cref="Crumble"/> drops the orbs to black shards on the ground,
    /// while <see cref="Vanish"/> shrinks them away where they sit.
    /// </summary>
    [DefaultExecutionOrder(26100)]
    public class MdOrbs : MonoBehaviour
    {
        HeroAvatar a;
        readonly List<MdOrb> ring = new List<MdOrb>();
        int nextTake;
        bool shown = true;
        float formStart = -1f;   // when a newly summoned ring begins to form
        float formSecs;

        public int Ready
        {
            get
            {
                int n = 0;
                foreach (MdOrb o in ring) if (o && o.state == MdOrb.State.Home) n++;
                return n;
            }
        }

        /// <summary>The hero's orbs, adding the ring if it is not there and replacing whatever orbs it held with
        /// <paramref name="count"/> new ones.</summary>
        public static MdOrbs Attach(HeroAvatar a, int count)
        {
            if (!a) return null;
            var o = a.gameObject.GetComponent<MdOrbs>();
            if (!o) o = a.gameObject.AddComponent<MdOrbs>();
            o.a = a;
            o.Clear();
            for (int i = 0; i < Mathf.Max(1, count); i++)
            {
                var go = MdK.Orb("JJK_md_orb", null, 0.35f * a.Scale, 0.13f);
                var d = go.AddComponent<MdOrb>();
                d.owner = o;
                d.slot = i;
                d.size = 0.35f * a.Scale;
                d.phase = Random.value * 6.28f;
                d.rends = go.GetComponentsInChildren<Renderer>(true);
                go.transform.position = o.Slot(i, 0f);
                o.ring.Add(d);
            }
            return o;
        }

        void Clear()
        {
            foreach (MdOrb o in ring) if (o) Destroy(o.gameObject);
            ring.Clear();
        }

        /// <summary>Summon the ring over <paramref name="seconds"/>: each orb scales from nothing as its turn comes round, that SCALING being the ring forming.</summary>
        public void Form(float seconds)
        {
            shown = true;
            formStart = Time.time;
            formSecs = Mathf.Max(0.1f, seconds);
            foreach (MdOrb o in ring) if (o) { o.formed = false; o.transform.localScale = Vector3.zero; }
        }

        /// <summary>Show or hide the orbs resting in the ring.</summary>
        public void Show(bool on) { shown = on; }

        /// <summary>An orb that sets off: it is marked as out and handed over for the shot. Null if none is left to fire.</summary>
        public Transform Take()
        {
            for (int tries = 0; tries < ring.Count * 2; tries++)
            {
                // Stepping by four from the last taken seat spreads departures around the ring;
                // when the ring size shares a factor with four the stride revisits the same seats,
                // so a second pass of ring.Count tries steps one seat at a time.
                int i = tries < ring.Count ? (nextTake + tries * 4) % ring.Count : (nextTake + tries) % ring.Count; // skip round, so the ring empties evenly rather than side by side
                MdOrb o = ring[i];
                if (!o || o.state != MdOrb.State.Home) continue;
                // The next search starts after this seat, so repeated takes do not keep retrying
                // the one just sent.
                nextTake = i + 1;
                o.state = MdOrb.State.Out;
                o.awayAt = Time.time;
                return o.transform;
            }
            return null;
        }

        /// <summary>Send an orb back to the ring unless it is already home or on its way there.</summary>
        public void Give(Transform orb)
        {
            if (!orb) return;
            MdOrb o = orb.GetComponent<MdOrb>();
            // Orbs of another ring, or ones already flying home, are left alone so their return
            // flight is not restarted from the middle.
            if (!o || o.owner != this || o.state == MdOrb.State.Home || o.state == MdOrb.State.Back) return;
            Back(o);
        }

        void Back(MdOrb o)
        {
            o.state = MdOrb.State.Back;
            o.backFrom = o.transform.position;
            o.backT = 0f;
            // Return time scales with distance at 38 units a second, held to 0.2 to 0.7 seconds;
            // an orb 19 units out takes 0.5 seconds, one 3 units out takes the 0.2 floor.
            o.backDur = Mathf.Clamp((o.backFrom - Slot(o.slot, Time.time)).magnitude / 38f, 0.2f, 0.7f);
            // Clearing the hover delay means a later hover cannot inherit a stale hide time.
            o.hideUntil = 0f;
            o.Trail(true);
        }

        /// <summary>One of the ring flies to <paramref name="at"/> and opens a round ward there, flat to <paramref name="normal"/>,
        /// holding it for <paramref name="seconds"/> before it closes and flies home. A ring with none left free
        /// holds its shape; the ward goes without.</summary>
        public void Shield(Vector3 at, Vector3 normal, float seconds)
        {
            Transform t = Take();
            if (!t) return;
            MdOrb o = t.GetComponent<MdOrb>();
            o.state = MdOrb.State.Shield;
            o.shieldFrom = t.position;
            o.shieldAt = at;
            // A zero normal cannot be normalised, so the ward falls back to the hero's facing, or
            // world forward with no hero.
            o.shieldN = normal.sqrMagnitude > 0.0001f ? normal.normalized : (a ? a.transform.forward : Vector3.forward);
            o.shieldT = 0f;
            o.shieldSecs = Mathf.Max(0.1f, seconds);
            o.Trail(true);
        }

        /// <summary>The ring UNMAKES: each orb, wherever it is, falls to the ground and breaks into black shards that
        /// fade to nothing.</summary>
        public void Crumble()
        {
            // With nothing in the ring no crumble object is created.
            if (ring.Count == 0) return;
            var orbs = new List<Transform>();
            foreach (MdOrb o in ring)
            {
                if (!o) continue;
                // Marking Gone before clearing the list stops any shot still holding the orb from
                // moving it, since the shot only drives orbs that are Out.
                o.state = MdOrb.State.Gone;
                orbs.Add(o.transform);
            }
            // The ring lets go of the orbs before handing them on, so OnDestroy and Clear no
            // longer destroy what MdCrumble now owns.
            ring.Clear();
            MdCrumble.Drop(orbs);
        }

        /// <summary>Ring point <paramref name="i"/> at <paramref name="time"/>: a ring behind the body, a little above its root bone,
        /// with a breathing drift so it is never still.</summary>
        Vector3 Slot(int i, float time)
        {
            if (!a) return transform.position;
            float s = a.Scale;
            Transform t = a.transform;
            // Without the first bone the pivot is one scaled unit above the avatar root.
            Vector3 pivot = a.B[0] ? a.B[0].position : t.position + Vector3.up * 1f * s;
            Vector3 fwd = t.forward;
            fwd.y = 0f;
            // A hero facing straight up or down has no flat forward, so world forward keeps the
            // ring's frame defined.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 centre = pivot + Vector3.up * 0.36f * s - fwd * 0.5f * s;
            float rad = 0.93f * s;
            // Seat 0 sits at the top (a quarter turn) and the rest share the circle evenly; with 4
            // orbs the angles are 90, 180, 270 and 360 degrees.
            float ang = Mathf.PI / 2f + i * Mathf.PI * 2f / Mathf.Max(1, ring.Count);
            Vector3 spot = centre + right * Mathf.Cos(ang) * rad + Vector3.up * Mathf.Sin(ang) * rad;
            // Before the orb list is filled, as during Attach, the seat index stands in for the
            // phase.
            float ph = ring.Count > i && ring[i] ? ring[i].phase : i;
            return spot + Vector3.up * Mathf.Sin(time * 1.6f + ph) * 0.045f * s
                        + right * Mathf.Sin(time * 0.9f + ph * 1.7f) * 0.025f * s
                        - fwd * Mathf.Sin(time * 1.1f + ph) * 0.04f * s;
        }

        void LateUpdate()
        {
            // If the avatar is gone the orbs would float at a stale point, so the ring breaks and
            // this component removes itself.
            if (!a) { Crumble(); Destroy(this); return; }
            float time = Time.time, dt = Time.deltaTime;
            bool on = shown && a.Visible;
            for (int i = 0; i < ring.Count; i++)
            {
                MdOrb o = ring[i];
                if (!o) continue;
                Transform t = o.transform;
                switch (o.state)
                {
                    case MdOrb.State.Home:
                    {
                        Vector3 at = Slot(o.slot, time);
                        // Frame-rate independent easing: about 1 - e^-11dt of the gap closes per
                        // frame, roughly 17% at 60 fps.
                        t.position = Vector3.Lerp(t.position, at, 1f - Mathf.Exp(-11f * dt));
                        float show = 1f;
                        if (formStart >= 0f)
                        {
                            // With formSecs of 1 and 4 orbs, seat 2 starts at half a second; each
                            // then pops over 0.16 seconds.
                            float tt = formStart + formSecs * o.slot / Mathf.Max(1, ring.Count); // each orb appears in turn round the ring
                            float sc = (time - tt) / 0.16f;
                            show = sc <= 0f ? 0f : MdK.Pop(sc, 1.25f);
                            // On its first visible frame the orb snaps to its seat and puffs once,
                            // so it does not slide in from where it was hidden.
                            if (sc > 0f && !o.formed) { o.formed = true; o.Puff(); t.position = at; }
                        }
                        t.localScale = Vector3.one * o.size * show;
                        o.Show(on && show > 0.01f);
                        break;
                    }
                    case MdOrb.State.Hover:
                    {
                        // The orb stays hidden until hideUntil, then grows back in over 0.14
                        // seconds.
                        float u = time >= o.hideUntil ? Mathf.Clamp01((time - o.hideUntil) / 0.14f) : 0f;
                        t.position = o.hoverAt + Vector3.up * Mathf.Sin(time * 2.2f + o.phase) * 0.06f;
                        t.localScale = Vector3.one * o.size * MdK.Pop(u, 1.2f);
                        o.Show(u > 0f);
                        if (time - o.awayAt > 12f) Back(o); // stuck somewhere unreachable: it comes back anyway
                        break;
                    }
                    case MdOrb.State.Out:
                        o.Show(true);
                        // An orb whose shot never finishes is brought home after 12 seconds,
                        // counted from the same awayAt stamp as the hover.
                        if (time - o.awayAt > 12f) Back(o);
                        break;
                    case MdOrb.State.Back:
                    {
                        o.backT += dt;
                        float u = Mathf.Clamp01(o.backT / o.backDur);
                        Vector3 home = Slot(o.slot, time); // the seat it is flying back to, which moves as the body does
                        // The arc's control point rises by a quarter of the distance, capped at 4
                        // units, so long returns loop high without leaving the scene.
                        Vector3 mid = (o.backFrom + home) * 0.5f + Vector3.up * Mathf.Min(4f, (o.backFrom - home).magnitude * 0.25f);
                        t.position = MdK.Bezier(o.backFrom, mid, home, MdK.Smooth(u));
                        t.localScale = Vector3.one * o.size;
                        o.Show(true);
                        // Only when the flight completes is the orb Home and counted by Ready.
                        if (u >= 1f) { o.state = MdOrb.State.Home; o.Trail(false); }
                        break;
                    }
                    case MdOrb.State.Shield:
                    {
                        // the orb flies to the point, eases into a round flat over it for the hold, and closes and flies back
                        // to its place at the end as the ward drops
                        o.shieldT += dt;
                        float sh = o.shieldT;
                        o.Show(true);
                        // LookRotation needs an up that is not parallel to the normal, so a
                        // near-vertical normal uses world forward instead.
                        var facing = Quaternion.LookRotation(o.shieldN, Mathf.Abs(o.shieldN.y) > 0.95f ? Vector3.forward : Vector3.up);
                        float span = 1.65f * a.Scale, deep = 0.09f * a.Scale;
                        // The first 0.05 seconds are the flight in; the hold then lasts
                        // shieldSecs, and closing takes a further 0.12 seconds.
                        if (sh < 0.05f)
                        {
                            // flying in to the point where the ward opens
                            t.position = Vector3.Lerp(o.shieldFrom, o.shieldAt, MdK.EaseOut(sh / 0.05f));
                            t.rotation = facing;
                            t.localScale = Vector3.one * o.size;
                        }
                        else if (sh < o.shieldSecs + 0.05f)
                        {
                            // LerpUnclamped lets the pop overshoot past the full span, while depth
                            // is clamped so the disc never grows thicker than its target.
                            float u = MdK.Pop((sh - 0.05f) / 0.07f, 1.14f);
                            t.position = o.shieldAt;
                            t.rotation = facing;
                            t.localScale = new Vector3(Mathf.LerpUnclamped(o.size, span, u), Mathf.LerpUnclamped(o.size, span, u), Mathf.Lerp(o.size, deep, Mathf.Clamp01(u)));
                            if (sh > 0.05f + 0.07f) o.Trail(false); // by the hold it is whole, not a trail
                        }
                        else
                        {
                            float u = Mathf.Clamp01((sh - 0.05f - o.shieldSecs) / 0.12f);
                            t.localScale = new Vector3(Mathf.Lerp(span, o.size, MdK.EaseOut(u)), Mathf.Lerp(span, o.size, MdK.EaseOut(u)), Mathf.Lerp(deep, o.size, MdK.EaseOut(u)));
                            // The flat rotation is reset before flying home, since the ring seats
                            // set only position.
                            if (u >= 1f) { t.rotation = Quaternion.identity; Back(o); }
                        }
                        break;
                    }
                }
            }
            // Forming ends 0.3 seconds after the last orb's turn, leaving time for its 0.16-second
            // pop to finish.
            if (formStart >= 0f && time > formStart + formSecs + 0.3f) formStart = -1f;
        }

        void OnDestroy()
        {
            // Orbs are separate objects, so they are destroyed with the ring rather than left
            // floating.
            foreach (MdOrb o in ring) if (o) Destroy(o.gameObject);
            ring.Clear();
        }

        /// <summary>As <see cref="Crumble"/>, but gently: each orb in turn shrinks to nothing where it sits and goes with a puff,
        /// then the ring removes itself.</summary>
        public void Vanish(float seconds)
        {
            var list = new List<MdOrb>(ring);
            // The ring is emptied first so the OnDestroy that follows does not destroy the orbs
            // the coroutine is still shrinking.
            ring.Clear();
            // The coroutine runs on HeroRunner because this component is destroyed straight away
            // and its own coroutines would stop with it.
            HeroRunner.Run(VanishRun(list, Mathf.Max(0.1f, seconds)));
            Destroy(this);
        }

        static IEnumerator VanishRun(List<MdOrb> list, float seconds)
        {
            float t = 0f;
            var done = new bool[list.Count];
            int left = list.Count;
            while (left > 0)
            {
                t += Time.deltaTime;
                for (int i = 0; i < list.Count; i++)
                {
                    if (done[i]) continue;
                    MdOrb o = list[i];
                    if (!o) { done[i] = true; left--; continue; }
                    // each begins when its own round in the ring comes, so the ring unthreads rather than a row of orbs blinking together
                    float ph = (t - seconds * i / Mathf.Max(1, list.Count)) / 0.12f;
                    if (ph <= 0f) continue;
                    if (ph >= 1f)
                    {
                        o.Puff();
                        Destroy(o.gameObject);
                        done[i] = true;
                        left--;
                        continue;
                    }
                    // Scale falls as 1 - ph squared, slow at first and fast at the end.
                    o.transform.localScale = Vector3.one * o.size * (1f - ph * ph);
                }
                yield return null;
            }
        }
    }

    /// <summary>One orb of the ring: its state, its renderers and its trail.</summary>
    public class MdOrb : MonoBehaviour
    {
        internal enum State { Home, Out, Hover, Back, Shield, Gone }
        internal State state;
        internal MdOrbs owner;
        internal int slot;
        internal float phase, size = 0.38f;
        internal float awayAt, hideUntil;
        internal float backT, backDur;
        internal float shieldT, shieldSecs;
        internal Vector3 hoverAt, backFrom, shieldFrom, shieldAt, shieldN; // shieldN: the normal the round shield opens flat to
        internal bool formed = true;
        internal Renderer[] rends;
        bool showing = true;
        TrailRenderer trail;

        /// <summary>Turns the orb's renderers on or off, touching them only when that changes.</summary>
        internal void Show(bool on)
        {
            // An orb with no renderers list cannot be toggled, and the cached flag stays
            // unchanged.
            if (on == showing || rends == null) return;
            showing = on;
            foreach (Renderer r in rends) if (r) r.enabled = on;
        }

        internal void Trail(bool on)
        {
            if (on)
            {
                if (!trail)
                {
                    var go = new GameObject("trail");
                    // Layer 2 keeps the trail out of raycasts.
                    go.layer = 2;
                    go.transform.SetParent(transform, false); // parented to the orb, so it follows it as it flies
                    trail = go.AddComponent<TrailRenderer>();
                    trail.time = 0.045f;
                    trail.minVertexDistance = 0.06f;
                    trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                    trail.sharedMaterial = NrMat.Tint(MdTones.Black, 1f, true);
                    trail.numCapVertices = 2;
                    trail.numCornerVertices = 0;
                    trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    trail.receiveShadows = false;
                    trail.alignment = LineAlignment.View;
                }
                trail.widthMultiplier = size * 0.7f;
                // Clearing old points stops the new flight drawing a streak from where the trail
                // last ended.
                trail.Clear();
                trail.emitting = true;
            }
            else if (trail) trail.emitting = false;
        }

        internal void Puff()
        {
            var fx = NrK.Root("orb_form", transform.position, Quaternion.identity);
            Transform t = fx.transform;
            new NrP(t, "flecks").Life(0.15f, 0.3f).Speed(1.5f, 3.5f).Size(0.05f, 0.1f).Burst(8)
                .Sphere(size * 0.4f).Rot3D().Mesh(NrMat.Tint(MdTones.Black, 1f, true), NrMesh.Shard)
                .SizeOver(NrCurves.Shrink).Drag(0.25f);
            MdK.Ripples(t, Vector3.zero, MdTones.Purple, 1, 0.3f, size * 2.2f, 0.18f, 0f, 1.3f);
            NrK.Go(fx, 0.5f);
        }
    }

    /// <summary>One orb in flight: it heads for the target down a gentle curve with a flash of shard flecks as it leaves, drops a
    /// violet ripple ring every few metres, calls the hit when it arrives and then hovers over the spot.</summary>
    public class MdOrbShot : MonoBehaviour
    {
        Transform orb;
        MdOrb state;
        Vector3 from, ctrl, to, last;
        float T, t, travelled;
        System.Action<Vector3> onHit;
        bool arrived;
        ParticleSystem rings;

        /// <summary>Send orb <paramref name="o"/> to <paramref name="target"/> at <paramref name="speed"/>, calling <paramref name="hit"/> when it arrives.</summary>
        public void Go(Transform o, Vector3 target, float speed, System.Action<Vector3> hit)
        {
            orb = o;
            to = target;
            onHit = hit;
            state = o.GetComponent<MdOrb>();
            from = o.position;
            Vector3 dir = to - from;
            float dist = dir.magnitude;
            Vector3 side = Vector3.Cross(Vector3.up, dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward);
            // The control point lifts by 6% of the distance and bends to a random side by 5%, so
            // successive shots do not follow one line.
            ctrl = (from + to) * 0.5f + Vector3.up * dist * 0.06f + side * dist * (Random.value < 0.5f ? -0.05f : 0.05f);
            // Flight time uses 102% of the straight distance to allow for the curve; speeds under
            // 1 count as 1, and the time never drops below 0.05 seconds.
            T = Mathf.Max(0.05f, dist * 1.02f / Mathf.Max(1f, speed));
            last = from;
            if (state)
            {
                state.state = MdOrb.State.Out;
                state.awayAt = Time.time;
                state.Trail(true);
                state.Show(true);
                o.localScale = Vector3.one * state.size;
            }
            gameObject.layer = 2; // ignored by raycasts
            Vector3 heading = dist > 0.001f ? dir / dist : Vector3.forward;
            var fx = NrK.Root("orb_launch", from, Quaternion.LookRotation(heading));
            new NrP(fx.transform, "ring").Life(0.14f, 0.14f).Size(1.1f, 1.1f).Burst(1)
                .Point().LocalAlign().At(Vector3.zero, new Vector3(90f, 0f, 0f)) // a round ring, flat on the AIM line and NOT a belt about the axis it travels down
                .Mesh(NrMat.Flat(1.6f), NrMesh.BandThin)
                .Steps((0f, MdTones.Purple.core), (0.4f, MdTones.Purple.body)).SizeOver(NrCurves.Shock);
            new NrP(fx.transform, "flecks").Life(0.15f, 0.3f).Speed(2f, 5f).Size(0.05f, 0.1f).Burst(6)
                .Cone(50f, 0.1f, false).Rot3D().Mesh(NrMat.Tint(MdTones.Black, 1f, true), NrMesh.Shard)
                .SizeOver(NrCurves.Shrink).Drag(0.25f);
            NrK.Go(fx, 0.5f);
            // the ripple rings are emitted by this flight itself, one for every three metres it has travelled
            rings = new NrP(transform, "rings").Loop(10f).Life(0.16f, 0.16f).Size(0.9f, 0.9f).Max(30)
                .Mesh(NrMat.Flat(1.4f), NrMesh.Band)
                .SizeOver(NrCurves.C(0f, 0.3f, 0.35f, 0.8f, 1f, 1f))
                .Steps((0f, MdTones.Purple.core), (0.45f, MdTones.Purple.body)).ps;
            var rm = rings.main; rm.startRotation3D = true;
            // Emission is off, so rings appear only through the explicit Emit calls in Update.
            var em = rings.emission; em.enabled = false;
            rings.Play();
        }

        void Update()
        {
            t += Time.deltaTime;
            // After arrival the shot object lingers 0.35 seconds so the last ripple rings can play
            // out.
            if (arrived) { if (t > T + 0.35f) Destroy(gameObject); return; }
            float u = Mathf.Clamp01(t / T);
            Vector3 p = MdK.Bezier(from, ctrl, to, u);
            // The orb is moved only while still Out, so a ring that has recalled, shielded or
            // crumbled it keeps control; an orb with no MdOrb is moved anyway.
            if (orb && state && state.state == MdOrb.State.Out) orb.position = p;
            else if (orb && !state) orb.position = p;
            travelled += (p - last).magnitude;
            // The distance counter resets on each emission, so one ring drops about every three
            // metres of path.
            if (travelled > 3f && rings)
            {
                travelled = 0f;
                Vector3 dir = p - last;
                rings.Emit(new ParticleSystem.EmitParams
                {
                    position = p, applyShapeToPosition = false,
                    rotation3D = Quaternion.FromToRotation(Vector3.up, dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up).eulerAngles
                }, 1);
            }
            last = p;
            if (u < 1f) return;
            arrived = true;
            // An exception in the hit callback is logged and swallowed so the orb still reaches
            // its hover state.
            try { onHit?.Invoke(to); } catch (System.Exception e) { NRPlugin.Log.LogWarning("orb hit: " + e.Message); }
            if (orb && state && state.state == MdOrb.State.Out)
            {
                state.Trail(false);
                // A ray from half a unit above the target, two units down, finds the floor;
                // missing it, the hover height is taken from the target itself.
                bool down = Combat.StaticCast(to + Vector3.up * 0.5f, Vector3.down, 2f, out RaycastHit h);
                state.hoverAt = (down ? h.point : to) + Vector3.up * 1.4f;
                state.hideUntil = Time.time + 0.24f; // clear of the landed orb before it shows again
                state.state = MdOrb.State.Hover;
                state.Show(false);
            }
        }
    }

    /// <summary>Falls: each orb accelerates down under gravity and <b>crashes</b> where it lands - the shock of it breaks the ball up into black shards flung outward and
    /// bouncing away from the point, a small dust burst rises off it, and curls of black flecks drift up into the air. The shards and the dust fade quickly, but the flecks
    /// are left to clear on their own time, so shards down, shards gone, and the black still hanging afterwards.</summary>
    public class MdCrumble : MonoBehaviour
    {
        readonly List<Falling> list = new List<Falling>();
        float t;

        class Falling
        {
            public Transform t;
            public float delay, vy;
            public Vector3 drift;
            public float groundY;
            public bool hit;
        }

        /// <summary>Take the orbs and let them fall apart: each is shown again and stopped, then dropped to the ground found below it,
        /// where it breaks.</summary>
        public static void Drop(List<Transform> orbs)
        {
            var go = new GameObject("JJK_md_crumble");
            var fall = go.AddComponent<MdCrumble>();
            foreach (Transform o in orbs)
            {
                if (!o) continue;
                var tr = o.GetComponentInChildren<TrailRenderer>();
                if (tr) tr.emitting = false;
                MdOrb od = o.GetComponent<MdOrb>();
                if (od)
                {
                    od.Show(true); // a spent or missing orb had every renderer off
                    od.enabled = false;
                }
                // An orb caught mid-form or mid-vanish at zero scale would fall invisibly and
                // break with zero size.
                if (o.localScale.sqrMagnitude < 0.0001f) o.localScale = Vector3.one * (od ? od.size : 0.38f); // an orb scaled to nothing
                o.rotation = Quaternion.identity;
                // The ground is sought 60 units below; with no hit the orb breaks 1.5 units under
                // where it started.
                float gy = Combat.StaticCast(o.position + Vector3.up * 0.3f, Vector3.down, 60f, out RaycastHit h) ? h.point.y : o.position.y - 1.5f;
                fall.list.Add(new Falling { t = o, delay = Random.Range(0f, 0.2f), drift = Random.insideUnitSphere * 0.6f, groundY = gy });
            }
        }

        void Update()
        {
            t += Time.deltaTime;
            bool anyLive = false;
            foreach (Falling f in list)
            {
                if (f.hit || !f.t) continue;
                anyLive = true;
                // Waiting orbs jitter slightly, so the ring shudders before falling.
                if (t < f.delay) { f.t.position += Random.insideUnitSphere * 0.004f; continue; }
                // Gravity is 25 units per second squared, steeper than real gravity so the fall
                // reads as a crash.
                f.vy -= 25f * Time.deltaTime;
                Vector3 p = f.t.position + (Vector3.up * f.vy + new Vector3(f.drift.x, 0f, f.drift.z)) * Time.deltaTime;
                float r = f.t.localScale.x * 0.5f;
                // The orb's bottom, taken as half its x scale, touches the ground rather than its
                // centre.
                if (p.y - r <= f.groundY)
                {
                    p.y = f.groundY + r;
                    f.hit = true;
                    Break(p, r * 2f);
                    Destroy(f.t.gameObject);
                }
                else f.t.position = p;
            }
            // The 8-second cap clears orbs that never land, such as ones over a void.
            if (!anyLive || t > 8f)
            {
                foreach (Falling f in list) if (f.t) Destroy(f.t.gameObject);
                Destroy(gameObject);
            }
        }

        /// <summary>The crash: shards flung outward and down, a puff of dust, and flecks that drift up and then hang and fade on their own.</summary>
        static void Break(Vector3 p, float size)
        {
            var fx = NrK.Root("orb_crumble", p, Quaternion.identity);
            Transform t = fx.transform;
            // Effect sizes scale against the default orb size of 0.38, never below a fifth of
            // normal.
            float s = Mathf.Max(0.2f, size / 0.38f);
            // break up: the ball fractures into shards that tumble, are thrown outward and bounce off the floor
            // before shrinking to nothing
            new NrP(t, "shards").Life(0.5f, 0.9f).Speed(1.5f * s, 4f * s).Size(0.06f * s, 0.13f * s)
                .Burst(12).Hemi(size * 0.4f).Rot3D().Gravity(2.2f)
                .Mesh(MdMat.Orb, NrMesh.Rock(1), NrMesh.Rock(2), NrMesh.Rock(3))
                .SizeOver(NrCurves.C(0f, 1f, 0.5f, 0.9f, 1f, 0f)).Spin3D(380f)
                .Collide(0.3f, 0.5f, 0f); // they bounce off the floor rather than sinking into it
            // then a puff of dust kicks up where it lands and goes into the air
            new NrP(t, "dust").Life(0.8f, 1.4f).Speed(0.6f * s, 1.6f * s).Size(0.22f * s, 0.4f * s).Burst(10)
                .Hemi(size * 0.5f).Rot3D().Mesh(NrMat.Dust(MdTones.DustDark), NrMesh.Blobs)
                .SizeOver(NrCurves.C(0f, 0.3f, 0.2f, 1f, 0.55f, 0.8f, 1f, 0f)).Drag(0.25f)
                .Force(Vector3.up * 1.4f).Spin3D(30f);
            // and curls of black flecks drift up into the air and then hang there, fading out on their own
            new NrP(t, "flakes").Delay(0.05f).Life(0.6f, 1.2f).Speed(0.4f, 1.2f).Size(0.03f * s, 0.06f * s).Burst(12)
                .Sphere(size * 0.4f).Rot3D().Mesh(NrMat.Tint(MdTones.Black, 1f, true), NrMesh.Shard)
                .SizeOver(NrCurves.Shrink).Force(Vector3.up * 1.6f).Noise(0.8f, 0.6f, true, 0.5f);
            NrK.Go(fx, 1.8f); // long enough for the flakes to fade
        }
    }
}
