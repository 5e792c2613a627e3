// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): AppKit views and controls, headless.
// Views keep frames, a view tree and bounds (scrolling, magnification) so points convert as in AppKit;
// nothing is drawn. Controls keep their values; PerformClick sends the action as a click would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public enum NSCellStateValue : long { Mixed = -1, Off = 0, On = 1 }
	public enum NSBezelStyle : ulong { Rounded = 1 }
	public enum NSButtonType : ulong { MomentaryLightButton = 0, PushOnPushOff = 1, Toggle = 2, Switch = 3, Radio = 4, MomentaryChange = 5, OnOff = 6, MomentaryPushIn = 7 }
	public enum NSScrollerStyle : long { Legacy = 0, Overlay = 1 }
	public enum NSViewLayerContentsPlacement : long { ScaleAxesIndependently = 0, Center = 3 }

	[Flags]
	public enum NSViewResizingMask : ulong { NotSizable = 0, WidthSizable = 2, HeightSizable = 16 }

	[Flags]
	public enum NSTrackingAreaOptions : ulong
	{
		MouseEnteredAndExited = 0x01, MouseMoved = 0x02, ActiveInActiveApp = 0x40, InVisibleRect = 0x200,
	}

	public class NSResponder : NSObject
	{
		public NSResponder() { }
		protected NSResponder(NativeHandle handle) : base(handle) { }

		public virtual NSMenu Menu { get; set; }

		/// <summary>A view's superview (the content view's window), a window's controller.</summary>
		public virtual NSResponder NextResponder => null;

		public virtual bool AcceptsFirstResponder() => false;
		public virtual bool BecomeFirstResponder() => true;

		// Unhandled events go on up the responder chain, as in AppKit.
		public virtual void MouseDown(NSEvent theEvent) => NextResponder?.MouseDown(theEvent);
		public virtual void MouseUp(NSEvent theEvent) => NextResponder?.MouseUp(theEvent);
		public virtual void MouseDragged(NSEvent theEvent) => NextResponder?.MouseDragged(theEvent);
		public virtual void RightMouseDown(NSEvent theEvent) => NextResponder?.RightMouseDown(theEvent);
		public virtual void RightMouseUp(NSEvent theEvent) => NextResponder?.RightMouseUp(theEvent);
		public virtual void RightMouseDragged(NSEvent theEvent) => NextResponder?.RightMouseDragged(theEvent);
		public virtual void OtherMouseDown(NSEvent theEvent) => NextResponder?.OtherMouseDown(theEvent);
		public virtual void OtherMouseUp(NSEvent theEvent) => NextResponder?.OtherMouseUp(theEvent);
		public virtual void OtherMouseDragged(NSEvent theEvent) => NextResponder?.OtherMouseDragged(theEvent);
		public virtual void MouseMoved(NSEvent theEvent) => NextResponder?.MouseMoved(theEvent);
		public virtual void MouseEntered(NSEvent theEvent) { }
		public virtual void MouseExited(NSEvent theEvent) { }
		public virtual void ScrollWheel(NSEvent theEvent) => NextResponder?.ScrollWheel(theEvent);
		public virtual void KeyDown(NSEvent theEvent) => NextResponder?.KeyDown(theEvent);
		public virtual void KeyUp(NSEvent theEvent) => NextResponder?.KeyUp(theEvent);
		public virtual void FlagsChanged(NSEvent theEvent) => NextResponder?.FlagsChanged(theEvent);
		public virtual void MagnifyWithEvent(NSEvent theEvent) => NextResponder?.MagnifyWithEvent(theEvent);
	}

	public class NSTrackingArea : NSObject
	{
		/// <summary>
		/// The userInfo argument is dropped in this stub, while AppKit keeps it and returns it from
		/// the area's UserInfo.
		/// </summary>
		public NSTrackingArea(CGRect rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary userInfo)
		{
			Rect = rect; Options = options; Owner = owner;
		}
		public CGRect Rect { get; }
		public NSTrackingAreaOptions Options { get; }
		public NSObject Owner { get; }
	}

	public class NSView : NSResponder
	{
		CGRect frame;
		internal CGPoint BoundsOrigin;
		internal NSWindow HostWindow;                 // set on a window's content view
		readonly List<NSView> subviews = new List<NSView>();
		internal readonly List<NSTrackingArea> TrackingAreas = new List<NSTrackingArea>();
		internal readonly List<(CGRect rect, NSCursor cursor)> CursorRects = new List<(CGRect, NSCursor)>();
		CALayer layer;

		public NSView() { }
		public NSView(CGRect frameRect) { frame = frameRect; }
		protected NSView(NativeHandle handle) : base(handle) { }
		/// <summary>
		/// The coder is not read in this stub, so the view starts with an empty frame and no
		/// subviews, unlike AppKit, which decodes them from the archive.
		/// </summary>
		public NSView(NSCoder coder) { }

		public CGRect Frame {
			get => frame;
			set { frame = value; FrameChanged(); }
		}
		public CGRect Bounds => new CGRect(BoundsOrigin, BoundsSize);
		internal virtual CGSize BoundsSize => frame.Size;
		internal virtual void FrameChanged()
		{
			if (layer != null) layer.Frame = new CGRect(0, 0, frame.Width, frame.Height);
		}

		public NSView Superview { get; private set; }
		public NSView[] Subviews => subviews.ToArray();
		public NSWindow Window => HostWindow ?? Superview?.Window;
		public override NSResponder NextResponder => (NSResponder)Superview ?? HostWindow;

		public void AddSubview(NSView view)
		{
			view.RemoveFromSuperview();
			subviews.Add(view);
			view.Superview = this;
		}

		public void RemoveFromSuperview()
		{
			Superview?.subviews.Remove(this);
			Superview = null;
		}

		public string Identifier { get; set; }
		public bool Hidden { get; set; }
		public bool NeedsDisplay { get; set; }
		public bool NeedsLayout { get; set; }
		public bool WantsLayer { get; set; }
		public NSViewResizingMask AutoresizingMask { get; set; }
		public NSViewLayerContentsPlacement LayerContentsPlacement { get; set; }
		public CALayer Layer {
			get => layer;
			set { layer = value; FrameChanged(); }
		}

		public void SetFrameSize(CGSize newSize) => Frame = new CGRect(frame.Location, newSize);
		public void SetFrameOrigin(CGPoint newOrigin) => Frame = new CGRect(newOrigin, frame.Size);

		// Coordinates: a frame is in the superview's bounds; bounds may be scrolled (origin) and magnified (size).
		CGPoint FromSuperview(CGPoint p)
		{
			var s = BoundsSize;
			double sx = frame.Width > 0 ? s.Width / frame.Width : 1, sy = frame.Height > 0 ? s.Height / frame.Height : 1;
			return new CGPoint(BoundsOrigin.X + (p.X - frame.X) * sx, BoundsOrigin.Y + (p.Y - frame.Y) * sy);
		}

		CGPoint ToSuperview(CGPoint p)
		{
			var s = BoundsSize;
			double sx = s.Width > 0 ? frame.Width / s.Width : 1, sy = s.Height > 0 ? frame.Height / s.Height : 1;
			return new CGPoint(frame.X + (p.X - BoundsOrigin.X) * sx, frame.Y + (p.Y - BoundsOrigin.Y) * sy);
		}

		CGPoint FromWindow(CGPoint p) => FromSuperview(Superview != null ? Superview.FromWindow(p) : p);
		CGPoint ToWindow(CGPoint p) => Superview != null ? Superview.ToWindow(ToSuperview(p)) : ToSuperview(p);

		/// <summary>From the view's (or, for null, the window's) coordinates into this view's.</summary>
		public CGPoint ConvertPointFromView(CGPoint aPoint, NSView aView) => FromWindow(aView == null ? aPoint : aView.ToWindow(aPoint));
		public CGPoint ConvertPointToView(CGPoint aPoint, NSView aView) => aView == null ? ToWindow(aPoint) : aView.FromWindow(ToWindow(aPoint));

		public CGRect ConvertRectFromView(CGRect aRect, NSView aView)
		{
			var a = ConvertPointFromView(aRect.Location, aView);
			var b = ConvertPointFromView(new CGPoint(aRect.Right, aRect.Bottom), aView);
			return new CGRect((nfloat)Math.Min(a.X, b.X), (nfloat)Math.Min(a.Y, b.Y), (nfloat)Math.Abs(b.X - a.X), (nfloat)Math.Abs(b.Y - a.Y));
		}

		/// <summary>The part of the bounds not clipped away by the enclosing clip views.</summary>
		public CGRect VisibleRect()
		{
			var r = Bounds;
			for (var v = this; v.Superview != null; v = v.Superview) {
				if (v.Superview is NSClipView clip) {
					var c = ConvertRectFromView(clip.Bounds, clip);
					r = CGRect.Intersect(r, c);
				}
			}
			return r;
		}

		/// <summary>The deepest visible subview under the point (given in the superview's coordinates).</summary>
		public virtual NSView HitTest(CGPoint aPoint)
		{
			if (Hidden) return null;
			var p = FromSuperview(aPoint);
			if (!Bounds.Contains(p)) return null;
			for (int i = subviews.Count - 1; i >= 0; i--) {
				var hit = subviews[i].HitTest(p);
				if (hit != null) return hit;
			}
			return this;
		}

		public void AddTrackingArea(NSTrackingArea trackingArea) => TrackingAreas.Add(trackingArea);
		public void RemoveTrackingArea(NSTrackingArea trackingArea) => TrackingAreas.Remove(trackingArea);

		public virtual void ResetCursorRects() { }
		public void AddCursorRect(CGRect aRect, NSCursor aCursor) => CursorRects.Add((aRect, aCursor));

		NSClipView EnclosingClipView()
		{
			for (var v = Superview; v != null; v = v.Superview) if (v is NSClipView c) return c;
			return null;
		}

		/// <summary>Scrolls the clip view (this one, or the nearest enclosing) so the point is at its origin.</summary>
		public void ScrollPoint(CGPoint aPoint)
		{
			var clip = this as NSClipView ?? EnclosingClipView();
			if (clip == null) return;
			clip.ScrollToPoint(clip == this ? aPoint : clip.ConvertPointFromView(aPoint, this));
		}

		/// <summary>Scrolls the enclosing clip view toward the event's point if it lies outside; true if it scrolled.</summary>
		public bool Autoscroll(NSEvent theEvent)
		{
			var clip = EnclosingClipView();
			if (clip == null || theEvent == null) return false;
			var p = clip.ConvertPointFromView(theEvent.LocationInWindow, null);
			var b = clip.Bounds;
			nfloat dx = p.X < b.X ? p.X - b.X : p.X > b.Right ? p.X - b.Right : 0;
			nfloat dy = p.Y < b.Y ? p.Y - b.Y : p.Y > b.Bottom ? p.Y - b.Bottom : 0;
			if (dx == 0 && dy == 0) return false;
			var before = clip.BoundsOrigin;
			clip.ScrollToPoint(new CGPoint(b.X + dx, b.Y + dy));
			return clip.BoundsOrigin != before;
		}
	}

	public class NSClipView : NSView
	{
		public NSClipView() { }

		public NSView DocumentView {
			get => Subviews.FirstOrDefault();
			set {
				foreach (var v in Subviews) v.RemoveFromSuperview();
				if (value != null) AddSubview(value);
			}
		}

		internal override CGSize BoundsSize {
			get {
				double m = (Superview as NSScrollView)?.Magnification ?? 1;
				return new CGSize((nfloat)(Frame.Width / m), (nfloat)(Frame.Height / m));
			}
		}

		public virtual CGPoint ConstrainScrollPoint(CGPoint newOrigin) => ConstrainBoundsRect(new CGRect(newOrigin, Bounds.Size)).Location;

		/// <summary>Keeps the visible rectangle inside the document (at its origin when the document is smaller).</summary>
		public virtual CGRect ConstrainBoundsRect(CGRect proposedBounds)
		{
			var doc = DocumentView?.Frame ?? CGRect.Empty;
			var r = proposedBounds;
			r.X = (nfloat)Math.Max(0, Math.Min(r.X, doc.Width - r.Width));
			r.Y = (nfloat)Math.Max(0, Math.Min(r.Y, doc.Height - r.Height));
			return r;
		}

		public void ScrollToPoint(CGPoint newOrigin) => BoundsOrigin = ConstrainBoundsRect(new CGRect(newOrigin, Bounds.Size)).Location;
	}

	public class NSScrollView : NSView
	{
		NSClipView contentView;
		double magnification = 1;

		public NSScrollView() { ContentView = new NSClipView(); }
		public NSScrollView(CGRect frameRect) : base(frameRect) { ContentView = new NSClipView(); }

		public NSClipView ContentView {
			get => contentView;
			set {
				var doc = contentView?.DocumentView;
				contentView?.RemoveFromSuperview();
				contentView = value;
				AddSubview(value);
				if (value.DocumentView == null && doc != null) value.DocumentView = doc;
				FrameChanged();
			}
		}

		internal override void FrameChanged()
		{
			base.FrameChanged();
			if (contentView != null) contentView.Frame = new CGRect(0, 0, Frame.Width, Frame.Height);
		}

		public NSView DocumentView { get => contentView.DocumentView; set => contentView.DocumentView = value; }
		/// <summary>
		/// The whole frame is returned in this stub, while AppKit's content size leaves out the
		/// border and any legacy-style scrollers.
		/// </summary>
		public CGSize ContentSize => Frame.Size;
		public bool HasVerticalScroller { get; set; }
		public bool HasHorizontalScroller { get; set; }
		public bool AutohidesScrollers { get; set; }
		public NSColor BackgroundColor { get; set; }
		public bool AllowsMagnification { get; set; }
		public nfloat MinMagnification { get; set; } = 0.25f;
		public nfloat MaxMagnification { get; set; } = 4f;
		public virtual NSScrollerStyle ScrollerStyle { get; set; }

		[Export("magnification")]
		public nfloat Magnification {
			get => (nfloat)magnification;
			set {
				magnification = Math.Max((double)MinMagnification, Math.Min((double)MaxMagnification, (double)value));
				if (magnification <= 0) magnification = 1e-6;
				contentView.ScrollToPoint(contentView.BoundsOrigin);
			}
		}
	}

	public class NSCell : NSObject
	{
		public NSCell() { }
		protected NSCell(NativeHandle handle) : base(handle) { }
		public NSCellStateValue State { get; set; }
		public string Title { get; set; } = "";
		public NSView ControlView { get; set; }
	}

	public class NSButtonCell : NSCell
	{
		public NSButtonCell() { }
	}

	public class NSSliderCell : NSCell
	{
		public NSSliderCell() { }
		protected NSSliderCell(NativeHandle handle) : base(handle) { }
		public virtual bool StartTracking(CGPoint startPoint, NSView inView) => true;
		public virtual void StopTracking(CGPoint lastPoint, CGPoint stopPoint, NSView inView, bool mouseIsUp) { }
	}

	public class NSControl : NSView
	{
		NSCell cell;
		string stringValue = "";

		public NSControl() { Cell = new NSCell(); }
		protected NSControl(NativeHandle handle) : base(handle) { Cell = new NSCell(); }

		public NSCell Cell {
			get => cell;
			set { cell = value; if (value != null) value.ControlView = this; }
		}

		public NSObject Target { get; set; }
		public Selector Action { get; set; }
		public bool Enabled { get; set; } = true;
		public event EventHandler Activated;

		public string StringValue { get => stringValue; set => stringValue = value ?? ""; }
		public int IntValue {
			get { var m = Regex.Match(stringValue, @"^\s*[-+]?\d+"); return m.Success && int.TryParse(m.Value, out var v) ? v : 0; }
			set => stringValue = value.ToString(CultureInfo.InvariantCulture);
		}
		public double DoubleValue {
			get => double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : IntValue;
			set => stringValue = value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>As a click: does nothing when disabled, else sends the action (or raises Activated).</summary>
		public virtual void PerformClick(NSObject sender)
		{
			if (Enabled) SendClickAction();
		}

		internal (NSObject target, string key) Binding;   // a nib's value binding

		internal void SendClickAction()
		{
			if (Binding.target != null)
				Messaging.Send(Binding.target, "set" + char.ToUpperInvariant(Binding.key[0]) + Binding.key.Substring(1) + ":", StringValue);
			if (Activated != null) { Activated(this, EventArgs.Empty); NSApplication.SharedApplication.UpdateWindows(); }
			else if (Action != null) NSApplication.SharedApplication.SendAction(Action, Target, this);
		}

		public bool SendAction(Selector theAction, NSObject theTarget) => NSApplication.SharedApplication.SendAction(theAction, theTarget, this);
	}

	public class NSButton : NSControl
	{
		NSButtonType type;
		public NSButton() { Cell = new NSButtonCell(); }
		public new NSButtonCell Cell { get => (NSButtonCell)base.Cell; set => base.Cell = value; }
		public NSCellStateValue State { get => base.Cell.State; set => base.Cell.State = value; }
		public string Title { get => base.Cell.Title; set => base.Cell.Title = value; }
		public NSBezelStyle BezelStyle { get; set; }
		public void SetButtonType(NSButtonType aType) => type = aType;

		public override void PerformClick(NSObject sender)
		{
			if (!Enabled) return;
			if (type is NSButtonType.Switch or NSButtonType.PushOnPushOff or NSButtonType.Toggle or NSButtonType.OnOff)
				State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			else if (type == NSButtonType.Radio)
				State = NSCellStateValue.On;
			SendClickAction();
		}
	}

	public class NSTextField : NSControl
	{
		public NSTextField() { }
	}

	public class NSSecureTextField : NSTextField
	{
		public NSSecureTextField() { }
	}

	public class NSSegmentedControl : NSControl
	{
		internal readonly List<string> Labels = new List<string>();
		public NSSegmentedControl() { }
		public nint SelectedSegment { get; set; } = -1;
		/// <summary>
		/// In this stub the segment count is read-only and comes from Labels, while AppKit lets
		/// SegmentCount be set to add or drop segments.
		/// </summary>
		public nint SegmentCount => Labels.Count;
		public string GetLabel(nint segment) => Labels[(int)segment];
	}

	public class NSSlider : NSControl
	{
		public NSSlider() { Cell = new NSSliderCell(); }
		protected NSSlider(NativeHandle handle) : base(handle) { Cell = new NSSliderCell(); }
		public double MinValue { get; set; }
		public double MaxValue { get; set; } = 1;

		/// <summary>A drag to the current value: the cell starts tracking, the action is sent, the cell stops tracking.</summary>
		public override void PerformClick(NSObject sender)
		{
			if (!Enabled) return;
			var cell = Cell as NSSliderCell;
			var p = new CGPoint(0, 0);
			cell?.StartTracking(p, this);
			SendClickAction();
			cell?.StopTracking(p, p, this, true);
		}
	}

	public class NSPopUpButton : NSButton
	{
		nint selected = -1;
		public NSPopUpButton() { base.Menu = new NSMenu(); }
		public void AddItem(string title)
		{
			Menu.AddItem(new NSMenuItem(title));
			if (selected < 0) selected = 0;
		}
		public void RemoveAllItems() { Menu.RemoveAllItems(); selected = -1; }
		/// <summary>
		/// Only the stored index changes in this stub, and Title follows only after
		/// SynchronizeTitleAndSelectedItem, whereas an AppKit pop-up button shows the chosen item's
		/// title at once.
		/// </summary>
		public void SelectItem(nint index) => selected = index >= 0 && index < Menu.Count ? index : -1;
		public nint IndexOfSelectedItem => selected;
		public string[] ItemTitles => Menu.Items.Select(i => i.Title).ToArray();
		public void SynchronizeTitleAndSelectedItem() => Title = selected >= 0 ? Menu.ItemAt(selected).Title : "";
	}

	public class NSProgressIndicator : NSView
	{
		public NSProgressIndicator() { }
		public double MinValue { get; set; }
		public double MaxValue { get; set; } = 100;
		public double DoubleValue { get; set; }
		public bool Indeterminate { get; set; } = true;
		public bool IsAnimating { get; private set; }
		public void StartAnimation(NSObject sender) => IsAnimating = true;
		public void StopAnimation(NSObject sender) => IsAnimating = false;
	}

	public class NSTableColumn : NSObject
	{
		internal readonly List<XElement> Prototypes = new List<XElement>();   // cell views, made by MakeView
		public NSTableColumn() { }
		public string Identifier { get; set; }
		public string Title { get; set; }
		public NSTableView TableView { get; internal set; }
	}

	public class NSTableCellView : NSView
	{
		public NSTableCellView() { }
		public NSTextField TextField { get; set; }
	}

	/// <summary>ReloadData asks the data source for the rows and the delegate for each cell view, and keeps them.</summary>
	public class NSTableView : NSControl
	{
		readonly List<NSTableColumn> columns = new List<NSTableColumn>();
		readonly List<NSView[]> rows = new List<NSView[]>();
		NSObject dataSource;
		nint selectedRow = -1, clickedRow = -1;

		public NSTableView() { }
		public NSObject WeakDelegate { get; set; }
		public NSObject WeakDataSource {
			get => dataSource;
			set { dataSource = value; MainLoop.Post(ReloadData); }
		}
		public nfloat RowHeight { get; set; } = 17;
		public event EventHandler DoubleClick;

		public NSTableColumn[] TableColumns() => columns.ToArray();
		public void AddColumn(NSTableColumn tableColumn) { columns.Add(tableColumn); tableColumn.TableView = this; }

		public nint RowCount => rows.Count;
		public nint ClickedRow => clickedRow;
		public nint SelectedRow => selectedRow;
		/// <summary>
		/// This stub keeps a single selected row, so the count is 0 or 1, and SelectRow ignores
		/// byExtendingSelection; AppKit adds to the selection when that flag is true and multiple
		/// selection is allowed.
		/// </summary>
		public nint SelectedRowCount => selectedRow >= 0 ? 1 : 0;
		public void SelectRow(nint row, bool byExtendingSelection) => selectedRow = row >= 0 && row < rows.Count ? row : -1;

		public void ReloadData()
		{
			rows.Clear();
			if (dataSource == null) return;
			int count = Convert.ToInt32(Messaging.Send(dataSource, "numberOfRowsInTableView:", this));
			const string viewFor = "tableView:viewForTableColumn:row:";
			var source = WeakDelegate != null && WeakDelegate.RespondsToSelector(new Selector(viewFor)) ? WeakDelegate : dataSource;
			for (int r = 0; r < count; r++)
				rows.Add(columns.Select(c => (NSView)Messaging.Send(source, viewFor, this, c, r)).ToArray());
			if (selectedRow >= count) selectedRow = -1;
			if (clickedRow >= count) clickedRow = -1;
		}

		/// <summary>The cell view at (column, row) as the data source made it.</summary>
		public NSView GetView(nint column, nint row, bool makeIfNecessary) =>
			row >= 0 && row < rows.Count && column >= 0 && column < columns.Count ? rows[(int)row][(int)column] : null;

		/// <summary>A new cell view from the prototype with that identifier in the nib.</summary>
		public NSView MakeView(string identifier, NSObject owner)
		{
			foreach (var c in columns)
				foreach (var p in c.Prototypes)
					if ((string)p.Attribute("identifier") == identifier) return (NSView)NibLoader.Instantiate(p);
			return null;
		}

		/// <summary>The row under the event's point (rows run top-down), or -1.</summary>
		nint RowAt(NSEvent theEvent)
		{
			var p = ConvertPointFromView(theEvent.LocationInWindow, null);
			int row = (int)Math.Floor((Bounds.Height - p.Y) / RowHeight);
			return row >= 0 && row < rows.Count ? row : -1;
		}

		/// <summary>A click selects the row under the point; a double click raises DoubleClick.</summary>
		public override void MouseDown(NSEvent theEvent)
		{
			clickedRow = RowAt(theEvent);
			selectedRow = clickedRow;
			if (theEvent.ClickCount >= 2 && clickedRow >= 0) DoubleClick?.Invoke(this, EventArgs.Empty);
			else if (Action != null) SendClickAction();
		}

		/// <summary>A right click sets the clicked row under the point, leaving the selection, and opens the
		/// table's menu until it closes; then no row is clicked.</summary>
		public override void RightMouseDown(NSEvent theEvent)
		{
			if (Menu == null) { base.RightMouseDown(theEvent); return; }
			clickedRow = RowAt(theEvent);
			Menu.PopUp();
			clickedRow = -1;
		}
	}

	public class NSTabViewItem : NSObject
	{
		public NSTabViewItem() { }
		public string Label { get; set; }
		public NSView View { get; set; }
		public NSTabView TabView { get; internal set; }
	}

	/// <summary>All items' views are subviews; those of the unselected items are hidden.</summary>
	public class NSTabView : NSView
	{
		readonly List<NSTabViewItem> items = new List<NSTabViewItem>();
		public NSTabView() { }
		public NSTabViewItem[] Items => items.ToArray();
		public NSTabViewItem Selected { get; private set; }

		public void Add(NSTabViewItem tabViewItem)
		{
			items.Add(tabViewItem);
			tabViewItem.TabView = this;
			if (tabViewItem.View != null) AddSubview(tabViewItem.View);
			Select(Selected ?? tabViewItem);
		}

		public void Remove(NSTabViewItem tabViewItem)
		{
			items.Remove(tabViewItem);
			tabViewItem.View?.RemoveFromSuperview();
			tabViewItem.TabView = null;
			if (Selected == tabViewItem) Select(items.FirstOrDefault());
		}

		public void Select(NSTabViewItem tabViewItem)
		{
			Selected = tabViewItem;
			foreach (var i in items) if (i.View != null) i.View.Hidden = i != tabViewItem;
		}
	}
}
