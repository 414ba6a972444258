using System;

namespace GUISystem
{
    /// <summary>
    /// The event class for a key going down or up for a control.
    /// </summary>
    public struct KeyEvent
    {
        /// <summary>
        /// Defaults to the zero value of each field, so default(KeyEvent) has the first key,
        /// modifier and focus stream values rather than "no key".
        /// </summary>
        private GuiKeys m_key;
        private KeyModifierEnum m_modifier;
        private FocusStream m_focusStream;

        /// <summary>
        /// Creates a key event for the given focus stream, key and modifiers.
        /// </summary>
        public KeyEvent(FocusStream focusStream, GuiKeys key, KeyModifierEnum modifier)
        {
            m_key = key;
            m_modifier = modifier;
            m_focusStream = focusStream;
        }

        /// <value>Which key went down or up</value>
        public GuiKeys Key
        {
            get { return m_key; }
        }

        /// <value>Any modifier keys down at the time of the event.</value>
        public KeyModifierEnum Modifier
        {
            get { return m_modifier; }
        }

        /// <value>Which focus stream is associated with the key inputted.</value>
        public FocusStream FocusStream
        {
            get { return m_focusStream; }
        }
    }
}
