using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GUISystem
{
    /// <summary>
    /// Example class that demonstrates how to "plug in" a custom renderer for a part of the Gui System
    /// This example shows how to draw a triangle at the border (top-left) of whatever this control covers. 
    /// No support for AutoSize.
    /// </summary>    
    public class CustomRenderingControl : Control
    {
        /// <summary>
        /// RenderItemType.Sprite means no custom type is registered, so registering must never
        /// return Sprite.
        /// </summary>
        private RenderItemType riCustomType;
        protected virtual void OnCustomRender(RenderItemType riType, GraphicsDevice device, Vector2 offset, Vector4 clip, Vector4 param1, Vector4 param2)
        {
        }

        protected override void OnTopLevelControlChanged()
        {
            // Acts only when attachment and registration disagree, so a repeated call in the same
            // state changes nothing.
            if (AttachedToTopLevelControl != (riCustomType != RenderItemType.Sprite))
            {
                if (riCustomType != RenderItemType.Sprite)    // was attached, need to remove
                {
                    RenderSystem.FreeCustomRenderItemType(riCustomType);
                    riCustomType = RenderItemType.Sprite;
                }
                else    // was detached, need to attach
                {
                    // Need to register custom renderer with system
                    riCustomType = RenderSystem.RegisterCustomRenderItemType(OnCustomRender);
                }
            }
            OnParentChanged();
        }

        protected override void UpdateVisualList(List<RenderItem> visualList)
        {
            // Just add our custom rendering - our update shouldn't be called if we're not attached 
            RenderSystem.CustomRender(visualList, riCustomType, new Vector4(), new Vector4());

            // Runs after the custom item is queued, so the base control's items come after it in
            // the list.
            base.UpdateVisualList(visualList);
        }
    }
}
