/*
 * Runs whole battles from command-line style arguments through GameStart.Run and Battle.Run, then
 * checks the exit code and the printed log: hit lines tagged with a move, deaths, the winner line
 * with its time, and the dodge and combination summaries. Every test shares the one game world of
 * the "Game world" collection, so a test that changes global state restores it in a finally block.
 * This applies to NRPlugin.TestCombos, a HealthHandler.Died handler and a Blow object placed in
 * the scene, so later tests see the defaults again. The last test also calls the game mode's
 * DecideWinner directly to check the case where no hold is set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Game;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using NR;
using UnityEngine;
using Xunit;

namespace Selbezo.Tests
{
    // Battles through the host's battle screen, in the one world the start built.
    [Collection("Game world")]
    public class BattleTests
    {
        /// <summary>
        /// xUnit passes in the collection's shared GameStart; a world that failed to start fails
        /// every test here at once.
        /// </summary>
        public BattleTests(GameStart game) { Assert.True(game.Started); }

        /// <summary>
        /// The first two arguments name the Red and Blue sides, and "+" puts several units on one
        /// side, as the tests below show; the result pairs the exit code with the captured output.
        /// </summary>
        static (int rc, string o) Fight(params string[] args) { return GameStart.Run(() => Battle.Run(args.ToList())); }

        static float LastAt(string o, string pattern)
        {
            // Finds each event timestamp, such as "12.40s  " followed by the pattern, and keeps
            // the last one; for example "3.50s  Superboxer (Blue) dies" gives 3.5. Invariant
            // culture keeps the '.' decimal point working in any locale.
            var m = Regex.Matches(o, @"(\d+\.\d\d)s  " + pattern);
            Assert.NotEmpty(m);
            return float.Parse(m[m.Count - 1].Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Theory]
        [InlineData("Madara Uchiha", "Md|Mg")]
        [InlineData("Six Paths Selbezo", "Sn|Sk")]
        [InlineData("Six Paths Sasuke", "Ss|Su")]
        public void Each_hero_lands_hits_of_his_own_moves_and_wins(string hero, string moves)
        {
            var (rc, o) = Fight(hero, "UNIT_LEGACY_LEG_SUPERBOXER", "--blue", "3", "--seconds", "40");
            Assert.Equal(0, rc);
            // The bracket names the move that dealt the hit, and it must start with one of the
            // hero's two given prefixes, so a hit from some other source does not pass.
            Assert.Matches(Regex.Escape(hero) + @" \(Red\) hits Superboxer \(Blue\) for \d+ \[(" + moves + @")\w+\]", o);
            Assert.Matches(@"Winner: Red at \d+\.\d\ds", o);
            Assert.Contains("Dodges: escapes=", o);
        }

        [Fact]
        public void The_pair_on_one_side_starts_a_combination_unless_combinations_are_off()
        {
            string[] args = { "Six Paths Selbezo+Six Paths Sasuke", "UNIT_LEGACY_LEG_SUPERBOXER", "--blue", "20", "--seconds", "30" };
            var (rc, o) = Fight(args);
            Assert.Equal(0, rc);
            Assert.Matches(@"Combinations: [^\n]+ ×\d", o);
            // The second run is identical except that combinations are switched off, so a missing
            // summary can only come from this switch; the finally block puts the value back to
            // null even if the run throws.
            NRPlugin.TestCombos = false;
            try { (rc, o) = Fight(args); }
            finally { NRPlugin.TestCombos = null; }
            Assert.Equal(0, rc);
            Assert.DoesNotContain("Combinations:", o);
        }

        [Fact]
        public void An_unknown_unit_on_a_side_is_refused()
        {
            // An unknown name gives exit code 2 and names the offending unit, even when the other
            // unit on that side is valid.
            var (rc, o) = Fight("Selbezo Uzumaki+Nobody", "UNIT_LEGACY_LEG_SUPERBOXER");
            Assert.Equal(2, rc);
            Assert.Contains("unknown unit 'Nobody'", o);
        }

        [Fact]
        public void Grenades_reach_the_hero_and_he_still_wins()
        {
            var (rc, o) = Fight("Six Paths Sasuke", "UNIT_LEGACY_LEG_GRENADIER", "--blue", "6", "--seconds", "40");
            Assert.Equal(0, rc);
            Assert.Matches(@"Grenadier \(Blue\) hits Six Paths Sasuke \(Red\) for \d+ \[(weapon|Explosion)\]", o);
            Assert.Matches(@"Dodges: .*shots=[1-9]", o);
            Assert.Contains("Winner: Red", o);
        }

        // Deals one blow worth more than the red hero's health through the game's TakeDamage, a second into the battle.
        class Blow : MonoBehaviour
        {
            public float at;
            public bool? survived;

            void Update()
            {
                // The blow fires once: it waits until Time.time reaches at, and once survived has
                // a value every later frame returns early.
                if (survived.HasValue || Time.time < at) return;
                var hero = Unity.Entities.World.Active.GetExistingManager<TeamSystem>().GetTeamUnits(Team.Red).First();
                // The damage exceeds the hero's current health by 1000, so he survives only if
                // something takes the blow in his place.
                hero.data.healthHandler.TakeDamage(hero.data.health + 1000f, Vector3.forward);
                survived = !hero.data.Dead;
            }
        }

        [Theory]
        [InlineData("Six Paths Sasuke", true)]
        [InlineData("Six Paths Sasuke (No Susanoo)", false)]
        public void A_lethal_blow_is_taken_by_the_next_stage_and_kills_without_one(string hero, bool survives)
        {
            var blow = new GameObject("test blow").AddComponent<Blow>();
            // The blow is timed a second from now and the battle runs three seconds, so it lands
            // while the Red hero is still fighting.
            blow.at = Time.time + 1f;
            try
            {
                var (rc, o) = Fight(hero, "UNIT_LEGACY_LEG_SUPERBOXER", "--seconds", "3");
                Assert.Equal(0, rc);
                // If the blow never fired, survived stays null and fails both cases, so a blow
                // that did not happen cannot pass as a survival.
                Assert.Equal(survives, blow.survived);
                Assert.Equal(!survives, o.Contains(hero + " (Red) dies"));
            }
            finally { Object.Destroy(blow.gameObject); }
        }

        [Fact]
        public void A_finishing_move_defers_the_winner_until_its_hold_runs_out()
        {
            // Each Blue death asks the finale to hold for 3 seconds; the handler is removed in
            // finally so other tests see deaths without a hold.
            System.Action<HealthHandler, Unit> hold = (h, k) => { if (h.GetComponentInParent<Unit>().Team == Team.Blue) NR.Finale.Hold(3f); };
            HealthHandler.Died += hold;
            string o;
            try { o = Fight("Selbezo Uzumaki", "UNIT_LEGACY_LEG_SUPERBOXER", "--seconds", "40").o; }
            finally { HealthHandler.Died -= hold; }
            float died = LastAt(o, @"Superboxer \(Blue\) dies"), won = float.Parse(Regex.Match(o, @"Winner: Red at (\d+\.\d\d)s").Groups[1].Value, CultureInfo.InvariantCulture);
            // The winner must come about 3 seconds after the last Blue death: 2.95 allows for
            // frame timing and 4 bounds any extra delay.
            Assert.InRange(won - died, 2.95f, 4f);
            Assert.Contains("Battle over: ", o.Substring(o.IndexOf("Superboxer (Blue) dies")));

            // With no hold the game's decision stands at once.
            var mode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
            // The hold handler is gone by now, so a fresh decision made in the battle state with
            // the winner cleared should settle on Blue at once.
            ServiceLocator.GetService<GameStateManager>().GameState = GameState.BattleState;
            mode.Winner = null;
            mode.DecideWinner(Team.Blue, "");
            Assert.Equal(Team.Blue, mode.Winner);
        }
    }
}
