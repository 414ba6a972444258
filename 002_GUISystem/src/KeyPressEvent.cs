/*
 * Wraps one key press (the key, its modifier flags and the focus stream it arrived on) and works
 * out which character, if any, the press types. The constructor stores the three values, and the
 * boolean properties test single bits of the modifier. Four static tables are built once when the
 * type is first used: base characters, shifted symbols, uppercase letters and numpad digits.
 * CharPressed reads them in a fixed order, starting from the base table, then applying shift or
 * caps lock, then num lock, so later tables override earlier ones. A result of '\0' means the key
 * produces no printable character.
 */
using System;

namespace GUISystem
{
    /// <summary>
    /// The event class for a key press for a control.
    /// </summary>
    public struct KeyPressEvent
    {
        /// <summary>
        /// Key identity, used as the lookup key in every character table by CharPressed.
        /// </summary>
        private GuiKeys m_key;
        /// <summary>
        /// Bit flags tested by Shifted, ControlPressed, AltPressed, NumLock and CapsLock;
        /// CharPressed reads only the shift, caps-lock and num-lock bits.
        /// </summary>
        private KeyModifierEnum m_modifier;
        /// <summary>
        /// Carried through unchanged; nothing in this struct reads it apart from the FocusStream
        /// property.
        /// </summary>
        private FocusStream m_focusStream;

        /// <summary>
        /// Creates a key press event for the given focus stream, key and modifiers.
        /// </summary>
        public KeyPressEvent(FocusStream focusStream, GuiKeys key, KeyModifierEnum modifier)
        {
            // Every field must be assigned in a struct constructor, so all three are set even
            // though nothing is checked.
            m_key = key;
            m_modifier = modifier;
            m_focusStream = focusStream;
        }

        /// <value>Which key was pressed</value>
        public GuiKeys Key
        {
            get { return m_key; }
        }

        /// <summary>
        /// <value>Any modifier keys down at the time of the key press.</value>
        /// </summary>
        public KeyModifierEnum Modifier
        {
            get { return m_modifier; }
        }

        /// <summary>
        /// <value>Which focus stream is associated with the key inputted.</value>
        /// </summary>
        public FocusStream FocusStream
        {
            get { return m_focusStream; }
        }
        
        /// <value>true if the key pressed was done so with shift.</value>
        public bool Shifted
        {
            // True only when every bit of KeyModifierEnum.Shifted is present in the stored
            // modifier; any other bits set alongside it do not matter.
            get { return (m_modifier & KeyModifierEnum.Shifted) == KeyModifierEnum.Shifted; }
        }
        /// <value>true if the key pressed was done so with control.</value>
        public bool ControlPressed
        {
            get { return (m_modifier & KeyModifierEnum.Control) == KeyModifierEnum.Control; }
        }
        /// <value>true if the key pressed was done so with alt.</value>
        public bool AltPressed
        {
            get { return (m_modifier & KeyModifierEnum.Alt) == KeyModifierEnum.Alt; }
        }
        /// <value>true if the key pressed was done so in numlock mode.</value>
        public bool NumLock
        {
            get { return (m_modifier & KeyModifierEnum.NumLock) == KeyModifierEnum.NumLock; }
        }
        /// <value>true if the key pressed was done so in caps-lock mode.</value>
        public bool CapsLock
        {
            get { return (m_modifier & KeyModifierEnum.CapsLock) == KeyModifierEnum.CapsLock; }
        }
        
        /// <summary>
        /// Static initialisers run in declaration order, so all four tables exist before any
        /// instance can call CharPressed. The same tables are shared by every event.
        /// </summary>
        private static GuiKeysDictionary<Char> s_standardDict = CalculateKeysToChar();
        private static GuiKeysDictionary<Char> s_shiftedDict = CalculateKeysToCharShifted();
        private static GuiKeysDictionary<Char> s_uppercaseDict = CalculateKeysToCharUpperCase();
        private static GuiKeysDictionary<Char> s_numlockDict = CalculateKeysToCharNumLock();

        // now fill in the standard keys mapping
        private static GuiKeysDictionary<char> CalculateKeysToChar()
        {
            // The base table decides which keys can produce a character at all: CharPressed
            // returns '\0' for any key not added here, whatever the modifiers.
            GuiKeysDictionary<Char> dic = new GuiKeysDictionary<char>();
            // Keys mapped to '\0' are still entries, so the lookup succeeds. They then fall
            // through the override steps and return '\0' unless a later table supplies a
            // character.
            dic[GuiKeys.None] = '\0';
            dic[GuiKeys.Back] = '\0';
            dic[GuiKeys.Tab] = '\t';
            // Enter types a newline and Tab types a tab, so text controls receive these as
            // characters, while Back, Delete and the arrow keys give '\0' and must be handled
            // through Key instead.
            dic[GuiKeys.Enter] = '\n';
            dic[GuiKeys.Pause] = '\0';
            dic[GuiKeys.CapsLock] = '\0';
            dic[GuiKeys.Escape] = '\0';
            dic[GuiKeys.Space] = ' ';
            dic[GuiKeys.PageUp] = '\0';
            dic[GuiKeys.PageDown] = '\0';
            dic[GuiKeys.End] = '\0';
            dic[GuiKeys.Left] = '\0';
            dic[GuiKeys.Up] = '\0';
            dic[GuiKeys.Right] = '\0';
            dic[GuiKeys.Select] = '\0';
            dic[GuiKeys.Print] = '\0';
            dic[GuiKeys.Execute] = '\0';
            dic[GuiKeys.PrintScreen] = '\0';
            dic[GuiKeys.Insert] = '\0';
            dic[GuiKeys.Delete] = '\0';
            dic[GuiKeys.Help] = '\0';
            dic[GuiKeys.D0] = '0';
            dic[GuiKeys.D1] = '1';
            dic[GuiKeys.D2] = '2';
            dic[GuiKeys.D3] = '3';
            dic[GuiKeys.D4] = '4';
            dic[GuiKeys.D5] = '5';
            dic[GuiKeys.D6] = '6';
            dic[GuiKeys.D7] = '7';
            dic[GuiKeys.D8] = '8';
            dic[GuiKeys.D9] = '9';
            dic[GuiKeys.A] = 'a';
            dic[GuiKeys.B] = 'b';
            dic[GuiKeys.C] = 'c';
            dic[GuiKeys.D] = 'd';
            dic[GuiKeys.E] = 'e';
            dic[GuiKeys.F] = 'f';
            dic[GuiKeys.G] = 'g';
            dic[GuiKeys.H] = 'h';
            dic[GuiKeys.I] = 'i';
            dic[GuiKeys.J] = 'j';
            dic[GuiKeys.K] = 'k';
            dic[GuiKeys.L] = 'l';
            dic[GuiKeys.M] = 'm';
            dic[GuiKeys.N] = 'n';
            dic[GuiKeys.O] = 'o';
            dic[GuiKeys.P] = 'p';
            dic[GuiKeys.Q] = 'q';
            dic[GuiKeys.R] = 'r';
            dic[GuiKeys.S] = 's';
            dic[GuiKeys.T] = 't';
            dic[GuiKeys.U] = 'u';
            dic[GuiKeys.V] = 'v';
            dic[GuiKeys.W] = 'w';
            dic[GuiKeys.X] = 'x';
            dic[GuiKeys.Y] = 'y';
            dic[GuiKeys.Z] = 'z';
            dic[GuiKeys.LeftWindows] = '\0';
            dic[GuiKeys.RightWindows] = '\0';
            dic[GuiKeys.Apps] = '\0';
            dic[GuiKeys.Sleep] = '\0';
            // Numpad digits type nothing here; they only become digits through the num-lock table.
            // NumPad5 gives '\0' without num lock and '5' with it.
            dic[GuiKeys.NumPad0] = '\0';
            dic[GuiKeys.NumPad1] = '\0';
            dic[GuiKeys.NumPad2] = '\0';
            dic[GuiKeys.NumPad3] = '\0';
            dic[GuiKeys.NumPad4] = '\0';
            dic[GuiKeys.NumPad5] = '\0';
            dic[GuiKeys.NumPad6] = '\0';
            dic[GuiKeys.NumPad7] = '\0';
            dic[GuiKeys.NumPad8] = '\0';
            dic[GuiKeys.NumPad9] = '\0';
            // The numpad operator keys type their symbol regardless of num lock, because the
            // num-lock table has no entry for them.
            dic[GuiKeys.Multiply] = '*';
            dic[GuiKeys.Add] = '+';
            dic[GuiKeys.Separator] = '\0';
            dic[GuiKeys.Subtract] = '-';
            dic[GuiKeys.Decimal] = '\0';
            dic[GuiKeys.Divide] = '/';
            dic[GuiKeys.F1] = '\0';
            dic[GuiKeys.F2] = '\0';
            dic[GuiKeys.F3] = '\0';
            dic[GuiKeys.F4] = '\0';
            dic[GuiKeys.F5] = '\0';
            dic[GuiKeys.F6] = '\0';
            dic[GuiKeys.F7] = '\0';
            dic[GuiKeys.F8] = '\0';
            dic[GuiKeys.F9] = '\0';
            dic[GuiKeys.F10] = '\0';
            dic[GuiKeys.F11] = '\0';
            dic[GuiKeys.F12] = '\0';
            dic[GuiKeys.F13] = '\0';
            dic[GuiKeys.F14] = '\0';
            dic[GuiKeys.F15] = '\0';
            dic[GuiKeys.F16] = '\0';
            dic[GuiKeys.F17] = '\0';
            dic[GuiKeys.F18] = '\0';
            dic[GuiKeys.F19] = '\0';
            dic[GuiKeys.F20] = '\0';
            dic[GuiKeys.F21] = '\0';
            dic[GuiKeys.F22] = '\0';
            dic[GuiKeys.F23] = '\0';
            dic[GuiKeys.F24] = '\0';
            dic[GuiKeys.NumLock] = '\0';
            dic[GuiKeys.Scroll] = '\0';
            dic[GuiKeys.LeftShift] = '\0';
            dic[GuiKeys.RightShift] = '\0';
            dic[GuiKeys.LeftControl] = '\0';
            dic[GuiKeys.RightControl] = '\0';
            dic[GuiKeys.LeftAlt] = '\0';
            dic[GuiKeys.RightAlt] = '\0';
            dic[GuiKeys.BrowserBack] = '\0';
            dic[GuiKeys.BrowserForward] = '\0';
            dic[GuiKeys.BrowserRefresh] = '\0';
            dic[GuiKeys.BrowserStop] = '\0';
            dic[GuiKeys.BrowserSearch] = '\0';
            dic[GuiKeys.BrowserFavorites] = '\0';
            dic[GuiKeys.BrowserHome] = '\0';
            dic[GuiKeys.VolumeMute] = '\0';
            dic[GuiKeys.VolumeDown] = '\0';
            dic[GuiKeys.VolumeUp] = '\0';
            dic[GuiKeys.MediaNextTrack] = '\0';
            dic[GuiKeys.MediaPreviousTrack] = '\0';
            dic[GuiKeys.MediaStop] = '\0';
            dic[GuiKeys.MediaPlayPause] = '\0';
            dic[GuiKeys.LaunchMail] = '\0';
            dic[GuiKeys.SelectMedia] = '\0';
            dic[GuiKeys.LaunchApplication1] = '\0';
            dic[GuiKeys.LaunchApplication2] = '\0';
            // OEM punctuation keys are mapped to the unshifted symbols of a US-style layout; the
            // shifted table below replaces them when shift is held.
            dic[GuiKeys.OemSemicolon] = ';';
            dic[GuiKeys.OemPlus] = '=';
            dic[GuiKeys.OemComma] = ',';
            dic[GuiKeys.OemMinus] = '-';
            dic[GuiKeys.OemPeriod] = '.';
            dic[GuiKeys.OemQuestion] = '/';
            dic[GuiKeys.OemTilde] = '`';
            dic[GuiKeys.ChatPadGreen] = '\0';
            dic[GuiKeys.ChatPadOrange] = '\0';
            dic[GuiKeys.OemOpenBrackets] = '[';
            dic[GuiKeys.OemPipe] = '\\';
            dic[GuiKeys.OemCloseBrackets] = ']';
            dic[GuiKeys.OemQuotes] = '\'';
            dic[GuiKeys.Oem8] = '8';
            dic[GuiKeys.OemBackslash] = '\\';
            dic[GuiKeys.ProcessKey] = '\0';
            dic[GuiKeys.Attn] = '\0';
            dic[GuiKeys.Crsel] = '\0';
            dic[GuiKeys.Exsel] = '\0';
            dic[GuiKeys.EraseEof] = '\0';
            dic[GuiKeys.Play] = '\0';
            dic[GuiKeys.Zoom] = '\0';
            dic[GuiKeys.Pa1] = '\0';
            dic[GuiKeys.OemClear] = '\0'; 
            return dic;
        }

        // SHIFTED values
        private static GuiKeysDictionary<char> CalculateKeysToCharShifted()
        {
            // Holds only keys whose shifted character differs from the base one. Any key missing
            // here keeps its base character under shift, for example Space stays ' '.
            GuiKeysDictionary<char> dic = new GuiKeysDictionary<char>();
            dic[GuiKeys.D0] = ')';
            dic[GuiKeys.D1] = '!';
            dic[GuiKeys.D2] = '@';
            dic[GuiKeys.D3] = '#';
            dic[GuiKeys.D4] = '$';
            dic[GuiKeys.D5] = '%';
            dic[GuiKeys.D6] = '^';
            dic[GuiKeys.D7] = '&';
            dic[GuiKeys.D8] = '*';
            dic[GuiKeys.D9] = '(';

            // Example: OemSemicolon gives ';' from the base table and ':' when Shifted is true.
            dic[GuiKeys.OemSemicolon] = ':';
            dic[GuiKeys.OemPlus] = '+';
            dic[GuiKeys.OemComma] = '<';
            dic[GuiKeys.OemMinus] = '_';
            dic[GuiKeys.OemPeriod] = '>';
            dic[GuiKeys.OemQuestion] = '?';
            dic[GuiKeys.OemTilde] = '~';
            dic[GuiKeys.OemOpenBrackets] = '{';
            dic[GuiKeys.OemPipe] = '|';
            dic[GuiKeys.OemCloseBrackets] = '}';
            dic[GuiKeys.OemQuotes] = '"';
            dic[GuiKeys.Oem8] = '8';
            dic[GuiKeys.OemBackslash] = '|';

            return dic;
        }

        // UPPERcase for alphabet
        private static GuiKeysDictionary<char> CalculateKeysToCharUpperCase()
        {
            // Letters only. CharPressed applies this table when exactly one of shift and caps lock
            // is active, so the two cancel each other out.
            GuiKeysDictionary<char> dic = new GuiKeysDictionary<char>();
            dic[GuiKeys.A] = 'A';
            dic[GuiKeys.B] = 'B';
            dic[GuiKeys.C] = 'C';
            dic[GuiKeys.D] = 'D';
            dic[GuiKeys.E] = 'E';
            dic[GuiKeys.F] = 'F';
            dic[GuiKeys.G] = 'G';
            dic[GuiKeys.H] = 'H';
            dic[GuiKeys.I] = 'I';
            dic[GuiKeys.J] = 'J';
            dic[GuiKeys.K] = 'K';
            dic[GuiKeys.L] = 'L';
            dic[GuiKeys.M] = 'M';
            dic[GuiKeys.N] = 'N';
            dic[GuiKeys.O] = 'O';
            dic[GuiKeys.P] = 'P';
            dic[GuiKeys.Q] = 'Q';
            dic[GuiKeys.R] = 'R';
            dic[GuiKeys.S] = 'S';
            dic[GuiKeys.T] = 'T';
            dic[GuiKeys.U] = 'U';
            dic[GuiKeys.V] = 'V';
            dic[GuiKeys.W] = 'W';
            dic[GuiKeys.X] = 'X';
            dic[GuiKeys.Y] = 'Y';
            dic[GuiKeys.Z] = 'Z';

            return dic;
        }

        // these are for NUMLOCK mode
        private static GuiKeysDictionary<char> CalculateKeysToCharNumLock()
        {
            // Checked last in CharPressed, after the shift and caps-lock steps, so for these keys
            // the num-lock character wins whenever the NumLock flag is set.
            GuiKeysDictionary<char> dic = new GuiKeysDictionary<char>();
            dic[GuiKeys.NumPad0] = '0';
            dic[GuiKeys.NumPad1] = '1';
            dic[GuiKeys.NumPad2] = '2';
            dic[GuiKeys.NumPad3] = '3';
            dic[GuiKeys.NumPad4] = '4';
            dic[GuiKeys.NumPad5] = '5';
            dic[GuiKeys.NumPad6] = '6';
            dic[GuiKeys.NumPad7] = '7';
            dic[GuiKeys.NumPad8] = '8';
            dic[GuiKeys.NumPad9] = '9';
            dic[GuiKeys.Decimal] = '.';

            return dic;
        }

        /// <value>The Char associated with the key pressed if there was one.</value>
        public char CharPressed
        {
            get
            {
                // Holds the current best character; each later step may overwrite it.
                Char mychar;
                // A key missing from the base table leaves the whole chain and returns '\0'
                // straight away, even if another table contains it.
                if ((s_standardDict.TryGetValue(Key, out mychar)))
                {
                    Char mychar2;
                    // Shift and caps lock are resolved together: the shifted symbol applies first,
                    // and then letters are uppercased only when caps lock is off.
                    if (Shifted)
                    {
                        // Example: D1 starts as '1' and becomes '!' here. Letter keys have no
                        // shifted entry, so they keep their lowercase base character until the
                        // next test.
                        if (s_shiftedDict.TryGetValue(Key, out mychar2))
                        {
                            mychar = mychar2;
                        }

                        // Shift with caps lock off gives uppercase, for example A becomes 'A'.
                        // Shift with caps lock on skips this step, so A stays 'a'.
                        if ((!CapsLock) &&
                            (s_uppercaseDict.TryGetValue(Key, out mychar2)))
                        {
                            mychar = mychar2;
                        }
                    }
                    else
                    {
                        // Without shift, caps lock alone uppercases letters. Digits and
                        // punctuation are unaffected because the uppercase table holds only A to
                        // Z.
                        if ((CapsLock) &&
                            (s_uppercaseDict.TryGetValue(Key, out mychar2)))
                        {
                            mychar = mychar2;
                        }
                    }

                    // This step is independent of the shift and caps-lock result. For NumPad0 to
                    // NumPad9 and Decimal it replaces whatever came before, so NumPad3 with
                    // NumLock yields '3'.
                    if ((NumLock) &&
                        (s_numlockDict.TryGetValue(Key, out mychar2)))
                    {
                        mychar = mychar2;
                    }

                    // This may still be '\0' when the base entry is '\0' and no override applied,
                    // for example F1 or Escape.
                    return mychar;
                }
                else
                {
                    // Reached only when the key has no base-table entry.
                    return '\0';
                }
            }
        }
    }
}
