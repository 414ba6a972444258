/*
 * Combinable button and hover flags, carried with a pointer location in an event.
 */
using System;
using Microsoft.Xna.Framework;

namespace GUISystem
{
    [Flags]
    public enum MouseState
    {
        None            = 0,
        LButtonDown     = 1 << 0,
        RButtonDown     = 1 << 1,

        /// <summary>
        /// Bits 2 and 3 stay unused.
        /// </summary>
        InControl       = 1 << 4,
        InChildControl  = 1 << 5,
    }

    public struct MouseEvent
    {
        public Point        Location;
        public MouseState   State;
    }
}
