/*
 * Contract for drawing a control's background by appending render items to a list.
 */
using System.Collections.Generic;

namespace GUISystem
{
    public interface IBackgroundRenderer
    {
        void Render(Control control, List<RenderItem> visualList);
    }
}
