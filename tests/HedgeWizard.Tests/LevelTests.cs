using System;
using System.Collections.Generic;
using System.Linq;
using GUISystem;
using Xunit;

namespace HedgeWizard.Tests
{
    /// <summary>The level set: one level per tutorial, in play order, each tutorial running on its own map.</summary>
    public class LevelTests
    {
        const int LevelCount = 22;   // one level per tutorial tag Tutorial.getTutorial knows

        /// <summary>
        /// Levels 1 to 22, each wrapped as the one argument of the Theory.
        /// </summary>
        public static IEnumerable<object[]> Levels => Enumerable.Range(1, LevelCount).Select(level => new object[] { level });

        [Fact]
        public void EveryLevelLoadsItsOwnTutorialOnA44By21Map()
        {
            TestGame.Run(game =>
            {
                // One level file per level.
                Assert.Equal(LevelCount, LevelLoader.levelFileNames.Count);
                var tutorials = new List<Type>();
                for (int level = 1; level <= LevelCount; level++)
                {
                    game.StartLevel(level);
                    Assert.Equal(44, game.world.tiles.Count);
                    Assert.All(game.world.tiles, column => Assert.Equal(21, column.Count));
                    Assert.IsAssignableFrom<Tutorial>(game.world.tutorial);
                    Assert.NotEqual(typeof(Tutorial), game.world.tutorial.GetType());   // a known tag, not the narration-only fallback
                    tutorials.Add(game.world.tutorial.GetType());
                }
                // Every level runs a different tutorial class.
                Assert.Equal(LevelCount, tutorials.Distinct().Count());
                Assert.Equal(typeof(TutorialBasic), tutorials.First());
                // The list is 0-based, so index LevelCount - 2 (20) is level 21, the ending.
                Assert.Equal(typeof(TutorialEnding), tutorials[LevelCount - 2]);
                Assert.Equal(typeof(TutorialSecret), tutorials.Last());
                Assert.Equal("Secret Level!", LevelLoader.getLevelTitle(LevelCount));
                Assert.True(LevelLoader.levelExists(LevelCount));    // levels count from 1: the last file is a level too
                Assert.False(LevelLoader.levelExists(LevelCount + 1));
            });
        }

        [Theory]
        [MemberData(nameof(Levels))]
        public void TheTutorialRunsOnItsLevelFromItsFirstPhase(int level)
        {
            TestGame.Run(game =>
            {
                // Built with initNewGame, so the start delay can be cleared before FinishCreation.
                game.initNewGame(level, null, HedgeWizard.newGameType.freshStart);
                Tutorial tutorial = game.world.tutorial;
                Assert.Equal(0, tutorial.currPhase);
                tutorial.tutorialStartDelay = 0;           // straight from the first phase into the narration
                game.FinishCreation();
                game.Frames(20);
                // A level may or may not be paused by now, so Start is pressed only when paused.
                if (game.loop.paused)
                    TestGame.Press(GuiKeys.Space);         // Start: unpause, or skip the intro story
                game.Frames(10);
                // Same tutorial object, so the level was not reloaded.
                Assert.Same(tutorial, game.world.tutorial);
                if (tutorial is TutorialSecret)
                    Assert.False(game.loop.paused);        // no phases: its first frame unpauses the level, which plays itself
                else
                    Assert.True(tutorial.currPhase > 0);   // the game's frames drove the tutorial past its first phase
                Assert.Equal(level, game.currentLevel);
            });
        }

        [Fact]
        public void TheEndingsSecretCodeStartsTheSecretLevel()
        {
            TestGame.Run(game =>
            {
                // Level 21, the one before the secret level.
                int ending = LevelCount - 1;
                game.clearCurrentPlayer();
                game.StartLevel(ending);
                game.Frames(5);

                TestGame.Press(GuiKeys.Back);              // Back asks for the secret code
                GuiKeys[] code = { GuiKeys.S, GuiKeys.S, GuiKeys.W, GuiKeys.W, GuiKeys.A, GuiKeys.D, GuiKeys.A, GuiKeys.D, GuiKeys.Y, GuiKeys.X };
                // The first nine keys of the code leave the level unchanged; only the tenth starts
                // level 22.
                foreach (GuiKeys key in code.Take(code.Length - 1))
                    TestGame.Press(key);
                Assert.Equal(ending, game.currentLevel);
                TestGame.Press(code.Last());
                game.FinishCreation();

                Assert.Equal(ending + 1, game.currentLevel);
                Assert.Equal("Secret Level!", game.world.title);
                Assert.IsType<TutorialSecret>(game.world.tutorial);
            });
        }

        [Fact]
        public void TheStoryFadesOutOnceAndTheTimeTutorialFollowsItsTriggers()
        {
            TestGame.Run(game =>
            {
                game.initNewGame(1, null, HedgeWizard.newGameType.freshStart);   // the story's times are the test's own
                var story = (TutorialBasic)game.world.tutorial;
                // overlay is private. It is read by reflection to count the pictures it holds.
                var overlay = (GUISystem.Control)typeof(TutorialBasic).GetField("overlay", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(story);
                var start = System.TimeSpan.FromHours(1);
                var pictures = new System.Collections.Generic.List<int>();
                foreach (int ms in new[] { 0, 1, 2, 30000, 33000, 33100, 33200 })   // into the story, then past its fade at 32 s
                {
                    story.update(game, new Microsoft.Xna.Framework.GameTime(start + System.TimeSpan.FromMilliseconds(ms), System.TimeSpan.FromMilliseconds(100)));
                    pictures.Add(overlay.ChildCount);
                }
                Assert.Equal(1, story.currPhase);
                // The counts at 33.0 s and 33.2 s are equal.
                Assert.Equal(pictures[4], pictures[6]);       // the faded pictures are not made again

                game.StartLevel(3);                            // Second Chances
                Tutorial tutorial = game.world.tutorial;
                void RunToPhase(int phase)
                {
                    // Capped at 400 × 5 = 2000 frames, so a stuck tutorial fails the assertion
                    // instead of hanging.
                    for (int i = 0; i < 400 && tutorial.currPhase < phase; i++)
                        game.Frames(5);
                    Assert.Equal(phase, tutorial.currPhase);
                }
                RunToPhase(1);
                TestGame.Press(GuiKeys.Space);
                game.world.peasants[0].loc += new Microsoft.Xna.Framework.Vector2(3, 0);   // "Unpause and move your peasant!"
                RunToPhase(2);
                for (int i = 0; i < 200; i++)                 // ten seconds of play: the level keeps snapshots
                    game.loop.tick(new Microsoft.Xna.Framework.GameTime(System.TimeSpan.Zero, System.TimeSpan.FromMilliseconds(50)));
                TestGame.Press(GuiKeys.Space);
                TestGame.Press(GuiKeys.C);                     // "Press left trigger to go backwards in time"
                game.FinishCreation();
                RunToPhase(3);
                TestGame.Press(GuiKeys.V);                     // "Press right trigger to go forwards in time"
                game.FinishCreation();
                RunToPhase(4);
                TestGame.Press(GuiKeys.Space);                 // "Press start to resume from this point"
                Assert.False(game.loop.paused);
                // -1: no snapshot is being previewed any more.
                Assert.Equal(-1, game.currWorldPreview);
            });
        }
    }
}
