/*
 * Resolves the optional gore API once, lazily, on the first use of Present, Models, Call or
 * Prepare. It caches the API's public static methods by name and, when the API offers AddLook,
 * registers this mod's avatar callbacks. Call and Do invoke those methods by name through
 * reflection. A missing API, a missing method, a wrong return type or a thrown exception all
 * become the fallback. Prepare is the shared first step of every kill.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using NR.Hero;
using UnityEngine;

namespace NR.Fx
{
    /// Bridge to Gore System: the body-breaking spectacle for kills. Optional, found by type name so this compiles
    /// without it.
    public static class GoreLink
    {
        static bool looked;
        static Type api;
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        static bool models;

        public static bool Present { get { Look(); return api != null; } }
        public static bool Models { get { Look(); return models; } }

        static void Look()
        {
            if (looked) return;
            // Set before the lookup, so an absent or failed lookup is never retried.
            looked = true;
            try
            {
                api = AccessTools.TypeByName("GoreSystem.GoreAPI");
                if (api == null) { NRPlugin.Log.LogInfo("Gore System not installed: Selbezo fights without gore."); return; }
                // Overloads share a name, so the last one listed replaces the others in the cache.
                foreach (var m in api.GetMethods(BindingFlags.Static | BindingFlags.Public)) methods[m.Name] = m;
                NRPlugin.Log.LogInfo("Gore System found: Selbezo's kills get its gore.");
                var add = methods.TryGetValue("AddLook", out var a) ? a : null;
                // The three delegates let the mod find the visible hero model, ask whether that
                // model may be cut, and tell worn renderers from the bare body; models records
                // that this hook is in place.
                if (add != null) { add.Invoke(null, new object[] { (Func<Unit, Transform>)ModelOf, (Func<Unit, bool>)MayCut, (Func<Renderer, bool>)Worn }); models = true; }
            }
            catch (Exception e) { api = null; NRPlugin.Log.LogWarning("Gore System link: " + e.Message); }
        }

        static Transform ModelOf(Unit u)
        {
            var l = u != null ? u.GetComponent<HeroLook>() : null;
            return l != null && l.Avatar != null && l.Avatar.Visible ? l.Avatar.transform : null;
        }
        static bool MayCut(Unit u)
        {
            var l = u != null ? u.GetComponent<HeroLook>() : null;
            return l != null && l.BodyFree && l.Cuttable;
        }
        static bool Worn(Renderer r)
        {
            string n = r != null ? r.name : "";
            // Every renderer except body, head and the hand_ pieces counts as worn, and so does a
            // null renderer.
            return n != "body" && n != "head" && !n.StartsWith("hand_");
        }

        /// Any throw returns the fallback so a missing gore effect never costs the move.
        public static T Call<T>(string name, T fallback, params object[] args)
        {
            Look();
            if (api == null || !methods.TryGetValue(name, out var m)) return fallback;
            // Reflection wraps the target's own exception, so the warning reports the inner
            // exception's message when there is one.
            try
            {
                object r = m.Invoke(null, args);
                // A void method returns null, and a result of another type fails the match; both
                // yield the fallback.
                return r is T t ? t : fallback;
            }
            catch (Exception e) { NRPlugin.Log.LogWarning("gore " + name + ": " + (e.InnerException ?? e).Message); return fallback; }
        }

        public static void Do(string name, params object[] args) { Call<object>(name, null, args); }

        /// Stops the victim's animation, reveals its body when the gore mod has no model hook, and kills it if it is
        /// still alive.
        public static void Prepare(Unit u, Unit by)
        {
            if (u == null || u.data == null) return;
            // Failures in stopping the animation or revealing the body are swallowed, so the kill
            // below still happens.
            try { VictimAnim.Stop(u); if (!Models) HeroLook.Reveal(u); } catch { }
            if (Combat.Alive(u)) Combat.Kill(u, by);
        }
    }
}
