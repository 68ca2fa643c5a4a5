/*
 * Stretches a staff along its longest mesh axis over a set time while an orb sits on it and two
 * particle roots follow its ends, then puts the original scale back. Go must run first: it stores
 * the starting scale, picks the axis, spawns the orb, a purple ripple pop and both end emitters,
 * and applies the zero-progress shape. Each Update advances the time, reshapes the staff, scales
 * the orb and moves the orb and emitters onto the staff line. When time runs out or the staff is
 * gone, it restores the scale, adds a glint and ripples at the far tip, and destroys itself.
 */
using UnityEngine;

namespace NR.Fx
{
    /// <summary>Staff morph on the cast: the staff reshapes along its long axis, an orb sits on it, particles ride both ends.</summary>
    public class MdStaffForm : MonoBehaviour
    {
        Transform staff;
        Vector3 scale0;
        int axis;
        float seconds, t;
        GameObject orb;
        ParticleSystem endA, endB;
        bool done;

        public void Go(Transform s, float secs)
        {
            staff = s; seconds = secs;
            scale0 = staff.localScale;
            axis = 1;
            var mf = staff.GetComponentInChildren<MeshFilter>(true);
            if (mf && mf.sharedMesh)
            {
                var e = mf.sharedMesh.bounds.size;
                // Picks the largest bounds extent, ties going to x then y; a size of (0.1, 2, 0.1)
                // gives axis 1. Without a mesh, axis stays 1.
                axis = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
            }
            gameObject.layer = 2;                                                    // Ignore Raycast
            orb = MdK.Orb("JJK_mdfx_staff_orb", null, 0.34f * Mathf.Max(0.5f, staff.lossyScale.x), 0.13f);
            orb.transform.position = staff.position;

            var pop = NrK.Root("staff_pop", staff.position, Quaternion.identity);
            MdK.Ripples(pop.transform, Vector3.zero, new NrTone { core = MdTones.Purple.body, body = MdTones.Purple.body, dark = MdTones.Purple.dark, glow = 1.2f },
                2, 0.15f, 0.8f, 0.22f, 0.06f, 1.2f);
            NrK.Go(pop, 0.6f);

            endA = Ends("end_a"); endB = Ends("end_b");
            Apply(0f);
        }

        ParticleSystem Ends(string name)
        {
            var go = NrK.Root("staff_" + name, staff.position, Quaternion.identity);
            new NrP(go.transform, "flecks").Loop().Rate(70).Life(0.18f, 0.35f).Speed(0.5f, 2f).Size(0.04f, 0.09f)
                .Sphere(0.04f).Rot3D().Mesh(NrMat.Tint(MdTones.Black), NrMesh.Shard).SizeOver(NrCurves.Shrink)
                .Drag(0.3f, 0, 0);
            new NrP(go.transform, "sparks").Loop().Rate(26).Life(0.12f, 0.24f).Speed(1f, 3.5f).Size(0.025f, 0.045f)
                .Sphere(0.03f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f)).Color(MdTones.Ripple.core, MdTones.Ripple.body)
                .SizeOver(NrCurves.Shrink);
            // Outlives the morph by 0.6s so the last particles can finish.
            NrK.Go(go, seconds + 0.6f);
            // Update moves this system's root transform, so the returned system serves as a handle
            // that carries both emitters together.
            return go.GetComponentInChildren<ParticleSystem>();
        }

        void Apply(float k)
        {
            if (!staff) return;
            var s = scale0;
            // Floored at 0.02 so the staff never reaches zero scale; at k = 0 it is 2% long and
            // 1.5 times as thick across.
            float along = Mathf.Max(0.02f, k);
            float across = Mathf.Lerp(1.5f, 1f, k);                                  // girth shrinks as it lengthens
            for (int i = 0; i < 3; i++) s[i] = scale0[i] * (i == axis ? along : across);
            staff.localScale = s;
        }

        void Update()
        {
            if (done) return;
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / seconds);
            // Progress holds at 0 for the first 12%, then the rest is remapped to 0..1; for
            // example, p = 0.56 gives 0.44 / 0.88 = 0.5 as the input to Pop.
            float k = p < 0.12f ? 0 : MdK.Pop((p - 0.12f) / 0.88f, 1.06f);
            Apply(k);
            // The orb eases in over the first 10% of progress, then shrinks linearly and reaches
            // zero at p = 0.625, since 1 - 0.625 * 1.6 = 0.
            if (orb)
                orb.transform.localScale = Vector3.one * 0.34f * Mathf.Max(0.5f, staff ? staff.lossyScale.x : 1) * Mathf.Clamp01(1 - p * 1.6f)
                    * (p < 0.1f ? MdK.EaseOut(p / 0.1f) : 1);

            if (staff && MdFx.StaffLine(staff, out var a, out var b))
            {
                if (orb) orb.transform.position = staff.position;
                if (endA) endA.transform.root.position = a;
                if (endB) endB.transform.root.position = b;
            }

            // A destroyed staff also ends the morph, so the orb and this object do not linger.
            if (p >= 1f || !staff)
            {
                done = true;
                if (staff) staff.localScale = scale0;
                if (orb) Destroy(orb);
                if (staff && MdFx.StaffLine(staff, out var f0, out var f1))
                {
                    // The tip is whichever staff-line end lies farther from the staff's pivot.
                    var tip = (f0 - staff.position).sqrMagnitude > (f1 - staff.position).sqrMagnitude ? f0 : f1;
                    var pt = NrK.Root("staff_done", tip, Quaternion.identity);
                    var pur = new NrTone { core = MdTones.Purple.body, body = MdTones.Purple.body, dark = MdTones.Purple.dark, glow = 1.2f };
                    new NrP(pt.transform, "glint").Life(0.12f).Size(0.6f, 0.6f).Burst(1).Point().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 1.6f)).Color(MdTones.Purple.core);
                    MdK.Ripples(pt.transform, Vector3.zero, pur, 2, 0.15f, 0.9f, 0.22f, 0.06f, 1.2f);
                    NrK.Go(pt, 0.6f);
                }
                Destroy(gameObject);
            }
        }

        void OnDestroy()
        {
            if (!done && staff) staff.localScale = scale0;                            // never leave the staff min-scaled
            if (orb) Destroy(orb);
        }
    }
}
