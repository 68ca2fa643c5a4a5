using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using NR.Hero;

namespace NR
{
    /// <summary>
    /// Sweeps up what the moves leave behind when a battle ends: screen
    /// effects, holds, gore, craters and leftover mod roots in the loaded
    /// scenes, while keeping the avatars still worn by a live look.
    /// </summary>
    public class BattleCleanup : MonoBehaviour
    {
        private bool wasBattle;
        private float again = -1f;

        private void Update()
        {
            bool battle = Abilities.NRAbility.InBattle;
            if (wasBattle && !battle)
            {
                Clean();
                // A little of what a move spawns shortly before the battle
                // really ends is gone by the next check, so sweep once more
                // just after it has settled.
                again = Time.unscaledTime + 0.5f;
            }
            wasBattle = battle;
            if (again > 0f && Time.unscaledTime >= again)
            {
                again = -1f;
                // If a new battle has started by then, the second sweep is skipped so it cannot
                // remove that battle's objects.
                if (!battle)
                {
                    Clean();
                }
            }
        }

        // Our own long-lived roots, under their own names.
        private static readonly HashSet<string> KeepExact = new HashSet<string>
        {
            "JJK_Cleanup",
            "JJK_Craters", "JJK_GoreFx", "JJK_Gore", "JJK_GoreWarm", "JJK_Pool",
            "JJK_Runner", "JJK_HeroRunner", "JJK_Projectiles", "JJK_CamDirector",
            "JJK_ScreenFx", "JJK_PropSampler", "JJK_GroundSampler",
            "JJK_HoleCamera", "JJK_HoleView", "JJK_Subtitles"
        };
        // Roots kept by the start of their name.
        private static readonly string[] KeepPrefix =
        {
            "JJK_Avatar_", "JJK_dev_", "JJK_test_", "JJK_portrait"
        };

        private static bool Kept(string n)
        {
            // Any name containing _Base is kept, whatever its prefix.
            if (n.Contains("_Base"))
            {
                return true;
            }
            // Instantiated copies carry (Clone), which is removed before the keep lists are
            // checked.
            string bare = n.Replace("(Clone)", "").Trim();
            if (KeepExact.Contains(bare))
            {
                return true;
            }
            foreach (string p in KeepPrefix)
            {
                if (bare.StartsWith(p))
                {
                    return true;
                }
            }
            return false;
        }

        // One pass over the root objects of every loaded scene.
        public static void Clean()
        {
            int removed = 0;
            // Let go of the battle's lenses before anything else, so a sudden
            // clean cannot leave an extra camera or grain behind in the menu.
            try
            {
                if (NR.Fx.CamDirector.Active)
                {
                    NR.Fx.CamDirector.Release();
                }
            }
            catch { }
            try { NR.Fx.PostFx.CineOff(); NR.Fx.PostFx.Pure(false); NR.Fx.PostFx.Cinematic(false); } catch { }
            try
            {
                NR.Fx.ScreenFx.ClearTitles();
                NR.Fx.ScreenFx.ClearTints();
                NR.Fx.ScreenFx.Vignette(0f);
                NR.Fx.ScreenFx.Letterbox(false);
            }
            catch { }
            try { HeroDodge.Clear(); } catch { }
            try { NR.Fx.Gore.ClearAll(); NR.Fx.Craters.ClearAll(); } catch { }
            try
            {
                // Holds left over from a battle would otherwise carry into
                // the next one until their timers ran out.
                NR.Hero.MoveKit.Untouchable.Clear();
                NR.Hero.MoveKit.Boost.Clear();
                NR.Hero.MoveKit.Armour.Clear();
            }
            catch { }
            try { removed += NR.Hero.PlainLook.ClearAll(); } catch { }
            // Avatars worn by a live look that is not plain must survive the sweep, or that look
            // would lose its model.
            HashSet<HeroAvatar> riders = new HashSet<HeroAvatar>();
            foreach (HeroLook l in HeroLook.Live)
            {
                // Only looks that are not plain keep their avatars.
                if (l && !l.Plain && l.Avatar)
                {
                    riders.Add(l.Avatar);
                }
            }
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene sc = SceneManager.GetSceneAt(i);
                if (!sc.isLoaded)
                {
                    continue;
                }
                foreach (GameObject r in sc.GetRootGameObjects())
                {
                    // Only roots whose names start with JJK are touched. Everything else in the
                    // scene is left alone.
                    if (!r || r.name.StartsWith("JJK") == false)
                    {
                        continue;
                    }
                    HeroAvatar a = r.GetComponent<HeroAvatar>();
                    // Avatar roots are decided by who wears them or by dev naming, never by the
                    // keep lists. Other roots go through Kept.
                    bool keep = a ? (riders.Contains(a) || r.name.StartsWith("JJK_dev_") || r.name.EndsWith("_dev")) : Kept(r.name);
                    if (!keep)
                    {
                        // Destroy is deferred to the end of the frame, so the count includes roots
                        // that are still present during this pass.
                        Object.Destroy(r);
                        removed++;
                    }
                }
            }
            if (removed > 0)
            {
                NRPlugin.Log.LogInfo(string.Format(
                    "Battle over: {0} leftovers cleared (sounds, effects, gore, " +
                    "props, overlays)", removed));
            }
        }
    }
}
