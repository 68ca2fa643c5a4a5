/*
 * Asks other loaded mods whether a unit is busy. The first Busy call on a live unit runs Find
 * once, which scans the loaded assemblies and turns each qualifying type into a check through Ask.
 * The checks are then kept in asks, so assemblies loaded later are never scanned. Busy runs the
 * checks in order and stops at the first true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace NR.Abilities
{
    // One move at a time on a unit, across mods: abstract ability types of other mods that
    // expose a public static Running(Unit) or UnitBusy(Unit) are asked whether the unit is busy.
    public static class CrossMod
    {
        static List<Func<Unit, bool>> asks;

        static void Find()
        {
            // Skip our own, the game's and the framework assemblies.
            asks = new List<Func<Unit, bool>>();
            var self = typeof(CrossMod).Assembly;
            var names = new List<string>();
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) {
                if (a == self || a.IsDynamic) continue;
                string n = a.GetName().Name;
                if (n.StartsWith("System") || n.StartsWith("Unity") || n.StartsWith("Mono") || n == "mscorlib"
                    || n == "Assembly-CSharp" || n.StartsWith("BepInEx") || n.Contains("Harmony")) continue;
                Type[] ts;
                // A partial load failure still returns the types that did load, with nulls in
                // place of the rest, which the null test below drops; any other exception skips
                // the whole assembly.
                try { ts = a.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types; } catch { continue; }
                foreach (var t in ts) {
                    if (t == null || !t.IsAbstract || t.Namespace == null || !t.Namespace.EndsWith(".Abilities")) continue;
                    if (!typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                    var f = Ask(t);
                    if (f == null) continue;
                    asks.Add(f);
                    names.Add(t.FullName);
                }
            }
            NRPlugin.Log.LogInfo(asks.Count > 0
                ? "A move waits while a move of another mod runs on the same unit: "
                  + string.Join(", ", names) : "No other mod's moves to wait for");
        }

        /// <summary>Builds a busy check from the type's public static Running(Unit) (returning a
        /// live object) or UnitBusy(Unit) (returning bool); null if it has neither.</summary>
        static Func<Unit, bool> Ask(Type t)
        {
            var mt = t.GetMethod("Running", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Unit) }, null);
            // Running wins when it is present, and UnitBusy is then not looked at. Value-type
            // returns are excluded because Func<Unit, object> can bind only methods with
            // reference-type returns.
            if (mt != null && !mt.ReturnType.IsValueType) {
                Func<Unit, object> d;
                // If direct binding fails, MethodInfo.Invoke is used instead, and every call of
                // that check reuses one argument array.
                try { d = (Func<Unit, object>)Delegate.CreateDelegate(typeof(Func<Unit, object>), mt); }
                catch { var args = new object[1]; d = u => { args[0] = u; return mt.Invoke(null, args); }; }
                return u => Live(d(u));
            }
            var mb = t.GetMethod("UnitBusy", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Unit) }, null);
            if (mb == null || mb.ReturnType != typeof(bool)) return null;
            Func<Unit, bool> d2;
            try { d2 = (Func<Unit, bool>)Delegate.CreateDelegate(typeof(Func<Unit, bool>), mb); }
            catch { var args = new object[1]; d2 = u => { args[0] = u; return (bool)mb.Invoke(null, args); }; }
            return d2;
        }

        static bool Live(object r)
        {
            var o = r as UnityEngine.Object;
            // Casting to object bypasses Unity's overloaded equality to test for a real null. The
            // bool conversion then reports a destroyed object as not running, while any other
            // non-null result counts as running.
            if ((object)o != null) return (bool)o;
            return r != null;
        }

        public static bool Busy(Unit u)
        {
            if (!u) return false;
            if (asks == null) Find();
            for (int i = 0; i < asks.Count; i++) {
                // A check that throws counts as not busy, and the remaining checks still run.
                try { if (asks[i](u)) return true; } catch { }
            }
            return false;
        }
    }
}
