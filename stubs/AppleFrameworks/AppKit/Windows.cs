// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): AppKit windows, window controllers,
// menus and toolbars, headless. Windows keep frame, visibility and key state; SendEvent routes an event
// as AppKit does (mouse to the view under it, keys to the first responder); menus validate and send
// their items' actions; a context menu stays open, the main loop running, until an item is chosen.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public delegate bool NSObjectPredicate(NSObject sender);

	public enum NSWindowButton : ulong { CloseButton = 0, MiniaturizeButton = 1, ZoomButton = 2 }

	public class NSScreen : NSObject
	{
		NSScreen() { }
		public static NSScreen MainScreen { get; } = new NSScreen();
		public CGRect Frame => new CGRect(0, 0, 1920, 1080);
		public CGRect VisibleFrame => new CGRect(0, 0, 1920, 1055);   // less the menu bar
	}

	public class NSWindow : NSResponder
	{
		CGRect frame = new CGRect(100, 100, 480, 270);
		NSView contentView;
		NSView mouseView, enteredView;
		readonly Dictionary<NSWindowButton, NSButton> standardButtons = new Dictionary<NSWindowButton, NSButton>();
		internal NSWindow SheetParent;
		internal bool FullScreen;

		public NSWindow() { Init(); }
		protected NSWindow(NativeHandle handle) : base(handle) { Init(); }
		public NSWindow(NSCoder coder) { Init(); }

		void Init()
		{
			ContentView = new NSView(new CGRect(0, 0, frame.Width, frame.Height));
			NSApplication.SharedApplication.AddWindow(this);
		}

		public CGRect Frame { get => frame; internal set => SetFrame(value, false); }
		public string Title { get; set; } = "";
		public bool IsVisible { get; private set; }
		public bool IsKeyWindow => NSApplication.SharedApplication.KeyWindow == this;
		public NSScreen Screen => NSScreen.MainScreen;
		public NSToolbar Toolbar { get; set; }
		public bool AcceptsMouseMovedEvents { get; set; }
		public CGSize ContentMaxSize { get; set; }
		public bool ReleasedWhenClosed { get; set; }
		public NSButtonCell DefaultButtonCell { get; set; }
		public NSObjectPredicate WindowShouldClose { get; set; }
		public NSWindow AttachedSheet { get; internal set; }
		public NSWindowController WindowController { get; internal set; }
		public NSResponder FirstResponder { get; private set; }
		public event EventHandler WillClose;
		public event EventHandler DidResize;

		/// <summary>Without a menu of its own a window answers the app's main menu.</summary>
		public override NSMenu Menu { get => base.Menu ?? NSApplication.SharedApplication.MainMenu; set => base.Menu = value; }
		public override NSResponder NextResponder => WindowController;

		public NSView ContentView {
			get => contentView;
			set {
				if (contentView != null) contentView.HostWindow = null;
				contentView = value;
				if (value != null) {
					value.RemoveFromSuperview();
					value.HostWindow = this;
					value.Frame = new CGRect(0, 0, frame.Width, frame.Height);
				}
			}
		}

		public void SetFrame(CGRect frameRect, bool display)
		{
			bool resized = frameRect.Size != frame.Size;
			frame = frameRect;
			if (contentView != null) contentView.Frame = new CGRect(0, 0, frame.Width, frame.Height);
			if (resized) DidResize?.Invoke(this, EventArgs.Empty);
		}

		public void SetFrameOrigin(CGPoint point) => SetFrame(new CGRect(point, frame.Size), false);
		public void SetContentSize(CGSize size) => SetFrame(new CGRect(frame.Location, size), false);

		public virtual void OrderFront(NSObject sender)
		{
			IsVisible = true;
			NSApplication.SharedApplication.AddWindow(this);   // again, if it was closed
		}

		public virtual void OrderOut(NSObject sender)
		{
			IsVisible = false;
			var app = NSApplication.SharedApplication;
			if (app.KeyWindow == this) {
				app.KeyWindow = null;
				ResignKeyWindow();
				if (SheetParent != null && SheetParent.IsVisible) SheetParent.MakeKeyAndOrderFront(null);
			}
		}

		public virtual void MakeKeyAndOrderFront(NSObject sender)
		{
			OrderFront(sender);
			var app = NSApplication.SharedApplication;
			if (app.KeyWindow == this) return;
			var old = app.KeyWindow;
			app.KeyWindow = this;
			old?.ResignKeyWindow();
			BecomeKeyWindow();
		}

		public virtual void BecomeKeyWindow() { }
		public virtual void ResignKeyWindow() { }

		public bool MakeFirstResponder(NSResponder aResponder)
		{
			FirstResponder = aResponder;
			return true;
		}

		public virtual void Close()
		{
			WillClose?.Invoke(this, EventArgs.Empty);
			OrderOut(this);
			NSApplication.SharedApplication.RemoveWindow(this);
		}

		/// <summary>As the close button: asks WindowShouldClose, then closes.</summary>
		[Export("performClose:")]
		public void PerformClose(NSObject sender)
		{
			if (WindowShouldClose == null || WindowShouldClose(sender)) Close();
		}

		public NSButton StandardWindowButton(NSWindowButton b)
		{
			if (!standardButtons.TryGetValue(b, out var button)) {
				button = new NSButton();
				if (b == NSWindowButton.CloseButton) { button.Target = this; button.Action = new Selector("performClose:"); }
				standardButtons[b] = button;
			}
			return button;
		}

		CGRect windowedFrame;

		/// <summary>Full screen fills the screen, as AppKit resizes the window; leaving it puts the frame back.</summary>
		public void ToggleFullScreen(NSObject sender)
		{
			FullScreen = !FullScreen;
			if (FullScreen) {
				windowedFrame = frame;
				SetFrame(Screen.Frame, true);
			} else {
				SetFrame(windowedFrame, true);
			}
		}

		/// <summary>Drops the view's cursor rectangles and has it set them again on the next turn.</summary>
		public void InvalidateCursorRectsForView(NSView aView)
		{
			aView.CursorRects.Clear();
			MainLoop.Post(aView.ResetCursorRects);
		}

		/// <summary>Routes an event: keys to the main menu's key equivalents, then the first responder;
		/// a mouse press to the view under it (which may become first responder), drags and releases to
		/// the pressed view; moves to tracking-area owners (entered/exited) when mouse-moved events are on;
		/// then the windows update.</summary>
		public virtual void SendEvent(NSEvent theEvent)
		{
			NSEvent.CurrentModifierFlags = theEvent.ModifierFlags;
			var responder = FirstResponder ?? this;
			NSView HitView() => contentView?.HitTest(theEvent.LocationInWindow);
			switch (theEvent.Type) {
			case NSEventType.KeyDown:
				if (NSApplication.SharedApplication.MainMenu?.PerformKeyEquivalent(theEvent) == true) return;
				responder.KeyDown(theEvent);
				break;
			case NSEventType.KeyUp: responder.KeyUp(theEvent); break;
			case NSEventType.FlagsChanged: responder.FlagsChanged(theEvent); break;
			case NSEventType.LeftMouseDown:
			case NSEventType.RightMouseDown:
			case NSEventType.OtherMouseDown:
				mouseView = HitView();
				if (mouseView == null) return;
				if (mouseView.AcceptsFirstResponder()) MakeFirstResponder(mouseView);
				if (theEvent.Type == NSEventType.LeftMouseDown) mouseView.MouseDown(theEvent);
				else if (theEvent.Type == NSEventType.RightMouseDown) mouseView.RightMouseDown(theEvent);
				else mouseView.OtherMouseDown(theEvent);
				break;
			case NSEventType.LeftMouseUp: (mouseView ?? HitView())?.MouseUp(theEvent); break;
			case NSEventType.RightMouseUp: (mouseView ?? HitView())?.RightMouseUp(theEvent); break;
			case NSEventType.OtherMouseUp: (mouseView ?? HitView())?.OtherMouseUp(theEvent); break;
			case NSEventType.LeftMouseDragged: (mouseView ?? HitView())?.MouseDragged(theEvent); break;
			case NSEventType.RightMouseDragged: (mouseView ?? HitView())?.RightMouseDragged(theEvent); break;
			case NSEventType.OtherMouseDragged: (mouseView ?? HitView())?.OtherMouseDragged(theEvent); break;
			case NSEventType.ScrollWheel: HitView()?.ScrollWheel(theEvent); break;
			case NSEventType.MouseMoved:
				var hit = HitView();
				NSView tracking = hit;
				while (tracking != null && tracking.TrackingAreas.Count == 0) tracking = tracking.Superview;
				if (tracking != enteredView) {
					enteredView?.MouseExited(theEvent);
					enteredView = tracking;
					tracking?.MouseEntered(theEvent);
				}
				if (AcceptsMouseMovedEvents) (tracking ?? hit ?? (NSResponder)responder)?.MouseMoved(theEvent);
				break;
			}
			NSApplication.SharedApplication.UpdateWindows();
		}
	}

	public class NSWindowController : NSResponder
	{
		readonly string nibName;
		NSWindow window;
		bool loading;

		public NSWindowController() { }
		protected NSWindowController(NativeHandle handle) : base(handle) { }
		public NSWindowController(NSCoder coder) { }
		public NSWindowController(string windowNibName) { nibName = windowNibName; }

		/// <summary>Loads the nib the first time it is asked for, then calls WindowDidLoad.</summary>
		public NSWindow Window {
			get {
				if (window == null && nibName != null && !loading) {
					LoadWindow();
					if (window != null) WindowDidLoad();
				}
				return window;
			}
			set {
				window = value;
				if (value != null) value.WindowController = this;
			}
		}

		public virtual void LoadWindow()
		{
			if (window != null || nibName == null || loading) return;
			loading = true;
			try { NibLoader.Load(nibName, this); } finally { loading = false; }
		}

		public virtual void WindowDidLoad() { }
		public virtual void Close() => window?.Close();
	}

	public class NSMenu : NSObject
	{
		readonly List<NSMenuItem> items = new List<NSMenuItem>();

		public NSMenu() { }
		public NSMenu(string aTitle) { Title = aTitle; }
		protected NSMenu(NativeHandle handle) : base(handle) { }

		public string Title { get; set; } = "";
		public NSMenuItem[] Items => items.ToArray();
		public nint Count => items.Count;
		public NSMenuItem ItemAt(nint index) => index >= 0 && index < items.Count ? items[(int)index] : null;
		public NSMenuItem ItemWithTitle(string title) => items.FirstOrDefault(i => i.Title == title);
		public nint IndexOf(string title) => items.FindIndex(i => i.Title == title);

		public void AddItem(NSMenuItem newItem) { items.Add(newItem); newItem.Menu = this; }
		public void RemoveItem(NSMenuItem anItem) { items.Remove(anItem); anItem.Menu = null; }
		public void RemoveAllItems() { foreach (var i in items) i.Menu = null; items.Clear(); }

		bool open;

		/// <summary>As choosing the item: validates it and, if enabled, sends its action; an open menu closes.</summary>
		public void PerformActionForItem(nint index)
		{
			var item = ItemAt(index);
			if (item != null && item.Validate()) item.Perform();
			open = false;
		}

		/// <summary>As a context menu: validates the items and pumps the main loop while the menu is open,
		/// until an item is chosen (PerformActionForItem) or the app terminates.</summary>
		internal void PopUp()
		{
			foreach (var item in Items) item.Validate();
			open = true;
			MainLoop.RunUntil(() => !open || NSApplication.SharedApplication.Terminated);
		}

		/// <summary>Performs the item (here or in a submenu) whose key equivalent and modifiers match the key event.</summary>
		public virtual bool PerformKeyEquivalent(NSEvent theEvent)
		{
			const NSEventModifierMask relevant = NSEventModifierMask.ShiftKeyMask | NSEventModifierMask.ControlKeyMask
				| NSEventModifierMask.AlternateKeyMask | NSEventModifierMask.CommandKeyMask;
			foreach (var item in Items) {
				if (item.Submenu?.PerformKeyEquivalent(theEvent) == true) return true;
				if (string.IsNullOrEmpty(item.KeyEquivalent) || (theEvent.ModifierFlags & relevant) != item.KeyEquivalentModifierMask
					|| !string.Equals(item.KeyEquivalent, theEvent.CharactersIgnoringModifiers, StringComparison.OrdinalIgnoreCase)) continue;
				if (item.Validate()) item.Perform();
				return true;
			}
			return false;
		}
	}

	public class NSMenuItem : NSObject
	{
		public NSMenuItem() { }
		public NSMenuItem(string title) { Title = title; }
		public NSMenuItem(string title, EventHandler handler) { Title = title; Activated += handler; }

		public string Title { get; set; } = "";
		public Selector Action { get; set; }
		public NSObject Target { get; set; }
		public NSCellStateValue State { get; set; }
		public bool Enabled { get; set; } = true;
		public NSObject RepresentedObject { get; set; }
		public string KeyEquivalent { get; set; } = "";
		public NSEventModifierMask KeyEquivalentModifierMask { get; set; } = NSEventModifierMask.CommandKeyMask;
		public NSMenu Menu { get; internal set; }
		public Func<NSMenuItem, bool> ValidateMenuItem { get; set; }
		public event EventHandler Activated;

		public NSMenu Submenu { get; set; }

		/// <summary>Menu validation: the item's own validator, else its target's validateMenuItem: (enabled when
		/// the target does not implement it); an action nobody handles leaves the item disabled.</summary>
		internal bool Validate()
		{
			bool enabled;
			if (ValidateMenuItem != null) enabled = ValidateMenuItem(this);
			else if (Activated != null || Submenu != null) enabled = true;
			else {
				var target = Target ?? (Action == null ? null : NSApplication.SharedApplication.TargetForAction(Action));
				var validate = new Selector("validateMenuItem:");
				enabled = target != null && (!target.RespondsToSelector(validate) || (bool)Messaging.Send(target, validate.Name, this));
			}
			Enabled = enabled;
			return enabled;
		}

		internal void Perform()
		{
			if (Activated != null) { Activated(this, EventArgs.Empty); NSApplication.SharedApplication.UpdateWindows(); }
			else if (Action != null) NSApplication.SharedApplication.SendAction(Action, Target, this);
		}
	}

	public class NSToolbar : NSObject
	{
		internal readonly List<NSToolbarItem> ItemList = new List<NSToolbarItem>();
		public NSToolbar() { }
		protected NSToolbar(NativeHandle handle) : base(handle) { }
		public NSToolbarItem[] Items => ItemList.ToArray();
		public virtual void ValidateVisibleItems() { foreach (var i in ItemList) i.Validate(); }
	}

	/// <summary>A view item forwards Action, Target and Enabled to its control, as AppKit does.</summary>
	public class NSToolbarItem : NSObject
	{
		Selector action;
		NSObject target;
		bool enabled = true;

		public NSToolbarItem() { }
		protected NSToolbarItem(NativeHandle handle) : base(handle) { }

		public NSView View { get; set; }
		public string Label { get; set; } = "";
		NSMenuItem menuForm;
		/// <summary>By default a menu item with the item's label, as AppKit uses in the overflow menu.</summary>
		public NSMenuItem MenuFormRepresentation { get => menuForm ??= new NSMenuItem(Label); set => menuForm = value; }
		public virtual NSImage Image { get; set; }
		public virtual Selector Action { get => action ?? (View as NSControl)?.Action; set => action = value; }
		public virtual NSObject Target { get => target ?? (View as NSControl)?.Target; set => target = value; }
		public bool Enabled {
			get => View is NSControl c ? c.Enabled : enabled;
			set { enabled = value; if (View is NSControl c) c.Enabled = value; }
		}
		public virtual void Validate() { }
	}
}
