using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace GUISystem
{
/// <summary>
/// Values before Unregistered are built in. RegisterProperty hands out values from Max upward, so
/// new built-in values belong before Unregistered.
/// </summary>
public enum ControlProperty
{
	ControlFont = 0,				//!< the font of the control
	ControlName,					//!< the name of the control
	ControlText,					//!< text displayed in control
	ControlColors,					//!< colors of the control
	ControlLayoutManager,
	ControlBackgroundRenderer,

	EventBoundsChanged,
	EventClientSizeChanged,
	EventAutoSizeRecalc,		//!< control needs to recalculate AutoSize
	EventEnabledChanged,		//!< control's enabled state has changed
	EventParentChanged,			//!< control's parent has changed		
	EventTextChanged,			//!< control's text has changed
	EventFontChanged,			//!< control's font has changed
	EventKeyPress,				//!< key has been pressed
	EventKeyDown,				//!< key has been pressed down; we hides away ACSII conversion for you
	EventKeyUp,					//!< key has started rising
	EventCaretVisibleChange,	//!< caret visiblity state changed
	EventLoseFocus,				//!< control lost keyboard focus
	EventGainFocus,				//!< control gained keyboard focus
	EventMouseEnter,			//!< control gained mouse focus
	EventMouseLeave,			//!< control lost mouse focus
	EventMouseLDown,
	EventMouseRDown,
	EventMouseLUp,
	EventMouseRUp,
	EventMouseMove,
	EventMouseCaptureRepeat,	//!< we are in captured mode and mouse position changed
	EventLoseCapture,
	EventGainCapture,	
	EventHoveringChanged,

	Unregistered,
	Max
}

/// <summary>
/// The low hex digit picks the column (0 left, 1 center, 2 right) and the next digit the row (0
/// top, 1 middle, 2 bottom). 0x100 marks the fitted modes.
/// </summary>
public enum ContentLayout
{
	TopLeft         = 0x000,
	TopCenter       = 0x001,
	TopRight        = 0x002,
	MiddleLeft      = 0x010,
	MiddleCenter    = 0x011,
	MiddleRight     = 0x012,
	BottomLeft      = 0x020,
	BottomCenter    = 0x021,
	BottomRight     = 0x022,
	Fitted			= 0x100,
	FittedVertical	= 0x101,
}

[Flags]
public enum FocusStream
{
	None = 0,
	Keyboard = 1,
	GamePad1 = 1 << 1,
	GamePad2 = 1 << 2,
	GamePad3 = 1 << 3,
	GamePad4 = 1 << 4,
	/// <summary>
	/// 0x1F covers Keyboard and the four gamepads only, not Menu or GameDialogFocus.
	/// </summary>
	All = (1<<5) - 1,
	Menu = 1 << 5,				//!< a layer that takes keys ahead of the device streams (a menu)
	GameDialogFocus = 1 << 6,	//!< a layer that takes keys ahead of the device streams (a dialog)
}

}
