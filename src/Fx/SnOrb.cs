/*
 * places orbs and a staff and plays their effects: SnOrbStyle holds each Home orb owned by one
 * MdOrbs in an arc above its avatar, SnOrbShot flies one orb along a curve to a point and leaves
 * it hovering, and SnOrbStyle stops steering an orb once SnOrbShot marks it Out. SnStaffForm grows
 * a staff along its longest mesh axis over a set time, moving looping emitters to its ends, then
 * flashes and restores the staff's starting scale. Setup or Go must run first, since the update
 * methods read the fields they set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NR.Fx
{
    // ===== idle: smaller orbs held in an arc above the avatar =====

    [DefaultExecutionOrder(26200)]
    public class SnOrbStyle : MonoBehaviour
    {
        /// <summary>
        /// applied to orbs held in the arc, to orbs in flight and to the size of the form puff.
        /// </summary>
        public const float OrbScale = 0.8f;

        MdOrbs ring;
        Hero.HeroAvatar a;
        /// <summary>
        /// kept sorted by slot, so an orb's index is its place along the arc.
        /// </summary>
        readonly List<O> list = new List<O>();
        /// <summary>
        /// countdown that limits rescans to one per second while no orbs are found.
        /// </summary>
        float refresh;

        /// <summary>
        /// pos is the smoothed position and has says whether pos holds one yet; formed is the last
        /// seen flag, used to spot the false to true change.
        /// </summary>
        class O
        {
            public MdOrb orb;
            public Vector3 pos;
            public bool has;
            public bool formed = true;
        }

        /// <summary>
        /// without this ring stays null, and the first LateUpdate destroys the component.
        /// </summary>
        public void Setup(MdOrbs orbs)
        {
            ring = orbs;
            a = orbs.GetComponent<Hero.HeroAvatar>();
            Collect();
        }

        void Collect()
        {
            list.Clear();
            foreach (MdOrb o in FindObjectsOfType<MdOrb>())
            {
                if (!o || o.owner != ring) continue;
                // copies the orb's current formed flag, so an orb already formed when collected
                // does not count as newly formed.
                list.Add(new O { orb = o, formed = o.formed });
                if (o.rends == null) continue;
                foreach (Renderer r in o.rends)
                {
                    if (!r) continue;
                    // swaps shared materials by renderer name; renderers with other names keep
                    // theirs.
                    if (r.name == "ball") r.sharedMaterial = SnMat.Orb;
                    else if (r.name == "edge") r.sharedMaterial = SnMat.OrbEdge;
                }
            }
            list.Sort((x, y) => x.orb.slot.CompareTo(y.orb.slot));
        }

        /// <summary>
        /// spreads n orbs evenly over maxAngle radians centered on straight up; n=3 gives angles
        /// -maxAngle/2, 0 and +maxAngle/2, and angle 0 sits at curveCenter plus orbScale upward.
        /// </summary>
        Vector3 Slot(int i, int n, float time)
        {
            float avatarScale = a.Scale;
            // falls back to one avatar scale above the root when B[0] is missing.
            Vector3 center = a.B[0] ? a.B[0].position : a.transform.position + Vector3.up * avatarScale;
            Vector3 forward = a.transform.forward; forward.y = 0;
            // forward is flattened to the ground plane, with Vector3.forward as fallback when the
            // avatar faces straight up or down.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 curveCenter = center + Vector3.up * 0.55f * avatarScale - forward * 0.3f * avatarScale;
            float orbScale = OrbScale * avatarScale;
            float maxAngle = 4.886922f;
            // n of 0 or 1 puts the orb at angle 0, which also avoids dividing by zero.
            float angle = n <= 1 ? 0 : -maxAngle * 0.5f + maxAngle * i / (n - 1);
            // sine goes sideways and cosine up, and the backward pull grows with the sine's size,
            // so the outer orbs curve behind the avatar.
            Vector3 curvePos = curveCenter + right * Mathf.Sin(angle) * orbScale * 1.08f
                + Vector3.up * Mathf.Cos(angle) * orbScale - forward * Mathf.Abs(Mathf.Sin(angle)) * 0.12f * avatarScale;
            // a per-index phase keeps the orbs from bobbing in step.
            float phase = i * 1.7f;
            Vector3 bob = Vector3.up * Mathf.Sin(time * 1.5f + phase) * 0.04f * avatarScale
                + right * Mathf.Sin(time * 0.8f + phase * 1.3f) * 0.025f * avatarScale;
            return curvePos + bob;
        }

        void LateUpdate()
        {
            // the component removes itself once its ring is gone.
            if (!ring) { Destroy(this); return; }
            if (!a) a = ring.GetComponent<Hero.HeroAvatar>();
            if (!a) return;

            refresh -= Time.deltaTime;
            bool dead = false;
            foreach (O o in list) if (!o.orb) dead = true;
            // a destroyed orb forces a rescan at once; an empty list rescans at most once per
            // second.
            if (dead || (list.Count == 0 && refresh <= 0))
            {
                refresh = 1f;
                Collect();
            }

            float dt = Time.deltaTime;
            float time = Time.time;
            for (int i = 0; i < list.Count; i++)
            {
                O o = list[i];
                if (!o.orb) continue;
                Transform t = o.orb.transform;

                // true only on the frame orb.formed changes from false to true.
                bool newly = !o.formed && o.orb.formed;
                o.formed = o.orb.formed;

                // while OwnFormation is off or the orb is not Home, the orb is left alone but its
                // position is tracked, so when it returns the smoothing starts from where it is.
                if (!SnFx.OwnFormation || o.orb.state != MdOrb.State.Home)
                {
                    o.pos = t.position;
                    o.has = true;
                    continue;
                }

                Vector3 target = Slot(i, list.Count, time);
                // an orb seen for the first time, or one not yet formed, snaps to its slot instead
                // of gliding.
                if (!o.has || !o.orb.formed) { o.pos = target; o.has = true; }
                // frame-rate independent smoothing; at dt = 1/60 it covers about 18% of the
                // remaining distance each frame.
                o.pos = Vector3.Lerp(o.pos, target, 1f - Mathf.Exp(-12f * dt));

                if (newly)
                {
                    // effects near the orb's position before it snaps are cleared, and the orb
                    // lands on its slot at once.
                    Replace(t.position);
                    o.pos = target;
                }

                t.position = o.pos;
                // multiplies the scale already set rather than setting it, so it compounds unless
                // that scale is set again before this runs each frame.
                t.localScale *= OrbScale;
                if (newly) Puff(target, o.orb.size * OrbScale);
            }
        }

        /// <summary>removes not yet started orb-form effects near a point, so the new one replaces them.</summary>
        static void Replace(Vector3 near)
        {
            // only root objects are checked, by exact name.
            foreach (GameObject go in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (!go || go.name != "JJK_nrfx_orb_form") continue;
                NrDriver d = go.GetComponent<NrDriver>();
                // an effect whose driver has advanced past 0.001 has already started and is kept.
                if (d && d.t > 0.001f) continue;
                // squared distance 9 means within 3 units.
                if ((go.transform.position - near).sqrMagnitude < 9f) Destroy(go);
            }
        }

        /// <summary>small black shards puffing off, not orbiting.</summary>
        static void Puff(Vector3 p, float size)
        {
            // eight shards, one ring and the flames on one root, removed after 0.5 s.
            GameObject g = SnK.Root("orb_form", p);
            Transform t = g.transform;

            new NrP(t, "flecks").Life(0.15f, 0.3f).Speed(1.5f, 3.5f).Size(0.05f, 0.1f).Burst(8)
                .Sphere(size * 0.4f, 1f).Rot3D().Mesh(NrMat.Tint(SnTones.OrbBlack, 1f), NrMesh.Shard)
                .SizeOver(NrCurves.Shrink).Drag(0.25f);
            new NrP(t, "ring").Life(0.18f, 0.18f).Size(size * 2.4f, size * 2.4f).Burst(1).Point()
                .Billboard(NrMat.Cut(MdTex.RingThin, 0.25f, 1.6f)).Steps((0, SnTones.Gold.core), (0.4f, SnTones.Gold.body))
                .SizeOver(NrCurves.Shock);
            SnK.Flames(t, "flames", 4, size * 0.3f, 0.5f, 1.5f, 0.06f, 0.12f, SnTones.Gold, 1.5f, 0.2f, 0.35f);
            NrK.Go(g, 0.5f);
        }
    }

    // ===== orb.launch: one orb flies to where the mouse points =====

    /// <summary>
    /// the orb flies along a slight curve, leaving thickening rings along its path.
    /// the origin gets a slim ring and a few flecks; on arrival the orb hovers above the ground.
    /// </summary>
    public class SnOrbShot : MonoBehaviour
    {
        Transform orb;
        MdOrb state;
        Vector3 from, ctrl, to, last;
        /// <summary>
        /// T is flight time, t is time since Go, and travelled is path length since the last ring.
        /// </summary>
        float T, t, travelled;
        Action<Vector3> onHit;
        bool arrived;
        ParticleSystem rings;

        /// <summary>fly from the orb's position to a world point, then call hit there.</summary>
        public void Go(Transform o, Vector3 target, float speed, Action<Vector3> hit)
        {
            orb = o;
            to = target;
            onHit = hit;
            state = o.GetComponent<MdOrb>();

            from = o.position;
            Vector3 d = to - from;
            float dist = d.magnitude;
            Vector3 side = Vector3.Cross(Vector3.up, d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.forward);
            // control point for a quadratic curve; at distance 10 it sits 0.6 above the midpoint
            // and 0.5 to a randomly chosen side.
            ctrl = (from + to) * 0.5f
                + Vector3.up * dist * 0.06f
                + side * dist * (UnityEngine.Random.value < 0.5f ? -0.05f : 0.05f);

            // speeds below 1 count as 1 and T never drops under 0.05; distance 10 at speed 20
            // gives 0.51 s.
            T = Mathf.Max(0.05f, dist * 1.02f / Mathf.Max(1f, speed));
            last = from;

            if (state)
            {
                // setting Out stops SnOrbStyle from steering the orb.
                state.state = MdOrb.State.Out;
                state.awayAt = Time.time;
                state.Trail(true);
                state.Show(true);
                // travels smaller, same as while it rests in the arc
                o.localScale = Vector3.one * state.size * SnOrbStyle.OrbScale;
                var tr = o.GetComponentInChildren<TrailRenderer>();
                if (tr) tr.sharedMaterial = NrMat.Tint(SnTones.OrbBlack, 1f);
            }
            // Unity's built-in Ignore Raycast layer.
            gameObject.layer = 2;

            Vector3 dir = dist > 0.001f ? d / dist : Vector3.forward;
            NrTone tone = SnTones.Gold;

            // origin: a slim ring facing the flight direction and a few flecks
            GameObject lg = SnK.Root("orb_launch", from, Quaternion.LookRotation(dir));
            new NrP(lg.transform, "ring").Life(0.14f, 0.14f).Size(1.1f, 1.1f).Burst(1).Point().LocalAlign()
                .At(Vector3.zero, new Vector3(90, 0, 0)).Mesh(NrMat.Flat(1.6f), NrMesh.BandThin)
                .Steps((0, tone.core), (0.4f, tone.body)).SizeOver(NrCurves.Shock);
            new NrP(lg.transform, "flecks").Life(0.15f, 0.3f).Speed(2f, 5f).Size(0.05f, 0.1f).Burst(6)
                .Cone(50f, 0.1f, false).Rot3D().Mesh(NrMat.Tint(SnTones.OrbBlack, 1f), NrMesh.Shard)
                .SizeOver(NrCurves.Shrink).Drag(0.25f);
            NrK.Go(lg, 0.5f);

            GameObject fx = new GameObject("fx");
            // built inactive so the particle system is fully set up before it first runs.
            fx.SetActive(false);
            fx.transform.SetParent(transform, false);

            // thickening rings, emitted by hand along the path
            rings = new NrP(fx.transform, "rings").Loop(10f).Life(0.16f, 0.16f).Size(0.9f, 0.9f).Max(30)
                .Mesh(NrMat.Flat(1.5f), NrMesh.Band)
                .SizeOver(NrCurves.C(0, 0.3f, 0.35f, 0.8f, 1, 1))
                .Steps((0, tone.core), (0.45f, tone.body)).ps;
            var rm = rings.main;
            rm.startRotation3D = true;
            var re = rings.emission;
            // emission is off; rings come only from Emit in Update.
            re.enabled = false;

            FxUtil.SetLayer(fx);
            fx.SetActive(true);
        }

        void Update()
        {
            t += Time.deltaTime;
            if (arrived)
            {
                // keeps the object 0.35 s past arrival, longer than the 0.16 s ring life, since
                // destroying it also removes the child rings.
                if (t > T + 0.35f) Destroy(gameObject);
                return;
            }

            // the clamp makes the last frame land exactly on the target.
            float u = Mathf.Clamp01(t / T);
            Vector3 pos = MdK.Bezier(from, ctrl, to, u);
            // only steer the orb while it is still out
            if (orb && (!state || state.state == MdOrb.State.Out)) orb.position = pos;

            travelled += (pos - last).magnitude;
            // one ring per 3 units of path, with its up axis turned along the travel direction;
            // leftover distance past 3 is dropped.
            if (travelled > 3f && rings)
            {
                travelled = 0;
                Vector3 dir = pos - last;
                rings.Emit(new ParticleSystem.EmitParams
                {
                    position = pos,
                    applyShapeToPosition = false,
                    rotation3D = Quaternion.FromToRotation(Vector3.up,
                        dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up).eulerAngles
                }, 1);
            }
            last = pos;

            // arrival happens on the first frame u reaches 1, after this frame's move and ring.
            if (u < 1f) return;

            arrived = true;
            // a throwing callback is only logged, so the hover setup below still runs.
            try { onHit?.Invoke(to); }
            catch (Exception e) { NRPlugin.Log.LogWarning("sn orb hit: " + e.Message); }

            if (orb && state && state.state == MdOrb.State.Out)
            {
                state.Trail(false);
                // find the ground below the target and hover above it
                bool hit = Combat.StaticCast(to + Vector3.up * 0.5f, Vector3.down, 2f, out RaycastHit h);
                state.hoverAt = (hit ? h.point : to) + Vector3.up * 1.4f;
                state.hideUntil = Time.time + 0.24f;
                state.state = MdOrb.State.Hover;
                state.Show(false);
            }
        }
    }

    // ===== staff.form: the staff grows to full size =====

    /// <summary>
    /// the staff grows along its long axis from almost nothing to full length, with a shrinking orb
    /// at its center and particle trails at both ends, then flashes at both ends.
    /// </summary>
    public class SnStaffForm : MonoBehaviour
    {
        Transform staff;
        Vector3 scale0;
        /// <summary>
        /// stays 1 when the staff has no mesh to measure.
        /// </summary>
        int axis = 1;                 // the staff's long axis in its own space
        float seconds;
        float t;
        GameObject orb, endA, endB;
        bool done;

        public void Go(Transform s, float secs)
        {
            staff = s;
            seconds = secs;
            scale0 = staff.localScale;
            MeshFilter mf = staff.GetComponentInChildren<MeshFilter>(true);
            if (mf && mf.sharedMesh)
            {
                Vector3 ext = mf.sharedMesh.bounds.size;
                // the largest bounds side wins; ties favor x, then y.
                axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : (ext.y >= ext.z ? 1 : 2);
            }
            gameObject.layer = 2;

            // orb size grows with the staff's x scale, but never counts a scale under 0.5.
            orb = SnK.Orb("JJK_snfx_staff_orb", null, 0.3f * Mathf.Max(0.5f, staff.lossyScale.x), 0.12f);
            orb.transform.position = staff.position;

            GameObject hg = SnK.Root("staff_pop", staff.position);
            new NrP(hg.transform, "ring").Life(0.2f, 0.2f).Size(0.9f, 0.9f).Burst(1).Point()
                .Billboard(NrMat.Cut(MdTex.RingThin, 0.25f, 1.6f)).Steps((0, SnTones.Gold.core), (0.4f, SnTones.Gold.body))
                .SizeOver(NrCurves.Shock);
            NrK.Go(hg, 0.5f);

            endA = Ends();
            endB = Ends();
            // collapses the staff right away so it is not seen at full size for a frame.
            Apply(0f);
        }

        GameObject Ends()
        {
            GameObject g = SnK.Root("staff_end", staff.position);
            new NrP(g.transform, "flecks").Loop(1f).Rate(60).Life(0.18f, 0.35f).Speed(0.5f, 2f)
                .Size(0.04f, 0.09f).Sphere(0.04f, 1f).Rot3D().Mesh(NrMat.Tint(SnTones.OrbBlack, 1f), NrMesh.Shard)
                .SizeOver(NrCurves.Shrink).Drag(0.3f);
            new NrP(g.transform, "sparks").Loop(1f).Rate(30).Life(0.12f, 0.24f).Speed(1f, 3.5f)
                .Size(0.025f, 0.045f).Sphere(0.03f, 1f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f), 0, 0)
                .Color(SnTones.Gold.core, SnTones.Gold.body).SizeOver(NrCurves.Shrink);
            // the end emitters outlive the growth by 0.5 s and remove themselves on that timer.
            NrK.Go(g, seconds + 0.5f);
            return g;
        }

        /// <summary>
        /// k=0 leaves the long axis at 0.02 of its start and the others at 1.5 times; k=0.5 gives
        /// 0.5 and 1.25; k=1 gives scale0.
        /// </summary>
        void Apply(float k)
        {
            if (!staff) return;
            // the long axis scales with k, the other two start thicker and settle to normal
            Vector3 s = scale0;
            float len = Mathf.Max(0.02f, k);
            float thin = Mathf.Lerp(1.5f, 1f, k);
            for (int i = 0; i < 3; i++) s[i] = scale0[i] * (i == axis ? len : thin);
            staff.localScale = s;
        }

        void Update()
        {
            if (done) return;
            t += Time.deltaTime;
            float u = Mathf.Clamp01(t / seconds);

            // 0..0.12 held collapsed, then pops out to full length
            float e = u < 0.12f ? 0f : MdK.Pop((u - 0.12f) / 0.88f, 1.06f);
            Apply(e);

            float os = 0.3f * Mathf.Max(0.5f, staff ? staff.lossyScale.x : 1f);
            if (orb)
            {
                // the orb eases in over the first 10% of the time and shrinks linearly to nothing
                // at u = 0.625.
                orb.transform.localScale = Vector3.one * os * Mathf.Clamp01(1f - u * 1.6f)
                    * (u < 0.1f ? MdK.EaseOut(u / 0.1f) : 1f);
            }

            if (staff && MdFx.StaffLine(staff, out Vector3 a, out Vector3 b))
            {
                if (orb) orb.transform.position = staff.position;
                if (endA) endA.transform.position = a;
                if (endB) endB.transform.position = b;
            }

            // also ends early if the staff is destroyed; scale0 is restored exactly, whatever the
            // last pop value was.
            if (u >= 1f || !staff)
            {
                done = true;
                if (staff) staff.localScale = scale0;
                if (orb) Destroy(orb);
                // flash at the finished ends
                if (staff && MdFx.StaffLine(staff, out Vector3 ea, out Vector3 eb))
                {
                    foreach (Vector3 p in new[] { ea, eb })
                    {
                        GameObject g = SnK.Root("staff_done", p);
                        new NrP(g.transform, "glint").Life(0.1f, 0.1f).Size(0.6f, 0.6f).Burst(1).Point().Roll()
                            .Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.2f)).Color(SnTones.Gold.core);
                        new NrP(g.transform, "ring").Life(0.16f, 0.16f).Size(0.8f, 0.8f).Burst(1).Point().Rot3D()
                            .Mesh(NrMat.Flat(1.6f), NrMesh.Ring).Steps((0, SnTones.Gold.core), (0.4f, SnTones.Gold.body))
                            .SizeOver(NrCurves.Shock);
                        NrK.Go(g, 0.4f);
                    }
                }
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// restores the scale when destroyed before finishing; the end emitters are left to expire
        /// on their own timer.
        /// </summary>
        void OnDestroy()
        {
            if (!done && staff) staff.localScale = scale0;
            if (orb) Destroy(orb);
        }
    }
}
