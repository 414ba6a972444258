/*
 * Holds a layer's viewport rectangle as a single public field.
 */
using Microsoft.Xna.Framework;

namespace GUISystem
{
    public class Layer
    {
        public Rectangle ViewportRect;
    }
}
