using System.Collections.Generic;
using Game;
using Xunit;

// The engine stand-in is one world per process: tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selbezo.Tests
{
    // The start as the host joins it: the chain-load registers the mod's content, and a battle runs its moves.
    [Collection("Game world")]
    public class StartTests
    {
        public StartTests(GameStart game) { Assert.True(game.Started); }

        [Fact]
        public void List_shows_the_faction_with_its_ten_units_and_the_hidden_helpers()
        {
            var (_, o) = GameStart.Run(() => { Program.List(); return 0; });
            Assert.Contains("Faction Selbezo (10 units)", o);
            foreach (var unit in new[] { "Selbezo Uzumaki", "Selbezo (Jinchuriki)", "Madara (Rinne Sharingan)", "Six Paths Selbezo (No Avatar)", "Six Paths Sasuke" })
                Assert.Contains("  " + unit + "  health", o);
            Assert.Contains("Units in no faction\n  Shadow Clone", o.Replace("\r", ""));
            Assert.Contains("Limbo Shadow", o);
            Assert.Contains("Six Paths Shadow Clone", o);
            Assert.Contains("moves: Jinchuriki Start, Phase 2: Nine-Tails Chakra", o);
        }

        [Fact]
        public void A_battle_against_a_vanilla_unit_lands_hits_of_the_heros_moves()
        {
            var (rc, o) = GameStart.Run(() => Battle.Run(new List<string> { "Selbezo Uzumaki", "UNIT_LEGACY_LEG_SUPERBOXER", "--seconds", "20" }));
            Assert.Equal(0, rc);
            Assert.Matches(@"Selbezo Uzumaki \(Red\) hits Superboxer \(Blue\) for \d+ \[Nr\w+Ability\]", o);
            Assert.Contains("Winner: Red", o);
        }
    }
}
