/*
 * Draws a copy of another control's on-screen area, read from the texture of that control's
 * top-level control and tinted by ShadingColor. Zoom scales the copy, and the control's own size
 * is the source size times the zoom, rounded up. When the source's bounds change, this control
 * resizes and invalidates. When its own bounds change while zoomed to anything but that zoomed
 * size, it throws. Setting CopyControl moves both bounds handlers from the old source to the new
 * one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GUISystem
{
    public class RenderCopyControl : Control
    {
        /// <summary>
        /// otherControl must be non-null, because CopyControl reads its Size right away.
        /// </summary>
        public RenderCopyControl(Control otherControl)
        {
            CopyControl = otherControl;
            m_shading = Color.White;
        }

        private Control m_otherControl;
        /// <summary>
        /// The handler delegates are kept in fields so the same instances can be unsubscribed when
        /// the source changes.
        /// </summary>
        private Action<Control> otherControlBoundsChangedEvent;
        private Action<Control> ourControlBoundsChangedEvent;

        /// <summary>
        /// The Control 'owning' our location on the screen, and the thing we copy to
        /// draw ourselves.
        /// </summary>
        public Control CopyControl
        {
            get { return m_otherControl; }
            // Both old handlers are removed first. Size is then set before this control's own
            // handler is re-added, so the resize is not checked by
            // RenderCopyControl_BoundsChanged.
            set 
            {
                if (m_otherControl != null)
                {
                    m_otherControl.BoundsChanged -= otherControlBoundsChangedEvent;
                    BoundsChanged -= ourControlBoundsChangedEvent;
                }

                m_otherControl = value;
                
                Size = getZoomedSize();

                otherControlBoundsChangedEvent = m_otherControl_BoundsChanged;
                m_otherControl.BoundsChanged += otherControlBoundsChangedEvent;
                ourControlBoundsChangedEvent = RenderCopyControl_BoundsChanged;
                BoundsChanged += ourControlBoundsChangedEvent;
            }

        }

        private Color m_shading;

        public Color ShadingColor
        {
            get { return m_shading; }
            set 
            {
                m_shading = value;
                Invalidate();
            }
        }

        /// <summary>
        /// The zoom the other control at (default = 1.0,1.0 = not zoomed)
        /// </summary>
        private Vector2 m_zoom = new Vector2(1.0f, 1.0f);
        public Vector2 Zoom
        {
            get { return m_zoom; }
            // Size is recomputed from the new zoom before invalidating, so this control's size
            // matches what RenderCopyControl_BoundsChanged expects.
            set { 
                m_zoom = value;
                Size = getZoomedSize();
                Invalidate();
            }
        }
        public bool isZoomed()
        {
            return (m_zoom.X != 1.0f || m_zoom.Y != 1.0f);
        }

        Size getZoomedSize()
        {
            Size otherSize = m_otherControl.Size;
            // Each side is rounded up. A 101×50 source at zoom 1.5 gives 151.5 → 152 and 75 → 75,
            // so 152×75.
            return new Size((int)Math.Ceiling(otherSize.Width * Zoom.X), (int)Math.Ceiling(otherSize.Height * Zoom.Y));
        }

        void RenderCopyControl_BoundsChanged(Control obj)
        {
            // We cannot change the width or height once we're sizing for a zoom, since we've setup for it
            Size zoomedSize = getZoomedSize();
            // Only a zoomed control is checked; at zoom 1×1 its size may be changed freely.
            if (isZoomed())
            {
                if (zoomedSize.Width != Size.Width || zoomedSize.Height != Size.Height)
                    throw new Exception("You should not change the size of a zoomed control");
            }
        }

        /// <summary>
        /// Follows every bounds change of the source, keeping the zoomed size in step.
        /// </summary>
        void m_otherControl_BoundsChanged(Control obj)
        {
            Size = getZoomedSize();
            Invalidate();
        }


        protected override void UpdateVisualList(List<RenderItem> visualList)
        {
            // The source rectangle has the source's size, placed at the screen position of its
            // client origin.
            Rectangle screenLocation = m_otherControl.Bounds;
            screenLocation.Location = m_otherControl.ClientToScreen(new Point(0, 0));
            RenderItem ri = RenderSystem.CreateRenderable(m_otherControl.TopLevelControl.TextureName, screenLocation, RenderSystem.Premultiply(m_shading));
            
            Rectangle localLocation = Bounds;
            // The destination spans this control's own width and height from its local origin.
            // Drawing the source rectangle into it is what gives the zoom.
            ri.destRect = new Vector4(0.0f,0.0f,localLocation.Width, localLocation.Height);
            visualList.Add(ri);
            
            base.UpdateVisualList(visualList);
        }
    }
}
