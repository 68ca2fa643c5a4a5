/*
 * Plays hero sound cues at a position and scales each request by a per-family level from a fixed
 * table. Pick and Gore go through Has, which looks for a numbered '_0.wav' file via JAssets or the
 * bare family name via Sfx, then play through SfxFam. Exact counts the numbered files itself and
 * plays one chosen variant through Sfx. Every path multiplies the caller's volume by Level, which
 * falls back to 1 for families missing from the table.
 */
using UnityEngine;
using System.Collections.Generic;
using NR.Fx;

namespace NR.Hero
{
    public static class HeroSfx
    {
        /// <summary>
        /// Per-family volume multipliers keyed by the exact family string. The default string
        /// comparison is ordinal and case-sensitive, so a differently cased name misses and gets 1.
        /// Entries at 1f, such as nr_transform_burst, behave the same as having no entry. A listed
        /// family still plays nothing unless Has or Sfx finds it.
        /// </summary>
        static readonly Dictionary<string, float> level = new Dictionary<string, float>
        {
            ["nr_body_land"] = 0.97f,
            ["nr_chakra_arm_out"] = 0.69f,
            ["nr_chakra_flare"] = 0.85f,
            ["nr_chakra_grab"] = 0.97f,
            ["nr_claw_hit"] = 0.97f,
            ["nr_claw_swipe"] = 0.97f,
            ["nr_cloak_boil"] = 0.49f,
            ["nr_crater_l"] = 0.99f,
            ["nr_crater_m"] = 0.97f,
            ["nr_crater_s"] = 0.99f,
            ["nr_debris"] = 0.37f,
            ["nr_ground_crack"] = 0.71f,
            ["nr_impact_crack"] = 0.98f,
            ["nr_kick_h"] = 0.97f,
            ["nr_kunai_hit"] = 0.97f,
            ["nr_kunai_throw"] = 0.88f,
            ["nr_launch"] = 0.72f,
            ["nr_log_thunk"] = 0.97f,
            ["nr_oodama_impact"] = 0.99f,
            ["nr_poof"] = 0.98f,
            ["nr_poof_big"] = 0.98f,
            ["nr_punch_h"] = 0.97f,
            ["nr_punch_l"] = 0.97f,
            ["nr_punch_m"] = 0.97f,
            ["nr_rasengan_big_hit"] = 0.97f,
            ["nr_rasengan_form"] = 0.66f,
            ["nr_rasengan_hit"] = 0.98f,
            ["nr_rasengan_hold"] = 0.39f,
            ["nr_riser"] = 0.63f,
            ["nr_roar"] = 0.89f,
            ["nr_roar_small"] = 0.57f,
            ["nr_rshuriken_dome"] = 0.98f,
            ["nr_rshuriken_form"] = 0.69f,
            ["nr_sign"] = 0.97f,
            ["nr_tail_burst"] = 0.91f,
            ["nr_transform_burst"] = 1f,
            ["nr_transform_leak"] = 0.57f,
            ["nr_transform_pulse"] = 0.9f,
            ["nr_whoosh_l"] = 0.76f,
            ["nr_whoosh_m"] = 0.97f,
            ["nr_whoosh_s"] = 0.97f,
            ["md_chibaku_cast"] = 0.97f,
            ["md_chibaku_crash"] = 0.99f,
            ["md_chibaku_rumble"] = 0.95f,
            ["md_cocoon_wrap"] = 0.97f,
            ["md_dive_impact"] = 0.98f,
            ["md_fly_whoosh"] = 0.53f,
            ["md_god_tree_absorb"] = 0.73f,
            ["md_god_tree_burst"] = 0.97f,
            ["md_heartbeat"] = 0.97f,
            ["md_kick_h"] = 0.97f,
            ["md_lift_off"] = 0.69f,
            ["md_limbo_hit"] = 0.97f,
            ["md_limbo_summon"] = 0.6f,
            ["md_meteor_call"] = 0.63f,
            ["md_meteor_fall"] = 0.77f,
            ["md_meteor_impact"] = 0.97f,
            ["md_orb_erase"] = 0.97f,
            ["md_orb_fire"] = 0.82f,
            ["md_orb_form"] = 0.46f,
            ["md_orb_shield"] = 0.97f,
            ["md_orbs_crumble"] = 0.7f,
            ["md_receiver_hit"] = 0.97f,
            ["md_receiver_throw"] = 0.73f,
            ["md_regen"] = 0.55f,
            ["md_riser"] = 0.57f,
            ["md_staff_form"] = 0.97f,
            ["md_staff_hit"] = 0.98f,
            ["md_staff_slam"] = 0.98f,
            ["md_staff_swing"] = 0.97f,
            ["md_third_eye"] = 0.66f,
            ["md_tsukuyomi_light"] = 0.85f,
            ["md_tsukuyomi_moon"] = 0.56f,
            ["md_wood_creak"] = 0.97f,
            ["md_wood_erupt"] = 0.97f,
            ["sn_arm_grab"] = 0.97f,
            ["sn_arm_reach"] = 0.6f,
            ["sn_arm_slam"] = 0.97f,
            ["sn_avatar_claw"] = 0.77f,
            ["sn_avatar_fade"] = 0.57f,
            ["sn_avatar_form"] = 0.99f,
            ["sn_avatar_gather"] = 0.74f,
            ["sn_avatar_roar"] = 0.95f,
            ["sn_avatar_slam"] = 0.97f,
            ["sn_avatar_step"] = 0.89f,
            ["sn_chakra_fist"] = 0.97f,
            ["sn_cloak_flare"] = 0.97f,
            ["sn_clone_poof"] = 0.97f,
            ["sn_fist_finisher"] = 0.97f,
            ["sn_fly_dash"] = 0.67f,
            ["sn_fly_whoosh"] = 0.55f,
            ["sn_kuni_charge"] = 0.97f,
            ["sn_kuni_fuse"] = 0.74f,
            ["sn_kuni_impact"] = 0.98f,
            ["sn_lava_burst"] = 0.97f,
            ["sn_lava_form"] = 0.63f,
            ["sn_lava_rain"] = 0.66f,
            ["sn_orb_erase"] = 0.97f,
            ["sn_orb_fire"] = 0.74f,
            ["sn_riser"] = 0.55f,
            ["sn_rshuriken_dome"] = 1f,
            ["sn_rshuriken_form"] = 0.65f,
            ["sn_rshuriken_throw"] = 0.64f,
            ["sn_staff_hit"] = 0.97f,
            ["sn_staff_pin"] = 0.97f,
            ["sn_staff_swing"] = 0.97f,
            ["sn_staff_throw"] = 0.62f,
            ["sn_tail_sweep"] = 0.87f,
            ["sn_tbb_charge"] = 0.73f,
            ["sn_tbb_explode"] = 0.97f,
            ["sn_tbb_fire"] = 0.97f,
            ["sn_transfer"] = 0.51f,
            ["sn_transfer_ally"] = 0.58f,
            ["ss_amaterasu_burn"] = 0.5f,
            ["ss_amaterasu_ignite"] = 0.73f,
            ["ss_cb_sweep"] = 0.97f,
            ["ss_chidori_current"] = 0.97f,
            ["ss_chidori_form"] = 0.58f,
            ["ss_chidori_hit"] = 0.97f,
            ["ss_chidori_hold"] = 0.45f,
            ["ss_chidori_spear"] = 0.95f,
            ["ss_eye_flash"] = 0.64f,
            ["ss_iai_cut"] = 0.97f,
            ["ss_ixrora_charge"] = 0.67f,
            ["ss_ixrora_fire"] = 0.97f,
            ["ss_ixrora_impact"] = 0.98f,
            ["ss_kagutsuchi"] = 0.97f,
            ["ss_kirin_storm"] = 0.55f,
            ["ss_kirin_strike"] = 0.97f,
            ["ss_kirin_thunder"] = 0.97f,
            ["ss_rinnegan_pull"] = 0.67f,
            ["ss_riser"] = 0.6f,
            ["ss_senbon_hit"] = 0.97f,
            ["ss_senbon_throw"] = 0.61f,
            ["ss_shuriken_hit"] = 0.97f,
            ["ss_shuriken_throw"] = 0.58f,
            ["ss_su_arrow_hit"] = 0.97f,
            ["ss_su_arrow_shot"] = 0.97f,
            ["ss_su_bow_draw"] = 0.76f,
            ["ss_su_crush"] = 0.97f,
            ["ss_su_grab"] = 0.97f,
            ["ss_su_guard"] = 0.97f,
            ["ss_su_step"] = 0.97f,
            ["ss_su_sword_hit"] = 0.97f,
            ["ss_su_sword_swing"] = 0.69f,
            ["ss_susanoo_armour"] = 0.93f,
            ["ss_susanoo_complete"] = 0.97f,
            ["ss_susanoo_fade"] = 0.47f,
            ["ss_susanoo_flames"] = 0.78f,
            ["ss_susanoo_ribs"] = 0.82f,
            ["ss_swap"] = 0.97f,
            ["ss_sword_draw"] = 0.75f,
            ["ss_sword_hit"] = 0.97f,
            ["ss_sword_sheathe"] = 0.85f,
            ["ss_sword_slash"] = 0.98f,
            ["sx_armour_on"] = 0.97f,
            ["sx_back_to_back"] = 0.97f,
            ["sx_blaze_ignite"] = 0.97f,
            ["sx_blaze_impact"] = 0.98f,
            ["sx_bolt"] = 0.97f,
            ["sx_cross_burst"] = 0.98f,
            ["sx_final_blast"] = 0.98f,
            ["sx_final_charge"] = 0.72f,
            ["sx_final_fire"] = 0.97f,
            ["sx_giant_slash"] = 0.98f,
            ["sx_mass_swap"] = 0.86f,
            ["sx_moon_launch"] = 0.97f,
            ["sx_moon_rise"] = 0.82f,
            ["sx_riser"] = 0.71f,
            ["sx_scorch_dome"] = 0.98f,
            ["sx_scorch_merge"] = 0.94f,
            ["sx_seal"] = 0.77f,
            ["sx_storm_spread"] = 0.86f,
            ["sx_twin_strike"] = 0.97f,
        };

        /// <summary>
        /// Returns the table value or 1. For example, Level("nr_debris") gives 0.37, so a request
        /// at volume 0.8 plays at 0.296, while an unlisted family keeps the full 0.8. A null fam
        /// throws from the dictionary lookup.
        /// </summary>
        public static float Level(string fam)
        { return level.TryGetValue(fam, out float v) ? v : 1f; }

        /// <summary>
        /// True when either source knows the family: a numbered '_0.wav' file under 'sfx/', or an
        /// entry under the bare family name in Sfx. Only _0 is checked, so a family whose files
        /// start at _1 passes only through the Sfx check.
        /// </summary>
        public static bool Has(string fam)
        { return JAssets.Has("sfx/" + fam + "_0.wav") || Sfx.Has(fam); }

        // First available family from the order given.
        public static AudioSource Pick(Vector3 p, float vol, params string[] fams)
        {
            // Families are tried in argument order, and the first that passes Has wins even if
            // later ones also exist. Each family gets its own level, so Pick(p, 1f, "a", "b") with
            // only b present plays b at Level("b").
            foreach (string f in fams) if (Has(f))
                return SfxFam.Play(f, p, vol * Level(f), null, 1f, 220f);
            // Reached when no family passes Has, including an empty list, so the caller gets null
            // and nothing plays.
            return null;
        }

        // Named cue only: a random '_<n>.wav' variant if any exist.
        public static AudioSource Exact(Vector3 p, float vol, string fam)
        {
            // Counts contiguous numbered files from _0 upward and stops at the first gap. With _0,
            // _1 and _3 present, n is 2, so _3 is never chosen.
            int n = 0;
            while (JAssets.Has("sfx/" + fam + "_" + n + ".wav")) n++;
            // Random.Range with int arguments excludes its upper bound, so n = 3 picks _0, _1 or
            // _2. With n = 0 the bare family name is used instead.
            string name = n > 0 ? fam + "_" + Random.Range(0, n) : fam;
            // The chosen name must also be known to Sfx; a file found by JAssets alone is not
            // enough. A miss returns null without trying another variant.
            if (!Sfx.Has(name)) return null;
            // The level is looked up by the family, not the variant, so every variant shares one
            // multiplier.
            return Sfx.Play(name, p, vol * Level(fam), 1f, 6f, 220f, false, null, 0.75f, 0.03f);
        }

        // Body sound for a hit that does gore
        public static void Gore(Vector3 p, bool big)
        {
            // Heavy hits play at the full requested volume and light ones at 0.8, both scaled by
            // nr_punch_h's 0.97. The AudioSource is discarded, and nothing plays if that family is
            // unavailable.
            Pick(p, big ? 1f : 0.8f, "nr_punch_h");
        }
    }
}
