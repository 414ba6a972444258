/*
 * Layout strategy that leaves child positions untouched and only asks the control to lay out its
 * children.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GUISystem
{
    public class FixedLayoutManager : LayoutManager
    {
        public FixedLayoutManager()
        {
        }

        public override void PerformLayout(Control associatedControl)
        {
            associatedControl.PerformLayoutOnChildren();
        }
    }
}
