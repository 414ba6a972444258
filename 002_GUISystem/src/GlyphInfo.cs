/*
 * Holds a glyph's pixel width and height and its shading color; Size combines the two dimensions.
 */
using Microsoft.Xna.Framework;

namespace GUISystem
{
    public struct GlyphInfo
    {
        public int Width;
        public int Height;
        public Color ShadingColor;
        public Size Size { get { return new Size(Width, Height); } }
    }
}
