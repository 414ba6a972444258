/*
 * A control that paints its whole area as one solid rectangle, using HoverColor while the mouse is
 * over it and StandardColor otherwise, and does not let mouse input pass through.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
namespace GUISystem
{
    public class ColoredControl : Control
    {
        public ColoredControl()
            : base()
        {
            MouseTransparent = false;
        }
        protected override void UpdateVisualList(List<RenderItem> visualList)
        {
            RenderSystem.Rectangle(visualList, new Rectangle(0, 0, Bounds.Width, Bounds.Height), MouseInControl ? HoverColor : StandardColor);
            base.UpdateVisualList(visualList);
        }
    }
}
