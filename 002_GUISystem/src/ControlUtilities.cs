/*
 * Validates content layout values and turns a layout plus content and bounds sizes into a top-left
 * offset inside the bounds. The offset's vertical part is chosen from one bit group of the layout
 * value and its horizontal part from another.
 */
using System;
using Microsoft.Xna.Framework;

namespace GUISystem
{
	static class ControlUtilities
	{
		/// <summary>
		/// Throws ArgumentException for any value outside the listed members, such as an arbitrary
		/// integer cast to ContentLayout.
		/// </summary>
		public static void VerifyValidContentLayout( ContentLayout layout ) {
			switch( layout ) {
				case ContentLayout.TopLeft:
				case ContentLayout.TopCenter:
				case ContentLayout.TopRight:
				case ContentLayout.MiddleLeft:
				case ContentLayout.MiddleCenter:
				case ContentLayout.MiddleRight:
				case ContentLayout.BottomLeft:
				case ContentLayout.BottomCenter:
				case ContentLayout.BottomRight:
				case ContentLayout.Fitted:
				case ContentLayout.FittedVertical:
					return;
				default:
					throw new ArgumentException( "Bad layout style" );
			}
		}

		public static Point ComputeContentLocation( ContentLayout layout, Size bounds, int contentWidth, int contentHeight ) {
			// The bits under 0x30 select the row, and are compared with the Left member of each
			// row; any other pattern reaches the default case and throws.
			int styleY = ( int )layout & 0x30;
			switch( styleY ) {
				case ( int )ContentLayout.TopLeft:
					styleY = 0;
					break;
				case ( int )ContentLayout.MiddleLeft:
					{
						int halfHeight = contentHeight / 2;
						styleY = bounds.Height / 2 - halfHeight;
					}
					break;
				case ( int )ContentLayout.BottomLeft:
					styleY = bounds.Height - contentHeight;
					break;
				default:
					throw new Exception( "unreachable" );
			}
			// Example for MiddleCenter with 100x40 bounds and 30x11 content: y = 20 - 11/2 = 15, x
			// = 50 - 30/2 = 35; integer division rounds each half down, and content larger than
			// the bounds gives a negative offset.
			int styleX = ( int )layout & 0x03;
			switch( styleX ) {
				case ( int )ContentLayout.TopLeft:
					styleX = 0;
					break;
				case ( int )ContentLayout.TopCenter:
					{
						int halfWidth = contentWidth / 2;
						styleX = bounds.Width / 2 - halfWidth;
					}
					break;
				case ( int )ContentLayout.TopRight:
					styleX = bounds.Width - contentWidth;
					break;
				default:
					throw new Exception( "unreachable" );
			}

			return new Point( styleX, styleY ); // relative the the anchor rect origin (bounds)
		}
	}
}
