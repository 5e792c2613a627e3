// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): the nib loader. It reads the
// plain-XML .xib files that part 003 ships (003_ProxyMonoMac/Resources), in this dialect:
//
//   <nib>                      root; its children are the nib's top-level objects
//   <owner>                    the File's Owner (the window controller; NSApplication for the main nib), id "owner"
//   <window class="MainWindow" id="window" title="..." frame="x y w h" visibleAtLaunch="true"> ... </window>
//       An element names an AppKit class in lower camel case without "NS" (window, view, button, textField,
//       tableView, menuItem, ...; "webView" for WebKit's, "object" for NSObject); class="..." names an app
//       class by its [Register] name instead. id="..." lets other elements refer to the object.
//       Any other attribute sets the object's property of that name (any case): text, numbers, true/false,
//       enum names (A|B), rects "x y w h", sizes "w h", points "x y", selectors. action="Sel:" and
//       target="id" give a control or menu item its action (no target: the responder chain);
//       type="switch" (pushOnPushOff, toggle, radio) makes a button's click toggle its state;
//       bind="Key" binds a control's value to the owner's [Export] property Key (shown when the nib loads,
//       written before each action).
//   <outlet property="Name" destination="id"/>   inside an object: sets its outlet (or property) Name.
//   Nesting: a window's view is its content view; views nest as subviews; a scroll view's view is its
//   document view; a control's cell element is its cell; tabView > tabViewItem > view; tableView >
//   tableColumn identifier="..." > cell-view prototypes (tableCellView identifier="..." > textField) that
//   NSTableView.MakeView instantiates; segmentedControl > segment label="..."; menu > menuItem > menu
//   (its submenu); popUpButton > menuItem; toolbar > toolbarItem > view.
//
// Loading creates the objects (app classes through their initWithCoder:, parameterless or handle
// constructor), sets the outlets and actions, sends AwakeFromNib to every object and then to the
// owner, and shows the windows marked visibleAtLaunch.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	internal static class NibLoader
	{
		static readonly Dictionary<string, Type> registered = new Dictionary<string, Type>();
		static readonly Dictionary<string, XDocument> nibs = new Dictionary<string, XDocument>();

		public static void Load(string nibName, NSObject owner)
		{
			XDocument doc;
			lock (nibs) {
				if (!nibs.TryGetValue(nibName, out doc)) {
					var path = NSBundle.MainBundle.PathForResource(nibName, "xib")
						?? throw new FileNotFoundException($"nib '{nibName}' not found in {NSBundle.MainBundle.ResourcePath}");
					nibs[nibName] = doc = XDocument.Load(path);
				}
			}
			var load = new Loading(owner);
			foreach (var e in doc.Root.Elements()) load.Create(e, null);
			load.Finish();
			owner.AwakeFromNib();
			foreach (var w in load.VisibleAtLaunch) w.MakeKeyAndOrderFront(null);
		}

		/// <summary>A new object from a prototype element (a table's cell view).</summary>
		public static object Instantiate(XElement e)
		{
			var load = new Loading(null);
			var obj = load.Create(e, null);
			load.Finish();
			return obj;
		}

		sealed class Loading
		{
			readonly NSObject owner;
			readonly Dictionary<string, object> ids = new Dictionary<string, object>();
			readonly List<NSObject> created = new List<NSObject>();
			readonly List<Action> connections = new List<Action>();
			public readonly List<NSWindow> VisibleAtLaunch = new List<NSWindow>();

			public Loading(NSObject owner) { this.owner = owner; ids["owner"] = owner; }

			public object Create(XElement e, object parent)
			{
				string tag = e.Name.LocalName;
				switch (tag) {
				case "owner":
					foreach (var c in e.Elements()) Create(c, owner);
					return owner;
				case "outlet":
					string property = (string)e.Attribute("property"), destination = (string)e.Attribute("destination");
					connections.Add(() => SetProperty(parent, property, Ref(destination), true));
					return null;
				case "segment":
					((NSSegmentedControl)parent).Labels.Add((string)e.Attribute("label") ?? "");
					return null;
				}
				if (parent is NSTableColumn column) { column.Prototypes.Add(e); return null; }

				var obj = (NSObject)New(TypeFor(e));
				created.Add(obj);
				foreach (var a in e.Attributes()) {
					string name = a.Name.LocalName, value = a.Value;
					switch (name) {
					case "id": ids[value] = obj; break;
					case "class": break;
					case "visibleAtLaunch": if (value == "true") VisibleAtLaunch.Add((NSWindow)obj); break;
					case "type": ((NSButton)obj).SetButtonType((NSButtonType)Parse(value, typeof(NSButtonType))); break;
					case "target": connections.Add(() => SetProperty(obj, "Target", Ref(value), false)); break;
					case "bind":
						((NSControl)obj).Binding = (owner, value);
						((NSControl)obj).StringValue = Convert.ToString(Messaging.Send(owner, value), CultureInfo.InvariantCulture);
						break;
					default: SetProperty(obj, name, value, false); break;
					}
				}
				foreach (var c in e.Elements()) Create(c, obj);
				if (parent != null) Attach(parent, obj);
				return obj;
			}

			public void Finish()
			{
				foreach (var c in connections) c();
				foreach (var o in created) o.AwakeFromNib();
			}

			object Ref(string id) => ids.TryGetValue(id ?? "", out var o) ? o : throw new InvalidDataException($"nib: no object with id '{id}'");
		}

		static void Attach(object parent, object child)
		{
			switch (parent, child) {
			case (NSWindow w, NSView v): w.ContentView = v; break;
			case (NSTabView t, NSTabViewItem i): t.Add(i); break;
			case (NSTabViewItem i, NSView v): i.View = v; break;
			case (NSTableView t, NSTableColumn c): t.AddColumn(c); break;
			case (NSScrollView s, NSView v): s.DocumentView = v; break;
			case (NSTableCellView c, NSTextField f): c.AddSubview(f); c.TextField ??= f; break;
			case (NSControl c, NSCell cell): if (cell.Title == "") cell.Title = c.Cell.Title; c.Cell = cell; break;
			case (NSPopUpButton p, NSMenuItem i): p.Menu.AddItem(i); if (p.IndexOfSelectedItem < 0) p.SelectItem(0); break;
			case (NSView p, NSView v): p.AddSubview(v); break;
			case (NSMenu m, NSMenuItem i): m.AddItem(i); break;
			case (NSMenuItem i, NSMenu m): i.Submenu = m; break;
			case (NSToolbar t, NSToolbarItem i): t.ItemList.Add(i); break;
			case (NSToolbarItem i, NSView v): i.View = v; break;
			default: throw new InvalidDataException($"nib: a {child.GetType().Name} cannot go inside a {parent.GetType().Name}");
			}
		}

		static Type TypeFor(XElement e)
		{
			var cls = (string)e.Attribute("class");
			if (cls != null) return Registered(cls) ?? throw new InvalidDataException($"nib: no class registered as '{cls}'");
			string tag = e.Name.LocalName, name = char.ToUpperInvariant(tag[0]) + tag.Substring(1);
			var asm = typeof(NibLoader).Assembly;
			return tag == "object" ? typeof(NSObject)
				: asm.GetType("AppKit.NS" + name) ?? asm.GetType("WebKit." + name) ?? throw new InvalidDataException($"nib: unknown element <{tag}>");
		}

		/// <summary>The class with that [Register] name in any loaded assembly.</summary>
		static Type Registered(string name)
		{
			lock (registered) {
				if (!registered.TryGetValue(name, out var t)) {
					foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)) {
						Type[] types;
						try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(x => x != null).ToArray(); }
						foreach (var type in types)
							foreach (var r in type.GetCustomAttributes<RegisterAttribute>(false)) registered[r.Name] = type;
					}
					registered.TryGetValue(name, out t);
				}
				return t;
			}
		}

		static object New(Type type)
		{
			const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			try {
				if (type.Assembly != typeof(NibLoader).Assembly && type.GetConstructor(any, null, new[] { typeof(NSCoder) }, null) is { } byCoder)
					return byCoder.Invoke(new object[] { new NSCoder() });
				if (type.GetConstructor(any, null, Type.EmptyTypes, null) is { } plain) return plain.Invoke(null);
				if (type.GetConstructor(any, null, new[] { typeof(NativeHandle) }, null) is { } byHandle)
					return byHandle.Invoke(new object[] { NativeHandle.Next() });
			} catch (TargetInvocationException e) {
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}
			throw new InvalidDataException($"nib: {type.Name} has no constructor a nib can use");
		}

		/// <summary>Sets the outlet (first) or property with that name, on the most derived class that has a setter.</summary>
		static void SetProperty(object target, string name, object value, bool outlet)
		{
			const BindingFlags declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			PropertyInfo found = null;
			for (var t = target.GetType(); t != null && found == null; t = t.BaseType)
				found = t.GetProperties(declared).FirstOrDefault(p => outlet && p.Name == name && p.IsDefined(typeof(OutletAttribute)))
					?? t.GetProperties(declared).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.GetSetMethod(true) != null);
			if (found == null) throw new InvalidDataException($"nib: {target.GetType().Name} has no property '{name}'");
			found.GetSetMethod(true).Invoke(target, new[] { value is string s ? Parse(s, found.PropertyType) : value });
		}

		static object Parse(string s, Type type)
		{
			nfloat[] Numbers() => s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => NFloat.Parse(x, CultureInfo.InvariantCulture)).ToArray();
			if (type == typeof(string)) return s;
			if (type == typeof(bool)) return s == "true" || s == "YES";
			if (type == typeof(Selector)) return new Selector(s);
			if (type == typeof(nfloat)) return NFloat.Parse(s, CultureInfo.InvariantCulture);
			if (type == typeof(nint)) return (nint)long.Parse(s, CultureInfo.InvariantCulture);
			if (type == typeof(CGRect)) { var n = Numbers(); return new CGRect(n[0], n[1], n[2], n[3]); }
			if (type == typeof(CGSize)) { var n = Numbers(); return new CGSize(n[0], n[1]); }
			if (type == typeof(CGPoint)) { var n = Numbers(); return new CGPoint(n[0], n[1]); }
			if (type.IsEnum) {
				long bits = 0;
				foreach (var part in s.Split('|')) bits |= Convert.ToInt64(Enum.Parse(type, part.Trim(), true));
				return Enum.ToObject(type, bits);
			}
			return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
		}
	}
}
