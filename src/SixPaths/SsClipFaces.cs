/*
 * Reads "face" events from a clip's JSON sidecar into a list of (seconds, face name) pairs sorted
 * by time, and caches that list per clip name. At and Until answer two questions from the list:
 * which face is keyed near a time, and how long to wait for the next face key. A failed read logs
 * a warning and caches whatever was collected, so it is not retried.
 */
using System;
using System.Collections.Generic;
using NR.Anim;
using NR.Hero;
using NR.Fx;
using UnityEngine;

namespace NR.SixPaths
{
    public static class SsClipFaces
    {
        /// <summary>
        /// Keyed by clip name, not by clip instance, so two clips with the same name share one
        /// list.
        /// </summary>
        private static readonly Dictionary<string, List<KeyValuePair<float, string>>> cache =
            new Dictionary<string, List<KeyValuePair<float, string>>>();

        private static List<KeyValuePair<float, string>> Of(AnimClip c)
        {
            if (c == null) return null;
            List<KeyValuePair<float, string>> list;
            if (cache.TryGetValue(c.Name, out list)) return list;
            list = new List<KeyValuePair<float, string>>();
            try
            {
                string path = AnimClip.Folder + "/" + c.Name + ".json";
                if (JAssets.Has(path))
                {
                    object doc = MiniJson.Parse(System.IO.File.ReadAllText(JAssets.PathOf(path)));
                    List<object> evs = MiniJson.Arr(MiniJson.Get(doc, "events"));
                    if (evs != null)
                        foreach (object o in evs)
                            if ((MiniJson.Get(o, "name") as string) != "face") continue;
                            else
                            {
                                string f = MiniJson.Get(o, "face") as string;
                                if (f != null)
                                {
                                    // The frame number wins, taken from "f" or else "frame". A
                                    // missing or negative frame falls back to "t" in seconds,
                                    // which defaults to 0. For example, frame 15 at 30 fps gives
                                    // 0.5 s.
                                    float fr = MiniJson.F(MiniJson.Get(o, "f") ?? MiniJson.Get(o, "frame"), -1f);
                                    list.Add(new KeyValuePair<float, string>(fr >= 0 ? fr / c.Fps : MiniJson.F(MiniJson.Get(o, "t"), 0f), f));
                                }
                            }
                }
            }
            catch (Exception e) { NRPlugin.Log.LogWarning("faces of " + c.Name + ": " + e.Message); }
            // Sorting lets Until take the first key past t as the next one.
            list.Sort((KeyValuePair<float, string> a, KeyValuePair<float, string> b) => a.Key.CompareTo(b.Key));
            cache[c.Name] = list;
            return list;
        }

        public static string At(AnimClip c, float t)
        {
            List<KeyValuePair<float, string>> list = Of(c);
            if (list == null) return null;
            // Matches a key within 0.02 s on either side; a null clip gives null.
            foreach (KeyValuePair<float, string> e in list) if (Mathf.Abs(e.Key - t) < 0.02f) return e.Value;
            return null;
        }

        public static float Until(AnimClip c, float t)
        {
            List<KeyValuePair<float, string>> list = Of(c);
            // The next key must be more than 0.02 s ahead; the wait is its distance plus 0.05, at
            // least 0.2. For example, a key at 1.0 with t at 0.5 gives 0.55.
            if (list != null) foreach (KeyValuePair<float, string> e in list) if (e.Key > t + 0.02f) return Mathf.Max(0.2f, e.Key - t + 0.05f);
            // With no later key, the wait runs to the clip's end plus 0.3, at least 0.5, and a
            // null clip counts as 1 s long. For example, length 2 with t at 1.9 gives 0.4, raised
            // to 0.5.
            return Mathf.Max(0.5f, (c != null ? c.Length : 1f) - t + 0.3f);
        }
    }
}
