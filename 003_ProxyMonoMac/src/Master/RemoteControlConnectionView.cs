/*
 * Shows a remote desktop through an RCLayer and turns local mouse, wheel and keyboard input into
 * remote input events sent through an OutboundManager. Mouse positions go through
 * CalculateRCPoint, which converts them to top-left-origin view coordinates and checks them
 * against the frame and the display's monitors. Each handler then adds viewOrigin, sends the point
 * and echoes it to the display's cursor. Keys are mapped by KeyMapper to Windows key and scan
 * codes, and modifier changes are found by comparing against the last modifier mask. Named
 * shortcuts and plain text are sent as synthesized sequences of key presses and releases.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using CoreAnimation;
using ObjCRuntime;
using System.Collections.Generic;
using Proxy.Mono.ClientSDK.PrxRC;
using System.Linq;
using Proxy.Mono.Utility.PrxLog;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Mac.Master
{
	using DebugLogSettings = Proxy.Mono.Mac.DebugLogSettings.DebugLogSettings;
	[Register ("RemoteControlConnectionView")]
	public class RemoteControlConnectionView : NSView
	{
		#region Variables
		/// <summary>
		/// Maps each Keystroke to the Apple virtual keys SendKeystroke presses in list order and
		/// then releases in the same order. Modifiers come first, so they are already down when the
		/// main key is pressed.
		/// </summary>
		Dictionary<Keystroke, List<KeyMapper.AppleVirtualKey>> keyboardShortcuts = new ()
		{
			{ Keystroke.CommandTab,     new () {KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_Tab} },
			{ Keystroke.CommandSpace,   new () {KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_Space} },
			{ Keystroke.CommandShift3,  new () {KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_Shift, KeyMapper.AppleVirtualKey.kVK_ANSI_3 } },
			{ Keystroke.CommandShift4,  new () {KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_Shift, KeyMapper.AppleVirtualKey.kVK_ANSI_4 } },
			{ Keystroke.CommandOptionM, new () {KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_Option, KeyMapper.AppleVirtualKey.kVK_ANSI_M } },
			{ Keystroke.F11,            new () {KeyMapper.AppleVirtualKey.kVK_F11} },
			{ Keystroke.F12,            new () {KeyMapper.AppleVirtualKey.kVK_F12} },
			{ Keystroke.MissionControl, new () {KeyMapper.AppleVirtualKey.kVK_Function, KeyMapper.AppleVirtualKey.kVK_F3} },
			{ Keystroke.Launchpad,      new () {KeyMapper.AppleVirtualKey.kVK_Function, KeyMapper.AppleVirtualKey.kVK_F4} },
			{ Keystroke.CtrlAltDel,     new () {KeyMapper.AppleVirtualKey.kVK_Control, KeyMapper.AppleVirtualKey.kVK_Option, KeyMapper.AppleVirtualKey.kVK_ForwardDelete} },
			{ Keystroke.WindowsL,       new () {KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_ANSI_L} },
			{ Keystroke.PrintScreen,    new () {KeyMapper.AppleVirtualKey.Prx_PrintScreen} },
			{ Keystroke.AltPrintScreen, new () {KeyMapper.AppleVirtualKey.kVK_Option, KeyMapper.AppleVirtualKey.Prx_PrintScreen} },
			{ Keystroke.CapsLock,       new () {KeyMapper.AppleVirtualKey.kVK_CapsLock} },
			{ Keystroke.NumLock,        new () {KeyMapper.AppleVirtualKey.Prx_NumLock} },
			{ Keystroke.PauseBreak,     new () {KeyMapper.AppleVirtualKey.Prx_Pause} },
			{ Keystroke.ScrollLock,     new () {KeyMapper.AppleVirtualKey.Prx_ScrollLock} },
			{ Keystroke.CtrlCloseBracket, new () {KeyMapper.AppleVirtualKey.kVK_Control, KeyMapper.AppleVirtualKey.kVK_ANSI_RightBracket} },
			{ Keystroke.CtrlOpenBracket, new () {KeyMapper.AppleVirtualKey.kVK_Control, KeyMapper.AppleVirtualKey.kVK_ANSI_LeftBracket} }
		};
		
		/// <summary>
		/// The named combinations SendKeystroke can send. A value with no entry in
		/// keyboardShortcuts sends nothing.
		/// </summary>
		public enum Keystroke
		{
			CommandTab,
			CommandSpace,
			CommandShift3,
			CommandShift4,
			CommandOptionM,
			F11,
			F12, 
			MissionControl,
			Launchpad,
			CtrlAltDel,
			WindowsL, 
			PrintScreen,
			AltPrintScreen,
			CapsLock,
			NumLock,
			PauseBreak,
			ScrollLock,
			CtrlCloseBracket,
			CtrlOpenBracket
		};
		/// <summary>
		/// sendTextAsKeystrokes drops any text longer than this entirely, sending nothing rather
		/// than a truncated part.
		/// </summary>
		public const int MAX_CLIPBOARDTEXTASKEYSTROKES = 1024;

		/// <summary>
		/// A cursor built from a blank 1x1 image, so the local pointer shows nothing while it is
		/// over the remote screen in interactive mode.
		/// </summary>
		NSCursor PointCursor = new NSCursor (new NSImage (new CGSize (1f, 1f)), new CGPoint (0, 0));
		/// <summary>
		/// Set and cleared by the tracking-area enter and exit handlers. MouseMoved forwards a
		/// position only while this is true.
		/// </summary>
		bool mouseInView;
		/// <summary>
		/// Offset added to every view-relative point to get remote desktop coordinates. It is also
		/// pushed to the layer so drawing and input use the same origin.
		/// </summary>
		CGPoint viewOrigin = new CGPoint (0, 0);
		CGSize desktopSize = new CGSize (0, 0);
		RCLayer rcLayer = null;
		/// <summary>
		/// Repeating timer that keeps autoscrolling while Shift is held, with the latest mouse
		/// event it replays. At most one timer exists at a time.
		/// </summary>
		NSTimer autoScrollTimer_ = null;
		NSEvent autoScrollEvent_ = null;
		KeyMapper keyMapper;
		/// <summary>
		/// Modifier flags from the previous FlagsChanged call. FlagsChanged compares them with the
		/// new flags to decide which modifier presses and releases to send.
		/// </summary>
		NSEventModifierMask lastModifierMask;
		bool viewOnlyMode;
		/// <summary>
		/// Set when a button press was forwarded, so the matching release is still sent even if the
		/// pointer has left every monitor by then.
		/// </summary>
		bool leftDragging;
		bool rightDragging;
		bool otherDragging;
		PrxGraphicsDisplayMac display_;
		InstanceLogger log_;
		NSTrackingArea trackingArea;
		#endregion

		/// <summary>
		/// Each constructor path (frame, wrapping an existing native object, or loading from a
		/// coder) runs Initialize, so the layer, tracking area and key mapper always exist after
		/// construction.
		/// </summary>
		public RemoteControlConnectionView (CGRect FrameRect) : base (FrameRect)
		{
			Initialize ();
		}

		public RemoteControlConnectionView (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public RemoteControlConnectionView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		protected override void Dispose (bool disposing)
		{
			base.Dispose (disposing);
		}

		/// <summary>
		/// Setting null disposes the layer and clears rcLayer. Setting a display hands it the
		/// current layer as its drawing surface.
		/// </summary>
		public PrxGraphicsDisplayMac Display 
		{
			get
			{
				return display_;
			}
			set
			{
				display_ = value;
				if (display_ == null) {
					if (rcLayer != null) {
						rcLayer.Dispose ();
						rcLayer = null;
					}
				} else {
					display_.RCSurface = rcLayer;
				}
			}
		}

		public float ZoomScale
		{
			set
			{
			}
		}

		/// <summary>
		/// True sizes the view to the window frame converted into view coordinates and requests
		/// layout; this needs a non-null Window. False restores the frame to the layer's frame.
		/// </summary>
		public bool FitToWindow
		{
			set
			{
				if (value) {
					Frame = ConvertRectFromView (Window.Frame, null);
					NeedsLayout = true;
				} else {
					Frame = rcLayer.Frame;
				}
			}
		}

		/// <summary>
		/// Keeps the field, which every mouse translation reads, in step with the layer.
		/// </summary>
		public void SetViewOrigin (CGPoint pt)
		{
			viewOrigin = pt;
			rcLayer.ViewOrigin = pt;
		}	

		public void SetDesktopSize (CGSize sz)
		{
			desktopSize = sz;
			rcLayer.DesktopSize = sz;
		}

		/// <summary>
		/// The custom layer is assigned before WantsLayer is set, making this a layer-hosting view
		/// that draws through RCLayer. The tracking area is given an empty rectangle, but
		/// InVisibleRect makes it follow the visible rect, so it needs no update on resize. The
		/// modifier mask is seeded from the current flags so the first FlagsChanged compares
		/// against the real state.
		/// </summary>
		void Initialize ()
		{
			log_ = new InstanceLogger (Debug.Log, this);

            rcLayer = new RCLayer ();

			rcLayer.Frame = new CGRect (0, 0, 100, 100);
			Layer = rcLayer;
			WantsLayer = true;

			viewOnlyMode = false;

			leftDragging = false;
			rightDragging = false;
			otherDragging = false;

			trackingArea = new NSTrackingArea (new CGRect (0, 0, 0, 0), 
				NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.MouseMoved | NSTrackingAreaOptions.ActiveInActiveApp 
				| NSTrackingAreaOptions.InVisibleRect, this, null);
			 AddTrackingArea (trackingArea);

			keyMapper = new KeyMapper ();
			lastModifierMask = NSEvent.CurrentModifierFlags;
		}

		/// <summary>
		/// Covers the visible rect with the not-allowed cursor in view-only mode, and with the
		/// blank PointCursor otherwise.
		/// </summary>
		public override void ResetCursorRects ()
		{
			if (viewOnlyMode) {
				AddCursorRect (VisibleRect (), NSCursor.OperationNotAllowedCursor);
			} else {
				AddCursorRect (VisibleRect (), PointCursor);
			}
		}

		/// <summary>
		/// Returning true lets the view become first responder, which it must be to receive
		/// KeyDown, KeyUp and FlagsChanged.
		/// </summary>
		public override bool AcceptsFirstResponder ()
		{
			return true;
		}

		/// <summary>
		/// Receiver of all remote input. Event handlers send nothing while it is null, but
		/// SendKeystroke, sendKey and sendTextAsKeystrokes call it without a check.
		/// </summary>
		public OutboundManager OutboundManager { get; set; } = null;		
		
		/// <summary>
		/// Every input handler tests viewOnlyMode and sends nothing while it is set. The setter
		/// invalidates the cursor rects and rebuilds them at once so the cursor changes right away;
		/// this needs a non-null Window.
		/// </summary>
		public bool ViewOnly
		{
			get
			{
				return viewOnlyMode;
			}
			set
			{
				viewOnlyMode = value;
				rcLayer.ViewOnlyMode = value;
				Window.InvalidateCursorRectsForView (this);
				ResetCursorRects ();
			}
		}

		/// <summary>
		/// Ignored while a modal window is open, so mouseInView stays false and moves are not
		/// forwarded. Mouse-moved events are only enabled for the window while the pointer is over
		/// this view.
		/// </summary>
		public override void MouseEntered(NSEvent theEvent)
		{
			if (NSApplication.SharedApplication.ModalWindow == null) {
				mouseInView = true;
				Window.AcceptsMouseMovedEvents = true;
			}
		}

		public override void MouseExited(NSEvent theEvent)
		{
			mouseInView = false;
			Window.AcceptsMouseMovedEvents = false;
		}

		/// <summary>
		/// The window's content view must be an NSScrollView, or the cast throws. The visible
		/// content area is the scroll view's frame with its size replaced by ContentSize. There are
		/// three outcomes: forward the move and hide the cursor; show the not-allowed cursor inside
		/// the frame when the point is off every monitor or the view is view-only; otherwise show
		/// the arrow.
		/// </summary>
		public override void MouseMoved (NSEvent theEvent)
		{
			if (OutboundManager != null && Display != null) {
				CGPoint p = theEvent.LocationInWindow;
				CGPoint p1 = ConvertPointFromView (p, null);
				CGPoint p2 = Window.ContentView.ConvertPointFromView (p, null);

				bool inframe = Frame.Contains (p1);

				NSScrollView sv = (NSScrollView)Window.ContentView;
				CGRect cvframe = sv.Frame;
				cvframe.Width = sv.ContentSize.Width;
				cvframe.Height = sv.ContentSize.Height;
				bool incontentview = cvframe.Contains (p2);

				bool inmonitor;
				Point rcp = CalculateRCPoint (p, out inmonitor);

				if (!viewOnlyMode && inmonitor && incontentview && mouseInView) {
					PointCursor.Set ();
					// Example: rcp (100, 50) with viewOrigin (1920, 0) gives the remote point
					// (2020, 50). Rounding again covers a fractional viewOrigin.
					Point point = new Point ((int)Math.Round (rcp.X + viewOrigin.X), (int)Math.Round (rcp.Y + viewOrigin.Y));
					OutboundManager.OnMouseMove (0, point);
					Display.MoveCursor (point.X, point.Y, false);
				} else if (inframe && incontentview && mouseInView && (!inmonitor || viewOnlyMode)) {
					NSCursor.OperationNotAllowedCursor.Set ();
					base.MouseMoved (theEvent);
				} else {
					NSCursor.ArrowCursor.Set ();
					base.MouseMoved (theEvent);
				}
				log_.WriteInfo (DebugLogSettings.VERBOSE_MOUSEMOVE_DEBUG, "MouseMoved at ({0},{1}) event flags={2:x}, current flags ={3:x}", p.X, p.Y, (uint)theEvent.ModifierFlags, (uint)NSEvent.CurrentModifierFlags);

				// Runs after each forwarded or refused move on this path, so holding Shift near an
				// edge can scroll the view.
				DoAutoScroll (theEvent);
			} else { 
				log_.WriteInfo (DebugLogSettings.VERBOSE_MOUSEMOVE_DEBUG, "MouseMoved (calling base) at ({0},{1}) event flags={2}, current flags ={3}", 
					theEvent.LocationInWindow.X, theEvent.LocationInWindow.Y, theEvent.ModifierFlags, NSEvent.CurrentModifierFlags);
				base.MouseMoved (theEvent);
			}
		}

		/// <summary>
		/// Works only while Shift is held. If a timer already runs, or NSView.Autoscroll scrolled
		/// for this event, the event is stored for the timer to replay. The timer repeats
		/// Autoscroll every 0.1 seconds and stops itself once Shift is released or Autoscroll
		/// reports no scroll. Later events only replace autoScrollEvent_, so a second timer is
		/// never created.
		/// </summary>
		void DoAutoScroll (NSEvent theEvent)
		{
			if ((NSEvent.CurrentModifierFlags & NSEventModifierMask.ShiftKeyMask) != 0) {
				log_.WriteInfo (DebugLogSettings.VERBOSE_MOUSEMOVE_DEBUG, 
					"DoAutoScroll calling autoscroll on mouse event {4} with ({0},{1}) event flags={2:x}, current flags ={3:x}", 
					theEvent.LocationInWindow.X, theEvent.LocationInWindow.Y, (uint)theEvent.ModifierFlags, (uint)NSEvent.CurrentModifierFlags, theEvent.Type);

				if (autoScrollTimer_ != null || Autoscroll (theEvent)) {
					autoScrollEvent_ = theEvent;
					log_.WriteInfo (DebugLogSettings.VERBOSE_MOUSEMOVE_DEBUG, "DoAutoScroll memorizing event for timer callback" );

					if (autoScrollTimer_ == null) {
						autoScrollTimer_ = NSTimer.CreateRepeatingScheduledTimer (0.1, (NSTimer e) => {

							bool f = false;
							if ((NSEvent.CurrentModifierFlags & NSEventModifierMask.ShiftKeyMask) != 0) {
								f = Autoscroll (autoScrollEvent_);
								log_.WriteInfo (DebugLogSettings.VERBOSE_MOUSEMOVE_DEBUG, 
									"DoAutoScroll called autoscroll on timer return {4} with ({0},{1}) event flags={2}, current flags ={3}", 
									autoScrollEvent_.LocationInWindow.X, autoScrollEvent_.LocationInWindow.Y, autoScrollEvent_.ModifierFlags, NSEvent.CurrentModifierFlags,f);
							}

							if (!f) {
								log_.WriteInfo (DebugLogSettings.VERBOSE_MOUSEMOVE_DEBUG, "DoAutoScroll stopping timer");
								autoScrollTimer_.Invalidate();
								autoScrollTimer_ = null;
							}
						});
					}
				}
			}
		}

		/// <summary>
		/// Precise deltas, as from trackpads, are truncated and sent as they are, so 0.7 becomes 0.
		/// Line-based deltas are scaled by 1200, so 1.0 becomes 1200 and -0.5 becomes -600. Nothing
		/// is sent unless the point lies in a monitor, which also requires a display.
		/// </summary>
		public override void ScrollWheel(NSEvent theEvent)
		{
			bool inmonitor;
			var point = CalculateRCPoint(theEvent.LocationInWindow, out inmonitor);

			int delta = 0;

			if (theEvent.HasPreciseScrollingDeltas) {
				delta = (int)theEvent.ScrollingDeltaY;
			} else {
				delta = (int)(theEvent.ScrollingDeltaY * 1200);
			}

			if (!viewOnlyMode && inmonitor && OutboundManager != null) {
				var pt = new Point ((int)Math.Round(point.X + viewOrigin.X), (int)Math.Round(point.Y + viewOrigin.Y));
				OutboundManager.OnMouseWheel (0, pt, delta);
			}
		}

		/// <summary>
		/// Unlike MouseMoved, positions are sent whether or not the point is inside a monitor, so a
		/// drag that leaves the remote screen keeps reporting where the pointer is.
		/// </summary>
		public override void MouseDragged (NSEvent theEvent)
		{
			if (OutboundManager != null && Display != null) {
				CGPoint p = theEvent.LocationInWindow;
				bool inmonitor;
				Point rcp = CalculateRCPoint (theEvent.LocationInWindow, out inmonitor);

				if (!viewOnlyMode) {
					Point point = new Point ((int)Math.Round (rcp.X + viewOrigin.X), (int)Math.Round (rcp.Y + viewOrigin.Y));
					OutboundManager.OnMouseMove (0, point);
					Display.MoveCursor (point.X, point.Y, false);
				}
				log_.WriteInfo (DebugLogSettings.VERBOSE_MOUSEMOVE_DEBUG, "MouseDragged at ({0},{1}) event flags={2:x}, current flags ={3:x}", p.X, p.Y, (uint)theEvent.ModifierFlags, (uint)NSEvent.CurrentModifierFlags);

				DoAutoScroll (theEvent);
			}
		}

		/// <summary>
		/// A press is forwarded only inside a monitor. leftDragging records that it was sent.
		/// </summary>
		public override void MouseDown (NSEvent theEvent)
		{
			bool inmonitor;
			Point rcp = CalculateRCPoint (theEvent.LocationInWindow, out inmonitor);
			if (!viewOnlyMode && inmonitor && OutboundManager != null) {
				Point point = new Point ((int)Math.Round (rcp.X + viewOrigin.X), (int)Math.Round (rcp.Y + viewOrigin.Y));
				OutboundManager.OnLButtonDown (0, point);
				leftDragging = true;
			}
		}

		/// <summary>
		/// The release is sent inside a monitor or whenever the press was forwarded, so releasing
		/// outside the remote screen does not leave the button held remotely. The flag is cleared
		/// in every case.
		/// </summary>
		public override void MouseUp (NSEvent theEvent)
		{
			bool inmonitor;
			Point rcp = CalculateRCPoint (theEvent.LocationInWindow, out inmonitor);

			if (!viewOnlyMode && (inmonitor || leftDragging) && OutboundManager != null) {
				Point point = new Point ((int)Math.Round (rcp.X + viewOrigin.X), (int)Math.Round (rcp.Y + viewOrigin.Y));
				OutboundManager.OnLButtonUp (0, point);
			}
			leftDragging = false;
		}

		public override void RightMouseDragged (NSEvent theEvent)
		{
			bool inmonitor;
			Point rcp = CalculateRCPoint (theEvent.LocationInWindow, out inmonitor);

			if (!viewOnlyMode && OutboundManager != null && Display != null) {
				Point point = new Point ((int)Math.Round (rcp.X + viewOrigin.X), (int)Math.Round (rcp.Y + viewOrigin.Y));
				OutboundManager.OnMouseMove (0, point);
				Display.MoveCursor (point.X, point.Y, false);
			}
		}

		public override void RightMouseDown (NSEvent theEvent)
		{
			bool inmonitor;
			Point rcp = CalculateRCPoint (theEvent.LocationInWindow, out inmonitor);
			if (!viewOnlyMode && inmonitor && OutboundManager != null) {
				Point point = new Point ((int)Math.Round (rcp.X + viewOrigin.X), (int)Math.Round (rcp.Y + viewOrigin.Y));
				OutboundManager.OnRButtonDown (0, point);
				rightDragging = true;
			}
		}

		public override void RightMouseUp (NSEvent theEvent)
		{
			bool inmonitor;
			Point rcp = CalculateRCPoint (theEvent.LocationInWindow, out inmonitor);
			if (!viewOnlyMode && (inmonitor || rightDragging) && OutboundManager != null) {
				Point point = new Point ((int)Math.Round (rcp.X + viewOrigin.X), (int)Math.Round (rcp.Y + viewOrigin.Y));
				OutboundManager.OnRButtonUp (0, point);
			}
			rightDragging = false;
		}
		
		/// <summary>
		/// Only button number 2 is forwarded, as a middle-button drag. Other extra buttons are
		/// ignored.
		/// </summary>
		public override void OtherMouseDragged (NSEvent theEvent)
		{
			bool inmonitor;
			Point rcp = CalculateRCPoint (theEvent.LocationInWindow, out inmonitor);

			if (!viewOnlyMode && OutboundManager != null && Display != null) {
				if (theEvent.ButtonNumber == 2) {
					Point point = new Point ((int)Math.Round (rcp.X + viewOrigin.X), (int)Math.Round (rcp.Y + viewOrigin.Y));
					OutboundManager.OnMouseMove (0, point);
					Display.MoveCursor (point.X, point.Y, false);
				}
			}
		}
		
		public override void OtherMouseDown (NSEvent theEvent)
		{
			bool inmonitor;
			Point rcp = CalculateRCPoint (theEvent.LocationInWindow, out inmonitor);
			if (!viewOnlyMode && inmonitor && OutboundManager != null) {
				if (theEvent.ButtonNumber == 2) {
					Point point = new Point ((int)Math.Round (rcp.X + viewOrigin.X), (int)Math.Round (rcp.Y + viewOrigin.Y));
					OutboundManager.OnMButtonDown (0, point);
					otherDragging = true;
				}
			}
		}

		/// <summary>
		/// otherDragging is cleared only when a button 2 release is actually forwarded.
		/// </summary>
		public override void OtherMouseUp (NSEvent theEvent)
		{
			bool inmonitor;
			Point rcp = CalculateRCPoint (theEvent.LocationInWindow, out inmonitor);
			if (!viewOnlyMode && (inmonitor || otherDragging) && OutboundManager != null) {
				if (theEvent.ButtonNumber == 2) {
					Point point = new Point ((int)Math.Round (rcp.X + viewOrigin.X), (int)Math.Round (rcp.Y + viewOrigin.Y));
					OutboundManager.OnMButtonUp (0, point);
					otherDragging = false;
				}
			}
		}

		/// <summary>
		/// Keys where both codes are -1 are dropped. When only one is -1, the cast turns it into
		/// 0xFF or 0xFFFF. The repeat count sent is always 1.
		/// </summary>
		public override void KeyDown (NSEvent theEvent)
		{
			if (!viewOnlyMode && OutboundManager != null) {
				log_.WriteInfo (DebugLogSettings.VERBOSE_KEYPRESS_DEBUG, "KEY DOWN: {0} {1:x}", theEvent.Characters, theEvent.KeyCode);

				KeyInfo keyInfo = keyMapper.GetKeyInfoForAppleKeyCode (theEvent.KeyCode);

				if (keyInfo.ScanCode != -1 || keyInfo.WinKeyCode != -1) {
					OutboundManager.OnKeyDown ((byte)keyInfo.WinKeyCode, 1, (ushort)keyInfo.ScanCode);
				}
			}
		}

		public override void KeyUp (NSEvent theEvent)
		{
			if (!viewOnlyMode && OutboundManager != null) {
					log_.WriteInfo (DebugLogSettings.VERBOSE_KEYPRESS_DEBUG, "KEY UP: {0} {1:x}", theEvent.Characters, theEvent.KeyCode);

				KeyInfo keyInfo = keyMapper.GetKeyInfoForAppleKeyCode (theEvent.KeyCode);

				if (keyInfo.ScanCode != -1 || keyInfo.WinKeyCode != -1) {
					/*
					 * 
					 * a MOD key usually need a keydown and keyup sequence likle ctrl-alt-del.
					 * if the osx accessibility problem has not be granted, then the pause/break key will
					 * need to be mapped as a keydown/up sequence.  thus the following converts the keyup into
					 * a keydown then keyup.
					 * 
					 */
	
					if (theEvent.KeyCode == (ushort)KeyMapper.AppleVirtualKey.Prx_Pause && !ApplicationServices.IsProcessTrusted () ) {
						OutboundManager.OnKeyDown ((byte)keyInfo.WinKeyCode, 1, (ushort)keyInfo.ScanCode);
					}

					OutboundManager.OnKeyUp ((byte)keyInfo.WinKeyCode, 1, (ushort)keyInfo.ScanCode);
				}
			}
		}

		/// <summary>
		/// Caps Lock arrives only as a flag change, so every change is sent as a full press and
		/// release, which makes the remote side toggle. For other modifiers, KeyMapper compares the
		/// old and new masks, and releases are sent before presses. lastModifierMask is updated
		/// even in view-only mode or without an OutboundManager, so later comparisons start from
		/// the real state.
		/// </summary>
		public override void FlagsChanged (NSEvent theEvent)
		{
			if (!viewOnlyMode && OutboundManager != null) {
				Debug.Log.WriteInfo (16777216ul, "FLAGS {0:x8}",(uint)theEvent.ModifierFlags);

				if (theEvent.KeyCode == (ushort)KeyMapper.AppleVirtualKey.kVK_CapsLock) {
					KeyInfo keyInfo = keyMapper.GetKeyInfoForAppleKeyCode (theEvent.KeyCode);
					if (keyInfo.ScanCode != -1 || keyInfo.WinKeyCode != -1) {
						OutboundManager.OnKeyDown ((byte)keyInfo.WinKeyCode, 1, (ushort)keyInfo.ScanCode);
						OutboundManager.OnKeyUp ((byte)keyInfo.WinKeyCode, 1, (ushort)keyInfo.ScanCode);
					}
				} else {
					keyMapper.GetModifierKeys (lastModifierMask, theEvent.ModifierFlags, out List<KeyInfo> keyUpsToSend,
						out List<KeyInfo> keyDownsToSend);
					
					foreach (KeyInfo k in keyUpsToSend) {
						OutboundManager.OnKeyUp ((byte)k.WinKeyCode, 1, (ushort)k.ScanCode);
					}
					
					foreach (KeyInfo k in keyDownsToSend) {
						OutboundManager.OnKeyDown ((byte)k.WinKeyCode, 1, (ushort)k.ScanCode);
					}
				}
			}
			lastModifierMask = theEvent.ModifierFlags;
		}


		/// <summary>
		/// Example: CommandShift3 presses Command, Shift and 3, then releases Command, Shift and 3
		/// in the same order. Keys that map to no code are skipped in both passes. This sends
		/// regardless of ViewOnly.
		/// </summary>
		public void SendKeystroke(Keystroke Key)
		{
			List<KeyMapper.AppleVirtualKey> keys = null;
			if (keyboardShortcuts.ContainsKey(Key)) {
				keys = keyboardShortcuts[Key];
				if (keys != null) {
					foreach (var key in keys) {
						KeyInfo keyInfo = keyMapper.GetKeyInfoForAppleKeyCode (key);
						if (keyInfo.ScanCode != -1 || keyInfo.WinKeyCode != -1) {
							OutboundManager.OnKeyDown ((byte)keyInfo.WinKeyCode, 1, (ushort)keyInfo.ScanCode);
						}
					}
					foreach (var key in keys) {
						KeyInfo keyInfo = keyMapper.GetKeyInfoForAppleKeyCode (key);
						if (keyInfo.ScanCode != -1 || keyInfo.WinKeyCode != -1) {
							OutboundManager.OnKeyUp ((byte)keyInfo.WinKeyCode, 1, (ushort)keyInfo.ScanCode);
						}
					}
				}
			}
		}

		/// <summary>
		/// If the KEYUP bit is in flags, a release is sent; any other value, including 0, sends a
		/// press.
		/// </summary>
		public void sendKey (KeyMapper.AppleVirtualKey virtualKey, KeyMapper.KeyEventFlags flags)
		{
			KeyInfo keyInfo = keyMapper.GetKeyInfoForAppleKeyCode (virtualKey);

			if (keyInfo.ScanCode != -1 || keyInfo.WinKeyCode != -1) {
				if ((flags & KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP) != 0) {
					OutboundManager.OnKeyUp ((byte)keyInfo.WinKeyCode, 1, (ushort)keyInfo.ScanCode);
				} else {
					OutboundManager.OnKeyDown ((byte)keyInfo.WinKeyCode, 1, (ushort)keyInfo.ScanCode);
				}
			}
		}

		/// <summary>
		/// Packs the Apple key code and, for characters that need Shift, ORs in the KEYEVENTF_SHIFT
		/// flag. sendTextAsKeystrokes reads the shift state back from bit 0 of the high byte and
		/// the key from the low byte.
		/// </summary>
		private ushort VkKeyScan (KeyMapper mapper, char ch)
		{
			Tuple<KeyMapper.AppleVirtualKey, ushort> keyAndShift = mapper.GetAppleKeyCodeForChar (ch);
            
            ushort wVk = (ushort)keyAndShift.Item1;

            if (keyAndShift.Item2 == KeyMapper.AppleShiftKeyState.shiftKey) {
				wVk |= (ushort)KeyMapper.KeyEventFlags.KEYEVENTF_SHIFT;
			}

			return wVk;
		}

        /// <summary>
        /// Null, empty or too-long text sends nothing. Shift is tracked across characters, so a run
        /// of capitals shares one Shift press, and it is released at the end. Each character ends
        /// with a press and release of the low-byte key.
        /// </summary>
        public void sendTextAsKeystrokes (string Text)
        {
            if (String.IsNullOrEmpty (Text)) {
                return;
            }
            if (Text.Length > MAX_CLIPBOARDTEXTASKEYSTROKES) {
                return;
            }
			bool shiftwasdown = false;

			KeyMapper mapper = new KeyMapper ();

			foreach (char ch in Text) {
				ushort wkey = VkKeyScan (mapper, ch);
				// 0xFFFF marks a character with no direct key. Characters below 256 are typed as
				// Option plus four numpad digits, with Shift released around the sequence.
				// Characters of 256 and above get no numpad sequence.
				if (wkey == 0xFFFF) {
					// windows underlying hook system uses accent and other special marks to allow extended
					// characters to be entered. we mimic this here because we are using a virtual keyboard
					// beneath.
					if (ch < 256) {
						if (shiftwasdown) {
							sendKey (KeyMapper.AppleVirtualKey.kVK_Shift, KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);
						}
						// Zero-pads the character code to four digits, for example 233 becomes
						// "0233", which is then typed as 0, 2, 3, 3.
						string numkey = String.Format ("{0,4:0000}",(byte)ch);

						sendKey (KeyMapper.AppleVirtualKey.kVK_Option, 0);
						for (int i = 0; i < 4; i++) {
							// Subtracting '0' turns each digit character into an index from 0 to 9
							// into NumPadKeys.
							sendKey (KeyMapper.NumPadKeys [numkey [i] - '0'], 0);
							sendKey (KeyMapper.NumPadKeys [numkey [i] - '0'], KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);
						}
						sendKey (KeyMapper.AppleVirtualKey.kVK_Option, KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);

						if (shiftwasdown) {
							sendKey (KeyMapper.AppleVirtualKey.kVK_Shift, 0);
						}
					}
				} else if ((KeyMapper.HiByte (wkey) & 1) != 0) {
					if (!shiftwasdown) {
						sendKey (KeyMapper.AppleVirtualKey.kVK_Shift, 0);
						shiftwasdown = true;
					}
				} else if (shiftwasdown) {
					sendKey (KeyMapper.AppleVirtualKey.kVK_Shift, KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);
					shiftwasdown = false;
				}

				sendKey ((KeyMapper.AppleVirtualKey)KeyMapper.LoByte (wkey), 0);
				sendKey ((KeyMapper.AppleVirtualKey)KeyMapper.LoByte (wkey), KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);
			}

			if (shiftwasdown) {
				sendKey (KeyMapper.AppleVirtualKey.kVK_Shift, KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);
				shiftwasdown = false;
			}
		}

		/// <summary>
		/// Converts a window point to view coordinates and flips Y to a top-left origin, but only
		/// when Y lies within the frame height. For example, height 800 and view Y 200 give 600. A
		/// point outside the frame is not in a monitor. Otherwise the rounded point plus viewOrigin
		/// is tested against the display's monitors, and the result is false when there is no
		/// display. The returned point leaves out viewOrigin; callers add it.
		/// </summary>
		Point CalculateRCPoint (CGPoint Point, out bool InMonitor)
		{
			CGPoint p = ConvertPointFromView (Point, null);
			InMonitor = true;
			if (p.Y < 0) {
				InMonitor = false;
			} else if (p.Y > Frame.Height) {
				InMonitor = false;
			} else {
				p.Y = Frame.Height - p.Y;
			}
			if (p.X < 0) {
				InMonitor = false;
			} else if (p.X > Frame.Width) {
				InMonitor = false;
			}

			if (InMonitor) {
				CGPoint cgp = new CGPoint ((int)Math.Round (p.X), (int)Math.Round (p.Y));
				cgp.X += viewOrigin.X;
				cgp.Y += viewOrigin.Y;
				InMonitor = display_ != null && display_.PointInMonitor (cgp);
			}
			return new Point ((int)Math.Round (p.X), (int)Math.Round (p.Y));
		}

		/// <summary>
		/// Removes the tracking area and makes AppKit rebuild the cursor rects; this needs a
		/// non-null Window. trackingArea keeps its reference afterwards.
		/// </summary>
		public void Cleanup ()
		{
			if (trackingArea != null) {
				RemoveTrackingArea (trackingArea);
			}
			Window.InvalidateCursorRectsForView (this);
		}
	}
}
