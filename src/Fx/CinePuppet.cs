/*
 * Builds a 16-bone transform rig from a character's bind matrices, skins the body, part and
 * outline meshes to it, and poses it by setting hip, torso and neck rotations and solving each arm
 * and leg with two-bone IK toward targets given in the puppet's local space. Create must be used
 * to make one, since Build fills the bones, rest positions and limb lengths that Apply, SignPose
 * and ApplyDesign read. When Design is set, Apply runs ApplyDesign last, so captured arm matrices
 * override the IK result. Silhouette and Flat swap renderer materials and keep the originals in
 * one shared map, which Silhouette(null) restores.
 */
using System.Collections.Generic;
using UnityEngine;
using NR.Content;
using static NR.Fx.FxUtil;

namespace NR.Fx
{
    /// <summary>
    /// A rigged figure posed as pure transform data: back -> head, front arm -> hand,
    /// per-limb IK, and a two-shell cartoon silhouette for designed effects.
    /// </summary>
    public class CinePuppet : MonoBehaviour
    {
        public CharData Data;
        public string Design;
        /// <summary>
        /// Indexed by the bone constants below; its 16 entries line up with Names and Parent.
        /// </summary>
        private readonly Transform[] b = new Transform[16];
        public Transform Bone(int i) => b[i];
        public Transform HeadBone => b[3];
        public Transform RightHandBone => b[9];
        public Transform LeftHandBone => b[6];
        public Transform TorsoBone => b[1];
        /// <summary>
        /// The offsets are in head-local space, so both points follow head rotation and the
        /// puppet's scale.
        /// </summary>
        public Vector3 FacePos => b[3].TransformPoint(new Vector3(0f, -0.05f, 0.0f));
        public Vector3 EyePos => b[3].TransformPoint(new Vector3(0f, -0.05f, 0.09f));
        public readonly PartSet Parts = new PartSet();
        public PuppetPose Current = PuppetPose.Stand;
        /// <summary>
        /// Each bone's bind-pose position in puppet-local space. It is used for limb lengths and as
        /// the origin when captured design matrices are mapped.
        /// </summary>
        private Vector3[] rest;
        private SkinnedMeshRenderer bodyR;
        /// <summary>
        /// Measured on the left limbs only and reused for the right side.
        /// </summary>
        private float upperArm, foreArm, thigh, shin;
        private readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// Holds each renderer's materials from the first time Silhouette or Flat touches it, so
        /// repeated calls never overwrite the real originals; cleared on restore.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> original = new Dictionary<Renderer, Material[]>();
        private static readonly string[] Names = {"M_Hip","M_Torso","M_Neck","M_Head","M_Arm_Left","M_Elbow_Left","M_Hand_Left",
            "M_Arm_Right","M_Elbow_Right","M_Hand_Right","M_Leg_Left","M_Knee_Left","M_Foot_Left","M_Leg_Right","M_Knee_Right","M_Foot_Right"};
        /// <summary>
        /// Parent index per bone, with -1 for the hip root; for example HandR 9 -&gt; ElbowR 8
        /// -&gt; ArmR 7 -&gt; Torso 1 -&gt; Hip 0.
        /// </summary>
        private static readonly int[] Parent = {-1,0,1,2,1,4,5,1,7,8,0,10,11,0,13,14};
        private const int Hip = 0, Torso = 1, Neck = 2, Head = 3, ArmL = 4, ElbowL = 5, HandL = 6,
            ArmR = 7, ElbowR = 8, HandR = 9, LegL = 10, KneeL = 11, FootL = 12, LegR = 13, KneeR = 14, FootR = 15;

        public static CinePuppet Create(CharData data, Material teamTrim = null)
        {
            // Returns null without creating any object when there is no data or no body mesh.
            if (data == null || !data.Body) return null;
            var o = new GameObject("JJK_Puppet_" + data.Spec.Key);
            var p = o.AddComponent<CinePuppet>();
            p.Build(data, teamTrim);
            return p;
        }

        private void Build(CharData data, Material teamTrim)
        {
            Data = data;
            transform.localScale = Vector3.one * data.Spec.Scale;
            rest = new Vector3[16];
            for (int i = 0; i < 16; i++)
            {
                // The translation of the inverse bind matrix gives the bone's rest position.
                rest[i] = data.Bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
                var t = new GameObject(Names[i]).transform;
                t.SetParent(transform, false);
                t.localPosition = rest[i]; t.localRotation = Quaternion.identity;
                b[i] = t;
            }
            // Bones are first placed flat at their rest positions. Reparenting with
            // worldPositionStays true then keeps them there while forming the hierarchy, whatever
            // the order.
            for (int i = 0; i < 16; i++) if (Parent[i] >= 0) b[i].SetParent(b[Parent[i]], true);
            upperArm = (rest[ElbowL] - rest[ArmL]).magnitude;
            foreArm = (rest[HandL] - rest[ElbowL]).magnitude;
            thigh = (rest[KneeL] - rest[LegL]).magnitude;
            shin = (rest[FootL] - rest[KneeL]).magnitude;
            // One fixed bounds box is shared by every mesh, and updateWhenOffscreen is set on each
            // renderer.
            var bounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(4f, 4f, 4f));

            var body = CharModel.MakeSmr(transform, "body", data.Body, data.Atlas, b, b[Hip], bounds, true);
            bodyR = body.GetComponent<SkinnedMeshRenderer>();
            // Three slots: atlas, the team trim if one is given or else the atlas again, then
            // hair.
            bodyR.sharedMaterials = new[] { data.Atlas, teamTrim ? teamTrim : data.Atlas, data.Hair };
            bodyR.updateWhenOffscreen = true;
            renderers.Add(bodyR);
            if (data.BodyOutline)
            {
                var o = CharModel.MakeSmr(transform, "JJK_Outline_body", data.BodyOutline, data.Outline, b, b[Hip], bounds, false);
                var orSmr = o.GetComponent<SkinnedMeshRenderer>();
                orSmr.updateWhenOffscreen = true;
                renderers.Add(orSmr);
            }
            foreach (var kv in data.Parts)
            {
                // Parts listed in Spec.Unlit get the Eye material and pass false as the last
                // MakeSmr argument; all other parts get the atlas and true.
                bool unlit = System.Array.IndexOf(data.Spec.Unlit, kv.Key) >= 0;
                var go = CharModel.MakeSmr(transform, "JJK_" + kv.Key, kv.Value, unlit ? data.Eye : data.Atlas, b, b[Hip], bounds, !unlit);
                var sr = go.GetComponent<SkinnedMeshRenderer>();
                sr.updateWhenOffscreen = true;
                renderers.Add(sr);
                if (data.PartOutlines.TryGetValue(kv.Key, out var om))
                {
                    // A part's outline shell is parented under that part's object, not under the
                    // puppet root.
                    var oo = CharModel.MakeSmr(go.transform, "JJK_Outline_" + kv.Key, om, data.Outline, b, b[Hip], bounds, false);
                    var s2 = oo.GetComponent<SkinnedMeshRenderer>();
                    s2.updateWhenOffscreen = true;
                    renderers.Add(s2);
                }
                Parts.Add(kv.Key, go);
            }
            Parts.Apply();
            SetLayer(gameObject);
            Apply(PuppetPose.Stand);
        }

        public void Place(Vector3 ground, Vector3 forward)
        {
            // Forward is flattened so the puppet stays upright; near-vertical or zero input falls
            // back to world forward.
            forward.y = 0f;
            transform.position = ground;
            transform.rotation = Quaternion.LookRotation(
                forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward, Vector3.up);
        }

        public void Apply(PuppetPose p)
        {
            Current = p;
            var t = transform;
            b[Hip].localPosition = p.hip;
            b[Hip].localRotation = Quaternion.Euler(p.hipRot);
            b[Torso].localRotation = Quaternion.Euler(p.torsoRot);
            // The head rotation is folded into the neck, and the Head bone is reset to identity.
            b[Neck].localRotation = Quaternion.Euler(p.neckRot) * Quaternion.Euler(p.headRot);
            b[Head].localRotation = Quaternion.identity;
            // TransformPoint applies the puppet's scale to the targets, so limb lengths are scaled
            // by lossyScale.x to match; this only holds for uniform scale.
            float s = t.lossyScale.x;
            SolveLimb(ArmL, ElbowL, HandL, t.TransformPoint(p.lHand), t.TransformDirection(p.lElbow),
                upperArm * s, foreArm * s, -1, true, p.lHandRot, p.lHandAbs, p.lHandAbsW);
            SolveLimb(ArmR, ElbowR, HandR, t.TransformPoint(p.rHand), t.TransformDirection(p.rElbow),
                upperArm * s, foreArm * s, 1, true, p.rHandRot, p.rHandAbs, p.rHandAbsW);
            // Legs pass zero absolute weight, so the foot uses only its Euler offset.
            SolveLimb(LegL, KneeL, FootL, t.TransformPoint(p.lFoot), t.TransformDirection(p.lKnee),
                thigh * s, shin * s, -1, false, p.lFootRot, Quaternion.identity, 0f);
            SolveLimb(LegR, KneeR, FootR, t.TransformPoint(p.rFoot), t.TransformDirection(p.rKnee),
                thigh * s, shin * s, 1, false, p.rFootRot, Quaternion.identity, 0f);
            if (!string.IsNullOrEmpty(Design)) ApplyDesign(Design);
        }

        private void SolveLimb(int u, int m, int e, Vector3 target, Vector3 hint, float la, float lb,
            int side, bool arm, Vector3 endEuler, Quaternion abs, float absW)
        {
            var root = b[u].position;
            var to = target - root;
            // Distance is kept strictly inside |la-lb|..la+lb so the triangle never degenerates.
            // With la=0.3 and lb=0.25, a target 0.7 away is solved at 0.549, and the limb stops
            // short of it.
            float dist = Mathf.Clamp(to.magnitude, Mathf.Abs(la - lb) + 0.001f, la + lb - 0.001f);
            var dir = to.sqrMagnitude > 1e-8f ? to.normalized : Vector3.down;
            // Law of cosines at the root. With la=0.3, lb=0.25 and dist=0.4,
            // cos=(0.09+0.16-0.0625)/0.24=0.781 and height=0.624, so the joint lies 0.234 along
            // dir and 0.187 along the pole.
            float cos = Mathf.Clamp((la * la + dist * dist - lb * lb) / (2f * la * dist), -1f, 1f);
            float height = Mathf.Sqrt(1f - cos * cos);
            // The hint's component along the reach is removed, so the joint bends toward the hint.
            // A hint parallel to the reach falls back to a pole built from the puppet's right
            // axis.
            var pole = hint - dir * Vector3.Dot(hint, dir);
            if (pole.sqrMagnitude < 1e-6f) pole = Vector3.Cross(dir, transform.right);
            pole.Normalize();
            var joint = root + dir * (la * cos) + pole * (la * height);
            var end = root + dir * dist;
            b[u].rotation = Aim(joint - root, pole, side, arm);
            b[m].rotation = Aim(end - joint, pole, side, arm);
            // A hand's rotation is relative to the forearm; a foot's rotation is relative to the
            // puppet root, so it ignores the knee bend.
            var endRot = arm ? b[m].rotation * Quaternion.Euler(endEuler)
                             : transform.rotation * Quaternion.Euler(endEuler);
            // Blends toward an absolute rotation in puppet space; weights above 1 are clamped to
            // full.
            b[e].rotation = absW > 0.001f ? Quaternion.Slerp(endRot, transform.rotation * abs, Mathf.Clamp01(absW)) : endRot;
        }

        /// <summary>
        /// For arms the segment becomes the bone's local right axis, flipped on the left side, and
        /// up is perpendicular to both segment and bend normal. For legs the bone's local up points
        /// back up the segment, and forward is the bend normal with its along-segment part removed.
        /// </summary>
        private Quaternion Aim(Vector3 dir, Vector3 bendNormal, int side, bool arm)
        {
            dir.Normalize();
            Vector3 up, fwd, right;
            if (arm)
            {
                right = side < 0 ? -dir : dir;
                fwd = bendNormal - dir * Vector3.Dot(bendNormal, dir);
                fwd = Vector3.Cross(-fwd.normalized, right);
                up = fwd.normalized;
                return Quaternion.LookRotation(Vector3.Cross(right, up), up);
            }
            fwd = -dir;
            right = bendNormal - dir * Vector3.Dot(bendNormal, dir);
            up = right.normalized;
            right = Vector3.Cross(fwd, up);
            up = Vector3.Cross(right.normalized, fwd);
            return Quaternion.LookRotation(up, fwd);
        }

        /// <summary>Overrides the arm bones with the captured design pose: each captured
        /// matrix is mapped from rest space through the current torso to world space and
        /// sets the bone's position and rotation.</summary>
        public bool ApplyDesign(string pose)
        {
            // With no data or an unknown pose name, returns false and leaves the bones untouched.
            if (Data == null || !Data.DesignPoses.TryGetValue(pose, out var m)) return false;
            var torso = b[Torso];
            // Maps rest-space points to world through the current torso: subtract the torso rest
            // position, then apply the torso's transform.
            var space = torso.localToWorldMatrix * Matrix4x4.Translate(-rest[Torso]);
            int[] limbs = { ArmR, ElbowR, HandR, ArmL, ElbowL, HandL };
            foreach (int i in limbs)
            {
                // A bone missing from the capture keeps its IK result.
                if (!m.TryGetValue(Names[i], out var mat)) continue;
                // The chain is rest translation, then the captured matrix, then torso space.
                var w = space * mat * Matrix4x4.Translate(rest[i]);
                b[i].position = w.MultiplyPoint3x4(Vector3.zero);
                // Rotation is rebuilt from the transformed forward and up axes, so any scale in
                // the matrix is dropped.
                b[i].rotation = Quaternion.LookRotation(w.MultiplyVector(Vector3.forward), w.MultiplyVector(Vector3.up));
            }
            return true;
        }

        /// <summary>Rewrites a signature move's hand/elbow targets from the captured pose so
        /// the body does the move; poses without captured data get a default two-handed
        /// placement in front of the chest.</summary>
        public PuppetPose SignPose(PuppetPose from, string pose)
        {
            var p = from;
            // All four hand and elbow matrices must exist; otherwise the fallback branch runs.
            if (Data != null && Data.DesignPoses.TryGetValue(pose, out var m)
                && m.TryGetValue(Names[HandR], out var hr) && m.TryGetValue(Names[HandL], out var hl)
                && m.TryGetValue(Names[ElbowR], out var er) && m.TryGetValue(Names[ElbowL], out var el))
            {
                // Hand targets come from each captured matrix applied to the hand's rest position.
                // Elbow hints are taken relative to the shoulder's rest position.
                p.rHand = hr.MultiplyPoint3x4(rest[HandR]);
                p.lHand = hl.MultiplyPoint3x4(rest[HandL]);
                p.rElbow = er.MultiplyPoint3x4(rest[ElbowR]) - rest[ArmR];
                p.lElbow = el.MultiplyPoint3x4(rest[ElbowL]) - rest[ArmL];
                p.rHandAbs = Quaternion.LookRotation(hr.MultiplyVector(Vector3.forward), hr.MultiplyVector(Vector3.up));
                // Full weight makes SolveLimb use the captured hand rotation outright.
                p.rHandAbsW = 1f;
                p.lHandAbs = Quaternion.LookRotation(hl.MultiplyVector(Vector3.forward), hl.MultiplyVector(Vector3.up));
                p.lHandAbsW = 1f;
            }
            else
            {
                // The fallback puts the hands 0.17 apart, with elbow hints pointing outward and
                // down. The hand rotation weights carry over unchanged from the input pose.
                p.rHand = new Vector3(0.085f, 1.50f, 0.34f);
                p.lHand = new Vector3(-0.085f, 1.50f, 0.34f);
                p.rElbow = new Vector3(1.00f, -1.00f, -0.1f);
                p.lElbow = new Vector3(-1.00f, -1.00f, -0.1f);
            }
            return p;
        }

        /// <summary>Cel silhouette over the finished body: fill paints every mesh flat, outline the inverted-hull shell.</summary>
        public void Silhouette(Color? fill, Color? outline = null)
        {
            if (fill == null)
            {
                // Renderers that have been destroyed are skipped; the map is then cleared so the
                // next call captures afresh. Flat(false) uses this same path.
                foreach (var kv in original) if (kv.Key) kv.Key.sharedMaterials = kv.Value;
                original.Clear();
                return;
            }
            // Fresh materials are created on every call.
            var fm = FxMat.Unlit(fill.Value, -1);
            var om = FxMat.Unlit(outline ?? fill.Value, -1);
            foreach (var r in renderers)
            {
                if (!r) continue;
                if (!original.ContainsKey(r)) original[r] = r.sharedMaterials;
                // Outline shells are recognised by the name prefix given in Build.
                bool shell = r.name.StartsWith("JJK_Outline");
                var mats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++) mats[i] = shell ? om : fm;
                r.sharedMaterials = mats;
            }
        }

        /// <summary>Flat look over the captured mesh: every non-outline mesh draws the atlas
        /// with a <see cref="FxMat.UnlitTex"/> tinted by the given color; eye materials are
        /// kept; with on == false the captured materials are restored.</summary>
        public void Flat(bool on, Color? tint = null)
        {
            if (!on) { Silhouette(null); return; }
            // Reads Data.Spec.Atlas, so Data must be set.
            var fill = FxMat.UnlitTex(Data.Spec.Atlas, tint ?? Color.white, 2000);
            foreach (var r in renderers)
            {
                if (!r || r.name.StartsWith("JJK_Outline")) continue;
                if (!original.ContainsKey(r)) original[r] = r.sharedMaterials;
                var mats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = r.sharedMaterials[i] == Data.Eye ? Data.Eye : fill;
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Toggles only visibility of every tracked renderer that still exists; materials are
        /// untouched.
        /// </summary>
        public void Show(bool on) { foreach (var r in renderers) if (r) r.enabled = on; }
    }
}
