/*
 * PointInRect uses half-open bounds: rect (0,0,10,10) contains (9,9) but not (10,0).
 */
using Microsoft.Xna.Framework;

namespace GUISystem
{
    public static class Util
    {
        public static bool PointInRect(Rectangle rect, Point pt)
        {
            pt.X -= rect.X; pt.Y -= rect.Y;

            return pt.X >= 0 && pt.Y >= 0 && pt.X < rect.Width && pt.Y < rect.Height;
        }
    }
}
