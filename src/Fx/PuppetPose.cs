/*
 * Holds a puppet pose: hip position, Euler joint rotations, hand and foot targets, elbow and knee
 * vectors, and optional absolute hand rotations that have their own weights. Stand is a default
 * with every rotation and absolute weight at zero. Lerp blends two poses field by field.
 */
using System;
using UnityEngine;
using Unity.Entities;
using UnityEngine.Rendering;
using Math = System.Math;
using VAnim = NR.Anim;

namespace NR.Fx
{
    public struct PuppetPose
    {
        public Vector3 hip;
        // Rotations as Euler angles.
        public Vector3 hipRot, torsoRot, neckRot, headRot;
        public Vector3 lHand, rHand;
        public Vector3 lElbow, rElbow;
        public Vector3 lHandRot, rHandRot, lFootRot, rFootRot;
        public Vector3 lFoot, rFoot;
        public Vector3 lKnee, rKnee;
        /// <summary>
        /// Absolute hand rotations, used only when their weight is above zero.
        /// </summary>
        public Quaternion lHandAbs, rHandAbs;
        /// <summary>
        /// The absolute hand rotation counts only while this is above zero.
        /// </summary>
        public float lHandAbsW, rHandAbsW;           // 0 = not set

        public static PuppetPose Stand => new ()
        {
            hip = new Vector3(0f, 1.0757f, -0.047f),
            lHand = new Vector3(-0.3f, 0.93f, 0.02f), rHand = new Vector3(0.3f, 0.93f, 0.02f),
            lElbow = new Vector3(-1f, 0f, -0.6f), rElbow = new Vector3(1f, 0f, -0.6f),
            lFoot = new Vector3(-0.115f, 0.05f, -0.03f), rFoot = new Vector3(0.115f, 0.05f, -0.03f),
            lKnee = new Vector3(-0.1f, 0f, 1f), rKnee = new Vector3(0.1f, 0f, 1f),
        };

        public static PuppetPose Lerp(PuppetPose a, PuppetPose b, float t)
        {
            // Unclamped, so t outside 0..1 extrapolates the positions.
            Vector3 L(Vector3 x, Vector3 y) => Vector3.LerpUnclamped(x, y, t);
            // Each Euler axis takes the short way round: LerpAngle(350, 10, 0.5) gives 0, not 180.
            Vector3 E(Vector3 x, Vector3 y) => new Vector3(Mathf.LerpAngle(x.x, y.x, t), Mathf.LerpAngle(x.y, y.y, t), Mathf.LerpAngle(x.z, y.z, t));
            // A side whose weight is zero or below gives no rotation, so the other side's rotation
            // is used unchanged for any t. With a's weight 0, b's weight 1 and t 0.25, the result
            // is b's rotation with weight 0.25.
            Quaternion Q(Quaternion x, float wx, Quaternion y, float wy)
                => wx <= 0f ? y : wy <= 0f ? x : Quaternion.Slerp(x, y, t);
            return new PuppetPose
            {
                lHandAbs = Q(a.lHandAbs, a.lHandAbsW, b.lHandAbs, b.lHandAbsW),
                rHandAbs = Q(a.rHandAbs, a.rHandAbsW, b.rHandAbs, b.rHandAbsW),
                lHandAbsW = Mathf.LerpUnclamped(a.lHandAbsW, b.lHandAbsW, t),
                rHandAbsW = Mathf.LerpUnclamped(a.rHandAbsW, b.rHandAbsW, t),
                hip = L(a.hip, b.hip), hipRot = E(a.hipRot, b.hipRot),
                torsoRot = E(a.torsoRot, b.torsoRot), neckRot = E(a.neckRot, b.neckRot), headRot = E(a.headRot, b.headRot),
                lHand = L(a.lHand, b.lHand), rHand = L(a.rHand, b.rHand),
                lElbow = L(a.lElbow, b.lElbow), rElbow = L(a.rElbow, b.rElbow),
                lHandRot = E(a.lHandRot, b.lHandRot), rHandRot = E(a.rHandRot, b.rHandRot),
                lFoot = L(a.lFoot, b.lFoot), rFoot = L(a.rFoot, b.rFoot),
                lKnee = L(a.lKnee, b.lKnee), rKnee = L(a.rKnee, b.rKnee),
                lFootRot = E(a.lFootRot, b.lFootRot), rFootRot = E(a.rFootRot, b.rFootRot),
            };
        }
    }

}
