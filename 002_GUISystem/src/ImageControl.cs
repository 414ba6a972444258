/*
 * Draws one renderable image, given either as a handle or as a name that RenderSystem resolves.
 * Each constructor makes the control mouse-transparent and starts it in Fitted layout. In Fitted
 * layout the client size follows the image's glyph size, and the image is drawn at its natural
 * size at Location. Other layouts place it in the client area through ControlUtilities and draw it
 * at the control's Size. The glyph dimensions are cached during auto-size recalculation, and
 * UpdateVisualList reads them from there.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GUISystem
{
    public class ImageControl : Control
    {
        public ImageControl(string imageName)
        {
            Image = RenderSystem.GetRenderableHandle(imageName);
            MouseTransparent = true;
            ImageLayout = ContentLayout.Fitted;
        }

        public ImageControl(string imageName, LayoutManager layoutManager)
            : base(layoutManager)
        {
            Image = RenderSystem.GetRenderableHandle(imageName);
            MouseTransparent = true;
            ImageLayout = ContentLayout.Fitted;
        }
        public ImageControl(RenderableHandle image)
        {
            Image = image;
            MouseTransparent = true;
            ImageLayout = ContentLayout.Fitted;
        }

        public ImageControl(RenderableHandle image, LayoutManager layoutManager)
            : base(layoutManager)
        {
            Image = image;
            MouseTransparent = true;
            ImageLayout = ContentLayout.Fitted;
        }

        public override string ToString()
        {
            return "ImageControl-'" + RenderSystem.GetRenderableName(Image) + "'-(" + Location.X + "," + Location.Y + " | " + Width + "," + Height + ")";
        }

        private RenderableHandle m_imageHandle;
        private ContentLayout m_layout;
        private int m_imageHeight;
        private int m_imageWidth;

        /// <summary>
        /// Glyph size is only read while attached to a top-level control. The cached width and
        /// height feed UpdateVisualList; until an attached recalc runs, they keep their previous
        /// values.
        /// </summary>
        protected override void OnAutoSizeRecalc()
        {
            if (AttachedToTopLevelControl)
            {
                GlyphInfo info;
                RenderSystem.GetGlyphInfo(Image, out info);
                m_imageHeight = info.Height;
                m_imageWidth = info.Width;
                
                if (m_layout == ContentLayout.Fitted)
                    ClientSize = info.Size;
                else if (m_layout == ContentLayout.FittedVertical)
                    ClientHeight = info.Height;
                // Set only for Fitted, where the client size matches the image exactly;
                // FittedVertical fixes only the height.
                DoesNotNeedClipRectAdjustment = (m_layout == ContentLayout.Fitted);
            }
            base.OnAutoSizeRecalc();
        }

        public RenderableHandle Image
        {
            get { return m_imageHandle; }
            // Invalidates only when the handle actually changes, but recalculates auto size on
            // every assignment.
            set 
            {
                if (m_imageHandle != value)
                    Invalidate();
                m_imageHandle = value;
                OnAutoSizeRecalc();
            }
        }
        public ContentLayout ImageLayout
        {
            get { return m_layout; }
            set 
            {
                // Only switching to Fitted triggers a recalc. Other layouts leave the current size
                // in place until the next recalc.
                ControlUtilities.VerifyValidContentLayout(value);
                m_layout = value;
                if (m_layout == ContentLayout.Fitted)
                    OnAutoSizeRecalc();
            }
        }

        /// <summary>
        /// The layout is switched to TopLeft before the size is set. After that, auto-size recalcs
        /// no longer rewrite ClientSize, because only Fitted and FittedVertical do, so the explicit
        /// Size stays.
        /// </summary>
        public void setScaledSize(int width, int height)
        {
            ImageLayout = ContentLayout.TopLeft;
            Size = new Size(width, height);
        }

        protected override void UpdateVisualList(List<RenderItem> visualList)
        {
            if (ImageLayout != ContentLayout.Fitted)
            {
                // The offset is computed inside the client area from the cached image size, then
                // moved by Location to the control's position.
                Point contentLocation = ControlUtilities.ComputeContentLocation(m_layout, ClientSize, m_imageWidth, m_imageHeight);
                contentLocation.X += Location.X;
                contentLocation.Y += Location.Y;
                RenderSystem.SpecifiedSizeGlyph(visualList, contentLocation, Image, Size.Width, Size.Height, StandardColor);
            }
            else
            {
                // Gives an empty list room for one item before the glyph is appended.
                if (visualList.Capacity == 0)
                    visualList.Capacity = 1;
                // Fitted draws at the glyph's own size, since the client size was set to match it.
                RenderSystem.ShadedGlyph(visualList, Location, Image, StandardColor);
            }
            base.UpdateVisualList(visualList);
        }
    }
}
