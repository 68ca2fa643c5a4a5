using Landfall.TABS;
using UnityEngine;

namespace NR.Hero;

/// <summary>Stylized jiggle for chained joints the rig doesn't animate: hair, tails,
/// cape ends, skirts.
/// Runs in LateUpdate after the Animator has written the pose, resets the chained
/// joints to their rest pose, then nudges them. Parent-target spring with inertia,
/// a little gravity, and a distance push away from the head / torso / hip so tails
/// do not clip into the body.</summary>
[DefaultExecutionOrder(25000)]
public class SpringChains : MonoBehaviour
{
    public Transform[] joints = new Transform[0];
    /// <summary>joints[i]'s parent index inside the array, or -1.</summary>
    public int[] parent = new int[0];
    public float stiffness = 6f, damping = 0.86f, gravity = 3f;
    /// <summary>Head anchor; loose joints are pushed out of a sphere around it.</summary>
    public Transform neck;
    Vector3 lastRoot;

    Vector3[] restPos, p, prev;
    Quaternion[] restRot;
    int[] child;
    bool init;
    Transform torso, hip;
    Renderer rend;

    /// <summary>
    /// Re-enabling forces a fresh rest pose capture, so particles left over from before do not snap
    /// the chain.
    /// </summary>
    void OnEnable() { init = false; }
    void Init()
    {
        int n = joints.Length;
        restPos = new Vector3[n]; restRot = new Quaternion[n];
        p = new Vector3[n]; prev = new Vector3[n];
        child = new int[n];
        for (int i = 0; i < n; i++) child[i] = -1;
        for (int i = 0; i < n; i++)
        {
            if (!joints[i]) continue;
            restPos[i] = joints[i].localPosition;
            restRot[i] = joints[i].localRotation;
            // Only the first child listed for a parent drives its rotation; other branches just
            // follow.
            if (parent[i] >= 0 && child[parent[i]] < 0) child[parent[i]] = i;
        }
        var u = GetComponentInParent<Landfall.TABS.Unit>();
        var body = u ? u.transform : transform.parent;
        // Assumes a M_Torso and M_Hip bone somewhere under the body; either may be missing, and
        // then that push is skipped.
        torso = body.FindChildRecursive("M_Torso");
        hip = body.FindChildRecursive("M_Hip");
        rend = GetComponent<Renderer>();
        ResetParticles();
        init = true;
    }
    void ResetParticles()
    {
        for (int i = 0; i < joints.Length; i++)
            if (joints[i]) { p[i] = joints[i].position; prev[i] = p[i]; }
        lastRoot = joints.Length > 0 && joints[0] ? joints[0].position : transform.position;
    }

    static void Push(ref Vector3 x, Vector3 c, float r)
    {
        var d = x - c; float m2 = d.sqrMagnitude;
        if (m2 < r * r && m2 > 1e-8f) x = c + d * (r / Mathf.Sqrt(m2));
    }

    void LateUpdate()
    {
        // Joint 0 is used as the chain root, so an empty array would break the code below.
        if (joints.Length == 0) return;
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        if (!init) Init();
        // not visible, nothing to animate
        if (rend && !rend.isVisible) return;
        // Capped at 1/30 s so a hitch frame cannot fling the chain.
        dt = Mathf.Min(dt, 1f / 30f);

        int n = joints.Length;
        // Restore the rest pose before reading positions, so the FromToRotation below does not
        // pile up from frame to frame.
        for (int i = 0; i < n; i++)
            if (joints[i]) { joints[i].localPosition = restPos[i]; joints[i].localRotation = restRot[i]; }

        Vector3 root = joints[0] ? joints[0].position : transform.position;
        // A move of more than about 1.22 m in one frame is treated as a teleport, so the chain
        // does not whip across.
        if ((root - lastRoot).sqrMagnitude > 1.5f) ResetParticles();   // teleport
        lastRoot = root;

        // head / torso / hip centres to push loose joints away from, carried along with the
        // animated pose. Computed after the rest restore.
        float s = neck ? neck.lossyScale.x : 1f;
        var headC = neck ? neck.position + neck.rotation * new Vector3(0f, 0.19f, -0.010f) * s : root;
        float headR = 0.118f * s;
        var torsoC = torso ? torso.position + torso.rotation * new Vector3(0f, 0.05f, -0.005f) * s : Vector3.zero;
        var hipC = hip ? hip.position + hip.rotation * new Vector3(0f, 0.06f, 0f) * s : Vector3.zero;
        float bodyR = 0.108f * s;

        // frame-rate independent lerp weights
        float damp = Mathf.Pow(damping, dt * 60f);
        // At stiffness 6 and 1/60 s, blend is about 0.095 of the way to the target each frame.
        float blend = 1f - Mathf.Exp(-stiffness * dt);
        Vector3 down = Vector3.down * gravity * dt * dt;

        // Parents must come before their children in the array, so p[parent] is already this
        // frame's value.
        for (int i = 0; i < n; i++)
        {
            if (!joints[i]) continue;
            int p_ = parent[i];
            // Root joints are pinned to the animated pose.
            if (p_ < 0 || !joints[p_]) { p[i] = joints[i].position; prev[i] = p[i]; continue; }
            Vector3 offset = joints[i].position - joints[p_].position;
            Vector3 target = p[p_] + offset;                 // where the animated pose says it is
            Vector3 vel = (p[i] - prev[i]) * damp;           // inertia
            prev[i] = p[i];
            Vector3 x = p[i] + vel + down;
            x = Vector3.Lerp(x, target, blend);
            Push(ref x, headC, headR);
            if (torso) Push(ref x, torsoC, bodyR);
            if (hip) Push(ref x, hipC, bodyR);
            // keep the rest length so joints stay joined
            Vector3 dir = x - p[p_];
            float len = offset.magnitude;
            p[i] = dir.sqrMagnitude > 1e-10f ? p[p_] + dir * (len / dir.magnitude) : target;
        }

        // rotate each joint toward its child's particle so the chain follows the particles
        for (int i = 0; i < n; i++)
        {
            int c_ = child[i];
            if (c_ < 0 || !joints[i] || !joints[c_]) continue;
            Vector3 curr = joints[c_].position - joints[i].position;
            Vector3 goal = p[c_] - joints[i].position;
            if (curr.sqrMagnitude < 1e-10f || goal.sqrMagnitude < 1e-10f) continue;
            joints[i].rotation = Quaternion.FromToRotation(curr, goal) * joints[i].rotation;
        }
    }
}
