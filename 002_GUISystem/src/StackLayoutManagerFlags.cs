/*
 * Sequential stacking modes rather than combinable bits; two also expand across the other axis.
 */
using Microsoft.Xna.Framework;

namespace GUISystem
{
    public enum StackLayoutManagerFlags
    {
        Vertical,
        Horizontal,

        VerticalExpandToFillHorizontal,
        HorizontalExpandToFillVertical,
        
    }
}
