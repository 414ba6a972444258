/*
 * Runs a narrated tutorial as numbered phases, driven by update once per frame. Phase 0 waits
 * tutorialStartDelay milliseconds, and each later phase plays a narration sound. When that sound
 * stops, getNextSound supplies the next name, and a null name ends the tutorial, restores the
 * music and effects volumes and hides phase-locked popups. Helper popups in the graph are shown
 * once their phase matches currPhase and their startTime has passed. Pausing pushes the phase
 * start and popup durations forward so elapsed time stays frozen. getTutorial picks a subclass by
 * name, and AchRecord holds achievement entries plus tile-counting helpers.
 */
using System.Collections.Generic;
using GUISystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace HedgeWizard
{
    public class Tutorial
    {
        /// <summary>
        /// One achievement entry: a title, a description and whether it is done, plus static
        /// helpers that count spell resources across the world's tiles.
        /// </summary>
        public struct AchRecord
        {
            public string title;
            public string desc;
            public bool done;
            public AchRecord(string title, string desc, bool done)
            {
                this.title = title;
                this.desc = desc;
                this.done = done;
            }

            /// <summary>
            /// Scans every row of the jagged tile list and counts the tiles whose resource equals
            /// the given spell; a world with three Fire tiles returns 3.
            /// </summary>
            static int getNumSpellsInWorld(WorldModel world, WSquare.EffectType spell)
            {
                int num = 0;
                for (int a = 0; a < world.tiles.Count; a++)
                {
                    for (int b = 0; b < world.tiles[a].Count; b++)
                    {
                        if (world.tiles[a][b].resource == spell)
                        {
                            num++;
                        }
                    }
                }
                return num;
            }

            /// <summary>
            /// Counts the tiles for which hasEffect is true. Each tile adds at most one, whatever
            /// else it carries.
            /// </summary>
            public static int getNumEffectsInWorld(WorldModel world, WSquare.EffectType effect)
            {
                int num = 0;
                for (int a = 0; a < world.tiles.Count; a++)
                {
                    for (int b = 0; b < world.tiles[a].Count; b++)
                    {
                        if (world.tiles[a][b].hasEffect(effect))
                        {
                            num++;
                        }
                    }
                }
                return num;
            }

            /// <summary>
            /// Spells still available are the reagents the wizard holds plus the matching resources
            /// still lying in the world. For example, 2 Fire reagents and 1 Fire tile give 3. None
            /// sums this over Earth, Fire, Wind and Rain.
            /// </summary>
            public static int getNumUnusedSpells(WorldModel world, Wizard wizard, WSquare.EffectType spell)
            {
                int num = 0;
                if (spell == WSquare.EffectType.None)
                {
                    num += wizard.getReagents(WSquare.EffectType.Earth) + getNumSpellsInWorld(world, WSquare.EffectType.Earth);
                    num += wizard.getReagents(WSquare.EffectType.Fire) + getNumSpellsInWorld(world, WSquare.EffectType.Fire);
                    num += wizard.getReagents(WSquare.EffectType.Wind) + getNumSpellsInWorld(world, WSquare.EffectType.Wind);
                    num += wizard.getReagents(WSquare.EffectType.Rain) + getNumSpellsInWorld(world, WSquare.EffectType.Rain);

                }
                else
                {
                    num = wizard.getReagents(spell) + getNumSpellsInWorld(world, spell);
                }
                return num;

            }

        }

        /// <summary>
        /// tut_secret and tut_ending are built from world.main rather than the world. An unknown
        /// name becomes a base Tutorial using the name as its narration, so it plays that one sound
        /// and then finishes, because the base getNextSound returns null.
        /// </summary>
        public static Tutorial getTutorial(string name, WorldModel world)
        {
            switch (name)
            {
                case "tut_basic":
                    return new TutorialBasic(world);
                case "tut_time":
                    return new TutorialTime(world);
                case "tut_shakey":
                    return new TutorialShakey(world);
                case "tut_mazes":
                    return new TutorialMazes(world);
                case "tut_ropes":
                    return new TutorialRopes(world);
                case "tut_fuse":
                    return new TutorialFuse(world);
                case "tut_deltas":
                    return new TutorialDeltas(world);
                case "tut_holiday":
                    return new TutorialHoliday(world);
                case "tut_livefire":
                    return new TutorialLiveFire(world);
                case "tut_armies":
                    return new TutorialArmies(world);
                case "tut_breezes":
                    return new TutorialBreezes(world);
                case "tut_combat":
                    return new TutorialCombat(world);
                case "tut_relay":
                    return new TutorialRelay(world);
                case "tut_waypoints":
                    return new TutorialWaypoints(world);
                case "tut_secret":
                    return new TutorialSecret(world.main);
                case "tut_waterlevel":
                    return new TutorialWaterLevel(world);
                case "tut_roadblock":
                    return new TutorialRoadblock(world);
                case "tut_tinyislands":
                    return new TutorialTinyIslands(world);
                case "tut_ending":
                    return new TutorialEnding(world.main);
                case "tut_generalwizard":
                    return new TutorialGeneralWizard(world);
                case "tut_invaders":
                    return new TutorialInvaders(world);
                case "tut_surfs":
                    return new TutorialSurfs(world);
                default:
                    return new Tutorial(name);
            }
        }

        /// <summary>
        /// Name of the sound for the current phase; null means no sound is playing.
        /// </summary>
        public string narration;
        public bool allowWaypoints = false;
        public List<HelperPopup> popups = new List<HelperPopup>();
        /// <summary>
        /// Phase 0 is the start delay; narration phases begin at 1.
        /// </summary>
        public int currPhase = 0;
        /// <summary>
        /// -1 means the current phase has not been stamped yet; update sets it from game time on
        /// its first timed call.
        /// </summary>
        protected double phaseStartTime = -1;

        public int tutorialStartDelay = 2500;

        /// <summary>
        /// While this is false, update neither starts a new narration nor moves to the next one.
        /// </summary>
        protected bool readyForNextSound = true;

        public Tutorial()
        {
        }
        public Tutorial(string narration)
        {
            this.narration = narration;
        }

        public virtual List<AchRecord> getAchievements()
        {
            return null;
        }
        public virtual bool allowKeyPress(HedgeWizard main, GuiKeys key)
        {
            return true;
        }
        /// <summary>
        /// Returns 0 until the phase is stamped, otherwise the truncated milliseconds since the
        /// start. For example, a start of 10000 and a current time of 12345.6 give 2345.
        /// </summary>
        public int timeInPhase(GameTime time)
        {
            if (phaseStartTime == -1)
            {
                return 0;
            }
            return util.trunc(time.TotalGameTime.TotalMilliseconds - phaseStartTime);
        }

        /// <summary>
        /// Clearing the start time lets the next update stamp a new one, so popup startTimes count
        /// from the new phase.
        /// </summary>
        protected void advancePhase(GameTime time)
        {
            currPhase++;
            phaseStartTime = -1;
        }

        /// <summary>
        /// Set when getNextSound yields null or stop is called; after that, update only runs the
        /// one finishing pass over helpers.
        /// </summary>
        private bool done;

        public virtual bool isDone()
        {
            return this.done;
        }


        /// <summary>
        /// Ensures the finishing pass that shows leftover helpers runs only once.
        /// </summary>
        private bool finishedUpHelpers = false;
        /// <summary>
        /// Registers every popup with the new graph before lifting it off onto the temporary
        /// parent, so the graph already lists it.
        /// </summary>
        public void copyAndLiftOffHelpers(WorldGraph newGraph, Control tempParent)
        {
            foreach (HelperPopup hp in popups)
            {
                newGraph.helpers.Add(hp);
                hp.liftOff(tempParent, newGraph);
            }
        }

        public void reapplyHelpers(WorldGraph graph, WorldHud hud)
        {
            foreach (HelperPopup hp in popups)
            {
                hp.reapply(graph, hud);
            }
        }
        public void hideAllHelpers(WorldGraph graph)
        {
            foreach (HelperPopup hp in popups)
            {
                hp.hide(graph);
            }
        }
        public virtual void newSoundStarted()
        {

        }
        /// <summary>
        /// Order matters: stamp the phase start, apply the pause adjustment, show due popups,
        /// handle the phase 0 delay, then drive narration.
        /// </summary>
        public virtual void update(HedgeWizard main, GameTime time)
        {
            if (done)
            {
                // Once done, every helper that is not shown, not done and not force-hidden is
                // shown regardless of its phase or start time.
                if (!finishedUpHelpers)
                {
                    //make sure all the other helpers finish out
                    foreach (HelperPopup hp in main.graph.helpers)
                    {
                        if (!hp.isShown() && !hp.isDone() && !hp.forceHidden)
                        {
                            hp.show(main.graph);
                        }
                    }
                    finishedUpHelpers = true;
                }
                return;
            }

            // A call with null time registers this tutorial's popups with the graph; in phase 0 it
            // then returns without advancing.
            if (time == null)
            {
                foreach (HelperPopup hp in popups)
                {
                    main.graph.helpers.Add(hp);
                }
            }
            if (time != null)
            {
                if (phaseStartTime == -1)
                {
                    phaseStartTime = time.TotalGameTime.TotalMilliseconds;
                }

                // Adding the frame's elapsed time to the start keeps timeInPhase constant while
                // paused. Shown popups with a duration other than -1 get the same extension so
                // they do not expire.
                if (this.paused)
                {
                    if (phaseStartTime != -1)
                    {
                        phaseStartTime += time.ElapsedGameTime.TotalMilliseconds;
                    }

                    foreach (HelperPopup hp in main.graph.helpers)
                    {
                        if (hp.isShown() && hp.duration != -1)
                        {
                            hp.duration += (int)time.ElapsedGameTime.TotalMilliseconds;
                        }

                    }
                }

                //check helper startTimes
                foreach (HelperPopup hp in main.graph.helpers)
                {
                    // Since shown and done popups are skipped, each popup is shown at most once,
                    // when its phase is current and its start offset has been reached.
                    if (!hp.isShown() && !hp.isDone() && hp.phase == currPhase && hp.startTime <= timeInPhase(time) && !hp.forceHidden)
                    {
                        hp.show(main.graph);
                    }
                }
            }
            if (currPhase == 0)
            {
                // With the default 2500, phase 1 starts 2.5 seconds after the first timed update.
                if (time != null && timeInPhase(time) >= tutorialStartDelay)
                {
                    advancePhase(time);
                }
                return;
            }



            //make sure the tutorial volumes are right
            main.sounds.setCategoryVolume("Tutorials", SoundManager.vol_Tutorial);


            // On the first pass of each phase, starts the narration, fires newSoundStarted and
            // returns; soundStarted stops it from restarting every frame.
            if (!soundStarted && readyForNextSound)
            {
                if (narration != null)
                {
                    main.sounds.ensureSound(narration).playNew(false);
                }
                newSoundStarted();
                soundStarted = true;
                return;
            }
            if (readyForNextSound)
            {
                // Asks for the next sound only when the current one has finished or none was set;
                // subclasses using getNextSoundOverride advance the phase here.
                if (narration == null || !main.sounds.ensureSound(narration).isPlaying())
                {
                    narration = getNextSound(time);
                    if (narration == null)
                    {
                        done = true;
                        // Background music is faded back in only while the game loop is
                        // unfinished, using the paused or unpaused track to match the loop's
                        // state.
                        if (!HedgeWizard.staticMain.loop.finished())
                        {
                            if (HedgeWizard.staticMain.loop.paused)
                            {
                                main.sounds.fadeInCategory(SoundManager.snd_paused, SoundManager.snd_paused, true, main.sounds.ensureSound(SoundManager.snd_paused).isPlaying(), SoundManager.vol_MusicQuiet);
                            }
                            else
                            {
                                main.sounds.fadeInCategory(SoundManager.snd_unpaused, SoundManager.snd_unpaused, true, main.sounds.ensureSound(SoundManager.snd_unpaused).isPlaying(), SoundManager.vol_MusicQuiet);
                            }
                        }
                        main.sounds.setMusicVolume(SoundManager.vol_MusicStandard);
                        main.sounds.setCategoryVolume(SoundManager.sndCat_Effects, SoundManager.vol_EffectsStandard);
                        //force hide any phaselocked ones
                        foreach (HelperPopup hp in popups)
                        {
                            if (hp.phaseLocked)
                            {
                                hp.hide(main.graph);
                            }
                        }
                    }

                    // Reset so that the next update plays the newly chosen narration.
                    soundStarted = false;
                }
            }
        }
        /// <summary>
        /// Marks the tutorial done, stops every instance of the current narration and hides all of
        /// its popups.
        /// </summary>
        public virtual void stop(HedgeWizard main)
        {
            done = true;
            if (narration != null)
            {
                main.sounds.ensureSound(narration).stopAll();
            }
            hideAllHelpers(main.graph);
        }
        public virtual string getNextSound(GameTime time)
        {
            return null;
        }

        /// <summary>
        /// Advances the phase, then names the sound as the prefix followed by the phase number.
        /// With numSounds 3, phases 2 and 3 give prefix2 and prefix3, and phase 4 returns null,
        /// which ends the tutorial.
        /// </summary>
        protected string getNextSoundOverride(GameTime time)
        {
            advancePhase(time);
            if (currPhase > numSounds)
            {
                return null;
            }
            return soundPrefix + currPhase;
        }
        /// <summary>
        /// Matches phase 1, the phase reached when the start delay ends.
        /// </summary>
        protected string getFirstSound()
        {
            return soundPrefix + "1";
        }
        protected bool soundStarted = false;

        protected string soundPrefix;
        protected int numSounds;

        public bool paused = false;
        public bool pausedForGuide = false;
        public virtual bool willControlBackgroundMusic()
        {
            return false;
        }

        public virtual bool allowPausing()
        {
            return true;
        }

        public virtual bool allowFreeForAll()
        {
            return true;
        }
        /// <summary>
        /// Does nothing if already paused or if the subclass forbids pausing. Otherwise it pauses
        /// the narration, and update then holds the phase clock still.
        /// </summary>
        public void pausePhase()
        {
            if (!paused && allowPausing())
            {
                if (narration != null)
                {
                    HedgeWizard.staticMain.sounds.ensureSound(narration).pauseAll();
                }

                paused = true;
            }
        }
        /// <summary>
        /// Resumes the narration and lets the phase clock run again from where it was frozen.
        /// </summary>
        public void unpausePhase()
        {
            if (paused)
            {
                if (narration != null)
                {
                    HedgeWizard.staticMain.sounds.ensureSound(narration).unpauseAll();
                }
                paused = false;
            }
        }
    }
}
