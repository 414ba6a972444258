/*
 * Turns each frame's keyboard and gamepad state into GUI key events. There are five input slots:
 * slot 0 is the keyboard and slots 1–4 are gamepads One to Four. ProcessKeysThisFrame rotates a
 * shared list index and polls every slot through GetKeysUpDown. That method reads the held keys,
 * compares them with the previous frame's held keys to find releases and new presses, and works
 * out modifiers. GenerateKeyEvents then sends up, down and press events, auto-repeat presses and a
 * caret update. Per-slot state lives in static arrays between calls, so each call of
 * ProcessKeysThisFrame counts as one frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace GUISystem
{
    /// <summary>
    /// This class is used internally to provide some translation between the XNA keyboard/pad inputs to our internal 
    ///        representation of inputs -- especially from the XNA pad to our set of inputs.
    /// </summary>
    internal class KeyInputProcessor
    {
        /// <summary>
        /// Returned for a disconnected pad, so no array is filled or allocated for it.
        /// </summary>
        static GuiKeys[] EmptyKeys = new GuiKeys[] { };
        /// <summary>
        /// One buffer shared by every poll and overwritten on each call. 300 covers the worst case:
        /// 1 connected marker + 254 key codes + 25 pad buttons = 280.
        /// </summary>
        static GuiKeys[] FillArray = new GuiKeys[300];

        /// <summary>
        /// Lock states per slot, carried from one frame to the next by GetKeysUpDown.
        /// </summary>
        static bool[] s_numLockStates = new bool[5];
        static bool[] s_capsLockStates = new bool[5];
        internal static GamePadState[] GlobalGamePadStates = new GamePadState[5];
        internal static KeyboardState[] GlobalKeyboardStates = new KeyboardState[5];
        /// <summary>
        /// Three lists per slot, 5 × 3 = 15. Slot s uses entries s*3 to s*3+2, and
        /// globalArrayAdjustor rotates which of them holds the previous, current and newly pressed
        /// keys.
        /// </summary>
        internal static List<GuiKeys>[] GlobalKeysDown = new List<GuiKeys>[] { 
            new List<GuiKeys>(), new List<GuiKeys>(), new List<GuiKeys>(),
            new List<GuiKeys>(), new List<GuiKeys>(), new List<GuiKeys>(),
            new List<GuiKeys>(), new List<GuiKeys>(), new List<GuiKeys>(),
            new List<GuiKeys>(), new List<GuiKeys>(), new List<GuiKeys>(),
            new List<GuiKeys>(), new List<GuiKeys>(), new List<GuiKeys>()};

        /// <summary>
        /// The key that auto-repeat resends for each slot; None means nothing repeats.
        /// </summary>
        static GuiKeys[] mostRecentlyPressedKey = new GuiKeys[5];
        internal static int[] caretRepeatFrame = new int[5];
        internal static int[] keyRepeatFrame = new int[5];
        /// <summary>
        /// Repeat timing is traced from the frame of an up or down event, where keyRepeatFrame is
        /// reset to 0. Each later call adds 1, and a repeat fires when the counter is above 30 and
        /// (counter − 30) is a multiple of 6. The first repeat therefore comes at 36, then 42, 48,
        /// and so on.
        /// </summary>
        internal const int framesToFirstRepeat = 30;
        internal const int framesPerRepeat = 6;
        /// <summary>
        /// Cycles 0, 1, 2; it is advanced once at the start of ProcessKeysThisFrame.
        /// </summary>
        internal static int globalArrayAdjustor = 0;

        /// <summary>
        /// Slot 0 is the keyboard stream and slots 1–4 are the pad streams; any other value throws.
        /// </summary>
        internal static FocusStream TranslateiPlayerIndexToStream(int iPlayerIndex)
        {
            switch(iPlayerIndex)
            {
                case 0: return FocusStream.Keyboard;
                case 1: return FocusStream.GamePad1;
                case 2: return FocusStream.GamePad2;
                case 3: return FocusStream.GamePad3;
                case 4: return FocusStream.GamePad4;
            }
            throw new Exception();
        }

        /// <summary>
        /// Null means the keyboard, slot 0; PlayerIndex One to Four map to slots 1 to 4.
        /// </summary>
        internal static int TranslatePlayerIndex(PlayerIndex? playerIndex)
        {
            int iPlayerIndex = 0;
            if (playerIndex.HasValue)
            {
                switch (playerIndex.Value)
                {
                    case PlayerIndex.One: iPlayerIndex = 1; break;
                    case PlayerIndex.Two: iPlayerIndex = 2; break;
                    case PlayerIndex.Three: iPlayerIndex = 3; break;
                    case PlayerIndex.Four: iPlayerIndex = 4; break;
                    default: throw new Exception();
                }
            }
            return iPlayerIndex;
        }

        internal static void ProcessKeysThisFrame()
        {
            // Must happen before any GetKeysUpDown call this frame. Advancing it makes last
            // frame's held-keys list become this frame's starting list for releases.
            globalArrayAdjustor = (globalArrayAdjustor + 1) % 3;

            List<GuiKeys> keysUp, keysDown;
            KeyModifierEnum currentModifierState;
            GetKeysUpDown(null, out keysUp, out keysDown, out currentModifierState);

            List<GuiKeys> keysUp0, keysDown0;
            KeyModifierEnum currentModifierState0;
            GetKeysUpDown(PlayerIndex.One, out keysUp0, out keysDown0, out currentModifierState0);

            List<GuiKeys> keysUp1, keysDown1;
            KeyModifierEnum currentModifierState1;
            GetKeysUpDown(PlayerIndex.Two, out keysUp1, out keysDown1, out currentModifierState1);

            List<GuiKeys> keysUp2, keysDown2;
            KeyModifierEnum currentModifierState2;
            GetKeysUpDown(PlayerIndex.Three, out keysUp2, out keysDown2, out currentModifierState2);

            List<GuiKeys> keysUp3, keysDown3;
            KeyModifierEnum currentModifierState3;
            GetKeysUpDown(PlayerIndex.Four, out keysUp3, out keysDown3, out currentModifierState3);

            // All five slots are polled before any event is sent, so every event this frame comes
            // from input states read together.
            GenerateKeyEvents(null, keysDown, keysUp, currentModifierState);
            GenerateKeyEvents(PlayerIndex.One, keysDown0, keysUp0, currentModifierState0);
            GenerateKeyEvents(PlayerIndex.Two, keysDown1, keysUp1, currentModifierState1);
            GenerateKeyEvents(PlayerIndex.Three, keysDown2, keysUp2, currentModifierState2);
            GenerateKeyEvents(PlayerIndex.Four, keysDown3, keysUp3, currentModifierState3);
        }

        /// <summary>
        /// Sorts ascending in place, ordered by GuiKeys.CompareTo, without allocating; equal keys
        /// keep their order.
        /// </summary>
        internal static void InsertionSort(List<GuiKeys> array)
        {
            for (int i = 1; i < array.Count; i++)
            {
                GuiKeys value = array[i];
                int j;
                for (j = i - 1; j >= 0 && array[j].CompareTo(value) > 0; j--)
                {
                    array[j + 1] = array[j];
                }
                array[j + 1] = value;
            }
        }

        /// <summary>
        /// Utilize the controller and keyboard states to
        /// generate KeyUp/Down/Press events and capslk/numlock events.
        /// </summary>
        internal static void GenerateKeyEvents(PlayerIndex? playerIndex, List<GuiKeys> keysDown, List<GuiKeys> keysUp, KeyModifierEnum currentModifiers)
        {
            int keysDownSize = 0, keysUpSize = 0;

            int iPlayerIndex = TranslatePlayerIndex(playerIndex);

            // Both counters advance on every call, whether or not keys changed; the repeat check
            // below relies on this.
            keyRepeatFrame[iPlayerIndex]++;
            caretRepeatFrame[iPlayerIndex]++;

            //***** Process Keys Up *****
            for (int i = 0; i < keysUp.Count; i++)
            {
                GuiKeys key = keysUp[i];
                // None entries are skipped and not counted.
                if (key != GuiKeys.None)
                {
                    keysUpSize++;
                    FocusStream fs = TranslateiPlayerIndexToStream(iPlayerIndex);
                    GUI.SendKeyUpEvent(new KeyEvent(fs, key, currentModifiers));
                    // Releasing the key that was repeating stops the repeat.
                    if (key == mostRecentlyPressedKey[iPlayerIndex])
                        mostRecentlyPressedKey[iPlayerIndex] = GuiKeys.None;
                }
            }

            //***** Process Keys Down and Press Events *****
            for (int i = 0; i < keysDown.Count; i++)
            {
                GuiKeys key = keysDown[i];
                if (key != GuiKeys.None)
                {
                    keysDownSize++;

                    FocusStream fs = TranslateiPlayerIndexToStream(iPlayerIndex);
                    // ControllerConnected is the first entry of every non-empty poll. It shows up
                    // as a down event when a pad connects, or on the keyboard slot's first poll,
                    // and as an up event when a pad disconnects, but it never produces a press.
                    GUI.SendKeyDownEvent(new KeyEvent(fs, key, currentModifiers));
                    // Special key -- doesn't produce a press event
                    if (key != GuiKeys.ControllerConnected)
                    {
                        GUI.SendKeyPressEvent(new KeyPressEvent(fs, key, currentModifiers));
                        // The latest key pressed this frame becomes the repeat source, replacing
                        // any earlier one.
                        mostRecentlyPressedKey[iPlayerIndex] = key;
                    }
                }
            }

            //***** Generate Repeat Events *****
            if (keysUpSize != 0 || keysDownSize != 0)   // Up/Down events must restart the need for a repeat
                keyRepeatFrame[iPlayerIndex] = 0;
            else if (keyRepeatFrame[iPlayerIndex] > framesToFirstRepeat && ((keyRepeatFrame[iPlayerIndex] - framesToFirstRepeat) % framesPerRepeat) == 0
                    && mostRecentlyPressedKey[iPlayerIndex] != GuiKeys.None)
                GUI.SendKeyPressEvent(new KeyPressEvent(TranslateiPlayerIndexToStream(iPlayerIndex), mostRecentlyPressedKey[iPlayerIndex], currentModifiers));
            // Sent once per slot per frame, whether or not any key changed.
            GUI.SendCaretVisible(iPlayerIndex);
        }

        /// <summary>
        /// Produces this frame's released keys, newly pressed keys and modifiers for one slot.
        /// keyUpKeys starts as the list that held last frame's keys, and keyDownKeys starts as a
        /// copy of this frame's held keys. Removing keys found in both leaves the releases and the
        /// new presses. For example, held {A, B} last frame and {B, C} now gives up {A} and down
        /// {C}.
        /// </summary>
        internal static void GetKeysUpDown(PlayerIndex? playerIndex, out List<GuiKeys> keyUpKeys, out List<GuiKeys> keyDownKeys, out KeyModifierEnum currentModifiers)
        {
            int iPlayerIndex = TranslatePlayerIndex(playerIndex);

            int keysPressedTotal;
            GuiKeys[] keysPressed = GetKeysFromGamePadState(playerIndex, out GlobalGamePadStates[iPlayerIndex], out GlobalKeyboardStates[iPlayerIndex], out keysPressedTotal);

            // The list filled as keysPressedThisFrame on the previous frame, because the adjustor
            // has moved on by one since then.
            keyUpKeys = GlobalKeysDown[iPlayerIndex * 3 + globalArrayAdjustor];
            List<GuiKeys> keysPressedThisFrame = GlobalKeysDown[iPlayerIndex * 3 + (globalArrayAdjustor + 1) % 3];
            // This list keeps the full held set. Next frame it becomes keyUpKeys, which is why it
            // is kept apart from keyDownKeys.
            keysPressedThisFrame.Clear();
            keyDownKeys = GlobalKeysDown[iPlayerIndex * 3 + (globalArrayAdjustor + 2) % 3];
            keyDownKeys.Clear();
            // Create a list of keys down this frame
            for (int i = 0; i < keysPressedTotal; i++)
            {
                keysPressedThisFrame.Add(keysPressed[i]);
                keyDownKeys.Add(keysPressed[i]);
            }

            // Sort the arrays
            InsertionSort(keyUpKeys); 
            // Both lists must be sorted for the merge walk below.
            InsertionSort(keyDownKeys);

            // Remove the non-unique elements from each array
            int k = 0, j = 0;
            // Two-pointer walk over the sorted lists. On a match both entries are removed and
            // neither index moves, because RemoveAt shifts the next element into the same
            // position.
            while (k < keyUpKeys.Count && j < keyDownKeys.Count)
            {
                if (keyUpKeys[k] == keyDownKeys[j])
                {
                    keyUpKeys.RemoveAt(k);
                    keyDownKeys.RemoveAt(j);
                }
                else if (keyUpKeys[k] < keyDownKeys[j])
                    k++;
                else
                    j++;
            }

            // Make sure the lists are SORTED!!!!!
            InsertionSort(keyUpKeys);
            InsertionSort(keyDownKeys);

            //***** Very important, we do some special processing so that modifiers/locks come out right.
            // Need to check if keysDown have capslock, numlock, or modifier keys, in which case we need to adjust 
            // the normal value of these keys and generate other key events with the modifers, and change the state for the next frame
            bool numLockState = s_numLockStates[iPlayerIndex],
                 capsLockState = s_capsLockStates[iPlayerIndex];
            // Shift, control and alt are rebuilt from the held keys every frame; only the two lock
            // states carry over.
            bool shiftState = false;
            bool ctrlState = false;
            bool altState = false;

            // Only the keyboard slot changes modifiers. Pad slots keep their stored lock states
            // and never report shift, control or alt.
            if (iPlayerIndex == 0)  // must be a keyboard event
            {
                // A lock flips only in the frame its key is newly down, not on every frame it is
                // held.
                foreach (var key in keysPressedThisFrame)  // the keys held now: the locks toggle when newly down, the modifiers hold
                {
                    switch (key)
                    {
                        case GuiKeys.CapsLock: if (keyDownKeys.Contains(key)) capsLockState = !capsLockState; break;
                        case GuiKeys.NumLock: if (keyDownKeys.Contains(key)) numLockState = !numLockState; break;
                        case GuiKeys.RightShift: case GuiKeys.LeftShift: shiftState = true; break;
                        case GuiKeys.RightControl: case GuiKeys.LeftControl: ctrlState = true; break;
                        case GuiKeys.RightAlt: case GuiKeys.LeftAlt: altState = true; break;
                    }
                }
            }

            // Combines the five flags into one value, and the two lock flags are stored back for
            // the next frame.
            currentModifiers = (numLockState ? KeyModifierEnum.NumLock : 0) | (capsLockState ? KeyModifierEnum.CapsLock : 0)| (shiftState ? KeyModifierEnum.Shifted : 0) | (ctrlState ? KeyModifierEnum.Control : 0) | (altState ? KeyModifierEnum.Alt : 0);
            s_capsLockStates[iPlayerIndex] = ((currentModifiers & KeyModifierEnum.CapsLock) != 0);
            s_numLockStates[iPlayerIndex] = ((currentModifiers & KeyModifierEnum.NumLock) != 0);
        }

        /// <summary>
        /// Polls one slot. Null reads the keyboard and uses an empty gamepad state; a player index
        /// reads that pad and uses an empty keyboard state. A disconnected pad returns EmptyKeys
        /// with a count of 0. Otherwise the shared buffer is returned, with keysPressedTotal giving
        /// how many entries are valid.
        /// </summary>
        internal static GuiKeys[] GetKeysFromGamePadState(PlayerIndex? playerIndex, out GamePadState gps, out KeyboardState kbs, out int keysPressedTotal)
        {
            keysPressedTotal = 0;

            if (playerIndex.HasValue)
                gps = GamePad.GetState(playerIndex.Value);
            else
                gps = new GamePadState();
            if (!gps.IsConnected && playerIndex.HasValue)
            {
                kbs = new KeyboardState();
                return EmptyKeys;   // Saves GC from Alloc/Dealloc a hundred thousand times
            }

            if (playerIndex.HasValue)
                kbs = new KeyboardState();
            else
                kbs = Keyboard.GetState();

            int arrayPos = 0;
            var array = FillArray;
            array[arrayPos++] = GuiKeys.ControllerConnected;

            // Casts each key code straight to GuiKeys, so this relies on codes 0–253 having the
            // same numeric values in both enums.
            for (int i = 0; i <= 253; i++)  // 253 is all the keys that XNA reports in the enum
            {
                if (kbs.IsKeyDown((Keys)i))
                    array[arrayPos++] = (GuiKeys)i;
            }

            if (gps.IsButtonDown(Buttons.A)) array[arrayPos++] = GuiKeys.ControllerA;
            if (gps.IsButtonDown(Buttons.B)) array[arrayPos++] = GuiKeys.ControllerB;
            if (gps.IsButtonDown(Buttons.X)) array[arrayPos++] = GuiKeys.ControllerX;
            if (gps.IsButtonDown(Buttons.Y)) array[arrayPos++] = GuiKeys.ControllerY;
            if (gps.IsButtonDown(Buttons.Start)) array[arrayPos++] = GuiKeys.ControllerStart;
            if (gps.IsButtonDown(Buttons.Back)) array[arrayPos++] = GuiKeys.ControllerBack;
            if (gps.IsButtonDown(Buttons.LeftShoulder)) array[arrayPos++] = GuiKeys.ControllerLeftShoulder;
            if (gps.IsButtonDown(Buttons.RightShoulder)) array[arrayPos++] = GuiKeys.ControllerRightShoulder;
            if (gps.IsButtonDown(Buttons.LeftTrigger)) array[arrayPos++] = GuiKeys.ControllerLeftTrigger;
            if (gps.IsButtonDown(Buttons.RightTrigger)) array[arrayPos++] = GuiKeys.ControllerRightTrigger;
            if (gps.IsButtonDown(Buttons.BigButton)) array[arrayPos++] = GuiKeys.ControllerBigButton;
            if (gps.IsButtonDown(Buttons.DPadUp)) array[arrayPos++] = GuiKeys.ControllerDPadUp;
            if (gps.IsButtonDown(Buttons.DPadDown)) array[arrayPos++] = GuiKeys.ControllerDPadDown;
            if (gps.IsButtonDown(Buttons.DPadLeft)) array[arrayPos++] = GuiKeys.ControllerDPadLeft;
            if (gps.IsButtonDown(Buttons.DPadRight)) array[arrayPos++] = GuiKeys.ControllerDPadRight;

            if (gps.IsButtonDown(Buttons.LeftStick)) array[arrayPos++] = GuiKeys.ControllerLeftTSPress;
            if (gps.IsButtonDown(Buttons.LeftThumbstickDown)) array[arrayPos++] = GuiKeys.ControllerLeftTSDown;
            if (gps.IsButtonDown(Buttons.LeftThumbstickUp)) array[arrayPos++] = GuiKeys.ControllerLeftTSUp;
            if (gps.IsButtonDown(Buttons.LeftThumbstickLeft)) array[arrayPos++] = GuiKeys.ControllerLeftTSLeft;
            if (gps.IsButtonDown(Buttons.LeftThumbstickRight)) array[arrayPos++] = GuiKeys.ControllerLeftTSRight;

            if (gps.IsButtonDown(Buttons.RightStick)) array[arrayPos++] = GuiKeys.ControllerRightTSPress;
            if (gps.IsButtonDown(Buttons.RightThumbstickDown)) array[arrayPos++] = GuiKeys.ControllerRightTSDown;
            if (gps.IsButtonDown(Buttons.RightThumbstickUp)) array[arrayPos++] = GuiKeys.ControllerRightTSUp;
            if (gps.IsButtonDown(Buttons.RightThumbstickLeft)) array[arrayPos++] = GuiKeys.ControllerRightTSLeft;
            if (gps.IsButtonDown(Buttons.RightThumbstickRight)) array[arrayPos++] = GuiKeys.ControllerRightTSRight;

            // The count is taken before padding. The rest of the buffer is set to None so entries
            // from an earlier, longer poll do not remain.
            keysPressedTotal = arrayPos;
            for (; arrayPos < array.Length; arrayPos++)
                array[arrayPos] = GuiKeys.None;

            return array;
        }
    }
}
