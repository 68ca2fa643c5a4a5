using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

namespace NR
{
    /// <summary>
    /// The small JSON reader behind the clips, the model manifests and the scene data. A document
    /// becomes plain objects: an object is a Dictionary&lt;string, object&gt; (keys in file order),
    /// an array a List&lt;object&gt;, a number a double, and strings, true/false and null stay
    /// string, bool and null. The accessors never throw: a missing key, a null node or a node of
    /// the wrong kind gives null, the fallback or false.
    /// </summary>
    public static class MiniJson
    {
        static readonly JsonDocumentOptions options = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        };

        /// <summary>
        /// Reads a whole document. Text that is not JSON throws (the callers catch and log the
        /// message); null text gives null.
        /// </summary>
        public static object Parse(string json)
        {
            if (json == null) return null;
            using (var doc = JsonDocument.Parse(json, options))
                return Value(doc.RootElement);
        }

        static object Value(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new Dictionary<string, object>();
                    // A key given twice keeps its last value.
                    foreach (var p in e.EnumerateObject()) d[p.Name] = Value(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var l = new List<object>(e.GetArrayLength());
                    foreach (var x in e.EnumerateArray()) l.Add(Value(x));
                    return l;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        /// <summary>The node as an object, or null when it is not one.</summary>
        public static Dictionary<string, object> Obj(object node) => node as Dictionary<string, object>;

        /// <summary>The node as an array, or null when it is not one.</summary>
        public static List<object> Arr(object node) => node as List<object>;

        /// <summary>
        /// The value under key in an object node; null when the node is null or not an object, or
        /// the key is absent (a JSON null reads the same, so callers can chain with ??).
        /// </summary>
        public static object Get(object node, string key)
        {
            if (key == null || !(node is Dictionary<string, object> d)) return null;
            return d.TryGetValue(key, out object v) ? v : null;
        }

        /// <summary>The node as a float when it is a number, else the fallback.</summary>
        public static float F(object node, float fallback)
        {
            return Num(node, out double v) ? (float)v : fallback;
        }

        static bool Num(object node, out double v)
        {
            switch (node)
            {
                case double d: v = d; return true;
                case float f: v = f; return true;
                case int i: v = i; return true;
                case long l: v = l; return true;
                default: v = 0; return false;
            }
        }

        /// <summary>
        /// An array whose items are all numbers, as floats (an empty array gives an empty one).
        /// Anything else gives false and null.
        /// </summary>
        public static bool Floats(object node, out float[] values)
        {
            values = null;
            if (!(node is List<object> l)) return false;
            var r = new float[l.Count];
            for (int i = 0; i < r.Length; i++)
            {
                if (!Num(l[i], out double v)) return false;
                r[i] = (float)v;
            }
            values = r;
            return true;
        }

        /// <summary>
        /// A point or direction: an array of exactly three numbers [x, y, z], or an object with
        /// numeric "x", "y" and "z". On false the target is left as it was, so a caller writing
        /// into a field with a default (a prop's muzzle) keeps that default.
        /// </summary>
        public static bool Vec3(object node, out Vector3 v)
        {
            if (node is List<object> l && l.Count == 3 && Num(l[0], out double x) && Num(l[1], out double y) && Num(l[2], out double z))
            { v = new Vector3((float)x, (float)y, (float)z); return true; }
            if (node is Dictionary<string, object> && Num(Get(node, "x"), out x) && Num(Get(node, "y"), out y) && Num(Get(node, "z"), out z))
            { v = new Vector3((float)x, (float)y, (float)z); return true; }
            Unsafe.SkipInit(out v);
            return false;
        }

        /// <summary>
        /// A 4x4 matrix: 16 numbers, flat or as four rows of four, in reading order (row by row:
        /// m00 m01 m02 m03, m10 …, the way the matrix is written and the way a row-major exporter
        /// dumps it). The matrices the mod reads are affine poses (it moves points with
        /// MultiplyPoint3x4), so their bottom row is 0 0 0 1; when the numbers only fit that
        /// column by column (the last of each four being 0 0 0 1, with the translation in
        /// 12..14), they are read as columns instead. On false the target is left as it was.
        /// </summary>
        public static bool Mat(object node, out Matrix4x4 m)
        {
            var n = new float[16];
            bool ok = false;
            if (node is List<object> l)
            {
                if (l.Count == 16) ok = Floats(l, out float[] f) && Fill(n, f, 0, 16);
                else if (l.Count == 4)
                {
                    ok = true;
                    for (int r = 0; r < 4 && ok; r++)
                        ok = Floats(l[r], out float[] row) && row.Length == 4 && Fill(n, row, r * 4, 4);
                }
            }
            if (!ok) { Unsafe.SkipInit(out m); return false; }
            bool rows = Affine(n[12], n[13], n[14], n[15]);
            bool cols = Affine(n[3], n[7], n[11], n[15]);
            bool byColumn = !rows && cols;
            // at(r, c) is row r, column c of the matrix; Matrix4x4 is built from its columns.
            Func<int, int, float> at = (r, c) => byColumn ? n[c * 4 + r] : n[r * 4 + c];
            m = new Matrix4x4(new Vector4(at(0, 0), at(1, 0), at(2, 0), at(3, 0)),
                              new Vector4(at(0, 1), at(1, 1), at(2, 1), at(3, 1)),
                              new Vector4(at(0, 2), at(1, 2), at(2, 2), at(3, 2)),
                              new Vector4(at(0, 3), at(1, 3), at(2, 3), at(3, 3)));
            return true;
        }

        static bool Fill(float[] into, float[] from, int at, int count)
        {
            Array.Copy(from, 0, into, at, count);
            return true;
        }

        static bool Affine(float a, float b, float c, float d)
        {
            return Mathf.Abs(a) < 1e-5f && Mathf.Abs(b) < 1e-5f && Mathf.Abs(c) < 1e-5f && Mathf.Abs(d - 1f) < 1e-5f;
        }
    }
}
