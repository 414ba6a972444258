using System;
using System.Collections.Generic;

namespace GUISystem
{
  /// <summary>
  /// A Control which takes over a whole screen
  /// TopLevelControls are not rendered. Instead, use TopLevelControl.Render() to render it at the beginning 
  /// if each frame.
  /// </summary>
  public class TopLevelControl : Control
  {
    internal Dictionary<Control, int> invalidControls = new Dictionary<Control, int>();
    internal bool validatingControls;
    internal String cursor;
    internal Microsoft.Xna.Framework.Point cursorHotSpot = new Microsoft.Xna.Framework.Point();

    public TopLevelControl(int width, int height, int renderLevel)
    {
      // m_renderLevel must stay negative while Bounds is assigned below, because OnBoundsChanged
      // throws once it is non-negative. It is only set to renderLevel after Bounds is in place.
      m_renderLevel = -1;
      if (renderLevel < 0)
        throw new ArgumentException();

      topLevelControl = this;
      this.Bounds = new Microsoft.Xna.Framework.Rectangle(0, 0, width, height);
      m_renderLevel = renderLevel;

      // Level 0 gets no render target of its own, and its TextureName stays null.
      if (renderLevel > 0)
      {
        m_target = 
          new Microsoft.Xna.Framework.Graphics.RenderTarget2D(RenderSystem.GraphicsDevice, 
          width, height, false, 
          Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color, 
          Microsoft.Xna.Framework.Graphics.DepthFormat.Depth16);
        // Binding and then releasing the target leaves the device with its default target bound
        // when the constructor returns.
        RenderSystem.GraphicsDevice.SetRenderTarget(m_target);
        RenderSystem.GraphicsDevice.SetRenderTarget(null);
        // The name comes from the level, so level 2 gives "TopLevelControl2". Two controls with
        // the same level register the same name.
        m_textureName = "TopLevelControl" + renderLevel.ToString();
        RenderSystem.AddTexture(m_textureName, m_target);
      }
    }

    internal int m_renderLevel = -1;
    internal Microsoft.Xna.Framework.Graphics.RenderTarget2D m_target = null;
    internal String m_textureName;
    /// <value>The texture name for the render target.</value>
    public String TextureName { get { return m_textureName; } }

    protected override void OnBoundsChanged()
    {
      // After construction, any change to Bounds throws.
      if (m_renderLevel >= 0)
        throw new InvalidOperationException("Setting the size of TopLevelControls is forbidden.");
      base.OnBoundsChanged();
    }

    /// <summary>
    /// Should always allways return true so that all mouse evenst are relayed to a child control.
    /// </summary>
    public override bool MouseTransparent
    {
      get
      {
        // The setter still passes the value to the base, but this getter ignores it.
        return true;
      }
      set
      {
        base.MouseTransparent = value;
      }
    }

    /// <summary>
    /// Draws the top level control and all that is beneith it.
    /// This should be called at some point each frame before the draw calls.
    /// </summary>
    public void Render()
    {
      RenderInternal();
      // Resets the device to its default target so that later draw calls in the frame do not go
      // into this control's texture.
      RenderSystem.GraphicsDevice.SetRenderTarget(null);
    }

    /// <summary>
    /// Does the dirty work of drawing.
    /// </summary>
    internal void RenderInternal()
    {
      GUI.SwitchTarget(m_renderLevel);

      // Make sure something is in the visual list
      if (VisualList.Count == 0)
      {
        // An empty visual list is marked valid and then invalidated, which forces it through the
        // validation pass below.
        VisualListValid = true;
        this.Invalidate();
      }

      // make any required layout changes
      this.ExecuteLayoutList();

      // validate any invalidated controls
      validatingControls = true;

      // A foreach over invalidControls throws if the dictionary changes during the loop.
      // validatingControls is true for exactly the length of this pass. Controls with no
      // TopLevelControl are skipped, except this control itself.
      foreach (KeyValuePair<Control, int> kvp in invalidControls)
      {
        Control con = kvp.Key;
        if (((con.TopLevelControl != null) ||
            (con == this)))
        {
          con.ValidateVisualList();
        }
      }
      
      // Cleared only after the whole pass, so every entry is visited exactly once per frame.
      invalidControls.Clear();
      validatingControls = false;

      // Render the list
      RenderSystem.RenderList(this);
    }

    protected override void OnMouseMove(MouseEvent me)
    {
      // The cursor glyph is placed at the mouse position, so every mouse move has to rebuild the
      // visual list.
      this.Invalidate();
      base.OnMouseMove(me);
    }

    /// <value>The name of the cursor bitmap associated with this TopLevelControl.</value>
    public String Cursor
    {
      get { return cursor; }
      set { cursor = value; }
    }

    /// <value>The offset of the cursor point.</value>
    public Microsoft.Xna.Framework.Point CursorHotSpot
    {
      get { return cursorHotSpot; }
      set { cursorHotSpot = value; }
    }

    protected override void UpdateVisualList(List<RenderItem> visualList)
    {
      base.UpdateVisualList(visualList);
      // With no Cursor set, no glyph is drawn. The hot spot is subtracted from the mouse position
      // so that the hot spot lands on the pointer. For example, mouse (100,50) with hot spot (4,2)
      // draws the glyph at (96,48).
      if (Cursor != null)
      {
        Microsoft.Xna.Framework.Point loc = GUI.MouseLocation;
        loc.X -= cursorHotSpot.X;
        loc.Y -= cursorHotSpot.Y;
        RenderSystem.Glyph(visualList, loc, Cursor);
      }
    }
  }
}
