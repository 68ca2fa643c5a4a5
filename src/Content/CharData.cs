/*
 * Plain data holders for characters: CharSpec holds a character's definition with defaults,
 * TwoHandInfo holds wrist, elbow and hand-bone values for two-hand holds, and CharData gathers one
 * costume's loaded meshes, materials and bind matrices alongside its spec, with string-keyed
 * lookups for parts, outlines, two-hand data and design poses.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Content
{
    /// <summary>Character definition: atlas PNG + per-part meshes.</summary>
    public class CharSpec
    {
        public string Key, Name;
        public int BaseId;
        public string Dir;
        public Color HairEmission = new Color(0.3f, 0.3f, 0.33f);
        public string Atlas;
        public string[] Parts;
        public string[] DefaultOn;
        public Color Outline = new Color(0.035f, 0.035f, 0.06f, 1f);
        public float OutlineWidth = 0.0055f;
        public string[] Unlit = { "eyes" };
        public HandPose RightIdle;  // base right-hand pose
        public float Scale = 1.05f;
    }

    /// <summary>Per-character two-hand hold data.</summary>
    public class TwoHandInfo
    {
        public Vector3 RightWrist;
        public Vector3 LeftWrist;
        public Vector3 RightElbow;
        public Vector3 LeftElbow;

        // right hand
        public Vector3 RightWristPos = new Vector3(-0.1076f, 0, 0);
        /// <summary>
        /// The default matches the length of the default RightWristPos, whose x is -0.1076.
        /// </summary>
        public float WristToBone = 0.1076f;
        public Quaternion HandBoneRot = Quaternion.identity;
        public Vector3 HandBonePos;

        // left hand
        public Vector3 LeftWristPos;
        public Vector3 LeftWristDir;
        public bool HasDesign;
    }

    /// <summary>Loaded character assets for one costume.</summary>
    public class CharData
    {
        public CharSpec Spec;
        /// <summary>
        /// Readonly fixes only the dictionary references; entries can still be added, replaced and
        /// removed.
        /// </summary>
        public readonly Dictionary<string, TwoHandInfo> TwoHands = new Dictionary<string, TwoHandInfo>();
        public readonly Dictionary<string, Dictionary<string, Matrix4x4>> DesignPoses = new Dictionary<string, Dictionary<string, Matrix4x4>>();
        public readonly Dictionary<string, Mesh> Parts = new Dictionary<string, Mesh>();
        public readonly Dictionary<string, Mesh> PartOutlines = new Dictionary<string, Mesh>();
        public Material Atlas, Hair, Outline, Eye;
        public Mesh Body, Lod1, Lod2, BodyOutline, Lod1Outline;
        public Matrix4x4[] Bind;
        /// <summary>
        /// Centered at the origin, so the default extents reach 1.2 sideways, 1.3 vertically and
        /// 0.6 in depth.
        /// </summary>
        public Bounds Bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(2.4f, 2.6f, 1.2f));
        /// <summary>
        /// Checks only the keys of Parts, so it says nothing about whether PartOutlines has a
        /// matching entry.
        /// </summary>
        public bool HasPart(string p) => Parts.ContainsKey(p);
    }
}
