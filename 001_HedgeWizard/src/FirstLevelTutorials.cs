/*
 * Drives the game's scripted first levels. Each Tutorial subclass queues HelperPopups by phase and
 * start time in its constructor, then on every update moves its phase on by setting
 * readyForNextSound when the player has done what the current narration asks; base.update then
 * does the shared popup and sound work. Several update methods treat a call with a null GameTime
 * as a set-up pass and build screen content then. BuffMan hands out three world-sized render
 * buffers by index, switching the matching secondary top-level GUI control on while a buffer is
 * allocated.
 */
using System.Collections.Generic;
using GUISystem;
using Microsoft.Xna.Framework;

namespace HedgeWizard
{
	/// <summary>
	/// Keeps track of which world-sized buffers are in use. A buffer index doubles as the index of
	/// the secondary top-level GUI control whose rendering is toggled, so both lists must stay in
	/// the same order.
	/// </summary>
	public class BuffMan
	{
		//buffers which are intended to be as big as the entire world
		public static Size[] backBufferSizes = new Size[]{new Size(HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y), new Size(HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y), new Size(HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y)};
		/// <summary>
		/// Slot indices into backBufferSizes and bufferUsed; all three slots are the full world
		/// size.
		/// </summary>
		public static int buf_fullWorld1 = 0;
		public static int buf_fullWorld2 = 1;
		public static int buf_fullWorld3 = 2;
		
		/// <summary>
		/// Holds one allocation name per buffer, with null meaning free; it is created lazily by
		/// the first allocateBuffer call.
		/// </summary>
		public static string[] bufferUsed = null;
		private static string allocationName = null;
		
		public static int squareGridSquareSize = 50;
		
		/// <summary>
		/// Turns off rendering of all the full world buffers
		/// </summary>
		public static void init()
		{
			// Rendering stays off until allocateBuffer claims a slot.
			GUI.SetSecondaryTopLevelControlRenderStatus(buf_fullWorld1, false);
			GUI.SetSecondaryTopLevelControlRenderStatus(buf_fullWorld2, false);
			GUI.SetSecondaryTopLevelControlRenderStatus(buf_fullWorld3, false);
		}
		
		/// <summary>
		/// Marks all buffers as free. Should be only place that reads backBufferSizes.length.
		/// </summary>
		private static void createBufferUsed()
		{
			bufferUsed = new string[backBufferSizes.Length];
			for(int i = 0; i < bufferUsed.Length; i++) {
				bufferUsed[i] = null;
			}
		}
		
		/// <summary>
		/// Claims a buffer under a name and switches its GUI control on. Allocating a slot twice
		/// without freeing it in between trips the assert.
		/// </summary>
		public static void allocateBuffer(int buffer, string allocName)
		{
			// The first allocation creates the usage table, so freeBuffer expects at least one
			// earlier allocateBuffer call.
			if(bufferUsed == null) {
				createBufferUsed();
			}
			util.assert(bufferUsed[buffer] == null, "The buffer is already allocated");
			GUI.SetSecondaryTopLevelControlRenderStatus(buffer, true);
			bufferUsed[buffer] = allocName;
			allocationName = allocName;
		}
		
		public static void freeBuffer(int buffer)
		{
			// Freeing clears the name and hides the control again, so the slot can be allocated
			// anew.
			bufferUsed[buffer] = null;
			GUI.SetSecondaryTopLevelControlRenderStatus(buffer, false);
		}
	}
	
	/// <summary>
	/// A level that plays itself: spells are cast on a fixed timeline while narration plays,
	/// and the player is asked for feedback.
	/// </summary>
	public class TutorialSecret : Tutorial
	{
		/// <summary>
		/// Set on the first timed update, so the game loop is unpaused only once.
		/// </summary>
		bool unpaused;
		/// <summary>
		/// Milliseconds of unpaused play since the level began. Every scripted cast and sound below
		/// is keyed to it.
		/// </summary>
		double elapsedTime;
		public bool playedIntro;
		public bool playedIntro2;
		/// <summary>
		/// One flag per scripted event: thirteen spells use indices 0 to 12 and the closing sound
		/// uses 13. Adding a step means growing this array.
		/// </summary>
		bool[] spellCast = new bool[14];
		
		public TutorialSecret(HedgeWizard main)
		{
			// Sets ignoreWonLost on the loop before the script starts.
			main.loop.ignoreWonLost = true;
			for(int i = 0; i < spellCast.Length; i++) {
				spellCast[i] = false;
			}
		}
		
		/// <summary>
		/// Only the pause key gets through; every other input is swallowed, so the player can't
		/// disturb the script.
		/// </summary>
		public override bool allowKeyPress(HedgeWizard main, GuiKeys key)
		{
			if(Input.isKey(key, GuiKeys.Pause)) {
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Adds one reagent of the spell first, so the wizard has something to cast. It then
		/// selects the target square in the graph and marks the event as done so it won't repeat.
		/// </summary>
		private void castSpell(WSquare.EffectType spell, string xStr, int y, int snum, HedgeWizard main)
		{
			main.wizard.changeReagents(spell, 1);
			// The column is given as a string label and the row as a number.
			WSquare target = main.world.getSquare(xStr, y);
			main.wizard.castSpell(spell, target);
			main.graph.setSelectedSquare(main.graph.getSquare(target));
			spellCast[snum] = true;
		}
		
		/// <summary>
		/// Casts the spell once the given amount of unpaused time has gone by, unless it was cast already
		/// </summary>
		private void castSpellAfter(double afterMs, WSquare.EffectType spell, string xStr, int y, int snum, HedgeWizard main)
		{
			// Only elapsedTime is checked, so the order of the calls below doesn't change when a
			// spell fires. For example, the 13000 ms Wind cast still fires before the 15000 ms
			// Earth cast.
			if(elapsedTime > afterMs && !spellCast[snum]) {
				castSpell(spell, xStr, y, snum, main);
			}
		}
		
		public override bool allowPausing()
		{
			return false;
		}
		
		public override bool allowFreeForAll()
		{
			return false;
		}
		
		public override void update(HedgeWizard main, GameTime time)
		{
			if(isDone()) {
				return;
			}
			// Cleared on every update, so narration never advances through the phase machinery
			// here; the sounds are played directly instead.
			readyForNextSound = false;
			
			//build the closing screen
			if(time == null) {
				main.hud.Size = new Size(0, 0);
				ImageControl logo = new ImageControl("hedgeWizard-small");
				logo.Parent = main.graph;
				logo.Location = new Point(821, 140);
				LabelControl question = new LabelControl("Did you like it?", Color.White, HedgeWizard.ft_largeText);
				question.Parent = main.graph;
				question.Location = new Point(140, 525);
				LabelControl contact = new LabelControl("Let me know at feedback@studio.example!", Color.White, HedgeWizard.ft_mediumBold);
				contact.Parent = main.graph;
				contact.Location = new Point(question.Location.X, question.Location.Y + 35);
				main.sounds.setCategoryVolume(SoundManager.snd_unpaused, SoundManager.vol_MusicQuiet);
			}
			
			// The level starts running by itself on its first timed update.
			if(time != null && !unpaused) {
				main.loop.unpause(true);
				unpaused = true;
			}
			if(time != null && phaseStartTime == -1) {
				phaseStartTime = time.TotalGameTime.TotalMilliseconds;
			}
			// While paused, the phase start is pushed forward by each frame's elapsed time, so
			// paused time is left out of time-in-phase.
			if(time != null && phaseStartTime != -1 && paused) {
				phaseStartTime += time.ElapsedGameTime.TotalMilliseconds;
			}
			
			if(time != null) {
				// Time spent paused doesn't move the script along.
				if(!main.loop.paused) {
					elapsedTime += time.ElapsedGameTime.TotalMilliseconds;
				}
				if(elapsedTime > 1000 && !playedIntro) {
					main.sounds.ensureSound("tut_secret2").playNew(false);
					playedIntro = true;
				}
				if(elapsedTime > 7000 && !playedIntro2) {
					main.sounds.ensureSound("tut_secret").playNew(false);
					playedIntro2 = true;
				}
				
				// spellIndex counts up through the calls, so each cast gets its own flag; it ends
				// at 13 for the closing sound.
				int spellIndex = 0;
				castSpellAfter(50, WSquare.EffectType.Rain, "AI", 19, spellIndex++, main);
				castSpellAfter(500, WSquare.EffectType.Fire, "Y", 11, spellIndex++, main);
				castSpellAfter(1000, WSquare.EffectType.Fire, "Z", 11, spellIndex++, main);
				castSpellAfter(3500, WSquare.EffectType.Rain, "AF", 3, spellIndex++, main);
				castSpellAfter(4500, WSquare.EffectType.Fire, "AA", 10, spellIndex++, main);
				castSpellAfter(6000, WSquare.EffectType.Rain, "V", 9, spellIndex++, main);
				castSpellAfter(6500, WSquare.EffectType.Rain, "V", 8, spellIndex++, main);
				castSpellAfter(7000, WSquare.EffectType.Rain, "V", 7, spellIndex++, main);
				castSpellAfter(15000, WSquare.EffectType.Earth, "AC", 18, spellIndex++, main);
				castSpellAfter(17000, WSquare.EffectType.Earth, "Y", 18, spellIndex++, main);
				castSpellAfter(13000, WSquare.EffectType.Wind, "V", 4, spellIndex++, main);
				castSpellAfter(55000, WSquare.EffectType.Earth, "AE", 12, spellIndex++, main);
				castSpellAfter(60000, WSquare.EffectType.Fire, "AE", 19, spellIndex++, main);
				
				// One second after the last Fire cast, the closing sound plays once with the extra
				// argument 750.
				if(elapsedTime > 61000 && !spellCast[spellIndex]) {
					main.sounds.ensureSound("secret-defeated").playNew(false, 750);
					spellCast[spellIndex] = true;
				}
			}
		}
	}
	
	/// <summary>
	/// This is the first impression of the game that the player gets: an intro cutscene, followed by
	/// the basics of unpausing time and moving the peasant to bring gold to the tower.
	/// </summary>
	public class TutorialBasic : Tutorial
	{
		/// <summary>
		/// Lower limit for cloud y positions: 100 pixels above the bottom of the world.
		/// </summary>
		private static int cloudMaxY = HedgeWizard.worldDims.Y - 100;
		
		HelperPopupCallout peasantCallout;
		HelperPopupCallout goldCallout;
		
		WSquare phase3StartSquare;
		
		/// <summary>
		/// Full-screen cutscene layer. It is created in phase 0 and set back to null once it starts
		/// fading out, which stops the cutscene blocks from running again.
		/// </summary>
		Control overlay;
		/// <summary>
		/// Twenty clouds spread across the width of the cutscene.
		/// </summary>
		ImageControl[] clouds = new ImageControl[20];
		ImageControl hearts;
		ImageControl photo1;
		ImageControl photo2;
		ImageControl photo3;
		ImageControl wizard;
		ImageControl gold;
		LabelControl storyText;
		bool introSoundStarted;
		
		/// <summary>
		/// Phase 0 builds the cutscene and phase 1 plays it. Phase 2 waits for start, phase 3 waits
		/// for the peasant to move, and phase 4 points out the gold and the tower.
		/// </summary>
		public TutorialBasic(WorldModel world)
		{
			// Zero delay before the first narration, since the opening cutscene leads straight in.
			tutorialStartDelay = 0;
			soundPrefix = "tut_basic";
			numSounds = 4;
			narration = getFirstSound();
			
			HelperPopup pause0 = new HelperPopupBottomText("Unpause time by pressing start", 6100);
			pause0.phase = 2;
			pause0.duration = -1;
			popups.Add(pause0);
			
			HelperPopup hamlet1 = new HelperPopupCallout("Local Village", WSquare.StructureType.Village, world, 1500);
			hamlet1.phase = 3;
			hamlet1.duration = 4000;
			popups.Add(hamlet1);
			
			// Starts when the first village callout ends: 1500 + 4000 = 5500 ms into phase 3.
			HelperPopup hamlet2 = new HelperPopupCallout("Very Safe Village", WSquare.StructureType.Village, world, hamlet1.startTime + hamlet1.duration);
			hamlet2.phase = 3;
			popups.Add(hamlet2);
			
			peasantCallout = new HelperPopupCallout("Local Peasant Lad", 12, 8, 7100);
			peasantCallout.phase = 3;
			popups.Add(peasantCallout);
			
			HelperPopup move3 = new HelperPopupBottomText("Move the peasant with the left thumbstick", 10700);
			move3.phase = 3;
			move3.duration = -1;
			popups.Add(move3);
			
			goldCallout = new HelperPopupCallout("Gold", WSquare.EffectType.Gold, world, 1200);
			goldCallout.phase = 4;
			popups.Add(goldCallout);
			
			HelperPopup tower = new HelperPopupCallout("Tower", WSquare.StructureType.Tower, world, 4700);
			tower.duration = -1;
			tower.phase = 4;
			popups.Add(tower);
			
			HelperPopup collect = new HelperPopupBottomText("Have the peasant bring the gold to your tower", 5600);
			collect.phase = 4;
			collect.duration = -1;
			collect.phaseLocked = false;
			popups.Add(collect);
			
			HelperPopup dried = new HelperPopupCallout("Soggy", 5, 9, 10000);
			dried.phase = 4;
			dried.phaseLocked = false;
			popups.Add(dried);
			
			HedgeWizard.staticMain.graph.showSelectedSquare = false;
		}
		
		/// <summary>
		/// The cutscene owns the music in phases 0 and 1; after that this tutorial doesn't claim
		/// it.
		/// </summary>
		public override bool willControlBackgroundMusic()
		{
			if(currPhase < 2) {
				return true;
			}
			return false;
		}
		
		public override bool allowPausing()
		{
			return (currPhase != 1);
		}
		
		public override void update(HedgeWizard main, GameTime time)
		{
			if(isDone()) {
				return;
			}
			
			// A set-up call (null time) during the cutscene restores the standard music and effect
			// volumes. It also sets the first peasant's girl flag to false.
			if(time == null && currPhase <= 1) {
				main.sounds.setMusicVolume(SoundManager.vol_MusicStandard);
				main.sounds.setCategoryVolume(SoundManager.sndCat_Effects, SoundManager.vol_EffectsStandard);
				main.world.peasants[0].girl = false;
			}
			
			//our peasant callout follows the players peasant
			if(peasantCallout.isShown()) {
				// The callout can only be moved by hiding it and showing it again at the new
				// square, so that happens only when the square changes.
				if(peasantCallout.x != main.hud.mode.getSquare().x || peasantCallout.y != main.hud.mode.getSquare().y) {
					peasantCallout.x = main.hud.mode.getSquare().x;
					peasantCallout.y = main.hud.mode.getSquare().y;
					peasantCallout.hide(main.graph);
					peasantCallout.show(main.graph);
				}
			}
			// Once the peasant carries gold, the gold callout has done its job.
			if(goldCallout.isShown() && main.hud.mode.carrying == WSquare.EffectType.Gold) {
				goldCallout.hide(main.graph);
			}
			
			//show the overlay
			if(overlay == null && currPhase == 0 && time == null) {
				overlay = new Control();
				overlay.Parent = GUI.TopLevelControl;
				// Uses the last z-order among the top-level control's children.
				overlay.ZOrder = overlay.Parent.ChildControls.Count - 1;
				overlay.Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
				
				ImageControl backImage = new ImageControl("story-back");
				backImage.Parent = overlay;
				backImage.Location = new Point(0, 0);
				
				for(int cloudI = 0; cloudI < clouds.Length; cloudI++) {
					// Spaces the clouds evenly across the width: cloud 0 sits at x = 0 and cloud
					// 19 at x = worldDims.X. Each cloud may drift within 100 pixels either side of
					// its spot.
					int x = util.round(((double)cloudI/(clouds.Length - 1))*HedgeWizard.worldDims.X);
					clouds[cloudI] = WorldGraph.createCloudAnimation(overlay, 1, main.graph.animan, new util.Integer(x-100), new util.Integer(x+100), 0, cloudMaxY ,true);
				}
			}
			
			//some cutscene events
			if(time != null && overlay != null && currPhase == 1) {
				//keep clouds going
				for(int cloudI = 0; cloudI < clouds.Length; cloudI++) {
					// A cloud with no parent is treated as finished and replaced by a new one with
					// no x range. This keeps the sky full for the whole phase.
					if(clouds[cloudI].Parent == null) {
						clouds[cloudI] = WorldGraph.createCloudAnimation(overlay, 1, main.graph.animan, null, null, 0, cloudMaxY ,true);
					}
				}
				if(storyText == null && timeInPhase(time) > 500) {
					storyText = new LabelControl("Once upon a time . . .", Color.White, HedgeWizard.ft_hugeText);
					storyText.Parent = overlay;
					storyText.Location = new Point(120, 136);
					StandardColorFadeAnimation anim = new StandardColorFadeAnimation(storyText, 6000, StandardColorFadeAnimation.fadeType.In);
					anim.runDuringGamePause = true;
					main.graph.animan.addAnimation(anim);
				}
				// The upper bound of 32000 ms stops hearts, wizard and gold from being built again
				// after the 32-second block below sets them to null.
				if(hearts == null && timeInPhase(time) > 8000 && timeInPhase(time) <= 32000) {
					hearts = new ImageControl("story-heart");
					hearts.Parent = overlay;
					hearts.Location = new Point(755, 96);
					StandardColorFadeAnimation anim = new StandardColorFadeAnimation(hearts, 1000, StandardColorFadeAnimation.fadeType.In);
					anim.runDuringGamePause = true;
					main.graph.animan.addAnimation(anim);
				}
				if(wizard == null && timeInPhase(time) > 18800 && timeInPhase(time) <= 32000) {
					wizard = new ImageControl("story-wizard");
					wizard.Parent = overlay;
					wizard.Location = new Point(510, 150);
					StandardColorFadeAnimation anim = new StandardColorFadeAnimation(wizard, 1000, StandardColorFadeAnimation.fadeType.In);
					anim.runDuringGamePause = true;
					main.graph.animan.addAnimation(anim);
					// Keeps the hearts drawn above the wizard that was just added.
					hearts.BringToFront();
				}
				if(gold == null && timeInPhase(time) > 26800 && timeInPhase(time) <= 32000) {
					gold = new ImageControl("story-giantGold");
					gold.Parent = overlay;
					// The gold is placed at the wizard's location, so it relies on the wizard
					// having appeared first (at 18.8 s, before the gold's 26.8 s mark).
					gold.Location = new Point(wizard.Location.X, wizard.Location.Y);
					StandardColorFadeAnimation anim = new StandardColorFadeAnimation(gold, 1700, StandardColorFadeAnimation.fadeType.In);
					anim.fadeCurveFn = Animation.quadFadeCurve;
					anim.runDuringGamePause = true;
					main.graph.animan.addAnimation(anim);
					hearts.BringToFront();
				}
				if(photo1 == null && timeInPhase(time) > 29600) {
					photo1 = new ImageControl("story-photo1");
					photo1.Parent = overlay;
					// Starts below the screen, off to the left, and flies up to its resting spot.
					photo1.Location = new Point(-200, HedgeWizard.worldDims.Y + photo1.Height);
					FlyToAnimation anim = new FlyToAnimation(photo1, 650, FlyToAnimation.TimeMeasure.Rate, new Point(95, 334), false);
					anim.runDuringGamePause = true;
					anim.fadeCurveFn = Animation.pillowFadeCurve;
					main.graph.animan.addAnimation(anim);
				}
				// At 32 s the wizard, hearts and gold fade out over 1.5 s. Setting the fields to
				// null lets this block run only once.
				if(gold != null && timeInPhase(time) > 32000) {
					int fadeOutTime = 1500;
					StandardColorFadeAnimation anim = new StandardColorFadeAnimation(wizard, fadeOutTime, StandardColorFadeAnimation.fadeType.Out);
					anim.runDuringGamePause = true;
					main.graph.animan.addAnimation(anim);
					anim = new StandardColorFadeAnimation(hearts, fadeOutTime, StandardColorFadeAnimation.fadeType.Out);
					anim.runDuringGamePause = true;
					main.graph.animan.addAnimation(anim);
					anim = new StandardColorFadeAnimation(gold, fadeOutTime, StandardColorFadeAnimation.fadeType.Out);
					anim.runDuringGamePause = true;
					main.graph.animan.addAnimation(anim);
					gold = null;
					wizard = null;
					hearts = null;
				}
				if(photo2 == null && timeInPhase(time) > 32700) {
					photo2 = new ImageControl("story-photo2");
					photo2.Parent = overlay;
					photo2.Location = new Point(HedgeWizard.worldDims.X/2 - photo2.Width/2, HedgeWizard.worldDims.Y + photo2.Height + 150);
					FlyToAnimation anim = new FlyToAnimation(photo2, 650, FlyToAnimation.TimeMeasure.Rate, new Point(343, 220), false);
					anim.runDuringGamePause = true;
					anim.fadeCurveFn = Animation.pillowFadeCurve;
					main.graph.animan.addAnimation(anim);
				}
				if(photo3 == null && timeInPhase(time) > 42000) {
					photo3 = new ImageControl("story-photo3");
					photo3.Parent = overlay;
					photo3.Location = new Point(HedgeWizard.worldDims.X + 200, HedgeWizard.worldDims.Y + photo3.Height);
					FlyToAnimation anim = new FlyToAnimation(photo3, 650, FlyToAnimation.TimeMeasure.Rate, new Point(650, 54), false);
					anim.runDuringGamePause = true;
					anim.fadeCurveFn = Animation.pillowFadeCurve;
					main.graph.animan.addAnimation(anim);
				}
			}
			
			if(time != null && overlay != null) {
				// Ends the cutscene either when the phase has moved on (for example, skipped with
				// pause) or 59 s into phase 1. The overlay fades over 2.5 s while the level load
				// graphics show, the cloud animations stop and the music moves to the paused
				// category.
				if(currPhase > 1 || (currPhase == 1 && timeInPhase(time) > 59000)) {
					RenderCopyFadeAnimation anim = new RenderCopyFadeAnimation(overlay, null, 2500, RenderCopyFadeAnimation.fadeType.Out);
					anim.runDuringGamePause = true;
					main.graph.animan.addAnimation(anim);
					overlay = null;
					main.hud.showLevelLoadGraphics(1200);
					foreach(ImageControl cloud in clouds) {
						main.graph.animan.removeAnimations(cloud);
					}
					main.sounds.ensureSound(SoundManager.snd_intro).stopAll();
					main.sounds.setMusicVolume(SoundManager.vol_MusicQuiet);
					main.sounds.fadeInCategory(SoundManager.snd_paused, SoundManager.snd_paused, true, true);
				}
			}
			// In phase 4 each narration clip is allowed to follow the previous one without waiting
			// for player action.
			if(currPhase == 4) {
				readyForNextSound = true;
			}
			
			base.update(main, time);
			
			// Intro music starts together with the cutscene narration, once the base update
			// reports that sound has started.
			if(soundStarted && !introSoundStarted && currPhase == 1) {
				main.sounds.ensureSound(SoundManager.snd_intro).playNew(false);
				introSoundStarted = true;
			}
			
			//transition into paused mode
			if(time != null && currPhase == 1) {
				// Half a second after the overlay starts fading, the narration moves on to phase
				// 2.
				if(timeInPhase(time) > 59500) {
					readyForNextSound = true;
				}
			}
		}
		
		public override bool allowKeyPress(HedgeWizard main, GuiKeys key)
		{
			// During the cutscene the pause key skips it: the narration is cut off and the phase
			// moves on. All keys are still swallowed.
			if(currPhase == 1) {
				if(Input.isKey(key, GuiKeys.Pause)) {
					main.sounds.ensureSound(narration).stopAll();
					readyForNextSound = true;
				}
				return false;
			} else if(currPhase == 2) {
				// Start both moves the narration on and reaches the game; pause also reaches the
				// game; other keys are blocked until the player has unpaused.
				if(Input.isKey(key, GuiKeys.StartButton)) {
					readyForNextSound = true;
					return true;
				} else if(Input.isKey(key, GuiKeys.Pause)) {
					return true;
				}
				return false;
			} else if(currPhase == 3) {
				// The reference square is captured on the first key press in phase 3, not when the
				// phase begins. The phase moves on once a later key press happens on a different
				// square.
				if(phase3StartSquare == null) {
					phase3StartSquare = main.hud.mode.getSquare();
				}
				if(main.hud.mode.getSquare() != phase3StartSquare) {
					readyForNextSound = true;
				}
				return true;
			}
			return true;
		}
		
		
		public override bool allowFreeForAll()
		{
			return currPhase > 2;
		}
		
		/// <summary>
		/// Clears the advance flag so each new clip needs its own trigger before the next one can
		/// start.
		/// </summary>
		public override void newSoundStarted()
		{
			readyForNextSound = false;
			base.newSoundStarted();
		}
		
		public override string getNextSound(GameTime time)
		{
			return getNextSoundOverride(time);
		}
	}

	/// <summary>
	/// Explains the mazes.
	/// </summary>
	public class TutorialMazes : Tutorial
	{
		
		public TutorialMazes(WorldModel model)
		{
			narration = "tut_mazes";
			
			HelperPopup collect = new HelperPopupBottomText("Have the peasant bring the gold to your tower", 0);
			collect.phase = 1;
			// Shown from the start of phase 1 for 16.5 seconds.
			collect.duration = 16500;
			collect.phaseLocked = false;
			popups.Add(collect);
			
			HedgeWizard.staticMain.graph.showSelectedSquare = false;
		}
		
	}
	
	/// <summary>
	/// Teaches moving the peasant and going backwards and forwards in time.
	/// </summary>
	public class TutorialTime : Tutorial
	{
		/// <summary>
		/// Where the first peasant stood at the first update; phase 1 measures movement from here.
		/// </summary>
		WSquare peasantStartSquare;
		
		public TutorialTime(WorldModel world)
		{
			soundPrefix = "tut_time";
			numSounds = 5;
			narration = getFirstSound();
			
			HelperPopup pause0 = new HelperPopupBottomText("Unpause and move your peasant!", 3500);
			pause0.phase = 1;
			pause0.duration = -1;
			popups.Add(pause0);
			
			// Appears 18 s into phase 2, so the player has a while before the rewind hint shows.
			HelperPopup pause1 = new HelperPopupBottomText("Press left trigger to go backwards in time", 18000);
			pause1.phase = 2;
			pause1.duration = -1;
			popups.Add(pause1);
			
			HelperPopup pause2 = new HelperPopupBottomText("Press right trigger to go forwards in time", 5100);
			pause2.phase = 3;
			pause2.duration = -1;
			popups.Add(pause2);
			
			HelperPopup pause3 = new HelperPopupBottomText("Press start to resume from this point", 3000);
			pause3.phase = 4;
			pause3.duration = -1;
			popups.Add(pause3);

			HelperPopup gold0 = new HelperPopupBottomText("Have the peasant bring the gold to your tower", 4500);
			gold0.phase = 5;
			gold0.duration = -1;
			gold0.phaseLocked = false;
			popups.Add(gold0);
			
			HedgeWizard.staticMain.graph.showSelectedSquare = false;
		}
		
		public override void update(HedgeWizard main, GameTime time)
		{
			if(isDone()) {
				return;
			}
			// Captured lazily because the world's peasants are reached through main, which only
			// update receives.
			if(peasantStartSquare == null) {
				peasantStartSquare = main.world.peasants[0].getSquare();
			}
			//istep through to the next one when the peasant has moved
			if(currPhase == 1) {
				WSquare peasantSquare = main.world.peasants[0].getSquare();
				// The peasant has to move more than one square along x or y. For example, going
				// from (10,5) to (12,5) counts, but (11,6) does not.
				if(util.abs(peasantStartSquare.x - peasantSquare.x) > 1 || util.abs(peasantStartSquare.y - peasantSquare.y) > 1) {
					readyForNextSound = true;
				}
			} else if(currPhase == 4) {
				// Phase 4 ends as soon as the player unpauses, which resumes from the rewound
				// point.
				if(main.loop.paused == false) {
					readyForNextSound = true;
				}
			}
			base.update(main, time);
		}
		
		public override bool allowKeyPress(HedgeWizard main, GuiKeys key)
		{
			// Pressing the left trigger in phase 2 moves the narration on; the key still reaches
			// the game.
			if(currPhase == 2) {
				if(Input.isKey(key, GuiKeys.LeftTrigger)) {
					readyForNextSound = true;
				}
				return true;
			} else if(currPhase == 3) {
				// In phase 3 start is blocked, and allowPausing is false as well, so the player
				// has to try the right trigger before resuming.
				if(Input.isKey(key, GuiKeys.StartButton)) {
					return false;
				} else if(Input.isKey(key, GuiKeys.RightTrigger)) {
					readyForNextSound = true;
				}
				return true;
			}
			return true;
		}
		
		public override bool allowPausing()
		{
			if(currPhase == 3) {
				return false;
			}
			return true;
		}
		
		public override void newSoundStarted()
		{
			readyForNextSound = false;
			base.newSoundStarted();
		}
		
		public override string getNextSound(GameTime time)
		{
			return getNextSoundOverride(time);
		}
	}

	/// <summary>
	/// This one explains the earth spell.
	/// The phases only partly follow each other, depending on whether the village was destroyed.
	/// </summary>
	public class TutorialShakey : Tutorial
	{
		/// <summary>
		/// Set when phase 2 ends with no villages left. It decides whether getNextSound plays phase
		/// 3 or skips over it.
		/// </summary>
		bool destroyedVillage;
		bool addedExtraHelper;
		
		public TutorialShakey(WorldModel world)
		{
			soundPrefix = "tut_shakey";
			numSounds = 4;
			narration = getFirstSound();

			HelperPopup earthCallout = new HelperPopupCallout("Earth Spell", WSquare.EffectType.Earth, world, 9600);
			earthCallout.phase = 1;
			earthCallout.duration = -1;
			popups.Add(earthCallout);
			
			HelperPopup moveHint = new HelperPopupBottomText("Move the peasant to the earth spell", 11200);
			moveHint.phase = 1;
			moveHint.duration = -1;
			popups.Add(moveHint);
			
			HelperPopup callout = new HelperPopupCallout("Tall Mountains", 18, 10, 1400);
			callout.phase = 2;
			popups.Add(callout);
			
			HelperPopup oceanCallout = new HelperPopupCallout("Raging Oceans", 21, 16, 2500);
			oceanCallout.phase = 2;
			popups.Add(oceanCallout);

			HelperPopup wandHint = new HelperPopupBottomText("Right thumbstick moves the wand. Cast earth with A.", 14400);
			wandHint.phase = 2;
			wandHint.duration = -1;
			popups.Add(wandHint);
		}
		
		public override void update(HedgeWizard main, GameTime time) {
			if(isDone()) {
				return;
			}
			if(currPhase == 1) {
				// Phase 1 ends once an earth reagent has been picked up.
				if(main.wizard.getReagents(WSquare.EffectType.Earth) > 0) {
					readyForNextSound = true;
				}
			} else if(currPhase == 2) {
				// Phase 2 is judged only after the earth reagent is used up and the square at
				// column L, row 16 has a resource of 0.
				if(main.wizard.getReagents(WSquare.EffectType.Earth) == 0 && main.world.getSquare("L", 16).resource == 0) {
					if(main.world.villageSquares.Count == 0) {
						// If no village is left, the player gets 15 s into the phase before the
						// retry path is taken. That path drops one sound from the count.
						if(timeInPhase(time) > 15000) {
							destroyedVillage = true;
							readyForNextSound = true;
							numSounds--;
						}
					} else {
						readyForNextSound = true;
					}
				}
			} else if(currPhase == 3) {
				// The wand hint is added only once, on the first update of phase 3, and shows half
				// a second in.
				if(!addedExtraHelper) {
					HelperPopup wandHint = new HelperPopupBottomText("Right thumbstick moves the wand. Cast earth with A.", 500);
					wandHint.phase = 3;
					wandHint.duration = -1;
					popups.Add(wandHint);
					addedExtraHelper = true;
				}
				// Phase 3 ends once a village exists again and the earth reagent is spent.
				if(main.world.villageSquares.Count > 0 && main.wizard.getReagents(WSquare.EffectType.Earth) == 0) {
					readyForNextSound = true;
				}
			} else {
				// Beyond phase 3 the narration just runs on.
				readyForNextSound = true;
			}
			
			base.update(main, time);
		}
		
		public override void newSoundStarted()
		{
			readyForNextSound = false;
			base.newSoundStarted();
		}
		
		public override string getNextSound(GameTime time)
		{
			advancePhase(time);
			// Phase 3 is the retry clip, so it is skipped when the village survived. With
			// numSounds = 4 that path plays clips 1, 2 and 4. The destroyed path lowers numSounds
			// to 3 and plays 1, 2 and 3, and then returns null at phase 4.
			if(currPhase == 3 && !destroyedVillage) {
				advancePhase(time);
				destroyedVillage = false;
			}
			if(currPhase > numSounds) {
				return null;
			}
			return soundPrefix + currPhase;
		}
	}

	/// <summary>
	/// This tutorial explains fire and rain spells
	/// </summary>
	public class TutorialRopes : Tutorial
	{
		HelperPopupCallout rainSpellCallout;
		bool hideRain;

		public TutorialRopes(WorldModel world)
		{
			narration = "tut_ropes";
			
			// The three Fire callouts mark different squares at the same 4.7 s mark.
			HelperPopup fire = new HelperPopupCallout("Fire", 20, 6, 4700);
			popups.Add(fire);
			
			fire = new HelperPopupCallout("Fire", 19, 12, 4700);
			popups.Add(fire);
			
			fire = new HelperPopupCallout("Fire", 21, 18, 4700);
			popups.Add(fire);
			
			rainSpellCallout = new HelperPopupCallout("Rain Spell", WSquare.EffectType.Rain, world, 12700);
			rainSpellCallout.duration = -1;
			rainSpellCallout.phaseLocked = false;
			popups.Add(rainSpellCallout);
			
			HelperPopup riverbedCallout = new HelperPopupCallout("Dry Riverbed", 15, 9, 16500);
			riverbedCallout.duration = 15000;
			popups.Add(riverbedCallout);
			
			HelperPopup rain = new HelperPopupBottomText("Cast rain spells by pressing X", 24500);
			rain.duration = 10000;
			rain.phaseLocked = false;
			popups.Add(rain);
		}
		
		public override List<AchRecord> getAchievements()
		{
			List < AchRecord > achs = new List<AchRecord>();
			
			bool villageProtected = true;
			// The village counts as protected only if all three squares P12, P13 and P14 carry
			// Water; if any one of them is missing it, the village is not protected.
			if(!HedgeWizard.staticMain.world.getSquare("P", 12).hasEffect(WSquare.EffectType.Water) ||
				!HedgeWizard.staticMain.world.getSquare("P", 13).hasEffect(WSquare.EffectType.Water) ||
				!HedgeWizard.staticMain.world.getSquare("P", 14).hasEffect(WSquare.EffectType.Water)) {
				villageProtected = false;
			}
			// The two records take opposite flags, so exactly one of them is earned.
			AchRecord savior = new AchRecord("Village Savior", "Protect the village", villageProtected);
			achs.Add(savior);
			AchRecord burner = new AchRecord("Questionable Morals", "Leave the village to burn", !villageProtected);
			achs.Add(burner);
			
			return achs;
		}
		
		public override void update(HedgeWizard main, GameTime time)
		{
			// hideRain is never cleared, so once a rain reagent has been held the callout stays
			// hidden.
			if(main.wizard.getReagents(WSquare.EffectType.Rain) > 0) {
				hideRain = true;
			}
			
			if(rainSpellCallout.isShown() && hideRain) {
				rainSpellCallout.hide(main.graph);
			}
			
			base.update(main, time);
		}
	}

	/// <summary>
	/// This tutorial teaches pausing time to cast spells.
	/// </summary>
	public class TutorialFuse : Tutorial
	{

		public TutorialFuse(WorldModel world)
		{
			narration = "tut_fuse";
			
			// Shows 14 s in for 10 s.
			HelperPopup pause = new HelperPopupBottomText("Press start to pause and cast spells", 14000);
			pause.phaseLocked = false;
			pause.duration = 10000;
			popups.Add(pause);
		}
	}

	/// <summary>
	/// This tutorial explains wind.
	/// </summary>
	public class TutorialDeltas : Tutorial
	{
		HelperPopupCallout windSpellCallout;
		HelperPopupCallout altarCallout;
		
		public TutorialDeltas(WorldModel world)
		{
			narration = "tut_deltas";
			
			windSpellCallout = new HelperPopupCallout("Wind Spell", WSquare.EffectType.Wind, world, 13500);
			windSpellCallout.duration = -1;
			windSpellCallout.phaseLocked = false;
			popups.Add(windSpellCallout);
			
			altarCallout = new HelperPopupCallout("Wind Altar", WSquare.StructureType.Altar, world, 18700);
			altarCallout.duration = -1;
			altarCallout.phaseLocked = false;
			// Shifts the altar callout by -35 in y from its normal anchor.
			altarCallout.specialOffset = new Point(0, -35);
			popups.Add(altarCallout);
			
			HelperPopup wind = new HelperPopupBottomText("Wind blows rain clouds away from the wind altar", 22200);
			wind.duration = -1;
			wind.phaseLocked = false;
			popups.Add(wind);
			
			HelperPopupCallout callout = new HelperPopupCallout("Oddly Placed Fire", 32, 11, 24900);
			callout.showConnectorLine = false;
			popups.Add(callout);
		}
		
		public override void update(HedgeWizard main, GameTime time)
		{
			//hide the call out once the player starts selecting spells
			if(windSpellCallout.isShown() && main.wizard.getReagents(WSquare.EffectType.Wind) > 0) {
				windSpellCallout.hide(main.graph);
			}
			// The altar callout is hidden only after the wind spell callout is gone and the wind
			// reagent is back to 0, which is the state after the collected spell has been cast.
			if(altarCallout.isShown() && !windSpellCallout.isShown() && main.wizard.getReagents(WSquare.EffectType.Wind) == 0) {
				altarCallout.hide(main.graph);
			}
			
			base.update(main, time);
		}
	}
}
