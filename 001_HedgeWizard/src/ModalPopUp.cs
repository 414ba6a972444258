using System.Collections.Generic;
using System.Linq;
using GUISystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace HedgeWizard {
  /// <summary>
  /// Layout is this → full-screen background → dialog → innerControl. hide finds the dialog as the
  /// first child of the first child, so background must stay the first child added to this, and
  /// dialog the first child of background.
  /// </summary>
  public class ModalPopUp : Control {
    // The Control class actually extends into two pieces, the inner piece refers to the central content area,
    // the enclosing box is the outer piece

    private static ControlProperty md_buttonText = ControlProperties.RegisterProperty("md_buttonText");

    public string title;
    public string message;
    public Color overlayColor = new Color(255, 000, 000, 000);

    // A popup can steal focus so that the game is impacted by input to the modal popup.
    // This is usually needed but can sometimes be not wanted. For instance during the pause screen we
    // want the tile editor popup to steal focus, but when we un pause and we still have on screen a pop up
    // talking about tiles not placed properly, we don't want the popup to steal focus
    public bool stealFocus = true;
    // For a dialog that will pass through key presses, usually when this is set you pass in dialogControl instead
    // of the buttons list and closeHandler, so that way you can do more complicated buttons and popups
    public bool passThroughKeys;
    public Control dialogControl;

    private bool showing;
    public LabelControl titleSprite;

    public enum prettyBoxType { None, 
      Light,
      Dark
    }

    public delegate bool buttonClickHandlerFn(string button);
    public delegate void closeHandlerFn();
    public delegate bool keyPressHandlerFn(KeyPressEvent key);
    public List<string> buttons;
    public buttonClickHandlerFn buttonHandler;
    public closeHandlerFn closeHandler;
    public keyPressHandlerFn keyPressHandler;

    /* The dialogColor gives the window its tint only when prettyBox is set to the None boxtype */
    public prettyBoxType prettyBox = prettyBoxType.Light;
    public Color dialogColor = new Color(255, 000, 000, 000);

    /// <summary>
    /// Passes null buttons, so no button row is built.
    /// </summary>
    public ModalPopUp(string title, string message, closeHandlerFn closeHandler) {
      initCore(title, message, null, closeHandler);
    }
    public ModalPopUp(string title, string message, string button, closeHandlerFn closeHandler) {
      init(title, message, button, closeHandler);
    }
    public ModalPopUp(string title, string message, List<string> buttons, closeHandlerFn closeHandler) {
      initCore(title, message, buttons, closeHandler);
    }
    /// <summary>
    /// With dialogControl set, Show ignores message and buttons and lays out this control instead.
    /// </summary>
    public ModalPopUp(Control dialogControl, closeHandlerFn closeHandler, string title) {
      this.dialogControl = dialogControl;
      this.closeHandler = closeHandler;
      this.title = title;
    }

    public void init(string title, string message, string button, closeHandlerFn closeHandler) {
      List<string> buttons = new List<string>(); buttons.Add(button);
      initCore(title, message, buttons, closeHandler);
    }
    public void initCore(string title, string message, List<string> buttons, closeHandlerFn closeHandler) {
      this.title = title;
      this.message = message;
      this.buttons = buttons;
      this.closeHandler = closeHandler;
      this.dialogControl = null;
    }

    /* The parent of a dialog should usually be the Hud for dialogs that change the state of the game or the entire
     * TopLevelControl for dialogs regarding an options where there isn't a game running.
     * 
     * dialogWidth is the internal width of the dialog. So, if your region of text within the dialog is wider than this
     * then it won't fit in dialog (it will just overflow) so just try to make always create it slightly bigger than 
     * you need.
     * 
     * To figure out what the width will be, you can use the RenderSystem.GetStringWidth method to get the length you
     * will need
     * */
    public void Show(Control parent, int dialogWidth) {
      // A location of (-1, -1) centres the dialog on both axes.
      Point dialogLoc = new Point(-1, -1);
      Show(parent, dialogWidth, 0, dialogLoc);
    }

    public void Show(Control parent, int dialogWidth, int heightOffset, Point dialogLoc) {
      Show(parent, dialogWidth, heightOffset, dialogLoc, false);
    }

    public void Show(Control parent, int dialogWidth, int heightOffset, Point dialogLoc, bool animateFromTop) {
      showing = true; // required for the closeHandler to do its work
      this.Parent = parent;
      // Spans the whole top-level control so the overlay background covers the screen.
      this.Bounds = new Rectangle(0, 0, GUI.TopLevelControl.Bounds.Width, GUI.TopLevelControl.Bounds.Height);

      int borderSpacing = 2;

      // the background is used to make the only thing you can see be the modal popup
      ColoredControl background = new ColoredControl();
      background.Parent = this;
      background.StandardColor = this.overlayColor;
      background.HoverColor = background.StandardColor;
      background.MouseTransparent = true;
      background.Bounds = this.Bounds;

      // the dialog is the container for the border and for the inner ColoredControl
      Control dialog = new Control();
      dialog.Parent = background;

      // this innerControl will contain the actual contents of the dialog, leaving the surrounding 
      // border control for making the the look of the dialog better
      ColoredControl innerControl = new ColoredControl();
      innerControl.StandardColor = Color.Transparent; // give it a color so that it creates the framebuffer
      innerControl.Parent = dialog;


      // This integer variable is used to easily move down the dialog as we add more stuff
      int heightSoFar = 0;

      // Stuff to be shown in the middle section of the Modal popup. Only give dialog a color if the title or 
      // message is set (might want a modal dialog that only contains other controls)
      if (dialogControl == null) {
        titleSprite = new LabelControl();
        titleSprite.Parent = innerControl;
        titleSprite.Font = RenderSystem.GetFontByName(HedgeWizard.ft_hugeText);
        titleSprite.StandardColor = Color.White;
        titleSprite.Text = title;

        LabelControl messageSprite = new LabelControl();
        messageSprite.Parent = innerControl;
        messageSprite.Font = RenderSystem.GetFontByName(HedgeWizard.ft_mediumBold);
        messageSprite.StandardColor = Color.White;
        messageSprite.Text = message;

        // -1 sizes the dialog to the wider of title and message. For example, a 200-wide title and
        // a 340-wide message give a width of 340, and the title sits at x = 70.
        if (dialogWidth == -1) {
          if (titleSprite.Width > messageSprite.Width) {
            dialogWidth = titleSprite.Width;
          } else {
            dialogWidth = messageSprite.Width;
          }
        }

        titleSprite.Location = new Point((dialogWidth - titleSprite.Width) / 2, heightOffset + borderSpacing);
        messageSprite.Location = new Point((dialogWidth - messageSprite.Width) / 2, titleSprite.Location.Y + titleSprite.Height);
        heightSoFar = messageSprite.Location.Y + messageSprite.Bounds.Height + borderSpacing;

        if (buttons != null) {
          Control buttonsControl = new Control();
          TableLM tableLM = new TableLM(buttonsControl, 35, 5);
          tableLM.paddingExternalY = borderSpacing;
          buttonsControl.Parent = innerControl;
          foreach (string buttonText in buttons) {
            AutoSizedButton button = new AutoSizedButton();
            tableLM.addToEndOfRow(new TableLM.CellRecord(button, 0, 0));
            button.CreateFromText(buttonText, RenderSystem.GetFontByName(HedgeWizard.ft_smallTextBold), Color.White, buttonClicked);
            button.SetProperty(md_buttonText, buttonText);
            button.HoverColor = Color.Blue;
          }

          tableLM.PerformLayout(buttonsControl);

          // increase the height of the dialog
          buttonsControl.Location = new Point((dialogWidth - buttonsControl.Width) / 2, heightSoFar);
          heightSoFar = buttonsControl.Location.Y + buttonsControl.Height + borderSpacing;
        }
      } else {
        dialogControl.Parent = innerControl;
        // The width only grows: a requested width narrower than dialogControl, including -1, is
        // widened to fit it.
        if (dialogWidth < dialogControl.Width) {
          dialogWidth = dialogControl.Width;
        }
        heightSoFar = dialogControl.Height + heightOffset;
        dialogControl.Location = new Point((dialogWidth - dialogControl.Width) / 2, heightOffset);
      }

      // Saves whoever holds focus before focus moves to focusControl below; hide pops this entry
      // and restores it. With no current player, the All stream is read.
      if (stealFocus) {
        FocusStream setFocusTo;
        if (!HedgeWizard.staticMain.isCurrentPlayerSet()) {
          setFocusTo = FocusStream.All;
        } else {
          setFocusTo = HedgeWizard.transPlayerIndexToFocusStream(HedgeWizard.staticMain.getCurrentPlayer());
        }
        focusStack.Add(GUI.GetFocus(setFocusTo));
      }

      innerControl.Size = new Size(dialogWidth, heightSoFar);

      Size dialogSize;
      if (this.prettyBox != prettyBoxType.None) {
        // requires innerControl to have the proper size
        dialogSize = wrapInPrettyBox(dialog, innerControl, this.prettyBox);
      } else {
        dialogSize = new Size(dialogWidth, heightSoFar);

        innerControl.StandardColor = this.dialogColor; // give dialog a color so that it shows up
        innerControl.HoverColor = innerControl.StandardColor;

        // we want to make the dialog as tight as possible around innerControl
        dialog.Size = new Size(dialogWidth, heightSoFar);
      }

      // Each axis is centred independently. For example, a 1280-wide screen and a 332-wide dialog
      // give x = 474.
      if (dialogLoc.X == -1) {
        dialogLoc.X = util.round((GUI.TopLevelControl.Width - dialogSize.Width) / 2);
      }
      if (dialogLoc.Y == -1) {
        dialogLoc.Y = util.round((GUI.TopLevelControl.Height - dialogSize.Height) / 2);
      }

      if (animateFromTop) {
        int realYLoc = dialogLoc.Y;
        // Starts fully above the screen at -height and flies down over 350 ms. It also runs while
        // the game is paused, so the popup can appear on the pause screen.
        dialog.Location = new Point(dialogLoc.X, -1 * dialogSize.Height);
        FlyToAnimation anim = new FlyToAnimation(dialog, 350, FlyToAnimation.TimeMeasure.Time, new Point(dialogLoc.X, realYLoc), false);
        anim.runDuringGamePause = true;
        HedgeWizard.staticMain.getAniman().addAnimation(anim);
      } else {
        dialog.Location = new Point(dialogLoc.X, dialogLoc.Y);
      }

      if (stealFocus) {
        Control focusControl = new Control();
        focusControl.Parent = this;
        focusControl.KeyDown += focusControl_KeyDown;
        focusControl.KeyUp += focusControl_KeyUp;
        focusControl.KeyPress += focusControl_KeyPress;
        focusControl.Text = "DialogFocusControl-" + title;
        GUI.SetFocus(FocusStream.GameDialogFocus, focusControl);
      }
    }

    /// <summary>
    /// The top-left corner glyph's size sets the border thickness on every side. For example, a
    /// 300x100 inner area with a 16x16 corner gives a 332x132 outer box. Dark appends "-Dark" to
    /// every glyph name.
    /// </summary>
    public static Size wrapInPrettyBox(Control outerControl, ColoredControl innerControl, prettyBoxType boxType) {
      if (innerControl.Parent != outerControl) {
        innerControl.Parent = outerControl;
      }

      string colorStr = "";
      if (boxType == prettyBoxType.Light) {
        innerControl.StandardColor = new Color(48, 48, 48, 168);
        innerControl.HoverColor = innerControl.StandardColor;
      }
      else if (boxType == prettyBoxType.Dark) {
        colorStr = "-Dark";
        innerControl.StandardColor = new Color(8, 8, 8, 230);
        innerControl.HoverColor = innerControl.StandardColor;
      }

      GlyphInfo size;
      RenderSystem.GetGlyphInfo("popupCornerTopLeft"+colorStr, out size);
      innerControl.Location = new Point(size.Width, size.Height);
      outerControl.Size = new Size(innerControl.Width + 2 * size.Width, innerControl.Height + 2 * size.Height);

      createBorderControl("popupCornerTopLeft" + colorStr, outerControl, 0, 0);
      createBorderControl("popupCornerTopRight" + colorStr, outerControl, size.Width + innerControl.Width, 0);
      createBorderControl("popupCornerBottomLeft" + colorStr, outerControl, 0, size.Height + innerControl.Height);
      createBorderControl("popupCornerBottomRight" + colorStr, outerControl, size.Width + innerControl.Width, size.Height + innerControl.Height);

      createBorderControl("popupBorderLeft" + colorStr, outerControl, 0, size.Height, size.Width, innerControl.Height);
      createBorderControl("popupBorderTop" + colorStr, outerControl, size.Width, 0, innerControl.Width, size.Height);
      createBorderControl("popupBorderRight" + colorStr, outerControl, size.Width + innerControl.Width, size.Height, size.Width, innerControl.Height);
      createBorderControl("popupBorderBottom" + colorStr, outerControl, size.Width, size.Height + innerControl.Height, innerControl.Width, size.Height);

      return new Size(outerControl.Width, outerControl.Height);
    }

    /// <summary>
    /// A width or height of -1 means the image keeps its own size; scaling is applied only when
    /// either one is given.
    /// </summary>
    private static void createBorderControl(string name, Control parent, int x, int y, int width = -1, int height = -1) {
      ImageControl control = new ImageControl(name);
      control.Parent = parent;
      control.Location = new Point(x, y);

      if (width != -1 || height != -1) {
        control.setScaledSize(width, height);
      }
    }

    /// <summary>
    /// Input is ignored after hide. Universal key handling always runs first; passThroughKeys also
    /// forwards the key to the control saved when this popup took focus.
    /// </summary>
    private void focusControl_KeyUp(Control arg1, KeyEvent arg2) {
      if (!showing) return;
      HedgeWizard.staticMain.universalKeyUp(arg1, arg2);
      if (passThroughKeys) {
        focusStack[focusStack.Count - 1].InvokeKeyUp(arg2);
      }
    }

    private void focusControl_KeyDown(Control arg1, KeyEvent arg2) {
      if (!showing) return;
      HedgeWizard.staticMain.universalKeyDown(arg1, arg2);
      if (passThroughKeys) {
        focusStack[focusStack.Count - 1].InvokeKeyDown(arg2);
      }
    }
    /// <summary>
    /// The key is dropped early if it is not allowed for its stream. A keyPressHandler that returns
    /// true consumes it; otherwise it passes through when passThroughKeys is set.
    /// </summary>
    private void focusControl_KeyPress(Control arg1, KeyPressEvent arg2) {
      if (!showing) return;
      if (!HedgeWizard.staticMain.isAllowedInput(arg2.FocusStream, arg2.Key)) return;
      if (!HedgeWizard.staticMain.allowKeyPress(arg2.Key)) return;
      if (keyPressHandler != null) {
        if (keyPressHandler(arg2)) {
          // the action occured from the keypress
        } else {
          if (passThroughKeys) {
            focusStack[focusStack.Count - 1].InvokeKeyPress(arg2);
          }
        }
      } else {
        if (passThroughKeys) {
          focusStack[focusStack.Count - 1].InvokeKeyPress(arg2);
        }
      }
    }

    /// <summary>
    /// closeHandler runs on every call, even when the popup was not showing. The overlay is removed
    /// at once, but the dialog is moved under the hud so it can finish flying off the top.
    /// </summary>
    public void hide() {
      // its possible that the game is paused, but you want to be able to use the modalpopup, so in that case
      // even though we are adding a control to the focusstack, we don't want to remove the paused control, thus we
      // switch to the extra sacred focus stream over the game's focus stream
      if (showing) {
        if (stealFocus) {
          // The stack is shared by all popups, so nested popups must hide in reverse order for
          // each to restore the right control.
          Control topControl = focusStack[focusStack.Count - 1];
          focusStack.RemoveAt(focusStack.Count - 1);
          GUI.SetFocus(FocusStream.GameDialogFocus, topControl); // reset the focus to it's original state
        }

        Control dialog = this.ChildControls[0].ChildControls[0];
        dialog.Parent = HedgeWizard.staticMain.hud;
        FlyToAnimation anim = new FlyToAnimation(dialog, 350, FlyToAnimation.TimeMeasure.Time, new Point(dialog.Location.X, -1 * dialog.Height), true);
        anim.runDuringGamePause = true;
        HedgeWizard.staticMain.getAniman().addAnimation(anim);
        
      }

      this.Parent = null;
      showing = false;
      if (closeHandler != null) {
        closeHandler();
      }
    }

    /// <summary>
    /// Only a handler that returns true closes the popup; with no buttonHandler, clicks do nothing.
    /// </summary>
    private void buttonClicked(Control button) {
      if (buttonHandler != null) {
        if (buttonHandler(button.GetProperty<string>(md_buttonText))) {
          hide();
        }
      }
    }

    /// <summary>
    /// Static, so it holds one entry per open popup that steals focus, across every instance.
    /// </summary>
    static List<Control> focusStack = new List<Control>();
  }
}
