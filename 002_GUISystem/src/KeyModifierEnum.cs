/*
 * Modifier-key bit flags that combine through bitwise OR.
 */
using System;

namespace GUISystem
{
    [Flags]
    public enum KeyModifierEnum
    {
        /// <summary>
        /// Zero, so test modifiers by masking, not equality.
        /// </summary>
        None            = 0,
        Shifted         = 1 << 0,
        Control         = 1 << 1,
        Alt             = 1 << 2,
        NumLock         = 1 << 3,
        CapsLock        = 1 << 4,
    }
}
