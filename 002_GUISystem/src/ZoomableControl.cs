using Microsoft.Xna.Framework;

namespace GUISystem
{
	/// <summary>
	/// A control that a ZoomHolderControl places: its VirtualPosition is scaled by the zoom level and its CenterPoint
	/// lands on that spot.
	/// </summary>
	public class ZoomableControl : Control
	{
		/// <value>Where the control sits at zoom level 1.</value>
		public Vector2 VirtualPosition { get; set; }

		/// <value>The point of the control that is placed on the zoomed position.</value>
		public Point CenterPoint { get; set; }

		/// <summary>
		/// The zoom level of the holder has changed.
		/// </summary>
		protected internal virtual void OnZoomChange ()
		{
			// Overrides should call this base method, or the control is not invalidated after a
			// zoom change.
			Invalidate ();
		}
	}
}
