using UnityEngine;

namespace NR.Hero;

/// <summary>The contact of a game clip's own strike: the first hit/impact event,
/// the engine's limb tag on it, and where that limb's tip is at that
/// instant under the clip's keyframes and the rig's rest pose. One cheap FK pass
/// per (rig, clip), cached.</summary>
public sealed class StrikeContact
{
    public NR.Anim.AnimClip Clip;
    public NR.Anim.AnimClip.Event Event;
    public float T;                      // event time, s
    public int Upper = -1, Mid = -1, End = -1;
    /// <summary>Hinge axis of the limb in its middle bone's frame.</summary>
    public Vector3 Hinge = Vector3.right;
    /// <summary>The other arm, when its wrist lies close to the strike path.</summary>
    public int Upper2 = -1, Mid2 = -1, End2 = -1;
    public Vector3 Hinge2 = Vector3.right;
    /// <summary>offset from the limb tip to the contact, in the tip's own frame</summary>
    public Vector3 Local;
    /// <summary>Contact point and clip root at that instant.</summary>
    public Vector3 Start, Root;
    public bool Ground;                  // impact close to the ground
    /// <summary>metres to bring forward so the limb is on its mark</summary>
    public float Off;
    public float Flat => new Vector2(Start.x, Start.z).magnitude;
    public float Height => Start.y;
    public bool HasLimb => End >= 0 && Upper >= 0;
    public const float Fist = 0.06f;

    /// <summary>
    /// Rig hierarchy for the 16-bone layout listed with Limb; each parent index is lower than its
    /// child, which Fk depends on.
    /// </summary>
    static readonly int[] Parent =
        { -1, 0, 1, 2, 1, 4, 5, 1, 7, 8, 0, 10, 11, 0, 13, 14 };
    static readonly System.Collections.Generic.Dictionary<string, StrikeContact> cache
        = new System.Collections.Generic.Dictionary<string, StrikeContact>();
    /// <summary>
    /// Shared scratch arrays for Fk; they are not reentrant, and each Fk call overwrites them.
    /// </summary>
    static readonly Vector3[] fkPos = new Vector3[16];
    static readonly Quaternion[] fkRot = new Quaternion[16];

    public static StrikeContact Of(HeroAvatar a, string clip)
    {
        if (!a || a.Plain || a.Player == null || string.IsNullOrEmpty(clip)) return null;
        // Cached per rig pack and clip; a null result is cached as well, so missing clips are not
        // looked up again.
        string k = (a.Pack != null ? a.Pack.Key : "") + "|" + clip;
        if (cache.TryGetValue(k, out var c)) return c;
        var ac = NR.Anim.AnimClip.Get(clip);
        c = ac != null ? Build(a, ac) : null;
        cache[k] = c;
        return c;
    }

    static StrikeContact Build(HeroAvatar a, NR.Anim.AnimClip c)
    {
        // first hit/impact/shot/fire of the authored timeline; shots and fires give no contact
        NR.Anim.AnimClip.Event ev = default; bool got = false;
        foreach (var e in c.Events)
            if (e.name == "hit" || e.name == "impact" || e.name == "shot" || e.name == "fire")
            { ev = e; got = true; break; }
        // Shot and fire events, or events with no contact point, give no contact.
        if (!got || !ev.hasAt || ev.name == "shot" || ev.name == "fire") return null;

        var x = new StrikeContact { Clip = c, Event = ev, T = ev.t };
        var root = c.SampleRoot(ev.t);
        x.Root = root;
        // Root holds x, z position in x and y, and yaw in z; the contact is rotated by yaw and put
        // on the ground plane.
        x.Start = new Vector3(root.x, 0f, root.y) * 1f
                  + Quaternion.Euler(0, root.z, 0) * ev.at;
        // Only an impact below 0.3 m counts as a ground hit.
        x.Ground = ev.name == "impact" && ev.at.y < 0.3f;
        Limb(ev.limb, out x.Upper, out x.Mid, out x.End);
        // When the tag names no limb, only the position data is returned.
        if (!x.HasLimb) return x;

        Fk(a, c, ev.t);
        Vector3 tip = fkPos[x.End];
        var want = ev.at - tip;                       // target − current tip
        // A tip more than 8 cm from the mark stores the gap in the tip's frame. Hands within 8 cm
        // get a point one fist length (6 cm) past the wrist along the forearm.
        if (ev.hasSphere) { x.Local = ev.sphere; x.Off = 0.15f; }
        else if (want.magnitude > 0.08f) x.Local = Quaternion.Inverse(fkRot[x.End]) * want;
        else if (x.Mid >= 0 && (x.End == 6 || x.End == 9))
            x.Local = Quaternion.Inverse(fkRot[x.End]) * (tip - fkPos[x.Mid]).normalized * Fist;

        x.Hinge = HingeOf(a, c, x.Upper, x.Mid, x.End);
        // On a large hand displacement, also take the other arm when its wrist lies
        // near the path from the tip to the contact.
        if (want.magnitude > 0.08f && (x.End == 6 || x.End == 9))
        {
            // HingeOf re-ran Fk across all frames, so the pose is rebuilt at the event time before
            // the other wrist is read.
            Fk(a, c, ev.t);
            bool right = x.End == 9;
            int u2 = right ? 4 : 7, m2 = right ? 5 : 8, e2 = right ? 6 : 9;
            // The other wrist must be within 16 cm of the tip-to-contact path.
            if (DistToSegment(fkPos[e2], tip, ev.at) < 0.16f)
            {
                x.Upper2 = u2; x.Mid2 = m2; x.End2 = e2;
                x.Hinge2 = HingeOf(a, c, u2, m2, e2);
            }
        }
        return x;
    }

    static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0;
        return (p - (a + ab * t)).magnitude;
    }

    /// <summary>Bone indices for a limb tag: 0 spine · 1 chest · 2 neck · 3 head · 4-6 L arm
    /// · 7-9 R arm · 10-12 L leg · 13-15 R leg.</summary>
    static void Limb(string limb, out int up, out int mid, out int end)
    {
        up = mid = end = -1;
        switch (limb)
        {
            case "RHand": (up, mid, end) = (7, 8, 9); break;
            case "LHand": (up, mid, end) = (4, 5, 6); break;
            case "RFoot": (up, mid, end) = (13, 14, 15); break;
            case "LFoot": (up, mid, end) = (10, 11, 12); break;
            // Knee and elbow tags have no middle bone, so the hinge stays at its default.
            case "RKnee": (up, mid, end) = (13, -1, 14); break;
            case "LKnee": (up, mid, end) = (10, -1, 11); break;
            case "RElbow": (up, mid, end) = (7, -1, 8); break;
            case "LElbow": (up, mid, end) = (4, -1, 5); break;
        }
    }

    static void Fk(HeroAvatar a, NR.Anim.AnimClip c, float t)
    {
        for (int b = 0; b < 16; b++)
        {
            var r = c.SampleRot(b, t);
            int p = Parent[b];
            // The root bone takes the sampled hip plus the player's offset; other bones use the
            // rest local positions, or zero when a bone is missing.
            if (p < 0) { fkRot[b] = r; fkPos[b] = c.SampleHip(t) + a.Player.HipOffset; }
            else
            {
                fkRot[b] = fkRot[p] * r;
                fkPos[b] = fkPos[p] + fkRot[p] * (a.B[b] ? a.B[b].localPosition : Vector3.zero);
            }
        }
    }

    /// <summary>Unit axis in the middle bone the limb folds around, measured over the
    /// clip: the normal of the thinnest angle it ever makes, in that bone's coordinates.</summary>
    static Vector3 HingeOf(HeroAvatar a, NR.Anim.AnimClip c, int up, int mid, int end)
    {
        if (mid < 0) return Vector3.right;
        // Starting at 179° leaves out nearly straight frames; a limb that never bends keeps
        // Vector3.right.
        float best = 179f; Vector3 hinge = Vector3.right;
        for (int f = 0; f < c.Frames; f++)
        {
            Fk(a, c, f / c.Fps);
            var u = fkPos[up] - fkPos[mid]; var v = fkPos[end] - fkPos[mid];
            var n = Vector3.Cross(u, v);
            float ang = Vector3.Angle(u, v);
            // A near-zero cross product means the bones are collinear, so no axis is taken from
            // that frame.
            if (ang < best && n.sqrMagnitude > 1e-8f)
            {
                best = ang;
                hinge = Quaternion.Inverse(fkRot[mid]) * n.normalized;
            }
        }
        return hinge;
    }
}
