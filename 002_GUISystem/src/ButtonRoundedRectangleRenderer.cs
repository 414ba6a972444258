/*
 * Draws a button's background as one rounded rectangle inset by Shrinkage on every side. It uses
 * the Selected colour set while the pointer hovers over the control or while the control holds the
 * GUI capture, so a pressed button stays highlighted even when dragged off.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GUISystem
{
	public class ButtonRoundedRectangleRenderer : IBackgroundRenderer
	{
		public float EdgeRadius;
		public float EdgeThickness;
		public Color FillColor;
		public Color EdgeOuterColor;
		public Color EdgeInnerColor;
		public Color SelectedFillColor;
		public Color SelectedEdgeOuterColor;
		public Color SelectedEdgeInnerColor;
		public Vector2 Shrinkage;

		#region IBackgroundRenderer Members

		void IBackgroundRenderer.Render( Control control, List<RenderItem> visualList ) {

			// The inset applies on both sides, so each dimension shrinks by twice Shrinkage; for
			// example a 100x30 client with Shrinkage (4,2) gives a 92x26 rectangle drawn at (4,2).
			Vector2 extraSize = Shrinkage * 2f;

			Vector2 extents = new Vector2( control.ClientWidth, control.ClientHeight );
			extents = extents - extraSize;

			if( control.Hovering || ( GUI.Capture == control ) ) {
				RenderSystem.RoundedRect( visualList, Shrinkage, extents, EdgeRadius, EdgeThickness,
										  SelectedFillColor, SelectedEdgeInnerColor, SelectedEdgeOuterColor );
			} else {
				RenderSystem.RoundedRect( visualList, Shrinkage, extents, EdgeRadius, EdgeThickness,
										  FillColor, EdgeInnerColor, EdgeOuterColor );
			}
		}

		#endregion
	}
}
