/*
 * Translates between controller buttons and keyboard keys through a fixed table, so code written
 * against controller buttons can also accept keyboard input. The forward table and its inverse are
 * built once, on the first call to any public method, which is why each of them calls
 * populateKeyMap first. transXboxToPC always translates, while keyboard-to-controller lookups and
 * keyboard matching in isKey apply only while allowKeyboardRemapping is true.
 */
using GUISystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
namespace HedgeWizard
{
    public static class Input
    {
        /// <summary>
        /// Gates transPCToXbox and the mapped branch of isKey. It is off by default, so both fall
        /// back to the unchanged key or to plain equality.
        /// </summary>
        public static bool allowKeyboardRemapping = false;
        private static GuiKeysDictionary<GuiKeys> keyMap = null;
        private static GuiKeysDictionary<GuiKeys> reverseKeyMap = null;
        public static GuiKeys allowSelectionMoveKey = GuiKeys.XboxDPadUp;

        private static void populateKeyMap()
        {
            if (keyMap == null)
            {
                keyMap = new GuiKeysDictionary<GuiKeys>();
                keyMap[GuiKeys.XboxA] = GuiKeys.A;
                keyMap[GuiKeys.XboxB] = GuiKeys.B;
                keyMap[GuiKeys.XboxX] = GuiKeys.X;
                keyMap[GuiKeys.XboxY] = GuiKeys.Y;
                keyMap[GuiKeys.XboxBack] = GuiKeys.Escape;
                keyMap[GuiKeys.XboxRightStickRight] = GuiKeys.OemPeriod;
                keyMap[GuiKeys.XboxRightStickLeft] = GuiKeys.OemComma;
                keyMap[GuiKeys.XboxRightStickUp] = GuiKeys.K;
                keyMap[GuiKeys.XboxRightStickDown] = GuiKeys.L;
                keyMap[GuiKeys.XboxStart] = GuiKeys.Space;
                keyMap[GuiKeys.XboxLeftShoulder] = GuiKeys.RightControl;
                keyMap[GuiKeys.XboxRightShoulder] = GuiKeys.RightAlt;
                keyMap[GuiKeys.XboxLeftTrigger] = GuiKeys.C;
                keyMap[GuiKeys.XboxRightTrigger] = GuiKeys.V;
                keyMap[GuiKeys.XboxLeftStick] = GuiKeys.LeftShift;
                keyMap[GuiKeys.XboxDPadDown] = GuiKeys.Down;
                keyMap[GuiKeys.XboxDPadUp] = GuiKeys.Up;
                keyMap[GuiKeys.XboxDPadLeft] = GuiKeys.Left;
                keyMap[GuiKeys.XboxDPadRight] = GuiKeys.Right;

                // Every keyboard key in the forward table is distinct, so the inverse is
                // one-to-one and loses no entry.
                reverseKeyMap = new GuiKeysDictionary<GuiKeys>();

                foreach (var entry in keyMap)
                {
                    GuiKeys key = entry.Key;
                    reverseKeyMap[keyMap[key]] = key;
                }
            }
        }
        public static GuiKeys transXboxToPC(GuiKeys key)
        {
            populateKeyMap();
            if (keyMap.ContainsKey(key))
            {
                return keyMap[key];
            }
            // Keys not in the table, keyboard keys among them, pass through unchanged.
            return key;
        }
        public static GuiKeys transPCToXbox(GuiKeys key)
        {
            populateKeyMap();
            if (allowKeyboardRemapping && reverseKeyMap.ContainsKey(key))
            {
                return reverseKeyMap[key];
            }
            return key;

        }
        public static bool isKey(GuiKeys inputKey, GuiKeys compareTo)
        {
            populateKeyMap();
            if (allowKeyboardRemapping)
            {
                // Example: with remapping on, isKey(Up, XboxDPadUp) is true because the table maps
                // XboxDPadUp to Up. With remapping off, the same call is false.
                return (inputKey == compareTo) || ((keyMap.ContainsKey(compareTo) && inputKey == keyMap[compareTo]));
            }
            else
            {
                return inputKey == compareTo;
            }
        }
    }
}
