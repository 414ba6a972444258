/*
 * Implements a scroll bar built from four supplied child controls: two step buttons, a thumb and a
 * slide area. Its position is held as a fraction from 0 to 1, and the integer CurrentScroll is
 * derived from that fraction and MaxScroll. Button clicks move by MinorScroll, and pressing the
 * slide area pages by MajorScroll while the mouse is held. Dragging the thumb moves the fraction
 * by pixels. Every change repositions the thumb, and the change event fires only when the integer
 * value changes.
 */
using System;
using Microsoft.Xna.Framework;

namespace GUISystem
{
	public class ScrollBar : Control
	{
		ButtonControl m_scrollUpButton;
		ButtonControl m_scrollDownButton;
		Control m_thumbControl;
		Control m_slideAreaControl;


		/// <summary>
		/// The child controls are reparented and wired before the layout flags are stored; the
		/// final OnClientSizeChanged call then lays everything out using those flags.
		/// </summary>
		public ScrollBar( ButtonControl scrollUpButton, ButtonControl scrollDownButton, Control thumbControl, Control slideAreaControl, bool fVertical, bool fAlwaysSnapped ) {
			m_scrollUpButton = scrollUpButton;
			m_scrollDownButton = scrollDownButton;
			m_thumbControl = thumbControl;
			m_slideAreaControl = slideAreaControl;

			m_scrollUpButton.Parent = this;
			m_scrollDownButton.Parent = this;
			m_slideAreaControl.Parent = this;
			m_thumbControl.Parent = this;

			m_scrollUpButton.Click += ( c ) => ScrollUpButtonClick( c );
			m_scrollUpButton.ClickOnCaptureRepeat = true;
			m_scrollUpButton.ClickOnMouseDown = true;

			m_scrollDownButton.Click += ( c ) => ScrollDownButtonClick( c );
			m_scrollDownButton.ClickOnCaptureRepeat = true;
			m_scrollDownButton.ClickOnMouseDown = true;

			m_thumbControl.MouseLDown += ( c, e ) => ThumbMouseDown( c, e );
			m_thumbControl.MouseLUp += ( c, e ) => ThumbMouseUp( c, e );
			m_thumbControl.MouseMove += ( c, e ) => ThumbMouseMove( c, e );

			m_slideAreaControl.MouseLDown += ( c, e ) => SlideAreaPress( c, e );
			m_slideAreaControl.MouseLUp += ( c, e ) => SlideAreaRelease( c, e );
			m_slideAreaControl.MouseCaptureRepeat += ( c, e ) => SlideAreaCaptureRepeat( c, e );

			MinorScroll = 1;
			MajorScroll = 10;

			m_fAlwaysSnapped = fAlwaysSnapped;
			m_fVertical = fVertical;

			OnClientSizeChanged();
		}

		void SlideAreaCaptureRepeat( Control arg1, MouseEvent arg2 ) {
			if( !arg1.MouseInControl ) return;
			bool fUp;
			if( m_fVertical ) {
				// A press beyond the thumb's proportional position pages towards larger values.
				// For example, with a fraction of 0.25 and a 200-pixel area the threshold is 50,
				// so a press at 120 adds MajorScroll.
				fUp = ( arg2.Location.Y > FloatingScrollPos * arg1.Bounds.Height );
			} else {
				fUp = ( arg2.Location.X > FloatingScrollPos * arg1.Bounds.Width );
			}
			// Paging repeats only while the pointer stays on the side first pressed, so it stops
			// once the thumb passes the pointer.
			if( fUp != m_fFastScrollDirectionUp ) return;
			CurrentScroll = CurrentScroll + ( fUp ? 1 : -1 ) * MajorScroll;
		}

		void SlideAreaRelease( Control arg1, MouseEvent arg2 ) {
			if( GUI.Capture == arg1 ) {
				GUI.Capture = null;
			}
		}

		void SlideAreaPress( Control arg1, MouseEvent arg2 ) {
			GUI.Capture = arg1;
			bool fUp;
			if( m_fVertical ) {
				fUp = ( arg2.Location.Y > FloatingScrollPos * arg1.Bounds.Height );
			} else {
				fUp = ( arg2.Location.X > FloatingScrollPos * arg1.Bounds.Width );
			}
			m_fFastScrollDirectionUp = fUp;
			CurrentScroll = CurrentScroll + ( fUp ? 1 : -1 ) * MajorScroll;
		}

		/// <summary>
		/// The bar itself never takes mouse input, and the setter ignores assignments; only its
		/// child controls receive mouse events.
		/// </summary>
		public override bool MouseTransparent {
			get { return true; }
			set { }
		}

		protected override void OnClientSizeChanged() {
			{ // Fix up the arrows
				Rectangle r = m_scrollUpButton.Bounds;
				r.X = 0;
				r.Y = 0;
				m_scrollUpButton.Bounds = r;
			}

			Rectangle sizer = m_scrollDownButton.Bounds;
			sizer.X = ClientWidth - sizer.Width;
			sizer.Y = ClientHeight - sizer.Height;
			m_scrollDownButton.Bounds = sizer;

			// Fix up the slide area
			sizer = m_slideAreaControl.Bounds;
			if( m_fVertical ) {
				// Example: a 200-pixel bar with 16-pixel buttons gives a 168-pixel slide area,
				// which MiddleCenter places at 100 - 84 = 16.
				sizer.Height = ClientHeight - m_scrollUpButton.Bounds.Height - m_scrollDownButton.Bounds.Height;
			} else {
				sizer.Width = ClientWidth - m_scrollUpButton.Bounds.Width - m_scrollDownButton.Bounds.Width;
			}
			sizer.Location = ControlUtilities.ComputeContentLocation( ContentLayout.MiddleCenter, ClientSize, sizer.Width, sizer.Height );
			m_slideAreaControl.Bounds = sizer;

			// Layout the thumb to the zeroth position
			sizer = m_thumbControl.Bounds;
			sizer.Location = ControlUtilities.ComputeContentLocation( ContentLayout.MiddleCenter, ClientSize, sizer.Width, sizer.Height );
			m_thumbControl.Bounds = sizer;
			LayoutThumb();

			base.OnClientSizeChanged();
		}

		void ThumbMouseUp( Control arg1, MouseEvent arg2 ) {
			if( GUI.Capture == arg1 ) {
				// Assigning the value to itself rounds the fraction to the nearest whole scroll
				// step.
				CurrentScroll = CurrentScroll; // Snap it (in case we might need to)
				GUI.Capture = null;
			}
		}

		void ThumbMouseMove( Control arg1, MouseEvent arg2 ) {
			if( GUI.Capture == arg1 ) {
				int motion;
				if( m_fVertical ) {
					motion = arg2.Location.Y - m_locOfInitialThumbDrag;
				} else {
					motion = arg2.Location.X - m_locOfInitialThumbDrag;
				}
				// Example: with 150 pixels of thumb travel, a 15-pixel motion adds 0.1 to the
				// fraction before clamping.
				FloatingScrollPos += motion * FloatingScrollPerPixel;
				if( m_fAlwaysSnapped ) {
					CurrentScroll = CurrentScroll; // Snap it
				}
			}
		}

		void ThumbMouseDown( Control arg1, MouseEvent arg2 ) {
			if( arg1.MouseInControl ) {
				GUI.Capture = arg1;
				if( m_fVertical ) {
					m_locOfInitialThumbDrag = arg2.Location.Y;
				} else {
					m_locOfInitialThumbDrag = arg2.Location.X;
				}
			}
		}

		void ScrollDownButtonClick( Control obj ) {
			CurrentScroll += MinorScroll;
		}

		void ScrollUpButtonClick( Control obj ) {
			CurrentScroll -= MinorScroll;
		}

		public int MinorScroll { get; set; }
		public int MajorScroll { get; set; }

		int m_maxScroll;
		public int MaxScroll {
			get {
				return m_maxScroll;
			}
			set {
				// The stored fraction is kept, so CurrentScroll rescales; for example, a fraction
				// of 0.5 reads as 5 with a maximum of 10 and as 10 with a maximum of 20.
				m_maxScroll = value;
			}
		}

		public event Action<ScrollBar> CurrentScrollChanged;
		public int CurrentScroll {
			get {
				// Math.Round rounds halves to even, so 2.5 reads as 2 and 3.5 as 4.
				return ( int )Math.Round( FloatingScrollPos * MaxScroll );
			}
			set {
				// A zero maximum forces the fraction to 0, and out-of-range values are clamped by
				// FloatingScrollPos, so -3 becomes 0.
				FloatingScrollPos = MaxScroll == 0 ? 0d : ( ( double )value ) / ( double )( MaxScroll );
			}
		}
		protected virtual void OnCurrentScrollChanged() {
			if( CurrentScrollChanged != null ) CurrentScrollChanged( this );
		}

		int m_locOfInitialThumbDrag;

		int MaxScrollPixel {
			get {
				if( m_fVertical ) {
					return ( m_slideAreaControl.Bounds.Height - m_thumbControl.Bounds.Height );
				} else {
					return ( m_slideAreaControl.Bounds.Width - m_thumbControl.Bounds.Width );
				}
			}
		}
		double FloatingScrollPerPixel {
			get {
				return 1.0d / ( MaxScrollPixel );
			}
		}

		double m_curScrollReal;
		bool m_fVertical;
		bool m_fAlwaysSnapped;
		bool m_fFastScrollDirectionUp;
		double FloatingScrollPos {
			get {
				return m_curScrollReal;
			}
			set {
				// The old integer value is captured before storing, so listeners are told only
				// about whole-step changes, not sub-step drags.
				double fixed01 = Math.Min( Math.Max( value, 0d ), 1d );
				int oldScroll = CurrentScroll;
				m_curScrollReal = fixed01;
				LayoutThumb();
				if( CurrentScroll != oldScroll )
					OnCurrentScrollChanged();
			}
		}

		void LayoutThumb() {
			Rectangle sizer = m_thumbControl.Bounds;
			// Example: a fraction of 0.4 with 150 pixels of travel puts the thumb 60 pixels past
			// the slide area's start.
			int relScrollPosPixels = ( int )Math.Round( FloatingScrollPos * MaxScrollPixel );
			if( m_fVertical ) {
				sizer.Y = m_slideAreaControl.Bounds.Y + relScrollPosPixels;
			} else {
				sizer.X = m_slideAreaControl.Bounds.X + relScrollPosPixels;
			}
			m_thumbControl.Bounds = sizer;
		}

	}
}
