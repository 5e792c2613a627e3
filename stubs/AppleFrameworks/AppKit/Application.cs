// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): AppKit's application object,
// modal loops and sheets, alerts, events, pasteboard, workspace and small value types, headless.
// NSApplication.Main loads the main nib that Info.plist names, tells the delegate the app has
// launched and pumps the main loop until Terminate. Modal loops pump it until StopModal; alerts and
// sheets stay up until one of their buttons is pressed (NSButton.PerformClick) or code ends them.
// As in AppKit, a sheet begun on a window that has one attached waits; when the attached sheet ends,
// the next waiting one is attached and shown, and a sheet ended while it waits just leaves the queue.
// After each action, menu item and event the windows update: their toolbars validate their items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	[Flags]
	public enum NSApplicationPresentationOptions : ulong { Default = 0, FullScreen = 1 << 10 }

	public class NSApplicationDelegate : NSObject
	{
		public NSApplicationDelegate() { }
		public virtual void WillFinishLaunching(NSNotification notification) { }
		public virtual void DidFinishLaunching(NSNotification notification) { }
		public virtual void WillTerminate(NSNotification notification) { }
	}

	public class NSApplication : NSResponder
	{
		sealed class ModalSession { public NSWindow Window; public bool Done; public nint Code; }

		readonly List<NSWindow> windows = new List<NSWindow>();
		readonly List<ModalSession> modals = new List<ModalSession>();
		readonly Dictionary<NSWindow, Action<nint>> sheets = new Dictionary<NSWindow, Action<nint>>();
		readonly List<NSWindow> waitingSheets = new List<NSWindow>();
		bool terminated;
		internal bool Terminated => terminated;

		NSApplication() { }

		public static NSApplication SharedApplication { get; } = new NSApplication();

		/// <summary>Makes the calling thread the main thread.</summary>
		public static void Init() => MainLoop.Init();

		/// <summary>Loads the main nib (Info.plist NSMainNibFile), sends the launch notices, pumps until Terminate.</summary>
		public static void Main(string[] args)
		{
			Init();
			var app = SharedApplication;
			var nib = NSBundle.MainBundle.InfoDictionary["NSMainNibFile"]?.ToString();
			if (nib != null) NibLoader.Load(nib, app);
			Guard(() => app.Delegate?.WillFinishLaunching(new NSNotification("NSApplicationWillFinishLaunchingNotification", app)));
			Guard(() => app.Delegate?.DidFinishLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification", app)));
			MainLoop.RunUntil(() => app.terminated);
		}

		static void Guard(Action a)
		{
			try { a(); } catch (Exception e) { Console.Error.WriteLine("[AppleFrameworks] exception in an app delegate call: " + e); }
		}

		public NSApplicationDelegate Delegate { get; set; }
		public NSMenu MainMenu { get; set; }
		public NSWindow KeyWindow { get; internal set; }
		/// <summary>The windows not yet closed.</summary>
		public NSWindow[] Windows { get { lock (windows) return windows.ToArray(); } }
		public NSWindow ModalWindow => modals.LastOrDefault()?.Window;
		public NSApplicationPresentationOptions CurrentSystemPresentationOptions =>
			Windows.Any(w => w.FullScreen) ? NSApplicationPresentationOptions.FullScreen : NSApplicationPresentationOptions.Default;

		internal void AddWindow(NSWindow w) { lock (windows) if (!windows.Contains(w)) windows.Add(w); }
		internal void RemoveWindow(NSWindow w) { lock (windows) windows.Remove(w); }

		[Export("terminate:")]
		public void Terminate(NSObject sender)
		{
			if (terminated) return;
			try {
				Delegate?.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification", this));
			} catch (Exception e) {
				Console.Error.WriteLine("[AppleFrameworks] exception in WillTerminate: " + e);
			}
			terminated = true;
			MainLoop.Wake();
		}

		/// <summary>Shows the window and pumps the main loop until StopModal; returns the stop code.</summary>
		public nint RunModalForWindow(NSWindow theWindow)
		{
			var session = new ModalSession { Window = theWindow };
			modals.Add(session);
			theWindow.MakeKeyAndOrderFront(this);
			try {
				MainLoop.RunUntil(() => session.Done || terminated);
			} finally {
				modals.Remove(session);
			}
			return session.Code;
		}

		public void StopModal() => StopModalWithCode(-1000);

		public void StopModalWithCode(nint returnCode)
		{
			var session = modals.LastOrDefault(s => !s.Done);
			if (session == null) return;
			session.Done = true;
			session.Code = returnCode;
			MainLoop.Wake();
		}

		public void BeginSheet(NSWindow sheet, NSWindow docWindow, NSObject modalDelegate, Selector didEndSelector, IntPtr contextInfo)
		{
			BeginSheet(sheet, docWindow, code => {
				if (modalDelegate != null && didEndSelector != null) Messaging.Send(modalDelegate, didEndSelector.Name, sheet, code, contextInfo);
			});
		}

		internal void BeginSheet(NSWindow sheet, NSWindow docWindow, Action<nint> didEnd)
		{
			sheets[sheet] = didEnd;
			sheet.SheetParent = docWindow;
			if (docWindow?.AttachedSheet != null) waitingSheets.Add(sheet);
			else ShowSheet(sheet);
		}

		void ShowSheet(NSWindow sheet)
		{
			if (sheet.SheetParent != null) sheet.SheetParent.AttachedSheet = sheet;
			sheet.MakeKeyAndOrderFront(this);
		}

		/// <summary>Ends the sheet's session (the sheet stays on screen until ordered out) with NSModalResponseStop.</summary>
		public void EndSheet(NSWindow sheet) => EndSheet(sheet, -1000);

		public void EndSheet(NSWindow sheet, nint returnCode)
		{
			if (sheet == null || !sheets.Remove(sheet, out var didEnd)) return;
			if (!waitingSheets.Remove(sheet) && sheet.SheetParent?.AttachedSheet == sheet) {
				sheet.SheetParent.AttachedSheet = null;
				var next = waitingSheets.FirstOrDefault(w => w.SheetParent == sheet.SheetParent);
				if (next != null) {
					waitingSheets.Remove(next);
					ShowSheet(next);
				}
			}
			didEnd(returnCode);
		}

		/// <summary>Sends the action to the target, or (target null) to the first in the responder chain that handles it.</summary>
		public bool SendAction(Selector theAction, NSObject theTarget, NSObject sender)
		{
			var target = theTarget ?? TargetForAction(theAction);
			if (target == null || !target.RespondsToSelector(theAction)) return false;
			Messaging.Send(target, theAction.Name, sender);
			UpdateWindows();
			return true;
		}

		/// <summary>As AppKit's window update after each event and action: visible windows validate their toolbar's items.</summary>
		internal void UpdateWindows()
		{
			foreach (var w in Windows) if (w.IsVisible) w.Toolbar?.ValidateVisibleItems();
		}

		/// <summary>Key window's first responder up to the window and its controller, then the app and its delegate.</summary>
		public NSObject TargetForAction(Selector theAction)
		{
			IEnumerable<NSObject> Chain()
			{
				var key = KeyWindow;
				for (NSResponder r = key?.FirstResponder ?? key; r != null; r = r.NextResponder) yield return r;
				if (key?.FirstResponder != null) for (NSResponder r = key; r != null; r = r.NextResponder) yield return r;
				if (key?.SheetParent != null) for (NSResponder r = key.SheetParent; r != null; r = r.NextResponder) yield return r;
				yield return this;
				yield return Delegate;
			}
			return Chain().FirstOrDefault(o => o != null && o.RespondsToSelector(theAction));
		}

		NSWindow aboutPanel;

		/// <summary>Says what the panel shows and shows it as a window "About" with a text per option.</summary>
		[Export("orderFrontStandardAboutPanelWithOptions:")]
		public void OrderFrontStandardAboutPanelWithOptions(NSDictionary options)
		{
			Console.WriteLine("[AppKit] about panel: " + string.Join(", ", options.Items.Select(kv => kv.Key + "=" + kv.Value)));
			aboutPanel?.Close();
			aboutPanel = new NSWindow { Title = "About" };
			foreach (var kv in options.Items) aboutPanel.ContentView.AddSubview(new NSTextField { StringValue = kv.Value.ToString() });
			aboutPanel.MakeKeyAndOrderFront(this);
		}
	}

	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();
		public NSNotificationCenter NotificationCenter { get; } = new NSNotificationCenter();

		/// <summary>Headless: opens only a file that exists, and says what it opened.</summary>
		public bool OpenUrl(NSUrl url)
		{
			if (!url.IsFileUrl || !System.IO.File.Exists(url.Path))
				return false;
			Console.WriteLine("[NSWorkspace] open " + url.Path);
			return true;
		}
	}

	public enum NSAlertStyle : ulong { Warning = 0, Informational = 1, Critical = 2 }

	/// <summary>Its window shows the texts and the buttons; pressing button i ends it with 1000 + i.</summary>
	public class NSAlert : NSObject
	{
		readonly List<NSButton> buttons = new List<NSButton>();
		readonly NSTextField message = new NSTextField(), informative = new NSTextField();
		NSWindow window;

		public NSAlert() { }

		public string MessageText { get => message.StringValue; set => message.StringValue = value; }
		public string InformativeText { get => informative.StringValue; set => informative.StringValue = value; }
		public NSAlertStyle AlertStyle { get; set; }
		public NSButton[] Buttons => buttons.ToArray();

		public NSWindow Window {
			get {
				if (window == null) {
					window = new NSWindow { Title = "Alert" };
					window.ContentView.AddSubview(message);
					window.ContentView.AddSubview(informative);
					foreach (var b in buttons) window.ContentView.AddSubview(b);
				}
				return window;
			}
		}

		public NSButton AddButton(string title)
		{
			var b = new NSButton { Title = title };
			nint code = 1000 + buttons.Count;
			b.Activated += (s, e) => Pressed(code);
			buttons.Add(b);
			window?.ContentView.AddSubview(b);
			return b;
		}

		void Pressed(nint code)
		{
			var app = NSApplication.SharedApplication;
			if (app.ModalWindow == window) app.StopModalWithCode(code);
			else app.EndSheet(window, code);
		}

		public nint RunModal()
		{
			if (buttons.Count == 0) AddButton("OK");
			var w = Window;
			var code = NSApplication.SharedApplication.RunModalForWindow(w);
			w.OrderOut(this);
			return code;
		}

		public void BeginSheetForResponse(NSWindow sheetWindow, Action<nint> onEnded)
		{
			if (buttons.Count == 0) AddButton("OK");
			var w = Window;
			NSApplication.SharedApplication.BeginSheet(w, sheetWindow, code => {
				w.OrderOut(this);
				onEnded?.Invoke(code);
			});
		}
	}

	public enum NSEventType : ulong
	{
		LeftMouseDown = 1, LeftMouseUp = 2, RightMouseDown = 3, RightMouseUp = 4, MouseMoved = 5,
		LeftMouseDragged = 6, RightMouseDragged = 7, MouseEntered = 8, MouseExited = 9,
		KeyDown = 10, KeyUp = 11, FlagsChanged = 12, ScrollWheel = 22,
		OtherMouseDown = 25, OtherMouseUp = 26, OtherMouseDragged = 27,
	}

	/// <summary>Apple's bit values: KeyMapper masks them against raw device bits.</summary>
	[Flags]
	public enum NSEventModifierMask : ulong
	{
		AlphaShiftKeyMask = 1 << 16, ShiftKeyMask = 1 << 17, ControlKeyMask = 1 << 18, AlternateKeyMask = 1 << 19,
		CommandKeyMask = 1 << 20, NumericPadKeyMask = 1 << 21, HelpKeyMask = 1 << 22, FunctionKeyMask = 1 << 23,
		DeviceIndependentModifierFlagsMask = 0xffff0000,
	}

	public class NSGraphicsContext : NSObject { }

	public class NSEvent : NSObject
	{
		NSEvent() { }

		public NSEventType Type { get; private set; }
		public CGPoint LocationInWindow { get; private set; }
		public NSEventModifierMask ModifierFlags { get; private set; }
		public double Timestamp { get; private set; }
		public nint WindowNumber { get; private set; }
		public ushort KeyCode { get; private set; }
		public string Characters { get; private set; } = "";
		public string CharactersIgnoringModifiers { get; private set; } = "";
		public nint ClickCount { get; private set; }
		public nint ButtonNumber => Type switch {
			NSEventType.RightMouseDown or NSEventType.RightMouseUp or NSEventType.RightMouseDragged => 1,
			NSEventType.OtherMouseDown or NSEventType.OtherMouseUp or NSEventType.OtherMouseDragged => 2,
			_ => 0
		};
		public nfloat ScrollingDeltaY { get; private set; }
		public bool HasPreciseScrollingDeltas { get; private set; }

		/// <summary>The modifier flags of the last event sent to a window.</summary>
		public static NSEventModifierMask CurrentModifierFlags { get; internal set; }

		public static NSEvent MouseEvent(NSEventType type, CGPoint location, NSEventModifierMask flags, double time, nint wNum,
			NSGraphicsContext context, nint eNum, nint cCount, float pressure) =>
			new NSEvent { Type = type, LocationInWindow = location, ModifierFlags = flags, Timestamp = time, WindowNumber = wNum, ClickCount = cCount };

		public static NSEvent KeyEvent(NSEventType type, CGPoint location, NSEventModifierMask flags, double time, nint wNum,
			NSGraphicsContext context, string keys, string ukeys, bool isARepeat, ushort code) =>
			new NSEvent { Type = type, LocationInWindow = location, ModifierFlags = flags, Timestamp = time, WindowNumber = wNum,
				Characters = keys ?? "", CharactersIgnoringModifiers = ukeys ?? "", KeyCode = code };

		/// <summary>Stand-in only (a driver's hook; AppKit makes these from device events): a scroll-wheel event.</summary>
		public static NSEvent ScrollWheelEvent(CGPoint location, NSEventModifierMask flags, nfloat deltaY, bool precise) =>
			new NSEvent { Type = NSEventType.ScrollWheel, LocationInWindow = location, ModifierFlags = flags, ScrollingDeltaY = deltaY, HasPreciseScrollingDeltas = precise };
	}

	public class NSImage : NSObject
	{
		public NSImage(CGSize size) { Size = size; }
		public CGSize Size { get; }
	}

	public class NSCursor : NSObject
	{
		readonly string name;
		NSCursor(string n) { name = n; }
		public NSCursor(NSImage newImage, CGPoint aPoint) { name = "image"; Image = newImage; HotSpot = aPoint; }
		public NSImage Image { get; }
		public CGPoint HotSpot { get; }
		public static NSCursor ArrowCursor { get; } = new NSCursor("arrow");
		public static NSCursor OperationNotAllowedCursor { get; } = new NSCursor("operationNotAllowed");
		public static NSCursor CurrentCursor { get; private set; } = ArrowCursor;
		public void Set() => CurrentCursor = this;
		public override string ToString() => name;
	}

	public class NSColor : NSObject
	{
		NSColor(CGColor c) { CGColor = c; }
		public static NSColor FromRgb(int red, int green, int blue) => new NSColor(new CGColor(red / 255.0f, green / 255.0f, blue / 255.0f));
		public static NSColor Gray { get; } = new NSColor(new CGColor(0.5f, 0.5f, 0.5f));
		public CGColor CGColor { get; }
	}

	// The pasteboard: one in-process general pasteboard with a change count; items keep strings or
	// data per type, and items with a data provider ask it for a type's data when it is first read.

	public interface INSPasteboardWriting { }

	public class NSPasteboardItemDataProvider : NSObject
	{
		public NSPasteboardItemDataProvider() { }
		public virtual void FinishedWithDataProvider(NSPasteboard pasteboard) { }
		public virtual void ProvideDataForType(NSPasteboard pasteboard, NSPasteboardItem item, string type) { }
	}

	public class NSPasteboardItem : NSObject, INSPasteboardWriting
	{
		readonly List<string> types = new List<string>();
		readonly Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();
		readonly Dictionary<string, NSPasteboardItemDataProvider> providers = new Dictionary<string, NSPasteboardItemDataProvider>();
		internal NSPasteboard Pasteboard;

		public NSPasteboardItem() { }

		public string[] Types { get { lock (data) return types.ToArray(); } }

		static bool Utf16(string type) => type == "public.utf16-plain-text" || type == "public.utf16-external-plain-text";

		public bool SetStringForType(string value, string type) =>
			SetData(type, value == null ? null : (Utf16(type) ? Encoding.Unicode : Encoding.UTF8).GetBytes(value));

		public bool SetDataForType(NSData value, string type) => SetData(type, value?.ToArray());

		bool SetData(string type, byte[] bytes)
		{
			if (bytes == null) return false;
			lock (data) {
				if (!types.Contains(type)) types.Add(type);
				data[type] = bytes;
			}
			return true;
		}

		public bool SetDataProviderForTypes(NSPasteboardItemDataProvider dataProvider, string[] types)
		{
			lock (data)
				foreach (var t in types) {
					if (!this.types.Contains(t)) this.types.Add(t);
					providers[t] = dataProvider;
				}
			return true;
		}

		byte[] GetData(string type)
		{
			NSPasteboardItemDataProvider provider;
			lock (data) {
				if (data.TryGetValue(type, out var b)) return b;
				if (!providers.Remove(type, out provider)) return null;
			}
			provider.ProvideDataForType(Pasteboard, this, type);
			lock (data) return data.TryGetValue(type, out var b) ? b : null;
		}

		public NSData GetDataForType(string type) { var b = GetData(type); return b == null ? null : NSData.FromArray(b); }
		public string GetStringForType(string type) { var b = GetData(type); return b == null ? null : (Utf16(type) ? Encoding.Unicode : Encoding.UTF8).GetString(b); }

		internal IEnumerable<NSPasteboardItemDataProvider> Providers { get { lock (data) return providers.Values.Distinct().ToList(); } }
	}

	public class NSPasteboard : NSObject
	{
		readonly List<NSPasteboardItem> items = new List<NSPasteboardItem>();
		nint changeCount;

		NSPasteboard() { }
		public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

		public nint ChangeCount { get { lock (items) return changeCount; } }
		public NSPasteboardItem[] PasteboardItems { get { lock (items) return items.ToArray(); } }
		public string[] Types => PasteboardItems.SelectMany(i => i.Types).Distinct().ToArray();

		public nint ClearContents()
		{
			NSPasteboardItem[] old;
			lock (items) { old = items.ToArray(); items.Clear(); changeCount++; }
			foreach (var p in old.SelectMany(i => i.Providers).Distinct()) p.FinishedWithDataProvider(this);
			return ChangeCount;
		}

		public bool WriteObjects(INSPasteboardWriting[] objects)
		{
			lock (items) {
				foreach (var o in objects.OfType<NSPasteboardItem>()) { o.Pasteboard = this; items.Add(o); }
				changeCount++;
			}
			return true;
		}

		/// <summary>Puts a string on the pasteboard (into its first item), as another application's copy would.</summary>
		public bool SetStringForType(string str, string type)
		{
			NSPasteboardItem item;
			lock (items) {
				if (items.Count == 0) items.Add(new NSPasteboardItem { Pasteboard = this });
				item = items[0];
				changeCount++;
			}
			return item.SetStringForType(str, type);
		}

		public string GetStringForType(string dataType) =>
			PasteboardItems.Where(i => i.Types.Contains(dataType)).Select(i => i.GetStringForType(dataType)).FirstOrDefault();
	}
}
