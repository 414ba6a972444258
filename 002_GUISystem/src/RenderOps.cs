using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace GUISystem
{
    /// <summary>
    /// Stored as a short; reordering members changes the values that existing items hold.
    /// </summary>
    public enum RenderItemType : short
    {
        Sprite,
        FlippedSprite,
        SolidColor,

        RoundedRect,
        Line,

        AdjustClipContext,
        PopClipContext,

        JumpToChildren,
    }

    public enum RenderableHandle
    {
        None                = 0,
    }

    /// <summary>
    /// Fields overlap by offset. Only the group matching type holds meaningful data, and writing
    /// one group overwrites the others.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct RenderItem
    {
        [FieldOffset(0)]    internal RenderItemType type;        // 4x (includes padding, so that we're dword-aligned in the backing array)
        [FieldOffset(4)]    internal int index;                  // 4x

        // This is the destination rectangle (packed into a Vector4 to reduce struct size).
        [FieldOffset(8)]    internal Vector4 destRect;          // 16x  

        // These depend on the render type.
        [FieldOffset(24)]   internal Vector4 sourceRect;        // 16x  {Sprite, FlippedSprite}
        [FieldOffset(40)]   internal Color shadedColor;             // 4x

        /// <summary>
        /// LineA shares bytes 4-11 with index and destRect, so a line item cannot keep an index.
        /// </summary>
        [FieldOffset(4)]    internal Vector2 LineA;             // 8x   {Lines}
        [FieldOffset(12)]   internal Vector2 LineB;             // 8x
        [FieldOffset(20)]   internal float LineThickness;       // 4x
        [FieldOffset(24)]   internal Color LineColor;           // 4x

        [FieldOffset(4)]    internal Vector2 RectTopLeft;       // 8x   {RoundedRect}
        [FieldOffset(12)]   internal Vector2 RectSize;          // 8x
        [FieldOffset(24)]   internal Color LineColorInner;      // 4x
        [FieldOffset(28)]   internal Color LineColorOuter;      // 4x
        [FieldOffset(32)]   internal float RectRadius;          // 4x
        [FieldOffset(36)]   internal Color FillColor;           // 4x

        /// <summary>
        /// param1 and param2 occupy exactly the bytes of destRect and sourceRect.
        /// </summary>
        [FieldOffset(8)]    internal Vector4 param1;        // 16x  {AdjustClipContext}
        [FieldOffset(24)]   internal Vector4 param2;        // 16x
    }
}
