using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GUISystem
{
	/// <summary>
	/// Control - abstract base class for nearly everything visible in the GUI
	/// Has control hierarchies.
	/// </summary>
	public class Control : IDisposable
	{
		#region Inherited Constructors

		/// <summary>
		/// Control Constructor
		/// </summary>
		public Control()
		{
			Init ();
		}
		
		/// <summary>
		/// Control Constructor - takes a layout manager
		/// </summary>
		/// <param name="layoutManager">Layout Manager to apply to this control</param>
		public Control(LayoutManager layoutManager) : base()
		{
			// Init must run first because the LayoutManager setter writes into the property
			// dictionary.
			Init();
			this.LayoutManager = layoutManager;
		}
		
		/// <summary>
		/// Initialization code common to all Control constructors
		/// </summary>
		private void Init()
		{
			m_propertyDictionary.Init ();
			// A new control has no TopLevelControl, so this only marks its visual list invalid.
			Invalidate();
		}
		
		#endregion
		
		#region Hierarchy Stuff
		
		private Control parentControl = null;
		private static List<Control> s_emptyChildControls = new List<Control>();
		/// <summary>
		/// Every childless control shares this one empty list, and a real list is only allocated
		/// when the first child is added. Code tells "has ever had children" by comparing
		/// references with this instance, so nothing may ever be added to it.
		/// </summary>
		private List<Control> childControls = s_emptyChildControls;
		
		// This is to allow the control to know if the tlc is attached to hwnd or no.
		// Performance vs memory tradeoff: upwards linked list vs attached list in tlc.
		internal TopLevelControl topLevelControl = null;

		/// <summary>
		/// Gets and sets this control's parent control
		/// </summary>
		public Control Parent
		{
			get
			{
				return parentControl;
			}
			set
			{
				// Can't have a top level control be a child.
				if (this is TopLevelControl)
				{
					throw new InvalidOperationException();
				}
				
				// Don't do anything if the control is being set to the same thing it already is
				if (value != parentControl)
				{
					// Remove it from the last parent (if it had one)
					if (parentControl != null)
					{
						// If this control was captured, release it.
						if (GUI.Capture == this)
						{
							GUI.Capture = null;
						}
						ForceMouseLeave();
                        parentControl.InvalidateLayout();
						
						parentControl.childControls.Remove(this);

						if ( parentControl.GetFlag ( ControlFlags1.NeedsControlAddRemoveNotification ) )
							parentControl.OnRemoveChild ( this );

						parentControl = null;
						
						PushDownTopLevelControl(null);

                        // Invalidate only queues a control whose list is marked valid, so the flag
                        // is forced true first. The control is already detached here, so the call
                        // just clears the flag.
                        VisualListValid = true;
						Invalidate();
					}
					
					// Add it to the new parent (if it is desired to set it to anything).
					if (value != null)
					{
						parentControl = value;
						// The parent's visual list is rebuilt because until now
						// AddChildrenToRenderList emitted no child jump for it. The new list stays
						// even if every child is later removed.
						if (parentControl.childControls == s_emptyChildControls)
						{
							parentControl.childControls = new List<Control>(5);
							parentControl.Invalidate();
						}

						parentControl.childControls.Add(this);

						if ( parentControl.GetFlag ( ControlFlags1.NeedsControlAddRemoveNotification ) )
							parentControl.OnAddChild ( this );

						PushDownTopLevelControl(parentControl.topLevelControl);

						InvalidateLayout();
                        // Forcing the flag true makes Invalidate queue this control with the new
                        // parent's top-level control.
                        VisualListValid = true;
						Invalidate();
						
						// Ancestors are marked so that PerformLayoutOnChildren descends into this
						// branch.
						if (GetFlag (ControlFlags1.ChildHasLayoutManager) || GetFlag (ControlFlags1.HasLayoutManager))
						{
							SetChainHasLayoutManager();
						}
						parentControl.InvalidateLayout();
					}
					
					OnParentChanged();
					OnAutoSizeRecalc();
				}
			}
		}

		protected void RequestChildListChangeNotification ( )
		{
			SetFlag ( ControlFlags1.NeedsControlAddRemoveNotification, true );
		}

		protected virtual void OnRemoveChild ( Control child )
		{
		}

		protected virtual void OnAddChild ( Control child)
		{
		}

		/// <summary>
		/// Returns the depth of this control in the hierarchy.
		/// </summary>
		public int HierarchyDepth
		{
			get
			{
				// The loop also counts this control, so a root returns 2 and its child 3. Only the
				// relative order is used, by the layout sort.
				int depth = 1;
				Control cc = this;
				
				while ( cc != null )
				{
					cc = cc.Parent;
					++depth;
				}
				return depth;
			}
		}
		
		/// <summary>
		/// Control parent has changed
		/// </summary>
		public event Action<Control> ParentChanged
		{
			add
			{
				AddDelegateToEventProperty ( ControlProperty.EventParentChanged, value );
			}
			remove
			{
				RemoveDelegateFromEventProperty ( ControlProperty.EventParentChanged, value );
			}
		}
		
		/// <summary>
		/// Calls event
		/// </summary>
		protected void OnParentChanged()
		{
			InvokeActionDelegateProperty ( ControlProperty.EventParentChanged );
		}
		
		private void PushDownTopLevelControl ( TopLevelControl tlc )
		{
			// Don't do anything if the control is being set to the same thing it already is.
			if (topLevelControl != tlc)
			{
				topLevelControl = tlc;
				if (tlc != null) { VisualListValid = true; Invalidate(); } // as Parent does: children built before attaching render too
				
				// Recursive call--pass it on to the children.
				foreach ( Control c in ChildControls )
					c.PushDownTopLevelControl (tlc);
				// This runs after the whole subtree below has the new value.
				OnTopLevelControlChanged();
			}
		}
		protected virtual void OnTopLevelControlChanged( )
		{
		}
		
		/// <summary>
		/// Properly Dispose of control and Parent from Parent Control
		/// </summary>
		public virtual void Dispose()
		{
			Parent = null;
		}
		
		/// <summary>
		/// Gets the top level control (usually the Window or whatever is receiving and outputting to the GUI
		/// Can return null if this control is not attached to a TopLevelControl
		/// </summary>
		public TopLevelControl TopLevelControl
		{
			get
			{
				return topLevelControl;
			}
		}
		
		/// <summary>
		/// True if this control is contained by a Window or whatever is receiving and outputting to the GUI
		/// False if it is not
		/// </summary>
		public bool AttachedToTopLevelControl
		{
			get
			{
				return TopLevelControl != null;
			}
		}
		
		/// <summary>
		/// List of Child Controls
		/// </summary>
		public List<Control> ChildControls
		{
			get
			{
                return childControls;
			}
		}

		/// <summary>
		/// Sets the parent to null in all children
		/// </summary>
		public void clearChildControls () {
			// The loop runs backwards because clearing each child's Parent removes it from this
			// list.
			for (int i = childControls.Count - 1; i >= 0; --i) {
				childControls [i].Parent = null;
			}
		}

		/// <summary>
		/// Number of child controls owned by this control
		/// </summary>
		public int ChildCount
		{
			get
			{
                return childControls.Count;
			}
		}
		#endregion
		
		#region Z Order

		/// <summary>
		/// Puts control at top of children's ZOrder
		/// </summary>
		public void BringToFront()
		{
			if (Parent != null)
				ZOrder = Parent.ChildCount - 1;
		}
		
		/// <summary>
		/// Puts control at the bottom of the children's ZOrder
		/// </summary>
		public void SendToBack()
		{
			if (Parent != null)
				ZOrder = 0;
		}

		/// <summary>
		/// An integer that determines this control and its siblings' place in the render order
		/// lower number means closer to the bottom.
		/// </summary>
		public int ZOrder
		{
			get
			{
				if (Parent != null)
					return Parent.childControls.IndexOf(this);
				else
					return 0;
			}
			set
			{
				if (Parent != null)
				{
					// The control is removed before it is inserted, so the target index applies to
					// the shortened list, and any value at or past its end appends. With three
					// children, setting 2 on the first removes it (count 2) and appends it,
					// leaving it at index 2. A negative value makes List.Insert throw after the
					// removal.
					int new_index = value;
					int initIndex = ZOrder;
					
					// Only bother with a change if the two are unequal...
					if (new_index != initIndex)
					{
						Parent.childControls.RemoveAt(initIndex);
						
						if (new_index < parentControl.childControls.Count)
						{
							Parent.childControls.Insert(new_index, this);
						}
						else
						{
							Parent.childControls.Add(this);
						}
					}
				}
			}
		}
		
		#endregion
		
		#region Mouse Handling Routines
		
		MouseState m_mouseState = MouseState.None;
		
		/// <summary>
		/// Used to clear the MouseInControl state and inform the client appropriately.
		/// </summary>
		internal void ForceMouseLeave()
		{
			if (MouseInControl)
			{
				MouseEvent me = new MouseEvent();
				// int.MinValue marks a leave with no real mouse position. The whole state, button
				// bits included, is cleared before handlers run. Children are only visited if this
				// control had the mouse.
				me.Location = new Point(int.MinValue, int.MinValue);
				m_mouseState = MouseState.None;
				me.State = m_mouseState;
				
				OnMouseLeave(me);
				
				foreach (Control c in childControls)
					c.ForceMouseLeave();
			}
		}
		
		/// <summary>
		/// Whether the control is interested in recieving mouse events in its nonclient area.
		/// </summary>
		public bool ReceiveNonClientMouseEvents
		{
			get
			{
				return !GetFlag(ControlFlags1.ForbidReceiveNonClientMouseEvents);
			}
			set
			{
				SetFlag(ControlFlags1.ForbidReceiveNonClientMouseEvents, !value);
			}
		}
		
		/// <summary>
		/// True if the mouse is in the Control, False Otherwise
		/// </summary>
		public bool MouseInControl
		{
			get
			{
				return ((m_mouseState & MouseState.InControl) != 0);
			}
		}
		
		/// <summary>
		/// True if the mouse is in a child Control, False Otherwise
		/// </summary>
		public bool MouseInChildControl
		{
			get
			{
				return ((m_mouseState & MouseState.InChildControl) != 0);
			}
		}

		/// <summary>
		/// True if the left mouse button is down over this control, False otherwise
		/// </summary>
		public bool LeftButtonDown
		{
			get
			{
				return ((m_mouseState & MouseState.LButtonDown) != 0);
			}
		}

		/// <summary>
		/// True if the right mouse button is down over this control, False otherwise
		/// </summary>
		public bool RightButtonDown
		{
			get
			{
				return ((m_mouseState & MouseState.RButtonDown) != 0);
			}
		}

		/// <summary>
		/// Called by the top level control to update the mouse state of the control
		/// </summary>
		/// <param name="mouseLocation">Point in client coordinates of the control</param>
		internal void ProcessMouseState(Point mouseLocation, bool fForceMouseLeaveOnly, ref bool fMayProcessAsContained)
		{
			// Children are visited from the end of the list, the last-drawn first.
			// fMayProcessAsContained is shared by reference: once an opaque or disabled child
			// contains the point, it is cleared, so siblings below that child and this control no
			// longer count the point as inside.
			bool fPointInObject = CalcMousePointInObject(mouseLocation, fForceMouseLeaveOnly, fMayProcessAsContained);
			
			if (!fPointInObject)
			{
				// Once the point is outside this control, children are only visited while they
				// still hold mouse state, so that they get their leave events.
				fForceMouseLeaveOnly = true;
			}
			
			bool fChildContinue = false;
			// Iterate backwards from the nearest control to the furthest one.
			for (int i = childControls.Count - 1; i >= 0; --i)
			{
				if (!fForceMouseLeaveOnly || childControls[i].MouseInControl || childControls[i].MouseInChildControl)
				{
					childControls[i].ProcessMouseState(mouseLocation, fForceMouseLeaveOnly, ref fMayProcessAsContained);
					if (childControls[i].MouseInChildControl || childControls[i].MouseInControl)
					{
						fChildContinue = true;
					}
				}
			}
			
			// This control is handled after its children so that they claim the point first.
			ProcessMouseStateThisObject(mouseLocation, false, fForceMouseLeaveOnly, ref fMayProcessAsContained);
			
			if (fChildContinue)
			{
				m_mouseState |= MouseState.InChildControl;
			}
			else
			{
				m_mouseState &= ~MouseState.InChildControl;
			}
		}
		
		/// <summary>
		/// Calculates point in object
		/// </summary>
		/// <param name="mouseLocation">Click Location in Client Coordinates</param>
		/// <param name="fForceMouseLeaveOnly"></param>
		/// <param name="fMayProcessAsContained"></param>
		/// <returns></returns>
		internal bool CalcMousePointInObject(Point mouseLocation, bool fForceMouseLeaveOnly, bool fMayProcessAsContained)
		{
			// The incoming point is converted here with ScreenToClient. Callers pass the same
			// point to every level of the tree.
			mouseLocation = ScreenToClient(mouseLocation);
			
			bool fPointInObject = (fMayProcessAsContained && PointInObject(mouseLocation) && !fForceMouseLeaveOnly);

			return fPointInObject;
		}
		
		/// <summary>
		/// Processes the mouse state for this control alone, without its children.
		/// </summary>
		/// <param name="mouseLocation">Point in client coordinates of the control</param>
		/// <param name="hasCapture">whether the parent should assume that this control has all mouse-based input.</param>
		internal void ProcessMouseStateThisObject(Point mouseLocation, bool hasCapture, bool fForceMouseLeaveOnly, ref bool fMayProcessAsContained)
		{
			bool fInvokeMouseEnter = false;
			bool fInvokeMouseLeave = false;
			bool fInvokeLDown = false;
			bool fInvokeRDown = false;
			bool fInvokeLUp = false;
			bool fInvokeRUp = false;
			bool fInvokeMouseMove = false;
			bool fInvokeCaptureRepeat = false;

			// Containment is decided before this control clears fMayProcessAsContained below, so
			// that clearing only affects controls processed later.
			bool fPointInObject = CalcMousePointInObject(mouseLocation, fForceMouseLeaveOnly, fMayProcessAsContained);
			
			// Assigned for use later on.
			mouseLocation = ScreenToClient(mouseLocation);
			
			if (hasCapture || fPointInObject)
			{
				fInvokeLDown = GUI.PerformingMouseLButtonDown;
				fInvokeRDown = GUI.PerformingMouseRButtonDown;
				fInvokeLUp = GUI.PerformingMouseLButtonUp;
				fInvokeRUp = GUI.PerformingMouseRButtonUp;
				
				fInvokeMouseMove = true;
			}

			if (hasCapture && GUI.CaptureRepeatFrame)
			{
				fInvokeCaptureRepeat = true;
			}
			
			if (fPointInObject)
			{
				// if we don't propagate mouse events, refuse to let our parent handle the event
				if ((!MouseTransparent) || (!Enabled))
				{
					fMayProcessAsContained = false;
				}
				
				// Mouse Enter
				if (!MouseInControl)
				{
					fInvokeMouseEnter = true;
				}
				m_mouseState |= MouseState.InControl;
			}
			else
			{
				// Leaving resets every state bit, including held buttons. With capture, the button
				// transitions below can set them again.
				if (MouseInControl)
				{
					// Mouse Leave
					m_mouseState = MouseState.None;
					fInvokeMouseLeave = true;
				}
			}
			
			// Button bits are tracked even for disabled controls, and only the callbacks are
			// suppressed below. Mouse leave is still delivered when disabled.
			if (fInvokeLDown)
				m_mouseState |= MouseState.LButtonDown;
			if (fInvokeRDown)
				m_mouseState |= MouseState.RButtonDown;
			if (fInvokeLUp)
				m_mouseState &= ~MouseState.LButtonDown;
			if (fInvokeRUp)
				m_mouseState &= ~MouseState.RButtonDown;

			if (!Enabled)
			{
				fInvokeLDown = false;
				fInvokeRDown = false;
				fInvokeLUp = false;
				fInvokeRUp = false;
				fInvokeCaptureRepeat = false;
				fInvokeMouseEnter = false;
				
				// we don't want people to drag a disabled button, possibly swapping for another button and then triggering it incorrectly
				fInvokeMouseMove = false;
			}
			
			
			MouseEvent me = new MouseEvent();
			me.Location = mouseLocation;
			me.State = m_mouseState;
			
			// Handlers run in a fixed order on the same event object: move, enter, leave, button
			// downs, button ups, then capture repeat.
			if (fInvokeMouseMove)
				OnMouseMove(me);
			if (fInvokeMouseEnter)
				OnMouseEnter(me);
			if (fInvokeMouseLeave)
				OnMouseLeave(me);
			if (fInvokeLDown)
				OnMouseLDown(me);
			if (fInvokeRDown)
				OnMouseRDown(me);
			if (fInvokeLUp)
				OnMouseLUp(me);
			if (fInvokeRUp)
				OnMouseRUp(me);
			// Capture repeat also requires that GUI.Capture currently names this control.
			if (fInvokeCaptureRepeat && GUI.Capture == this)
				OnMouseCaptureRepeat(me);
		}
		
		private void InvokeMouseEvent(ControlProperty property, MouseEvent me)
		{
			Action<Control, MouseEvent> a = GetProperty<Action<Control, MouseEvent>>(property);
			if (a != null)
			{
				a(this, me);
			}
		}
		
		#endregion
		
		#region Mouse Events
		
		/// <summary>
		/// The mouse has entered this control
		/// </summary>
		public event Action<Control, MouseEvent> MouseEnter
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventMouseEnter, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventMouseEnter, value);
			}
		}
		
		/// <summary>
		/// Mouse has entered this control - NOTE: Always call this base method at the END of your own methods, so as
		/// to avoid invoking this via OnMouseEnter
		/// </summary>
		/// <param name="me">Mouse Event</param>
		protected virtual void OnMouseEnter(MouseEvent me)
		{
			// Hovering is set before the handlers run, so they already see the new value.
			Hovering = true;
			InvokeMouseEvent(ControlProperty.EventMouseEnter, me);
			Invalidate();
		}
		
		/// <summary>
		/// The mouse has left this control
		/// </summary>
		public event Action<Control, MouseEvent> MouseLeave
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventMouseLeave, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventMouseLeave, value);
			}
		}
		
		/// <summary>
		/// Mouse has left this control - NOTE: Always call this base method at the END of ownm methods, so as
		/// to avoid invoking this via OnMouseLeave
		/// </summary>
		/// <param name="me">Mouse Event</param>
		protected virtual void OnMouseLeave(MouseEvent me)
		{
			Hovering = false;
			InvokeMouseEvent(ControlProperty.EventMouseLeave, me);
			Invalidate();
		}
		
		/// <summary>
		/// Left mouse button has been pushed down over this control
		/// </summary>
		public event Action<Control, MouseEvent> MouseLDown
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventMouseLDown, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventMouseLDown, value);
			}
		}
		
		/// <summary>
		/// Left mouse button has been pushed down over this control
		/// </summary>
		/// <param name="me">Mouse Event</param>
		protected virtual void OnMouseLDown(MouseEvent me)
		{
			InvokeMouseEvent(ControlProperty.EventMouseLDown, me);
		}
		
		/// <summary>
		/// Right mouse button has been pushed down over this control
		/// </summary>
		public event Action<Control, MouseEvent> MouseRDown
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventMouseRDown, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventMouseRDown, value);
			}
		}
		
		/// <summary>
		/// Right mouse button has been pushed down over this control
		/// </summary>
		/// <param name="me">Mouse Event</param>
		protected virtual void OnMouseRDown(MouseEvent me)
		{
			InvokeMouseEvent(ControlProperty.EventMouseRDown, me);
		}
		
		/// <summary>
		/// Left Mouse Button has been released over this control
		/// </summary>
		public event Action<Control, MouseEvent> MouseLUp
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventMouseLUp, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventMouseLUp, value);
			}
		}
		
		/// <summary>
		/// Left Mouse Button has been released over this control
		/// </summary>
		/// <param name="me">Mouse Event</param>
		protected virtual void OnMouseLUp(MouseEvent me)
		{
			InvokeMouseEvent(ControlProperty.EventMouseLUp, me);
		}
		
		/// <summary>
		/// Right Mouse Button has been released over this control
		/// </summary>
		public event Action<Control, MouseEvent> MouseRUp
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventMouseRUp, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventMouseRUp, value);
			}
		}
		
		/// <summary>
		/// Right Mouse Button has been released over this control
		/// </summary>
		/// <param name="me">Mouse Event</param>
		protected virtual void OnMouseRUp(MouseEvent me)
		{
			InvokeMouseEvent(ControlProperty.EventMouseRUp, me);
		}
		
		/// <summary>
		/// The mouse has moved over this control
		/// </summary>
		public event Action<Control, MouseEvent> MouseMove
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventMouseMove, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventMouseMove, value);
			}
		}
		
		/// <summary>
		/// The mouse has moved over this control
		/// </summary>
		/// <param name="me">Mouse Event</param>
		protected virtual void OnMouseMove(MouseEvent me)
		{
			InvokeMouseEvent(ControlProperty.EventMouseMove, me);
		}
		
		/// <summary>
		/// Invoked each frame when the control has captured the mouse
		/// </summary>
		public event Action<Control, MouseEvent> MouseCaptureRepeat
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventMouseCaptureRepeat, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventMouseCaptureRepeat, value);
			}
		}
		
		/// <summary>
		/// Invoked each frame when the control has captured the mouse
		/// </summary>
		/// <param name="me">Mouse Event</param>
		protected virtual void OnMouseCaptureRepeat(MouseEvent me)
		{
			InvokeMouseEvent(ControlProperty.EventMouseCaptureRepeat, me);
		}

		/// <summary>
		/// This control has lost the mouse capture
		/// </summary>
		public event Action<Control> LoseCapture
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventLoseCapture, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventLoseCapture, value);
			}
		}
		
		/// <summary>
		/// This control has lost the mouse capture
		/// </summary>
		protected internal virtual void OnLoseCapture()
		{
			InvokeActionDelegateProperty(ControlProperty.EventLoseCapture);
		}
	
		/// <summary>
		/// This control has gained the mouse capture
		/// </summary>
		public event Action<Control> GainCapture
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventGainCapture, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventGainCapture, value);
			}
		}
		
		/// <summary>
		/// This control has gained the mouse capture
		/// </summary>
		protected internal virtual void OnGainCapture()
		{
			InvokeActionDelegateProperty(ControlProperty.EventGainCapture);
		}

		#endregion

		#region Hovering

		/// <summary>
		/// If the mouse is hovering over this control or not (in addition to its parents)
		/// </summary>
		public bool Hovering
		{
			get
			{
				return GetFlag(ControlFlags1.Hovering);
			}
			protected set
			{
				// HoveringChanged fires only when the value actually changes.
				bool fChanged = (this.Hovering != value);
				SetFlag(ControlFlags1.Hovering, value);
				
				if (fChanged)
				{
					OnHoveringChanged();
				}
			}
		}

		public Color StandardColor {
			get { 
				ControlColors colors = GetProperty<ControlColors> (ControlProperty.ControlColors);
				if (colors == null) {
					return Color.White;
				} else {
					return colors.m_foregroundStandardColor;
				}
			}
			set { 
				GetColors ().m_foregroundStandardColor = value;
				Invalidate ();
			}
		}

		public Color HoverColor {
			get {
				ControlColors colors = GetProperty<ControlColors> (ControlProperty.ControlColors);
				if (colors == null) {
					return Color.Transparent;
				} else {
					return colors.m_foregroundHoverColor;
				}
			}
			set { 
				GetColors ().m_foregroundHoverColor = value;
				SetFlag ( ControlFlags1.HoverForeColorSet, true );
				Invalidate ();
			}
		}

		private ControlColors GetColors() {
			ControlColors colors = GetProperty<ControlColors> (ControlProperty.ControlColors);
			if (colors == null) {
				// Foreground standard starts as White. Creating this object to store some other
				// color then keeps the foreground the getter reported before; the default Color
				// would be transparent black.
				colors = new ControlColors ();
				colors.m_foregroundStandardColor = Color.White;
				SetProperty<ControlColors> (ControlProperty.ControlColors, colors);
			}
			return colors;
		}


		public bool HasSpecifiedColor() {
			ControlColors colors = GetProperty<ControlColors> (ControlProperty.ControlColors);
			return !(colors == null);
		}

		public virtual Color ForegroundColor {
			get { 
				// The hover color is only used once its setter has run, and the shown code never
				// clears that flag.
				if (Hovering & GetFlag (ControlFlags1.HoverForeColorSet)) {
					return HoverColor;
				}
				return StandardColor;
			}
		}

		public Color BackgroundStandardColor {
			get { 
				ControlColors colors = GetProperty<ControlColors> (ControlProperty.ControlColors);
				if (colors == null) {
					return Color.Transparent;
				} else {
					return colors.m_backgroundStandardColor;
				}
			}
			set { 
				GetColors ().m_backgroundStandardColor = value;
				Invalidate ();
			}
		}



		public Color BackgroundHoverColor {
			get {
				ControlColors colors = GetProperty<ControlColors> (ControlProperty.ControlColors);
				if (colors == null) {
					return Color.Transparent;
				} else {
					return colors.m_backgroundHoverColor;
				}
			}
			set { 
				GetColors ().m_backgroundHoverColor = value;
				SetFlag ( ControlFlags1.HoverBackColorSet, true );
				Invalidate ();
			}
		}

		public virtual Color BackgroundColor {
			get {
				if (Hovering & GetFlag (ControlFlags1.HoverBackColorSet)) {
					return BackgroundHoverColor;
				}
				return BackgroundStandardColor;
			}
		}

		private class ControlColors {
			public Color m_foregroundStandardColor;
			public Color m_foregroundHoverColor;
			public Color m_backgroundStandardColor;
			public Color m_backgroundHoverColor;
		}

		/// <summary>
		/// Called when Hovering has changed
		/// </summary>
		protected internal virtual void OnHoveringChanged()
		{
			InvokeActionDelegateProperty ( ControlProperty.EventHoveringChanged );
		}

		/// <summary>
		/// Hovering has changed.
		/// </summary>
		public event Action<Control> HoveringChanged
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventHoveringChanged, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventHoveringChanged, value);
			}
		}
		#endregion
		
		#region Mouse Transparency
		
		/// <summary>
		/// True if the mouse is not supposed to be handled by this control, false otherwise
		/// </summary>
		public virtual bool MouseTransparent
		{
			get
			{
				return GetFlag(ControlFlags1.NonOverridenMouseTransparent);
			}
			set
			{
				SetFlag(ControlFlags1.NonOverridenMouseTransparent, value);
			}
		}
		
		#endregion
		
		#region Keyboard Handling
		
		/// <summary>
		/// A joint keypress character has been received by this control.
		/// </summary>
		public event Action<Control, KeyPressEvent> KeyPress
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventKeyPress, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventKeyPress, value);
			}
		}
		
		/// <summary>
		/// A joint keypress character has been received by this control
		/// </summary>
		/// <param name="kpe">KeyPress Event</param>
		protected internal virtual void OnKeyPress(KeyPressEvent kpe)
		{
			Action<Control, KeyPressEvent> a = GetProperty<Action<Control, KeyPressEvent>>(ControlProperty.EventKeyPress);
			if (a != null)
			{
				a(this, kpe);
			}
		}
		
		/// <summary>
		/// Explicitly invokes a keypress command on itself as opposed to directly calling
		/// OnKeyPress which can only invoke upon the subclass. This is more convenient for
		/// keypress forwarding.
		/// </summary>
		/// <param name="kpe"></param>
		public void InvokeKeyPress(KeyPressEvent kpe)
		{
			OnKeyPress(kpe);
		}
		
		/// <summary>
		/// Key has been pressed down
		/// </summary>
		public event Action<Control, KeyEvent> KeyDown
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventKeyDown, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventKeyDown, value);
			}
		}
		
		/// <summary>
		/// Key has been pressed down
		/// </summary>
		/// <param name="kde">Key Event Object</param>
		protected internal virtual void OnKeyDown(KeyEvent kde)
		{
			Action<Control, KeyEvent> a = GetProperty<Action<Control, KeyEvent>>(ControlProperty.EventKeyDown);
			if (a != null)
			{
				a(this, kde);
			}
		}
		
		/// <summary>
		/// Explicitly invokes a keydown command on itself as opposed to directly calling
		/// OnKeyDown which can only invoke upon the subclass. This is more convenient for
		/// keydown forwarding.
		/// </summary>
		/// <param name="kpe"></param>
		public void InvokeKeyDown(KeyEvent kpe)
		{
			OnKeyDown(kpe);
		}
		
		
		/// <summary>
		/// Key has been released
		/// </summary>
		public event Action<Control, KeyEvent> KeyUp
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventKeyUp, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventKeyUp, value);
			}
		}
		
		/// <summary>
		/// Key has been released
		/// </summary>
		/// <param name="kue">Key Event Object</param>
		protected internal virtual void OnKeyUp(KeyEvent kue)
		{
			Action<Control, KeyEvent> a = GetProperty<Action<Control, KeyEvent>>(ControlProperty.EventKeyUp);
			if (a != null)
			{
				a(this, kue);
			}
		}
		
		/// <summary>
		/// Explicitly invokes a keyup command on itself as opposed to directly calling
		/// OnKeyUp which can only invoke upon the subclass. This is more convenient for
		/// keyup forwarding.
		/// </summary>
		/// <param name="kpe"></param>
		public void InvokeKeyUp(KeyEvent kpe)
		{
			OnKeyUp(kpe);
		}
		
		/// <summary>
		/// Caret Visiblity of Text entry controls has changed
		/// </summary>
		public event Action<Control> CaretVisibleChange
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventCaretVisibleChange, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventCaretVisibleChange, value);
			}
		}
		
		/// <summary>
		/// Caret Visiblity of Text entry controls has changed
		/// </summary>
		protected internal virtual void OnCaretVisibleChange()
		{
			InvokeActionDelegateProperty(ControlProperty.EventCaretVisibleChange);
		}
		
		/// <summary>
		/// This control has lost the focus
		/// </summary>
		public event Action<Control> LoseFocus
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventLoseFocus, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventLoseFocus, value);
			}
		}
		
		/// <summary>
		/// This control has lost the focus
		/// </summary>
		protected internal virtual void OnLoseFocus()
		{
			InvokeActionDelegateProperty(ControlProperty.EventLoseFocus);
		}
	
		/// <summary>
		/// This control has gained the focus
		/// </summary>
		public event Action<Control> GainFocus
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventGainFocus, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventGainFocus, value);
			}
		}
		
		/// <summary>
		/// This control has gained the focus
		/// </summary>
		protected internal virtual void OnGainFocus()
		{
			InvokeActionDelegateProperty(ControlProperty.EventGainFocus);
		}

		#endregion
		
		#region Rendering Routines
		
		private List<RenderItem> m_visualList = new List<RenderItem>();
		
		/// <summary>
		/// Whether the visual list for this control is valid.
		/// </summary>
		internal bool VisualListValid
		{
			get
			{
				return GetFlag(ControlFlags1.VisualListValid);
			}
			set
			{
				SetFlag(ControlFlags1.VisualListValid, value);
			}
		}
		
		/// <summary>
		/// Enables NonClientRendering (rendering the NonClient area)
		/// </summary>
		public bool NonClientRenderingEnabled
		{
			get
			{
				return GetFlag(ControlFlags1.NonClientRenderingEnabled);
			}
			set
			{
				if (value)
				{
					// The double clip context is switched on when this is enabled but is not
					// switched off when it is disabled.
					SetFlag(ControlFlags1.NeedsDoubleClipContext, true);
				}
				SetFlag(ControlFlags1.NonClientRenderingEnabled, value);
			}
		}
		
		/// <summary>
		/// Gets and sets this control's background renderer (null if it has none).
		/// </summary>
		public IBackgroundRenderer BackgroundRenderer
		{
			get
			{
				return GetProperty<IBackgroundRenderer>(ControlProperty.ControlBackgroundRenderer);
			}
			set
			{
				SetProperty<IBackgroundRenderer>(ControlProperty.ControlBackgroundRenderer, value);
				Invalidate();
			}
		}
		
		/// <summary>
		/// Invalidates this control's visual list.
		/// </summary>
		public void Invalidate()
		{
			if (TopLevelControl == null)
			{
				VisualListValid = false;
				return;
			}
			
			// Invalidating while the top-level control is validating throws, even for a control
			// not yet queued.
			if (TopLevelControl.validatingControls)
				throw new ArgumentException("Invalidate cannot be called while Render is in progress");

			
			// if the control is valid, add it to invalid controls
			// otherwise it either isn't in it or it has already been added
			if (VisualListValid)
			{
				if (!TopLevelControl.invalidControls.ContainsKey(this))
				{
					TopLevelControl.invalidControls[this] = 1;
				}
			}
			
			VisualListValid = false;
		}
		
		/// <summary>
		/// If true, don't add client clip rectangle - allow all
		/// to pass through.  This will be used by controls
		/// like Border and ImageBox where there is an inherent
		/// edge (vs a blank spot when it comes down to it).
		/// </summary>
		protected bool DoesNotNeedClipRectAdjustment
		{
			get
			{
				return GetFlag(ControlFlags1.DoesNotNeedClipRectAdjustment);
			}
			
			set
			{
				SetFlag(ControlFlags1.DoesNotNeedClipRectAdjustment, value);
			}
		}
		
		/// <summary>
		/// The visual list is a list of draw commands.  This method fills that list for this control.
		/// </summary>
		/// <param name="visualList"></param>
		internal void GenerateVisualList(List<RenderItem> visualList)
		{
			// Every clip context pushed here is popped at the end, one or two depending on
			// NeedsDoubleClipContext, so the push and pop conditions must stay identical. The
			// nonclient area is only rendered on the double-context path.
			if (!DoesNotNeedClipRectAdjustment)
			{
				if (GetFlag(ControlFlags1.NeedsDoubleClipContext))
				{
					RenderSystem.AdjustClipContext(visualList, Bounds);
					UpdateVisualListNonClient(visualList);
					// The inner clip is relative to the Bounds context pushed just above. The
					// single-context case instead adds Bounds.X and Bounds.Y itself.
					RenderSystem.AdjustClipContext(visualList, new Rectangle(m_nonclientSizes.X, m_nonclientSizes.Y, ClientWidth, ClientHeight));
				}
				else
				{
					RenderSystem.AdjustClipContext(visualList, new Rectangle(Bounds.X + m_nonclientSizes.X, Bounds.Y + m_nonclientSizes.Y, ClientWidth, ClientHeight));
				}
			}
			
			UpdateVisualListBackground(visualList);
			UpdateVisualList(visualList);
			
			if (!DoesNotNeedClipRectAdjustment)
			{
				RenderSystem.PopClipContext(visualList);
				if (GetFlag(ControlFlags1.NeedsDoubleClipContext))
				{
					RenderSystem.PopClipContext(visualList);
				}
			}
		}
		
		/// <summary>
		/// The set of rendering commands that go along with this control.
		/// </summary>
		internal List<RenderItem> VisualList
		{
			get
			{
				return m_visualList;
			}
		}
		
		/// <summary>
		/// Ensures that the visual list is VisualListValid
		/// </summary>
		internal void ValidateVisualList()
		{
			if (!VisualListValid)
			{
				// The same list is cleared and refilled rather than reallocated.
				List<RenderItem> visuals = m_visualList;
				visuals.Clear();
				GenerateVisualList(visuals);
				VisualListValid = true;
			}
		}
		
		/// <summary>
		/// Update the NonClient region's visual list
		/// </summary>
		/// <param name="visualList">The list to add our commands to.</param>
		protected virtual void UpdateVisualListNonClient(List<RenderItem> visualList)
		{
		}
		
		/// <summary>
		/// Update the background's visual list, intended for subclasses that need
		/// to insert key rendering items between child control rendering operations.
		/// Calls BackgroundRenderer's update method if widget has a background
		/// renderer.
		/// </summary>
		/// <param name="visualList">The list to add our commands to.</param>
		protected virtual void UpdateVisualListBackground(List<RenderItem> visualList)
		{
			if (BackgroundRenderer != null)
			{
				BackgroundRenderer.Render(this, visualList);
			}
		}
		
		/// <summary>
		/// Update the basic render list for this control but not child controls.
		/// </summary>
		/// <param name="visualList">The list to add our commands to.</param>
		protected virtual void UpdateVisualList(List<RenderItem> visualList)
		{
			AddChildrenToRenderList(visualList);
		}
		
		/// <summary>
		/// Adds a jump to the child controls to a render list.  The child controls are assumed to have
		/// a completely valid render list.  The <c>UpdateVisualList</c> method always calls this method
		/// internally, so calling both results in child controls being added twice.
		/// </summary>
		/// <param name="renderList">List The list to render child controls to.</param>
		protected void AddChildrenToRenderList(List<RenderItem> renderList)
		{
			// This is a reference check against the shared empty list. A control that has ever had
			// a child still gets a jump even if its list is now empty.
			if (ChildControls != s_emptyChildControls)
			{
				RenderSystem.ListJump(renderList);
			}
		}
		
		#endregion
		
		#region Layout Routines
		
		/// <summary>
		/// If the layout of the control is in need of an update
		/// </summary>
		public bool LayoutInvalid
		{
			get
			{
				return GetFlag(ControlFlags1.LayoutInvalid);
			}
			private set
			{
				SetFlag(ControlFlags1.LayoutInvalid, value);
			}
		}
		
		/// <summary>
		/// Gets and Sets the control's layout manager (returns null if it has none)
		/// </summary>
		public LayoutManager LayoutManager
		{
			get
			{
				return GetProperty<LayoutManager>(ControlProperty.ControlLayoutManager);
			}
			set
			{
				SetFlag ( ControlFlags1.HasLayoutManager, value != null );

				if (value != null)
				{
					SetChainHasLayoutManager ();
				}

				SetProperty<LayoutManager>(ControlProperty.ControlLayoutManager, value);
				InvalidateLayout();
			}
		}

		// mark controls from our position to the root so that PerformLayout can recurse properly
		private void SetChainHasLayoutManager ()
		{
			// The walk stops at the first ancestor already marked and relies on all of that
			// ancestor's own ancestors being marked too.
			for (Control c = Parent; c != null; c = c.Parent) {
				if (c.GetFlag (ControlFlags1.ChildHasLayoutManager))
					break;
				c.SetFlag (ControlFlags1.ChildHasLayoutManager, true);	
			}
		}

		/// <summary>
		/// HasLayoutManager returns true if the LayoutManager property returns a LayoutManager object.  
		/// </summary>
		/// <returns></returns>
		public bool HasLayoutManager
		{
			get
			{
				return GetFlag (ControlFlags1.HasLayoutManager);
			}
		}

		
		#endregion
		
		#region Basic Geometric Fields
		
		Rectangle m_bounds = new Rectangle();
		
		/// <summary>
		/// Gets and sets the overall bounds (position plus size) of the control.
		/// </summary>
		public Rectangle Bounds
		{
			get
			{
				return m_bounds;
			}
			set
			{
				if (m_bounds != value)
				{
					m_bounds = value;
					
					// ClientSizeChanged is raised on every bounds change, including a pure move.
					OnBoundsChanged();
					OnClientSizeChanged();
					
					// Bounds changes made by layout managers during ExecuteLayoutList skip
					// InvalidateLayout, which throws while layout runs.
					if (!s_fPerformingLayout)
					{
						InvalidateLayout();
					}
					Invalidate();
				}
			}
		}
		
		/// <summary>
		/// Called when the bounds property has changed.
		/// </summary>
		public event Action<Control> BoundsChanged
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventBoundsChanged, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventBoundsChanged, value);
			}
		}
		
		/// <summary>
		/// Called when the bounds property has changed.
		/// </summary>
		protected virtual void OnBoundsChanged()
		{
			InvokeActionDelegateProperty(ControlProperty.EventBoundsChanged);
		}
		
		/// <summary>
		/// Called when the client size property has changed
		/// </summary>
		public event Action<Control> ClientSizeChanged
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventClientSizeChanged, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventClientSizeChanged, value);
			}
		}
		
		/// <summary>
		/// Called when the client size property has changed
		/// </summary>
		protected virtual void OnClientSizeChanged()
		{
			InvokeActionDelegateProperty(ControlProperty.EventClientSizeChanged);
		}
		
		/// <summary>
		/// Called when the automatic size needs to be recalculated.
		/// </summary>
		public event Action<Control> AutoSizeRecalc
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventAutoSizeRecalc, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventAutoSizeRecalc, value);
			}
		}
		
		/// <summary>
		/// Called when the automatic size needs to be recalculated.
		/// </summary>
		protected virtual void OnAutoSizeRecalc()
		{
			InvokeActionDelegateProperty(ControlProperty.EventAutoSizeRecalc);
		}
		
		/// <summary>
		/// Gets and sets the location (position) of this control within its parent.
		/// </summary>
		public Point Location
		{
			get
			{
				return new Point(m_bounds.X, m_bounds.Y);
			}
			set
			{
				Bounds = new Rectangle(value.X, value.Y, m_bounds.Width, m_bounds.Height);
			}
		}
		
		/// <summary>
		/// The width of the control, allowing for the nonclient expanse.
		/// </summary>
		public int Width
		{
			get
			{
				return m_bounds.Width;
			}
			set
			{
				Bounds = new Rectangle(m_bounds.X, m_bounds.Y, value, m_bounds.Height);
			}
		}
		
		/// <summary>
		/// The height of the control, allowing for the nonclient expanse.
		/// </summary>
		public int Height
		{
			get
			{
				return m_bounds.Height;
			}
			set
			{
				Bounds = new Rectangle(m_bounds.X, m_bounds.Y, m_bounds.Width, value);
			}
		}
		
		/// <summary>
		/// Gets and sets the size of this control.
		/// </summary>
		public Size Size
		{
			get
			{
				return new Size(m_bounds.Width, m_bounds.Height);
			}
			set
			{
				Bounds = new Rectangle(m_bounds.X, m_bounds.Y, value.Width, value.Height);
			}
		}
		
		/// <summary>
		/// Widthinside of the nonclient expanse.
		/// </summary>
		public int ClientWidth
		{
			get
			{
				// NonClientAreaSizes is used as four margins, not as a position and size: X is
				// left, Y top, Width right and Height bottom. A width of 20 with X=2 and Width=3
				// gives a client width of 15.
				return m_bounds.Width - (m_nonclientSizes.X + m_nonclientSizes.Width);
			}
			set
			{
				// This is the inverse of the getter: with margins X=2 and Width=3, setting 10
				// makes the overall width 15.
				Bounds = new Rectangle(m_bounds.X, m_bounds.Y, value + (m_nonclientSizes.X + m_nonclientSizes.Width), m_bounds.Height);
			}
		}
		
		/// <summary>
		/// The height inside of the nonclient expanse.
		/// </summary>
		public int ClientHeight
		{
			get
			{
				return m_bounds.Height - (m_nonclientSizes.Y + m_nonclientSizes.Height);
			}
			set
			{
				Bounds = new Rectangle(m_bounds.X, m_bounds.Y, m_bounds.Width, value + (m_nonclientSizes.Y + m_nonclientSizes.Height));
			}
		}
		
		/// <summary>
		/// The size of the control without the nonclient area
		/// </summary>
		public Size ClientSize
		{
			get
			{
				return new Size(m_bounds.Width - (m_nonclientSizes.X + m_nonclientSizes.Width), m_bounds.Height - (m_nonclientSizes.Y + m_nonclientSizes.Height));
			}
			set
			{
				Bounds = new Rectangle(m_bounds.X, m_bounds.Y, value.Width + (m_nonclientSizes.X + m_nonclientSizes.Width), value.Height + (m_nonclientSizes.Y + m_nonclientSizes.Height));
			}
		}
		
		Rectangle m_nonclientSizes;
		
		/// <summary>
		/// Gets and sets the bounding dimensions of the nonclient control area
		/// each member of this structure represents the number of pixels
		/// the non-client area takes in a direction.
		/// Negative values will be interpretted as an inverse area,
		/// in which case the clip rect will have to be doubled.
		/// </summary>
		public Rectangle NonClientAreaSizes
		{
			get
			{
				return m_nonclientSizes;
			}
			set
			{
				if (value != m_nonclientSizes)
				{
					// Any negative margin switches on the double clip context, and this setter
					// never switches it back off.
					if (value.X < 0 || value.Y < 0 || value.Width < 0 || value.Height < 0)
					{
						SetFlag(ControlFlags1.NeedsDoubleClipContext, true);
					}
					m_nonclientSizes = value;
					OnClientSizeChanged();
					OnAutoSizeRecalc();
				}
			}
		}
		
		/// <summary>
		/// Gets the nonclient bounds, which is basically the same as
		/// the bounds rectangle but is located at the negated nonclient offsets with the dimensions
		/// of the bounds rectangle.
		/// </summary>
		public Rectangle NonClientBounds
		{
			get
			{
				// The origin sits at the client origin. With a left margin of 4 and a top margin
				// of 2, this is (-4, -2, Width, Height).
				return new Rectangle(-m_nonclientSizes.X, -m_nonclientSizes.Y, Width, Height);
			}
		}
		
		/// <summary>
		/// Gets the Client Control Position relative to the top level control.
		/// </summary>
		public Point ScreenOffset
		{
			get
			{
				// This sums each level's position plus its left and top margins up to the root. A
				// control at (10, 5) with left margin 2, inside a parent at (100, 50) with left
				// margin 4 and no top margins, gives (116, 55).
				Point ret = new Point(Bounds.X + m_nonclientSizes.X, Bounds.Y + m_nonclientSizes.Y);
				for (Control c = parentControl; c != null; c = c.parentControl)
				{
					ret.X += c.Bounds.X + c.m_nonclientSizes.X;
					ret.Y += c.Bounds.Y + c.m_nonclientSizes.Y;
				}
				return ret;
			}
		}

		/// <summary>
		/// Translates a point from client to screen coordinates.
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public Point ClientToScreen(Point input)
		{
			// screenOffset is in client coordinates, so adding it gets the screen coord value.
			Point offset = ScreenOffset;
			input.X += offset.X;
			input.Y += offset.Y;
			return input;
		}

		/// <summary>
		/// Translates a point from screen to client coordinates.
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public Point ScreenToClient(Point input)
		{
			// screenOffset is in client coordinates, so subtracting it gets the client coord value.
			Point offset = ScreenOffset;
			input.X -= offset.X;
			input.Y -= offset.Y;
			return input;
		}
		
		/// <summary>
		/// Determines if this location and point...
		/// </summary>
		/// <param name="location">Point to test, in client coordinates.</param>
		/// <returns>Whether the supplied point was within the widget's control area</returns>
		public virtual bool PointInObject(Point location)
		{
			if (ReceiveNonClientMouseEvents)
			{
				return Util.PointInRect(NonClientBounds, location);
			}
			else
			{
				return Util.PointInRect(new Rectangle(0, 0, ClientWidth, ClientHeight), location);
			}
		}
		
		#endregion
		
		#region Layout Internal Methods
		/// <summary>
		/// Private performer for recursive layout methods
		/// </summary>
		internal void PerformLayoutOnChildren()
		{
			if (GetFlag ( ControlFlags1.ChildHasLayoutManager ) )
			{
				// Only branches marked by SetChainHasLayoutManager are walked. A child with its
				// own layout manager is handed to it, and this method does not descend below that
				// child.
				for (int i = childControls.Count - 1; i >= 0; --i)
				{
					Control c = childControls[i];
				
					if (c.HasLayoutManager)
					{
						c.LayoutManager.PerformLayout(c);
					}
					else
					{
						c.PerformLayoutOnChildren();
					}
				}
			}
		}
		
		/// <summary>
		/// Recursive method that performs layout on this control and its children.
		/// </summary>
		private void PerformLayout()
		{
			if (LayoutInvalid)
			{
				if (HasLayoutManager)
				{
					LayoutManager.PerformLayout(this);
				}
				else
				{
					PerformLayoutOnChildren();
				}
			}
			// The flag is cleared unconditionally so that AddToLayoutList can queue the control
			// again.
			LayoutInvalid = false;
		}
		
		
		/// <summary>
		/// Adds this control to the layout invalid list if it is not already there.
		/// </summary>
		private void AddToLayoutList()
		{
			// The LayoutInvalid flag keeps a control from entering the static list twice.
			if (!LayoutInvalid)
			{
				s_layoutList.Add(this);
			}
			LayoutInvalid = true;
		}
		
		
		internal void ExecuteLayoutList()
		{
			s_fPerformingLayout = true;
			// The list is sorted deepest first because the comparer returns b - a, so nested
			// controls are laid out before their ancestors.
			s_layoutList.Sort(s_layoutComparator);
			foreach (Control c in s_layoutList)
			{
				c.PerformLayout();
			}
			s_layoutList.Clear();
			s_fPerformingLayout = false;
		}
		
		#endregion
		
		#region Layout InvalidationMethods
		private static bool s_fPerformingLayout = false;
		private static LayoutListComparator s_layoutComparator = new LayoutListComparator();
		private class LayoutListComparator : Comparer<Control>
		{
			public override int Compare(Control x, Control y)
			{
				int a = x.HierarchyDepth;
				int b = y.HierarchyDepth;
				return b - a;
			}
		}
		private static List<Control> s_layoutList = new List<Control>();
		
		/// <summary>
		/// Adds this control (if it or a descendant uses a layout manager) and its parent
		/// to the list of controls whose layout has to be recalculated.
		/// </summary>
		public void InvalidateLayout()
		{
			if (s_fPerformingLayout)
			{
				throw new Exception("Invalidating Layout during Layout!");
			}
			
			// The control queues itself only when it or a descendant has a layout manager, but it
			// always queues its parent.
			if (GetFlag ( ControlFlags1.ChildHasLayoutManager ) || GetFlag ( ControlFlags1.HasLayoutManager ) )
			{
				AddToLayoutList();
			}
			
			if (Parent != null)
			{
				Parent.AddToLayoutList();
			}
		}

		#endregion

		#region Text and Font

		/// <summary>
		/// Called when the text has changed.
		/// </summary>
		public event Action<Control> TextChanged
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventTextChanged, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventTextChanged, value);
			}
		}

		/// <summary>
		/// Called when the font has changed.
		/// </summary>
		public event Action<Control> FontChanged
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventFontChanged, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventFontChanged, value);
			}
		}

		/// <summary>
		/// Gets and sets the text of this control (never null).
		/// </summary>
		public string Text
		{
			get
			{
				string text = GetProperty<string>(ControlProperty.ControlText);
				if (text == null)
				{
					return "";
				}
				return text;
			}
			set
			{
				string newText = value;
				if (newText == null)
				{
					newText = "";
				}
				// Null is stored as the empty string, so Text never returns null, and setting null
				// over "" raises no TextChanged.
				bool fChanged = (Text != newText);
				SetProperty<string>(ControlProperty.ControlText, newText);
				if (fChanged)
				{
					OnTextChanged();
				}
			}
		}

		/// <summary>
		/// Called when the text has changed
		/// </summary>
		protected virtual void OnTextChanged()
		{
			InvokeActionDelegateProperty(ControlProperty.EventTextChanged);
			Invalidate();
		}

		/// <summary>
		/// Gets and sets the font of this control.
		/// </summary>
		public BitmapFont Font
		{
			get
			{
				return GetProperty<BitmapFont>(ControlProperty.ControlFont);
			}
			set
			{
				// Fonts are compared by reference, so assigning a different font object raises
				// FontChanged even if its contents are the same.
				bool fChanged = !ReferenceEquals(Font, value);
				SetProperty<BitmapFont>(ControlProperty.ControlFont, value);
				if (fChanged)
				{
					OnFontChanged();
				}
			}
		}

		/// <summary>
		/// Called when the font has changed
		/// </summary>
		protected virtual void OnFontChanged()
		{
			InvokeActionDelegateProperty(ControlProperty.EventFontChanged);
			Invalidate();
		}

		#endregion

		#region Property Dictionary

		/// <summary>
		/// Storage for the properties that are not needed by every control
		/// </summary>
		private ControlPropertyDictionary<object> m_propertyDictionary;

		/// <summary>
		/// Gets a property, or the supplied default if it is not set
		/// </summary>
		public T GetPropertyWithDefault<T>(ControlProperty property, T defaultValue)
		{
			object value;
			if (m_propertyDictionary.TryGetValue(property, out value))
			{
				// Value types come back out of their box. Anything else is cast directly, which
				// throws if the value was stored under a different type.
				MyBox<T> box = value as MyBox<T>;
				if (box != null)
				{
					return box.m_value;
				}
				return (T)value;
			}
			return defaultValue;
		}

		/// <summary>
		/// Gets a property, or the default of its type if it is not set
		/// </summary>
		public T GetProperty<T>(ControlProperty property)
		{
			return GetPropertyWithDefault<T>(property, default(T));
		}

		private object GetPropertyAsObject(ControlProperty property)
		{
			object value;
			m_propertyDictionary.TryGetValue(property, out value);
			return value;
		}

		/// <summary>
		/// Sets a property; value types are kept in a reusable box
		/// </summary>
		public void SetProperty<T>(ControlProperty property, T value)
		{
			object current = GetPropertyAsObject(property);
			MyBox<T> box = current as MyBox<T>;
			// An existing box is updated in place, with no allocation and no equality check.
			if (box != null)
			{
				box.m_value = value;
				return;
			}

			object stored;
			if (value != null && value is ValueType)
			{
				// Value types are wrapped once, so later sets of the same property reuse this box.
				stored = new MyBox<T>(value);
			}
			else
			{
				stored = value;
			}

			// The write is skipped when the new object equals the current one. A null value is
			// still written, so HasProperty stays true after setting null.
			if (stored == null || !stored.Equals(current))
			{
				m_propertyDictionary[property] = stored;
			}
		}

		public bool HasProperty(ControlProperty property)
		{
			return m_propertyDictionary.ContainsKey(property);
		}

		public void RemoveProperty(ControlProperty property)
		{
			m_propertyDictionary.Remove(property);
		}

		internal void AddDelegateToEventProperty(ControlProperty property, Delegate delegateToAdd)
		{
			Delegate current = GetProperty<Delegate>(property);
			Delegate combined;
			if (current != null)
			{
				combined = Delegate.Combine(current, delegateToAdd);
			}
			else
			{
				combined = delegateToAdd;
			}
			SetProperty<Delegate>(property, combined);
		}

		internal void RemoveDelegateFromEventProperty(ControlProperty property, Delegate delegateToRemove)
		{
			Delegate current = GetProperty<Delegate>(property);
			// Removing from an event that never had a handler throws. Removing the last handler
			// stores null, because Delegate.Remove returns null then.
			if (current == null)
			{
				throw new ArgumentException("Property doesn't have delegate set");
			}
			SetProperty<Delegate>(property, Delegate.Remove(current, delegateToRemove));
		}

		public void InvokeActionDelegateProperty(ControlProperty property)
		{
			Action<Control> a = GetProperty<Action<Control>>(property);
			if (a != null)
			{
				a(this);
			}
		}

		private class MyBox<T>
		{
			public T m_value;

			public MyBox(T val)
			{
				m_value = val;
			}
		}

		#endregion

		#region Name and Enabled

		/// <summary>
		/// The name of this control
		/// </summary>
		public string Name
		{
			get
			{
				return GetProperty<string>(ControlProperty.ControlName);
			}
			set
			{
				SetProperty<string>(ControlProperty.ControlName, value);
			}
		}

		/// <summary>
		/// Whether this control responds to input
		/// </summary>
		public bool Enabled
		{
			get
			{
				return !GetFlag(ControlFlags1.NotEnabled);
			}
			set
			{
				bool fChanged = (Enabled != value);
				SetFlag(ControlFlags1.NotEnabled, !value);
				// Disabling always releases capture and focus, even if the control is already
				// disabled. Invalidate also runs when nothing changed.
				if (!value)
				{
					if (GUI.Capture == this)
					{
						GUI.Capture = null;
					}
					GUI.ChangeFocusStreamsOfControl(this, null);
				}
				if (fChanged)
				{
					OnEnabledChanged();
				}
				Invalidate();
			}
		}

		/// <summary>
		/// Called when the enabled state has changed.
		/// </summary>
		public event Action<Control> EnabledChanged
		{
			add
			{
				AddDelegateToEventProperty(ControlProperty.EventEnabledChanged, value);
			}
			remove
			{
				RemoveDelegateFromEventProperty(ControlProperty.EventEnabledChanged, value);
			}
		}

		/// <summary>
		/// Called when the enabled state has changed.
		/// </summary>
		protected virtual void OnEnabledChanged()
		{
			InvokeActionDelegateProperty(ControlProperty.EventEnabledChanged);
		}

		#endregion


		private bool GetFlag(ControlFlags1 flag)
		{
			// This is true only when every bit of flag is set.
			return (m_flags1 & flag) == flag;
		}

		private void SetFlag(ControlFlags1 flag, bool value)
		{
			m_flags1 &= ~flag;
			if (value)
			{
				m_flags1 |= flag;
			}
		}

		/// <summary>
		/// Hot-spot to store this control's flags: stuff that doesn't need to be stored in the control's property dictionary
		/// </summary>
		private ControlFlags1 m_flags1;
		
		[Flags]
		private enum ControlFlags1 : uint
		{
			// Mouse is hovering over the control -- only used to generate OnHoveringChange calls.
			Hovering = 0x1,
			// Use HoverForeColorSet when rendering
			HoverForeColorSet = 0x2,
			// Use HoverBackColorSet when rendering
			HoverBackColorSet = 0x4,
			
			// mouse transparency - whether parent forwards mouse events to child (unless overriden)
			NonOverridenMouseTransparent = 0x8,
			
			// visual list is valid, it won't need to be regenerated.
			VisualListValid = 0x10,

			// Layout is invalid, requires recalculation.
			LayoutInvalid = 0x20,
			
			// Not enabled
			NotEnabled = 0x40,
			
			// necessary to clip input to nonclient as well as client area.
			NeedsDoubleClipContext = 0x80,
			
			// Whether the control renders to its nonclient area.
			NonClientRenderingEnabled = 0x100,
			
			// Whether the control is kept from receiving mouse events from its nonclient area.
			ForbidReceiveNonClientMouseEvents = 0x200,
			
			// RenderList does not need clip rect adjustment
			DoesNotNeedClipRectAdjustment = 0x400,
			
			// We have a child or grandchild that has a layout manager.
			ChildHasLayoutManager = 0x800,
			
			// Whether we want to be notified about control add/removes.
			NeedsControlAddRemoveNotification = 0x1000,
			
			// Whether we have a layout manager
			HasLayoutManager = 0x2000
		}
	}

}
