using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GUISystem
{
    /// <summary>
    /// The GUI manager: owns the top level controls, routes keys to the focused control of each focus stream,
    /// drives the mouse and capture, and renders. A Game calls Initialize once the RenderSystem asset is loaded,
    /// then Update and Render each frame.
    /// </summary>
    public static class GUI
    {
        /// <summary>
        /// Slot numbers are bit positions in FocusStream: bits 0-4 are the device streams, bit 5
        /// Menu and bit 6 GameDialogFocus.
        /// </summary>
        const int DeviceSlots = 5;          // Keyboard, GamePad1..4
        const int MenuSlot = 5;             // FocusStream.Menu
        const int GameDialogSlot = 6;       // FocusStream.GameDialogFocus
        const int CaretBlinkFrames = 30;
        const int FramesToFirstCaptureRepeat = 30;
        const int FramesPerCaptureRepeat = 6;

        static TopLevelControl s_topLevelControl;
        static TopLevelControl[] s_secondaryControls = new TopLevelControl[0];
        static bool[] s_secondaryRenderStatus = new bool[0];
        /// <summary>
        /// Indexed by slot, 0 to 6. s_caretVisible covers only the device slots.
        /// </summary>
        static Control[] s_focus = new Control[GameDialogSlot + 1];
        static bool[] s_caretVisible = new bool[DeviceSlots];
        static Control s_capture;
        static ButtonState s_lastLButton = ButtonState.Released, s_lastRButton = ButtonState.Released;
        static int s_captureFrames;

        #region Setup, update and render

        /// <summary>
        /// Creates the main top level control and one secondary top level control, rendering into a texture, per size given.
        /// </summary>
        public static void Initialize(int width, int height, Size[] secondarySizes)
        {
            // Render level 0 is the main control. Secondary i gets level i+1, which SwitchTarget
            // maps back to s_secondaryControls[level - 1].
            s_topLevelControl = new TopLevelControl(width, height, 0);
            s_secondaryControls = new TopLevelControl[secondarySizes.Length];
            s_secondaryRenderStatus = new bool[secondarySizes.Length];
            for (int i = 0; i < secondarySizes.Length; i++)
            {
                s_secondaryControls[i] = new TopLevelControl(secondarySizes[i].Width, secondarySizes[i].Height, i + 1);
                s_secondaryRenderStatus[i] = true;
            }
        }

        /// <summary>
        /// Processes this frame's keys and mouse.
        /// </summary>
        public static void Update()
        {
            KeyInputProcessor.ProcessKeysThisFrame();

            var mouse = Mouse.GetState();
            PresentationParameters pp = RenderSystem.GraphicsDevice.PresentationParameters;
            Size virtualSize = RenderSystem.ViewportVirtualSize;
            // Scales back-buffer pixels to virtual units, multiplying before dividing: x 300 on a
            // 1280-wide buffer with a 640-wide virtual size gives 150. Math.Max keeps a zero-size
            // buffer from dividing by zero.
            MouseLocation = new Point(mouse.X * virtualSize.Width / Math.Max(1, pp.BackBufferWidth),
                mouse.Y * virtualSize.Height / Math.Max(1, pp.BackBufferHeight));
            // The edges compare against last frame's buttons, so these must run before
            // s_lastLButton and s_lastRButton are overwritten.
            PerformingMouseLButtonDown = mouse.LeftButton == ButtonState.Pressed && s_lastLButton == ButtonState.Released;
            PerformingMouseLButtonUp = mouse.LeftButton == ButtonState.Released && s_lastLButton == ButtonState.Pressed;
            PerformingMouseRButtonDown = mouse.RightButton == ButtonState.Pressed && s_lastRButton == ButtonState.Released;
            PerformingMouseRButtonUp = mouse.RightButton == ButtonState.Released && s_lastRButton == ButtonState.Pressed;
            s_lastLButton = mouse.LeftButton;
            s_lastRButton = mouse.RightButton;
            // ProcessMouse reads s_lastLButton and s_lastRButton, which by now hold this frame's
            // state.
            ProcessMouse();
        }

        /// <summary>
        /// Sends the mouse state of this frame to the capturing control, or else down the main control tree.
        /// </summary>
        internal static void ProcessMouse()
        {
            // Counts the frames in which a control holds capture and a button is down. Any other
            // frame resets the count to 0.
            s_captureFrames = (s_capture != null && (s_lastLButton == ButtonState.Pressed || s_lastRButton == ButtonState.Pressed)) ? s_captureFrames + 1 : 0;
            // True on frames 36, 42, 48 and so on: the first after 30 frames, then every 6.
            CaptureRepeatFrame = s_captureFrames > FramesToFirstCaptureRepeat && (s_captureFrames - FramesToFirstCaptureRepeat) % FramesPerCaptureRepeat == 0;

            bool fMayProcessAsContained = true;
            if (s_capture != null)
                s_capture.ProcessMouseStateThisObject(MouseLocation, true, false, ref fMayProcessAsContained);
            else
                s_topLevelControl.ProcessMouseState(MouseLocation, false, ref fMayProcessAsContained);
        }

        /// <summary>
        /// Renders the secondary top level controls whose render status is on, then the main one.
        /// </summary>
        public static void Render()
        {
            // The secondary targets render first and the main control renders last.
            for (int i = 0; i < s_secondaryControls.Length; i++)
            {
                if (s_secondaryRenderStatus[i])
                    s_secondaryControls[i].Render();
            }
            s_topLevelControl.Render();
        }

        internal static void SwitchTarget(int renderLevel)
        {
            if (renderLevel == 0)
            {
                RenderSystem.GraphicsDevice.SetRenderTarget(null);
                RenderSystem.GraphicsDevice.Clear(Color.Black);
            }
            else
            {
                RenderSystem.GraphicsDevice.SetRenderTarget(s_secondaryControls[renderLevel - 1].m_target);
                // Secondary textures are cleared to transparent, the back buffer to black.
                RenderSystem.GraphicsDevice.Clear(Color.Transparent);
            }
        }

        #endregion

        #region Top level controls

        /// <value>The control of the whole screen.</value>
        public static TopLevelControl TopLevelControl
        {
            get { return s_topLevelControl; }
        }

        public static TopLevelControl GetSecondaryTopLevelControl(int buffer)
        {
            return s_secondaryControls[buffer];
        }

        /// <summary>
        /// Turns rendering of a secondary top level control on or off; while off, its texture keeps what it last held.
        /// </summary>
        public static void SetSecondaryTopLevelControlRenderStatus(int buffer, bool render)
        {
            s_secondaryRenderStatus[buffer] = render;
        }

        #endregion

        #region Focus and keys

        /// <summary>
        /// Gives the focus of every stream in 'stream' to c. The Menu and GameDialogFocus layers take keys ahead of
        /// the device streams (Menu first); a layer given back the control that the streams beneath it hold is empty again.
        /// </summary>
        public static void SetFocus(FocusStream stream, Control c)
        {
            for (int slot = 0; slot < s_focus.Length; slot++)
            {
                if (((int)stream & (1 << slot)) != 0)
                    SetSlotFocus(slot, c);
            }
        }

        /// <summary>
        /// The control that receives the keys of the (first) stream in 'stream'.
        /// </summary>
        public static Control GetFocus(FocusStream stream)
        {
            int slot = 0;
            // Takes the lowest set bit. The loop never tests the last slot, so a stream with no
            // bit in slots 0-5 lands on GameDialogSlot.
            while (slot < s_focus.Length - 1 && ((int)stream & (1 << slot)) == 0)
                slot++;
            // Menu and GameDialogFocus return their own slot with no fallback.
            if (slot >= DeviceSlots)
                return s_focus[slot];
            // A device stream yields to the Menu layer first, then GameDialogFocus, then its own
            // control.
            return s_focus[MenuSlot] ?? s_focus[GameDialogSlot] ?? s_focus[slot];
        }

        /// <summary>
        /// Removes the control from every focus stream not in 'streams' (null: from all of them).
        /// </summary>
        internal static void ChangeFocusStreamsOfControl(Control c, FocusStream? streams)
        {
            for (int slot = 0; slot < s_focus.Length; slot++)
            {
                if (s_focus[slot] == c && (streams == null || ((int)streams.Value & (1 << slot)) == 0))
                    SetSlotFocus(slot, null);
            }
        }

        static void SetSlotFocus(int slot, Control c)
        {
            // A layer holds a control only if it differs from the one beneath. Otherwise the layer
            // is emptied, and GetFocus falls through to that same control.
            if (slot >= DeviceSlots && c != null && IsFocusedBeneath(slot, c))
                c = null;
            Control old = s_focus[slot];
            if (old == c)
                return;
            // Stored before the callbacks, so GetFocus already returns the new control inside
            // OnLoseFocus and OnGainFocus. The old control is told first.
            s_focus[slot] = c;
            if (old != null)
                old.OnLoseFocus();
            if (c != null)
                c.OnGainFocus();
        }

        static bool IsFocusedBeneath(int layerSlot, Control c)
        {
            // With a game dialog open, the Menu layer checks only that dialog; otherwise it checks
            // device slots 0-4.
            if (layerSlot == MenuSlot && s_focus[GameDialogSlot] != null)
                return s_focus[GameDialogSlot] == c;
            return Array.IndexOf(s_focus, c, 0, DeviceSlots) >= 0;
        }

        internal static void SendKeyDownEvent(KeyEvent e)
        {
            Control c = GetFocus(e.FocusStream);
            if (c != null)
                c.OnKeyDown(e);
        }

        internal static void SendKeyUpEvent(KeyEvent e)
        {
            Control c = GetFocus(e.FocusStream);
            if (c != null)
                c.OnKeyUp(e);
        }

        internal static void SendKeyPressEvent(KeyPressEvent e)
        {
            Control c = GetFocus(e.FocusStream);
            if (c != null)
                c.OnKeyPress(e);
        }

        /// <summary>
        /// Blinks the caret of a device stream, telling its focused control when it turns on or off.
        /// </summary>
        internal static void SendCaretVisible(int playerIndex)
        {
            // Toggles on frames 0, 30, 60 and so on of the repeat counter, so each phase lasts 30
            // frames.
            if (KeyInputProcessor.caretRepeatFrame[playerIndex] % CaretBlinkFrames != 0)
                return;
            s_caretVisible[playerIndex] = !s_caretVisible[playerIndex];
            Control c = GetFocus(KeyInputProcessor.TranslateiPlayerIndexToStream(playerIndex));
            if (c != null)
                c.OnCaretVisibleChange();
        }

        /// <summary>
        /// Whether a caret in c shows now: c has the focus of a stream whose caret is in its visible phase.
        /// </summary>
        public static bool GetCaretVisible(Control c)
        {
            for (int i = 0; i < DeviceSlots; i++)
            {
                // Focus is resolved through the layers, so a Menu or dialog control shows the
                // caret of every device stream while it holds the layer.
                if (s_caretVisible[i] && GetFocus(KeyInputProcessor.TranslateiPlayerIndexToStream(i)) == c)
                    return true;
            }
            return false;
        }

        #endregion

        #region Mouse

        /// <value>The control that receives all mouse input, whatever the mouse is over.</value>
        public static Control Capture
        {
            get { return s_capture; }
            set
            {
                if (s_capture == value)
                    return;
                Control old = s_capture;
                // Same order as focus: the new value is stored before OnLoseCapture and
                // OnGainCapture run.
                s_capture = value;
                if (old != null)
                    old.OnLoseCapture();
                if (value != null)
                    value.OnGainCapture();
            }
        }

        /// <value>The mouse position in virtual coordinates this frame.</value>
        public static Point MouseLocation { get; internal set; }

        internal static bool PerformingMouseLButtonDown { get; set; }
        internal static bool PerformingMouseRButtonDown { get; set; }
        internal static bool PerformingMouseLButtonUp { get; set; }
        internal static bool PerformingMouseRButtonUp { get; set; }
        internal static bool CaptureRepeatFrame { get; set; }

        #endregion
    }
}
