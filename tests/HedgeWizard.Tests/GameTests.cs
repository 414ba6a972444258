/*
 * Drives the running game through TestGame by key presses, frames and direct calls. It checks the
 * title-screen menu, level start while paused, fire spreading once unpaused, saving and reading
 * back achievements, level unlocking from the menu, and Roman numeral formatting.
 */
using GUISystem;
using Xunit;

namespace HedgeWizard.Tests
{
    public class GameTests
    {
        [Fact]
        public void StartOnTheTitleScreenOpensTheMenu()
        {
            TestGame.Run(game =>
            {
                // The game may already be past the splash screen when the run starts, so the test
                // returns to it first.
                if (!game.inSplashScreen)
                    game.returnToSplashScreen();
                Assert.False(game.isCurrentPlayerSet());

                // Frames are run before checking, and the player who pressed Start becomes the
                // current player.
                TestGame.Press(GuiKeys.ControllerStart, FocusStream.GamePad2);
                game.Frames(3);

                Assert.NotNull(StartMenu.showingMenu);
                Assert.Equal(FocusStream.GamePad2, HedgeWizard.transPlayerIndexToFocusStream(game.getCurrentPlayer()));
                TestGame.Press(GuiKeys.ControllerB, FocusStream.GamePad2);   // B leaves the menu and forgets the player
                Assert.Null(StartMenu.showingMenu);
                Assert.False(game.isCurrentPlayerSet());
            });
        }

        [Fact]
        public void ALevelStartsPausedWithItsSquaresAndRunsOnceUnpaused()
        {
            TestGame.Run(game =>
            {
                game.StartLevel(2);   // the maze: tower at (5,10), a peasant at (8,10), gold at (20,10), forest at (12,4)
                Assert.True(game.loop.paused);
                // The level's grid holds 44 lists of 21 squares each.
                Assert.Equal(44, game.world.tiles.Count);
                Assert.Equal(21, game.world.tiles[0].Count);
                Assert.Equal(WSquare.StructureType.Tower, game.world.getSquare(5, 10).structure);
                Assert.Equal(WSquare.EffectType.Gold, game.world.getSquare(20, 10).resource);
                Assert.Single(game.world.peasants);
                Assert.Equal(2, game.currentLevel);

                // Fire is added while paused. Five frames still leave elapsedTime at 0, so paused
                // frames do not advance world time.
                game.world.getSquare(12, 4).addEffect(WSquare.EffectType.Fire);
                game.Frames(5);
                Assert.Equal(0, game.world.elapsedTime);

                TestGame.Press(GuiKeys.Space);   // the pause dialog's Start
                Assert.False(game.loop.paused);
                double fireSpreadTime = 4 * 1000;
                // Each tick advances 50 ms. The loop stops once elapsedTime passes 4000 + 500 =
                // 4500 ms, or after 400 ticks (20 seconds of game time).
                for (int i = 0; i < 400 && game.world.elapsedTime <= fireSpreadTime + 500; i++)
                    game.loop.tick(new Microsoft.Xna.Framework.GameTime(System.TimeSpan.Zero, System.TimeSpan.FromMilliseconds(50)));
                game.Frames(2);
                // Either of two neighbouring squares catching fire counts as the spread.
                Assert.True(game.world.getSquare(13, 4).hasEffect(WSquare.EffectType.Fire) || game.world.getSquare(12, 5).hasEffect(WSquare.EffectType.Fire));
            });
        }

        [Fact]
        public void ProgressIsSavedAndReadBack()
        {
            TestGame.Run(game =>
            {
                // A storage device is selected before anything is recorded or saved.
                game.ensureStorageDeviceSelected();
                game.achievements.recordLevel(2);
                game.achievements.recordLevelSkip(1);
                game.achievements.update();

                // A fresh record with deferLoad off reads the saved data in its update, so its
                // fields show what the first record stored.
                var reloaded = new AchievementRecord();
                reloaded.deferLoad = false;
                reloaded.update();
                Assert.Equal(2, reloaded.highestLevel);
                Assert.Equal(new[] { 1 }, reloaded.skippedLevels);
            });
        }

        [Fact]
        public void TheMenuUnlocksTwoLevelsPastTheHighestBeatenAndRecordsASkip()
        {
            TestGame.Run(game =>
            {
                game.StartLevel(2);
                // With level 1 the highest beaten, the menu allows levels up to 1 + 2 = 3.
                game.achievements.highestLevel = 1;
                game.achievements.skippedLevels = new System.Collections.Generic.List<int>();

                TestGame.Press(GuiKeys.Escape);            // Back opens the menu on the current level, 2
                Assert.NotNull(StartMenu.showingMenu);
                TestGame.Press(GuiKeys.Right);
                TestGame.Press(GuiKeys.Right);            // level 4 is past highest + 2: the selection stays on 3
                TestGame.Press(GuiKeys.Back);             // start the selected level
                game.FinishCreation();

                Assert.Null(StartMenu.showingMenu);
                Assert.Equal(3, game.currentLevel);
                // Starting level 3 while level 2 was current and unbeaten records 2 as skipped.
                Assert.Equal(new[] { 2 }, game.achievements.skippedLevels);
            });
        }

        [Fact]
        public void RomanNumeralsUseSubtractivePairs()
        {
            Assert.Equal("XL", util.romanNumeral(40));
            Assert.Equal("XLIX", util.romanNumeral(49));
            Assert.Equal("CD", util.romanNumeral(400));
            // 1994 is M + CM + XC + IV.
            Assert.Equal("MCMXCIV", util.romanNumeral(1994));
            Assert.Equal("VIII", util.romanNumeral(8));
        }
    }
}
