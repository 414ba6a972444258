/*
 * Drives the game through simulated keys and checks what follows: peasants walking, switching and
 * taking waypoints, spells changing squares and using reagents, snapshots and stepping through
 * time, winning and losing, plus some lower-level parts (animations, river records, rain under
 * wind, spreading water, the pad key map). The tests that touch the world start a level first,
 * because they all share the one game held by TestGame and see whatever state the earlier tests
 * left in it. StartMaze and CastEarthAt hold the common setup. A cast spends exactly the reagent
 * it was just given.
 */
using GUISystem;
using Microsoft.Xna.Framework;
using Xunit;

namespace HedgeWizard.Tests
{
    /// <summary>Play through the game's own key handlers (keyboard keys through Input's pad map).</summary>
    public class PlayTests
    {
        // level 2, the maze: tower at (5,10), a peasant at (8,10), gold at (20,10), forest at (12,4)
        static void StartMaze(HedgeWizard game, bool unpause)
        {
            // A freshly started level is paused, and Space (Start) unpauses it. Spell and time
            // tests pass false, so no peasant moves between their casts.
            game.StartLevel(2);
            if (unpause)
                TestGame.Press(GuiKeys.Space);
        }

        static void CastEarthAt(HedgeWizard game, int x, int y)
        {
            // Gives the wizard one Earth reagent for the press below. After one cast the spell
            // test expects zero left.
            game.wizard.changeReagents(WSquare.EffectType.Earth, 1);
            // The half-square offset puts the wand in the middle of square (x, y). For example,
            // (15, 15) becomes (15.5, 15.5).
            game.graph.cursorLoc = new Vector2(x + 0.5f, y + 0.5f);
            TestGame.Press(GuiKeys.A);
        }

        [Fact]
        public void PeasantsWalkSwitchAndTakeWaypoints()
        {
            TestGame.Run(game =>
            {
                StartMaze(game, true);
                // hud.mode holds the peasant the player controls.
                Peasant first = game.hud.mode;
                float startX = first.loc.X;
                // Input's pad map turns the keyboard F into the left stick pushed right. Hold
                // sends only the key-down, so the stick stays pushed for all 30 frames.
                TestGame.Hold(GuiKeys.F);                 // left stick right
                game.Frames(30);
                TestGame.Release(GuiKeys.F);
                Assert.True(first.loc.X > startX + 0.3f);

                // Placed at x 30.5, to the right of the selected peasant, so D-pad right should
                // pick it.
                var second = new Peasant(new Vector2(30.5f, 10.5f), game);
                game.world.addPeasant(second);
                game.Frames(2);
                TestGame.Press(GuiKeys.Right);            // D-pad right: the next peasant to the right
                Assert.Same(second, game.hud.mode);

                game.graph.cursorLoc = new Vector2(33.5f, 12.5f);
                // The first press, with the tutorial still forbidding waypoints, must leave the
                // route empty.
                TestGame.Press(GuiKeys.RightControl);     // the maze's tutorial allows no waypoints
                Assert.Empty(second.route);
                game.world.tutorial.allowWaypoints = true;
                TestGame.Press(GuiKeys.RightControl);     // left bumper: a waypoint at the wand
                // The wand at (33.5, 12.5) lies in square (33, 12). That square must be the
                // route's only entry.
                Assert.Equal(game.world.getSquare(33, 12), Assert.Single(second.route).square);
                TestGame.Press(GuiKeys.RightAlt);         // right bumper: the waypoints go
                Assert.Empty(second.route);
            });
        }

        [Fact]
        public void ASpellChangesTheSquareUsesAReagentAndKeepsASnapshot()
        {
            TestGame.Run(game =>
            {
                StartMaze(game, false);
                float startX = game.graph.cursorLoc.X;
                // OemPeriod maps to the right stick. The level is still paused here, so the wand
                // is shown to move even when time does not.
                TestGame.Hold(GuiKeys.OemPeriod);         // right stick right moves the wand, also while paused
                game.Frames(20);
                TestGame.Release(GuiKeys.OemPeriod);
                Assert.True(game.graph.cursorLoc.X > startX);

                CastEarthAt(game, 15, 15);
                Assert.Equal(WSquare.TerrainType.Mountain, game.world.getSquare(15, 15).terrain);
                Assert.Equal(0, game.wizard.getReagents(WSquare.EffectType.Earth));
                // Each spell keeps one snapshot of the world before it.
                Assert.Single(game.oldWorlds);
                // With the reagent at zero, a second press casts nothing and adds no snapshot.
                TestGame.Press(GuiKeys.A);                // no reagent left: nothing happens
                Assert.Single(game.oldWorlds);
            });
        }

        [Fact]
        public void TheRightTriggerRunsTimeFastWhileHeld()
        {
            TestGame.Run(game =>
            {
                StartMaze(game, true);
                TestGame.Hold(GuiKeys.V);
                game.Frames(2);
                Assert.True(game.loop.fastTime);
                var frame = new GameTime(System.TimeSpan.Zero, System.TimeSpan.FromMilliseconds(10));
                // A 10 ms frame counts as 40 while the trigger is held, so time runs four times as
                // fast.
                Assert.Equal(40, game.loop.getElapsedTime(frame));
                TestGame.Release(GuiKeys.V);
                game.Frames(2);
                Assert.False(game.loop.fastTime);
            });
        }

        [Fact]
        public void SteppingBackRestoresTheWorldAndResumingDropsTheLaterSnapshots()
        {
            TestGame.Run(game =>
            {
                StartMaze(game, false);
                CastEarthAt(game, 15, 15);
                CastEarthAt(game, 16, 15);
                // One snapshot per spell, so the two casts leave two snapshots.
                Assert.Equal(2, game.oldWorlds.Count);

                // Like a level start, stepping to a snapshot is followed by FinishCreation and
                // frames, so the restored world is built and shown before it is checked.
                TestGame.Press(GuiKeys.C);                // left trigger: back to before the second spell
                game.FinishCreation();
                game.Frames(30);
                // With two snapshots, the first step back shows index 1: the mountain at (15, 15)
                // stays and (16, 15) is grass again. The second step shows index 0, and forward
                // returns to 1.
                Assert.Equal(1, game.currWorldPreview);
                Assert.Equal(WSquare.TerrainType.Grass, game.world.getSquare(16, 15).terrain);
                Assert.Equal(WSquare.TerrainType.Mountain, game.world.getSquare(15, 15).terrain);
                TestGame.Press(GuiKeys.C);                // and before the first
                game.FinishCreation();
                game.Frames(30);
                Assert.Equal(WSquare.TerrainType.Grass, game.world.getSquare(15, 15).terrain);
                TestGame.Press(GuiKeys.V);                // right trigger: forward again
                game.FinishCreation();
                game.Frames(30);
                Assert.Equal(1, game.currWorldPreview);
                Assert.Equal(WSquare.TerrainType.Mountain, game.world.getSquare(15, 15).terrain);

                // Start leaves the preview; currWorldPreview goes back to -1.
                TestGame.Press(GuiKeys.Space);            // Start resumes from here
                Assert.False(game.loop.paused);
                Assert.Equal(-1, game.currWorldPreview);
                Assert.Equal(2, game.oldWorlds.Count);
            });
        }

        [Fact]
        public void GoldAtTheTowerWinsAndStartGoesOn()
        {
            TestGame.Run(game =>
            {
                StartMaze(game, true);
                // Set to 1 so a win on level 2 can be seen raising it to 2.
                game.achievements.highestLevel = 1;
                Peasant peasant = game.hud.mode;
                // x 6.2 is just right of the tower's square (5, 10). Holding left carries the gold
                // onto the tower within 20 frames.
                peasant.loc = new Vector2(6.2f, 10.5f);
                peasant.carrying = WSquare.EffectType.Gold;
                TestGame.Hold(GuiKeys.S);                 // left stick left, onto the tower
                game.Frames(20);
                TestGame.Release(GuiKeys.S);
                Assert.NotNull(game.loop.wonString);
                Assert.Equal(2, game.achievements.highestLevel);

                // After a win, Start loads the next level: 3, after the maze.
                TestGame.Press(GuiKeys.Space);
                game.FinishCreation();
                Assert.Equal(3, game.currentLevel);
            });
        }

        [Fact]
        public void ABuriedVillageIsNoLongerOne()
        {
            TestGame.Run(game =>
            {
                game.StartLevel(4);                       // Shaky Ground: one village, at (4,4)
                Assert.Single(game.world.villageSquares);
                // Raising earth on the village square buries it, and it leaves villageSquares.
                CastEarthAt(game, 4, 4);
                Assert.Empty(game.world.villageSquares);
            });
        }

        [Fact]
        public void ALostLevelGoesBackInTime()
        {
            TestGame.Run(game =>
            {
                StartMaze(game, false);
                // Two spells, as in the stepping test, so one step back lands after the first
                // spell and before the tower is buried.
                CastEarthAt(game, 20, 15);
                CastEarthAt(game, 5, 10);                 // a mountain on the tower
                // Unpausing lets the game find the buried tower and lose the level.
                TestGame.Press(GuiKeys.Space);
                game.Frames(5);
                Assert.NotNull(game.loop.lostString);
                TestGame.Press(GuiKeys.Escape);           // BACK: the menu, and B closes it again
                Assert.NotNull(StartMenu.showingMenu);
                TestGame.Press(GuiKeys.B);
                Assert.Null(StartMenu.showingMenu);

                // Stepping back still works after a loss, and it clears lostString.
                TestGame.Press(GuiKeys.C);                // LEFT TRIGGER: back in time
                game.FinishCreation();
                game.Frames(30);
                Assert.Null(game.loop.lostString);
                Assert.Equal(WSquare.StructureType.Tower, game.world.getSquare(5, 10).structure);
                Assert.NotEqual(WSquare.TerrainType.Mountain, game.world.getSquare(5, 10).terrain);
                TestGame.Press(GuiKeys.Space);            // and play on from there
                Assert.False(game.loop.paused);
            });
        }

        [Fact]
        public void AnimationsCircleFromWhereTheyStandAndChainInOrder()
        {
            TestGame.Run(game =>
            {
                var still = new GameTime(System.TimeSpan.Zero, System.TimeSpan.Zero);
                var parent = new GUISystem.Control();
                // The bounds put this control's centre at (56, 23), above and right of the
                // circle's centre (46, 33). The other control's centre at (36, 43) sits below and
                // left of it.
                var upperRight = new GUISystem.Control { Bounds = new Rectangle(51, 18, 10, 10) };   // centre (56,23), around (46,33)
                var lowerLeft = new GUISystem.Control { Bounds = new Rectangle(31, 38, 10, 10) };
                upperRight.Parent = parent;
                lowerLeft.Parent = parent;
                // A zero elapsed time must leave both controls where they stand, so the circling
                // starts from their own places.
                new CirclingAnimation(parent, 5000, new Point(46, 33)).Update(still);
                Assert.Equal(new Point(51, 18), upperRight.Location);
                Assert.Equal(new Point(31, 38), lowerLeft.Location);

                // a looping chain waits out the delay after its last animation, then starts with its first
                var animan = new AnimationManager();
                var first = new TimeWastingAnimation(10000);
                var second = new TimeWastingAnimation(10000);
                // true makes the chain loop.
                var chain = new ChainedAnimation(true);
                chain.addAnimation(first, 0);
                // Waits 100 ms after the first animation before the second starts.
                chain.addAnimation(second, 100);
                animan.addAnimation(chain);
                var frame = new GameTime(System.TimeSpan.Zero, System.TimeSpan.FromMilliseconds(50));
                // Five frames of 50 ms make 250 ms, well inside the first animation's 10000. So
                // the second has not started.
                for (int i = 0; i < 5; i++)
                    animan.Update(frame, false);
                Assert.True(first.isRunning());
                Assert.False(second.isRunning());

                // a removal that asks for another removal
                var other = new TimeWastingAnimation(10000);
                animan.addAnimation(other);
                // Removing first runs its removeEvent, which removes another animation while a
                // removal is under way. After the next update, that one must be stopped too.
                first.removeEvent = () => animan.removeAnimation(other);
                animan.removeAnimation(first);
                animan.Update(frame, false);
                Assert.False(other.isRunning());
            });
        }

        [Fact]
        public void RiversLoseAnEdgeSquareAndJoinThroughTheirBranches()
        {
            TestGame.Run(game =>
            {
                // The river leaves the map at (0, 10), so that square carries a river tile.
                game.StartLevel(1);                       // the river runs off the map's left edge at (0,10)
                Assert.NotNull(game.graph.getSquare(0, 10).riverTile);
                // Earth on the edge square removes its river tile once frames have run.
                game.world.setEarth(0, 10);
                game.Frames(5);
                Assert.Null(game.graph.getSquare(0, 10).riverTile);

                // their river runs a -> b and a -> c; ours, joined at b, runs b -> a -> c
                WSquare a = game.world.getSquare(5, 5), b = game.world.getSquare(5, 6), c = game.world.getSquare(6, 5);
                var theirA = new RiverRecord(a, null) { nextRRs = new System.Collections.Generic.List<RiverRecord>() };
                var theirB = new RiverRecord(b, theirA);
                theirA.addNextRR(theirB);
                theirA.addNextRR(new RiverRecord(c, theirA));
                var ourB = new RiverRecord(b, null) { nextRRs = new System.Collections.Generic.List<RiverRecord>() };
                // Walking back from theirB reaches a, and then a's other branch, c. So ourB gains
                // a, and a gains c, giving b -> a -> c.
                ourB.addAllSquaresBefore(theirB);
                RiverRecord ourA = Assert.Single(ourB.nextRRs);
                Assert.Same(a, ourA.square);
                Assert.Same(c, Assert.Single(ourA.nextRRs).square);
            });
        }

        [Fact]
        public void WindOnARainCloudsSquareAndWaterOverTheWholeMapKeepTheGameRunning()
        {
            TestGame.Run(game =>
            {
                StartMaze(game, true);
                WSquare square = game.world.getSquare(15, 15);
                // Rain and wind on one square; after one tick the rain's drift must not be NaN.
                square.addEffect(WSquare.EffectType.Rain);
                square.addEffect(WSquare.EffectType.Wind);
                game.loop.tick(new GameTime(System.TimeSpan.Zero, System.TimeSpan.FromMilliseconds(50)));
                Vector2 drag = square.getEffect(WSquare.EffectType.Rain).rainMoveDelta;
                Assert.False(float.IsNaN(drag.X) || float.IsNaN(drag.Y));

                // Water starts at the gold square (20, 10).
                var center = new WaterCenter(game.world, game.world.getSquare(20, 10));
                // Run on a pool thread so that a spread that never ends fails the 30 s Wait
                // instead of stalling the whole run.
                var spreading = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < 120; i++)           // each update takes in one more ring, until the map is full
                    {
                        // Refilled before each update so the water never runs out before it covers
                        // the map.
                        center.toDistribute = 1000000;
                        center.update();
                    }
                });
                Assert.True(spreading.Wait(30000));
            });
        }

        [Fact]
        public void PadButtonsTranslateBeforeAnyKeyIsRead()
        {
            // Clears Input's static keyMap by reflection, returning it to how it is before any key
            // is read. XboxA must still come out as A. This test runs on the test thread, outside
            // TestGame.Run.
            typeof(Input).GetField("keyMap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Assert.Equal(GuiKeys.A, Input.transXboxToPC(GuiKeys.XboxA));
        }
    }
}
