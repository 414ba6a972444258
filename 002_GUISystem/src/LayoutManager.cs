using System;
using Microsoft.Xna.Framework;


namespace GUISystem
{
    public abstract class LayoutManager
    {
        public abstract void PerformLayout(Control associatedControl);
    };

    //////////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// A layout manager that stacks controls in a given direction.
    /// </summary>
    public class StackingLayoutManager : LayoutManager
    {
        private int  m_minimumSizeStackDirection;
        private ContentLayout m_layoutArrangement;
        private Boolean  m_fVertical = false;
        private Boolean  m_fExpandToFillNonStackDirection = false;


        /// <summary>
        /// Fitted and FittedVertical layouts, and any flag outside the four handled below, throw.
        /// minimumSizeStackDirection is a lower bound on the container's client size along the
        /// stack.
        /// </summary>
        public StackingLayoutManager(ContentLayout layout, StackLayoutManagerFlags flags, int minimumSizeStackDirection) : base()
        {
            m_minimumSizeStackDirection = minimumSizeStackDirection;

            ControlUtilities.VerifyValidContentLayout(layout);

            // Note - unlike the GridLayoutManager, this control does not support fitted layouts. This is because the items in the stack
            // would be given more or less space than they want.
            if(layout == ContentLayout.Fitted || layout == ContentLayout.FittedVertical)
            {
                throw new NotSupportedException("StackingLayoutManager does not support fitted");
            }

            // Container will be owning this struct
            m_layoutArrangement = layout;

            switch(flags)
            {
                case StackLayoutManagerFlags.Horizontal: 
                    m_fVertical = false;
                    m_fExpandToFillNonStackDirection = false;
                    break;
                case StackLayoutManagerFlags.HorizontalExpandToFillVertical:
                    m_fVertical = false;
                    m_fExpandToFillNonStackDirection = true;
                    break;
                case StackLayoutManagerFlags.Vertical:
                    m_fVertical = true;
                    m_fExpandToFillNonStackDirection = false;
                    break;
                case StackLayoutManagerFlags.VerticalExpandToFillHorizontal:
                    m_fVertical = true;
                    m_fExpandToFillNonStackDirection = true;
                    break;
                default:
                    throw new NotSupportedException("StackingLayoutManager does not support that stacking layout manager flag");
            }
        }

        // Some helper methods to work with either the horizontal or vertical stacking directions
        // If the stackdirection is vertical, changes and reads dimensions vertically 
        // Different between stacking (vertical vs horizontal), we call this nonstackdirection (horizontal, if stacking is vertical, and vice versa)
        private int GetControlSizeStackDirection(Control ctl)
        {
            if (m_fVertical) 
            {
                return ctl.Height;
            }
            else
            {
                return ctl.Width;
            }
        }
        private int GetControlSizeNonStackDirection(Control ctl)
        {
            if (!m_fVertical) 
            {
                return ctl.Height;
            }
            else
            {
                return ctl.Width;
            }
        }
        private int GetControlClientSizeNonStackDirection(Control ctl)
        {
            if (!m_fVertical) 
            {
                return ctl.ClientHeight;
            }
            else
            {
                return ctl.ClientWidth;
            }
        }
        private void SetControlSizeStackDirection(Control ctl, int size)
        {
            if (m_fVertical)
            {
                ctl.Height = size;
            }
            else
            {
                ctl.Width = size;
            }
        }
        private void SetControlClientSizeStackDirection(Control ctl, int size)
        {
            if (m_fVertical)
            {
                ctl.ClientHeight = size;
            }
            else
            {
                ctl.ClientWidth = size;
            }
        }
        private void SetControlSizeNonStackDirection(Control ctl, int size)
        {
            if (!m_fVertical)
            {
                ctl.Height = size;
            }
            else
            {
                ctl.Width = size;
            }
        }
        private void SetControlLocationNonStackDirection(Control ctl, int location)
        {
            Rectangle r = ctl.Bounds;
            if (!m_fVertical)
            {
                r.Y = location;
            }
            else
            {
                r.X = location;
            }
            ctl.Bounds = r;
        }
        private Point AdjustStackDirectionPoint(Point pt, int adjust)
        {
            if (m_fVertical)
            {
                pt.Y += adjust;
            }
            else
            {
                pt.X += adjust;
            }
            return pt;
        }

        public override void PerformLayout(Control associatedControl)
        {
            int     stackSize         = 0;
            Point   startContentPoint = new Point(0, 0);
            int     maxHeightWidth    = 0; // either height or width depending on which stack direction we use
            Size    childSize;

            // The algorithm...
            // We must examine all dimensions of each child (width and height)

            // 1) Sum the stack direction size of all controls
            // 2) Determine the non-stack direction size based on the layout manager flag
            // 3) Position the controls based on 1 & 2
            associatedControl.PerformLayoutOnChildren();

            // Example for a vertical stack with child heights 20 and 30 and widths 50 and 80:
            // stackSize is 50 and maxHeightWidth is 80.
            foreach (Control ctl in associatedControl.ChildControls)
            {
                stackSize += GetControlSizeStackDirection(ctl);
                if (GetControlSizeNonStackDirection(ctl) > maxHeightWidth)
                {
                    maxHeightWidth = GetControlSizeNonStackDirection(ctl);
                }
            }

            // Default to the sum of all the controls, but if m_minimumSizeStackDirection is greater than this,
            // use that as the minimum size in the stack direction.
            // We must use Math.Max here, because the GUIButton needs to adjust its ContentSize using the Bounds, 
            // which cannot shrink below the content size.
            SetControlClientSizeStackDirection(associatedControl, Math.Max(stackSize, m_minimumSizeStackDirection));

            if (m_fExpandToFillNonStackDirection) 
            {
                // When expanding, the block spans the container's whole client extent across the
                // stack.
                maxHeightWidth = GetControlClientSizeNonStackDirection(associatedControl);
            }

            // Places the whole block, stack total by widest child, inside the client area using
            // the layout arrangement.
            startContentPoint = ControlUtilities.ComputeContentLocation(m_layoutArrangement, associatedControl.ClientSize, (m_fVertical ? maxHeightWidth : stackSize), (!m_fVertical ? maxHeightWidth : stackSize));
            foreach (Control ctl in associatedControl.ChildControls)
            {
                // If we're expanding to fill the non-stacking direction, go ahead and set it here.
                // We must do this before computing the actual position, because we might be right/bottom aligned in the 
                // expanded section.
                if(m_fExpandToFillNonStackDirection)
                {
                    // The width must be set before positioning, because right or bottom alignment
                    // below depends on it.
                    SetControlSizeNonStackDirection(ctl, GetControlClientSizeNonStackDirection(associatedControl));
                    maxHeightWidth = GetControlClientSizeNonStackDirection(associatedControl);
                    SetControlLocationNonStackDirection(ctl, 0);
                }

                if (m_fVertical)
                {
                    childSize = new Size(maxHeightWidth, GetControlSizeStackDirection(ctl));
                }
                else
                {
                    childSize = new Size(GetControlSizeStackDirection(ctl), maxHeightWidth);
                }

                // Each child is aligned within its own slot, which is the child's stack extent by
                // the block's non-stack extent.
                Point childBoundsPt = ControlUtilities.ComputeContentLocation(m_layoutArrangement, childSize, ctl.Bounds.Width, ctl.Bounds.Height);
                childBoundsPt = new Point(startContentPoint.X + childBoundsPt.X,
                                                     startContentPoint.Y + childBoundsPt.Y);
                ctl.Bounds = new Rectangle(childBoundsPt.X, childBoundsPt.Y, ctl.Bounds.Width, ctl.Bounds.Height);

                // Children are packed end to end with no spacing, each starting where the previous
                // one ends.
                startContentPoint = AdjustStackDirectionPoint(startContentPoint, GetControlSizeStackDirection(ctl));
            }
        } //PerformLayout

    };  // StackingLayoutManager
};  //GUISystem
