/*
 * Layout strategy that sizes the associated control's client area to wrap one chosen control plus
 * fixed padding on each side, and moves that control to sit inside the padding.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GUISystem
{
    public class PaddingLayoutManager : LayoutManager
    {
        private Point m_upperLeftPadding;
        private Point m_bottomRightPadding;

        private Control m_padAroundControl;

        public PaddingLayoutManager(Control controlToPadAround, Point upperLeftPadding, Point bottomRightPadding)
        {
            m_upperLeftPadding = upperLeftPadding;
            m_bottomRightPadding = bottomRightPadding;
            m_padAroundControl = controlToPadAround;
        }

        public override void PerformLayout(Control associatedControl)
        {
            // Children are laid out first so the padded control's Bounds already hold their final
            // size when the wrapping size is computed from them.
            associatedControl.PerformLayoutOnChildren();

            Control control = m_padAroundControl;

            Rectangle b = control.Bounds;

            int width = b.Width + m_upperLeftPadding.X + m_bottomRightPadding.X;
            int height = b.Height + m_upperLeftPadding.Y + m_bottomRightPadding.Y;

            // Example: bounds 100x40 with upper-left padding (5,3) and bottom-right padding (7,2)
            // give a client size of 112x45 and place the control at (5,3).
            b.Location = m_upperLeftPadding;

            associatedControl.ClientSize = new Size(width, height);
            control.Bounds = b;
        }
    }
}
