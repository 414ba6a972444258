/*
 * Builds and refreshes the in-game HUD overlay: a strip with a time line for saved snapshots, a
 * centred fast-time banner, a four-slot spell selector showing reagent counts, and a temporary
 * centred title message. createHud builds every control, and updateHud runs it when called with
 * full set. Each later updateHud call counts down the title, draws snapshot ticks and a pointer
 * while a world preview is active, and animates each spell slot as its reagent count crosses 0 and
 * 1. getControlPositions is the one layout routine used both for first placement and for the
 * fly-to targets of those transitions. Nearly every animation here sets runDuringGamePause so the
 * HUD keeps moving while the game is paused.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GUISystem;
#endregion


namespace HedgeWizard
{
	public class WorldHud : Control
	{
		private HedgeWizard main;
		/// <summary>
		/// Groups the controller-button image, spell icon and count label of one spell slot.
		/// createHud reuses a single local of this type by reassigning every field before storing
		/// it in buttons.
		/// </summary>
		protected struct buttonRecord
		{
            public ImageControl button;
            public ImageControl icon;
			public LabelControl numberText;
		}
		/// <summary>
		/// Set in createHud to the first peasant when the world has any; otherwise it keeps its
		/// previous value.
		/// </summary>
		public Peasant mode;
		public ColoredControl optionsListSprite;
		public ColoredControl modeSprite;

		private static Color textColor = Color.Black;
		/// <summary>
		/// Top-left corner, in HUD coordinates, of the spell selector container built in createHud.
		/// </summary>
		private static Point modeSpriteLoc = new Point(1004, 500);

		/// <summary>
		/// True while the snapshot ticks and wizardPointer exist, so updateHud creates them once
		/// per preview and removes them once when the preview ends.
		/// </summary>
		private bool populatedSaveRecords = false;

		private static Color timeLineGray = new Color(157, 157, 157);

		public Control levelTitle;
		/// <summary>
		/// Milliseconds left before levelTitle fades; updateHud subtracts elapsed game time from
		/// it.
		/// </summary>
		private double levelTitleVisibleTime = -1;
		public bool levelTitleShouldDisappear = true;

		/// <summary>
		/// Holds the clock, the two end images and the time line. The time-jump mode methods tint
		/// it, so createHud must run before either of them is called.
		/// </summary>
		private ColoredControl saveBackControl;
		private ImageControl wizardPointer;
		/// <summary>
		/// Zero-height rectangle in saveBackControl coordinates giving the time line's endpoints; a
		/// snapshot fraction of 0 maps to X and a fraction of 1 maps to X + Width.
		/// </summary>
		private Rectangle timeLinePos;
		
		protected EffectTypeDictionary<buttonRecord> buttons;

		public bool showLoadGraphics = true;

		private Control fastTimeParent;

		/// <summary>
		/// Gap between the centre of the selector background and the near edge of each controller
		/// button.
		/// </summary>
		private static int butPad = 10;

		/// <summary>
		/// Tags each floating spell icon under the selected square sprite with its effect type, so
		/// updateHud can find an existing one instead of adding another.
		/// </summary>
		public static ControlProperty hud_floateeType = ControlProperties.RegisterProperty("hud_floateeType");
		public static ControlProperty hud_oldImage = ControlProperties.RegisterProperty("hud_oldWidth");
		/// <summary>
		/// Marks the snapshot tick lines so that, when a preview ends, they alone are removed from
		/// saveBackControl.
		/// </summary>
		public static ControlProperty hud_timePoint = ControlProperties.RegisterProperty("hud_timePoint");


		// Constructor.
		public WorldHud(HedgeWizard main) 
		{
			this.main = main;
			this.Bounds = new Rectangle(0, 0, HedgeWizard.worldDims.X, HedgeWizard.worldDims.Y);
			MouseTransparent = true;
		}

		public void enterTimeJumpMode()
		{
			// Both the standard and the hover colour are set, so hovering the strip does not
			// change the tint.
			saveBackControl.StandardColor = HedgeWizard.overlayBlack;
			saveBackControl.HoverColor = HedgeWizard.overlayBlack;
		}

		public void leaveTimeJumpMode()
		{
			saveBackControl.StandardColor = HedgeWizard.transparent;
			saveBackControl.HoverColor = HedgeWizard.transparent;
		}

		/// <summary>
		/// Computes the icon and count-label positions for one slot, relative to the selector
		/// background. With oneSpell both are centred on the same point, and the label is kept
		/// hidden by its alpha elsewhere. Otherwise they are placed side by side or stacked,
		/// centred as a group. Each slot uses the region on its side of its button: above for Wind,
		/// left for Rain, right for Fire, below for Earth. Widths and heights come from the current
		/// controls, so the label's width depends on its current text.
		/// </summary>
		protected void getControlPositions(WSquare.EffectType spell, buttonRecord br, 
			ref Point iconLoc, ref Point numberLoc, GlyphInfo spellBackInfo, bool oneSpell) 
		{
			switch (spell) 
			{
				case WSquare.EffectType.Wind:
					if (oneSpell) 
					{
						// The vertical centre is taken within the span from the top of the
						// background to butPad above the button. With a height of 200, a button 30
						// high and an icon 20 high, y = (100 - 10 - 30 - 20) / 2 = 20.
						iconLoc = new Point(util.round(spellBackInfo.Width/2 - br.icon.Width/2),
							util.round((spellBackInfo.Height/2 - butPad - br.button.Height - br.icon.Height)/2));
						numberLoc = new Point(util.round(spellBackInfo.Width/2 - br.numberText.Width/2),
							util.round((spellBackInfo.Height/2 - butPad - br.button.Height - br.numberText.Height)/2));
					}
					else 
					{
						int gap = 10;
						int totW = br.icon.Width + gap + br.numberText.Width;
						// The count is drawn left of the icon, 10 px apart, with the pair centred
						// horizontally.
						numberLoc = new Point(util.round(spellBackInfo.Width/2 - totW/2), 
							util.round((spellBackInfo.Height/2 - butPad - br.button.Height - br.numberText.Height)/2));
						iconLoc = new Point(util.round(spellBackInfo.Width/2 - totW/2 + br.numberText.Width + gap), 
							util.round((spellBackInfo.Height/2 - butPad - br.button.Height - br.icon.Height)/2));
					}
					break;
				case WSquare.EffectType.Rain:
					// Widens the left region by 6 px before its horizontal centre is taken.
					int halfShift = 6;
					if (oneSpell)
					{
						iconLoc = new Point(util.round((spellBackInfo.Width/2 - butPad + halfShift - br.button.Width - br.icon.Width)/2), 
							util.round(spellBackInfo.Height/2 - br.icon.Height/2));
						numberLoc = new Point(util.round((spellBackInfo.Width/2 - butPad + halfShift - br.button.Width - br.numberText.Width)/2), 
							util.round(spellBackInfo.Height/2 - br.numberText.Height/2));
					}
					else 
					{
						int iconNumGap = 0;
						int totH = br.icon.Height + iconNumGap + br.numberText.Height;
						// The icon sits directly above the count, with no gap, and the pair is
						// centred vertically.
						iconLoc = new Point(util.round((spellBackInfo.Width/2 - butPad + halfShift - br.button.Width - br.icon.Width)/2), 
							util.round(spellBackInfo.Height/2 - totH/2));
						numberLoc = new Point(util.round((spellBackInfo.Width/2 - butPad + halfShift - br.button.Width - br.numberText.Width)/2), 
							util.round(spellBackInfo.Height/2 - totH/2 + br.icon.Height + iconNumGap));
					}
					break;
				case WSquare.EffectType.Fire:
					// Left edge of the free region right of the Fire button. With a width of 200,
					// a button 30 wide and an icon 20 wide: rightX = 140, and the icon x = 140 +
					// (200 - 140 - 20) / 2 = 160.
					int rightX = spellBackInfo.Width/2 + butPad + br.button.Width;
					if (oneSpell)
					{
						iconLoc = new Point(util.round(rightX + (spellBackInfo.Width - rightX - br.icon.Width)/2), 
							util.round(spellBackInfo.Height/2 - br.icon.Height/2));
						numberLoc = new Point(util.round(rightX + (spellBackInfo.Width - rightX - br.numberText.Width)/2), 
							util.round(spellBackInfo.Height/2 - br.numberText.Height/2));
					}
					else 
					{
						int iconNumGap = 2;
						int totH = br.icon.Height + iconNumGap + br.numberText.Height;
						// The count is placed above the icon with a 2 px gap, the reverse of the
						// Rain stack.
						numberLoc = new Point(util.round(rightX + (spellBackInfo.Width - rightX - br.numberText.Width)/2), 
							util.round(spellBackInfo.Height/2 - totH/2));
						iconLoc = new Point(util.round(rightX + (spellBackInfo.Width - rightX - br.icon.Width)/2), 
							util.round(spellBackInfo.Height/2 - totH/2 + br.numberText.Height + iconNumGap));
					}
					break;
				case WSquare.EffectType.Earth:
					// Top of the free region below the Earth button; the pair is laid out icon
					// first, then count, 7 px apart.
					int bottomY = spellBackInfo.Height/2 + butPad + br.button.Height;
					if (oneSpell)
					{
						iconLoc = new Point(util.round(spellBackInfo.Width/2 - br.icon.Width/2), 
							util.round(bottomY + (spellBackInfo.Height - bottomY - br.icon.Height)/2));
						numberLoc = new Point(util.round(spellBackInfo.Width/2 - br.numberText.Width/2), 
							util.round(bottomY + (spellBackInfo.Height - bottomY - br.numberText.Height)/2));
					}
					else 
					{
						int gap = 7;
						int totW = br.icon.Width + gap + br.numberText.Width;
						iconLoc = new Point(util.round(spellBackInfo.Width/2 - totW/2), 
							util.round(bottomY + (spellBackInfo.Height - bottomY - br.icon.Height)/2));
						numberLoc = new Point(util.round(spellBackInfo.Width/2 - totW/2 + gap + br.icon.Width), 
							util.round(bottomY + (spellBackInfo.Height - bottomY - br.numberText.Height)/2));
					}
					break;
				default:
					// For any other type both ref points keep the values the caller passed in.
					util.assert(false, "Not a supported spell type");
					break;
			}
		}

		/// <summary>
		/// Applies the starting reagent count to a slot. With 0, the button is detached, so only
		/// the disabled icon shows. With 1 or more, the icon switches to the enabled image and the
		/// label text takes the count but stays fully transparent. Only above 1 does the label
		/// become visible. A negative count matches no branch and leaves the slot as built.
		/// </summary>
		private void setupSpellSelectorInitially(buttonRecord record,
			string enabledIconImage, int numReagents)
		{
			if (numReagents == 0)
			{
				record.button.Parent = null;
			}
			else if (numReagents >= 1)
			{
				record.icon.Image = RenderSystem.GetRenderableHandle(enabledIconImage);
				record.numberText.Text = Convert.ToString(numReagents);
				record.numberText.StandardColor = util.SetColorAlpha(Color.White, 0);
			}
				
			if (numReagents > 1)
			{
				record.numberText.StandardColor = Color.White;
			}
		}

		private void prepForTimeFade()
		{
			// Any fade already running on the banner is finished and removed first, so a new fade
			// starts from a settled colour and two fades never run on it at once.
			Animation a = HedgeWizard.staticMain.getAniman().getFirstAnimation(fastTimeParent);
			if (a != null)
			{
				a.Finish(false);
				HedgeWizard.staticMain.getAniman().removeAnimation(a);
			}
		}

		public void fadeInFastTime()
		{
			prepForTimeFade();
			StandardColorFadeAnimation fade = new StandardColorFadeAnimation(fastTimeParent, 250, 
				StandardColorFadeAnimation.fadeType.In, true);
			fade.runDuringGamePause = true;
			// The fade stays registered after it completes; prepForTimeFade looks it up and
			// removes it on the next toggle.
			fade.removeWhenDone = false;
			HedgeWizard.staticMain.getAniman().addAnimation(fade);
		}

		public void fadeOutFastTime()
		{
			prepForTimeFade();
			StandardColorFadeAnimation fade = new StandardColorFadeAnimation(fastTimeParent, 250, 
				StandardColorFadeAnimation.fadeType.Out, true);
			fade.runDuringGamePause = true;
			fade.removeWhenDone = false;
			HedgeWizard.staticMain.getAniman().addAnimation(fade);
		}

		/// <summary>
		/// Builds every HUD control: mode area, snapshot strip, fast-time banner and spell
		/// selector. It must run before the time-jump, fast-time and updateHud logic, which use the
		/// fields it sets. oldWizard supplies the starting reagent counts; null starts every slot
		/// at 0.
		/// </summary>
		public void createHud(bool levelStart, Wizard oldWizard)
		{
			modeSprite = new ColoredControl();
			modeSprite.Parent = this;
			modeSprite.Bounds = new Rectangle(980, 
				HedgeWizard.worldDims.Y - 165, 345, 280);
			modeSprite.StandardColor = HedgeWizard.transparent;

			optionsListSprite = new ColoredControl();
			optionsListSprite.StandardColor = HedgeWizard.transparent;
			optionsListSprite.Parent = modeSprite;
			optionsListSprite.Location = new Point(18, 11);

			TableLM tLM = new TableLM(optionsListSprite, 5, 5);
			optionsListSprite.LayoutManager = tLM;

			if (main.world.peasants.Count > 0)
				mode = main.world.peasants[0];

			saveBackControl = new ColoredControl();
			saveBackControl.Parent = this;
			saveBackControl.Location = new Point(145, 53);
			saveBackControl.StandardColor = HedgeWizard.transparent;
			saveBackControl.HoverColor = HedgeWizard.transparent;

			ImageControl leftClock = new ImageControl("timeClock");
			leftClock.Parent = saveBackControl;
			leftClock.Location = new Point(0, 0);

			ImageControl leftImage = new ImageControl("saveLT");
			leftImage.Parent = saveBackControl;
			// The save image sits 5 px right of the clock and 19 px lower.
			leftImage.Location = new Point(leftClock.Location.X + leftClock.Width + 5, 
				leftClock.Location.Y + 19);

			// The time line starts 5 px right of the save image, 30 px down, and is 190 px long
			// and flat.
			timeLinePos = 
				new Rectangle(leftImage.Location.X + leftImage.Width + 5,
				30, 190, 0);
			LineControl line = new LineControl(
				new Vector2((float)timeLinePos.X, (float)(timeLinePos.Y)),
				new Vector2((float)(timeLinePos.X + timeLinePos.Width), (float)(timeLinePos.Y + timeLinePos.Height)),
				2.5f, timeLineGray);
			line.Parent = saveBackControl;

			ImageControl rightImage = new ImageControl("saveRT");
			rightImage.Parent = saveBackControl;
			// The right image starts 5 px past the end of the line: 5 px gap before the line plus
			// 190 px of line plus 5 px after.
			rightImage.Location = new Point(leftImage.Location.X + leftImage.Width + 10 + timeLinePos.Width, leftImage.Location.Y);

			// The width ends at the save image's right edge; updateHud adds 300 px while a preview
			// is active and takes it back afterwards.
			saveBackControl.Size = new Size(leftImage.Location.X + leftImage.Width, 110);

			int timerBottomPad = 0;
			fastTimeParent = new Control();
			fastTimeParent.Parent = this;
			// Both banner labels start with alpha 0, so the banner is invisible until
			// fadeInFastTime runs. With timerBottomPad at 0 the shadow label sits exactly under
			// the white one.
			LabelControl fastTimeShadow = new LabelControl(GameLoop.fastTimeMult + "x speed",
				new Color(20,20,20,0), HedgeWizard.ft_hugeBold);
			fastTimeShadow.Parent = fastTimeParent;
			fastTimeShadow.Location = new Point(timerBottomPad, timerBottomPad);
			LabelControl fastTimeWhite = new LabelControl(GameLoop.fastTimeMult + "x speed",
				new Color(255,255,255,0), HedgeWizard.ft_hugeBold);
			fastTimeWhite.Parent = fastTimeParent;
			fastTimeWhite.Location = new Point(0,0);
			// Centres the banner on the world area using the white label's size.
			fastTimeParent.Bounds = new Rectangle(
				util.round((HedgeWizard.worldDims.X - fastTimeWhite.Width)/2.0),
				util.round((HedgeWizard.worldDims.Y - fastTimeWhite.Height)/2.0),
				fastTimeWhite.Width + timerBottomPad, fastTimeWhite.Height + timerBottomPad);

			GlyphInfo spellBackInfo = new GlyphInfo();
			RenderSystem.GetGlyphInfo("spellSelectorBack", out spellBackInfo);
			Control spellBackControl = new Control();
			spellBackControl.Parent = this;
			spellBackControl.Bounds = new Rectangle(modeSpriteLoc.X, modeSpriteLoc.Y, 
				spellBackInfo.Width, spellBackInfo.Height);
			ImageControl spellBackSlice = new ImageControl("spellSelectorBack");
			spellBackSlice.Parent = spellBackControl;
			spellBackSlice.Location = new Point(0, 0);

			buttons = new EffectTypeDictionary<buttonRecord>();
			Point iconLoc = new Point();
			Point numberLoc = new Point();

			// Reagent count used for each slot in turn. With no old wizard it is 0, so every slot
			// starts disabled, and oneSpell is chosen whenever the count is 1 or less.
			int curReagentSelection = -1;

			buttonRecord tempRecord;
			tempRecord.button = new ImageControl("ControllerY");
			tempRecord.button.Parent = spellBackControl;
			// Wind button: centred horizontally with a 2 px nudge, its bottom edge butPad above
			// the centre.
			tempRecord.button.Location = new Point(
				util.round(spellBackInfo.Width/2 - tempRecord.button.Width/2) + 2,
            	util.round(spellBackInfo.Height/2) - tempRecord.button.Height - butPad);
			tempRecord.icon = new ImageControl("spellSelector-Wind-disabled");
			tempRecord.icon.Parent = spellBackControl;
			tempRecord.numberText = new LabelControl();
			tempRecord.numberText.Parent = spellBackControl;
			tempRecord.numberText.Font = RenderSystem.GetFontByName(HedgeWizard.ft_mediumBold);
			tempRecord.numberText.TextLayout = ContentLayout.Fitted;
			// Each label starts transparent with text "1"; updateHud parses this text as the
			// slot's previous count, so it must always hold a number.
			tempRecord.numberText.StandardColor = util.SetColorAlpha(Color.White, 0);
			tempRecord.numberText.Text = "1";
			curReagentSelection = oldWizard == null ? 0 : oldWizard.getReagents(WSquare.EffectType.Wind);
			getControlPositions(WSquare.EffectType.Wind, tempRecord ,ref iconLoc, ref numberLoc, 
				spellBackInfo, curReagentSelection <= 1);
			tempRecord.icon.Location = iconLoc;
			tempRecord.numberText.Location = numberLoc;
			setupSpellSelectorInitially(tempRecord, "spellSelector-Wind", curReagentSelection);
			buttons[WSquare.EffectType.Wind] = tempRecord;

			tempRecord.button = new ImageControl("ControllerX");
			tempRecord.button.Parent = spellBackControl;
			// Rain button: its right edge butPad left of the centre, centred vertically with a 2
			// px nudge.
			tempRecord.button.Location = new Point(
				util.round(spellBackInfo.Width/2) - tempRecord.button.Width - butPad,
				util.round(spellBackInfo.Height/2 - tempRecord.button.Height/2) + 2);
			tempRecord.icon = new ImageControl("spellSelector-Rain-disabled");
			tempRecord.icon.Parent = spellBackControl;
			tempRecord.numberText = new LabelControl();
			tempRecord.numberText.Parent = spellBackControl;
			tempRecord.numberText.Font = RenderSystem.GetFontByName(HedgeWizard.ft_mediumBold);
			tempRecord.numberText.TextLayout = ContentLayout.Fitted;
			tempRecord.numberText.StandardColor = util.SetColorAlpha(Color.White, 0);
			tempRecord.numberText.Text = "1";
			curReagentSelection = oldWizard == null ? 0 : oldWizard.getReagents(WSquare.EffectType.Rain);
			getControlPositions(WSquare.EffectType.Rain, tempRecord ,ref iconLoc, ref numberLoc, 
				spellBackInfo, curReagentSelection <= 1);
			tempRecord.icon.Location = iconLoc;
			tempRecord.numberText.Location = numberLoc;
			setupSpellSelectorInitially(tempRecord, "spellSelector-Rain", curReagentSelection);
			buttons[WSquare.EffectType.Rain] = tempRecord;

			tempRecord.button = new ImageControl("ControllerB");
			tempRecord.button.Parent = spellBackControl;
			 
			// Fire button: starts butPad + 3 px right of the centre.
			tempRecord.button.Location = new Point(util.round(spellBackInfo.Width/2) + butPad + 3,
				util.round(spellBackInfo.Height/2 - tempRecord.button.Height/2) + 2);
			tempRecord.icon = new ImageControl("spellSelector-Fire-disabled");
			tempRecord.icon.Parent = spellBackControl;
			tempRecord.numberText = new LabelControl();
			tempRecord.numberText.Parent = spellBackControl;
			tempRecord.numberText.Font = RenderSystem.GetFontByName(HedgeWizard.ft_mediumBold);
			tempRecord.numberText.TextLayout = ContentLayout.Fitted;
			tempRecord.numberText.StandardColor = util.SetColorAlpha(Color.White, 0);
			tempRecord.numberText.Text = "1";
			curReagentSelection = oldWizard == null ? 0 : oldWizard.getReagents(WSquare.EffectType.Fire);
			getControlPositions(WSquare.EffectType.Fire, tempRecord ,ref iconLoc, ref numberLoc, 
				spellBackInfo, curReagentSelection <= 1);
			tempRecord.icon.Location = iconLoc;
			tempRecord.numberText.Location = numberLoc;
			setupSpellSelectorInitially(tempRecord, "spellSelector-Fire", curReagentSelection);
			buttons[WSquare.EffectType.Fire] = tempRecord;

			tempRecord.button = new ImageControl("ControllerA");
			tempRecord.button.Parent = spellBackControl;
			// Earth button: its top edge butPad + 3 px below the centre.
			tempRecord.button.Location = new Point(
				util.round(spellBackInfo.Width/2 - tempRecord.button.Width/2) + 2,
				util.round(spellBackInfo.Height/2) + butPad + 3);
			tempRecord.icon = new ImageControl("spellSelector-Earth-disabled");
			tempRecord.icon.Parent = spellBackControl;
			tempRecord.numberText = new LabelControl();
			tempRecord.numberText.Parent = spellBackControl;
			tempRecord.numberText.Font = RenderSystem.GetFontByName(HedgeWizard.ft_mediumBold);
			tempRecord.numberText.TextLayout = ContentLayout.Fitted;
			tempRecord.numberText.StandardColor = util.SetColorAlpha(Color.White, 0);
			tempRecord.numberText.Text = "1";
			curReagentSelection = oldWizard == null ? 0 : oldWizard.getReagents(WSquare.EffectType.Earth);
			getControlPositions(WSquare.EffectType.Earth, tempRecord ,ref iconLoc, ref numberLoc, 
				spellBackInfo, curReagentSelection <= 1);
			tempRecord.icon.Location = iconLoc;
			tempRecord.numberText.Location = numberLoc;
			setupSpellSelectorInitially(tempRecord, "spellSelector-Earth", curReagentSelection);
			buttons[WSquare.EffectType.Earth] = tempRecord;

			if (levelStart) 
			{
				// When not starting a level, only the levelTitle reference is dropped; any title
				// control still attached is not detached here.
				showLevelLoadGraphics(0);
			}
			else
				levelTitle = null;
		}

		/// <summary>
		/// Raises the fade progress to the seventh power: 0.5 gives about 0.008 and 0.9 gives about
		/// 0.48, so almost all of the change falls in the last part of the fade.
		/// </summary>
		private float megaFadeCurve(float percent)
		{
			return (float)Math.Pow(percent, 7);
		}

		/// <summary>
		/// Shows the world title for 3.5 s and flies a small wizard sprite to the tower while it
		/// fades out. The delay holds back the flight and the fade, but not the title or the frame
		/// cycling.
		/// </summary>
		public void showLevelLoadGraphics(int delay)
		{
			if (!showLoadGraphics) return;
			showCenterMessage(main.world.title, 3500);
			ImageControl wizardSprite = new ImageControl("smallWizard");
			wizardSprite.Parent = main.hud;
			// The sprite is moved behind its sibling HUD controls.
			wizardSprite.SendToBack();
			Point towerScreenLoc = main.graph.worldToGraph(main.world.towerSquare.x, main.world.towerSquare.y);
			// The -5 and -37 offsets line the sprite up on a square's graph point; the start
			// square uses the same offsets.
			towerScreenLoc.Y -= 37;
			towerScreenLoc.X -= 5;
			Point startScreenLoc;
			if (HedgeWizard.staticMain.world.wizardStartSquare != null)
			{
				startScreenLoc = main.graph.worldToGraph(HedgeWizard.staticMain.world.wizardStartSquare.x, HedgeWizard.staticMain.world.wizardStartSquare.y);
				wizardSprite.Location = new Point(startScreenLoc.X - 5, startScreenLoc.Y - 37);
			}
			else
				wizardSprite.Location = new Point(towerScreenLoc.X - 85, towerScreenLoc.Y);
			FlyToAnimation flyAway = 
				new FlyToAnimation(wizardSprite, 75, FlyToAnimation.TimeMeasure.Rate, towerScreenLoc, false);
			flyAway.runDuringGamePause = true;
			flyAway.remainingStartDelay = delay;
			main.graph.animan.addAnimation(flyAway);

			CyclingAnimation flyCycle = new CyclingAnimation(wizardSprite);
			flyCycle.runDuringGamePause = true;
			flyCycle.addAnimationWait(50);
			flyCycle.addAnimationWait(75);
			flyCycle.addAnimationWait(60);
			flyCycle.addAnimationWait(80);
			main.graph.animan.addAnimation(flyCycle);

			// animTime is read right after the rate-based flight is built, so the fade lasts the
			// flight time plus 500 ms.
			StandardColorFadeAnimation fadeAway =
				new StandardColorFadeAnimation(wizardSprite, flyAway.animTime + 500,
				StandardColorFadeAnimation.fadeType.Out);
			fadeAway.runDuringGamePause = true;
			fadeAway.fadeCurveFn = megaFadeCurve;
			fadeAway.remainingStartDelay = delay;
			main.graph.animan.addAnimation(fadeAway);
		}

		/// <summary>
		/// Wraps a text message in a light pretty box and shows it centred. The background is at
		/// least 200 px wide, with the text centred in it: a 150 px label gets a 200 px background
		/// with the text at x = 25.
		/// </summary>
		public void showCenterMessage(string message, int timeVisible)
		{
			LabelControl messageControl = new LabelControl(message);
			messageControl.Font = RenderSystem.GetFontByName(HedgeWizard.ft_hugeText);
			messageControl.StandardColor = Color.White;

			Control levelTitleParent = new Control();
			levelTitleParent.Parent = this;

			ColoredControl levelTitleBackground = new ColoredControl();
			levelTitleBackground.Parent = levelTitleParent;
			messageControl.Parent = levelTitleBackground;
			levelTitleBackground.Size = new Size(messageControl.Width, messageControl.Height);
			if (levelTitleBackground.Width < 200) levelTitleBackground.Width = 200;
			messageControl.Location = new Point((levelTitleBackground.Width - messageControl.Width)/2, 0);
			ModalPopUp.wrapInPrettyBox(levelTitleParent, levelTitleBackground, ModalPopUp.prettyBoxType.Light);

			showCenterMessage(levelTitleParent, timeVisible);
		}

		/// <summary>
		/// Centres a control on the top-level control and makes it the single levelTitle, detaching
		/// any previous one. A timeVisible of -1 keeps it until it is replaced. Any other value
		/// starts the countdown in updateHud, so 0 or a negative value removes it on the next
		/// update.
		/// </summary>
		public void showCenterMessage(Control message, int timeVisible)
		{
			message.Parent = this;
			message.Location = new Point((GUI.TopLevelControl.Width - message.Width)/2,
				(GUI.TopLevelControl.Height - message.Height)/2);
			if (levelTitle != null)
				levelTitle.Parent = null;
			levelTitle = message;
			levelTitleVisibleTime = timeVisible;
			if (timeVisible == -1)
				levelTitleShouldDisappear = false;
			else
				levelTitleShouldDisappear = true;
		}

		/// <summary>
		/// Returns snapshot i's position on the time line as a fraction of the latest snapshot's
		/// elapsed time: times 0, 30 and 120 give 0, 0.25 and 1. If the latest time is 0, snapshots
		/// are spaced evenly by index instead. oldWorlds must not be empty.
		/// </summary>
		private double computeTimeLocMult(int i)
		{
			double latestTime = main.oldWorlds[main.oldWorlds.Count-1].world.elapsedTime;
			double snapshotTime = main.oldWorlds[i].world.elapsedTime;
			if (latestTime == 0)
				return (double)i / (main.oldWorlds.Count - 1);
			return snapshotTime/latestTime;
		}

		/// <summary>
		/// Called to refresh the HUD. With full set it first rebuilds everything through createHud.
		/// It then updates the title countdown, the snapshot strip and each spell slot, and finally
		/// re-runs the options layout.
		/// </summary>
		public void updateHud(bool full, GameTime gameTime, bool levelStart, Wizard oldWizard)
		{
			if (full)
				createHud(levelStart, oldWizard);

			if (levelTitleShouldDisappear)
			{
				// The countdown only advances when gameTime is supplied; once it reaches 0 the
				// title fades out and the reference is cleared, so the fade is started once.
				if (levelTitleVisibleTime > 0 && gameTime != null && levelTitle != null)
					levelTitleVisibleTime -= gameTime.ElapsedGameTime.TotalMilliseconds;
				if (levelTitleVisibleTime <= 0 && levelTitle != null)
				{
					StandardColorFadeAnimation fade = new StandardColorFadeAnimation(levelTitle, Animation.t_FadeOutEmphasis, StandardColorFadeAnimation.fadeType.Out, true);
					fade.runDuringGamePause = true;
					HedgeWizard.staticMain.graph.animan.addAnimation(fade);
					levelTitle = null;
				}
			}
			
			// currWorldPreview other than -1 means a preview is active. On its first update the
			// strip widens by 300 px and a pointer plus one 6 px tick per snapshot are added;
			// later updates only move the pointer.
			if (main.currWorldPreview != -1) 
			{
				if (!populatedSaveRecords)
				{
					saveBackControl.Size = new Size(saveBackControl.Width + 300, saveBackControl.Height);
					wizardPointer = new ImageControl("wizardPointer");
					wizardPointer.Parent = saveBackControl;
					for (int i = 0; i < main.oldWorlds.Count; i++)
					{
						LineControl saveMarker = new LineControl(
							new Vector2((float)(timeLinePos.X + util.round(timeLinePos.Width*computeTimeLocMult(i))), (float)(timeLinePos.Y - 3)),
							new Vector2((float)(timeLinePos.X + util.round(timeLinePos.Width*computeTimeLocMult(i))), (float)(timeLinePos.Y + 3)),
							1.5f, timeLineGray);
						saveMarker.Parent = saveBackControl;
						saveMarker.SetProperty<bool>(hud_timePoint, true);
					}
					populatedSaveRecords = true;
				}
				// The pointer follows the pending target snapshot when there is one, otherwise the
				// current one. It is centred under that tick with a 2 px nudge and sits 8 px below
				// the line.
				int arrowLoc = main.newWorldPreview;
				if (arrowLoc == -1)
					arrowLoc = main.currWorldPreview;
				wizardPointer.Location = new Point(
					util.round(timeLinePos.X + timeLinePos.Width*computeTimeLocMult(arrowLoc) - wizardPointer.Width/2+2), 
					timeLinePos.Y + 8);
			}
			else if (populatedSaveRecords)
			{
				saveBackControl.Size = new Size(saveBackControl.Width - 300, saveBackControl.Height);
				// Walks the children backwards so that RemoveAt does not shift entries that have
				// not been checked yet.
				for (int i = saveBackControl.ChildCount - 1; i >= 0; i--)
					if (saveBackControl.ChildControls[i].HasProperty(hud_timePoint))
						saveBackControl.ChildControls.RemoveAt(i);
				wizardPointer.Parent = null;
				wizardPointer = null;
				populatedSaveRecords = false;
			}

			GlyphInfo spellBackInfo = new GlyphInfo();
			RenderSystem.GetGlyphInfo("spellSelectorBack", out spellBackInfo);

			for (int i = 0; i < (int)WSquare.EffectType.LastEffect; i++)
			{
				WSquare.EffectType type = (WSquare.EffectType)i;
				// Effect types that Wizard.isValidSpell rejects are skipped before buttons is
				// indexed.
				if (!Wizard.isValidSpell(type)) continue;
				buttonRecord curRecord = buttons[type];
				int newCount = main.wizard.getReagents(type);
				// The label text holds the count shown last time, which is compared with the
				// wizard's live count.
				int curCount = Convert.ToInt32(curRecord.numberText.Text);
				Point iconLoc = new Point();
				Point numberLoc = new Point();
				// Falling from more than 1 to 1 or less: running animations on the label and icon
				// are cancelled, the label fades out, and both fly over 400 ms to the single-item
				// layout. The positions are computed before the text changes below, so they use
				// the old label width.
				if (curCount > 1 && newCount <= 1) 
				{
					main.graph.animan.removeAnimations(curRecord.numberText);
					main.graph.animan.removeAnimations(curRecord.icon);

					StandardColorFadeAnimation fadeOut = 
						new StandardColorFadeAnimation(curRecord.numberText, 400, 
						StandardColorFadeAnimation.fadeType.Out);
					fadeOut.removeWhenDone = false;
					fadeOut.runDuringGamePause = true;
					main.graph.animan.addAnimation(fadeOut);

					getControlPositions(type, curRecord, 
						ref iconLoc, ref numberLoc, spellBackInfo, true);

					FlyToAnimation iconFly = new FlyToAnimation(curRecord.icon, 400,
						FlyToAnimation.TimeMeasure.Time, iconLoc, false);
					iconFly.runDuringGamePause = true;
					main.graph.animan.addAnimation(iconFly);

					FlyToAnimation numberFly = new FlyToAnimation(curRecord.numberText, 400,
						FlyToAnimation.TimeMeasure.Time, numberLoc, false);
					numberFly.runDuringGamePause = true;
					main.graph.animan.addAnimation(numberFly);
				}
				if (curCount != newCount) 
				{
					// Updated after the shrink animation so the next update compares against the
					// new count.
					curRecord.numberText.Text = Convert.ToString(newCount);
				}

				// Looks for this type's floating icon already attached to the selected square
				// sprite.
				Control floatee = null;
				if (main.graph.selectedSquareSprite != null)
					foreach (Control c in main.graph.selectedSquareSprite.ChildControls)
						if (c.GetProperty<WSquare.EffectType>(hud_floateeType) == type)
						{
							floatee = c;
							break;
						}

				//now handle the disabled situation
				//transition from disabled
				if (newCount > 0) 
				{
					// Coming back from 0: the button is reattached to the selector, made fully
					// white and faded in, and the icon drops its "-disabled" image suffix.
					if (RenderSystem.GetRenderableName(curRecord.icon.Image).Contains("-disabled")) 
					{
						main.graph.animan.removeAnimations(curRecord.button);
						curRecord.button.Parent = curRecord.icon.Parent;
						curRecord.button.StandardColor = Color.White;
						StandardColorFadeAnimation fadeIn = 
							new StandardColorFadeAnimation(curRecord.button, 250, 
							StandardColorFadeAnimation.fadeType.In);
						fadeIn.runDuringGamePause = true;
						main.graph.animan.addAnimation(fadeIn);
						curRecord.icon.Image = 
							util.FindReplacementImage(curRecord.icon.Image, ImageNameComponent.Disabled, ImageNameComponent.EndOfString);
					}
					//also handle number animations if necessary
					if (curCount <= 1 && newCount > 1) 
					{
						main.graph.animan.removeAnimations(curRecord.numberText);
						main.graph.animan.removeAnimations(curRecord.icon);
						curRecord.numberText.StandardColor = Color.White;
						StandardColorFadeAnimation fadeIn = 
							new StandardColorFadeAnimation(curRecord.numberText, 400, 
							StandardColorFadeAnimation.fadeType.In);
						fadeIn.runDuringGamePause = true;
						main.graph.animan.addAnimation(fadeIn);

						getControlPositions(type, curRecord, 
							ref iconLoc, ref numberLoc, spellBackInfo, false);

						FlyToAnimation iconFly = new FlyToAnimation(curRecord.icon, 400,
							FlyToAnimation.TimeMeasure.Time, iconLoc, false);
						iconFly.runDuringGamePause = true;
						main.graph.animan.addAnimation(iconFly);

						FlyToAnimation numberFly = new FlyToAnimation(curRecord.numberText, 400,
							FlyToAnimation.TimeMeasure.Time, numberLoc, false);
						numberFly.runDuringGamePause = true;
						main.graph.animan.addAnimation(numberFly);
					}
					// Adds this type's icon at a fixed offset inside the selected square sprite,
					// tagged so later updates find it instead of adding another.
					if (floatee == null && main.graph.selectedSquareSprite != null) 
					{
						floatee = new ImageControl("spellHud-" + type.ToString());
						floatee.SetProperty<WSquare.EffectType>(hud_floateeType, type);
						floatee.Parent = main.graph.selectedSquareSprite;
						switch (type) 
						{
							case WSquare.EffectType.Fire:
								floatee.Location = new Point(51, 23);
								break;
							case WSquare.EffectType.Wind:
								floatee.Location = new Point(19, 22);
								break;
							case WSquare.EffectType.Rain:
								floatee.Location = new Point(37, 9);
								break;
							case WSquare.EffectType.Earth:
								floatee.Location = new Point(35, 41);
								break;
						}
					}
				} 
				else 
				{
					// Dropping to 0: the button fades out over 250 ms but stays attached, and the
					// icon switches back to its disabled image; the floating icon on the selected
					// square is detached.
					if (!RenderSystem.GetRenderableName(curRecord.icon.Image).Contains("-disabled")) 
					{
						main.graph.animan.removeAnimations(curRecord.button);
						StandardColorFadeAnimation fadeOut = 
							new StandardColorFadeAnimation(curRecord.button, 250, 
							StandardColorFadeAnimation.fadeType.Out);
						fadeOut.runDuringGamePause = true;
						main.graph.animan.addAnimation(fadeOut);
						curRecord.icon.Image = 
							util.FindReplacementImage(curRecord.icon.Image, ImageNameComponent.EndOfString, ImageNameComponent.Disabled);
					}
					if (floatee != null && main.graph.selectedSquareSprite != null) 
					{
						floatee.Parent = null;
						floatee = null;
					}
				}
			}

			// The options table is laid out again on every update so it reflects its current
			// children.
			optionsListSprite.LayoutManager.PerformLayout(optionsListSprite);
		}
	}
}
