/*
 * Represents a straight line as a GUI control whose Bounds are the line's bounding box plus a
 * margin, and draws the line in control-local coordinates. Every endpoint change goes through
 * recalcSize, which keeps Bounds and the local draw points in step. UpdateVisualList then adds the
 * line to the render list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GUISystem;
using Microsoft.Xna.Framework;

namespace HedgeWizard
{
	public class LineControl : GUISystem.Control
	{
		Vector2 _start;
		public Vector2 start
		{
			set
			{
				_start = value;
				recalcSize();
			}
			get
			{
				return _start;
			}
		}
		Vector2 _end;
		public Vector2 end
		{
			set
			{
				_end = value;
				recalcSize();
			}
			get
			{
				return _end;
			}
		}

		/// <summary>
		/// Margin added on every side of the box, so a horizontal or vertical line still gets a
		/// nonzero area.
		/// </summary>
		static int fluffBounds = 2; // # of pixels of fluff
		public float thickness;
		public void setEndPoints(Vector2 start, Vector2 end)
		{
			this._start = start;
			this._end = end;
			recalcSize ();
		}

		/// <summary>
		/// Example: start (10.5, 20) and end (3, 8) give Bounds (1, 6, 12, 16) and draw points
		/// (9.5, 14) and (2, 2). Thickness is not counted in the size.
		/// </summary>
		public void recalcSize()
		{
			Bounds = new Rectangle(
				util.trunc(System.Math.Min(start.X, end.X)) - fluffBounds, 
				util.trunc(System.Math.Min(start.Y, end.Y)) - fluffBounds, 
				util.ceiling(System.Math.Max(start.X, end.X) - System.Math.Min(start.X, end.X)) + 2 * fluffBounds, 
				util.ceiling(System.Math.Max(start.Y, end.Y) - System.Math.Min(start.Y, end.Y)) + 2 * fluffBounds
				);

			_drawStart = new Vector2(start.X - Bounds.X, start.Y - Bounds.Y);
			_drawEnd = new Vector2(end.X - Bounds.X, end.Y - Bounds.Y);
		}

		Vector2 _drawStart;
		Vector2 _drawEnd;
		
		public LineControl(Vector2 start, Vector2 end, float thickness, Color color)
		{
			this._start = new Vector2(start.X, start.Y);
			this._end = new Vector2(end.X, end.Y);
			this.thickness = thickness;
			this.StandardColor = color;
			recalcSize();
		}

		protected override void UpdateVisualList(List<GUISystem.RenderItem> visualList)
		{
			GUISystem.RenderSystem.Line(visualList, _drawStart, _drawEnd, thickness, StandardColor);
			base.UpdateVisualList(visualList);
		}
	}
}
