/*
 * Turns left-button mouse events into the Click event. A press inside the hot area takes the GUI
 * capture. Click then fires on the press when ClickOnMouseDown is set, otherwise on a release
 * inside the area while still captured, and also on each capture repeat inside the area when
 * ClickOnCaptureRepeat is set.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GUISystem
{
	public class ButtonControl : Control
	{
		public event Action<Control> Click;

		public bool ClickOnCaptureRepeat { get; set; }
		public bool ClickOnMouseDown { get; set; }

		public ButtonControl ()
		{
			this.MouseTransparent = false;
		}
		public ButtonControl (LayoutManager layoutManager) : base (layoutManager)
		{
			this.MouseTransparent = false;
		}

		protected override void OnMouseLDown (MouseEvent me)
		{
			if (HotAreaHitTest (me.Location)) { GUI.Capture = this; }
			if (this.ClickOnMouseDown) {
				if (Click != null) Click (this);
			}
			this.Invalidate ();
			base.OnMouseLDown (me);
		}

		protected override void OnMouseLUp (MouseEvent me)
		{
			if (!ClickOnMouseDown) {
				if (HotAreaHitTest (me.Location) && GUI.Capture == this) {
					if (Click != null) Click (this);
				}
			}
			// Capture is cleared on every release, whether or not a click fired, so a later
			// release cannot click without a new press.
			GUI.Capture = null;
			this.Invalidate ();
			base.OnMouseLUp (me);
		}

		protected override void OnMouseCaptureRepeat (MouseEvent me)
		{
			if (ClickOnCaptureRepeat && HotAreaHitTest (me.Location) && GUI.Capture == this) {
				if (Click != null) Click (this);
			}
			base.OnMouseCaptureRepeat (me);
		}

		protected virtual bool HotAreaHitTest (Point location)
		{
			return Util.PointInRect (this.NonClientBounds, location);
		}
	}
}
