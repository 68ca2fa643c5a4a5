/*
 * Parses baked character animation from JSON and samples it over time. Get loads a clip through
 * Parse on a cache miss. Parse builds the per-bone rotation tracks, the hip and root position
 * tracks, a time-sorted event list and an optional carry curve. It also takes a per-clip speed
 * from a shared index that is read on first use. SampleRot, SampleHip and SampleRoot all go
 * through Frame, which turns a time in seconds into two neighbouring frames and a blend factor,
 * wrapping the time for looping clips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace NR.Anim
{
    // One baked animation: per bone a rotation for every frame, plus the hips'
    // position and the root's travel. Clips are read from anim/<name>.json and
    // cached by name.
    public class AnimClip
    {
        public string Name;
        public int Frames;
        public bool Loop;
        public float Fps = 30f;
        // One array per bone, in BoneNames order, one rotation per frame. The file
        // stores x,y,z,w; each is normalised on load.
        public Quaternion[][] Rot;
        public Vector3[] Hip, Root;
        public readonly List<Event> Events = new List<Event>();
        public float Speed;
        public bool HasRootMotion;

        static Dictionary<string, float> speeds;

        public static readonly string[] BoneNames =
        {
            "M_Hip","M_Torso","M_Neck","M_Head",
            "M_Arm_Left","M_Elbow_Left","M_Hand_Left",
            "M_Arm_Right","M_Elbow_Right","M_Hand_Right",
            "M_Leg_Left","M_Knee_Left","M_Foot_Left",
            "M_Leg_Right","M_Knee_Right","M_Foot_Right",
        };

        /// <summary>
        /// Time from the first frame to the last: 31 frames at 30 fps give 1 second. A single frame
        /// gives 0.
        /// </summary>
        public float Length => Frames > 1 ? (Frames - 1) / Fps : 0f;

        /// Per-frame carry weights, taken from the clip's "carry" event.
        public float[] Carry;

        /// The carry weight at a given time, between frames interpolated.
        public float CarryAt(float time)
        {
            if (Carry == null || Carry.Length == 0) return 0f;
            // Time in frames, clamped to the last index: 0.5 s at 30 fps is frame 15.
            float f = Mathf.Clamp(time * Fps, 0f, Carry.Length - 1);
            // a is capped at Length-2 so that a+1 stays in range. At the last frame a is Length-2
            // and the blend is 1, which yields the last weight. With a single weight, a becomes -1
            // and the first weight is returned.
            int a = Mathf.Min((int)f, Carry.Length - 2);
            return a < 0 ? Carry[0] : Mathf.Lerp(Carry[a], Carry[a + 1], f - a);
        }

        /// The first contact event: the first one named hit, impact, shot or fire.
        public Event? Strike
        {
            get
            {
                // Parse leaves Events sorted by time, so this finds the earliest matching event.
                foreach (Event e in Events)
                    if (e.name == "hit" || e.name == "impact" || e.name == "shot" || e.name == "fire")
                        return e;
                return null;
            }
        }

        /// Per-clip speed from anim/index.json, read once.
        static float SpeedOf(string name)
        {
            // The table is built only once. A missing or broken index leaves it empty, and the
            // file is not read again.
            if (speeds == null)
            {
                speeds = new Dictionary<string, float>();
                try
                {
                    string p = Folder + "/index.json";
                    if (JAssets.Has(p))
                    {
                        // Expects a clips object that maps each clip name to an entry with a speed
                        // field; a missing speed reads as 0.
                        var idx = MiniJson.Obj(MiniJson.Get(MiniJson.Parse(File.ReadAllText(JAssets.PathOf(p))), "clips"));
                        if (idx != null) foreach (var kv in idx)
                            speeds[kv.Key] = MiniJson.F(MiniJson.Get(kv.Value, "speed"), 0f);
                    }
                }
                catch (Exception e) { NRPlugin.Log.LogWarning("anim index: " + e.Message); }
            }
            // A clip absent from the index has speed 0.
            return speeds.TryGetValue(name, out float v) ? v : 0f;
        }

        static readonly Dictionary<string, AnimClip> cache = new Dictionary<string, AnimClip>();
        public static string Folder = "anim";

        public static AnimClip Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Both loaded clips and failures are cached, so a missing or broken file is looked up
            // only once and afterwards returns null.
            if (cache.TryGetValue(name, out AnimClip c)) return c;
            c = null;
            string p = Folder + "/" + name + ".json";
            if (JAssets.Has(p))
            {
                try { c = Parse(File.ReadAllText(JAssets.PathOf(p)), name); }
                catch (Exception e) { NRPlugin.Log.LogWarning("Clip " + name + ": " + e.Message); }
            }
            cache[name] = c;
            return c;
        }
        /// <summary>
        /// Loads the clip through Get as a side effect.
        /// </summary>
        public static bool Has(string name) => Get(name) != null;

        static AnimClip Parse(string json, string fallbackName)
        {
            var root = MiniJson.Obj(MiniJson.Parse(json));
            // The name inside the file wins for Name, but the cache key and the speed lookup still
            // use the requested name.
            var clip = new AnimClip { Name = MiniJson.Get(root, "name") as string ?? fallbackName };
            clip.Fps = MiniJson.F(MiniJson.Get(root, "fps"), 30f);
            // Only a JSON boolean true makes the clip loop.
            clip.Loop = (MiniJson.Get(root, "loop") is bool b) && b;

            var rot = MiniJson.Obj(MiniJson.Get(root, "rot"));
            // The frame count is the larger of the declared frames and the longest bone track.
            // Shorter tracks repeat their last entry below.
            int frames = (int)MiniJson.F(MiniJson.Get(root, "frames"), 0);
            clip.Rot = new Quaternion[BoneNames.Length][];
            for (int i = 0; i < BoneNames.Length; i++)
            {
                var arr = rot != null ? MiniJson.Arr(MiniJson.Get(rot, BoneNames[i])) : null;
                if (arr != null) frames = Math.Max(frames, arr.Count);
            }
            // A clip with no declared frames and no rotation data is rejected; Get caches that
            // failure as null.
            if (frames <= 0) throw new Exception("no frames");
            clip.Frames = frames;

            for (int i = 0; i < BoneNames.Length; i++)
            {
                var qs = new Quaternion[frames];
                var arr = rot != null ? MiniJson.Arr(MiniJson.Get(rot, BoneNames[i])) : null;
                for (int f = 0; f < frames; f++)
                {
                    qs[f] = Quaternion.identity;
                    // A missing bone stays at identity, a frame past the end of a track reuses the
                    // track's last sample, and an entry with fewer than four numbers stays at
                    // identity.
                    if (arr != null && arr.Count > 0 && MiniJson.Floats(arr[Math.Min(f, arr.Count - 1)], out float[] v) && v.Length >= 4)
                    {
                        var q = new Quaternion(v[0], v[1], v[2], v[3]);
                        // Normalised by hand; a near-zero quaternion becomes identity rather than
                        // being divided by almost nothing.
                        float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
                        qs[f] = m > 1e-6f
                            ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m)
                            : Quaternion.identity;
                    }
                }
                clip.Rot[i] = qs;
            }

            // A missing hip track fills every frame with a fixed default position; the root
            // defaults to the origin.
            clip.Hip = ReadVecs(MiniJson.Arr(MiniJson.Get(root, "hip")), frames, new Vector3(0f, 1.0757f, -0.047f));
            clip.Root = ReadVecs(MiniJson.Arr(MiniJson.Get(root, "root")), frames, Vector3.zero);
            // Only a clip that doesn't loop can have root motion: it has it once the
            // root moves away from where frame 0 put it.
            if (!clip.Loop)
                for (int f = 1; f < frames && !clip.HasRootMotion; f++)
                {
                    var dr = clip.Root[f] - clip.Root[0];
                    // Drift in x/y of more than 0.01 units (squared 1e-4), or a z change of more
                    // than 0.5, counts as motion. For example, a root going from (0,0,0) to
                    // (0.02,0,0.1) gives a squared drift of 0.0004, so the clip has root motion.
                    clip.HasRootMotion = new Vector2(dr.x, dr.y).sqrMagnitude > 1e-4f || Mathf.Abs(dr.z) > 0.5f;
                }
            // Looked up by the requested name, not by the name inside the file.
            clip.Speed = SpeedOf(fallbackName);

            var evs = MiniJson.Arr(MiniJson.Get(root, "events"));
            if (evs != null) foreach (var o in evs)
            {
                // A carry event's h array becomes the per-frame carry weights, and the event is
                // still added to Events below. If there are several carry events, the last one
                // wins.
                if ((MiniJson.Get(o, "name") as string) == "carry" && MiniJson.Floats(MiniJson.Get(o, "h"), out float[] ch)) clip.Carry = ch;
                // A frame number, read from f or frame, is turned into seconds with the clip's
                // fps: frame 15 at 30 fps is 0.5 s. Without a frame number, t is used, falling
                // back to 0.
                float f = MiniJson.F(MiniJson.Get(o, "f") ?? MiniJson.Get(o, "frame"), -1f);
                float t = f >= 0f ? f / clip.Fps : MiniJson.F(MiniJson.Get(o, "t"), 0f);
                bool hasAt = MiniJson.Vec3(MiniJson.Get(o, "at"), out Vector3 at);
                bool hasSphere = MiniJson.Vec3(MiniJson.Get(MiniJson.Get(o, "sphere"), "offset"), out Vector3 sph);
                // state keeps the text form of whatever JSON value it has. power defaults to 1.
                clip.Events.Add(new Event
                {
                    t = t,
                    name = MiniJson.Get(o, "name") as string ?? "",
                    limb = MiniJson.Get(o, "limb") as string,
                    side = MiniJson.Get(o, "side") as string,
                    pose = MiniJson.Get(o, "pose") as string,
                    react = MiniJson.Get(o, "react") as string,
                    prop = MiniJson.Get(o, "prop") as string,
                    state = MiniJson.Get(o, "state")?.ToString(),
                    power = MiniJson.F(MiniJson.Get(o, "power"), 1f),
                    at = at, hasAt = hasAt,
                    sphere = sph, hasSphere = hasSphere,
                });
            }
            // OrderBy is stable, so events at the same time keep their file order.
            var sorted = clip.Events.OrderBy(ev => ev.t).ToList();
            clip.Events.Clear();
            clip.Events.AddRange(sorted);
            return clip;
        }

        /// <summary>
        /// Same rules as rotations: a short array repeats its last entry, and a missing entry, or
        /// one with fewer than three numbers, takes the default.
        /// </summary>
        static Vector3[] ReadVecs(List<object> arr, int frames, Vector3 def)
        {
            var o = new Vector3[frames];
            for (int f = 0; f < frames; f++)
            {
                o[f] = def;
                if (arr != null && arr.Count > 0 && MiniJson.Floats(arr[Math.Min(f, arr.Count - 1)], out float[] v) && v.Length >= 3)
                    o[f] = new Vector3(v[0], v[1], v[2]);
            }
            return o;
        }

        /// <summary>
        /// t is in seconds. hasAt and hasSphere record whether the file supplied those vectors.
        /// </summary>
        public struct Event
        {
            public float t;
            public string name, limb, side, pose, react, prop, state;
            public float power;
            public Vector3 at; public bool hasAt;
            public Vector3 sphere; public bool hasSphere;   // the sphere's offset
        }

        /// <summary>
        /// Looping clips wrap over Frames-1 frames, so the last frame and frame 0 share a time.
        /// With 31 frames at 30 fps, t=1.25 s gives f=37.5, which wraps to 7.5: a=7, b=8, u=0.5. A
        /// non-looping clip clamps instead, so t=2 gives a=b=30 and u=0.
        /// </summary>
        void Frame(float t, out int a, out int b, out float u)
        {
            float f = t * Fps;
            // A negative remainder is shifted up so that negative times also wrap forward.
            if (Loop && Frames > 1) { f %= (Frames - 1); if (f < 0) f += Frames - 1; }
            f = Mathf.Clamp(f, 0f, Frames - 1);
            a = Mathf.FloorToInt(f);
            b = Mathf.Min(a + 1, Frames - 1);
            u = f - a;
        }

        public Quaternion SampleRot(int bone, float t)
        {
            Frame(t, out int a, out int b, out float u);
            return Quaternion.Slerp(Rot[bone][a], Rot[bone][b], u);
        }
        public Vector3 SampleHip(float t)
        {
            Frame(t, out int a, out int b, out float u);
            return Vector3.Lerp(Hip[a], Hip[b], u);
        }
        public Vector3 SampleRoot(float t)
        {
            if (Loop) return Vector3.zero;      // looping clips bob in place
            Frame(t, out int a, out int b, out float u);
            // Given relative to frame 0, so the clip starts at zero offset wherever its file
            // placed the root.
            return Vector3.Lerp(Root[a], Root[b], u) - Root[0];
        }
    }
}
