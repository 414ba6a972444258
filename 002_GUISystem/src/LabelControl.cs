/*
 * Shows a text string in a control that ignores the mouse. The label measures its text whenever
 * the text, font or layout changes. For Fitted and FittedVertical layouts, it resizes itself to
 * the measured text. When drawing, it places the text inside the client area according to the
 * layout.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GUISystem
{
	public class LabelControl : Control
	{
		/// <summary>
		/// Shared by every label and cleared before each measurement call, so its contents are only
		/// meaningful right after one.
		/// </summary>
		static List<Point> s_measurements = new List<Point>();

		public LabelControl( string text ) : base() {
			Text = text;
			MouseTransparent = true; // label controls don't care about the mouse
		}

		public LabelControl( string text, LayoutManager layoutManager ) : base( layoutManager ) {
			// Only this constructor replaces a null text with an empty string; the single-argument
			// one passes null through.
			if( text == null ) text = "";
			Text = text;
			MouseTransparent = true; // label controls don't care about the mouse
		}

		public LabelControl() : this( "" ) {
		}


		public LabelControl( LayoutManager layoutManager ) : this( "", layoutManager ) { }

		public LabelControl( string text, Color color, string font ) : this( text ) {
			StandardColor = color;
			Font = RenderSystem.GetFontByName( font );
		}

		ContentLayout m_layout = ContentLayout.Fitted; // fit to text by default
		public ContentLayout TextLayout {
			get { return m_layout; }
			set {
				ControlUtilities.VerifyValidContentLayout( value );
				m_layout = value;
				// Only the fitted layouts depend on the text size, so other layouts skip
				// remeasuring here.
				if( m_layout == ContentLayout.Fitted || m_layout == ContentLayout.FittedVertical ) OnAutoSizeRecalc();
			}
		}
		int m_textHeight;
		int m_textWidth;

		/// <summary>
		/// Measurement is deferred until the label is attached to a top-level control and has a
		/// font. Fitted measures the text in a 2000x2000 box, taking both dimensions from it. Every
		/// other layout keeps the current client width and measures the wrapped height at
		/// Bounds.Width.
		/// </summary>
		protected override void OnAutoSizeRecalc() {
			if( AttachedToTopLevelControl && Font != null ) { // no worries if we're not, we'll recalc this once attached
				if( m_layout == ContentLayout.Fitted ) {
					s_measurements.Clear();
					Size textDims = RenderSystem.DrawAndMeasureStringInBox( null, s_measurements, Font, Text, new Rectangle( 0, 0, 2000, 2000 ), Color.White );
					m_textWidth = textDims.Width;
					m_textHeight = textDims.Height;
				} else {
					m_textWidth = ClientWidth;
					s_measurements.Clear();
					Size textDims = RenderSystem.DrawAndMeasureStringInBox( null, s_measurements, Font, Text, new Rectangle( 0, 0, Bounds.Width, 2000 ), Color.White );
					m_textHeight = textDims.Height;
				}
				// Setting ClientSize triggers another layout pass that normally calls this method
				// again; it settles because the second measurement gives the same size.
				if( m_layout == ContentLayout.Fitted || m_layout == ContentLayout.FittedVertical )
					ClientSize = new Size( m_textWidth, m_textHeight ); // this will relayout us again, so typically OnAutoSizeRecalc will get called again... just be careful with an infinite loop here
			}
			base.OnAutoSizeRecalc();
		}

		protected override void OnFontChanged() {
			OnAutoSizeRecalc();
			base.OnFontChanged();
		}
		protected override void OnTextChanged() {
			OnAutoSizeRecalc();
			base.OnTextChanged();
		}

		protected override void UpdateVisualList( List<RenderItem> visualList ) {
			base.UpdateVisualList( visualList );
			if( Font == null ) throw new NotSupportedException( "Font not set" );
			// Example: a 100x20 client, 40x10 text and MiddleCenter give location (30,5) and a
			// 70x15 text box reaching to the right and bottom edges.
			Point textLocation = ControlUtilities.ComputeContentLocation( m_layout, ClientSize, m_textWidth, m_textHeight );
			Rectangle textRect = new Rectangle( textLocation.X, textLocation.Y, Bounds.Width - textLocation.X, Bounds.Height - textLocation.Y );
			RenderSystem.DrawAndMeasureStringInBox( visualList, null, Font, Text, textRect, ForegroundColor );
		}

	}
}
