/*
 * Runs the per-frame world simulation and the pause, win and lose flow for a grid of squares. tick
 * adds the frame's time (multiplied while fastTime is on) and fires autosaves. It then works in a
 * fixed order: wind pushes rain, rain steps between squares, water and soggy ground drain, water
 * centers are fed and updated, and river floods repeat until none are queued. After that fire and
 * smoke spread, zombies step toward villages or the tower, and peasants walk their routes. The
 * per-effect lists in squareRecords drive every loop, so they must change whenever a square's
 * effects change. Once a lost or won string is set, tick pauses the game and shows the result
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using GUISystem;

namespace HedgeWizard
{
    public class GameLoop
    {
        /// <summary>
        /// Owning game object; the world property and all sounds, HUD and graphics calls go through
        /// it.
        /// </summary>
        private HedgeWizard main;
        /// <summary>
        /// Scratch list reused by copyOverList on every call, so no new list is allocated for each
        /// loop in tick.
        /// </summary>
        private static List<WSquare> s_tempCopyOverList = new List<WSquare>();
        private static List<Peasant> s_tempCopyOverListPeasants = new List<Peasant>();

        #region Game constants

        /// <summary>
        /// Starts at -1, and every wait and rate below keeps its initial value until setSpeedMult
        /// runs. All of these are static, so every GameLoop instance shares them.
        /// </summary>
        private static double speedMult = -1;
        private static double windBlowWait = 0;
        public static double windBlowTotalTime = 0;
        private static double peasantWalkRate = 0;
        private static double fireSpreadWait = 0;
        private static double fireBurnOutRate = 0;
        public static double waterSpreadWait = 0;
        public static double peasantMoveWait = 0;
        private static double soggyDryUpWait = 0;
        private static int waterMaxLevel = 0;
        public static int windRadius = 6; //how wide (in each direction) the wind is that blows rain
        /// <summary>
        /// Divides the circle radius computed in getWaterRadius.
        /// </summary>
        private static double waterRadiusDivisor = 25;

        /// <summary>
        /// Factor applied to each frame's milliseconds by getElapsedTime while fastTime is true.
        /// </summary>
        public static int fastTimeMult = 4;

        #endregion

        #region Special setters

        /// <summary>
        /// A non-null value marks the game as lost, and finished() reports true. lostSquare is the
        /// square highlighted when the lost dialog is shown.
        /// </summary>
        public string lostString;
        public WSquare lostSquare;
        public string wonString;
        /// <summary>
        /// When true, setLostString and setWonString ignore their calls. Assigning the fields
        /// directly still works.
        /// </summary>
        public bool ignoreWonLost = false;

        #endregion

        /// <summary>
        /// Holds one list per effect type of the squares carrying that effect, and the tick loops
        /// walk these lists instead of scanning the grid. List.Add does not check for duplicates,
        /// so adding a square twice lists it twice and a single Remove takes out only one entry.
        /// </summary>
        public EffectTypeDictionary<List<WSquare>> squareRecords = new EffectTypeDictionary<List<WSquare>>();

        private WorldModel world { get { return main.world; } }

        /// <summary>
        /// Each accepted call overwrites the previous text and square.
        /// </summary>
        public void setLostString (string text, WSquare location)
        {
            if (!ignoreWonLost)
            {
                lostString = text;
                lostSquare = location;
            }
        }

        public void setWonString (string text)
        {
            if (!ignoreWonLost)
            {
                wonString = text;
            }
        }

        /// <summary>
        /// The lists are created before anything else uses squareRecords. The game then starts
        /// paused with no visible dialog, so tick simulates nothing until unpause is called.
        /// </summary>
        public GameLoop (HedgeWizard main)
        {
            this.main = main;
            ensureSquareDicts();

            pause("If you are seeing this, you made a mistake (programmer person)", false);
        }

        public void begin ()
        {
        }

        /// <summary>
        /// Indexes tiles directly with no bounds check, so x and y must already be inside the grid.
        /// </summary>
        bool isOutlet (int x, int y)
        {
            return main.world.tiles[x][y].terrain == WSquare.TerrainType.Ocean || main.world.tiles[x][y].riverBed;
        }

        /// <summary>
        /// The bounds test comes first, and the &amp;&amp; short-circuit keeps out-of-range
        /// coordinates from reaching the tile lookup.
        /// </summary>
        bool isEffectSquare (int x, int y, WSquare.EffectType effect)
        {
            return world.inBounds(x, y) && main.world.tiles[x][y].hasEffect(effect);
        }

        /// <summary>
        /// Counts the full 3x3 block including the square itself, so the result ranges from 0 to 9.
        /// For example, a burning square with two burning neighbours returns 3 for Fire.
        /// </summary>
        int getNumNeighbors (int x, int y, WSquare.EffectType effect)
        {
            int count = 0;
            if (isEffectSquare(x - 1, y - 1, effect))
            {
                count++;
            }
            if (isEffectSquare(x - 1, y, effect))
            {
                count++;
            }
            if (isEffectSquare(x - 1, y + 1, effect))
            {
                count++;
            }
            if (isEffectSquare(x, y - 1, effect))
            {
                count++;
            }
            if (isEffectSquare(x, y, effect))
            {
                count++;
            }
            if (isEffectSquare(x, y + 1, effect))
            {
                count++;
            }
            if (isEffectSquare(x + 1, y - 1, effect))
            {
                count++;
            }
            if (isEffectSquare(x + 1, y,  effect))
            {
                count++;
            }
            if (isEffectSquare(x + 1, y + 1, effect))
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Adds every effect already on the grid to squareRecords. It does not clear the lists
        /// first, so call ensureSquareDicts beforehand to rebuild them; otherwise squares already
        /// listed are added again.
        /// </summary>
        public void updateAllSquareDicts()
        {
            for (int x = 0; x < main.world.tiles.Count; x++)
            {
                for (int y = 0; y < main.world.tiles[x].Count; y++)
                {
                    if (main.world.tiles[x][y].numEffects() > 0)
                    {
                        // LastEffect serves as the count of effect types and is itself excluded.
                        for (int e = 0; e < (int)WSquare.EffectType.LastEffect; e++)
                        {
                            WSquare.EffectType et = (WSquare.EffectType)e;
                            if (main.world.tiles[x][y].hasEffect(et))
                            {
                                updateSquareDicts(main.world.tiles[x][y], true, et);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps squareRecords in step with a square's effects. Adding appends to the list and
        /// removing deletes the first matching entry.
        /// </summary>
        public void updateSquareDicts (WSquare square, bool adding, WSquare.EffectType effect)
        {
            if (adding)
            {
                squareRecords[effect].Add(square);
            }
            else
            {
                squareRecords[effect].Remove(square);
            }
        }

        /// <summary>
        /// Replaces every effect list with a new empty one, discarding what was recorded before.
        /// </summary>
        public void ensureSquareDicts ()
        {
            for (int e = 0; e < (int)WSquare.EffectType.LastEffect; e++)
            {
                WSquare.EffectType et = (WSquare.EffectType)e;
                squareRecords[et] = new List<WSquare>();
            }
        }

        /// <summary>
        /// Treats time as the area of a circle and returns its radius divided by
        /// waterRadiusDivisor. For example, time 3142 gives sqrt(3142/π) ≈ 31.6, and 31.6 / 25 ≈
        /// 1.26.
        /// </summary>
        double getWaterRadius (int time)
        {
            double areaVal = Math.Sqrt(time/Math.PI);

            return areaVal/waterRadiusDivisor;
        }

        /// <summary>
        /// Takes a snapshot so a loop can add or remove effects, which edits the squareRecords
        /// lists, without breaking its own enumeration. The same static list is returned on every
        /// call, so a second call clears a snapshot still being walked. In tick, each snapshot loop
        /// finishes before the next copy is made.
        /// </summary>
        List<WSquare> copyOverList(List<WSquare> values)
        {
            s_tempCopyOverList.Clear();
            foreach (WSquare wsq in values)
            {
                s_tempCopyOverList.Add(wsq);
            }
            return s_tempCopyOverList;
        }

        /// <summary>
        /// Peasant version of copyOverList. It lets world.removePeasant run inside the peasant loop
        /// without changing the list being walked.
        /// </summary>
        List<Peasant> copyOverListPeasants (List<Peasant> values)
        {
            s_tempCopyOverListPeasants.Clear();
            foreach (Peasant peasant in values)
            {
                s_tempCopyOverListPeasants.Add(peasant);
            }
            return s_tempCopyOverListPeasants;
        }
        

        /// <summary>
        /// Waits grow with the multiplier and the peasant walk rate shrinks with it. For example,
        /// value 1000 gives windBlowWait 2700 and windBlowTotalTime 2700 × (6 + 3) = 24300. It also
        /// gives fireSpreadWait 4000, fireBurnOutRate 16000, waterSpreadWait 3000 and a peasant
        /// walk rate of about 0.0024 per millisecond.
        /// </summary>
        public static void setSpeedMult (double value)
        {
            speedMult = value;
           windBlowWait = 2.7 * speedMult;
           windBlowTotalTime = windBlowWait * (windRadius + 3);
           peasantWalkRate = 2.4000960038401535 / speedMult;
           fireSpreadWait = 4 * speedMult;
            fireBurnOutRate = 16 * speedMult;
            waterSpreadWait = 3 * speedMult;
            peasantMoveWait = 3.0 * speedMult;
            soggyDryUpWait = 4 * speedMult;
            waterMaxLevel = util.round(10 * speedMult);
        }

        /// <summary>
        /// Hides the pause popup but leaves pauseDialog set, so paused still reports true
        /// afterwards.
        /// </summary>
        public void Destroy()
        {
            if (paused)
            {
                pauseDialog.hide();
            }
        }

        /// <summary>
        /// Returning true marks the key as handled. Start is swallowed while the game is
        /// unfinished, even when unpausing is not allowed because there is no graph or the creation
        /// phase is active. Once the game is finished, Start is not handled here.
        /// </summary>
        public bool pauseDialogKeyHandler (KeyPressEvent key)
        {
            if (!main.isAllowedInput(key.FocusStream, key.Key)) { return false; }

            if (Input.isKey(key.Key, GuiKeys.Start) && !finished())
            {
                if (main.graph != null && main.inCreationPhase() == false)
                {
                    unpause(true);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Depends only on whether a pause popup exists, not on whether it is visible. A pause made
        /// with showDialog false still counts.
        /// </summary>
        public bool paused
        {
            get { return pauseDialog != null; }
        }

        ModalPopUp pauseDialog;

        /// <summary>
        /// Shows the unpause hint only while the game is unfinished; after a win or loss it passes
        /// empty text.
        /// </summary>
        public void pause()
        {
            if (!finished())
            {
                pause("  Press start to unpause  ", true);
            }
            else
            {
                pause("", true);
            }
        }

        /// <summary>
        /// A tutorial that disallows pausing blocks only a new pause; an existing pause is still
        /// replaced. The steps are: drop any old popup, turn off fast time, swap the paused and
        /// unpaused sound categories, lay out the bar, then create the popup, which is what makes
        /// paused true.
        /// </summary>
        public void pause(string text, bool showDialog)
        {
            if (!paused && world.tutorial != null && !world.tutorial.allowPausing())
            {
                //never pause during tutorial (a pause already in place, as after a time jump, is still shown).
                return;
            }
            
            if (paused)
            {
                // Passing false keeps future worlds and any world swap. It does start the unpaused
                // sounds, which the fades just below reverse.
                unpause(false); //can't pause twice
            }
            
            // Switching off fast time also fades the HUD indicator if it was on.
            fastTime = false;
            if (!main.inittingNewGame)
            {
                main.sounds.fadeInCategory(SoundManager.snd_paused, SoundManager.snd_paused, true, true);
                main.sounds.fadeOutCategory(SoundManager.snd_unpaused, SoundManager.snd_unpaused, true);
            }

            // Lays out the bar as three parts: the back button and "menu" label on the left, the
            // "paused" label in the middle, and the start button and "unpause" label on the right.
            // Both side columns are as wide as the "unpause" label and centre their contents. For
            // example, with a 60-wide "unpause" label, a 40-wide "menu" label sits at x = 10.
            int dialogMargin = 3;
            int gap = 10;
            Control content = new Control();
            content.Parent = GUI.TopLevelControl;

            LabelControl pausedText = new LabelControl("paused", Color.White, HedgeWizard.ft_hugeText);
            pausedText.Parent = content;
            ImageControl buttonOkay = new ImageControl("ControllerStart");
            buttonOkay.Parent = content;
            LabelControl textOkay = new LabelControl("unpause", Color.White, HedgeWizard.ft_smallTextBold);
            textOkay.Parent = content;
            ImageControl buttonCancel = new ImageControl("ControllerBack");
            buttonCancel.Parent = content;
            LabelControl textCancel = new LabelControl("menu", Color.White, HedgeWizard.ft_smallTextBold);
            textCancel.Parent = content;

            double maxOkayK = textOkay.Width;

            

            //Position for cancel
            textCancel.Location = new Point(util.round((maxOkayK - textCancel.Width) / 2), dialogMargin + 25);
            buttonCancel.Location = new Point(util.round((maxOkayK - buttonCancel.Width) / 2), dialogMargin + 5);

            //Positions for almsot everything else
            pausedText.Location = new Point(util.round(maxOkayK) + gap, dialogMargin);
            textOkay.Location = new Point(pausedText.Location.X + pausedText.Width + gap + util.round((maxOkayK - textOkay.Width) / 2), textCancel.Location.Y);
            buttonOkay.Location = new Point(pausedText.Location.X + pausedText.Width + gap + util.round((maxOkayK - buttonOkay.Width) / 2), buttonCancel.Location.Y);

            // The width ends at the right edge of the "unpause" label. The height is the "paused"
            // label plus a margin above and below, plus one.
            content.Size = new Size(textOkay.Location.X + textOkay.Width, pausedText.Height + 2 * dialogMargin + 1);

            // Detaches the measured content from the top-level control before handing it to the
            // popup.
            content.Parent = null;

            pauseDialog = new ModalPopUp(content, null, "pauseDialog");
            pauseDialog.passThroughKeys = true;
            pauseDialog.keyPressHandler = pauseDialogKeyHandler;
            pauseDialog.overlayColor = HedgeWizard.transparent;
            // Without showDialog the popup is created but never shown, yet paused still becomes
            // true. The final Show argument is false while a new game is being set up.
            if (showDialog)
            {
                pauseDialog.Show(main.hud, 0, 0, new Point(-1, 48), !main.inittingNewGame);
            }
        }

        public void unpause(bool clearWorlds)
        {
            unpause(clearWorlds, true);
        }

        /// <summary>
        /// Does nothing when the game is not paused or is already finished, so a finished game
        /// stays paused. With clearWorlds, future worlds are discarded and any running world swap
        /// is finished and its animation removed before the swap is dropped.
        /// </summary>
        public void unpause(bool clearWorlds, bool startSound)
        {
            if (paused)
            {
                if (!finished())
                {
                    if (!main.inittingNewGame)
                    {
                        if (startSound)
                        {
                            main.sounds.fadeInCategory(SoundManager.snd_unpaused,
                                SoundManager.snd_unpaused, true, true);
                            main.sounds.fadeOutCategory(SoundManager.snd_paused,
                                SoundManager.snd_paused, true);
                        }
                    }
                    pauseDialog.hide();
                    pauseDialog = null;
                    if (clearWorlds)
                    {
                        main.clearFutureWorlds();
                        if (main.worldSwap != null)
                        {
                            if (main.worldSwap.isRunning())
                            {
                                main.worldSwap.Finish(false);
                                main.graph.animan.removeAnimation(main.worldSwap);
                            }
                            main.worldSwap = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks only the four orthogonal neighbours and excludes the square itself, unlike
        /// getNumNeighbors.
        /// </summary>
        bool anyNeighborHasEffect (int x, int y, WSquare.EffectType effect)
        {
            if (world.inBounds(x + 1, y) && world.getSquare(x + 1, y).hasEffect(effect))
            {
                return true;
            }
            if (world.inBounds(x - 1, y) && world.getSquare(x - 1, y).hasEffect(effect))
            {
                return true;
            }
            if (world.inBounds(x, y + 1) && world.getSquare(x, y + 1).hasEffect(effect))
            {
                return true;
            }
            if (world.inBounds(x, y - 1) && world.getSquare(x, y - 1).hasEffect(effect))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The HUD fade runs only when the value actually changes; assigning the current value has
        /// no visible effect.
        /// </summary>
        public bool fastTime {
            get { return _fastTime; }
            set
            {
                if (_fastTime != value)
                {
                    //only do this if they're changing the value.
                    if (value == true)
                    {
                        HedgeWizard.staticMain.hud.fadeInFastTime();
                    }
                    else
                    {
                        HedgeWizard.staticMain.hud.fadeOutFastTime();
                    }
                }
                _fastTime = value;
            }
        }

        /// <summary>
        /// For example, a 16.7 ms frame counts as 66.8 ms while fastTime is on with the multiplier
        /// at 4.
        /// </summary>
        public double getElapsedTime(Microsoft.Xna.Framework.GameTime time)
        {
            if (fastTime)
            {
                return time.ElapsedGameTime.TotalMilliseconds * fastTimeMult;
            }
            else
            {
                return time.ElapsedGameTime.TotalMilliseconds;
            }
        }

        bool _fastTime = false;
        static List<WSquare> s_possibleSquares = new List<WSquare>();
        /// <summary>
        /// Makes the end-of-game pause, dialog and sounds in tick happen only once.
        /// </summary>
        private bool finishRecorded = false;

        /// <summary>
        /// Elapsed time is computed on every call but applied to the world only while unpaused. The
        /// finish check at the end runs even while paused.
        /// </summary>
        public void tick (Microsoft.Xna.Framework.GameTime time)
        {
            double elapsedTime = getElapsedTime(time);

            if (!paused)
            {
                world.elapsedTime += elapsedTime;

                //handle automatic saves at certain time intervals
                int s = 0;
                while (s < world.saveTimes.Count)
                {
                    if (world.elapsedTime > world.saveTimes[s].time)
                    {
                        world.saveTimes.RemoveAt(s);
                        main.saveWorldOptional();
                        s--;
                    }
                    s++;
                }

                //Simulate wind
                foreach (WSquare blowingSquare in copyOverList(squareRecords[WSquare.EffectType.Wind]))
                {
                    blowingSquare.getEffect (WSquare.EffectType.Wind).time += elapsedTime;
                    blowingSquare.dirty = true;
                    foreach (WSquare rainSquare in squareRecords[WSquare.EffectType.Rain])
                    {
                        WSquare.SquareEffect eff = rainSquare.getEffect(WSquare.EffectType.Rain);
                        float moveX = rainSquare.x + eff.rainMoveDelta.X - blowingSquare.x;
                        float moveY = rainSquare.y + eff.rainMoveDelta.Y - blowingSquare.y;
                        if (util.abs(moveX) <= windRadius + 1 && util.abs(moveY) <= windRadius + 1)
                        {
                            //only if its location (including the drag) is within range of the blowing square, continue
                            if (util.abs(moveX) < windRadius + 1 && util.abs(moveY) < windRadius + 1)
                            {
                                //show the blow animation if it isn't there already
                                if (eff.blowAnimation == null || !eff.blowAnimation.isRunning())
                                {
                                    main.graph.createWindBlowAnimation(blowingSquare, rainSquare);
                                }
                            }
                            //Actually move the rain drag
                            double dist = Math.Sqrt(moveX * moveX + moveY * moveY);
                            // For example, a 16 ms frame with windBlowWait 2700 pushes about 0.006
                            // squares per tick.
                            double rate = elapsedTime / windBlowWait;
                            // Rain projected exactly onto the wind square has no direction and is
                            // not pushed; the test also avoids dividing by zero.
                            if (dist > 0)
                            {
                                eff.rainMoveDelta.X += (float)(moveX / dist * rate);
                                eff.rainMoveDelta.Y += (float)(moveY / dist * rate);
                            }
                            //This should be theoretically unnecessary because as getLocation reaches windRadius, these numbers get 0.
                            //AND this messed up the wind moving the cloud slightly
                            moveX = rainSquare.x + eff.rainMoveDelta.X - blowingSquare.x;
                            // Pulls the projected position back to the range edge. For example,
                            // with windRadius 6 a projected offset of 7.3 loses 0.3 and ends at 7.
                            if (util.abs(moveX) > windRadius + 1)
                            {
                                eff.rainMoveDelta.X -= (float)(util.abs(moveX) - (windRadius + 1)) * util.sign(moveX);
                            }
                            moveY = rainSquare.y + eff.rainMoveDelta.Y - blowingSquare.y;
                            if (util.abs(moveY) > windRadius + 1)
                            {
                                eff.rainMoveDelta.Y -= (float)(util.abs(moveY) - (windRadius + 1)) * util.sign(moveY);
                            }
                        }
                    }
                    if (blowingSquare.getEffect (WSquare.EffectType.Wind).time > windBlowTotalTime)
                    {
                        blowingSquare.removeEffect (WSquare.EffectType.Wind);
                    }
                }

                //Simulate rain drags
                foreach (WSquare rainSquare in copyOverList(squareRecords[WSquare.EffectType.Rain]))
                {
                    WSquare.SquareEffect eff = rainSquare.getEffect(WSquare.EffectType.Rain);
                    //Move based on rain drag. This is called every time tick is called, and the wind actually moves it ahead of time, which is why they have floating point values.
                    double moveX = eff.rainMoveDelta.X;
                    double moveY = eff.rainMoveDelta.Y;
                    int actualMoveX = 0;
                    int actualMoveY = 0;
                    bool actualMove = false;
                    if (util.abs(moveX) >= 1)
                    {
                        actualMoveX = util.sign(moveX);
                        moveX -= actualMoveX;
                        actualMove = true;
                    }
                    if (util.abs(moveY) >= 1)
                    {
                        actualMoveY = util.sign(moveY);
                        moveY -= actualMoveY;
                        actualMove = true;
                    }
                    

                    if (actualMove)
                    {
                        WSquare neighborSquare = world.getSquare(rainSquare.x + actualMoveX, rainSquare.y + actualMoveY);
                        // If the target is off the grid, already rainy or Blank, the rain stays
                        // and its stored delta is unchanged, so it tries again next tick.
                        if (neighborSquare != null && (!neighborSquare.hasEffect(WSquare.EffectType.Rain) && neighborSquare.terrain != WSquare.TerrainType.Blank))
                        {
                            rainSquare.removeEffect(WSquare.EffectType.Rain);

                            // The square leaves every water center's sources before its rain
                            // moves. The destination then gets a new center of its own.
                            for (int wc = 0; wc < world.waterCenters.Count; wc++)
                            {
                                //remove the rain square that we're ditching regardless whether or not it has a water flood.
                                world.waterCenters[wc].removeSource(rainSquare);
                            }

                            neighborSquare.addEffect(WSquare.EffectType.Rain);
                            
                            WSquare.SquareEffect eff2 = neighborSquare.getEffect(WSquare.EffectType.Rain);
                            WaterCenter newCenter = new WaterCenter(world, neighborSquare);
                            world.addWaterCenter(newCenter);
                            //give it appropriate blowAmount so it continues sliding
                            eff2.rainMoveDelta.X = (float)moveX;
                            eff2.rainMoveDelta.Y = (float)moveY;
                        }
                    }
                }

                //Water flooding
                foreach (WSquare waterSquare in copyOverList (squareRecords[WSquare.EffectType.Water]))
                {
                    // River beds never drain. Adding one to the dry-neighbour count keeps draining
                    // going even with no dry neighbours. For example, three dry neighbours over 16
                    // ms remove 0.005 × 16 × 4 = 0.32.
                    if (!waterSquare.riverBed)
                    {
                        int numDry = world.getNumDryNeighbors(waterSquare.x, waterSquare.y, waterSquare.riverBed) + 1;
                        WSquare.SquareEffect eff = waterSquare.getEffect(WSquare.EffectType.Water);
                        eff.time -= 0.005 * elapsedTime * numDry;

                        if (eff.time <= 0)
                        {
                            // setSoggy must run before the Soggy effect is read. Because eff.time
                            // is zero or negative here, the soggy time is levelFlood plus the
                            // overshoot.
                            world.setSoggy (waterSquare.x, waterSquare.y);
                            waterSquare.getEffect(WSquare.EffectType.Soggy).time = WaterCenter.levelFlood - eff.time;
                            waterSquare.removeEffect(WSquare.EffectType.Water);
                        }
                    }
                }

                //Soggy drying up
                foreach (WSquare waterSquare in copyOverList (squareRecords[WSquare.EffectType.Soggy]))
                {
                    if (!waterSquare.riverBed)
                    {
                        int numDry = world.getNumDryNeighbors(waterSquare.x, waterSquare.y, waterSquare.riverBed) + 1;
                        WSquare.SquareEffect eff = waterSquare.getEffect(WSquare.EffectType.Soggy);
                        eff.time -= 0.005 * elapsedTime * numDry;
                        waterSquare.dirty = true;

                        if (eff.time <= 0)
                        {
                            waterSquare.removeEffect(WSquare.EffectType.Soggy);
                        }
                    }
                }

                //better create new centers in a separate foreach because if you have two opposing rain centers that are right next to each other, the second one will just go into the first one's world and
                //extend it, which is wrong, because rain should never extend centers.
                foreach (WSquare rainSquare in copyOverList (squareRecords[WSquare.EffectType.Rain]))
                {
                    bool foundCenter = false;
                    foreach (WaterCenter center in main.world.waterCenters)
                    {
                        if (!center.removed && center.sources.Contains(rainSquare))
                        {
                            // Every live center that lists this rain square as a source receives 8
                            // × the rounded frame time. For example, 16.7 ms rounds to 17 and adds
                            // 136. Rain with no center gets a new one.
                            center.toDistribute += (8 * util.round(elapsedTime));
                            foundCenter = true;
                        }
                    }
                    if (!foundCenter)
                    {
                        WaterCenter wc = new WaterCenter(world, rainSquare);
                        world.addWaterCenter(wc);
                    }
                }

                // Only centers not marked removed are updated.
                foreach (WaterCenter wc in main.world.waterCenters)
                {
                    if (!wc.removed)
                    {
                        wc.update();
                    }
                }

                //get rid of removed centers
                for (int wc = 0; wc < main.world.waterCenters.Count; wc++)
                {
                    if (main.world.waterCenters[wc].removed)
                    {
                        foreach (RiverFlood rf in main.world.riverFloods)
                        {
                            rf.removeSource(main.world.waterCenters[wc]);
                        }
                        main.world.waterCenters.RemoveAt(wc);
                        wc--;
                    }
                }
                

                //fluvial water
                bool first = true;
                List<RiverFlood> newFloods = null;
                do
                {
                    foreach (RiverFlood rf in main.world.floodsToAdd)
                    {
                        if (newFloods == null)
                        {
                            newFloods = new List<RiverFlood>();
                        }
                        newFloods.Add(rf);
                        main.world.riverFloods.Add(rf);
                    }
                    main.world.floodsToAdd.Clear();
                    foreach (RiverFlood rf in main.world.riverFloods)
                    {
                        if (!rf.remove)
                        {
                            if (first || newFloods.Contains(rf))
                            {
                                rf.update(elapsedTime);
                            }
                        }
                    }
                    for (int rf = 0; rf < main.world.riverFloods.Count; rf++)
                    {
                        if (main.world.riverFloods[rf].remove)
                        {
                            main.world.riverFloods.RemoveAt(rf);
                            rf--;
                        }
                    }
                    first = false;
                    newFloods = null;
                }
                while (main.world.floodsToAdd.Count > 0);


                //Fire simulation
                foreach (WSquare fireSquare in copyOverList(squareRecords[WSquare.EffectType.Fire]))
                {
                    WSquare.SquareEffect eff = fireSquare.getEffect(WSquare.EffectType.Fire);
                    eff.time += elapsedTime;
                    main.world.setEffect(WSquare.EffectType.Smoke, fireSquare.x - 1, fireSquare.y);
                    main.world.setEffect(WSquare.EffectType.Smoke, fireSquare.x + 1, fireSquare.y);
                    main.world.setEffect(WSquare.EffectType.Smoke, fireSquare.x, fireSquare.y - 1);
                    main.world.setEffect(WSquare.EffectType.Smoke, fireSquare.x, fireSquare.y + 1);
                    if (eff.time > fireSpreadWait)
                    {
                        main.world.setFire(fireSquare.x - 1, fireSquare.y, false);
                        main.world.setFire(fireSquare.x + 1, fireSquare.y, false);
                        main.world.setFire(fireSquare.x, fireSquare.y - 1, false);
                        main.world.setFire(fireSquare.x, fireSquare.y + 1, false);
                    }
                    if (eff.time > fireBurnOutRate)
                    {
                        fireSquare.removeEffect(WSquare.EffectType.Fire);
                        fireSquare.terrain = WSquare.TerrainType.BurnForest;
                    }
                }
                //Get rid of smoke with no neighbors on fire
                foreach (WSquare smokeSquare in copyOverList(squareRecords[WSquare.EffectType.Smoke]))
                {
                    if (!anyNeighborHasEffect(smokeSquare.x, smokeSquare.y, WSquare.EffectType.Fire))
                    {
                        smokeSquare.removeEffect(WSquare.EffectType.Smoke);
                    }
                }

                foreach (WSquare zombieSquare in copyOverList (squareRecords[WSquare.EffectType.Zombie]))
                {
                    WSquare.SquareEffect eff = zombieSquare.getEffect(WSquare.EffectType.Zombie);
                    eff.time += elapsedTime;
                    // Groans with probability 0.1 × elapsed/1000 per tick, using a random numbered
                    // variant from 1 to num_zombie. It plays only while five or fewer instances of
                    // that sound exist.
                    if (util.flipDice(0.1 * elapsedTime/1000))
                    {
                        SoundRecord snd = main.sounds.ensureSound(SoundManager.snd_zombie + (util.rand.Next(SoundManager.num_zombie) + 1));
                        if (snd.instances.Count <= 5)
                        {
                            snd.playNew(false, util.rand.Next(750));
                        }
                    }
                    // Once its age passes peasantMoveWait, the zombie targets the nearest village
                    // only if it is strictly closer than the tower; ties and an empty village list
                    // send it to the tower.
                    if (eff.time > peasantMoveWait)
                    {
                        double shortestVillageDist = -1;
                        WSquare shortestDistVillage = null;
                        //Move towards closest village, but only village if village is closer to zombie than tower
                        foreach (WSquare villageSquare in world.villageSquares)
                        {
                            double newDist = util.getDistance(new Vector2(zombieSquare.x, zombieSquare.y), new Vector2(villageSquare.x, villageSquare.y));
                            if (shortestVillageDist == -1 || newDist < shortestVillageDist)
                            {
                                shortestVillageDist = newDist;
                                shortestDistVillage = villageSquare;
                            }
                        }
                        double towerDist = util.getDistance(new Vector2(zombieSquare.x, zombieSquare.y), new Vector2(world.towerSquare.x, world.towerSquare.y));
                        WSquare target;

                        if (shortestVillageDist != -1 && shortestVillageDist < towerDist)
                        {
                            //go to village
                            target = shortestDistVillage;
                        }
                        else
                        {
                            //go to tower
                            target = world.towerSquare;
                        }
                        double dx = target.x - zombieSquare.x;
                        double dy = target.y - zombieSquare.y;

                        WSquare moveSquare = null;
                        // Steps one square along the axis with the larger gap, with ties going to
                        // y. If that square is impassable it tries the other axis, unless the gap
                        // there is zero. For example, with dx 3 and dy 0 and the x step blocked,
                        // the zombie does not move.
                        if (util.abs(dx) > util.abs(dy))
                        {
                            moveSquare = world.tiles[zombieSquare.x + util.sign(dx)][zombieSquare.y];
                            if (!moveSquare.passable())
                            {
                                moveSquare = world.tiles[zombieSquare.x][zombieSquare.y + util.sign(dy)];
                                if (dy == 0 || !moveSquare.passable())
                                {
                                    moveSquare = null;
                                }
                            }
                        }
                        else
                        {
                            moveSquare = world.tiles[zombieSquare.x][zombieSquare.y + util.sign(dy)];
                            if (!moveSquare.passable())
                            {
                                moveSquare = world.tiles[zombieSquare.x + util.sign(dx)][zombieSquare.y];
                                if (dx == 0 || !moveSquare.passable())
                                {
                                    moveSquare = null;
                                }
                            }
                        }
                        // A zombie never steps onto another zombie. setZombie places it on the new
                        // square with the same target.
                        if (moveSquare != null && !moveSquare.hasEffect(WSquare.EffectType.Zombie))
                        {
                            zombieSquare.removeEffect(WSquare.EffectType.Zombie);
                            main.world.setZombie(moveSquare.x, moveSquare.y, target);
                        }
                    }
                }

                // A pending walkDirection takes priority: it moves the peasant at full speed along
                // that direction and is cleared in the same tick. Otherwise the peasant walks
                // toward the centre of its first waypoint.
                foreach (Peasant peasant in copyOverListPeasants(main.world.peasants))
                {
                    //Walk peasants
                    Vector2 walkDiff = new Vector2(0, 0);
                    bool normalWalk = false;
                    if (peasant.walkDirection.Length() != 0)
                    {
                        Vector2 normal = new Vector2(peasant.walkDirection.X, peasant.walkDirection.Y);
                        normal.Normalize();
                        walkDiff = normal * (float)(peasantWalkRate * elapsedTime);
                        peasant.walkDirection.X = 0;
                        peasant.walkDirection.Y = 0;
                    }
                    else if (peasant.route.Count > 0)
                    {
                        normalWalk = true;
                        if (peasant.loc.X == peasant.route[0].square.center.X && peasant.loc.Y == peasant.route[0].square.center.Y)
                        {
                            walkDiff.X = 0;
                            walkDiff.Y = 0;
                        }
                        else if (peasant.loc.X == peasant.route[0].square.center.X)
                        {
                            walkDiff.Y = (float)(peasantWalkRate * elapsedTime);
                        }
                        else if (peasant.loc.Y == peasant.route[0].square.center.Y)
                        {
                            walkDiff.X = (float)(peasantWalkRate * elapsedTime);
                        }
                        else
                        {
                            //Figure out amounts to move x and y to make sure that speed is constant.
                            util.MathLine mline = new util.MathLine(peasant.loc, new Vector2(peasant.route[0].square.center.X, peasant.route[0].square.center.Y));
                            walkDiff.X = (float)Math.Sqrt(((peasantWalkRate * elapsedTime * peasantWalkRate * elapsedTime))/(1 + mline.m * mline.m));
                            walkDiff.Y = (float)util.abs(mline.m * walkDiff.X);
                            
                        }
                        //New walkDiff will always be positive, so invert y and x as necessary.
                        if (peasant.loc.X > peasant.route[0].square.center.X)
                        {
                            walkDiff.X = -1 * walkDiff.X;
                        }
                        if (peasant.loc.Y > peasant.route[0].square.center.Y)
                        {
                            walkDiff.Y = -1 * walkDiff.Y;
                        }

                        //fix any overshooting
                        ensureNoOvershoot(peasant, ref walkDiff);
                    }
                    // The x part is tried first and undone if it leaves the grid or hits an
                    // impassable square; on a route the y part then gets the full speed. If y is
                    // also undone, x gets the speed that is left and is tried once more; if y
                    // succeeds, that second x try is skipped.
                    if (walkDiff.Length() > 0)
                    {
                        //Only walk along x or y axis if in fact on axis of the square you're walking too. Otherwise it looks stupid.
                        
                        peasant.loc.X += walkDiff.X;

                        //correct x overstep (for corners)
                        if (peasant.getSquare() == null || !peasant.getSquare().passable())
                        {
                            peasant.loc.X -= walkDiff.X;
                            if (normalWalk)
                            {
                                //because now only y differs, and we should move in a proportional, yet expedited way.
                                walkDiff.Y = (float)(peasantWalkRate * elapsedTime * util.sign(walkDiff.Y));
                            }
                        }
                        peasant.loc.Y += walkDiff.Y;
                        if (peasant.getSquare() == null || !peasant.getSquare().passable())
                        {
                            peasant.loc.Y -= walkDiff.Y;
                            if (normalWalk)
                            {
                                walkDiff.X = (float)(peasantWalkRate * elapsedTime - util.abs(walkDiff.X)) * util.sign(walkDiff.X);
                            }
                        }
                        else
                        {
                            walkDiff.X = 0;
                        }
                        //Second time, for corners
                        if (normalWalk && walkDiff.X != 0)
                        {
                            peasant.loc.X += walkDiff.X;
                            if (peasant.getSquare() == null || !peasant.getSquare().passable())
                            {
                                peasant.loc.X -= walkDiff.X;
                            }
                        }


                        // Tells the graphics whether the peasant currently selected in the HUD is
                        // walking.
                        if (peasant == main.hud.mode)
                        {
                            main.graph.setPeasantWalkState(true);
                        }
                        WSquare peasantSquare = peasant.getSquare();

                        // Resources are collected only from a square without a zombie. A deposit
                        // is attempted after every move.
                        if (peasantSquare.resource != WSquare.EffectType.None && !peasant.getSquare().hasEffect(WSquare.EffectType.Zombie))
                        {
                            //Get the resource
                            peasant.collectResource();
                        }

                        //Try to drop off a resource
                        peasant.depositResource();

                        //Get rid of waypoint if peasant collects it.
                        if (peasant.route.Count > 0 && peasant.loc.X == peasant.route[0].square.center.X && peasant.loc.Y == peasant.route[0].square.center.Y)
                        {
                            peasant.RemoveWaypoint(peasant.route[0]);
                        }
                    }
                    else if (peasant == main.hud.mode)
                    {
                        main.graph.setPeasantWalkState(false);
                    }

                    //Kill off all eaten peasants.
                    if (peasant.getSquare().hasEffect(WSquare.EffectType.Zombie))
                    {
                        main.sounds.ensureSound("zombieDie").playNew(false, util.rand.Next(500));
                        peasant.getSquare().removeEffect (WSquare.EffectType.Zombie);
                        world.removePeasant(peasant);

                    }

                }
                // Losing the last peasant loses the game, with the highlight placed on the square
                // where a peasant most recently died.
                if (!finished() && main.world.peasants.Count == 0)
                {
                    setLostString("All the peasants have died, who will bring you the gold?", world.mostRecentPeasantDieSquare);
                }
            }
            // When both strings are set, the lost branch wins. The tower and village sounds depend
            // on words in the lost text, and both can play. A win stops an unfinished tutorial,
            // zooms out and records the level. Both branches fade out the pause music.
            if (finished())
            {
                if (!finishRecorded)
                {
                    if (!paused)
                    {
                        pause();
                    }

                    Control dialog = null;
                    string sound = null;
                    if (lostString != null)
                    {
                        main.graph.showLostSquareHighlight(lostSquare);

                        if (lostString.Contains("tower"))
                        {
                            main.sounds.ensureSound("towerLost").playNew(false);
                        }
                        if (lostString.Contains("village"))
                        {
                            main.sounds.ensureSound("villageLost").playNew(false);
                        }

                        dialog = generateWonLostDialog(main.hud, lostString, "LEFT TRIGGER: Go back in time       BACK: Show menu");
                        sound = SoundManager.snd_lost;
                        main.hud.showCenterMessage(dialog, -1);
                    }
                    else
                    {
                        //Complete tutorial if you finish the last level
                        if (world.tutorial != null && !world.tutorial.isDone())
                        {
                            world.tutorial.stop(main);
                        }

                        main.graph.beginZoomOut();
                        sound = SoundManager.snd_won;
                        main.sounds.ensureSound(SoundManager.snd_gold).playNew(false);
                        HedgeWizard.staticMain.achievements.recordLevel(HedgeWizard.staticMain.currentLevel);
                    }
                    main.sounds.fadeOutCategory(SoundManager.snd_paused, SoundManager.snd_paused, false);
                    main.sounds.fadeOutCategory(SoundManager.snd_unpaused, SoundManager.snd_unpaused, false);
                    main.sounds.ensureSound(sound).playNew(false, 500);
                }
                finishRecorded = true;
            }
        }
        
        /// <summary>
        /// Centres both labels inside the width of the wider one, with innerLeft on each side. For
        /// example, a 300-wide reason and a 200-wide helper place the helper at x 60 in a 320-wide
        /// box. The helper sits below the reason with gap plus top between them.
        /// </summary>
        private Control generateWonLostDialog(Control tempParent, string reasonStr, string helperStr)
        {
            Control dialog = new Control();
            dialog.Parent = main.hud;
            ColoredControl tempContent = new ColoredControl();
            tempContent.Parent = dialog;
            tempContent.StandardColor = HedgeWizard.overlayBlack;
            tempContent.HoverColor = HedgeWizard.overlayBlack;

            int maxWidth = 0;
            int gap = 5;
            int innerLeft = 10;
            int top = 10;

            LabelControl reason = new LabelControl(reasonStr,
                Color.White, HedgeWizard.ft_hugeText);
            reason.Parent = tempContent;
            if (reason.Width > maxWidth)
            {
                maxWidth = reason.Width;
            }

            LabelControl helper = new LabelControl(helperStr,
                Color.White, HedgeWizard.ft_smallTextBold);
            helper.Parent = tempContent;
            if (helper.Width > maxWidth)
            {
                maxWidth = helper.Width;
            }

            reason.Location = new Point(innerLeft + (maxWidth - reason.Width) / 2, top);

            helper.Location = new Point(innerLeft + (maxWidth - helper.Width) / 2, reason.Location.Y + reason.Height + gap + top);

            tempContent.Size = new Size(maxWidth + 2 * innerLeft, helper.Location.Y + helper.Height + top);
            ModalPopUp.wrapInPrettyBox(dialog, tempContent, ModalPopUp.prettyBoxType.Light);
            return dialog;
        }

        /// <summary>
        /// When the step would cross or leave the waypoint centre on an axis, that axis is set to
        /// exactly the remaining distance. For example, a centre at 100, a position at 99 and a
        /// step of 2 give sign +1 before and -1 after, so the step becomes 1. A peasant already on
        /// the centre gets 0 on that axis.
        /// </summary>
        private void ensureNoOvershoot(Peasant peasant, ref Vector2 dMove)
        {
            if (util.sign(peasant.route[0].square.center.X - peasant.loc.X) != util.sign(peasant.route[0].square.center.X - (peasant.loc.X + dMove.X)))
            {
                dMove.X = peasant.route[0].square.center.X - peasant.loc.X;
            }
            if (util.sign(peasant.route[0].square.center.Y - peasant.loc.Y) != util.sign(peasant.route[0].square.center.Y - (peasant.loc.Y + dMove.Y)))
            {
                dMove.Y = peasant.route[0].square.center.Y - peasant.loc.Y;
            }
        }

        /// <summary>
        /// Either string counts, so winning and losing both end the game.
        /// </summary>
        public bool finished()
        {
            return lostString != null || wonString != null;
        }
    }
}
