/*
 * Places its zoomable children at virtual positions scaled by one zoom level. Add and remove
 * notifications keep a list of the ZoomableControl children. A private layout manager lays out the
 * children and then positions them, and changing ZoomLevel invalidates the layout and notifies
 * each tracked child.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GUISystem
{
	public class ZoomHolderControl : Control
	{
		private float m_zoomlevel = 1.0f;
		internal List<ZoomableControl> m_zoomChildren = new List<ZoomableControl> ();

		#region Layout managers

		private class ZoomLayoutManager : LayoutManager
		{
			ZoomHolderControl m_zoomHolder;

			public ZoomLayoutManager (ZoomHolderControl zoomHolder)
			{
				m_zoomHolder = zoomHolder;
			}

			public override void PerformLayout (Control associatedControl)
			{
				associatedControl.PerformLayoutOnChildren ();
				m_zoomHolder.PositionChildren ();
			}
		}

		#endregion

		/// <summary>
		/// Constructs a new zoom holder control.
		/// </summary>
		public ZoomHolderControl ()
		{
			this.LayoutManager = new ZoomLayoutManager (this);
			this.RequestChildListChangeNotification ();
		}

		protected override void OnAddChild (Control child)
		{
			ZoomableControl zoomChild = child as ZoomableControl;
			if (zoomChild != null) {
				m_zoomChildren.Add (zoomChild);
			}
		}

		protected override void OnRemoveChild (Control child)
		{
			ZoomableControl zoomChild = child as ZoomableControl;
			if (zoomChild != null) {
				m_zoomChildren.Remove (zoomChild);
			}
		}

		private void PositionChildren ()
		{
			for (int i = 0; i < m_zoomChildren.Count; ++i) {
				ZoomableControl child = m_zoomChildren[i];
				Vector2 virtualPos = child.VirtualPosition;
				Point centerPoint = child.CenterPoint;
				// The virtual position is scaled by the zoom, then shifted by CenterPoint so that
				// point lands on the scaled position. Virtual (100, 40) at zoom 2 with center (10,
				// 10) gives (190, 70); the casts truncate toward zero.
				child.Location = new Point ((int) (virtualPos.X * m_zoomlevel - centerPoint.X),
					(int) (virtualPos.Y * m_zoomlevel - centerPoint.Y));
			}
		}

		/// <summary>
		/// Controls the zoom level from this node down.
		/// </summary>
		public float ZoomLevel {
			get { return m_zoomlevel; }
			set {
				// Setting the same value does nothing. Otherwise the layout is invalidated,
				// because positions are recomputed only through the layout manager.
				if (m_zoomlevel != value) {
					this.m_zoomlevel = value;

					InvalidateLayout ();

					for (int i = 0; i < m_zoomChildren.Count; ++i) {
						ZoomableControl child = m_zoomChildren[i];
						child.OnZoomChange ();
					}
				}
			}
		}
	}
}
