/*
 * Starts the host once and drives its text screens. GameStart points BepInEx's config path at a
 * fresh temporary directory, then runs Program.Start. The "Game world" collection hands that one
 * instance to every test class that asks for it and disposes of it after they finish, which
 * deletes the directory. Run sends everything a screen writes to a string and returns it with the
 * exit code. The tests call Place, Settings, Menu, Editor and Main with argument lists and check
 * the printed lines and the config file. Tests that change shared settings or the language put
 * them back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Game;
using Xunit;

namespace Selbezo.Tests
{
    // The host's start (the game's world, the chain-load of Selbezo.dll, frames until the mod is ready) runs once
    // per process: the tests that need it share it and run alone, one after another.
    public sealed class GameStart : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each process gets its own
        /// directory name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "selbezo-tests-" + Guid.NewGuid().ToString("N"));
        public readonly bool Started;
        /// <summary>
        /// Computed on each read from ConfigPath, so it names the file under the temporary
        /// directory set in the constructor.
        /// </summary>
        public string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, NR.NRPlugin.GUID + ".cfg");

        public GameStart()
        {
            // Set before Program.Start, so the config file that ConfigFile names sits under this
            // fixture's directory.
            BepInEx.Paths.ConfigPath = Path.Combine(dir, "config");
            // The result is stored, not asserted. Each test class asserts Started in its
            // constructor, so a failed start fails every test that shares the fixture.
            Started = Program.Start(null);
        }

        // What a screen (or the whole program) prints, and its exit code.
        public static (int rc, string output) Run(Func<int> screen)
        {
            // Both writers are saved and restored in the finally block, so a screen that throws
            // still leaves the console as it was. Out and error share one writer, so their lines
            // keep the order they were written in.
            TextWriter outWas = Console.Out, errWas = Console.Error;
            var w = new StringWriter();
            Console.SetOut(w);
            Console.SetError(w);
            try { return (screen(), w.ToString()); }
            finally { Console.SetOut(outWas); Console.SetError(errWas); }
        }

        /// <summary>
        /// Deletes recursively. An IOException during cleanup is ignored.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }
    }

    /// <summary>
    /// The name must match the [Collection("Game world")] attributes. Turning off parallel runs
    /// keeps these tests from overlapping on the one shared world.
    /// </summary>
    [CollectionDefinition("Game world", DisableParallelization = true)]
    public class GameWorldCollection : ICollectionFixture<GameStart> { }

    [Collection("Game world")]
    public class ScreensTests
    {
        readonly GameStart game;
        public ScreensTests(GameStart game) { this.game = game; Assert.True(game.Started); }

        [Fact]
        public void Place_folds_each_heroes_variants_into_one_button_with_a_phase_choice()
        {
            // Place is given the faction name; rc 0 means the screen drew without error.
            var (rc, o) = GameStart.Run(() => Screens.Place(new List<string> { "Selbezo" }));
            Assert.Equal(0, rc);
            Assert.Contains("Placement bar: Selbezo (10 units, 4 buttons)", o);
            Assert.Contains("right-click Selbezo Uzumaki: 6 buttons", o);
            Assert.Contains("Selbezo (Jinchuriki)  (no cost label)  [phase line]  tip: 18000 / Starts in the jinchuriki form", o);
            Assert.Contains("right-click Six Paths Sasuke again: 4 buttons", o);
        }

        [Fact]
        public void Settings_show_the_mods_items_and_a_change_lands_in_the_config_file()
        {
            // A "name=value" argument changes one setting. The finally block sets cutscenes back
            // on, so later tests that share the config see it on again.
            var (rc, o) = GameStart.Run(() => Screens.Settings(new List<string> { "cutscenes=off" }));
            try
            {
                Assert.Equal(0, rc);
                Assert.Contains("Gameplay settings (9 items)", o);
                Assert.Contains("SELBEZO: CUTSCENES: [Off] | On", o);
                Assert.Contains("SELBEZO: DODGE CHANCE: 100 %  (slider 0 % to 200 %)", o);
                Assert.Contains("Cutscenes = false", File.ReadAllText(game.ConfigFile));
            }
            finally { GameStart.Run(() => Screens.Settings(new List<string> { "cutscenes=on" })); }
        }

        [Fact]
        public void Settings_refuse_a_slider_value_out_of_range_and_change_nothing()
        {
            // 250 is above the slider's 200 % maximum. The screen exits with 2, and the config
            // file keeps SubstitutionChance at 1.
            var (rc, o) = GameStart.Run(() => Screens.Settings(new List<string> { "dodge chance=250" }));
            Assert.Equal(2, rc);
            Assert.Contains("'250' refused: SELBEZO: DODGE CHANCE is a slider from 0 % to 200 %", o);
            // ReadAllLines with Contains needs a whole line to match exactly, not just a
            // substring.
            Assert.Contains("SubstitutionChance = 1", File.ReadAllLines(game.ConfigFile));
        }

        [Fact]
        public void In_Chinese_the_bar_shows_the_mods_names_and_an_unknown_language_is_refused()
        {
            // The language is global to the process, so the finally block puts English back for
            // the tests that follow.
            Localizer.SetLanguage(Localizer.Language.Chinese);
            try
            {
                var (rc, o) = GameStart.Run(() => Screens.Place(new List<string> { "火影忍者" }));
                Assert.Equal(0, rc);
                Assert.Contains("1. 漩涡鸣人  (no cost label)  [right-click badge]  tip: 16000 / 可进入人柱力形态 / 右键：选择阶段", o);
            }
            finally { Localizer.SetLanguage(Localizer.Language.English); }
            // An unknown --lang value makes Main stop with code 2. Its message is the first thing
            // printed, before the list command runs.
            var (rc2, o2) = GameStart.Run(() => Program.Main(new[] { "--lang", "Klingon", "list" }));
            Assert.Equal(2, rc2);
            Assert.StartsWith("unknown language 'Klingon'", o2);
        }

        [Fact]
        public void Main_menu_shows_the_sponsor_card_then_the_discord_note_and_a_link_opens()
        {
            // "--press 2" presses the second button of each panel shown: first the sponsor card's
            // link, then the modal's dismiss button.
            var (rc, o) = GameStart.Run(() => Screens.Menu(new List<string> { "--press", "2" }));
            Assert.Equal(0, rc);
            Assert.Contains("panel Nornevex_SponsorPrompt_Canvas", o);
            Assert.Contains("press 2: Visit Patreon" + Environment.NewLine + "OpenURL: https://sponsor.example/membership", o);
            Assert.Contains("modal panel \"Hey, thanks for playing!\"", o);
            Assert.Contains("press 2: Maybe later", o);
        }

        [Fact]
        public void Unit_creator_offers_the_game_base_and_the_heroes_base()
        {
            // Editor already has the shape Func<int>, so it is passed as a method group.
            var (rc, o) = GameStart.Run(Screens.Editor);
            Assert.Equal(0, rc);
            Assert.Contains("Unit creator: 2 unit bases", o);
            Assert.Contains("Humanoid  (blueprint BASE_HUMANOID", o);
            Assert.Contains("Selbezo Uzumaki  (blueprint JJK_BaseBlueprint_304, base JJK_selbezo_Base_301", o);
        }
    }
}
