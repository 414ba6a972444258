/*
 * Draws the game world as a tree of GUI controls and keeps that tree in step with the world model.
 * Each world square has a SquareRecord that owns its sprites (its doodads). Changed squares arrive
 * through dirtyTiles, and updateWorldGraph redraws up to ten of them per call. A full rebuild goes
 * through createWorldGraph as a phase machine spread over several calls: background and layers,
 * then records, water and rivers, terrain and structures, effects, and finally clearing dirty
 * flags. When an old graph is passed in, the rebuild copies its sprite choices. Every animation,
 * including those for peasants, the selection cursor, the altar wind overlay and the level-won
 * zoom-out, runs through the single AnimationManager animan, which updateWorldGraph ticks each
 * frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using GUISystem;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace HedgeWizard {
    /// <summary>
    /// Mouse-transparent root control covering the world. createWorldGraph adds its children in
    /// this order: sky and grass background, clouds, terrainParent, lowerDoodadParent (water, river
    /// tiles, soggy marks), upperDoodadParent (terrain props, structures, resources, effects) and
    /// then the cursor. Peasant sprites and their waypoint lines are added directly to this control
    /// later.
    /// </summary>
    public class WorldGraph : Control {
        /// <summary>
        /// Tags altarRadiusSprite with the SquareRecord it was built for. updateWorldGraph compares
        /// that tag with the current selection and tears the overlay down once the cursor moves off
        /// that square.
        /// </summary>
        private static ControlProperty ar_AssociatedSquare = ControlProperties.RegisterProperty(
            "ar_AssociatedSquare");
        /// <summary>
        /// Links a sprite back to its SquareRecord. It is set on aligned sprites, water tiles and
        /// wind widgets.
        /// </summary>
        private static ControlProperty debug_AssociatedSquare = ControlProperties.RegisterProperty(
            "debug_AssociatedSquare");
        public int borderRight;
        /// <summary>
        /// Popups that updateHelperPopups counts down and hides each frame.
        /// </summary>
        public List<HelperPopup> helpers = new List<HelperPopup>();
        public int borderBottom;
        /// <summary>
        /// borderLeft (-20) and borderTop (90) are the pixel position of world square (0,0).
        /// worldToGraph adds them and graphToWorld subtracts them.
        /// </summary>
        public int borderLeft = 20 * -1;
        public int borderTop = 30 * 3;

        /// <summary>
        /// FIFO of squares waiting to be redrawn. addDirtyTile fills it, updateWorldGraph drains at
        /// most ten per call, and phase 5 of createWorldGraph empties it after a full build.
        /// </summary>
        public Queue<WSquare> dirtyTiles = new Queue<WSquare>();
        /// <summary>
        /// Ring buffer holding how many tiles each frame redrew. db_currDirtyLoc indexes it and
        /// wraps at util.db_memory, and the getAverage/getMax methods read it.
        /// </summary>
        private int[] db_dirtyCount = new int[util.db_memory];

        private HedgeWizard main;
        public AnimationManager animan;
        /// <summary>
        /// Records indexed [x][y], matching tiles. Phase 1 of createWorldGraph fills them one
        /// column list at a time.
        /// </summary>
        private List<List<SquareRecord>> squares = new List<List<SquareRecord>>();
        /// <summary>
        /// Pixel size of one world square. Every conversion between world and graph coordinates and
        /// every sprite placement depends on it.
        /// </summary>
        public static int squareSize = 30;
        private int db_currDirtyLoc = 0;
        public bool showSelectedSquare = true;
        /// <summary>
        /// Cursor position in world units. selectedSquare derives its square from util.trunc of
        /// both parts, and setSelectedSquare writes whole numbers here.
        /// </summary>
        public Vector2 cursorLoc = new Vector2(-1, -1);
        /// <summary>
        /// Cache for selectedSquare. It is refreshed whenever the cursor's square coordinates no
        /// longer match the cached record.
        /// </summary>
        private SquareRecord _selectedSquare = null;

        /// <summary>
        /// Cursor container. It holds the squareSelect image plus any hud floatee icons.
        /// updateWorldGraph repositions it every frame and swaps the floatee images.
        /// </summary>
        public Control selectedSquareSprite;
        private ImageControl lostSquareHighlight;
        private ImageControl altarRadiusSprite;
        private Control terrainParent;
        private Control lowerDoodadParent;
        private Control upperDoodadParent;
        public List<Control> preCreatedWinds;

        /// <summary>
        /// Cursor location before the bobbing offset is added, updated every frame.
        /// </summary>
        private Point oldSelectLoc = new Point(0, 0);
        /// <summary>
        /// Bob period constant in ms. sin(t/2000*pi) completes a full cycle every 4000 ms.
        /// </summary>
        private double gazePeriod = 2000;

        /// <summary>
        /// Drifting cloud images, numClouds of them. updateWorldGraph replaces any entry that has
        /// lost its parent.
        /// </summary>
        private List<ImageControl> clouds = new List<ImageControl>();
        private static int numClouds = 8;
        /// <summary>
        /// Z-order for clouds. Phase 0 sets it to one above the sky background, so the value -1
        /// only holds before the first build.
        /// </summary>
        private static int cloudZorder = -1;

        /// <summary>
        /// Clouds spawn with a top edge between 0 and cloudMaxY minus the cloud's height.
        /// </summary>
        private static int cloudMaxY = 100;
        /// <summary>
        /// Default random position jitter for terrain props. createTerrainDoodads overrides it per
        /// terrain (5 for forests, 3 or 8 for mountains).
        /// </summary>
        private int doodadFudge = 8;

        /// <summary>
        /// The next three keys tag doodads with the terrain, structure or resource they stand for.
        /// The getDoodadsWithProperty searches rely on these tags to find a square's sprites again.
        /// </summary>
        private static ControlProperty sp_Terrain = ControlProperties.RegisterProperty("sp_Terrain");
        private static ControlProperty sp_Structure = ControlProperties.RegisterProperty("sp_Structure");
        private static ControlProperty sp_Resource = ControlProperties.RegisterProperty("sp_Resource");
        public static ControlProperty sp_windBlow = ControlProperties.RegisterProperty("sp_windBlow");
        /// <summary>
        /// Cursor offset from the square's top-left pixel. For square (3,2): worldToGraph gives
        /// (70,150), so the cursor sits at (40,129) before bobbing.
        /// </summary>
        private Point _selectedSquareOffset = new Point(-30, -21);
        /// <summary>
        /// Small blank image swapped in for cursor floatee icons whose effect cannot land on the
        /// selected square.
        /// </summary>
        private static RenderableHandle s_smallBlankSquare = RenderSystem.GetRenderableHandle("smallBlankSquare");
        /// <summary>
        /// Cap on soggy marks per square. getNumSoggies also uses it to split the flood level into
        /// per-mark steps.
        /// </summary>
        public static int maxNumSoggies = 20;
        /// <summary>
        /// Marks the inner bar of a wind widget so updateWindBar can find it among the widget's
        /// children.
        /// </summary>
        private static ControlProperty eff_windBarInner = ControlProperties.RegisterProperty("eff_windBarInner");
        /// <summary>
        /// Controls with this tag are skipped by getZOrderFromPosition. Effects, dream bubbles and
        /// wind widgets carry it so they never act as depth anchors for sprites placed later.
        /// </summary>
        public static ControlProperty wg_ignoreForZOrderSearch =
            ControlProperties.RegisterProperty("wg_ignoreForZOrderSearch");
        private static ControlProperty sp_effectType = ControlProperties.RegisterProperty("sp_effectType");

        /// <summary>
        /// Shared result list for every getDoodadsWithProperty search. Each call clears and refills
        /// it, so a caller must finish with one result before running the next search.
        /// </summary>
        private static List<Control> s_DoodadsWithPropertyList = new List<Control>();
        /// <summary>
        /// Batch limits for the create phases. A phase returns once its outer index has advanced
        /// more than the limit past createLoopOuter: with limit 10, one call covers indices 0–11
        /// and the next starts at 12.
        /// </summary>
        private static int createLimitSmall = 10;
        private static int createLimitLarge = 20;
        private int createLoopOuter;
        /// <summary>
        /// -1 means no build is in progress. Values 0 to 5 name the next slice that
        /// createWorldGraph will run.
        /// </summary>
        public int createPhase = -1;

        /// <summary>
        /// Rain squares that currently have a motion line in the altar overlay, with those lines'
        /// looping animations. clearAltarRadiusSprite empties both lists. These lists are only
        /// non-empty while altarRadiusSprite exists.
        /// </summary>
        private List<WSquare> rainLineSquares = new List<WSquare>();
        private List<Animation> rainAnimations = new List<Animation>();
        /// <summary>
        /// Lazily built by nonInteractiveTerrains.
        /// </summary>
        private static List<WSquare.TerrainType> _nonInteractiveTerrains = null;

        /// <summary>
        /// Graph being replaced during a phased build. It is kept here so later phases can copy its
        /// sprite choices, and set to null once phase 5 ends.
        /// </summary>
        private WorldGraph oldGraph;
        /// <summary>
        /// Pixels subtracted from a peasant's graph position to place its sprite's top-left corner.
        /// </summary>
        private static Point peasantOffset = new Point(20, 30);
        /// <summary>
        /// Six peasant images indexed as updatePeasantImage expects: boy plain, gold, food, then
        /// girl plain, gold, food.
        /// </summary>
        private static RenderableHandle[] s_peasantBaseImages = GetPeasantBaseImages();
        private static RenderableHandle s_PeasantUnselected = RenderSystem.GetRenderableHandle("peasant-unselected");

        /// <summary>
        /// Tutorial phase when a tutorial exists, otherwise 1. Phase-locked helper popups are
        /// compared against it.
        /// </summary>
        public int currPhase {
            get {
                if (main.world.tutorial != null) {
                    return main.world.tutorial.currPhase;
                }
                return 1;
            }
        }

        /// <summary>
        /// The world model's square grid, indexed [x][y]. tiles.Count is the width and
        /// tiles[0].Count the height.
        /// </summary>
        private List<List<WSquare>> tiles {
            get { return main.world.tiles; }
        }

        /// <summary>
        /// One record per peasant shown on the graph. PeasantRecord is a struct, so a lookup
        /// returns a copy. The code changes only the sprite and waypoint list that the copy
        /// references, and those objects are shared with the stored record.
        /// </summary>
        private Dictionary<Peasant, PeasantRecord> peasants = new Dictionary<Peasant, PeasantRecord>();

        /// <summary>
        /// Builds no world sprites. A full updateWorldGraph (or createWorldGraph run to phase 5)
        /// must finish first, because the ordinary update path indexes clouds and reads
        /// selectedSquareSprite.
        /// </summary>
        public WorldGraph(HedgeWizard main) {
            this.main = main;
            Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
            MouseTransparent = true;
            animan = new AnimationManager();
        }

        /// <summary>
        /// Counts down the shown popups that have a duration and hides each one that has expired or
        /// has fallen behind the tutorial phase. A null time returns early, so no popup counts down
        /// or hides that frame.
        /// </summary>
        private void updateHelperPopups(GameTime time) {
            if (time == null) {
                return;
            }
            foreach (HelperPopup popup in helpers) {
                if (popup.duration != -1 && popup.isShown()) {
                    // Subtracts elapsed game time, clamped at zero. Example: 300 ms left and a 16
                    // ms frame leaves 284. A duration of -1 means the popup never times out.
                    popup.duration -= util.trunc(time.ElapsedGameTime.TotalMilliseconds);
                    if (popup.duration < 0) {
                        popup.duration = 0;
                    }
                }
                // && binds tighter than ||, so this reads as (phase-locked, shown and from an
                // earlier phase) or (shown with zero time left).
                if (popup.phaseLocked && popup.phase < currPhase && popup.isShown() ||
                    (popup.isShown() && popup.duration == 0)) {
                    popup.hide(this);
                }
            }
        }

        /// <summary>
        /// Builds the level-won screen on the top-level control: a backdrop, a header and footer, a
        /// grid of earned gold, a newly earned gold that glows in, the world shrinking and flying
        /// to a corner, a pacing wizard with waving arms, and the tutorial's achievement list.
        /// Every animation here runs during pause. cleanUpZoomOut detaches the four parent controls
        /// created here.
        /// </summary>
        public void beginZoomOut() {
            wonZoomBackImage = new ImageControl("levelWinBack");
            wonZoomBackImage.Parent = GUI.TopLevelControl;
            wonZoomBackImage.Location = new Point(0, 0);

            photoParent = new Control();
            photoParent.Parent = GUI.TopLevelControl;
            photoParent.Bounds = new Rectangle(300, 70, 400, 200);

            var headerLabel = new LabelControl("You got the gold!", new Color(255, 255, 255, 200),
                HedgeWizard.ft_hugeText);
            headerLabel.Parent = photoParent;
            headerLabel.Location = new Point(0, 0);

            var footerLabel = new LabelControl("Press start to go to the next level", headerLabel.StandardColor,
                HedgeWizard.ft_smallTextBold);

            footerLabel.Parent = photoParent;
            footerLabel.Location = new Point(0, 55);

            goldParent = new Control();
            goldParent.Parent = GUI.TopLevelControl;
            goldParent.Bounds = new Rectangle(761, 48, 500, 600);
            // One gold per finished level, laid out seven per row in 62x40 cells from (-10,255).
            // Example: i=3 gives (176,255); i=9 gives row 1, column 2, which is (114,295).
            int numGoldInHand = main.currentLevel - 1;
            int goldWidth = 62;
            int goldHeight = 40;
            int goldNumPerRow = 7;
            int goldXStart = -10;
            int goldYStart = 255;

            for (int i = 0; i < numGoldInHand; i++) {
                var gold = new ImageControl("wonGold-Fall");
                gold.Parent = goldParent;
                // Levels are numbered from 1, so index i is level i+1. A skipped level shows the
                // grey image.
                if (main.achievements.skippedLevels != null && main.achievements.skippedLevels.Contains(i + 1)) {
                    gold.Image = RenderSystem.GetRenderableHandle("wonGoldGray-Fall");
                }
                gold.Location = new Point(goldXStart + ((i % goldNumPerRow) * goldWidth),
                    goldYStart + ((i / goldNumPerRow) * goldHeight));
            }

            // The new gold takes the next free cell after the earned ones. Example: with 9 earned
            // it lands at cell 9, which is (114,295).
            var loc = new Point(goldXStart + ((numGoldInHand % goldNumPerRow) * goldWidth),
                goldYStart + ((numGoldInHand / goldNumPerRow) * goldHeight));
            fallingGold = new ImageControl("wonGold-Glow");
            fallingGold.Parent = goldParent;
            fallingGold.Location = loc;

            // When the 2500 ms glow fade-in is removed, fallingGoldRemoveEvent runs and settles a
            // plain gold image in the same spot.
            var glowFlash = new StandardColorFadeAnimation(fallingGold, 2500, StandardColorFadeAnimation.fadeType.In);
            glowFlash.runDuringGamePause = true;
            glowFlash.removeEvent = fallingGoldRemoveEvent;
            animan.addAnimation(glowFlash);

            // Each SendToBack puts its control at the back. After these three calls the
            // back-to-front order is hud, backdrop, photo text, then everything else.
            photoParent.SendToBack();
            wonZoomBackImage.SendToBack();
            main.hud.SendToBack();

            // Scale that makes the world 450 pixels wide. For a 1280-wide world that is about
            // 0.35.
            float worldF = ((float) 450) / HedgeWizard.worldDims.X;
            int zoomTimeMs = 1250;
            var zoom = new ScaleDownAnimation(this, zoomTimeMs, new Vector2(1.0f, 1.0f), new Vector2(worldF, worldF),
                BuffMan.buf_fullWorld1, "wonZoomOut", ScaleDownAnimation.alignmentPoint.None,
                ScaleDownAnimation.alignmentPoint.None);
            zoom.autoFinish = false;
            zoom.runDuringGamePause = true;
            animan.addAnimation(zoom);

            // The zoom draws through its own on-screen control. That control is what flies to
            // (784,68), over the same 1250 ms as the shrink.
            Control zoomer = zoom.getOnScreenControl();
            var flyIn = new FlyToAnimation(zoomer, zoomTimeMs, FlyToAnimation.TimeMeasure.Time,
                new Point(784, 68), false);
            flyIn.runDuringGamePause = true;
            animan.addAnimation(flyIn);

            wizardParent = new Control();
            wizardParent.Parent = GUI.TopLevelControl;

            var wizard = new ImageControl("victoryWizard");
            wizard.Parent = wizardParent;
            // Sets the wizard's container to the body image's size and places it at x=100,
            // bottom-aligned with the world area.
            wizardParent.Bounds = new Rectangle(100, HedgeWizard.worldDims.Y - wizard.Height, wizard.Width,
                wizard.Height);

            // Both arms share one y position, are spaced across the body, and are sent behind it
            // so the body overlaps their shoulders.
            var arm1 = new ImageControl("victoryWizardArm");
            arm1.Parent = wizardParent;
            arm1.Location = new Point(17, 185);
            arm1.SendToBack();

            var arm2 = new ImageControl("victoryWizardArm");
            arm2.Parent = wizardParent;
            arm2.Location = new Point(236, arm1.Location.Y);
            arm2.SendToBack();

            // Wizard walks 300 px right in 3000 ms, pauses 500 ms, walks back, and pauses again.
            var wizChain = new ChainedAnimation(true);
            wizChain.runDuringGamePause = true;
            int wizDur = 3000;
            int wizDist = 300;
            int wizWait = 500;

            var wizMove = new FlyToAnimation(wizardParent, wizDur, FlyToAnimation.TimeMeasure.Time,
                new Point(wizardParent.Location.X + wizDist, wizardParent.Location.Y), false);
            wizMove.fadeCurveFn = Animation.tinySoftStartEnd;
            wizChain.addAnimation(wizMove, 0);
            var wizWait1 = new TimeWastingAnimation(wizWait);
            wizChain.addAnimation(wizWait1, 0);
            // The return target is read from wizardParent.Location while the chain is being built,
            // before anything moves, so it is the starting position.
            var wizMove2 = new FlyToAnimation(wizardParent, wizDur, FlyToAnimation.TimeMeasure.Time,
                new Point(wizardParent.Location.X, wizardParent.Location.Y), false);
            wizMove2.fadeCurveFn = Animation.tinySoftStartEnd;
            wizChain.addAnimation(wizMove2, 0);
            var wizWait2 = new TimeWastingAnimation(wizWait);
            wizChain.addAnimation(wizWait2, 0);

            animan.addAnimation(wizChain);
            var armChain = new ChainedAnimation(true);
            armChain.runDuringGamePause = true;

            // Adds five rounds to one chain. Each round moves each arm 20 px away and back, 350 ms
            // per leg, with the direction chosen at random per arm move.
            int numArmMoves = 5;
            int armWaitTime = 350;
            for (int i = 0; i < numArmMoves; i++) {
                generateWizArmMove(armChain, arm1, armWaitTime, numArmMoves, util.flipDice(.5));
                generateWizArmMove(armChain, arm2, armWaitTime, numArmMoves, util.flipDice(.5));
            }

            animan.addAnimation(armChain);
            //placing achievements due to unlocking on this screen
            List<Tutorial.AchRecord> achRecords = null;
            if (main.world.tutorial != null) {
                achRecords = main.world.tutorial.getAchievements();
            }
            if (achRecords != null) {
                // One achievement per 60 px row from y=160, with the badge at x=380. The title and
                // description are stacked to the right and centred on the badge.
                for (int count = 0; count < achRecords.Count; count++) {
                    ImageControl badge;
                    if (achRecords[count].done) {
                        badge = new ImageControl("achWizard");
                    } else {
                        badge = new ImageControl("achWizardNot");
                    }
                    badge.Parent = wonZoomBackImage;
                    badge.Location = new Point(380, 160 + count * 60);

                    var title = new LabelControl(achRecords[count].title, Color.White, HedgeWizard.ft_smallTextBold);
                    title.Parent = wonZoomBackImage;
                    var desc = new LabelControl(achRecords[count].desc, Color.DarkGray, HedgeWizard.ft_smallTextBold);
                    desc.Parent = wonZoomBackImage;

                    int rightOfBadge = 15;
                    int height = title.Height + desc.Height;
                    int spacing = -5;
                    var totalHeight = height + spacing;
                    // Integer division runs before the float cast. Example: a 50 px badge with a
                    // 20 px title and 18 px description gives totalHeight 33; (50-33)/2 is 8, so
                    // the title sits 8 px below the badge top.
                    title.Location = new Point(badge.Location.X + badge.Width + rightOfBadge,
                        badge.Location.Y + util.round((float) ((badge.Height - totalHeight) / 2)));
                    desc.Location = new Point(title.Location.X, title.Location.Y + title.Height + spacing);
                }
            }
        }

        /// <summary>
        /// Adds two legs to the chain: a move 20 px away (down when up is true, since screen y
        /// grows downward) and a move back. Both targets are taken from the arm's location at build
        /// time, so every round returns the arm to where it started.
        /// </summary>
        private double generateWizArmMove(ChainedAnimation anim, Control arm, int animTime, int numArmMoves, bool up) {
            int moveDist = 20;
            var moveAway = new FlyToAnimation(arm, animTime, FlyToAnimation.TimeMeasure.Time,
                new Point(arm.Location.X, arm.Location.Y + moveDist * (up ? 1 : -1)), false);
            anim.addAnimation(moveAway, 0);
            var moveBack = new FlyToAnimation(arm, animTime, FlyToAnimation.TimeMeasure.Time,
                new Point(arm.Location.X, arm.Location.Y), false);
            anim.addAnimation(moveBack, 0);
            return moveAway.animTime;
        }

        /// <summary>
        /// Runs when the glow fade-in is removed. It puts a plain gold image at the glow's position
        /// and z-order, then fades the glow out over 5000 ms with removeWhenDone set, leaving the
        /// settled gold in its place.
        /// </summary>
        private void fallingGoldRemoveEvent() {
            var landedGold = new ImageControl("wonGold-Fall");
            landedGold.Parent = fallingGold.Parent;
            landedGold.Location = new Point(fallingGold.Location.X, fallingGold.Location.Y);
            landedGold.ZOrder = fallingGold.ZOrder;
            var glowFade = new StandardColorFadeAnimation(fallingGold, 5000, StandardColorFadeAnimation.fadeType.Out);
            glowFade.removeWhenDone = true;
            glowFade.runDuringGamePause = true;
            animan.addAnimation(glowFade);
        }

        /// <summary>
        /// The square must already have its dirty flag set, which is asserted after queuing.
        /// Duplicates are not filtered here.
        /// </summary>
        public void addDirtyTile(WSquare square) {
            dirtyTiles.Enqueue(square);
            util.assert(square.dirty, "Only dirty things go in the queue");
        }

        /// <summary>
        /// Average of the per-frame redraw counts over the last util.db_memory frames.
        /// </summary>
        public double getAverageDirtyCount() {
            return util.getAverageCount(db_dirtyCount);
        }

        public double getMaxDirtyCount() {
            return util.getMaxCount(db_dirtyCount);
        }

        /// <summary>
        /// Same statistics as the dirty-tile methods, for animan's animation counts.
        /// </summary>
        public double getAverageAnimCount() {
            return util.getAverageCount(animan.db_animCount);
        }

        public double getMaxAnimCount() {
            return util.getMaxCount(animan.db_animCount);
        }

        /// <summary>
        /// Sets the dirty flag on each in-bounds square among the eight around sr, so edge and
        /// corner squares touch fewer. Water tiles call this after they change, because each
        /// neighbour's water mask includes this square.
        /// </summary>
        private void dirtyMyNeighbors(SquareRecord sr) {
            if (main.world.inBounds(sr.square.x - 1, sr.square.y)) {
                main.world.getSquare(sr.square.x - 1, sr.square.y).dirty = true;
            }
            if (main.world.inBounds(sr.square.x - 1, sr.square.y - 1)) {
                main.world.getSquare(sr.square.x - 1, sr.square.y - 1).dirty = true;
            }
            if (main.world.inBounds(sr.square.x - 1, sr.square.y + 1)) {
                main.world.getSquare(sr.square.x - 1, sr.square.y + 1).dirty = true;
            }

            if (main.world.inBounds(sr.square.x + 1, sr.square.y)) {
                main.world.getSquare(sr.square.x + 1, sr.square.y).dirty = true;
            }
            if (main.world.inBounds(sr.square.x + 1, sr.square.y - 1)) {
                main.world.getSquare(sr.square.x + 1, sr.square.y - 1).dirty = true;
            }
            if (main.world.inBounds(sr.square.x + 1, sr.square.y + 1)) {
                main.world.getSquare(sr.square.x + 1, sr.square.y + 1).dirty = true;
            }

            if (main.world.inBounds(sr.square.x, sr.square.y + 1)) {
                main.world.getSquare(sr.square.x, sr.square.y + 1).dirty = true;
            }
            if (main.world.inBounds(sr.square.x, sr.square.y - 1)) {
                main.world.getSquare(sr.square.x, sr.square.y - 1).dirty = true;
            }
        }

        /// <summary>
        /// Places the highlight centred on the square with z padding 100, then moves it to the last
        /// child index of the graph so it draws over everything. A null square does nothing.
        /// </summary>
        public void showLostSquareHighlight(WSquare square) {
            if (square != null) {
                SquareRecord sr = getSquare(square.x, square.y);
                lostSquareHighlight = createAlignedSprite(sr, spriteAlignment.Middle, "lostHighlight", 0, 0, this, 100);
                lostSquareHighlight.ZOrder = ChildControls.Count - 1;
            }
        }

        /// <summary>
        /// Finishes and forgets every rain motion line, then detaches the overlay. It expects
        /// altarRadiusSprite to be set. Callers keep to that because rainLineSquares only holds
        /// entries while the overlay exists.
        /// </summary>
        private void clearAltarRadiusSprite() {
            rainLineSquares.Clear();
            foreach (Animation anim in rainAnimations) {
                anim.Finish(false);
            }
            rainAnimations.Clear();
            altarRadiusSprite.Parent = null;
            altarRadiusSprite = null;
        }

        /// <summary>
        /// Per-frame entry point. While a build is requested or under way, it runs one
        /// createWorldGraph slice and returns, so a full rebuild takes several calls. Otherwise it
        /// redraws dirty squares, ticks animations, updates peasants, moves the cursor, maintains
        /// the altar overlay and updates helper popups.
        /// </summary>
        public void updateWorldGraph(bool full, GameTime time, WorldGraph oldGraph) {
            if (full || createPhase != -1) {
                createWorldGraph(oldGraph);
                // Keeps wind controls created elsewhere drawn above the layers that are being
                // rebuilt.
                if (preCreatedWinds != null) {
                    foreach (Control wind in preCreatedWinds) {
                        wind.BringToFront();
                    }
                }
                return;
            }

            // create any clouds that arent' on the graph
            for (int i = 0; i < numClouds; i++) {
                // Recreates any cloud that has lost its parent. With both x bounds null, minX
                // equals maxX equals -width, so rand.Next(0) gives 0 and the new cloud starts just
                // off the left edge.
                if (clouds[i].Parent == null) {
                    clouds[i] = createCloudAnimation(this, cloudZorder, animan, null, null, 0, cloudMaxY, false);
                }
            }

            // otherwise, we only update a small amount every frame to avoid chugging
            // on a full update

            int numIters;
            util.assert(dirtyTiles.Count <= 924, "Why are more squares than exist dirty?");
            // Caps the work per frame. Example: 25 dirty squares are redrawn as 10, 10 and 5 over
            // three frames.
            for (numIters = 0; numIters < 10 && dirtyTiles.Count > 0; numIters++) {
                WSquare sq = dirtyTiles.Dequeue();
                regenerateSprite(squares[sq.x][sq.y]);
            }

            // Records this frame's redraw count in the ring buffer for the dirty-count statistics.
            db_dirtyCount[db_currDirtyLoc] = numIters;
            db_currDirtyLoc++;
            if (db_currDirtyLoc >= util.db_memory) {
                db_currDirtyLoc = 0;
            }

            animan.Update(time, main.loop.paused);

            // Wind controls only need forcing to the front during a build. The first ordinary
            // frame drops the list.
            if (preCreatedWinds != null) {
                preCreatedWinds = null;
            }
            updateWorldPeasants(time);

            int gazeModifierY = 0;
            if (time != null) {
                // Vertical bob of up to ±2 px with a 4000 ms cycle. Example: t=1000 ms gives
                // sin(pi/2)*2, which is +2. A null time leaves the cursor unbobbed.
                gazeModifierY = util.round(Math.Sin((time.TotalGameTime.TotalMilliseconds/gazePeriod)*Math.PI)*2);
            }

            // selectedSquare is dereferenced without a check, so cursorLoc must point at a square
            // inside the built grid by this point.
            Point squareLoc = worldToGraph(selectedSquare.square.x, selectedSquare.square.y);
            var newPoint = new Point(squareLoc.X + selectedSquareOffset.X, squareLoc.Y + selectedSquareOffset.Y);

            oldSelectLoc.X = newPoint.X;
            oldSelectLoc.Y = newPoint.Y;
            newPoint.Y += gazeModifierY;
            selectedSquareSprite.Location = newPoint;

            if (showSelectedSquare) {
                selectedSquareSprite.BringToFront();
            } else if (selectedSquareSprite.Parent != null) {
                selectedSquareSprite.Parent = null;
            }

            // Children tagged with a floatee type preview a spell on the selected square. Where
            // the effect cannot be set, the icon's image is parked in hud_oldImage and replaced by
            // the small blank square. Where it can, the parked image is restored and the tag
            // removed.
            foreach (Control sprite in selectedSquareSprite.ChildControls) {
                if (sprite.HasProperty(WorldHud.hud_floateeType)) {
                    // not quite dynamic enough to be a hudflotee
                    var icon = (ImageControl) sprite;
                    WSquare.EffectType type = icon.GetProperty<WSquare.EffectType>(WorldHud.hud_floateeType);
                    if (main.world.canSetEffect(type, selectedSquare.square.x, selectedSquare.square.y)) {
                        // if the thing i project on can support it, get rid of any outline
                        if (sprite.HasProperty(WorldHud.hud_oldImage)) {
                            icon.Image = sprite.GetProperty<RenderableHandle>(WorldHud.hud_oldImage);
                            icon.RemoveProperty(WorldHud.hud_oldImage);
                        }
                    } else if (!main.world.canSetEffect(type, selectedSquare.square.x, selectedSquare.square.y)) {
                        //if it can't, reduce the size of the projector to avoid being wierd
                        if (!icon.HasProperty(WorldHud.hud_oldImage)) {
                            icon.SetProperty(WorldHud.hud_oldImage, icon.Image);
                            icon.Image = s_smallBlankSquare;
                        }
                    }
                }
            }

            // The overlay belongs to the square it was drawn for. Moving the selection elsewhere
            // removes it first, so a new one can be built below if the new square is an altar.
            if (altarRadiusSprite != null &&
                altarRadiusSprite.GetProperty<SquareRecord>(ar_AssociatedSquare) != selectedSquare) {
                clearAltarRadiusSprite();
            }
            if (selectedSquare.square.structure == WSquare.StructureType.Altar && altarRadiusSprite == null) {
                int windPower = GameLoop.windRadius;
                altarRadiusSprite = new ImageControl("windOverlay");
                altarRadiusSprite.Parent = this;
                // selectedSquareSprite.Location minus the offset is the square's corner plus the
                // current bob, so the overlay starts windRadius squares up and left of the altar.
                // Example: radius 3 puts it 90 px up and 90 px left.
                altarRadiusSprite.Location = new Point(selectedSquareSprite.Location.X - selectedSquareOffset.X - (windPower*squareSize),
                    selectedSquareSprite.Location.Y - selectedSquareOffset.Y - (windPower*squareSize));

                altarRadiusSprite.SetProperty(ar_AssociatedSquare, selectedSquare);
                altarRadiusSprite.BringToFront();
                // For each rain square, takes its position shifted by its rainMoveDelta relative
                // to the altar. If that falls inside the wind box but not on the altar itself, it
                // draws a looping line that points away from the altar to the edge of a box one
                // square larger.
                foreach (var rainSquare in main.loop.squareRecords[WSquare.EffectType.Rain]) {
                    WSquare.SquareEffect rain = rainSquare.getEffect(WSquare.EffectType.Rain);
                    double xDelt = util.abs(rainSquare.x + rain.rainMoveDelta.X - selectedSquare.square.x);
                    double yDelt = util.abs(rainSquare.y + rain.rainMoveDelta.Y - selectedSquare.square.y);
                    int xSign = util.sign(rainSquare.x + rain.rainMoveDelta.X - selectedSquare.square.x);
                    int ySign = util.sign(rainSquare.y + rain.rainMoveDelta.Y - selectedSquare.square.y);
                    if (xDelt <= windPower && yDelt <= windPower) {
                        if (xDelt != 0 || yDelt != 0) {
                            float radius = GameLoop.windRadius + 1;
                            // Extends the ray from the altar through the rain square out to
                            // Chebyshev distance radius. Example: radius 4, dx=2, dy=1 gives slope
                            // 0.5, xDelt=4-2=2 and yDelt=0.5*4-1=1, so the line ends at (+2,+1).
                            // When dx is 0 the slope is infinite, so the else branch runs and
                            // xDelt becomes 0.
                            double slope = yDelt/xDelt;
                            if (xDelt > yDelt) {
                                xDelt = radius - xDelt;
                                yDelt = slope*radius - yDelt;
                            } else {
                                yDelt = radius - yDelt;
                                xDelt = (radius/slope) - xDelt;
                            }
                            xDelt *= xSign;
                            yDelt *= ySign;

                            Point graphLoc = worldToGraph(rainSquare.x, rainSquare.y);
                            Point graphLoc2 = worldToGraph(rainSquare.x + xDelt, rainSquare.y + yDelt);
                            // Both line ends come from worldToGraph, which gives a square's
                            // top-left corner, and both are raised 5 px.
                            graphLoc.Y -= 5;
                            graphLoc2.Y -= 5;
                            var line = new ImageControl("rainMove");
                            line.Parent = upperDoodadParent;
                            line.Location = graphLoc;
                            var anim = new FlyToAnimation(line, 75, FlyToAnimation.TimeMeasure.Rate, graphLoc2, true);
                            anim.loop = true;
                            // A random 0–99 ms start delay staggers the looping lines.
                            anim.remainingStartDelay = util.rand.Next(100);
                            anim.runDuringGamePause = true;
                            animan.addAnimation(anim);
                            rainAnimations.Add(anim);
                            rainLineSquares.Add(rainSquare);
                        }
                    }
                }
            }
            updateHelperPopups(time);
        }

        /// <summary>
        /// Redraws one dequeued square. It refreshes its water tile, swaps terrain props when the
        /// terrain changed, rebuilds rivers if the bed dried up, updates effects, and removes
        /// resource and structure sprites the square no longer has. Blank-terrain squares skip all
        /// of this and only have their dirty flag cleared.
        /// </summary>
        private void regenerateSprite(SquareRecord sr) {
            if (sr.square.terrain != WSquare.TerrainType.Blank) {
                updateOceanOrWaterTile(sr, null);
                if (sr.currentTerrain != sr.square.terrain) {
                    if (sr.doodads != null) {
                        // Walks backwards because RemoveAt shifts the later entries down.
                        for (int count = sr.doodads.Count - 1; count >= 0; count--) {
                            if (sr.doodads[count].HasProperty(sp_Terrain)) {
                                animan.removeAnimations(sr.doodads[count]);
                                var terrainFade = new StandardColorFadeAnimation((ImageControl) sr.doodads[count], 1000,
                                    StandardColorFadeAnimation.fadeType.Out);
                                terrainFade.runDuringGamePause = true;
                                animan.addAnimation(terrainFade);
                                // The old prop leaves the record at once while it fades out. Later
                                // sp_Terrain searches on this square therefore find only the new
                                // prop.
                                sr.doodads.RemoveAt(count);
                            }
                        }
                    }
                    createTerrainDoodads(sr, null, true);
                    sr.currentTerrain = sr.square.terrain;
                }
                // A square that stopped being a riverbed still holds a river tile. makeNotRiver
                // rebuilds it and its four neighbours, whose connectors pointed into it.
                if (sr.riverTile != null && !sr.square.riverBed) {
                    makeNotRiver(sr);
                }
                updateEffects(sr, false);
                if (sr.doodads != null) {
                    foreach (Control doodad in sr.doodads) {
                        // A resource sprite whose type no longer matches the square is removed.
                        // Rain, earth, wind and fire resources off mountain terrain fly away and
                        // fade; any other is dropped at once.
                        if (doodad.HasProperty(sp_Resource) &&
                            doodad.GetProperty<WSquare.EffectType>(sp_Resource) != sr.square.resource) {
                            WSquare.EffectType oldResource = doodad.GetProperty<WSquare.EffectType>(sp_Resource);
                            if ((oldResource == WSquare.EffectType.Rain || oldResource == WSquare.EffectType.Earth ||
                                 oldResource == WSquare.EffectType.Wind || oldResource == WSquare.EffectType.Fire) &&
                                sr.square.terrain != WSquare.TerrainType.Mountain) {
                                var flyAway = new FlyToAnimation(doodad, 1000, FlyToAnimation.TimeMeasure.Rate,
                                    new Point(1080, 574), true);
                                flyAway.runDuringGamePause = true;
                                animan.addAnimation(flyAway);
                                var fadeAway = new StandardColorFadeAnimation((ImageControl) doodad, 800,
                                    StandardColorFadeAnimation.fadeType.Out);
                                fadeAway.runDuringGamePause = true;
                                fadeAway.fadeCurveFn = Animation.squaredFadeCurve;
                                animan.addAnimation(fadeAway);
                                // The flying sprite leaves the record first and is then moved to
                                // the hud, so later regenerations do not find it while it
                                // animates.
                                unregisterSprite(sr, doodad);
                                doodad.Parent = HedgeWizard.staticMain.hud;
                            } else {
                                removeSprite(sr, doodad, false);
                            }
                            // Only removal is handled here. Replacing one resource with another
                            // trips this assert.
                            util.assert(sr.square.resource == WSquare.EffectType.None,
                                "We switched a resource ... that's not a case I've handled");
                            // Breaks out because unregistering changed sr.doodads, and a List
                            // cannot continue a foreach after being modified. The same applies to
                            // the structure loop below.
                            break;
                        }
                    }
                    if (sr.square.structure == WSquare.StructureType.None) {
                        foreach (Control doodad in sr.doodads) {
                            if (doodad.HasProperty(sp_Structure)) {
                                removeSprite(sr, doodad, true);
                                break;
                            }
                        }
                    }
                }
            }
            // Clears the dirty flag only. The caller has already dequeued the square.
            sr.square.clearDirtyNoListRemove();
        }

        /// <summary>
        /// Returns 22 when any of four pairings of adjacent connector values matches (for example
        /// N=1 with E=2), otherwise 10.
        /// </summary>
        private int getCornerRadius(riverTile rt) {
            int[] dirs = rt.connections.connections;
            if (dirs[riverTile.squareConnections.N] == 1 && dirs[riverTile.squareConnections.E] == 2 ||
                dirs[riverTile.squareConnections.E] == 1 && dirs[riverTile.squareConnections.S] == 1 ||
                dirs[riverTile.squareConnections.S] == 2 && dirs[riverTile.squareConnections.W] == 1 ||
                dirs[riverTile.squareConnections.W] == 2 && dirs[riverTile.squareConnections.N] == 2) {
                return 22;
            }
            return 10;
        }

        /// <summary>
        /// Brings the sprites of every effect type below LastEffect in line with the square. Soggy,
        /// Water, Fire and Wind have their own cases and end with continue. All other types fall
        /// through to the shared code below the switch, which keeps at most one sp_effectType
        /// sprite per effect. initialLoad skips the fade-ins and cross-fades.
        /// </summary>
        private void updateEffects(SquareRecord sr, bool initialLoad) {
            for (int count = 0; count < (int)WSquare.EffectType.LastEffect; count++) {
                var effect = (WSquare.EffectType) count;
                switch (effect) {
                    case WSquare.EffectType.Soggy: {
                        if (!sr.square.hasEffect(WSquare.EffectType.Soggy)) {
                            if (sr.soggyParent != null) {
                                var soggyFade = new StandardColorFadeAnimation(sr.soggyParent, 750,
                                    StandardColorFadeAnimation.fadeType.Out, true);
                                animan.addAnimation(soggyFade);
                                sr.soggyParent = null;
                            }
                            continue;
                        }
                        // The soggy container reaches 5 px past each side of the square, so a 30
                        // px square gets a 40x40 area.
                        int soggyBorder = 5;
                        if (sr.soggyParent == null) {
                            sr.soggyParent = new Control();
                            sr.soggyParent.Parent = lowerDoodadParent;
                            Point soggyLoc = worldToGraph(sr.square.x, sr.square.y);
                            sr.soggyParent.Bounds = new Rectangle(soggyLoc.X - soggyBorder, soggyLoc.Y - soggyBorder,
                                squareSize + 2*soggyBorder, squareSize + 2*soggyBorder);
                        }
                        // Adds random soggy marks until the count matches getNumSoggies for the
                        // effect's age, never going past maxNumSoggies.
                        while (sr.soggyParent.ChildControls.Count <
                               getNumSoggies(sr.square.getEffect(WSquare.EffectType.Soggy).time, sr.square.riverBed) &&
                               sr.soggyParent.ChildControls.Count < maxNumSoggies) {
                            string soggyName = util.getSubrenderable("soggy", util.rand.Next(3));
                            var soggy = new ImageControl(soggyName);
                            soggy.Parent = sr.soggyParent;
                            GlyphInfo soggyGlyph = default(GlyphInfo);
                            RenderSystem.GetGlyphInfo(soggyName, out soggyGlyph);
                            int inset = -1*soggyBorder;
                            // Width/2 is integer division before the cast. Example: a 6 px wide
                            // mark gives rand.Next(30-6+10) plus 3-5, so x ranges from -2 to 31
                            // inside the padded container.
                            soggy.Location = new Point(
                                util.rand.Next(squareSize - soggyGlyph.Width - 2*inset) +
                                util.round((float) (soggyGlyph.Width/2)) + inset,
                                util.rand.Next(squareSize - soggyGlyph.Height - 2*inset) +
                                util.round((float) (soggyGlyph.Height/2)) + inset);
                        }
                        // Removes randomly chosen marks while there are more than the age calls
                        // for.
                        while (sr.soggyParent.ChildControls.Count >
                               getNumSoggies(sr.square.getEffect(WSquare.EffectType.Soggy).time, sr.square.riverBed)) {
                            Control extraSoggy =
                                sr.soggyParent.ChildControls[util.rand.Next(sr.soggyParent.ChildControls.Count)];
                            extraSoggy.Parent = null;
                        }
                        continue;
                    }
                    case WSquare.EffectType.Water: {
                        // Only riverbeds take this path, and only when the Water effect disagrees
                        // with the tile's wet flag. The || short-circuit means riverTile is read
                        // only for riverbeds, which always have one after phase 2.
                        if (!sr.square.riverBed || sr.square.hasEffect(WSquare.EffectType.Water) == sr.riverTile.wet) {
                            continue;
                        }
                        riverTile oldTile = sr.riverTile;
                        // The old tile's animations are finished before the replacement is built,
                        // so none of them keep driving the outgoing image.
                        List<Animation> oldAnims = animan.getAnimations(oldTile);
                        foreach (Animation oldAnim in oldAnims) {
                            oldAnim.Finish(false);
                            animan.removeAnimation(oldAnim);
                        }
                        // The copy takes the opposite wet state, copies the old tile's parent,
                        // position and z-order, and rebuilds its image name from its connectors.
                        // On a live change the two tiles then cross-fade over 750 ms.
                        sr.riverTile = new riverTile(sr.riverTile);
                        sr.riverTile.setWet(!oldTile.wet);
                        sr.riverTile.Parent = oldTile.Parent;
                        sr.riverTile.Location = oldTile.Location;
                        sr.riverTile.ZOrder = oldTile.ZOrder;
                        sr.riverTile.createChildControls(null);
                        if (initialLoad) {
                            continue;
                        }
                        var oldTileFade = new StandardColorFadeAnimation(oldTile, 750,
                            StandardColorFadeAnimation.fadeType.Out, true);
                        animan.addAnimation(oldTileFade);
                        var newTileFade = new StandardColorFadeAnimation(sr.riverTile, 750,
                            StandardColorFadeAnimation.fadeType.In, true);
                        animan.addAnimation(newTileFade);
                        continue;
                    }
                    case WSquare.EffectType.Fire: {
                        // Fire is drawn only on forests, by swapping the forest prop's image.
                        // Indexing [0] requires that prop to exist, which createTerrainDoodads
                        // guarantees for forest squares.
                        if (sr.square.terrain != WSquare.TerrainType.Forest) {
                            continue;
                        }
                        if (!sr.square.hasEffect(WSquare.EffectType.Fire)) {
                            var forest = (ImageControl) getDoodadsWithPropertyTerrainType(sr.doodads, sp_Terrain,
                                WSquare.TerrainType.Forest)[0];
                            if (RenderSystem.GetRenderableName(forest.Image).Contains("fire")) {
                                // Strips the fire part of the image name (from the second dash to
                                // the end) and stops the flicker.
                                forest.Image = util.FindReplacementImage(forest.Image, ImageNameComponent.SecondDashIndex,
                                    ImageNameComponent.EndOfString);
                                animan.removeAnimations(forest);
                            }
                            continue;
                        }
                        var burningForest = (ImageControl) getDoodadsWithPropertyTerrainType(sr.doodads, sp_Terrain,
                            WSquare.TerrainType.Forest)[0];
                        if (RenderSystem.GetRenderableName(burningForest.Image).Contains("fire")) {
                            continue;
                        }
                        // Appends the fire component to the image name and cycles its frames every
                        // 50–84 ms.
                        burningForest.Image = util.FindReplacementImage(burningForest.Image, ImageNameComponent.EndOfString,
                            ImageNameComponent.Fire);
                        var burn = new CyclingAnimation(burningForest);
                        burn.addAnimationWait(50 + util.rand.Next(35));
                        animan.addAnimation(burn);
                        continue;
                    }
                    case WSquare.EffectType.Wind: {
                        // Wind is drawn only where an altar sprite exists. fullWindSpin records
                        // which spin is running, so each branch below runs only on a change of
                        // state, apart from the last, which refreshes the bar.
                        List<Control> altars = getDoodadsWithPropertyStructureType(sr.doodads, sp_Structure,
                            WSquare.StructureType.Altar);
                        if (altars.Count <= 0) {
                            continue;
                        }
                        Control altar = altars[0];
                        if (sr.square.hasEffect(WSquare.EffectType.Wind) && !sr.fullWindSpin) {
                            animan.removeAnimations(altar);
                            CyclingAnimation spin = createFullAltarSpin(sr, altar);
                            // Builds the wind widget: a background with an inner bar inset 5 px,
                            // placed 2 px left of and 26 px below the square's corner, with z
                            // padding 100 so it sits over nearby sprites.
                            var windParent = new Control();
                            windParent.Parent = upperDoodadParent;
                            windParent.MouseTransparent = true;
                            windParent.SetProperty(debug_AssociatedSquare, sr);
                            windParent.SetProperty(wg_ignoreForZOrderSearch, true);
                            var windBackground = new ImageControl("eff-Wind-Background");
                            windBackground.Parent = windParent;
                            windBackground.Location = new Point(0, 0);
                            var windBar = new ImageControl("eff-Wind-Bar");
                            windBar.Parent = windParent;
                            windBar.Location = new Point(5, 5);
                            windBar.SetProperty(eff_windBarInner, true);
                            var barSize = new Size(windBar.Width, windBar.Height);
                            // The bar is fixed at its natural size and anchored top-left, so
                            // updateWindBar can shorten it by changing only the width.
                            windBar.ImageLayout = ContentLayout.TopLeft;
                            windBar.Size = barSize;
                            windParent.Size = new Size(windBackground.Width, windBackground.Height);
                            Point windLoc = worldToGraph(sr.square.x, sr.square.y);
                            windParent.Location = new Point(windLoc.X - 2, windLoc.Y + 26);
                            windParent.ZOrder = getZOrderFromPosition(windParent, upperDoodadParent, 100);
                            windParent.SetProperty(sp_effectType, WSquare.EffectType.Wind);
                            sr.addDoodad(windParent);
                            updateWindBar(sr, altar, spin);
                            continue;
                        }
                        if (!sr.square.hasEffect(WSquare.EffectType.Wind) && sr.fullWindSpin) {
                            animan.removeAnimations(altar);
                            createShorterAltarSpin(sr, altar);
                            List<Control> windSprites = getDoodadsWithPropertyEffectType(sr.doodads, sp_effectType,
                                WSquare.EffectType.Wind);
                            removeSprites(sr, windSprites, true);
                            continue;
                        }
                        if (sr.square.hasEffect(WSquare.EffectType.Wind) && sr.fullWindSpin) {
                            // While wind continues, the altar's first animation is the full spin
                            // created above. Its frame timing and the bar are updated from the
                            // wind's age.
                            var altarAnim = (CyclingAnimation) animan.getFirstAnimation(altar);
                            updateWindBar(sr, altar, altarAnim);
                        }
                        continue;
                    }
                }

                // This list is the shared search result. It is used up before any other search
                // runs in this iteration.
                List<Control> effectSprites = getDoodadsWithPropertyEffectType(sr.doodads, sp_effectType, effect);
                util.assert(effectSprites.Count <= 1, "This list should only ever have one item");
                if (!sr.square.hasEffect(effect)) {
                    removeSprites(sr, effectSprites, true);
                    // When a rain cloud that has a line in the altar overlay disappears, the whole
                    // overlay is cleared. The overlay is then rebuilt on the next update while the
                    // altar stays selected.
                    if (effect == WSquare.EffectType.Rain && rainLineSquares.Contains(sr.square)) {
                        clearAltarRadiusSprite();
                    }
                } else if (effectSprites.Count == 0) {
                    // Only Zombie, Wind, Rain and Smoke sprites are expected to be created here.
                    // Any other type reaching this point trips the assert.
                    if (effect != WSquare.EffectType.Zombie && effect != WSquare.EffectType.Wind &&
                        effect != WSquare.EffectType.Rain && effect != WSquare.EffectType.Smoke) {
                        util.assert(false, "This code wasn't intended for those");
                    }
                    // A zombie aimed at a peasant also shows a dream bubble of the target's
                    // structure, offset (7,-25). The bubble fades over 200 ms on load, or over
                    // roughly peasantMoveWait minus 0–500 ms during play.
                    if (effect == WSquare.EffectType.Zombie &&
                        sr.square.getEffect(WSquare.EffectType.Zombie).peasantTarget != null) {
                        var dream = createAlignedSprite(sr, spriteAlignment.Middle,
                            "zombie-dream-" + sr.square.getEffect(WSquare.EffectType.Zombie).peasantTarget.structure,
                            new Point(0, 0), new Point(7, -25), upperDoodadParent, 30);
                        dream.SetProperty(wg_ignoreForZOrderSearch, true);
                        var dreamFade = new StandardColorFadeAnimation(dream,
                            initialLoad ? 200.0 : GameLoop.peasantMoveWait - 500.0 + util.rand.Next(500),
                            StandardColorFadeAnimation.fadeType.Out);
                        animan.addAnimation(dreamFade);
                    }
                    int numVariations = -1;
                    int yOffset = 0;
                    if (effect == WSquare.EffectType.Smoke) {
                        numVariations = 2;
                    }
                    if (effect == WSquare.EffectType.Zombie) {
                        yOffset = -5;
                    }
                    // The sprite name is "eff-" plus the effect. Smoke adds "-0" or "-1". Zombies
                    // sit 5 px higher and use z padding 10 instead of 100.
                    var effectSprite = createAlignedSprite(sr, spriteAlignment.Middle,
                        "eff-" + effect + (numVariations != -1 ? "-" + util.rand.Next(numVariations) : ""),
                        new Point(0, 0), new Point(0, yOffset), upperDoodadParent,
                        effect != WSquare.EffectType.Zombie ? 100 : 10);
                    if (!initialLoad && effect != WSquare.EffectType.Zombie) {
                        var fadeIn = new StandardColorFadeAnimation(effectSprite, 400, StandardColorFadeAnimation.fadeType.In);
                        fadeIn.runDuringGamePause = true;
                        animan.addAnimation(fadeIn);
                    }
                    effectSprite.SetProperty(wg_ignoreForZOrderSearch, true);
                    // Rain cycles frames every 100–139 ms and smoke every 50–89 ms. Rain also
                    // floats 1 px vertically over 2000 ms, starting at a random phase from 0 to
                    // 0.9.
                    int baseWait = 50;
                    int waitRange = 40;
                    if (effect == WSquare.EffectType.Rain) {
                        baseWait = 100;
                    }
                    if (effect == WSquare.EffectType.Rain || effect == WSquare.EffectType.Smoke) {
                        var cycler = new CyclingAnimation(effectSprite);
                        cycler.addAnimationWait(baseWait + util.rand.Next(waitRange));
                        animan.addAnimation(cycler);
                    }
                    if (effect == WSquare.EffectType.Rain) {
                        var floater = new FloatingAnimation(effectSprite, 2000, new Point(0, 1), util.rand.Next(10)/10.0);
                        animan.addAnimation(floater);
                    }
                    effectSprite.SetProperty(sp_effectType, effect);
                    sr.addDoodad(effectSprite);
                }
            }
        }

        /// <summary>
        /// Squares outside the world count as Blank, so map edges look like non-interactive
        /// terrain.
        /// </summary>
        private WSquare.TerrainType getEffectiveTerrain(int sx, int sy) {
            if (main.world.inBounds(sx, sy)) {
                return main.world.getSquare(sx, sy).terrain;
            }
            return WSquare.TerrainType.Blank;
        }

        /// <summary>
        /// Checks only the four orthogonal neighbours. Diagonals do not count.
        /// </summary>
        private bool allNeighborTerrains(int sx, int sy, List<WSquare.TerrainType> possibleTerrains) {
            if (!possibleTerrains.Contains(getEffectiveTerrain(sx - 1, sy))) {
                return false;
            }
            if (!possibleTerrains.Contains(getEffectiveTerrain(sx + 1, sy))) {
                return false;
            }
            if (!possibleTerrains.Contains(getEffectiveTerrain(sx, sy - 1))) {
                return false;
            }
            if (!possibleTerrains.Contains(getEffectiveTerrain(sx, sy + 1))) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mountain, Blank and Ocean. The list is built once and shared by every graph.
        /// </summary>
        private static List<WSquare.TerrainType> nonInteractiveTerrains {
            get {
                if (_nonInteractiveTerrains == null) {
                    _nonInteractiveTerrains = new List<WSquare.TerrainType>();
                    _nonInteractiveTerrains.Add(WSquare.TerrainType.Mountain);
                    _nonInteractiveTerrains.Add(WSquare.TerrainType.Blank);
                    _nonInteractiveTerrains.Add(WSquare.TerrainType.Ocean);
                }
                return _nonInteractiveTerrains;
            }
        }

        private void createGrassTexture(SquareRecord sr, WorldGraph oldGraph) {
        }

        /// <summary>
        /// Adds one random terrain prop for forest, burnt forest and mountain squares; other
        /// terrains get none. When the old graph has exactly one matching prop for the square, its
        /// image and position are reused so a rebuilt map looks the same.
        /// </summary>
        private void createTerrainDoodads(SquareRecord sr, WorldGraph oldGraph, bool fade) {
            int numVariations = 0;
            string baseImageName = null;
            int fudge = doodadFudge;
            switch (sr.square.terrain) {
                case WSquare.TerrainType.Forest:
                    if (!sr.square.riverBed) {
                        baseImageName = "Forest";
                        numVariations = 4;
                    } else {
                        baseImageName = "ForestRiver";
                        numVariations = 2;
                    }
                    fudge = 5;
                    break;
                case WSquare.TerrainType.BurnForest:
                    numVariations = 3;
                    baseImageName = "burntForest";
                    fudge = 5;
                    break;
                case WSquare.TerrainType.Mountain:
                    fudge = 3;
                    if (!sr.square.riverBed) {
                        baseImageName = "Mountains";
                        numVariations = 3;
                        // A mountain whose four neighbours are all mountain, blank or off-map may
                        // wander 8 px instead of 3.
                        if (allNeighborTerrains(sr.square.x, sr.square.y, nonInteractiveTerrains)) {
                            fudge = 8;
                        }
                    } else {
                        baseImageName = "Mountains-River";
                        numVariations = 1;
                    }
                    break;
            }
            if (baseImageName != null) {
                ImageControl oldVersion = null;
                if (oldGraph != null) {
                    SquareRecord oldSquare = oldGraph.getSquare(sr.square.x, sr.square.y);
                    if (oldSquare != null) {
                        List<Control> terrainDoodads = getDoodadsWithPropertyTerrainType(oldSquare.doodads, sp_Terrain,
                            sr.square.terrain);
                        if (terrainDoodads.Count == 1) {
                            oldVersion = (ImageControl) terrainDoodads[0];
                        }
                    }
                }
                // Variants are numbered from 1. Example: an ordinary forest picks one of the four
                // forest variants, 1 to 4.
                int rand = util.rand.Next(numVariations) + 1;
                var prop = createAlignedSprite(sr, spriteAlignment.Bottom, util.getSubrenderable(baseImageName, rand),
                    new Point(fudge, fudge), new Point(0, 0), upperDoodadParent, oldVersion == null, 0);

                if (fade) {
                    var fadeAnim = new StandardColorFadeAnimation(prop, 300, StandardColorFadeAnimation.fadeType.In);
                    fadeAnim.runDuringGamePause = true;
                    animan.addAnimation(fadeAnim);
                }

                prop.SetProperty(sp_Terrain, sr.square.terrain);
                sr.addDoodad(prop);
                if (oldVersion != null) {
                    prop.Image = oldVersion.Image;
                    // Fire is taken off the reused forest image, because updateEffects adds it
                    // back only for squares that are actually burning.
                    if (sr.square.terrain == WSquare.TerrainType.Forest &&
                        RenderSystem.GetRenderableName(prop.Image).Contains("-fire")) {
                        prop.Image = util.FindReplacementImage(prop.Image, ImageNameComponent.SecondDashIndex,
                            ImageNameComponent.EndOfString);
                    }
                    prop.Location = oldVersion.Location;
                    // The reused position differs from the random one used for the first
                    // placement, so the depth is computed again.
                    prop.ZOrder = getZOrderFromPosition(prop, upperDoodadParent, 0);
                }
            }
        }

        /// <summary>
        /// Gives an altar without wind a short occasional twitch. If the first flipDice succeeds,
        /// the frames are 0-1-2-1-0; otherwise a second flipDice chooses between 0-1-0 and 10-9-10.
        /// There are three waits of 1000–1599 ms and a start delay of 0–299 ms.
        /// </summary>
        private void createShorterAltarSpin(SquareRecord sr, Control altarSprite) {
            var spinner = new CyclingAnimation((ImageControl) altarSprite);
            if (util.flipDice(.2)) {
                spinner.addCustomRenderItem(0);
                spinner.addCustomRenderItem(1);
                spinner.addCustomRenderItem(2);
                spinner.addCustomRenderItem(1);
                spinner.addCustomRenderItem(0);
            } else if (util.flipDice(.5)) {
                spinner.addCustomRenderItem(0);
                spinner.addCustomRenderItem(1);
                spinner.addCustomRenderItem(0);
            } else {
                spinner.addCustomRenderItem(10);
                spinner.addCustomRenderItem(9);
                spinner.addCustomRenderItem(10);
            }
            spinner.addAnimationWait(util.rand.Next(600) + 1000);
            spinner.addAnimationWait(util.rand.Next(600) + 1000);
            spinner.addAnimationWait(util.rand.Next(600) + 1000);
            spinner.remainingStartDelay = util.rand.Next(300);
            animan.addAnimation(spinner);
            sr.fullWindSpin = false;
        }

        /// <summary>
        /// Spins the altar through all frames at 5 ms each, after a start delay of 0–49 ms. It
        /// returns the animation so updateWindBar can slow it as the wind ends.
        /// </summary>
        private CyclingAnimation createFullAltarSpin(SquareRecord sr, Control altarSprite) {
            var spinner = new CyclingAnimation((ImageControl) altarSprite);
            spinner.addAnimationWait(5);
            spinner.remainingStartDelay = util.rand.Next(50);
            animan.addAnimation(spinner);
            sr.fullWindSpin = true;
            return spinner;
        }

        /// <summary>
        /// Adds the structure sprite and then the resource sprite for a square, each tagged with
        /// its type. Food resources also get a sheep animation with sound.
        /// </summary>
        private void createStructResDoodads(SquareRecord sr) {
            if (sr.square.structure != WSquare.StructureType.None) {
                Control structure = null;
                switch (sr.square.structure) {
                    case WSquare.StructureType.Tower:
                        structure = createAlignedSprite(sr, spriteAlignment.Bottom, "Tower", 0, 0, upperDoodadParent, 0);
                        break;
                    case WSquare.StructureType.Altar:
                        structure = createAlignedSprite(sr, spriteAlignment.Middle, sr.square.structure.ToString(), 0, 0,
                            upperDoodadParent, 0);
                        createShorterAltarSpin(sr, structure);
                        break;
                    case WSquare.StructureType.Village:
                        // A numbered village uses its own image with 2 px jitter. An unnumbered
                        // one uses the generic image with z padding -10.
                        if (sr.square.villageNum != -1) {
                            structure = createAlignedSprite(sr, spriteAlignment.Middle,
                                "Village-" + sr.square.villageNum, 2, 2, upperDoodadParent, 0);
                        } else {
                            structure = createAlignedSprite(sr, spriteAlignment.Middle, "Village", 0, 0, upperDoodadParent,
                                -10);
                        }
                        break;

                    case WSquare.StructureType.Bridge:
                        // The bridge runs horizontally only when both east and west neighbours
                        // exist and are not riverbed. Any other case, including a map edge, gets
                        // the vertical image.
                        if (main.world.inBounds(sr.square.x - 1, sr.square.y) &&
                            !main.world.getSquare(sr.square.x - 1, sr.square.y).riverBed &&
                            main.world.inBounds(sr.square.x + 1, sr.square.y) &&
                            !main.world.getSquare(sr.square.x + 1, sr.square.y).riverBed) {
                            structure = createAlignedSprite(sr, spriteAlignment.Middle, "bridge-horizontal", 0, 0,
                                upperDoodadParent, -15);
                        } else {
                            structure = createAlignedSprite(sr, spriteAlignment.Middle, "bridge-vertical", 0, 0,
                                upperDoodadParent, -15);
                        }
                        break;
                    default:
                        util.assert(false, "We should never get here");
                        break;
                }
                structure.SetProperty(sp_Structure, sr.square.structure);
                sr.addDoodad(structure);
            }

            if (sr.square.resource != WSquare.EffectType.None) {
                ImageControl res = createAlignedSprite(sr, spriteAlignment.Middle, "res-" + sr.square.resource, 0, 0,
                    upperDoodadParent, sr.square.resource != WSquare.EffectType.Zombie ? 15 : 0);
                res.SetProperty(sp_Resource, sr.square.resource);
                sr.addDoodad(res);
                switch (sr.square.resource) {
                    case WSquare.EffectType.Food:
                        // Sheep wait 2000–11999 ms, flick through quick 50–99 ms frames with a
                        // 50–2049 ms pause in the middle, then repeat. Each cycle plays one of
                        // num_sheep sheep sounds at 0.75.
                        var sheepAnim = new CyclingAnimation(res);
                        sheepAnim.addAnimationWait(util.rand.Next(10000) + 2000);
                        sheepAnim.addAnimationWait(util.rand.Next(50) + 50);
                        sheepAnim.addAnimationWait(util.rand.Next(50) + 50);
                        sheepAnim.addAnimationWait(util.rand.Next(2000) + 50);
                        sheepAnim.addAnimationWait(util.rand.Next(50) + 50);
                        sheepAnim.addAnimationWait(util.rand.Next(50) + 50);
                        sheepAnim.setCycleSound(SoundManager.snd_sheep + (util.rand.Next(SoundManager.num_sheep) + 1), 0.75f);
                        animan.addAnimation(sheepAnim);
                        break;
                }
            }
        }

        /// <summary>
        /// Static so callers that do not own a world graph can use it. It spawns one of eight cloud
        /// images at a random x in [minX,maxX) (a null bound means -width) and a y between minY and
        /// maxY minus the cloud's height. It flies the cloud to the world's right edge, drifting up
        /// to 20 px vertically, and bobs it by up to 9 px over 8–12 s.
        /// </summary>
        public static ImageControl createCloudAnimation(Control parent, int zOrder, AnimationManager animan,
            util.Integer minXparam, util.Integer maxXparam, int minY, int maxY, bool runWhilePaused) {
            var cloud = new ImageControl("Cloud-" + util.rand.Next(8));
            cloud.Parent = parent;
            cloud.ZOrder = zOrder;
            int minX;
            if (minXparam == null) {
                minX = -1 * cloud.Width;
            } else {
                minX = minXparam.value;
            }

            int maxX;
            if (maxXparam == null) {
                maxX = -1 * cloud.Width;
            } else {
                maxX = maxXparam.value;
            }
            // maxY - minY must be larger than the cloud's height, because rand.Next does not
            // accept a negative range.
            var initLoc = new Point(minX + util.rand.Next(maxX - minX),
                minY + util.rand.Next(maxY - minY - cloud.Height));

            cloud.Location = initLoc;
            var targetLoc = new Point(HedgeWizard.worldDims.X, initLoc.Y + util.rand.Next(40) - 20);
            // The rate is drawn between 6 and just under 8, so clouds cross at slightly different
            // speeds.
            var flyTo = new FlyToAnimation(cloud, 6 + util.rand.Next(100)/50f, FlyToAnimation.TimeMeasure.Rate,
                targetLoc, true);
            flyTo.runDuringGamePause = runWhilePaused;

            animan.addAnimation(flyTo);
            var retFly = new FloatingAnimation(cloud, 8000 + util.rand.Next(4000), new Point(0, util.rand.Next(10)),
                util.rand.Next(100)/100.0);
            retFly.runDuringGamePause = runWhilePaused;
            animan.addAnimation(retFly);
            return cloud;
        }

        /// <summary>
        /// Note the argument order. The first fudge argument is vertical and the second horizontal,
        /// and they are swapped into Point(x,y).
        /// </summary>
        private ImageControl createAlignedSprite(SquareRecord sr, spriteAlignment alignment, string imageName,
            int vertFudge, int horizFudge, Control parent, int bottomZOrderPadding) {
            return createAlignedSprite(sr, alignment, imageName, new Point(horizFudge, vertFudge), new Point(0, 0), parent, bottomZOrderPadding);
        }

        private ImageControl createAlignedSprite(SquareRecord sr, spriteAlignment alignment, string imageName,
            Point fudge, Point offset, Control parent, int bottomZOrderPadding) {
            return createAlignedSprite(sr, alignment, imageName, fudge, offset, parent, true, bottomZOrderPadding);
        }
        /// <summary>
        /// Creates an image control, centres it on the square horizontally, aligns it vertically by
        /// alignment, and jitters each axis by up to ±fudge. It then adds offset, sets a depth from
        /// its bottom edge and tags it with its square. Example: square (2,1) is (40,120); a 20x40
        /// glyph aligned Bottom with no fudge lands at (45,110).
        /// </summary>
        private ImageControl createAlignedSprite(SquareRecord sr, spriteAlignment alignment, string imageName,
            Point fudge, Point offset, Control parent, bool asignZOrder, int bottomZOrderPadding) {
            var ret = new ImageControl(imageName);
            ret.Parent = parent;
            GlyphInfo glyph = default(GlyphInfo);
            RenderSystem.GetGlyphInfo(ret.Image, out glyph);
            ret.MouseTransparent = true;
            Point graphLoc = worldToGraph(sr.square.x, sr.square.y);

            int yLoc = -1;
            if (alignment == spriteAlignment.Top) {
                yLoc = graphLoc.Y - fudge.Y + util.rand.Next(2*fudge.Y);
            } else if (alignment == spriteAlignment.Middle) {
                // Middle centres the glyph in the square; Bottom lines its bottom edge up with the
                // square's bottom. Top uses only the corner plus jitter.
                yLoc = graphLoc.Y + util.round((float) ((squareSize - glyph.Height)/2)) - fudge.Y + util.rand.Next(2*fudge.Y);
            } else if (alignment == spriteAlignment.Bottom) {
                yLoc = graphLoc.Y + (squareSize - glyph.Height) - fudge.Y + util.rand.Next(2*fudge.Y);
            }

            int xLoc = graphLoc.X + util.round((float) ((squareSize - glyph.Width)/2)) - fudge.X + util.rand.Next(2*fudge.X);
            ret.Bounds = new Rectangle(xLoc + offset.X, yLoc + offset.Y, glyph.Width, glyph.Height);
            ret.ZOrder = getZOrderFromPosition(ret, parent, bottomZOrderPadding);
            ret.SetProperty(debug_AssociatedSquare, sr);
            return ret;
        }

        /// <summary>
        /// Unselected peasants show a still generic image. The selected one shows its base image
        /// for sex and cargo, with a paused 80 ms walk cycle that setPeasantWalkState unpauses. The
        /// peasant must already have a record, which updateWorldPeasants creates before calling
        /// this.
        /// </summary>
        public void updatePeasantImage(Peasant peasant) {
            PeasantRecord r = peasants[peasant];
            if (main.hud.mode != peasant) {
                if (r.peasantSprite.Image != s_PeasantUnselected) {
                    animan.removeAnimations(r.peasantSprite);
                    r.peasantSprite.Image = s_PeasantUnselected;
                }
            } else {
                // Example: a girl carrying food gets 3+2=5, which is girlPeasant-food.
                int index = 0;
                if (peasant.girl) {
                    index = 3;
                }
                if (peasant.carrying == WSquare.EffectType.Gold) {
                    index++;
                } else if (peasant.carrying == WSquare.EffectType.Food) {
                    index += 2;
                }
                RenderableHandle handle = s_peasantBaseImages[index];
                // The image and animation are reset only when the current image is not already a
                // frame of that base. This stops a running walk from restarting every frame.
                if (!CyclingAnimation.isAnimationOf(r.peasantSprite.Image, handle)) {
                    animan.removeAnimations(r.peasantSprite);
                    r.peasantSprite.Image = handle;

                    var anim = new CyclingAnimation(r.peasantSprite);
                    if (anim.getNumFrames() > 0) {
                        anim.addAnimationWait(80);
                        anim.paused = true;
                        animan.addAnimation(anim);
                    }
                }
            }
        }

        private static RenderableHandle[] GetPeasantBaseImages() {
            RenderableHandle[] baseImages = new RenderableHandle[6];
            baseImages[0] = RenderSystem.GetRenderableHandle("peasant");
            baseImages[1] = RenderSystem.GetRenderableHandle("peasant-gold");
            baseImages[2] = RenderSystem.GetRenderableHandle("peasant-food");
            baseImages[3] = RenderSystem.GetRenderableHandle("girlPeasant");
            baseImages[4] = RenderSystem.GetRenderableHandle("girlPeasant-gold");
            baseImages[5] = RenderSystem.GetRenderableHandle("girlPeasant-food");
            return baseImages;
        }

        /// <summary>
        /// Pauses or resumes the selected peasant's walk cycle. Convert.ToString gives "True" or
        /// "False", which is stored on main only when an animation exists.
        /// </summary>
        public void setPeasantWalkState(bool walking) {
            if (main.hud.mode != null && peasants.ContainsKey(main.hud.mode)) {
                PeasantRecord pr = peasants[main.hud.mode];

                // update existing
                Animation anim = animan.getFirstAnimation(pr.peasantSprite);
                if (anim != null) {
                    anim.paused = !walking;
                    main.peasantWalkState = Convert.ToString(walking);
                }
            }
        }

        /// <summary>
        /// Exchanges two z-orders. Both old values are read before either is written.
        /// </summary>
        private void swapZOrder(Control a, Control b) {
            int temp = a.ZOrder;
            int temp2 = b.ZOrder;
            if (b.ZOrder > a.ZOrder) {
                b.ZOrder = a.ZOrder;
                a.ZOrder = temp2;
            } else {
                a.ZOrder = b.ZOrder;
                b.ZOrder = temp;
            }
        }

        /// <summary>
        /// Depth by bottom edge. It scans siblings from the top down and places the sprite just
        /// above the first one whose bottom is at or above its own bottom plus padding; if none
        /// qualifies it goes to 0. Example: bottom 150, siblings' bottoms [120,160,140] give index
        /// 3. A large padding lifts the sprite over more siblings.
        /// </summary>
        private int getZOrderFromPosition(Control sprite, Control parent, int bottomZOrderPadding) {
            int myBottomY = sprite.Location.Y + sprite.Height + bottomZOrderPadding;
            int ret = 0;
            for (int count = parent.ChildControls.Count - 1; count >= 0; count--) {
                var child = parent.ChildControls[count];
                if (child.HasProperty(wg_ignoreForZOrderSearch) || child == sprite)
                    continue;
                if (child.Location.Y + child.Height <= myBottomY) {
                    return count + 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// All four searches return the same static list. Each call clears it, so a returned list
        /// is valid only until the next search.
        /// </summary>
        private static List<Control> getDoodadsWithPropertyEffectType(List<Control> doodads, ControlProperty propName,
            WSquare.EffectType propVal) {
            s_DoodadsWithPropertyList.Clear();
            if (doodads != null) {
                foreach (Control doodad in doodads) {
                    if (doodad.HasProperty(propName) && doodad.GetProperty<WSquare.EffectType>(propName) == propVal) {
                        s_DoodadsWithPropertyList.Add(doodad);
                    }
                }
            }
            return s_DoodadsWithPropertyList;
        }

        private static List<Control> getDoodadsWithPropertyTerrainType(List<Control> doodads, ControlProperty propName,
            WSquare.TerrainType propVal) {
            s_DoodadsWithPropertyList.Clear();
            if (doodads != null) {
                foreach (Control doodad in doodads) {
                    if (doodad.HasProperty(propName) && doodad.GetProperty<WSquare.TerrainType>(propName) == propVal) {
                        s_DoodadsWithPropertyList.Add(doodad);
                    }
                }
            }
            return s_DoodadsWithPropertyList;
        }

        private static List<Control> getDoodadsWithPropertyStructureType(List<Control> doodads,
            ControlProperty propName, WSquare.StructureType propVal) {
            s_DoodadsWithPropertyList.Clear();
            if (doodads != null) {
                foreach (Control doodad in doodads) {
                    if (doodad.HasProperty(propName) && doodad.GetProperty<WSquare.StructureType>(propName) == propVal) {
                        s_DoodadsWithPropertyList.Add(doodad);
                    }
                }
            }
            return s_DoodadsWithPropertyList;
        }

        /// <summary>
        /// Instance method, but it fills the same shared static list.
        /// </summary>
        private List<Control> getDoodadsWithPropertyBool(List<Control> doodads, ControlProperty propName, bool propVal) {
            s_DoodadsWithPropertyList.Clear();
            if (doodads != null) {
                foreach (Control doodad in doodads) {
                    if (doodad.HasProperty(propName) && doodad.GetProperty<bool>(propName) == propVal) {
                        s_DoodadsWithPropertyList.Add(doodad);
                    }
                }
            }
            return s_DoodadsWithPropertyList;
        }

        /// <summary>
        /// Safe to use with a shared search result, because removeSprite runs no search.
        /// </summary>
        private void removeSprites(SquareRecord sr, List<Control> sprites, bool fade) {
            foreach (Control sprite in sprites) {
                removeSprite(sr, sprite, fade);
            }
        }

        /// <summary>
        /// Stops the sprite's own animations before it is faded or detached. Image sprites get a
        /// 250 ms fade-out; any other control is detached at once. Either way the sprite leaves the
        /// record immediately.
        /// </summary>
        private void removeSprite(SquareRecord sr, Control sprite, bool fade) {
            animan.removeAnimations(sprite);
            if (fade && sprite is ImageControl) {
                var fadeAnim = new StandardColorFadeAnimation((ImageControl) sprite, 250,
                    StandardColorFadeAnimation.fadeType.Out);
                fadeAnim.runDuringGamePause = true;
                animan.addAnimation(fadeAnim);
            } else {
                sprite.Parent = null;
            }
            unregisterSprite(sr, sprite);
        }

        /// <summary>
        /// Drops the sprite from the record only. Its parent stays as it is.
        /// </summary>
        private void unregisterSprite(SquareRecord sr, Control sprite) {
            if (sr.doodads != null) {
                sr.doodads.Remove(sprite);
            }
        }

        /// <summary>
        /// Colour for each effect type. Soggy is dark blue at alpha 125; an unlisted type asserts
        /// and returns white.
        /// </summary>
        public Color getEffectColor(WSquare.EffectType effect) {
            switch (effect) {
                case WSquare.EffectType.Fire:
                    return Color.Red;
                case WSquare.EffectType.Earth:
                    return Color.Green;
                case WSquare.EffectType.Food:
                    return Color.Gold;
                case WSquare.EffectType.Gold:
                    return Color.Yellow;
                case WSquare.EffectType.Rain:
                    return Color.Blue;
                case WSquare.EffectType.Water:
                    return Color.DarkBlue;
                case WSquare.EffectType.Wind:
                    return Color.Yellow;
                case WSquare.EffectType.Zombie:
                    return Color.Turquoise;
                case WSquare.EffectType.Smoke:
                    return Color.LightGray;
                case WSquare.EffectType.Soggy:
                    return util.SetColorAlpha(Color.DarkBlue, 125);
            }
            util.assert(false, "Should not happen");
            return Color.White;
        }

        public void changePeasantSelection(Peasant oldPeasant, Peasant newPeasant) {
            // Only a change between two distinct peasants that both have records shows the
            // projector. Its top-left starts at the old sprite's centre and flies at rate 1200 to
            // the new sprite's centre.
            if (oldPeasant != null && newPeasant != null) {
                PeasantRecord r1 = peasants[oldPeasant];
                PeasantRecord r2 = peasants[newPeasant];
                if (r1.peasant != r2.peasant) {
                    var projector = new ImageControl("flyingPeasant");
                    projector.Location = new Point(r1.peasantSprite.Location.X + r1.peasantSprite.Width/2,
                        r1.peasantSprite.Location.Y + r1.peasantSprite.Height/2);
                    projector.Parent = this;
                    Point loc = new Point(r2.peasantSprite.Location.X + r2.peasantSprite.Width/2,
                        r2.peasantSprite.Location.Y + r2.peasantSprite.Height/2);
                    var flyer = new FlyToAnimation(projector, 1200, FlyToAnimation.TimeMeasure.Rate, loc, true);
                    flyer.runDuringGamePause = true;
                    animan.addAnimation(flyer);
                }
            }
        }

        /// <summary>
        /// Keeps peasant sprites and route lines in step with the world, in three passes. The first
        /// drops records for peasants that have left, removing them after the loop because a
        /// Dictionary cannot change during enumeration. The second creates or moves sprites and
        /// lines. The third fixes the drawing order of peasants that overlap.
        /// </summary>
        private void updateWorldPeasants(GameTime time) {
            //remove records we dont' need
            var removePairs = new List<Peasant>();
            foreach (Peasant p in peasants.Keys) {
                if (!main.world.peasants.Contains(p)) {
                    PeasantRecord pr = peasants[p];
                    foreach (LineControl wayP in pr.waypoints) {
                        wayP.Parent = null;
                    }
                    animan.removeAnimations(pr.peasantSprite);
                    pr.peasantSprite.Parent = null;
                    removePairs.Add(pr.peasant);
                }
            }
            foreach (Peasant p in removePairs) {
                peasants.Remove(p);
            }

            //update records
            foreach (Peasant p in main.world.peasants) {
                //update image
                ImageControl pImage = null;
                PeasantRecord r;
                if (peasants.ContainsKey(p)) {
                    pImage = peasants[p].peasantSprite;
                    r = peasants[p];
                } else {
                    pImage = new ImageControl(s_PeasantUnselected);
                    pImage.Parent = this;
                    r = new PeasantRecord();
                    r.peasant = p;
                    r.peasantSprite = pImage;
                    r.waypoints = new List<LineControl>();
                    peasants[p] = r;
                    GlyphInfo glyph = default(GlyphInfo);
                    RenderSystem.GetGlyphInfo(pImage.Image, out glyph);
                    pImage.Size = new Size(glyph.Width, glyph.Height);
                }

                Point loc = worldToGraph(p.loc.X, p.loc.Y);
                // Example: a peasant at (2.5,1.0) maps to (55,120), so its sprite's top-left is
                // (35,90).
                pImage.Location = new Point(loc.X - peasantOffset.X, loc.Y - peasantOffset.Y);
                updatePeasantImage(p);

                //remove extra waypoints
                for (int count = p.route.Count; count < r.waypoints.Count; ) {
                    r.waypoints[count].Parent = null;
                    r.waypoints.RemoveAt(count);
                }
                //update waypoints
                for (int count = 0; count < p.route.Count; count++) {
                    LineControl l;
                    if (count >= r.waypoints.Count) {
                        l = new LineControl(new Vector2(0, 0), new Vector2(0, 0), 1.6f,
                            util.SetColorAlpha(Color.Black, .3f));
                        l.Parent = this;
                        r.waypoints.Add(l);
                    } else {
                        l = r.waypoints[count];
                    }

                    Point p1;
                    if (count == 0) {
                        p1 = worldToGraph(p.loc.X, p.loc.Y);
                    } else {
                        p1 = worldToGraph(p.route[count - 1].square.x + .5, p.route[count - 1].square.y + .5);
                    }
                    Point p2 = worldToGraph(p.route[count].square.x + .5, p.route[count].square.y + .5);

                    l.setEndPoints(new Vector2(p1.X, p1.Y), new Vector2(p2.X, p2.Y));
                }
            }

            //deal with z ordering
            for (int count = 0; count < main.world.peasants.Count; count++) {
                for (int count2 = count + 1; count2 < main.world.peasants.Count; count2++) {
                    // Peasants within 0.3 squares on both axes overlap. If the selected one is
                    // drawn under the other, their z-orders are swapped so it shows on top.
                    if (Math.Abs(main.world.peasants[count].loc.X - main.world.peasants[count2].loc.X) < .3 &&
                        Math.Abs(main.world.peasants[count].loc.Y - main.world.peasants[count2].loc.Y) < .3) {
                        if (main.hud.mode == main.world.peasants[count] &&
                            peasants[main.world.peasants[count]].peasantSprite.ZOrder <
                            peasants[main.world.peasants[count2]].peasantSprite.ZOrder ||
                            (main.hud.mode == main.world.peasants[count2] &&
                                peasants[main.world.peasants[count2]].peasantSprite.ZOrder <
                                peasants[main.world.peasants[count]].peasantSprite.ZOrder)) {
                            swapZOrder(peasants[main.world.peasants[count]].peasantSprite,
                                peasants[main.world.peasants[count2]].peasantSprite);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-square draw state. currentTerrain is the terrain that was last drawn, which lets
        /// regenerateSprite spot terrain changes. fullWindSpin tells which altar spin is running.
        /// addDoodad creates the list on first use.
        /// </summary>
        public class SquareRecord {
            public List<Control> doodads;
            public riverTile riverTile;
            public Control soggyParent;
            public WSquare square;
            public WSquare.TerrainType currentTerrain = WSquare.TerrainType.Blank;
            public bool fullWindSpin;

            public override string ToString() {
                return "Graph-" + square;
            }

            public void addDoodad(Control doodad) {
                if (doodads == null) {
                    doodads = new List<Control>();
                }
                doodads.Add(doodad);
            }
        }

        private enum spriteAlignment {
            Top,
            Middle,
            Bottom
        }

        /// <summary>
        /// River image for a riverbed square. Its image name is built from its connectors, for
        /// example "river-dry-N1,S2".
        /// </summary>
        public class riverTile : ImageControl {
            public squareConnections connections;
            public SquareRecord sr;
            private bool _wet;

            public bool wet {
                get { return _wet; }
                // Assigning wet only asserts. setWet must be used so the image name changes
                // together with the flag.
                set { util.assert(false, "Use 'setWet' instead"); }
            }

            /// <summary>
            /// Works out the connectors from the neighbouring riverbeds, registers itself as the
            /// record's river tile and doodad, and sets wet from the Water effect. The square must
            /// be a riverbed.
            /// </summary>
            public riverTile(WorldModel world, WorldGraph newGraph, WorldGraph oldGraph, SquareRecord sr)
                : base("smallBlankSquare") {
                init(sr);
                util.assert(sr.square.riverBed, "This should not be called on non-riverbed squares");
                connections = new squareConnections(world, newGraph, oldGraph, sr.square, "river-dry");

                sr.riverTile = this;

                sr.addDoodad(this);
                setWet(sr.square.hasEffect(WSquare.EffectType.Water));
            }

            /// <summary>
            /// The copy shares the original's record and connectors, taken from the name. It does
            /// not register itself with the record; the caller does.
            /// </summary>
            public riverTile(riverTile copy)
                : base("smallBlankSquare") {
                init(copy.sr);
                connections = copy.connections.clone();
                setWet(copy.wet);
            }

            private void init(SquareRecord sr) {
                this.sr = sr;
                Size = new Size(squareSize, squareSize);
            }

            /// <summary>
            /// Does nothing when the value is unchanged. Otherwise it swaps one river name
            /// component in the current image for the other.
            /// </summary>
            public void setWet(bool value) {
                if (value == wet) {
                    return;
                }
                _wet = value;
                ImageNameComponent oldNameComponent;
                ImageNameComponent newNameComponent;
                if (value) {
                    oldNameComponent = ImageNameComponent.River;
                    newNameComponent = ImageNameComponent.RiverDry;
                } else {
                    oldNameComponent = ImageNameComponent.RiverDry;
                    newNameComponent = ImageNameComponent.River;
                }
                Image = util.FindReplacementImage(Image, oldNameComponent, newNameComponent);
            }

            public String getBaseString() {
                if (wet) {
                    return "river";
                } else {
                    return "river-dry";
                }
            }

            /// <summary>
            /// When the old tile joined the same sides, its connector values are reused so the
            /// river keeps its previous bends. The base string is then set to match wet. Example:
            /// "river-dry-N1,S2" becomes "river-N1,S2" when the tile is wet.
            /// </summary>
            public void createChildControls(riverTile oldRiverTile) {
                if (oldRiverTile != null && connections.sameProfile(oldRiverTile.connections)) {
                    connections = new squareConnections(oldRiverTile.connections.name);
                }
                util.assert(connections.numConnectors < 4, "invalid river configuration");
                connections.setBaseString(getBaseString());
                Image = RenderSystem.GetRenderableHandle(connections.name);
            }

            /// <summary>
            /// Connector value per side, indexed N, E, S, W: 0 means no connection, 1 or 2 is a
            /// connector variant. name holds the base, a dash, and a comma list in N, S, E, W
            /// order.
            /// </summary>
            public class squareConnections {
                public const int N = 0;
                public const int E = 1;
                public const int S = 2;
                public const int W = 3;
                /// <summary>
                /// S and E fall back to "match the opposite side" with probability 1 minus this
                /// value.
                /// </summary>
                private static float wiggliness = .35f;
                private static int[] outputOrder = new[] {N, S, E, W};
                public int[] connections = new int[4];
                public string name;

                /// <summary>
                /// Rebuilds the connectors by parsing name, so the copy gets its own array.
                /// </summary>
                public squareConnections clone() {
                    var ret = new squareConnections();
                    ret.name = name;
                    ret.setDirValuesFromString();
                    return ret;
                }

                public squareConnections(string name) {
                    this.name = name;
                    setDirValuesFromString();
                }

                /// <summary>
                /// Neighbours that are missing or not riverbed get no connector. The old graph is
                /// used for neighbour lookups only when this square had a river tile there;
                /// otherwise the new graph comes first and the old one is the backup.
                /// </summary>
                public squareConnections(WorldModel world, WorldGraph newGraph, WorldGraph oldGraph, WSquare square,
                    string baseString) {
                    //get the squares of the four-directions
                    WSquare n = world.getSquare(square.x, square.y - 1);
                    WSquare s = world.getSquare(square.x, square.y + 1);
                    WSquare e = world.getSquare(square.x + 1, square.y);
                    WSquare w = world.getSquare(square.x - 1, square.y);

                    //figure out which ones are actually riverbeds
                    bool nB = (n != null && n.riverBed);
                    bool sB = (s != null && s.riverBed);
                    bool eB = (e != null && e.riverBed);
                    bool wB = (w != null && w.riverBed);

                    WorldGraph neigborBasisGraph = oldGraph;
                    WorldGraph neigborBackupGraph = newGraph;
                    if (oldGraph == null || oldGraph.getSquare(square.x, square.y) == null ||
                        oldGraph.getSquare(square.x, square.y).riverTile == null) {
                        neigborBasisGraph = newGraph;
                        neigborBackupGraph = oldGraph;
                    }

                    if (nB) {
                        // N and W copy the neighbour's facing value (its S or its E), so adjoining
                        // tiles meet at the same connector. In a phased build, N and W neighbours
                        // are already built because rows run top-down and left to right.
                        connections[N] = getRiverConnectorLoc(neigborBasisGraph, neigborBackupGraph, n, 'S', 0);
                    }
                    if (sB) {
                        connections[S] = getRiverConnectorLoc(neigborBasisGraph, neigborBackupGraph, s, 'N',
                            (1 - wiggliness));
                        // -1 means keep going straight. Example: N=2 and no answer from the south
                        // gives S=2, producing "N2,S2". Without a north connector a random 1 or 2
                        // is used.
                        if (connections[S] == -1) {
                            if (connections[N] > 0) {
                                connections[S] = connections[N];
                            } else {
                                connections[S] = util.rand.Next(2) + 1;
                            }
                        }
                    }

                    if (wB) {
                        connections[W] = getRiverConnectorLoc(neigborBasisGraph, neigborBackupGraph, w, 'E', 0);
                    }
                    if (eB) {
                        connections[E] = getRiverConnectorLoc(neigborBasisGraph, neigborBackupGraph, e, 'W',
                            (1 - wiggliness));
                        if (connections[E] == -1) {
                            if (connections[W] > 0) {
                                connections[E] = connections[W];
                            } else {
                                connections[E] = util.rand.Next(2) + 1;
                            }
                        }
                    }
                    setStringFromDirValues(baseString);
                }

                protected squareConnections() {
                }

                public int numConnectors {
                    get {
                        int ret = 0;
                        foreach (int i in connections) {
                            if (i != 0) {
                                ret++;
                            }
                        }
                        return ret;
                    }
                }

                // retraces the construction logic from above to determine the
                // proper connector type based on the square's neighbors and others
                private int getRiverConnectorLoc(WorldGraph graph, WorldGraph backupGraph, WSquare square, char direction,
                    float stayConsistentChance) {
                    if (square != null) {
                        SquareRecord sr = graph.getSquare(square.x, square.y);
                        if (sr.riverTile != null) {
                            int val = sr.riverTile.connections.getDirection(direction);
                            if (val != 0) {
                                return val;
                            }
                        } else if (backupGraph != null) {
                            sr = backupGraph.getSquare(square.x, square.y);
                            if (sr != null && sr.riverTile != null) {
                                int val = sr.riverTile.connections.getDirection(direction);
                                if (val != 0) {
                                    return val;
                                }
                            }
                        }
                    }
                    if (util.flipDice(stayConsistentChance)) {
                        return -1;
                    }
                    return util.rand.Next(2) + 1;
                }

                /// <summary>
                /// Everything before the last dash. Example: "river-dry-N1" gives "river-dry".
                /// </summary>
                public String getBaseString() {
                    return name.Substring(0, name.LastIndexOf('-'));
                }

                public void setBaseString(string newBase) {
                    // Replaces the part before the last dash. Example: "river-dry-N1,S2" with
                    // "river" gives "river-N1,S2".
                    name = name.Replace(name.Substring(0, name.LastIndexOf('-')), newBase);
                }

                /// <summary>
                /// Parses the last dash component as entries of a side letter and one digit.
                /// Example: "N1,S2" sets N=1 and S=2. A name ending in "-" means no connectors.
                /// </summary>
                protected void setDirValuesFromString() {
                    string[] components = name.Split('-');

                    if (components[components.Length - 1].Length > 0) {
                        string[] coords = components[components.Length - 1].Split(',');
                        foreach (string coord in coords) {
                            setDirection(coord[0], Convert.ToInt32(Convert.ToString(coord[1])));
                        }
                    }
                }

                /// <summary>
                /// An unknown letter asserts and falls back to N.
                /// </summary>
                protected void setDirection(char direction, int value) {
                    int ind = -1;
                    switch (direction) {
                        case 'N':
                            ind = N;
                            break;
                        case 'S':
                            ind = S;
                            break;
                        case 'E':
                            ind = E;
                            break;
                        case 'W':
                            ind = W;
                            break;
                        default:
                            util.assert(false, "Invalid direction passed in");
                            ind = N;
                            break;
                    }
                    connections[ind] = value;
                }

                public int getDirection(char direction) {
                    switch (direction) {
                        case 'N':
                            return connections[N];
                        case 'S':
                            return connections[S];
                        case 'E':
                            return connections[E];
                        case 'W':
                            return connections[W];
                        default:
                            util.assert(false, "Invalid direction passed in");
                            return 0;
                    }
                }

                /// <summary>
                /// Writes only positive values, in N, S, E, W order, and trims the trailing comma.
                /// With no connectors the name ends in "-".
                /// </summary>
                protected void setStringFromDirValues(string baseString) {
                    name = baseString + "-";
                    for (int count = 0; count < outputOrder.Length; count++) {
                        if (connections[outputOrder[count]] > 0) {
                            name = name + getDirectionString(outputOrder[count]) + ",";
                        }
                    }
                    if (name[name.Length - 1] == ',') {
                        name = name.Substring(0, name.Length - 1);
                    }
                }

                public String getDirectionString(int dir) {
                    switch (dir) {
                        case N:
                            return "N" + connections[N];
                        case S:
                            return "S" + connections[S];
                        case E:
                            return "E" + connections[E];
                        case W:
                            return "W" + connections[W];
                        default:
                            util.assert(false, "Invalid dir value");
                            return "";
                    }
                }

                /// <summary>
                /// Compares which sides are connected, not the connector values.
                /// </summary>
                public Boolean sameProfile(squareConnections other) {
                    for (int count = 0; count < connections.Length; count++) {
                        if ((connections[count] != 0 && other.connections[count] == 0) ||
                            (connections[count] == 0 && other.connections[count] != 0)) {
                            return false;
                        }
                    }
                    return true;
                }

                /// <summary>
                /// Maps E to S and S to E; any other value becomes 0.
                /// </summary>
                protected int swapConnector(int original) {
                    if (original == E) return S;
                    else if (original == S) return E;
                    return 0;
                }

                /// <summary>
                /// Shifts each slot one place (slot 0 takes the old W) and passes the values
                /// landing in N and S through swapConnector. Example: N1,S2 becomes E1,W2.
                /// </summary>
                public squareConnections get90CWRotation() {
                    var ret = new squareConnections(name);
                    int outgoing = ret.connections[ret.connections.Length - 1];
                    for (int i = 0; i < ret.connections.Length; i++) {
                        int temp = ret.connections[i];
                        ret.connections[i] = outgoing;
                        if (i == S || i == N) ret.connections[i] = swapConnector(ret.connections[i]);
                        outgoing = temp;
                    }
                    ret.setStringFromDirValues(ret.getBaseString());
                    return ret;
                }
            }
        }

        /// <summary>
        /// Water surface for an ocean or flooded square. It is built from nine sub-images (a
        /// centre, four sides and four corners) chosen by a 3x3 mask of which surrounding squares
        /// are water, plus grass tufts on non-ocean water.
        /// </summary>
        private class waterTile : Control {
            private bool[] isWater;
            private bool isOcean;
            private HedgeWizard main;
            private List<Control> grassChildren;

            public waterTile(HedgeWizard main) {
                this.main = main;
            }

            public int getNeighborIndex(int dx, int dy) {
                // Maps dx and dy in -1..1 to indices 0..8, row by row. Example: (0,0) is 4 and
                // (1,-1) is 2. The two methods below invert it.
                return (dx + 1) + 3*(dy + 1);
            }

            public int getXFromIndex(int index) {
                return (index % 3) - 1;
            }

            public int getYFromIndex(int index) {
                return (index/3) - 1;
            }

            private bool isSquareWater(SquareRecord sr, int dx, int dy) {
                // Looks neighbours up in main.graph. Positions off the map have no record and
                // count as dry.
                return isSquareWater(main.graph.getSquare(sr.square.x + dx, sr.square.y + dy), main.world);
            }

            /// <summary>
            /// Ocean is always water. Other squares count only with the Water effect, and a
            /// riverbed counts only when it lies inside one of the world's water centres.
            /// </summary>
            public static bool isSquareWater(SquareRecord sr, WorldModel world) {
                if (sr == null) {
                    return false;
                }
                if (sr.square.terrain == WSquare.TerrainType.Ocean) {
                    return true;
                }
                if (sr.square.hasEffect(WSquare.EffectType.Water)) {
                    if (!sr.square.riverBed) {
                        return true;
                    }
                    foreach (var wc in world.waterCenters) {
                        if (wc.squareInWaterCenter(sr.square)) {
                            return true;
                        }
                    }
                }
                return false;
            }

            public int getNumWaterNeighbors() {
                int numWaterNeightbors = 0;
                for (int count = 0; count < isWater.Length; count++) {
                    if (isWater[count]) {
                        numWaterNeightbors++;
                    }
                }
                return numWaterNeightbors;
            }

            public bool isSurroundedByWater() {
                // True only when the square and all eight neighbours are water.
                return getNumWaterNeighbors() == 9;
            }

            /// <summary>
            /// isOcean is only ever set to true, never back to false. The mask is recomputed on
            /// every call.
            /// </summary>
            public void loadFromSquare(SquareRecord sr) {
                if (sr.square.terrain == WSquare.TerrainType.Ocean) {
                    isOcean = true;
                }
                isWater = new bool[9];
                for (int count = 0; count < 9; count++) {
                    isWater[count] = isSquareWater(sr, getXFromIndex(count), getYFromIndex(count));
                }
            }

            public bool sameWaterProfile(waterTile other) {
                if (isWater == null || other.isWater == null) {
                    util.assert(false, "Need to populate those first");
                    return false;
                }
                for (int count = 0; count < 9; count++) {
                    if (isWater[count] != other.isWater[count]) {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// vWet and hWet are the two side neighbours next to the corner. Example: for NE with N
            /// dry and E wet, the result is "water-NE-str-E", and a random variant of it is chosen.
            /// </summary>
            private string getWaterCornerSubtileString(bool vWet, string vName, bool hWet, string hName, bool cornerWet) {
                string ret = "water-";
                if (!vWet && !hWet) {
                    ret = ret + vName + hName + "-bulge";
                } else if ((vWet && hWet) && cornerWet) {
                    ret = ret + "corner";
                } else if ((vWet && hWet) && !cornerWet) {
                    ret = ret + vName + hName + "-indent";
                } else if (!vWet) {
                    ret = ret + vName + hName + "-str-" + hName;
                } else {
                    ret = ret + vName + hName + "-str-" + vName;
                }
                return util.getRandomSubrenderable(ret);
            }

            /// <summary>
            /// Picks "water-N-water" when that side is wet and "water-N" when it is dry, then a
            /// random variant.
            /// </summary>
            private string getWaterSideSubtileString(bool wet, string name) {
                string ret = "water-";
                if (wet) {
                    ret = ret + name + "-water";
                } else {
                    ret = ret + name;
                }
                return util.getRandomSubrenderable(ret);
            }

            /// <summary>
            /// Corners use three mask entries; sides use one. The centre (0,0) is never passed in.
            /// </summary>
            private ImageControl addWaterSubtile(int dx, int dy, Control parent) {
                ImageControl ret = null;
                string hDir = (dx < 0) ? "W" : "E";
                string vDir = (dy < 0) ? "N" : "S";
                if ((dx != 0) && (dy != 0)) {
                    ret = new ImageControl(getWaterCornerSubtileString(isWater[getNeighborIndex(0, dy)], vDir,
                        isWater[getNeighborIndex(dx, 0)], hDir, isWater[getNeighborIndex(dx, dy)]));
                } else if (dx != 0) {
                    ret = new ImageControl(getWaterSideSubtileString(isWater[getNeighborIndex(dx, 0)], hDir));
                } else if (dy != 0) {
                    ret = new ImageControl(getWaterSideSubtileString(isWater[getNeighborIndex(0, dy)], vDir));
                }
                ret.Parent = parent;
                return ret;
            }

            /// <summary>
            /// Copies each child image and its position. Copied grass tufts become plain children
            /// and are not tracked in grassChildren.
            /// </summary>
            public void copySubtiles(waterTile other) {
                foreach (Control child in other.ChildControls) {
                    var otherBorder = (ImageControl) child;
                    var newBorder = new ImageControl(otherBorder.Image);
                    newBorder.Parent = this;
                    newBorder.Location = otherBorder.Location;
                }
            }

            /// <summary>
            /// Removes everything except the grass tufts. count is stepped back after each removal
            /// because the children shift down.
            /// </summary>
            public void clearChildren() {
                if (grassChildren != null) {
                    for (int count = 0; count < this.ChildCount; count++) {
                        if (!grassChildren.Contains(ChildControls[count])) {
                            ChildControls[count].Parent = null;
                            count--;
                        }
                    }
                } else {
                    clearChildControls();
                }
            }

            /// <summary>
            /// Fixed layout: the centre at (11,11), sides 11 px in, and far sides and corners flush
            /// to the square's right and bottom edges. Grass tufts are created once with a 2 px
            /// margin; on a rebuild the existing tufts are only brought to the front.
            /// </summary>
            public void createSubtiles() {
                if (isWater == null) {
                    util.assert(false, "Need to populate those first");
                    return;
                }

                ImageControl temp = null;

                var tempW = new ImageControl("water-center");
                tempW.Parent = this;
                tempW.Location = new Point(11, 11);

                temp = addWaterSubtile(0, -1, this);
                temp.Location = new Point(11, 0);

                temp = addWaterSubtile(-1, 0, this);
                temp.Location = new Point(0, 11);

                temp = addWaterSubtile(1, 0, this);
                temp.Location = new Point(squareSize - temp.Width, 11);

                temp = addWaterSubtile(0, 1, this);
                temp.Location = new Point(11, squareSize - temp.Height);

                temp = addWaterSubtile(-1, -1, this);
                temp.Location = new Point(0, 0);

                temp = addWaterSubtile(1, -1, this);
                temp.Location = new Point(squareSize - temp.Width, 0);

                temp = addWaterSubtile(-1, 1, this);
                temp.Location = new Point(0, squareSize - temp.Height);

                temp = addWaterSubtile(1, 1, this);
                temp.Location = new Point(squareSize - temp.Width, squareSize - temp.Height);

                if (!isOcean && grassChildren == null) {
                    grassChildren = new List<Control>();
                    for (int count = 0; count < 4; count++) {
                        temp = new ImageControl("water-grass");
                        temp.Parent = this;
                        temp.Location = new Point(2 + util.rand.Next(squareSize - temp.Width - 4),
                            2 + util.rand.Next(squareSize - temp.Height - 4));
                        grassChildren.Add(temp);
                    }
                } else if (grassChildren != null) {
                    foreach (ImageControl child in grassChildren) {
                        child.BringToFront();
                    }
                }
            }
        }

        /// <summary>
        /// Returned by value from the peasants dictionary; see the peasants field.
        /// </summary>
        public struct PeasantRecord {
            public ImageControl peasantSprite;
            public Peasant peasant;
            public List<LineControl> waypoints;
            public CyclingAnimation peasantWalkAnim;
        }

        #region clickMethods

        /// <summary>
        /// Looks the record up again only when the cursor's square changes. It returns null when
        /// the cursor is off the map, for example at the initial (-1,-1).
        /// </summary>
        public SquareRecord selectedSquare {
            get {
                if (_selectedSquare == null || _selectedSquare.square.x != util.trunc(cursorLoc.X) ||
                    _selectedSquare.square.y != util.trunc(cursorLoc.Y)) {
                    _selectedSquare = getSquare(util.trunc(cursorLoc.X), util.trunc(cursorLoc.Y));
                }
                return _selectedSquare;
            }
        }

        private Point selectedSquareOffset {
            get { return _selectedSquareOffset; }
        }

        public void setSelectedSquare(SquareRecord sr) {
            // Whole-number cursor coordinates. selectedSquare picks up the new record on its next
            // read.
            cursorLoc.X = sr.square.x;
            cursorLoc.Y = sr.square.y;
        }

        /// <summary>
        /// Draws only half the time, picked by flipDice(.5). The blow image is centred on both
        /// squares' centres and flown from the wind square to the rain square.
        /// </summary>
        public void createWindBlowAnimation(WSquare windSquare, WSquare rainSquare) {
            if (util.flipDice(.5)) {
                GlyphInfo glyph = default(GlyphInfo);
                RenderSystem.GetGlyphInfo("windBlow", out glyph);
                Point start = worldToGraph(windSquare.center.X, windSquare.center.Y);
                start.X = start.X - glyph.Width/2;
                start.Y = start.Y - glyph.Height/2;

                Point end = worldToGraph(rainSquare.center.X, rainSquare.center.Y);
                end.X = end.X - glyph.Width/2;
                end.Y = end.Y - glyph.Height/2;
                createWindBlowAnimation(start, end);
            }
        }

        /// <summary>
        /// Tagged with sp_windBlow so it can be recognised among upperDoodadParent's children. It
        /// flies at rate 150.
        /// </summary>
        public ImageControl createWindBlowAnimation(Point start, Point end) {
            var windBlow = new ImageControl("windBlow");
            windBlow.SetProperty(sp_windBlow, true);
            windBlow.Parent = upperDoodadParent;
            windBlow.Location = start;
            var flyer = new FlyToAnimation(windBlow, 150, FlyToAnimation.TimeMeasure.Rate, end, true);
            animan.addAnimation(flyer);
            return windBlow;
        }

        /// <summary>
        /// Integer division truncates toward zero. Example: (100,150) gives ((100+20)/30,
        /// (150-90)/30), which is (4,2).
        /// </summary>
        public Point graphToWorld(int x, int y) {
            int worldX = (x - borderLeft)/squareSize;
            int worldY = (y - borderTop)/squareSize;
            return new Point(worldX, worldY);
        }

        public Point worldToGraph(double x, double y) {
            // Example: (2.5,1.0) gives (75-20, 30+90), which is (55,120). Fractional inputs allow
            // positions at square centres.
            return new Point(util.round(x*squareSize) + borderLeft, util.round(y*squareSize) + borderTop);
        }

        public SquareRecord getSquare(int x, int y) {
            // Also null for squares that phase 1 has not reached yet in a partial build.
            if (main.world.inBounds(x, y) && squares.Count > x && squares[x].Count > y) {
                return squares[x][y];
            }
            return null;
        }

        public SquareRecord getSquare(Point loc) {
            return getSquare(loc.X, loc.Y);
        }

        public SquareRecord getSquare(WSquare square) {
            return getSquare(square.x, square.y);
        }

        private void createOceanWaves(SquareRecord sr, waterTile waterParent) {
            // One in ten open-ocean tiles get a wave animation. The water tile is added to the
            // record first, so Ocean-tagged searches still return it at index 0.
            if (waterParent.isSurroundedByWater() && (util.flipDice(.1))) {
                var ret = createAlignedSprite(sr, spriteAlignment.Middle, "wavesSmall", new Point(5, 5), new Point(0, 0),
                    upperDoodadParent, 0);
                ret.SetProperty(sp_Terrain, WSquare.TerrainType.Ocean);

                sr.addDoodad(ret);
                var wave = new OceanWaveAnimation(ret);
                animan.addAnimation(wave);
            }
        }

        /// <summary>
        /// Riverbeds get a river tile linked against the live graph, with oldRiverTile supplying
        /// connectors to keep. The water tile check runs for every square.
        /// </summary>
        private void createWaterSprites(SquareRecord sr, WorldGraph oldGraph, riverTile oldRiverTile) {
            if (sr.square.riverBed) {
                var ret = new riverTile(main.world, main.graph, oldGraph, sr);
                ret.Parent = lowerDoodadParent;
                Point graph = main.graph.worldToGraph(sr.square.x, sr.square.y);
                ret.Location = new Point(graph.X, graph.Y);
                ret.createChildControls(oldRiverTile);
            }
            updateOceanOrWaterTile(sr, oldGraph);
        }

        /// <summary>
        /// Replaces the square's river tile straight away, with no fade, after finishing its
        /// animations. The old tile is passed on so an unchanged side layout keeps its bends. A
        /// null record does nothing.
        /// </summary>
        private void resetRiverConnector(SquareRecord sr) {
            if (sr == null) {
                return;
            }
            riverTile oldRiverTile = null;
            if (sr.riverTile != null) {
                oldRiverTile = sr.riverTile;
                List<Animation> anims = animan.getAnimations(oldRiverTile);
                foreach (Animation a in anims) {
                    a.Finish(false);
                }

                removeSprite(sr, oldRiverTile, false);
                sr.riverTile = null;
            }
            createWaterSprites(sr, null, oldRiverTile);
        }

        /// <summary>
        /// Neighbours are looked up before any reset, and each neighbour's river tile is rebuilt
        /// because its connectors pointed at this square.
        /// </summary>
        private void makeNotRiver(SquareRecord sr) {
            SquareRecord w = getSquare(sr.square.x - 1, sr.square.y);
            SquareRecord e = getSquare(sr.square.x + 1, sr.square.y);
            SquareRecord n = getSquare(sr.square.x, sr.square.y - 1);
            SquareRecord s = getSquare(sr.square.x, sr.square.y + 1);
            resetRiverConnector(sr);
            resetRiverConnector(n);
            resetRiverConnector(s);
            resetRiverConnector(w);
            resetRiverConnector(e);
        }

        /// <summary>
        /// Finds the square's water control (an Ocean-tagged one first, then a Water-tagged one)
        /// and reconciles it with whether the square is water. It rebuilds the sub-images if the
        /// mask changed, creates a tile if one is missing, or fades it out if the square is dry.
        /// Whenever the shape changes, neighbours are marked dirty so they recheck their own masks.
        /// </summary>
        private void updateOceanOrWaterTile(SquareRecord sr, WorldGraph oldGraph) {
            List<Control> doodad = getDoodadsWithPropertyTerrainType(sr.doodads, sp_Terrain, WSquare.TerrainType.Ocean);
            if (doodad.Count == 0) {
                doodad = getDoodadsWithPropertyEffectType(sr.doodads, sp_effectType, WSquare.EffectType.Water);
            }
            bool wet = waterTile.isSquareWater(sr, main.world);
            if (doodad.Count > 0) {
                if (wet) {
                    // A detached temporary tile built only to compare masks with the existing one.
                    var ret = new waterTile(main);
                    var existing = (waterTile) doodad[0];
                    ret.loadFromSquare(sr);
                    if (!existing.sameWaterProfile(ret)) {
                        existing.clearChildren();
                        existing.loadFromSquare(sr);
                        existing.createSubtiles();
                        if (sr.square.terrain != WSquare.TerrainType.Ocean) {
                            // Non-ocean water goes to the back of lowerDoodadParent so river tiles
                            // and soggy marks draw over it.
                            existing.SendToBack();
                        }
                        dirtyMyNeighbors(sr);
                    }
                }
            }

            if (doodad.Count == 0) {
                if (wet) {
                    var ret = new waterTile(main);
                    ret.Parent = lowerDoodadParent;
                    Point graph = worldToGraph(sr.square.x, sr.square.y);
                    ret.Bounds = new Rectangle(graph.X, graph.Y, squareSize, squareSize);
                    ret.ZOrder = getZOrderFromPosition(ret, lowerDoodadParent, 0);
                    ret.SetProperty(debug_AssociatedSquare, sr);
                    if (sr.square.terrain == WSquare.TerrainType.Ocean) {
                        ret.SetProperty(sp_Terrain, WSquare.TerrainType.Ocean);
                    } else {
                        ret.SetProperty(sp_effectType, WSquare.EffectType.Water);
                    }
                    sr.addDoodad(ret);
                    ret.loadFromSquare(sr);

                    waterTile existing = null;
                    if (oldGraph != null) {
                        SquareRecord oldSquare = oldGraph.getSquare(sr.square.x, sr.square.y);
                        if (oldSquare != null) {
                            List<Control> other_doodad = getDoodadsWithPropertyTerrainType(oldSquare.doodads, sp_Terrain,
                                WSquare.TerrainType.Ocean);
                            if (other_doodad.Count == 0) {
                                other_doodad = getDoodadsWithPropertyEffectType(oldSquare.doodads, sp_effectType,
                                    WSquare.EffectType.Water);
                            }
                            if (other_doodad.Count == 1) {
                                existing = ((waterTile) other_doodad[0]);
                            }
                        }
                    }
                    // Reuses the old graph's sub-images when the mask matches, so a rebuilt map
                    // keeps the same random variants.
                    if (existing != null && ret.sameWaterProfile(existing)) {
                        ret.copySubtiles(existing);
                    } else {
                        ret.createSubtiles();
                    }
                    if (sr.square.terrain == WSquare.TerrainType.Ocean) {
                        createOceanWaves(sr, ret);
                    }
                    if (sr.square.terrain != WSquare.TerrainType.Ocean) {
                        ret.SendToBack();
                    }
                    dirtyMyNeighbors(sr);
                }
            }
            // doodad is the shared search result. removeSprites runs no search, so the list stays
            // valid while it is iterated.
            if (doodad.Count > 0 && !wet) {
                removeSprites(sr, doodad, true);
                dirtyMyNeighbors(sr);
            }
        }

        #endregion

        #region soggyMethods

        /// <summary>
        /// Splits the flood level into maxNumSoggies steps and counts the full steps reached.
        /// Example: a level of 10000 gives steps of 500, so a time of 1250 gives 2 marks. Riverbeds
        /// use the river flood level; other squares use the water-centre level.
        /// </summary>
        private int getNumSoggies(double time, bool riverbed) {
            float levelFlood = 0;
            if (riverbed) {
                levelFlood = (float) RiverFlood.levelFlood/maxNumSoggies;
            } else {
                levelFlood = ((float) WaterCenter.levelFlood/maxNumSoggies);
            }
            return (int) (time/levelFlood);
        }

        public bool shouldSoggyBeDirty(double oldTime, double newTime, bool riverbed) {
            // True only when aging from oldTime to newTime changes the number of marks, so soggy
            // squares need redrawing only at step boundaries.
            return !(getNumSoggies(oldTime, riverbed) == getNumSoggies(newTime, riverbed));
        }
        #endregion

        private void updateWindBar(SquareRecord sr, Control altarSprite, CyclingAnimation altarAnim) {
            // Fraction of the wind's total blow time already used.
            double percentDone = sr.square.getEffect(WSquare.EffectType.Wind).time/GameLoop.windBlowTotalTime;
            if (altarAnim != null) {
                altarAnim.clearAnimationWaits();
                double percentStayingOnStaticFrame = .8;
                // Spins at 5 ms per frame for the first 80%, then slows linearly to 215 ms at the
                // end. Example: 0.9 gives 5 + 210*0.1/0.2, which is 110 ms.
                if (percentDone < percentStayingOnStaticFrame) {
                    altarAnim.addAnimationWait(5);
                } else {
                    altarAnim.addAnimationWait(
                        util.round(5 + (210*(percentDone - percentStayingOnStaticFrame))/
                                   (1 - percentStayingOnStaticFrame)));
                }

                List<Control> windDoodads = getDoodadsWithPropertyEffectType(sr.doodads, sp_effectType,
                    WSquare.EffectType.Wind);
                util.assert(windDoodads.Count == 1, "There should only be one wind sprite");
                Control windDoodad = windDoodads[0];

                var barParents = getDoodadsWithPropertyBool(windDoodad.ChildControls, eff_windBarInner, true);
                util.assert(barParents.Count == 1, "There should only be one wind bar");
                Control windBar = barParents[0];

                GlyphInfo barInfo = default(GlyphInfo);
                RenderSystem.GetGlyphInfo("eff-Wind-Bar", out barInfo);
                // The bar shrinks from full glyph width to 0. Example: a 40 px bar at 0.25 done is
                // 30 px wide.
                windBar.Size = new Size(util.round(barInfo.Width*(1 - percentDone)), windBar.Height);
            }
        }

        /// <summary>
        /// Without a tower square, nothing is drawn. Otherwise a glitter image on the hud flies
        /// from the tower's corner to the target's corner, spinning, fading on a squared curve over
        /// 1000 ms, and shaking toward a random offset of up to 30 px.
        /// </summary>
        public void spellCastGraphic(WSquare.EffectType spell, WSquare square) {
            if (main.world.towerSquare != null) {
                var ret = new ImageControl("spellGlitter");
                ret.Location = worldToGraph(main.world.towerSquare.x, main.world.towerSquare.y);
                ret.Parent = main.hud;
                var flyer = new FlyToAnimation(ret, 750, FlyToAnimation.TimeMeasure.Rate,
                    worldToGraph(square.x, square.y), true);
                flyer.runDuringGamePause = true;
                animan.addAnimation(flyer);
                var spin = new CyclingAnimation(ret);
                spin.runDuringGamePause = true;
                animan.addAnimation(spin);
                var fader = new StandardColorFadeAnimation(ret, 1000,
                    StandardColorFadeAnimation.fadeType.Out);
                fader.runDuringGamePause = true;
                fader.fadeCurveFn = Animation.squaredFadeCurve;
                animan.addAnimation(fader);
                var shake = new FloatingAnimation(ret, 500,
                    new Point(util.rand.Next(60) - 30, util.rand.Next(60) - 30), 0);
                shake.runDuringGamePause = true;
                animan.addAnimation(shake);
            }
        }

        /// <summary>
        /// Ends all animations and removes any zoom-out screen controls.
        /// </summary>
        public void Destroy() {
            animan.Destroy(true);
            cleanUpZoomOut();
        }

        public void cleanUpZoomOut() {
            // The four parents are created together in beginZoomOut, so checking the backdrop
            // alone is enough. The falling gold goes with goldParent.
            if (wonZoomBackImage != null) {
                wonZoomBackImage.Parent = null;
                wonZoomBackImage = null;
                photoParent.Parent = null;
                photoParent = null;
                goldParent.Parent = null;
                goldParent = null;
                wizardParent.Parent = null;
                wizardParent = null;
            }
        }

        /// <summary>
        /// Phase machine that rebuilds the graph over several calls. -1 starts a new build and
        /// stores oldGraph; later calls ignore the argument and use the stored graph. Phases 0–4
        /// each do one slice or batch and return; phase 5 finishes and resets to -1.
        /// </summary>
        public void createWorldGraph(WorldGraph oldGraph) {
            if (createPhase == -1) {
                createPhase = 0;
                this.oldGraph = oldGraph;
            }
            oldGraph = this.oldGraph;
            if (createPhase == 0) {
                // Detaches every sprite of the previous build before the records are discarded.
                foreach (List<SquareRecord> column in squares) {
                    foreach (SquareRecord row in column) {
                        if (row.doodads != null) {
                            foreach (Control doodad in row.doodads) {
                                doodad.Parent = null;
                            }
                        }
                    }
                }
                squares.Clear();

                // Sky-blue band with two grass-top images at y=86 and a grass image below them,
                // drawn behind everything else.
                var background = new ColoredControl();
                background.StandardColor = HedgeWizard.skyBlue;
                background.HoverColor = HedgeWizard.skyBlue;
                background.Size = new Size(1280, 214);
                background.Parent = this;
                background.Location = new Point(0, 0);

                var backTop = new ImageControl("worldBackGrassTop-Left");
                backTop.Parent = this;
                backTop.Location = new Point(0, 86);
                var backTop2 = new ImageControl("worldBackGrassTop-Right");
                backTop2.Parent = this;
                backTop2.Location = new Point(backTop.Width, 86);
                var back = new ImageControl("worldBack-grass");

                back.Parent = this;
                back.Location = new Point(0, 86 + backTop.Height);

                cloudZorder = background.ZOrder + 1;
                for (int count = 0; count < numClouds; count++) {
                    // Spreads cloud centres evenly from x=0 to the world's width, each starting
                    // within ±100 px of its centre. Example: with 8 clouds, cloud 7 is centred on
                    // the right edge.
                    int centerPt = util.round(count/((double) numClouds - 1)*HedgeWizard.worldDims.X);
                    clouds.Add(createCloudAnimation(this, cloudZorder, animan, new util.Integer(centerPt - 100),
                        new util.Integer(centerPt + 100), 0, cloudMaxY, false));
                }

                // The three layers are added in this order, so lower doodads draw above terrain
                // and upper doodads above both.
                terrainParent = new Control();
                terrainParent.Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
                terrainParent.Parent = this;
                lowerDoodadParent = new Control();
                lowerDoodadParent.Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
                lowerDoodadParent.Parent = this;
                upperDoodadParent = new Control();
                upperDoodadParent.Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
                upperDoodadParent.Parent = this;

                if (selectedSquareSprite != null) {
                    animan.removeAnimations(selectedSquareSprite);
                    selectedSquareSprite.Parent = null;
                }
                selectedSquareSprite = new Control();
                selectedSquareSprite.Parent = this;

                selectedSquareSprite.MouseTransparent = true;

                var selectSq = new ImageControl("squareSelect");
                selectSq.Parent = selectedSquareSprite;
                selectedSquareSprite.Size = new Size(selectSq.Width, selectSq.Height);

                // The squareSelect image is on the animation's ignore list, so it stays fixed
                // while the circling applies to the cursor's other children.
                CirclingAnimation circle = new CirclingAnimation(selectedSquareSprite, 5000, new Point(46, 33));
                circle.runDuringGamePause = true;
                circle.addToIgnoreList(selectSq);
                animan.addAnimation(circle);

                createLoopOuter = 0;
                createPhase++;
                return;
            }
            if (createPhase == 1) {
                // Builds one column list per x, twelve columns per call at most. getSquare returns
                // null for columns not built yet.
                for (int i = createLoopOuter; i < tiles.Count; i++) {
                    squares.Add(new List<SquareRecord>());
                    for (int j = 0; j < tiles[i].Count; j++) {
                        var sr = new SquareRecord();
                        sr.square = tiles[i][j];
                        sr.currentTerrain = sr.square.terrain;
                        squares[i].Add(sr);
                    }
                    if (((i - createLoopOuter) > createLimitSmall)) {
                        createLoopOuter = i + 1;
                        return;
                    }
                }
                createLoopOuter = 0;
                createPhase++;
                return;
            }

            if (createPhase == 2) {
                // Runs row by row, left to right, so N and W neighbours already have river tiles
                // when each connector is chosen. Twelve rows per call at most.
                for (int i = createLoopOuter; i < tiles[0].Count; i++) {
                    for (int j = 0; j < tiles.Count; j++) {
                        riverTile old = null;
                        if (oldGraph != null) {
                            SquareRecord oldSquare = oldGraph.getSquare(tiles[j][i].x, tiles[j][i].y);
                            if (oldSquare != null) {
                                old = oldSquare.riverTile;
                            }
                        }
                        createWaterSprites(squares[j][i], oldGraph, old);
                    }
                    if (((i - createLoopOuter) > createLimitSmall)) {
                        createLoopOuter = i + 1;
                        return;
                    }
                }
                createLoopOuter = 0;
                createPhase++;
                return;
            }
            // Terrain props come before structures and resources, so those are created later
            // within each square. currentTerrain records what was drawn.
            if (createPhase == 3) {
                for (int i = createLoopOuter; i < tiles[0].Count; i++) {
                    for (int j = 0; j < tiles.Count; j++) {
                        createTerrainDoodads(squares[j][i], oldGraph, false);
                        squares[j][i].currentTerrain = squares[j][i].square.terrain;
                        createStructResDoodads(squares[j][i]);
                    }
                    if (((i - createLoopOuter) > createLimitSmall)) {
                        createLoopOuter = i + 1;
                        return;
                    }
                }
                createLoopOuter = 0;
                createPhase++;
                return;
            }

            // Applies effects with initialLoad set, so there are no fades. Up to 22 rows per call.
            if (createPhase == 4) {
                for (int i = createLoopOuter; i < tiles[0].Count; i++) {
                    for (int j = 0; j < tiles.Count; j++) {
                        updateEffects(squares[j][i], true);
                    }
                    if (((i - createLoopOuter) > createLimitLarge)) {
                        createLoopOuter = i + 1;
                        return;
                    }
                }
                createLoopOuter = 0;
                createPhase++;
                return;
            }
            if (createPhase == 5) {
                selectedSquareSprite.BringToFront();

                // Everything was just drawn from the current model, so pending dirty flags and
                // queued squares are dropped.
                for (int i = 0; i < tiles[0].Count; i++) {
                    for (int j = 0; j < tiles.Count; j++) {
                        squares[j][i].square.clearDirtyNoListRemove();
                    }
                }
                dirtyTiles.Clear();
                createPhase = -1;
                this.oldGraph = null;
            }
        }

        #region zoomOut
        /// <summary>
        /// Set by beginZoomOut. cleanUpZoomOut clears the backdrop and the three containers.
        /// </summary>
        private ImageControl fallingGold;

        private ImageControl wonZoomBackImage;
        private Control photoParent;
        private Control goldParent;
        private Control wizardParent;

        #endregion
    }
}
