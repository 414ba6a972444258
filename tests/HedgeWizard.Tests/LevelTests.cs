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

        public static IEnumerable<object[]> Levels => Enumerable.Range(1, LevelCount).Select(level => new object[] { level });

        [Fact]
        public void EveryLevelLoadsItsOwnTutorialOnA44By21Map()
        {
            TestGame.Run(game =>
            {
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
                Assert.Equal(LevelCount, tutorials.Distinct().Count());
                Assert.Equal(typeof(TutorialBasic), tutorials.First());
                Assert.Equal(typeof(TutorialEnding), tutorials[LevelCount - 2]);
                Assert.Equal(typeof(TutorialSecret), tutorials.Last());
                Assert.Equal("Secret Level!", LevelLoader.getLevelTitle(LevelCount));
                Assert.False(LevelLoader.levelExists(LevelCount));   // the menu never lists it
            });
        }

        [Theory]
        [MemberData(nameof(Levels))]
        public void TheTutorialRunsOnItsLevelFromItsFirstPhase(int level)
        {
            TestGame.Run(game =>
            {
                game.initNewGame(level, null, HedgeWizard.newGameType.freshStart);
                Tutorial tutorial = game.world.tutorial;
                Assert.Equal(0, tutorial.currPhase);
                tutorial.tutorialStartDelay = 0;           // straight from the first phase into the narration
                game.FinishCreation();
                game.Frames(20);
                if (game.loop.paused)
                    TestGame.Press(GuiKeys.Space);         // Start: unpause, or skip the intro story
                game.Frames(10);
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
                int ending = LevelCount - 1;
                game.clearCurrentPlayer();
                game.StartLevel(ending);
                game.Frames(5);

                TestGame.Press(GuiKeys.Back);              // Back asks for the secret code
                GuiKeys[] code = { GuiKeys.S, GuiKeys.S, GuiKeys.W, GuiKeys.W, GuiKeys.A, GuiKeys.D, GuiKeys.A, GuiKeys.D, GuiKeys.Y, GuiKeys.X };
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
    }
}
