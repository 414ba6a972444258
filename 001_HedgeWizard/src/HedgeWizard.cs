/*
 * Runs the game: it builds a GUI-backed title screen, lets one input device claim the game by
 * pressing Start, then builds and runs levels and turns that device's keys into spells, peasant
 * orders, cursor movement and time travel. Each Update frame advances the GUI, achievements, sound
 * and a timed popup, then either animates the title clouds or applies held input, ticks the loop,
 * redraws the graph and HUD and updates any tutorial. initNewGame replaces the world, loop, graph
 * and HUD, either from a level file or from a SavedWorld snapshot. Time travel keeps snapshots in
 * oldWorlds, with currWorldPreview marking the one on screen or -1 for the present.
 */
using System;
using System.Collections.Generic;
using GUISystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace HedgeWizard
{
    /// <summary>
    /// The game: owns the world, its graph, HUD and loop, the title screen, sound and saved progress, and turns the
    /// current player's input into play.
    /// </summary>
    public class HedgeWizard : Game
    {
        /// <summary>
        /// Set in the constructor, so it refers to the most recently constructed game instance.
        /// </summary>
        public static HedgeWizard staticMain;
        /// <summary>
        /// One size is used for the back buffer, the GUI's virtual viewport, the title screen
        /// layout and popup placement.
        /// </summary>
        public static Point worldDims = new Point(1280, 720);

        /// <summary>
        /// Font names passed to LabelControl, as the title prompt and the info popup do.
        /// </summary>
        public const string ft_smallTextBold = "smallTextBold";
        public const string ft_mediumBold = "mediumBold";
        public const string ft_largeText = "largeText";
        public const string ft_hugeText = "hugeText";
        public const string ft_hugeBold = "hugeBold";

        public static Color transparent = new Color(0, 0, 0, 0);
        public static Color overlayBlack = new Color(0, 0, 0, 170);
        public static Color skyBlue = new Color(120, 180, 235);
        public const int splashNumClouds = 8;
        /// <summary>
        /// Clouds are placed between this many pixels from the top and the same distance from the
        /// bottom, so 60 to 660 with a 720-pixel height.
        /// </summary>
        public static int splashCloudPadding = 60;

        public enum newGameType { freshStart, restartLevel, timeJump }

        public WorldModel world;
        public WorldGraph graph;
        public WorldHud hud;
        public GameLoop loop;
        public Wizard wizard;
        public SoundManager sounds;
        public AchievementRecord achievements;
        public Dictionary<WSquare.EffectType, int> startingReagents = new Dictionary<WSquare.EffectType, int>();

        public int currentLevel = 1;
        public int nextLevel { get { return currentLevel + 1; } }

        /// <summary>
        /// Snapshots in the order they were saved; index 0 is the oldest.
        /// </summary>
        public List<SavedWorld> oldWorlds = new List<SavedWorld>();
        /// <summary>
        /// Index in oldWorlds of the snapshot on screen, or -1 while playing the present.
        /// </summary>
        public int currWorldPreview = -1;
        /// <summary>
        /// Set with currWorldPreview on each jump and put back to -1 by Update once the worldSwap
        /// fade has stopped running.
        /// </summary>
        public int newWorldPreview = -1;
        public Animation worldSwap;

        /// <summary>
        /// True only while initNewGame runs.
        /// </summary>
        public bool inittingNewGame = false;
        public bool inSplashScreen = false;
        public string peasantWalkState;

        public StorageDevice saveFileDevice;
        public string lastDeviceName;
        public string sanitizedLastProfileName;

        GraphicsDeviceManager graphics;
        /// <summary>
        /// Drives the title clouds; hideSplashScreen destroys it and puts a fresh manager in its
        /// place for the next title screen.
        /// </summary>
        AnimationManager splashAniman = new AnimationManager();
        Control splashScreen;
        Control cloudParent;
        /// <summary>
        /// Fixed at splashNumClouds entries; Update replaces any cloud whose control has been
        /// detached.
        /// </summary>
        ImageControl[] splashClouds = new ImageControl[splashNumClouds];
        /// <summary>
        /// Holds focus for every input stream, so its key events see every device; KeyPress runs
        /// commands while KeyDown and KeyUp track held keys.
        /// </summary>
        Control gameFocusControl;
        LabelControl infoPopup;
        /// <summary>
        /// Milliseconds left before the popup is removed.
        /// </summary>
        double infoPopupTimeLeft;

        bool currentPlayerSet = false;
        /// <summary>
        /// Keyboard until chooseCurrentPlayer records the device that pressed Start.
        /// </summary>
        FocusStream currentStream = FocusStream.Keyboard;

        public HedgeWizard()
        {
            staticMain = this;
            graphics = new GraphicsDeviceManager(this);
            // The back buffer is given the same size as the virtual viewport set in LoadContent.
            graphics.PreferredBackBufferWidth = worldDims.X;
            graphics.PreferredBackBufferHeight = worldDims.Y;
            Content.RootDirectory = "Content";
        }

        protected override void LoadContent()
        {
            RenderSystem.ViewportVirtualSize = new Size(worldDims.X, worldDims.Y);
            Content.Load<RenderSystem>("RenderSystem");
            GUI.Initialize(worldDims.X, worldDims.Y, BuffMan.backBufferSizes);
            BuffMan.init();
            GameLoop.setSpeedMult(1000);
            LevelLoader.loadLevelFilesNames(Content);
            // Must exist before showSplashScreen, which fades in the title music through it.
            sounds = new SoundManager(this);
            achievements = new AchievementRecord();

            gameFocusControl = new Control();
            gameFocusControl.Parent = GUI.TopLevelControl;
            gameFocusControl.Text = "GameFocusControl";
            // Commands are handled on key press, while down and up only keep heldKeys current for
            // the sticks and triggers.
            gameFocusControl.KeyPress += gameFocusControl_KeyPress;
            gameFocusControl.KeyDown += universalKeyDown;
            gameFocusControl.KeyUp += universalKeyUp;
            GUI.SetFocus(FocusStream.All, gameFocusControl);
            Input.allowKeyboardRemapping = true;

            showSplashScreen();
        }

        protected override void Update(GameTime gameTime)
        {
            GUI.Update();
            achievements.update();
            sounds.update(gameTime);
            // The elapsed milliseconds are subtracted only while a popup is up; the popup set to
            // 3000 ms lasts about 180 frames at 60 frames a second before it is detached.
            if (infoPopup != null && (infoPopupTimeLeft -= gameTime.ElapsedGameTime.TotalMilliseconds) <= 0)
            {
                infoPopup.Parent = null;
                infoPopup = null;
            }

            if (inSplashScreen)
            {
                // Cloud animations run on splashAniman, not a level's graph, because no level
                // exists on the title screen.
                splashAniman.Update(gameTime, false);
                for (int i = 0; i < splashClouds.Length; i++)
                {
                    if (splashClouds[i].Parent == null)
                    {
                        // A cloud that has left is replaced by a new one; passing null for the two
                        // start arguments differs from the spread-out start positions used in
                        // showSplashScreen.
                        splashClouds[i] = WorldGraph.createCloudAnimation(cloudParent, 1, splashAniman, null, null,
                            splashCloudPadding, worldDims.Y - splashCloudPadding, true);
                    }
                }
            }
            else if (world != null)
            {
                // Held input runs before the tick, so the walk direction and fastTime set this
                // frame apply to it.
                applyHeldInput(gameTime);
                if (newWorldPreview != -1 && (worldSwap == null || !worldSwap.isRunning()))
                {
                    newWorldPreview = -1;
                }
                // During a level's creation phase the game clock stands still while the graph and
                // HUD still update.
                if (!inCreationPhase())
                {
                    loop.tick(gameTime);
                }
                graph.updateWorldGraph(false, gameTime, null);
                hud.updateHud(false, gameTime, false, null);
                if (world.tutorial != null)
                {
                    world.tutorial.update(this, gameTime);
                }
            }
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GUI.Render();
            base.Draw(gameTime);
        }

        #region Title screen and players

        void showSplashScreen()
        {
            inSplashScreen = true;
            splashScreen = new Control();
            splashScreen.Parent = GUI.TopLevelControl;
            splashScreen.Bounds = new Rectangle(0, 0, worldDims.X, worldDims.Y);
            // Sent to the back so menus and popups added to the top-level control stay above it.
            splashScreen.SendToBack();
            ImageControl skyBack = new ImageControl("splashBack");
            skyBack.Parent = splashScreen;
            skyBack.setScaledSize(worldDims.X, worldDims.Y);
            cloudParent = new Control();
            cloudParent.Parent = splashScreen;
            cloudParent.Bounds = new Rectangle(0, 0, worldDims.X, worldDims.Y);
            for (int i = 0; i < splashClouds.Length; i++)
            {
                // Spreads the clouds evenly across the width: with 8 clouds, i/(7)*1280 gives 0,
                // 183, 366 and so on up to 1280, and each cloud starts within 100 pixels either
                // side of that.
                int startPos = util.round(i / (double)(splashClouds.Length - 1) * worldDims.X);
                splashClouds[i] = WorldGraph.createCloudAnimation(cloudParent, 1, splashAniman, new util.Integer(startPos - 100),
                    new util.Integer(startPos + 100), splashCloudPadding, worldDims.Y - splashCloudPadding, true);
            }
            ImageControl logo = new ImageControl("hedgeWizard-small");
            logo.Parent = splashScreen;
            // Centered horizontally, with its middle on the upper third line of the screen.
            logo.Location = new Point((worldDims.X - logo.Width) / 2, worldDims.Y / 3 - logo.Height / 2);
            LabelControl prompt = new LabelControl("Press Start", Color.White, ft_hugeText);
            prompt.Parent = splashScreen;
            prompt.Location = new Point((worldDims.X - prompt.Width) / 2, worldDims.Y * 2 / 3);
            sounds.fadeInCategory(SoundManager.snd_startScreen, SoundManager.snd_startScreen, true, true);
        }

        void hideSplashScreen()
        {
            // Does nothing but clear the flag when no title screen is shown.
            if (splashScreen != null)
            {
                splashAniman.Destroy(false);
                splashAniman = new AnimationManager();
                splashScreen.Parent = null;
                splashScreen = null;
            }
            inSplashScreen = false;
        }

        /// <summary>
        /// The device that pressed Start on the title screen becomes the current player; its progress loads, then the menu opens.
        /// </summary>
        void chooseCurrentPlayer(FocusStream stream)
        {
            currentStream = stream;
            currentPlayerSet = true;
            // If saved progress has not been read yet and saving is allowed, the menu waits for
            // the load to finish through loadCallback; otherwise it opens at once.
            achievements.deferLoad = false;
            if (achievements.highestLevel == -1 && achievements.allowSaving)
            {
                achievements.loadCallback = showSplashMenu;
            }
            else
            {
                showSplashMenu();
            }
        }

        void showSplashMenu()
        {
            // The callback may arrive after the title screen closed or the player was cleared, so
            // the menu opens only when both still hold.
            if (inSplashScreen && currentPlayerSet)
            {
                new StartMenu(this, true, true).Show();
            }
        }

        /// <summary>
        /// Keyboard and the first gamepad both map to player one.
        /// </summary>
        public PlayerIndex getCurrentPlayer()
        {
            switch (currentStream)
            {
                case FocusStream.GamePad2: return PlayerIndex.Two;
                case FocusStream.GamePad3: return PlayerIndex.Three;
                case FocusStream.GamePad4: return PlayerIndex.Four;
                default: return PlayerIndex.One;
            }
        }

        public bool isCurrentPlayerSet()
        {
            return currentPlayerSet;
        }

        public void clearCurrentPlayer()
        {
            currentPlayerSet = false;
        }

        /// <summary>
        /// The inverse mapping never yields Keyboard, so player one maps to the first gamepad.
        /// </summary>
        public static FocusStream transPlayerIndexToFocusStream(PlayerIndex p)
        {
            switch (p)
            {
                case PlayerIndex.Two: return FocusStream.GamePad2;
                case PlayerIndex.Three: return FocusStream.GamePad3;
                case PlayerIndex.Four: return FocusStream.GamePad4;
                default: return FocusStream.GamePad1;
            }
        }

        public void returnToSplashScreen()
        {
            // The tutorial is stopped while the world still exists; then the level is taken down
            // and world set to null, which stops Update from running the game branch.
            if (world != null && world.tutorial != null)
            {
                world.tutorial.stop(this);
            }
            destroyLevel();
            world = null;
            sounds.stopAllSounds();
            clearCurrentPlayer();
            showSplashScreen();
        }

        #endregion

        #region Saved progress

        public void ensureStorageDeviceSelected()
        {
            // The selector is asynchronous; deviceSelected runs when the player has chosen.
            StorageDevice.BeginShowSelector(getCurrentPlayer(), deviceSelected, null);
        }

        void deviceSelected(IAsyncResult result)
        {
            saveFileDevice = StorageDevice.EndShowSelector(result);
            lastDeviceName = "this computer";
            sanitizedLastProfileName = "";
            foreach (char c in Gamer.LocalProfileName)
            {
                // Any character outside printable ASCII, space through tilde, becomes '?', so a
                // profile named with an accented letter such as ë keeps its length but shows '?'
                // there.
                sanitizedLastProfileName += (c >= ' ' && c <= '~') ? c : '?';
            }
        }

        /// <summary>
        /// Shows a short message at the bottom of the screen for a few seconds.
        /// </summary>
        public void showDeviceAccessInfoPopup(string message)
        {
            // A popup already on screen is detached and replaced, and the 3000 ms countdown starts
            // again.
            if (infoPopup != null)
            {
                infoPopup.Parent = null;
            }
            infoPopup = new LabelControl(message, Color.White, ft_smallTextBold);
            infoPopup.Parent = GUI.TopLevelControl;
            // Placed 20 pixels from the left edge with its bottom 10 pixels above the screen's.
            infoPopup.Location = new Point(20, worldDims.Y - infoPopup.Height - 10);
            infoPopupTimeLeft = 3000;
        }

        #endregion

        #region Levels

        public AnimationManager getAniman()
        {
            // Falls back to the title screen's manager when no level exists.
            return graph != null ? graph.animan : splashAniman;
        }

        public bool inCreationPhase()
        {
            // A createPhase of -1 means the level is past its creation phase.
            return graph != null && graph.createPhase != -1;
        }

        /// <summary>
        /// Takes the level off the screen with its time-travel history.
        /// </summary>
        void destroyLevel()
        {
            // Each part is null-checked, so this may run when no level exists.
            oldWorlds.Clear();
            currWorldPreview = newWorldPreview = -1;
            worldSwap = null;
            if (loop != null)
            {
                loop.Destroy();
            }
            if (graph != null)
            {
                graph.Destroy();
                graph.Parent = null;
            }
            if (hud != null)
            {
                hud.Parent = null;
            }
            loop = null;
            graph = null;
            hud = null;
        }

        /// <summary>
        /// Builds level 'level' (fresh start or restart), or the world of a snapshot (time jump), starting paused.
        /// </summary>
        public void initNewGame(int level, SavedWorld saved, newGameType type)
        {
            // A time jump keeps the old graph on screen to fade from and keeps the tutorial, so
            // only the loop and HUD are destroyed; other starts destroy the whole level and clear
            // oldGraph so the new graph has nothing to fade from.
            inittingNewGame = true;
            hideSplashScreen();
            WorldModel previousWorld = world;
            WorldGraph oldGraph = graph;
            if (type == newGameType.timeJump)
            {
                loop.Destroy();
                hud.Parent = null;
            }
            else
            {
                destroyLevel();
                oldGraph = null;
            }

            // The snapshot is cloned, leaving it unchanged for later jumps to the same point.
            world = type == newGameType.timeJump ? saved.world.clone() : new WorldModel(this);
            loop = new GameLoop(this);
            graph = new WorldGraph(this);
            graph.Parent = GUI.TopLevelControl;
            hud = new WorldHud(this);
            hud.Parent = GUI.TopLevelControl;

            if (type == newGameType.timeJump)
            {
                world.tutorial = previousWorld.tutorial;
                wizard = saved.wizard.clone();
                loop.updateAllSquareDicts();
                hud.updateHud(true, null, false, wizard);
                hud.enterTimeJumpMode();
                // The selected peasant is found by its position in the snapshot's list and the
                // same position is taken in the clone; if the third peasant was selected, index 2
                // picks the clone's third peasant, and -1 leaves nothing selected.
                int selected = saved.world.peasants.IndexOf(saved.mode);
                hud.mode = selected == -1 ? null : world.peasants[selected];
                graph.cursorLoc = saved.cursorLoc;
            }
            else
            {
                string title = null, message = null;
                LevelLoader.LoadLevel(world, level, ref title, ref message);
                wizard = new Wizard();
                hud.updateHud(true, null, true, wizard);
                WSquare start = world.wizardStartSquare;
                // The cursor starts on the wizard's start square, else on the first peasant's
                // square, else at the origin.
                if (start == null && world.peasants.Count > 0)
                {
                    start = world.peasants[0].getSquare();
                }
                graph.cursorLoc = start == null ? new Vector2(0, 0) : new Vector2(start.x, start.y);
            }
            graph.updateWorldGraph(true, null, oldGraph);

            if (type == newGameType.timeJump)
            {
                if (world.tutorial != null)
                {
                    world.tutorial.copyAndLiftOffHelpers(graph, graph);
                    world.tutorial.reapplyHelpers(graph, hud);
                }
                // Fades between the new graph and the one it replaces; it must run during pause
                // because every new game is paused below.
                worldSwap = new RenderCopyFadeAnimation(graph, oldGraph, 400, RenderCopyFadeAnimation.fadeType.In);
                worldSwap.runDuringGamePause = true;
                graph.animan.addAnimation(worldSwap);
            }
            else if (world.tutorial != null)
            {
                world.tutorial.update(this, null);
            }
            // Every start, including a time jump, leaves the game paused.
            loop.pause();
            if (type != newGameType.timeJump)
            {
                currentLevel = level;
                // Switches to the paused music unless the tutorial will control the background
                // music itself.
                if (world.tutorial == null || !world.tutorial.willControlBackgroundMusic())
                {
                    sounds.fadeInCategory(SoundManager.snd_paused, SoundManager.snd_paused, true, true);
                    sounds.fadeOutCategory(SoundManager.snd_unpaused, SoundManager.snd_unpaused, true);
                }
            }
            inittingNewGame = false;
        }

        #endregion

        #region Input

        /// <summary>
        /// Keys the current player is holding down; filled by universalKeyDown and emptied by
        /// universalKeyUp.
        /// </summary>
        HashSet<GuiKeys> heldKeys = new HashSet<GuiKeys>();

        /// <summary>
        /// Only the current player's device plays; before a player is chosen, every device may.
        /// </summary>
        public bool isAllowedInput(FocusStream fs, GuiKeys key)
        {
            return !currentPlayerSet || fs == currentStream;
        }

        public bool allowKeyPress(GuiKeys key)
        {
            // With no world or no tutorial every key is allowed; otherwise the tutorial decides.
            return world == null || world.tutorial == null || world.tutorial.allowKeyPress(this, key);
        }

        /// <summary>
        /// Keeps which keys the current player holds, whichever control has the focus.
        /// </summary>
        public void universalKeyDown(Control sender, KeyEvent e)
        {
            if (isAllowedInput(e.FocusStream, e.Key))
            {
                heldKeys.Add(e.Key);
            }
        }

        public void universalKeyUp(Control sender, KeyEvent e)
        {
            // Releases are not filtered by device, so a release from any device removes the key.
            heldKeys.Remove(e.Key);
        }

        void gameFocusControl_KeyPress(Control sender, KeyPressEvent e)
        {
            if (!isAllowedInput(e.FocusStream, e.Key))
            {
                return;
            }
            // On the title screen only Start matters, and it makes the pressing device the current
            // player.
            if (inSplashScreen)
            {
                if (Input.isKey(e.Key, GuiKeys.Start))
                {
                    chooseCurrentPlayer(e.FocusStream);
                }
                return;
            }
            if (world == null || !allowKeyPress(e.Key))
            {
                return;
            }
            if (Input.isKey(e.Key, GuiKeys.XboxBack))
            {
                // The menu is told whether the game was already paused before it opened.
                bool wasPaused = loop.paused;
                if (!wasPaused)
                    loop.pause();
                new StartMenu(this, wasPaused).Show();
            }
            else if (Input.isKey(e.Key, GuiKeys.XboxStart))
            {
                // After a win Start moves to the next level, or back to the title screen when none
                // exists; otherwise it only pauses and never resumes.
                if (loop.wonString != null)
                {
                    if (LevelLoader.levelExists(nextLevel))
                        initNewGame(nextLevel, null, newGameType.freshStart);
                    else
                        returnToSplashScreen();
                }
                else if (!loop.paused)
                {
                    loop.pause();
                }
            }
            else if (Input.isKey(e.Key, GuiKeys.XboxLeftTrigger))
            {
                goBackInTime();
            }
            else if (Input.isKey(e.Key, GuiKeys.XboxRightTrigger))
            {
                // Steps forward one snapshot only while viewing the past and not already at the
                // newest one.
                if (currWorldPreview != -1 && currWorldPreview < oldWorlds.Count - 1)
                    jumpToWorld(currWorldPreview + 1);
            }
            else if (loop.finished() || inCreationPhase() || hud.mode == null)
            {
                return;
            }
            else if (Input.isKey(e.Key, GuiKeys.XboxX))
            {
                castSpell(WSquare.EffectType.Rain);
            }
            else if (Input.isKey(e.Key, GuiKeys.XboxY))
            {
                castSpell(WSquare.EffectType.Wind);
            }
            else if (Input.isKey(e.Key, GuiKeys.XboxB))
            {
                castSpell(WSquare.EffectType.Fire);
            }
            else if (Input.isKey(e.Key, GuiKeys.XboxA))
            {
                castSpell(WSquare.EffectType.Earth);
            }
            else if (world.tutorial != null && !world.tutorial.allowWaypoints)
            {
                // the bumpers only give standing orders where waypoints are allowed
            }
            else if (Input.isKey(e.Key, GuiKeys.XboxLeftShoulder))
            {
                hud.mode.AddWaypoint(graph.selectedSquare.square);
            }
            else if (Input.isKey(e.Key, GuiKeys.XboxRightShoulder))
            {
                hud.mode.ClearWaypoints();
            }
            // Reached after every branch above that did not return, including the waypoint branch
            // the tutorial disables, so the D-pad still changes selection there.
            if (Input.isKey(e.Key, GuiKeys.XboxDPadLeft) || Input.isKey(e.Key, GuiKeys.XboxDPadRight))
            {
                selectNextPeasant(true, Input.isKey(e.Key, GuiKeys.XboxDPadRight));
            }
            else if (Input.isKey(e.Key, GuiKeys.XboxDPadUp) || Input.isKey(e.Key, GuiKeys.XboxDPadDown))
            {
                selectNextPeasant(false, Input.isKey(e.Key, GuiKeys.XboxDPadDown));
            }
        }

        void castSpell(WSquare.EffectType spell)
        {
            wizard.castSpell(spell, graph.selectedSquare.square);
        }

        /// <summary>
        /// Selects the nearest peasant past the selected one in the direction pressed (wrapping round).
        /// </summary>
        void selectNextPeasant(bool onX, bool ascending)
        {
            // With fewer than two peasants there is nothing to switch to.
            if (hud.mode == null || world.peasants.Count < 2 || loop.finished())
            {
                return;
            }
            List<Peasant> sorted = new List<Peasant>(world.peasants);
            sorted.Sort(new Peasant.locationSorter(onX, ascending).compare);
            // Example: peasants sorted [A, B, C] with C selected gives (2 + 1) % 3 = 0, so A; a
            // selected peasant missing from the list gives index -1 + 1 = 0, the first.
            Peasant next = sorted[(sorted.IndexOf(hud.mode) + 1) % sorted.Count];
            graph.changePeasantSelection(hud.mode, next);
            hud.mode = next;
        }

        /// <summary>
        /// Sticks and triggers held down: the left stick walks the selected peasant, the right stick moves the wand,
        /// the right trigger runs time fast.
        /// </summary>
        void applyHeldInput(GameTime gameTime)
        {
            // No held-key control during the creation phase or while the tutorial disallows free
            // play.
            if (inCreationPhase() || (world.tutorial != null && !world.tutorial.allowFreeForAll()))
            {
                return;
            }
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Stick and E/S/D/F keys are added, so pushing the stick right while holding F gives
            // (2, 0).
            Vector2 walk = heldDirection(GuiKeys.ControllerLeftTSLeft, GuiKeys.ControllerLeftTSRight, GuiKeys.ControllerLeftTSUp, GuiKeys.ControllerLeftTSDown)
                + heldDirection(GuiKeys.S, GuiKeys.F, GuiKeys.E, GuiKeys.D);
            if (walk != Vector2.Zero && hud.mode != null && !loop.paused)
            {
                // Only a non-zero direction is written; letting go does not change walkDirection
                // here.
                hud.mode.walkDirection = walk;
            }
            Vector2 wand = heldDirection(GuiKeys.XboxRightStickLeft, GuiKeys.XboxRightStickRight, GuiKeys.XboxRightStickUp, GuiKeys.XboxRightStickDown);
            if (wand != Vector2.Zero && !loop.finished())
            {
                // At 10 squares per second and 60 frames a second the cursor moves about 0.17
                // squares a frame, and ensureInBounds keeps it on the world.
                graph.cursorLoc = world.ensureInBounds(graph.cursorLoc + wand * wandSpeed * seconds);
            }
            // Recomputed each frame, so pausing or releasing the trigger ends fast time at once.
            loop.fastTime = !loop.paused && isHeld(GuiKeys.XboxRightTrigger);
        }

        const float wandSpeed = 10; // squares per second

        Vector2 heldDirection(GuiKeys left, GuiKeys right, GuiKeys up, GuiKeys down)
        {
            // Each axis is -1, 0 or 1, with y growing downward; holding both opposite keys cancels
            // to 0.
            return new Vector2((isHeld(right) ? 1 : 0) - (isHeld(left) ? 1 : 0), (isHeld(down) ? 1 : 0) - (isHeld(up) ? 1 : 0));
        }

        bool isHeld(GuiKeys key)
        {
            foreach (GuiKeys held in heldKeys)
            {
                // Input.isKey allows remapped keys to match, and the tutorial's veto applies to
                // held keys as well as presses.
                if (Input.isKey(held, key) && allowKeyPress(held))
                    return true;
            }
            return false;
        }

        #endregion

        #region Time travel

        /// <summary>
        /// Keeps a snapshot of the world for time travel (before each spell); a spell cast while looking at the past
        /// drops the snapshots after it.
        /// </summary>
        public void saveWorld()
        {
            clearFutureWorlds();
            oldWorlds.Add(new SavedWorld(this));
        }

        /// <summary>
        /// Keeps a snapshot unless the last one is less than SavedWorld.saveDelay of game time old.
        /// </summary>
        public void saveWorldOptional()
        {
            if (oldWorlds.Count == 0 || world.elapsedTime - oldWorlds[oldWorlds.Count - 1].world.elapsedTime >= SavedWorld.saveDelay)
            {
                // Example: with the last snapshot taken at elapsed time t, a new one is kept only
                // once world.elapsedTime reaches t plus saveDelay; with no snapshots one is always
                // kept.
                saveWorld();
            }
        }

        /// <summary>
        /// Resuming from a snapshot: the later ones are dropped and time travel ends.
        /// </summary>
        public void clearFutureWorlds()
        {
            if (currWorldPreview != -1)
            {
                // Example: with 5 snapshots and index 2 shown, the range starting at 3 of length 5
                // - 2 - 1 = 2 drops indices 3 and 4.
                oldWorlds.RemoveRange(currWorldPreview + 1, oldWorlds.Count - currWorldPreview - 1);
                currWorldPreview = newWorldPreview = -1;
                hud.leaveTimeJumpMode();
            }
        }

        /// <summary>
        /// While paused or lost, steps back to the snapshot before the one shown; the first step back keeps the present as the last one.
        /// </summary>
        void goBackInTime()
        {
            // Works only while paused and not won, with at least one snapshot, and not already at
            // the oldest.
            if (!loop.paused || loop.wonString != null || oldWorlds.Count == 0 || currWorldPreview == 0)
            {
                return;
            }
            if (currWorldPreview == -1)
            {
                // On the first step the present is saved as the newest snapshot so stepping
                // forward can return to it; with 3 snapshots this makes 4, sets index 3, then
                // jumps to index 2.
                saveWorld();
                currWorldPreview = oldWorlds.Count - 1;
            }
            jumpToWorld(currWorldPreview - 1);
        }

        void jumpToWorld(int index)
        {
            // Jumps are ignored while the previous fade still runs or during a creation phase.
            if ((worldSwap != null && worldSwap.isRunning()) || inCreationPhase())
            {
                return;
            }
            currWorldPreview = newWorldPreview = index;
            oldWorlds[index].restore(this);
        }

        #endregion
    }
}
