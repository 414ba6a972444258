/*
 * Plays the game's ending cutscene and then the rolling credits, driven by the game loop calling
 * update every frame. Work is handed along in two ways: animation removeEvent callbacks start the
 * next animation directly, or they set a flag that update reads, acts on and clears on its next
 * call. The wizard walks to a hut, gold becomes the hedge master, both walk off, the master builds
 * a curtained hedge wizard, and the curtain rises. After that a new sky background replaces the
 * map and update shows one credit section every twelve seconds (at speedMult 1). allowKeyPress and
 * two popup handlers let the player skip the credits, return to the menu or enter a key sequence
 * that starts a fresh game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GUISystem;
using Microsoft.Xna.Framework;

namespace HedgeWizard
{
    /// <summary>
    /// A Tutorial whose narration and timeline are the ending, not a lesson; it turns off pausing
    /// and free-for-all and takes over the background music.
    /// </summary>
    public class TutorialEnding : Tutorial
    {
        /// <summary>
        /// Walking speed for FlyToAnimation in Rate mode; it is multiplied by speedMult, so a
        /// larger speedMult walks faster, just as dividing times by it makes timed steps shorter.
        /// </summary>
        private static int walkRate = 65;

        /// <summary>
        /// Shared by openTheCurtains (curtain scale-up time) and masterPopInRight (music fade is
        /// half of it). With speedMult 1 this is 2500 ms, and the music fade lasts 1250 ms.
        /// </summary>
        private int curtainRiseTime = util.round(2500 / speedMult);
        /// <summary>
        /// Ten-key sequence checked one key at a time by secretCodeHandler; isInSecretKey also uses
        /// it to decide which keys reach the secret-code popup.
        /// </summary>
        private GUISystem.GuiKeys[] code = new GuiKeys[] {GuiKeys.S, GuiKeys.S, GuiKeys.W, GuiKeys.W, GuiKeys.A, GuiKeys.D, GuiKeys.A, GuiKeys.D, GuiKeys.Y, GuiKeys.X};

        /// <summary>
        /// Time scale for most of the ending: durations are divided by it and walk rates are
        /// multiplied by it.
        /// </summary>
        protected static double speedMult = 1;

        /// <summary>
        /// One entry per credit screen, shown in list order by update; filled in the constructor.
        /// </summary>
        List<creditSection> creditSections;
        /// <summary>
        /// Non-null only while the popup is open; allowKeyPress uses these two fields so that at
        /// most one popup is open at a time.
        /// </summary>
        ModalPopUp skipCreditsQuestion = null;
        ModalPopUp secretCodeQuestion = null;
        /// <summary>
        /// Number of code keys matched in a row; reset to 0 by any key that is not the next one
        /// expected.
        /// </summary>
        int codePosition = 0;
        GUISystem.ImageControl wizard;
        GUISystem.ImageControl hedgeMaster;
        GUISystem.ImageControl hedgeWizardSmall;
        GUISystem.ImageControl gold;
        GUISystem.ImageControl curtain;
        /// <summary>
        /// These f-flags are set by animation removeEvent callbacks, and update handles each one
        /// once and then clears it, apart from fRollingCredits and fDoneWithCredits, which stay
        /// set.
        /// </summary>
        bool fWizardGaped = false;
        bool fOpenedTheCurtains = false;
        /// <summary>
        /// Full-screen container for the sky, clouds, credits and menu prompt; created once by
        /// hedgeIsHere and detached by endCredits.
        /// </summary>
        Control newWorldBack = null;
        Control cloudParent;
        GUISystem.ImageControl skyBack;
        /// <summary>
        /// Sky clouds created in hedgeIsHere; during the credits update replaces any cloud that has
        /// lost its parent.
        /// </summary>
        ImageControl[] clouds = new ImageControl[HedgeWizard.splashNumClouds];
        /// <summary>
        /// One container per credit section already shown; its Count is how update tells whether
        /// section currLine still has to be built.
        /// </summary>
        List<Control> creditControls;
        bool fArrivedAtHut = false;
        bool fWizardBackToTower = false;
        bool fMasterBeginsConstruction = false;
        bool fRollingCredits = false;
        bool fDoneWithCredits = false;
        /// <summary>
        /// Index of the credit section on screen; -1 until the first one appears after the opening
        /// 1500 ms delay.
        /// </summary>
        int currLine = -1;
        /// <summary>
        /// Game time in ms when the last credit section appeared; -1 until then. The return-to-menu
        /// prompt appears 500 ms after this.
        /// </summary>
        double lastCreditAppearedTime = -1;
        /// <summary>
        /// Game time in ms at which update first saw fOpenedTheCurtains; the switch to the credits
        /// waits 5500 / speedMult after it.
        /// </summary>
        double curtainsOpenedTime = -1;
        /// <summary>
        /// Built once after the last credit; while it is non-null, pressing Start leaves straight
        /// away with no confirmation popup.
        /// </summary>
        Control returnToMenu = null;
        /// <summary>
        /// Game time in ms of the first frame of the credits, used for the 1500 ms pause before the
        /// first section.
        /// </summary>
        double creditsStartTime = -1;
        /// <summary>
        /// Index into guesses of the next sound to play; it only grows.
        /// </summary>
        int soundNum = 0;
        /// <summary>
        /// Sound names paired with ms offsets into the phase. update checks only entry soundNum and
        /// moves on after playing it, so the times must stay in ascending order or later entries
        /// would wait on an earlier one.
        /// </summary>
        soundGuess[] guesses = new soundGuess[] 
        {
          new soundGuess("eg-goldZombie", 34000),
          new soundGuess("eg-monkies", 38000),
          new soundGuess("eg-rollerdisco", 40500),
          new soundGuess("eg-tomato", 48000),
          new soundGuess("eg-tvshow", 58000),
          new soundGuess("eg-friends", 68000),
          new soundGuess("eg-corn", 78000),
          new soundGuess("eg-newjersey", 88000),
          new soundGuess("eg-biggercorn", 98000),
          new soundGuess("eg-bathroom", 108000),
          new soundGuess("eg-bananas", 118000)
        };

        /// <summary>
        /// A heading and the lines listed under it on one credit screen.
        /// </summary>
        private class creditSubsection
        {
            public string heading;
            public List<string> sublines;

            public creditSubsection(string heading, string line)
            {
                this.heading = heading; sublines = new List<string>(); sublines.Add(line);
            }

            public creditSubsection(string heading, string[] lines)
            {
                this.heading = heading; sublines = new List<string>();
                for (int i = 0; i < lines.Length; i++)
                {
                    sublines.Add(lines[i]);
                }
            }
        }

        /// <summary>
        /// One credit screen: its subsections, a photo that flies from photoStartLoc to
        /// photoEndLoc, and text starting at textLoc that drifts right by textDist (plus some
        /// padding) while it is shown.
        /// </summary>
        private class creditSection
        {
            public List<creditSubsection> subsections;
            public string photo;
            public Point photoStartLoc;
            public Point photoEndLoc;
            public Point textLoc;
            /// <summary>
            /// Horizontal drift in pixels for the text; init caps it at 180.
            /// </summary>
            public int textDist = -1;
            /// <summary>
            /// Game time in ms when update showed this section; -1 until then. The next section
            /// follows creditSustainTime / speedMult after it.
            /// </summary>
            public double startTime = -1;

            /// <summary>
            /// Fills in the layout values and returns this, so a section can be built and set up in
            /// one expression, as the constructor does.
            /// </summary>
            public creditSection init(string photo, Point photoStartLoc, Point photoEndLoc, Point textLoc,
                int textDist)
            {
                this.photo = photo;
                this.photoStartLoc = photoStartLoc;
                this.photoEndLoc = photoEndLoc;
                this.textLoc = textLoc;
                this.textDist = textDist;
                // Cap on the drift: for example the first section passes 415 and stores 180;
                // values of 180 or less, such as 0 for the last section, are kept.
                if (this.textDist > 180)
                {
                    this.textDist = 180;
                }
                return this;
            }

            public creditSection(string heading, string line)
            {
                subsections = new List<creditSubsection>();
                subsections.Add(new creditSubsection(heading, line));
            }

            public creditSection(string heading, string[] lines)
            {
                subsections = new List<creditSubsection>();
                subsections.Add(new creditSubsection(heading, lines));
            }

            /// <summary>
            /// Two subsections: a heading with a single line, then a heading with several lines.
            /// </summary>
            public creditSection(string heading1, string lines1, string heading2, string[] lines2)
            {
                subsections = new List<creditSubsection>();
                subsections.Add(new creditSubsection(heading1, lines1));
                subsections.Add(new creditSubsection(heading2, lines2));
            }
        }


        /// <summary>
        /// Hides the normal game interface and lists the credit sections; the cutscene itself
        /// starts from update once the phase has run long enough.
        /// </summary>
        public TutorialEnding(HedgeWizard main)
            : base()
        {
            this.narration = "tut_ending";

            // The ending runs on the live game loop, so win/loss checks are turned off here and
            // the HUD is detached just below.
            main.loop.ignoreWonLost = true;
            HedgeWizard.staticMain.graph.showSelectedSquare = false;
            HedgeWizard.staticMain.hud.Parent = null;			        
			
            creditSections = new List<creditSection>();
            // init arguments, in order: photo image name, photo start point, photo end point, text
            // top-left, text drift.
            creditSections.Add(new creditSection("Game Concept", "Alex Hartley").init("end-pisa",
                new Point(1300, 560), new Point(900, 222), new Point(300, 230), 415));
            creditSections.Add(new creditSection("Game Programming", "Alex Hartley - Ben Carter").init(
                "end-karate", new Point(-514, 160), new Point(32, 75), new Point(550, 190), 400));
            creditSections.Add(new creditSection("Graphic Design", "Clara Dunn", "Artists", new string[] { 
                "Clara Dunn", "Dana Ivers", "Alex Hartley"
            }).init("end-beach", new Point(1300, -250), new Point(720, 100), new Point(75, 200), 175));
            creditSections.Add(new creditSection("Game Design", "Alex Hartley - Dana Ivers - Clara Dunn").init(
                "end-safari", new Point(-519, -366), new Point(40, 70), new Point(320, 485), 200));
            creditSections.Add(new creditSection("Grand High Tester", "Dana Ivers", "Play Testers",
                new string[] { "Dana Ivers - Eric Fowler", "Felix Gale - Greg Holt", 
			    "Henry Irwin - Irene Irwin", "Jack Kemp - Laura Kemp", "Mark Lowell - Oscar Hartley",
				"Paul Quinn - Ryan Stone", "Ben Carter - Sam Tully" }).init(
                "end-vegas", new Point(1280, 430), new Point(765, 95), new Point(75, 100), 200));
            creditSections.Add(new creditSection("Music", "SoundRangers.com", "Voice Actors", 
                new string[] {"Announcer - Henry Irwin", "Faithful Servant - Henry Irwin",
                    "The Wizard - Alex Hartley"}).init("end-australia",
                new Point(-143, 734), new Point(70, 120), new Point(580, 185), 200));

            // A photo start of (-1, -1) makes update fade this photo in at its end point instead
            // of flying it in; a drift of 0 keeps the text still apart from width padding.
            creditSections.Add(new creditSection("Thanks for playing!", "").init("end-hedgePhoto", new Point(-1, -1),
                new Point(340, 65), new Point(453, 491), 0));
            creditControls = new List<Control>();

        }

        /// <summary>
        /// Both overrides return false, so pausing and free-for-all are not available during the
        /// ending.
        /// </summary>
        public override bool allowPausing()
        {
            return false;
        }

        public override bool allowFreeForAll()
        {
            return false;
        }

        /// <summary>
        /// Opens the skip or secret-code popup on Start or Back. It returns true only for keys the
        /// open popup's handler reacts to (X or Y for skip; code keys or Escape for the secret
        /// code) and false for all other keys.
        /// </summary>
        public override bool allowKeyPress(HedgeWizard main, GUISystem.GuiKeys key)
        {
            // Start is ignored while the secret-code popup is open. Once the return prompt exists,
            // Start ends the credits straight away; otherwise it opens the skip popup unless that
            // popup is already showing.
            if (Input.isKey(key, GuiKeys.Start) && secretCodeQuestion == null)
            {
                if (returnToMenu != null)
                {
                    endCredits();
                }
                else if (skipCreditsQuestion == null)
                {
                    // The option labels are display text only; skipCreditsHandler acts on X and Y.
                    List<string> options = new List<string>();
                    options.Add("A : Yes");
                    options.Add("B : No");
                    skipCreditsQuestion = new ModalPopUp("Skip Credits?", "", options, null);
                    skipCreditsQuestion.keyPressHandler = new ModalPopUp.keyPressHandlerFn(skipCreditsHandler);
                    skipCreditsQuestion.Show(GUI.TopLevelControl, -1, -1,
                        new Point(-1, -1), true);
                }
            }
            // Back opens the secret-code popup only when neither popup is showing.
            if (Input.isKey(key, GuiKeys.Back) && secretCodeQuestion == null && skipCreditsQuestion == null)
            {
                secretCodeQuestion = new ModalPopUp("Secret Code?   ", "", "Y : Close", null);
                secretCodeQuestion.keyPressHandler = new ModalPopUp.keyPressHandlerFn(secretCodeHandler);
                secretCodeQuestion.Show(GUI.TopLevelControl, -1, -1, new Point(-1, -1), true);
            }
            // The popup checks run after the opening code, so the key that just opened a popup is
            // judged against that new popup in the same call.
            if (skipCreditsQuestion != null)
            {
                if (Input.isKey(key, GuiKeys.X) || Input.isKey(key, GuiKeys.Y))
                {
                    return true;
                }
            }
            if (secretCodeQuestion != null)
            {
                if (isInSecretKey(key) || Input.isKey(key, GuiKeys.Escape))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear search of code; any key that appears in it, in any position, counts.
        /// </summary>
        private bool isInSecretKey(GuiKeys key)
        {
            foreach (GuiKeys secretKey in code)
            {
                if (key == secretKey)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Advances or resets codePosition for each key. For example, after S and S the title reads
        /// "Secret Code? 2". A wrong key goes back to 0 and is not tested as a possible first key.
        /// The tenth correct key closes the popup and starts a fresh game on the next level. Escape
        /// closes the popup and leaves codePosition as it was.
        /// </summary>
        private bool secretCodeHandler(KeyPressEvent key)
        {
            if (Input.isKey(key.Key, GuiKeys.Escape))
            {
                secretCodeQuestion.hide();
                secretCodeQuestion = null;
                return true;
            }
            // codePosition is below code.Length here, because reaching the length nulls the popup
            // below, and allowKeyPress opens a new one without resetting the count.
            if (code[codePosition] == key.Key)
            {
                codePosition++;
            }
            else
            {
                codePosition = 0;
            }
            // The popup title shows how many keys have matched, and no number at zero.
            secretCodeQuestion.titleSprite.Text = "Secret Code?" + (codePosition == 0 ? "" : " " + codePosition);
            if (codePosition == code.Length)
            {
                secretCodeQuestion.hide();
                secretCodeQuestion = null;
                HedgeWizard.staticMain.initNewGame(HedgeWizard.staticMain.nextLevel, null,
                    HedgeWizard.newGameType.freshStart);
            }
            return true;
        }

        /// <summary>
        /// X confirms the skip and leaves via endCredits; Y only closes the popup. All keys are
        /// reported as handled, so the popup swallows the rest.
        /// </summary>
        private bool skipCreditsHandler(KeyPressEvent key)
        {
            if (Input.isKey(key.Key, GuiKeys.X))
            {
                skipCreditsQuestion.hide();
                skipCreditsQuestion = null;
                endCredits();
            }
            if (Input.isKey(key.Key, GuiKeys.Y))
            {
                skipCreditsQuestion.hide();
                skipCreditsQuestion = null;
            }
            return true;
        }

        /// <summary>
        /// Shared exit for both the skip popup and the return prompt: removes the credits
        /// background, detaches this tutorial from the world and goes back to the splash screen.
        /// </summary>
        private void endCredits()
        {
            if (newWorldBack != null)
            {
                newWorldBack.Parent = null;
                newWorldBack = null;
            }
            HedgeWizard.staticMain.world.tutorial = null;
            HedgeWizard.staticMain.returnToSplashScreen();
        }

        /// <summary>
        /// Turns a map square into a top-left Location that stands the control on the square's
        /// bottom edge, centred across it. For example, with a square at graph point (100, 200),
        /// size 40 and a 20 x 30 control: Y = 200 + 40 - 30 = 210 and X = 100 + (40 - 20) / 2 =
        /// 110.
        /// </summary>
        private Point worldSquareToPersonTarget(WSquare square, Control person)
        {
            Point goalPoint = HedgeWizard.staticMain.graph.worldToGraph(square.x, square.y);
            goalPoint.Y = goalPoint.Y + WorldGraph.squareSize;
            goalPoint.Y = goalPoint.Y - person.Height;
            goalPoint.X = goalPoint.X + (WorldGraph.squareSize - person.Width) / 2;
            return goalPoint;
        }

        /// <summary>
        /// Runs when the wizard's fade-in ends: starts his walking cycle and sends him to square
        /// K12. On arrival wizardArrivesAtHut raises fArrivedAtHut, and update then removes the
        /// cycle and brings in the gold.
        /// </summary>
        private void wizardAppeared()
        {
            CyclingAnimation anim = new CyclingAnimation(wizard);
            anim.runDuringGamePause = true;
            anim.addAnimationWait(200);
            HedgeWizard.staticMain.getAniman().addAnimation(anim);
            WSquare goalSquare = HedgeWizard.staticMain.world.getSquare("K", 12);
            FlyToAnimation flyAnim = new FlyToAnimation(wizard, walkRate * speedMult,
                FlyToAnimation.TimeMeasure.Rate, worldSquareToPersonTarget(goalSquare, wizard),
                false);
            flyAnim.runDuringGamePause = true;
            flyAnim.removeEvent = wizardArrivesAtHut;
            HedgeWizard.staticMain.getAniman().addAnimation(flyAnim);
        }

        /// <summary>
        /// Only raises the flag; update does the work on its next call.
        /// </summary>
        private void wizardArrivesAtHut()
        {
            fArrivedAtHut = true;           
        }

        /// <summary>
        /// Runs when the gold finishes fading in at J12. The hedge master fades in at I12 while the
        /// gold fades out and slides to I12 over the same time (750 / speedMult), so the gold seems
        /// to become the master. Only the master's fade carries the callback, masterAppeared.
        /// </summary>
        private void goldAppeared()
        {
            hedgeMaster = new ImageControl("hedgeMaster");
            hedgeMaster.Parent = HedgeWizard.staticMain.graph;
            hedgeMaster.Location = worldSquareToPersonTarget(HedgeWizard.staticMain.world.getSquare("I", 12), hedgeMaster);
            StandardColorFadeAnimation fadeInAnim = new StandardColorFadeAnimation(hedgeMaster, 750 / speedMult,
                StandardColorFadeAnimation.fadeType.In);
            fadeInAnim.runDuringGamePause = true;
            fadeInAnim.removeEvent = masterAppeared;
            HedgeWizard.staticMain.getAniman().addAnimation(fadeInAnim);
            StandardColorFadeAnimation fadeOutAnim = new StandardColorFadeAnimation(gold, 750 / speedMult,
                StandardColorFadeAnimation.fadeType.Out);
            fadeOutAnim.runDuringGamePause = true;
            HedgeWizard.staticMain.getAniman().addAnimation(fadeOutAnim);
            FlyToAnimation anim = new FlyToAnimation(gold, 750 / speedMult, FlyToAnimation.TimeMeasure.Time,
                worldSquareToPersonTarget(HedgeWizard.staticMain.world.getSquare("I", 12), gold),
                false);
            anim.runDuringGamePause = true;
            HedgeWizard.staticMain.getAniman().addAnimation(anim);
        }

        /// <summary>
        /// Both characters walk to AC10, each with its own walking cycle. Each arrival callback
        /// then sends that character on a separate leg: the wizard back toward the tower and the
        /// master to AG9.
        /// </summary>
        private void masterAppeared()
        {
            WSquare goalSquare = HedgeWizard.staticMain.world.getSquare("AC", 10);
            FlyToAnimation anim = new FlyToAnimation(wizard, walkRate * speedMult, FlyToAnimation.TimeMeasure.Rate,
                worldSquareToPersonTarget(goalSquare, wizard), false);
            anim.runDuringGamePause = true;
            anim.removeEvent = wizardReturnedToBridge;
            HedgeWizard.staticMain.getAniman().addAnimation(anim);
            FlyToAnimation anim2 = new FlyToAnimation(hedgeMaster, walkRate * speedMult, FlyToAnimation.TimeMeasure.Rate,
                worldSquareToPersonTarget(goalSquare, hedgeMaster), false);
            anim2.runDuringGamePause = true;
            anim2.removeEvent = masterReturnedToBridge;
            HedgeWizard.staticMain.getAniman().addAnimation(anim2);
            CyclingAnimation anim3 = new CyclingAnimation(wizard);
            anim3.runDuringGamePause = true;
            anim3.addAnimationWait(200);
            HedgeWizard.staticMain.getAniman().addAnimation(anim3);
            CyclingAnimation anim4 = new CyclingAnimation(hedgeMaster);
            anim4.runDuringGamePause = true;
            anim4.addAnimationWait(200);
            HedgeWizard.staticMain.getAniman().addAnimation(anim4);
        }

        /// <summary>
        /// Heads for the square one column left and one row up from the tower square. On arrival a
        /// flag lets update stop the wizard's walking cycle.
        /// </summary>
        private void wizardReturnedToBridge()
        {
            WSquare goalSquare = HedgeWizard.staticMain.world.getSquare(HedgeWizard.staticMain.world.towerSquare.x - 1,
                HedgeWizard.staticMain.world.towerSquare.y - 1);
            FlyToAnimation anim = new FlyToAnimation(wizard, walkRate * speedMult, FlyToAnimation.TimeMeasure.Rate,
                worldSquareToPersonTarget(goalSquare, wizard), false);
            anim.runDuringGamePause = true;
            anim.removeEvent = wizardReturnsToTower;
            HedgeWizard.staticMain.getAniman().addAnimation(anim);
        }

        /// <summary>
        /// The master's last walk ends at AG9, where fMasterBeginsConstruction starts the jump in
        /// update.
        /// </summary>
        private void masterReturnedToBridge()
        {
            FlyToAnimation anim = new FlyToAnimation(hedgeMaster, walkRate * speedMult, FlyToAnimation.TimeMeasure.Rate,
                worldSquareToPersonTarget(HedgeWizard.staticMain.world.getSquare("AG", 9), hedgeMaster), false);
            anim.runDuringGamePause = true;
            anim.removeEvent = masterBeginsConstruction;
            HedgeWizard.staticMain.getAniman().addAnimation(anim);
        }

        private void wizardReturnsToTower()
        {
            fWizardBackToTower = true;
        }

        private void masterBeginsConstruction()
        {
            fMasterBeginsConstruction = true;
        }

        /// <summary>
        /// Second half of the hop started in update: the master falls back the 50 px he rose, with
        /// a squared curve against the square-root curve on the way up. On landing, hedgeMasterLand
        /// sets up the curtain scene.
        /// </summary>
        private void hedgeMasterGravity()
        {
            FlyToAnimation anim = new FlyToAnimation(hedgeMaster, 500 / speedMult, FlyToAnimation.TimeMeasure.Time,
                new Point(hedgeMaster.Location.X, hedgeMaster.Location.Y + 50), false);
            anim.fadeCurveFn = Animation.squaredFadeCurve;
            anim.runDuringGamePause = true;
            anim.removeEvent = hedgeMasterLand;
            HedgeWizard.staticMain.getAniman().addAnimation(anim);
        }

        /// <summary>
        /// Builds the curtain scene and starts many timed steps together. Counting from here at
        /// speedMult 1: the curtain drops over 3000 ms, the master pops out at 4500 ms, the sound
        /// chain starts at 2500 ms, the wizard finishes gaping at 10000 ms and the hedge wizard
        /// finishes fading in at 14000 ms, which opens the curtains.
        /// </summary>
        private void hedgeMasterLand()
        {
            hedgeWizardSmall = new ImageControl("hedgeWizard-small");
            hedgeWizardSmall.Parent = HedgeWizard.staticMain.graph;
            hedgeWizardSmall.Location = worldSquareToPersonTarget(HedgeWizard.staticMain.world.getSquare("AG", 7),
                hedgeWizardSmall);
            ImageControl curtainTop = new ImageControl("curtainTop");
            curtainTop.Parent = HedgeWizard.staticMain.graph;
            // Centres the curtain top over the small hedge wizard and places it 25 px above him;
            // the curtain hangs 10 px below the top's upper edge. For example, with the wizard at
            // X 500 and 60 wide and a curtain 100 wide, X = 500 - (100 - 60) / 2 = 480.
            curtainTop.Location = new Point(hedgeWizardSmall.Location.X - (curtainTop.Width - 
                hedgeWizardSmall.Width) / 2, hedgeWizardSmall.Location.Y - 25);
            curtain = new ImageControl("curtain");
            curtain.Parent = HedgeWizard.staticMain.graph;
            curtain.Location = new Point(hedgeWizardSmall.Location.X - (curtain.Width - 
                hedgeWizardSmall.Width) / 2, curtainTop.Location.Y + 10);
            StandardColorFadeAnimation topCurtainFadeIn = new StandardColorFadeAnimation(curtainTop,
                1500 / speedMult, StandardColorFadeAnimation.fadeType.In);
            topCurtainFadeIn.runDuringGamePause = true;
            HedgeWizard.staticMain.getAniman().addAnimation(topCurtainFadeIn);
            StandardColorFadeAnimation curtainFadeIn = new StandardColorFadeAnimation(curtain, 
                1500 / speedMult, StandardColorFadeAnimation.fadeType.In);
            curtainFadeIn.runDuringGamePause = true;
            HedgeWizard.staticMain.getAniman().addAnimation(curtainFadeIn);
            // Scales the curtain's height from 0.1 to 1 with its top edge fixed, so it drops down
            // over the hedge wizard.
            ScaleDownAnimation curtainDrop = new ScaleDownAnimation(curtain, 
                3000 / speedMult, new Vector2(1, 0.1f), new Vector2(1, 1), -1, null,
                ScaleDownAnimation.alignmentPoint.Min, ScaleDownAnimation.alignmentPoint.Min);
            curtainDrop.runDuringGamePause = true;
            HedgeWizard.staticMain.getAniman().addAnimation(curtainDrop);
            // The slowest step of the scene; its removeEvent openTheCurtains starts the reveal, so
            // this duration decides when the curtain rises.
            StandardColorFadeAnimation wizFadeIn = new StandardColorFadeAnimation(hedgeWizardSmall, 
                14000 / speedMult, StandardColorFadeAnimation.fadeType.In);
            wizFadeIn.runDuringGamePause = true;
            wizFadeIn.removeEvent = openTheCurtains;
            wizFadeIn.fadeCurveFn = Animation.quadFadeCurve;
            HedgeWizard.staticMain.getAniman().addAnimation(wizFadeIn);
            // Two timers: one starts the master's pop-out chain and the other the saw and hammer
            // sound chain.
            TimeWastingAnimation firstSawWait = new TimeWastingAnimation(4500 / speedMult);
            firstSawWait.runDuringGamePause = true;
            firstSawWait.removeEvent = masterPopOutLeft;
            HedgeWizard.staticMain.getAniman().addAnimation(firstSawWait);
            TimeWastingAnimation sawWait = new TimeWastingAnimation(2500 / speedMult);
            sawWait.runDuringGamePause = true;
            sawWait.removeEvent = playEndingSaw;
            HedgeWizard.staticMain.getAniman().addAnimation(sawWait);
            FlyToAnimation masterFly1 = new FlyToAnimation(hedgeMaster, 1000 / speedMult, FlyToAnimation.TimeMeasure.Time,
                new Point(hedgeMaster.Location.X, hedgeMaster.Location.Y - 70), false);
            masterFly1.runDuringGamePause = true;
            HedgeWizard.staticMain.getAniman().addAnimation(masterFly1);
            // The wizard drifts 30 px left and 150 px up over 10 s; when he stops, wizardGapes
            // lets update end his breathing cycle.
            FlyToAnimation wizardGape = new FlyToAnimation(wizard, 10000 / speedMult, FlyToAnimation.TimeMeasure.Time,
                new Point(wizard.Location.X - 30, wizard.Location.Y - 150), false);
            wizardGape.runDuringGamePause = true;
            wizardGape.removeEvent = wizardGapes;
            HedgeWizard.staticMain.getAniman().addAnimation(wizardGape);
            CyclingAnimation wizardBreath = new CyclingAnimation(wizard);
            wizardBreath.runDuringGamePause = true;
            wizardBreath.addAnimationWait(450);
            HedgeWizard.staticMain.getAniman().addAnimation(wizardBreath);
            // Draws the wizard above the curtain and hedge wizard that were just added.
            wizard.BringToFront();
        }

        /// <summary>
        /// Moves the master to a fixed screen point with a left-facing image and slides him 30 px
        /// left. masterPopInLeft slides him back, then the right-hand pop follows. These pop
        /// durations and delays are fixed values that speedMult does not scale.
        /// </summary>
        private void masterPopOutLeft()
        {
            hedgeMaster.Location = new Point(826, 186);
            hedgeMaster.Image = RenderSystem.GetRenderableHandle("hedgeMaster-left");
            FlyToAnimation masterPopLeft = new FlyToAnimation(hedgeMaster, 1500,
                FlyToAnimation.TimeMeasure.Time, new Point(hedgeMaster.Location.X - 30, hedgeMaster.Location.Y), false);
            masterPopLeft.runDuringGamePause = true;
            masterPopLeft.removeEvent = masterPopInLeft;
            HedgeWizard.staticMain.getAniman().addAnimation(masterPopLeft);
        }

        private void masterPopInLeft()
        {
            FlyToAnimation masterPopLeft = new FlyToAnimation(hedgeMaster, 750,
                FlyToAnimation.TimeMeasure.Time, new Point(hedgeMaster.Location.X + 30, hedgeMaster.Location.Y), false);
            // Waits 750 ms before sliding back in, then hands over to masterPopOutRight.
            masterPopLeft.remainingStartDelay = 750;
            masterPopLeft.runDuringGamePause = true;
            masterPopLeft.removeEvent = masterPopOutRight;
            HedgeWizard.staticMain.getAniman().addAnimation(masterPopLeft);
        }

        private void masterPopOutRight()
        {
            hedgeMaster.Location = new Point(1026, 34);
            hedgeMaster.Image = RenderSystem.GetRenderableHandle("hedgeMaster-right");
            FlyToAnimation masterPopRight = new FlyToAnimation(hedgeMaster, 1500,
                FlyToAnimation.TimeMeasure.Time, new Point(hedgeMaster.Location.X + 50, hedgeMaster.Location.Y), false);
            // Waits 3000 ms at the new spot before sliding out 50 px.
            masterPopRight.remainingStartDelay = 3000;
            masterPopRight.runDuringGamePause = true;
            masterPopRight.removeEvent = masterPopInRight;
            HedgeWizard.staticMain.getAniman().addAnimation(masterPopRight);
        }

        /// <summary>
        /// Last pop: the master slides back in and then fades out, and the music category starts
        /// fading.
        /// </summary>
        private void masterPopInRight()
        {
            FlyToAnimation masterPopRight = new FlyToAnimation(hedgeMaster, 750,
                FlyToAnimation.TimeMeasure.Time, new Point(hedgeMaster.Location.X - 50, hedgeMaster.Location.Y), false);
            masterPopRight.remainingStartDelay = 750;
            masterPopRight.runDuringGamePause = true;
            HedgeWizard.staticMain.getAniman().addAnimation(masterPopRight);
            StandardColorFadeAnimation masterFadeOut = new StandardColorFadeAnimation(hedgeMaster, 500,
                StandardColorFadeAnimation.fadeType.Out);
            // Starts the fade once the slide-in is done: 750 ms delay + 750 ms slide = 1500 ms,
            // then fades over 500 ms.
            masterFadeOut.remainingStartDelay = masterPopRight.remainingStartDelay + masterPopRight.animTime;
            masterFadeOut.runDuringGamePause = true;
            HedgeWizard.staticMain.getAniman().addAnimation(masterFadeOut);

            // Fades the sounds playing under the unpaused category over half the curtain rise
            // (1250 ms at speedMult 1), before openTheCurtains starts the ending music.
            HedgeWizard.staticMain.sounds.fadeOutCategory(SoundManager.snd_unpaused, SoundManager.snd_unpaused,
                false, 1, curtainRiseTime / 2);
        }

        /// <summary>
        /// Each step of the sound chain plays one sound and sets a timer for the next: saw, 3000 ms
        /// later the hammer, 2500 ms after that the second saw, then 2000 ms after that the
        /// cutting.
        /// </summary>
        private void playEndingSaw()
        {
            HedgeWizard.staticMain.sounds.ensureSound("endingSaw").playNew(false);
            TimeWastingAnimation waitForHammer = new TimeWastingAnimation(3000 / speedMult);
            waitForHammer.runDuringGamePause = true;
            waitForHammer.removeEvent = playEndingHammer;
            HedgeWizard.staticMain.getAniman().addAnimation(waitForHammer);
        }

        private void playEndingHammer()
        {
            HedgeWizard.staticMain.sounds.ensureSound("endingHammer").playNew(false);
            TimeWastingAnimation waitForSaw2 = new TimeWastingAnimation(2500 / speedMult);
            waitForSaw2.runDuringGamePause = true;
            waitForSaw2.removeEvent = playEndingSaw2;
            HedgeWizard.staticMain.getAniman().addAnimation(waitForSaw2);
        }

        private void playEndingSaw2()
        {
            HedgeWizard.staticMain.sounds.ensureSound("endingSaw2").playNew(false);
            TimeWastingAnimation waitForCutting = new TimeWastingAnimation(2000 / speedMult);
            waitForCutting.runDuringGamePause = true;
            waitForCutting.removeEvent = playEndingCutting;
            HedgeWizard.staticMain.getAniman().addAnimation(waitForCutting);
        }

        private void playEndingCutting()
        {
            HedgeWizard.staticMain.sounds.ensureSound("endingCutting").playNew(false);
        }

        /// <summary>
        /// Only raises the flag; update stops the wizard's animations.
        /// </summary>
        private void wizardGapes()
        {
            fWizardGaped = true;
        }

        /// <summary>
        /// Called when the hedge wizard has fully faded in: restores music volume, starts the
        /// ending intro with the ending track passed along, makes the wizard smile and shrinks the
        /// curtain back to 0.1 height with its top fixed, so it rolls up.
        /// </summary>
        private void openTheCurtains()
        {
            HedgeWizard.staticMain.sounds.setMusicVolume(SoundManager.vol_MusicStandard);
            HedgeWizard.staticMain.sounds.ensureSound(SoundManager.snd_endingIntro).playNew(
                HedgeWizard.staticMain.sounds.ensureSound(SoundManager.snd_ending), true);
            wizard.Image = RenderSystem.GetRenderableHandle("smallWizardSmiling");
            ScaleDownAnimation curtainDown = new ScaleDownAnimation(curtain,
                curtainRiseTime, new Vector2(1, 1), new Vector2(1, 0.1f), -1, null,
                ScaleDownAnimation.alignmentPoint.Min, ScaleDownAnimation.alignmentPoint.Min);
            curtainDown.runDuringGamePause = true;
            curtainDown.removeEvent = curtainsOpened;
            HedgeWizard.staticMain.getAniman().addAnimation(curtainDown);
        }

        /// <summary>
        /// Only raises the flag; update waits 5500 / speedMult more before hedgeIsHere.
        /// </summary>
        private void curtainsOpened()
        {
            fOpenedTheCurtains = true;
        }

        /// <summary>
        /// Switches from the map to the credits backdrop: a full-screen sky with drifting clouds,
        /// sent behind the other top-level controls while the map graph fades out over 2000 /
        /// speedMult. It then starts the credits.
        /// </summary>
        private void hedgeIsHere()
        {
            // The null check lets this run only once.
            if (newWorldBack == null)
            {
                newWorldBack = new Control();
                newWorldBack.Parent = GUI.TopLevelControl;
                newWorldBack.Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
                skyBack = new ImageControl("splashBack");
                skyBack.Parent = newWorldBack;
                skyBack.Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
                cloudParent = new Control();
                cloudParent.Parent = newWorldBack;
                cloudParent.Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
                newWorldBack.SendToBack();
                for (int i = 0; i < clouds.Length; i++)
                {
                    // Spreads the clouds evenly from 0 to the screen width, each starting within
                    // ±100 px of its point. For example, 5 clouds on a 1280 px screen get 0, 320,
                    // 640, 960 and 1280.
                    int startPos = util.round(((i / (double)(clouds.Length - 1))) * HedgeWizard.worldDims.X);
                    clouds[i] = WorldGraph.createCloudAnimation(cloudParent, 1,
                        HedgeWizard.staticMain.getAniman(), new util.Integer(startPos - 100),
                        new util.Integer(startPos + 100), HedgeWizard.splashCloudPadding,
                        HedgeWizard.worldDims.Y - HedgeWizard.splashCloudPadding, true);
                }
                RenderCopyFadeAnimation fadeArtOut = new RenderCopyFadeAnimation(HedgeWizard.staticMain.graph, null, 2000 /
                    speedMult, RenderCopyFadeAnimation.fadeType.Out);
                fadeArtOut.runDuringGamePause = true;
                fadeArtOut.removeWhenDone = true;
                HedgeWizard.staticMain.getAniman().addAnimation(fadeArtOut);
                // From the next update on, clouds are topped up and credit sections are scheduled.
                fRollingCredits = true;
            }
        }

        /// <summary>
        /// Returns true; this class sets music volumes and tracks itself in update,
        /// masterPopInRight and openTheCurtains.
        /// </summary>
        public override bool willControlBackgroundMusic()
        {
            return true;
        }

        /// <summary>
        /// Runs every frame and drives the whole ending. It keeps the loop unpaused, plays the
        /// timed sounds, starts the wizard, handles each flag set by a callback, schedules the
        /// credit sections and shows the return prompt. During the 1500 ms wait before the first
        /// credit it returns early and skips base.update.
        /// </summary>
        public override void update(HedgeWizard main, GameTime time)
        {
            // With a GameTime present, the start delay is cleared, the loop unpaused and the music
            // kept quiet, on every frame.
            if (time != null)
            {
                tutorialStartDelay = 0;
                main.loop.unpause(false);
                main.sounds.setCategoryVolume(SoundManager.snd_unpaused, SoundManager.vol_MusicQuiet);
            }
            
            // At most one sound per frame: if several times have already passed, the rest play on
            // the following frames.
            if (soundNum < guesses.Length && guesses[soundNum].time <= timeInPhase(time))
            {
                main.sounds.ensureSound(guesses[soundNum].name).playNew(false);
                soundNum++;
            }
            // The wizard == null check creates him only once, 4000 / speedMult ms into the phase,
            // at the tower square. His fade-in leads to wizardAppeared.
            if (timeInPhase(time) > 4000 / speedMult && wizard == null)
            {
                wizard = new ImageControl("smallWizard");
                wizard.Parent = main.graph;

                wizard.Location = worldSquareToPersonTarget(main.world.towerSquare, wizard);
                StandardColorFadeAnimation anim = new StandardColorFadeAnimation(wizard, 500 / speedMult,
                    StandardColorFadeAnimation.fadeType.In);
                anim.runDuringGamePause = true;
                anim.removeEvent = wizardAppeared;
                HedgeWizard.staticMain.getAniman().addAnimation(anim);
                readyForNextSound = false;
            }
            // The wizard has reached the hut: his walking cycle is removed and the gold fades in
            // at J12, leading to goldAppeared.
            if (fArrivedAtHut)
            {
                HedgeWizard.staticMain.getAniman().removeAnimations(wizard);
                gold = new ImageControl("endingGold");
                gold.Parent = HedgeWizard.staticMain.graph;
                gold.Location = worldSquareToPersonTarget(HedgeWizard.staticMain.world.getSquare("J", 12), gold);
                StandardColorFadeAnimation anim = new StandardColorFadeAnimation(gold, 750 / speedMult,
                    StandardColorFadeAnimation.fadeType.In);
                anim.runDuringGamePause = true;
                anim.removeEvent = goldAppeared;
                HedgeWizard.staticMain.getAniman().addAnimation(anim);
                fArrivedAtHut = false;
            }
            // Stops the wizard's walking cycle once he is back by the tower.
            if (fWizardBackToTower)
            {
                HedgeWizard.staticMain.getAniman().removeAnimations(wizard);
                fWizardBackToTower = false;
            }
            // Clears the master's walking cycle and starts a 50 px hop up with a square-root
            // curve; hedgeMasterGravity brings him down.
            if (fMasterBeginsConstruction)
            {
                HedgeWizard.staticMain.getAniman().removeAnimations(hedgeMaster);
                FlyToAnimation anim = new FlyToAnimation(hedgeMaster, 500 / speedMult, FlyToAnimation.TimeMeasure.Time,
                    new Point(hedgeMaster.Location.X, hedgeMaster.Location.Y - 50), false);
                anim.runDuringGamePause = true;
                anim.fadeCurveFn = Animation.squareRootFadeCurve;
                anim.removeEvent = hedgeMasterGravity;
                HedgeWizard.staticMain.getAniman().addAnimation(anim);
                fMasterBeginsConstruction = false;
            }
            // The first frame with the flag records the time; hedgeIsHere runs once 5500 /
            // speedMult ms have passed, and the flag is cleared so it runs only once.
            if (fOpenedTheCurtains)
            {
                if (curtainsOpenedTime == -1)
                {
                    curtainsOpenedTime = time.TotalGameTime.TotalMilliseconds;
                }
                if (time.TotalGameTime.TotalMilliseconds > curtainsOpenedTime + 5500 / speedMult)
                {
                    fOpenedTheCurtains = false;
                    hedgeIsHere();
                }
            }
            // Stops the wizard's breathing cycle after his gaping drift.
            if (fWizardGaped)
            {
                fWizardGaped = false;
                HedgeWizard.staticMain.getAniman().removeAnimations(wizard);
            }
            if (fRollingCredits)
            {
                for (int i = 0; i < clouds.Length; i++)
                {
                    // A cloud with no parent is replaced by a new one with no start range, so the
                    // sky keeps its number of clouds.
                    if (clouds[i].Parent == null)
                    {
                        clouds[i] = WorldGraph.createCloudAnimation(cloudParent, 1,
                            HedgeWizard.staticMain.getAniman(), null, null, HedgeWizard.splashCloudPadding,
                            HedgeWizard.worldDims.Y - HedgeWizard.splashCloudPadding, true);
                    }
                }

                // How long each credit section stays before the next (in ms, before dividing by
                // speedMult). It is also how long each label drifts.
                int creditSustainTime = 12000;
                if (time != null && !fDoneWithCredits)
                {
                    // Timing trace at speedMult 1: nothing for the first 1500 ms, then section 0,
                    // with a new section each 12000 ms after the previous one started. The seventh
                    // and last section appears about 1500 + 6 × 12000 = 73500 ms after the first
                    // credits frame.
                    if (currLine == -1 && creditsStartTime == -1)
                    {
                        creditsStartTime = time.TotalGameTime.TotalMilliseconds;
                    }
                    if (currLine == -1)
                    {
                        if (creditsStartTime + 1500 > time.TotalGameTime.TotalMilliseconds)
                        {
                            return;
                        }
                    }
                    // Moves to the next section once the current one's time is up. currLine starts
                    // at -1, so the first pass after the delay moves straight to 0.
                    if (currLine < creditSections.Count - 1)
                    {
                        if (currLine == -1 || creditSections[currLine].startTime + creditSustainTime / speedMult < 
                            time.TotalGameTime.TotalMilliseconds)
                        {
                            currLine++;
                        }
                    }
                    // Reaching the last index marks the credits done and starts the return-prompt
                    // timer. The last section is still built below in this same frame, and later
                    // frames skip this whole block.
                    if (currLine == creditSections.Count - 1)
                    {
                        fDoneWithCredits = true;
                        lastCreditAppearedTime = time.TotalGameTime.TotalMilliseconds;
                    }
                    // The section at currLine has no container yet, so it is built now, exactly
                    // once per section. The previous container is faded out first.
                    if (currLine == creditControls.Count)
                    {
                        if (currLine > 0)
                        {
                            StandardColorFadeAnimation fadyAnim = new StandardColorFadeAnimation(creditControls[currLine - 1],
                                750 / speedMult, StandardColorFadeAnimation.fadeType.Out, true);
                            fadyAnim.runDuringGamePause = true;
                            HedgeWizard.staticMain.getAniman().addAnimation(fadyAnim);
                        }
                        // Recording the start time here is what the check above uses to time the
                        // next section.
                        creditSections[currLine].startTime = time.TotalGameTime.TotalMilliseconds;
                        Control creditContainerControl = new Control();
                        creditContainerControl.Parent = newWorldBack;
                        creditContainerControl.Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
                        ImageControl creditPicture = new ImageControl(creditSections[currLine].photo);
                        creditPicture.Parent = creditContainerControl;
                        creditPicture.Location = creditSections[currLine].photoStartLoc;
                        // A start of (-1, -1) means fade the photo in place over 4000 / speedMult;
                        // otherwise it flies in from off screen over 1000 / speedMult.
                        if (creditPicture.Location.X == -1 && creditPicture.Location.Y == -1)
                        {
                            creditPicture.Location = creditSections[currLine].photoEndLoc;
                            StandardColorFadeAnimation fadeIn = new StandardColorFadeAnimation(creditPicture, 4000 /
                                speedMult, StandardColorFadeAnimation.fadeType.In);
                            fadeIn.runDuringGamePause = true;
                            HedgeWizard.staticMain.getAniman().addAnimation(fadeIn);
                        }
                        else
                        {
                            FlyToAnimation anim = new FlyToAnimation(creditPicture, 1000 / speedMult, 
                                FlyToAnimation.TimeMeasure.Time, creditSections[currLine].photoEndLoc, false);
                            anim.runDuringGamePause = true;
                            anim.fadeCurveFn = Animation.pillowFadeCurve;
                            HedgeWizard.staticMain.getAniman().addAnimation(anim);
                        }
                        int padding = creditSections[currLine].textLoc.X;
                        int height = creditSections[currLine].textLoc.Y;
                        int maxWidth = 0;
                        foreach (creditSubsection subSection in creditSections[currLine].subsections)
                        {
                            LabelControl heading = new LabelControl(subSection.heading, 
                                new Color(48, 108, 153, 125), HedgeWizard.ft_hugeText);
                            heading.Parent = creditContainerControl;
                            heading.Location = new Point(padding, height);
                            // maxWidth ends as the widest label in the section; it sets the extra
                            // drift for narrower labels below.
                            if (heading.Width > maxWidth)
                            {
                                maxWidth = heading.Width;
                            }
                            height += 55;

                            foreach (string line in subSection.sublines)
                            {
                                LabelControl sub = new LabelControl(line, 
                                    new Color(48, 108, 153, 255), HedgeWizard.ft_largeText);
                                sub.Parent = creditContainerControl;
                                sub.Location = new Point(padding, height);
                                if (sub.Width > maxWidth)
                                {
                                    maxWidth = sub.Width;
                                }
                                height += 40;
                            }
                            height += 40;
                        }
                        // Narrower labels drift further, by their width difference from the
                        // widest, up to 45 + 0–9 px random. For example, with maxWidth 400, a 380
                        // px label adds 20 and a 300 px label adds 45 to 54.
                        foreach (Control label in creditContainerControl.ChildControls)
                        {
                            if (label is LabelControl)
                            {
                                int padder = maxWidth - label.Width;
                                if (padder > 45)
                                {
                                    padder = 45 + util.rand.Next(10);
                                }
                                // Fades in over 1800 / speedMult and drifts for the whole section
                                // time, so the text is still moving when it fades out.
                                createCreditTextAnimations(label, 1800 / speedMult, creditSustainTime / speedMult,
                                    creditSections[currLine].textDist + padder);
                            }
                        }
                        // Adding the container makes creditControls.Count equal currLine + 1,
                        // which stops this section from being built again.
                        creditControls.Add(creditContainerControl);
                    }
                }
            }
            // Built once, 500 ms after the last section appeared: an X button image and label
            // centred across the screen at Y 545, faded in over 2000 ms. Its existence also lets
            // Start leave directly.
            if (returnToMenu == null && lastCreditAppearedTime != -1)
            {
                if (time.TotalGameTime.TotalMilliseconds - lastCreditAppearedTime > 500)
                {
                    returnToMenu = new Control();
                    returnToMenu.Parent = newWorldBack;
                    returnToMenu.StandardColor = Color.White;
                    ImageControl xButton = new ImageControl("ControllerX");
                    xButton.Parent = returnToMenu;
                    xButton.Location = new Point(0, 0);
                    LabelControl goodByeText = new LabelControl("Return to main menu",
                        new Color(48, 108, 153, 255), HedgeWizard.ft_mediumBold);
                    goodByeText.Parent = returnToMenu;
                    goodByeText.Location = new Point(xButton.Width + 10, 0);
                    // The container is sized to fit its content: from the image's left edge to the
                    // label's right edge, and as tall as the image.
                    returnToMenu.Size = new GUISystem.Size(goodByeText.Location.X + goodByeText.Width,
                        xButton.Height);
                    // Centres the prompt across the screen. For example, 300 px wide on a 1280 px
                    // screen gives X = 490.
                    returnToMenu.Location = new Point(util.round((HedgeWizard.worldDims.X - returnToMenu.Width) / 2),
                        545);
                    returnToMenu.BringToFront();
                    StandardColorFadeAnimation anim = new StandardColorFadeAnimation(returnToMenu, 
                        2000, StandardColorFadeAnimation.fadeType.In, true);
                    anim.runDuringGamePause = true;
                    HedgeWizard.staticMain.getAniman().addAnimation(anim);
                }
            }

            base.update(main, time);
            return;
        }
        
        /// <summary>
        /// Gives one credit label its whole life: a fade-in over fadeTime, a drift of distToGo over
        /// flyTime, and a fade-out timed to begin fadeTime before the drift ends. For example, 1800
        /// and 12000 start the fade-out at 10200 ms.
        /// </summary>
        private void createCreditTextAnimations(Control toAnimate, double fadeTime,
            double flyTime, int distToGo)
        {
            StandardColorFadeAnimation fadeIn = new StandardColorFadeAnimation(toAnimate,
                fadeTime, StandardColorFadeAnimation.fadeType.In);
            fadeIn.runDuringGamePause = true;
            fadeIn.fadeCurveFn = Animation.squaredFadeCurve;
            HedgeWizard.staticMain.getAniman().addAnimation(fadeIn);
            FlyToAnimation anim = new FlyToAnimation(toAnimate, flyTime, FlyToAnimation.TimeMeasure.Time,
                new Point(toAnimate.Location.X + distToGo, toAnimate.Location.Y), false);
            anim.runDuringGamePause = true;
            HedgeWizard.staticMain.getAniman().addAnimation(anim);
            // A wait of flyTime - fadeTime; when it ends, the record object starts the fade-out on
            // this label.
            TimeWastingAnimation headingFadeDelay = new TimeWastingAnimation(flyTime - fadeTime);
            headingFadeDelay.control = toAnimate;
            // removeEvent takes no arguments, so this object keeps the label and the fade time for
            // the callback.
            headingFadeOutRecord record = new headingFadeOutRecord(toAnimate, fadeTime);
            headingFadeDelay.removeEvent = record.startHeadingFadeOut;
            HedgeWizard.staticMain.getAniman().addAnimation(headingFadeDelay);
        }
        
        /// <summary>
        /// One timed sound: the name passed to ensureSound and the offset into the phase, in ms, at
        /// which it plays.
        /// </summary>
        private struct soundGuess
        {
            public int time;
            public string name;
            public soundGuess(string name, int time)
            {
                this.name = name;
                this.time = time;
            }
        }

        /// <summary>
        /// Holds one label and its fade time until the delay timer from createCreditTextAnimations
        /// ends.
        /// </summary>
        private class headingFadeOutRecord
        {
            Control toFadeOut;
            double fadeTime;

            public headingFadeOutRecord(Control toFadeOut, double fadeTime)
            {
                this.toFadeOut = toFadeOut;
                this.fadeTime = fadeTime;
            }

            /// <summary>
            /// Fades the label out over fadeTime / speedMult with a square-root curve.
            /// </summary>
            public void startHeadingFadeOut()
            {
                StandardColorFadeAnimation fadeOut = new StandardColorFadeAnimation(toFadeOut, 
                    fadeTime / speedMult, StandardColorFadeAnimation.fadeType.Out);
                fadeOut.runDuringGamePause = true;
                fadeOut.fadeCurveFn = Animation.squareRootFadeCurve;
                HedgeWizard.staticMain.getAniman().addAnimation(fadeOut);
            }
        }
    }
}
