/*
 * Looks up a face by expression name in one of two tables, chosen by k. A miss falls back to the
 * first table and then to the chosen table's "neutral" entry. Both tables hold "neutral", so Get
 * never fails on a missing key.
 */
using System.Collections.Generic;
using NR.Hero;

namespace NR.Selbezo
{
    /// <summary>Selbezo's faces: one table for the normal look and one for the nine-tails' look.</summary>
    public static class NrFace
    {
        /// <summary>
        /// The base table. Only this table holds "happy", "sad" and "calm", so the second table
        /// gets those three through the fallback in Get.
        /// </summary>
        static readonly Dictionary<string, HeroFace> one = new Dictionary<string, HeroFace>
        {
            { "neutral", new HeroFace(0, 0, 0, 1) }, { "smirk", new HeroFace(13, 0, 4, 1) },
            { "grin", new HeroFace(4, 0, 1, 1) }, { "happy", new HeroFace(4, 0, 10, 1) },
            { "determined", new HeroFace(1, 4, 0, 1) }, { "angry", new HeroFace(2, 1, 3, 1) },
            { "shout", new HeroFace(12, 1, 2, 1) }, { "yell", new HeroFace(12, 1, 7, 1) },
            { "shocked", new HeroFace(3, 3, 5, 1) }, { "surprised", new HeroFace(14, 3, 5, 1) },
            { "focus", new HeroFace(5, 4, 11, 1) }, { "effort", new HeroFace(5, 1, 11, 1) },
            { "pain", new HeroFace(6, 2, 6, 1) }, { "wince", new HeroFace(7, 1, 3, 1) },
            { "sad", new HeroFace(8, 2, 9, 1) }, { "closed", new HeroFace(9, 0, 0, 1) },
            { "calm", new HeroFace(15, 0, 10, 1) }, { "dead", new HeroFace(11, 0, 8, 1) },
        };

        /// <summary>
        /// Used when k is true. Several names share one value here, and "feral" and "roar" exist
        /// only in this table.
        /// </summary>
        static readonly Dictionary<string, HeroFace> two = new Dictionary<string, HeroFace>
        {
            { "neutral", new HeroFace(16, 5, 14, 2) }, { "determined", new HeroFace(16, 5, 14, 2) },
            { "smirk", new HeroFace(16, 5, 12, 2) }, { "grin", new HeroFace(16, 5, 12, 2) }, { "feral", new HeroFace(16, 5, 12, 2) },
            { "angry", new HeroFace(17, 7, 15, 3) }, { "effort", new HeroFace(17, 7, 15, 3) },
            { "shout", new HeroFace(16, 5, 17, 2) }, { "yell", new HeroFace(16, 5, 17, 2) },
            { "roar", new HeroFace(18, 7, 13, 3) },
            { "shocked", new HeroFace(23, 5, 17, 2) }, { "surprised", new HeroFace(23, 5, 17, 2) },
            { "focus", new HeroFace(22, 5, 15, 2) },
            { "pain", new HeroFace(19, 5, 16, 2) }, { "wince", new HeroFace(19, 5, 16, 2) },
            { "closed", new HeroFace(20, 5, 14, 2) }, { "dead", new HeroFace(11, 0, 8, 2) },
        };

        public static HeroFace Get(string name, bool k)
        {
            Dictionary<string, HeroFace> d = k ? two : one;
            HeroFace f;
            // A null name skips both lookups, because Dictionary.TryGetValue throws on a null key,
            // and so ends at "neutral".
            if (name != null && d.TryGetValue(name, out f)) return f;
            // When k is true, this gives names missing from the second table their base face:
            // Get("sad", true) returns one["sad"]. When k is false, it repeats the first lookup.
            if (name != null && one.TryGetValue(name, out f)) return f;
            // For example, Get("roar", false) misses in the base table twice and returns the base
            // "neutral".
            return d["neutral"];
        }
    }
}
