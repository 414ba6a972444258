/*
 * Builds and runs the pause and start menu. Show attaches it to the top-level control and lays out
 * a controller diagram, a scrollable level list and button hints. It also moves the Menu focus
 * stream to a hidden control whose key handlers drive the menu. Key presses hide the menu and then
 * resume play, go back to the splash screen, restart, start the selected level, or move the
 * selection. The static showingMenu allows one menu at a time. Hide undoes the focus, parenting
 * and tutorial pause set by Show, and relies on state that Show creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace HedgeWizard
{
	class StartMenu : GUISystem.ColoredControl
	{
		HedgeWizard main;
		/// <summary>
		/// Set while a menu is shown. Show returns early when it is non-null, and Hide clears it.
		/// </summary>
		public static StartMenu showingMenu;
		bool isSplash;

		/// <summary>
		/// Only the A key reads this: when true, closing the menu leaves the game loop paused.
		/// </summary>
		bool pausedWhenStarted=false;

		/// <summary>
		/// Focus taken from the current player's stream in Show and put back on the Menu stream by
		/// Hide.
		/// </summary>
		GUISystem.Control oldFocus;
		GUISystem.Control menuFocusControl;

		public StartMenu(HedgeWizard main,  bool pausedWhenStarted)
		{
			this.main = main;
			this.pausedWhenStarted=pausedWhenStarted;
		}
		public StartMenu(HedgeWizard main, bool isSplash, bool pausedWhenStarted)
		{
			this.main = main;
			this.isSplash = isSplash;
			this.pausedWhenStarted=pausedWhenStarted;
		}

		/// <summary>
		/// Lays out a fixed 100x30 row with the button image on the left and the caption, with a
		/// leading space, to its right.
		/// </summary>
		private void addButtonButton(string buttonImageStr, string text, int x, int y, GUISystem.Control parent)
		{
			GUISystem.Control buttonContainer = new GUISystem.Control();
			buttonContainer.Parent = parent; 
			buttonContainer.Bounds = new Rectangle(x, y, 100, 30);
			buttonContainer.LayoutManager = new GUISystem.StackingLayoutManager(GUISystem.ContentLayout.MiddleLeft, GUISystem.StackLayoutManagerFlags.Horizontal, 0);

			GUISystem.ImageControl buttonImage = new GUISystem.ImageControl(buttonImageStr);
			buttonImage.Parent = buttonContainer;

			GUISystem.LabelControl buttonText = new GUISystem.LabelControl(" " + text);
			buttonText.TextLayout = GUISystem.ContentLayout.Fitted;
			buttonText.Parent = buttonContainer;
			buttonText.Font = GUISystem.RenderSystem.GetFontByName(HedgeWizard.ft_smallTextBold);
			buttonText.StandardColor = Color.White;
		}

		/// <summary>
		/// Rows are stacked 35 pixels apart, so level 3 sits at y 70. selectLevelButton indexes
		/// levelButtons by levelNum - 1, so levels must be added in order from 1. Rows whose name
		/// contains "Ending" keep the blank square. Other rows get a gray star if the level was
		/// skipped or is above highestLevel, and a gold star otherwise. Labels up to highestLevel +
		/// 2 are white, and later ones dark gray.
		/// </summary>
		private void addLevelButton(string buttonName, int levelNum, GUISystem.Control parent)
		{
			GUISystem.ColoredControl c = new GUISystem.ColoredControl();
			c.StandardColor = util.SetColorAlpha(Color.LightGray,0);
			c.Parent = parent;
			c.Size = new GUISystem.Size(levelList.Width-30, 25);
			c.Location = new Point(0, (levelNum - 1) * 35);

			int starExtraSpace = 0;
			GUISystem.ImageControl star = new GUISystem.ImageControl("smallBlankSquare");
			star.Parent = c;
			if (!buttonName.Contains("Ending"))
			{
				if (main.achievements.skippedLevels!=null && main.achievements.skippedLevels.Contains(levelNum) || levelNum>main.achievements.highestLevel)
				{
					star.Image = GUISystem.RenderSystem.GetRenderableHandle("menuGoldGray");
					starExtraSpace = 3;
				}
				else
				if (main.achievements.highestLevel>=levelNum)
				{
					star.Image = GUISystem.RenderSystem.GetRenderableHandle("menuGold");
					starExtraSpace = 3;
				}
			}

			GUISystem.LabelControl label = new GUISystem.LabelControl(buttonName);
			label.Parent = c;
			label.Font = GUISystem.RenderSystem.GetFontByName(HedgeWizard.ft_smallTextBold);
			if (main.achievements.highestLevel+2>=levelNum)
				label.StandardColor = Color.White;
			else
				label.StandardColor = new Color(90, 90, 90);

			// Centers the label and star as one group, with the star placed right of the label
			// after starExtraSpace pixels.
			int totalWidth = star.Width + starExtraSpace + label.Width;
			int totalHeight = star.Height > label.Height ? star.Height : label.Height;
			label.Location = new Point(util.round((c.Width - totalWidth) / 2), util.round((c.Height - totalHeight) / 2));
			star.Location = new Point(label.Location.X + label.Width + starExtraSpace, util.round((c.Height - label.Height) / 2));
			
			c.InvalidateLayout();
			levelButtons.Add(c);
		}

		List<GUISystem.ColoredControl> levelButtons = new List<GUISystem.ColoredControl>();
		/// <summary>
		/// One-based level number of the highlighted row, or -1 before the first selection.
		/// </summary>
		int selectedLevel = -1;

		ScrollingControl levelList;

		/// <summary>
		/// A target is valid when it has a row and is at most highestLevel + 2, so with
		/// highestLevel 4 levels 1 to 6 can be selected. Invalid targets are ignored for arrow keys
		/// but fall back to level 1 when called from Show. The old row goes transparent, the new
		/// one gets alpha 100, and the list scrolls it into view.
		/// </summary>
		void selectLevelButton(int newLevel, bool atLeastSelectSomething)
		{
			if (newLevel > levelButtons.Count || newLevel < 1 || newLevel > main.achievements.highestLevel+2)
				if (atLeastSelectSomething)
					newLevel = 1; // default to the first level
				else
					return; // do not change

			//get out old level's color
			if (selectedLevel != -1)
			{
				levelButtons[selectedLevel - 1].StandardColor = util.SetColorAlpha(Color.LightGray,0);
				levelButtons[selectedLevel - 1].HoverColor = util.SetColorAlpha(Color.LightGray,0);
			}

			//set new level's color
			levelButtons[newLevel - 1].StandardColor = util.SetColorAlpha(Color.LightGray,100);
			levelButtons[newLevel - 1].HoverColor = util.SetColorAlpha(Color.LightGray,100);
			levelButtons[newLevel - 1].Invalidate();
			selectedLevel = newLevel;

			levelList.ensureChildInView(levelButtons[newLevel-1], 15);
		}

		/// <summary>
		/// Offsets are added to the image's location within the image's parent, so they are
		/// measured from the diagram's top-left corner.
		/// </summary>
		GUISystem.LabelControl addControllerLabel(GUISystem.ImageControl image, string text, Point location)
		{
			GUISystem.LabelControl ret = new GUISystem.LabelControl(text, Color.White, HedgeWizard.ft_smallTextBold);
			ret.Parent = image.Parent;
			ret.Location = new Point(image.Location.X + location.X, image.Location.Y + location.Y);
			return ret;
		}

		private void addLabelsForController(GUISystem.ImageControl image)
		{
			addControllerLabel(image, "Go Back\nIn Time", new Point(30, 40));
			addControllerLabel(image, "Create\nWaypoint", new Point(15, 138));
			addControllerLabel(image, "Go Forward\nIn Time\\\nFast Forward", new Point(440, 34));
			addControllerLabel(image, "Remove\nWaypoint", new Point(450, 137));
			addControllerLabel(image, "Move\nPeasant", new Point(30, 290));
			addControllerLabel(image, "Move\nWand", new Point(474, 425));
			addControllerLabel(image, "Change\n Active\nPeasant", new Point(222, 477));
			addControllerLabel(image, "Show Menu", new Point(135, 223));
			addControllerLabel(image, "Pause\\Unpause", new Point(252, 195));
			addControllerLabel(image, "Cast Rain", new Point(366, 223));
			addControllerLabel(image, "Cast Wind", new Point(416, 265));
			addControllerLabel(image, "Cast Fire", new Point(442, 315));
			addControllerLabel(image, "Cast Earth", new Point(448, 360));
		}

		public void Show()
		{
			if (showingMenu != null)
				return;

			// Pauses the running tutorial phase, and Hide resumes it.
			if (HedgeWizard.staticMain.world!=null && HedgeWizard.staticMain.world.tutorial!=null)
				HedgeWizard.staticMain.world.tutorial.pausePhase();
			StandardColor = HedgeWizard.transparent;
			showingMenu = this;
			oldFocus=GUISystem.GUI.GetFocus(HedgeWizard.transPlayerIndexToFocusStream(HedgeWizard.staticMain.getCurrentPlayer()));
			{
				// A hidden control takes the Menu focus stream so menu key presses reach this
				// class. Key down and up are still passed to the game's universal handlers.
				menuFocusControl=new GUISystem.Control();
				menuFocusControl.Parent=GUISystem.GUI.TopLevelControl;
				menuFocusControl.KeyPress+=menuFocusControl_KeyPress;
				menuFocusControl.KeyDown += menuFocusControl_KeyDown;
				menuFocusControl.KeyUp += menuFocusControl_KeyUp;
				menuFocusControl.Text="MenuFocusControl";
				GUISystem.GUI.SetFocus(GUISystem.FocusStream.Menu, menuFocusControl);
			}

			this.Parent = GUISystem.GUI.TopLevelControl;
			this.Location = new Point(139, 82);

			GUISystem.ColoredControl innerMenuBox = new GUISystem.ColoredControl();
			innerMenuBox.Size = new GUISystem.Size(1000, 555);

			ModalPopUp.wrapInPrettyBox(this, innerMenuBox, ModalPopUp.prettyBoxType.Dark);

			GUISystem.ImageControl controllerImage = new GUISystem.ImageControl("controllerLayout");
			controllerImage.Parent = innerMenuBox;
			controllerImage.Location = new Point(5, 5);
			addLabelsForController(controllerImage);

			GUISystem.ImageControl divider = new GUISystem.ImageControl ("divider-vert");
			divider.Parent = innerMenuBox;
			divider.Location = new Point (595, 64);

			GUISystem.LabelControl labelControls = new GUISystem.LabelControl("Game Controls", Color.White, HedgeWizard.ft_largeText);
			labelControls.Parent = innerMenuBox;
			labelControls.Location = new Point((divider.Location.X - labelControls.Width) / 2, 10);

			levelList = new ScrollingControl();
			levelList.Size = new GUISystem.Size(350, 470);
			levelList.Parent = innerMenuBox;
			levelList.Location = new Point(613, 28);

			
			// Adds rows for consecutive existing levels, stopping at the first gap or at the level
			// titled "Secret Level!", which is left out of the list.
			for (int levelElement = 1; LevelLoader.levelExists( levelElement); levelElement++)
			{
				string title=LevelLoader.getLevelTitle(levelElement);
				if (title == "Secret Level!")
					break;
				addLevelButton(title, levelElement, levelList);
			}
			// Highlights the current level, or level 1 if the current level cannot be selected.
			selectLevelButton(HedgeWizard.staticMain.currentLevel, true);

			addButtonButton("ControllerA", "Start level", 623, 520, innerMenuBox);

			// The splash-screen menu shows no Quit hint, and the Y handler ignores it there.
			if (!isSplash)
			addButtonButton("ControllerY", "Quit", 783, 520, innerMenuBox);

			addButtonButton("ControllerB", "Cancel", 883, 520, innerMenuBox);


		}

		void menuFocusControl_KeyUp (GUISystem.Control arg1, GUISystem.KeyEvent arg2)
		{
			main.universalKeyUp(arg1, arg2);
		}

		void menuFocusControl_KeyDown (GUISystem.Control arg1, GUISystem.KeyEvent arg2)
		{
			main.universalKeyDown(arg1, arg2);
		}

		void menuFocusControl_KeyPress(GUISystem.Control sender, GUISystem.KeyPressEvent e)
		{
			// Input the game does not allow on this stream is dropped before any key is handled.
			if (!main.isAllowedInput(e.FocusStream, e.Key))
				return;
			
			if (Input.isKey(e.Key, GUISystem.GuiKeys.A_Def))
			{
				Hide();
				// Resumes the game loop only if it was running when the menu opened and the splash
				// screen is not active.
				if (!pausedWhenStarted && !main.inSplashScreen)
					main.loop.unpause(false);
			}
			if (Input.isKey(e.Key, GUISystem.GuiKeys.B_Def))
			{
				// Cancel on the splash screen also clears the current player.
				if (main.inSplashScreen)
					main.clearCurrentPlayer();
				Hide();
			}
			if (Input.isKey(e.Key, GUISystem.GuiKeys.Y_Def))
			{
				if (!isSplash)
				{
					Hide();
					main.returnToSplashScreen();
				}
			}
			// Restarts the current level, not the selected one, and does nothing on the splash
			// menu.
			if (Input.isKey(e.Key, GUISystem.GuiKeys.X_Def))
			{
				if (!isSplash)
				{
					Hide();
					main.initNewGame(main.currentLevel, null, HedgeWizard.newGameType.restartLevel);
				}
			}
			if (Input.isKey(e.Key, GUISystem.GuiKeys.Right) || Input.isKey(e.Key, GUISystem.GuiKeys.D_Def))
			{
				selectLevelButton(selectedLevel + 1, false);
			}
			if (Input.isKey(e.Key, GUISystem.GuiKeys.Left) || Input.isKey(e.Key, GUISystem.GuiKeys.S_Def))
			{
				selectLevelButton(selectedLevel - 1, false);
			}
			if (Input.isKey(e.Key, GUISystem.GuiKeys.Back))
			{
				Hide();
				// Starting the highest selectable level, highestLevel + 2, records the level
				// before it as skipped, so the list later shows that level with the gray star.
				if (selectedLevel == main.achievements.highestLevel+2)
					main.achievements.recordLevelSkip(selectedLevel-1);
				main.initNewGame(selectedLevel, null,HedgeWizard.newGameType.freshStart);
			}
		}

		/// <summary>
		/// Detaches the menu and the focus control and restores focus. menuFocusControl is only set
		/// in Show, so Hide needs a prior Show.
		/// </summary>
		public void Hide()
		{
			this.Parent = null;
			showingMenu = null;
			GUISystem.GUI.SetFocus(GUISystem.FocusStream.Menu, oldFocus);
			menuFocusControl.Parent = null;
			if (HedgeWizard.staticMain.world!=null && HedgeWizard.staticMain.world.tutorial!=null)
				HedgeWizard.staticMain.world.tutorial.unpausePhase();
		}
	}
}
