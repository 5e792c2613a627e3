// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): Foundation, headless.
// Only the types and members that part 003 uses, plus a few real Foundation members a driver needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using ObjCRuntime;

namespace Foundation
{
	/// <summary>The Objective-C class name; nibs name app classes by it.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector) { Selector = selector; }
		public string Selector { get; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ActionAttribute : ExportAttribute
	{
		public ActionAttribute(string selector) : base(selector) { }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class OutletAttribute : Attribute
	{
		public OutletAttribute() { }
		public OutletAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	public class NSObject : IDisposable
	{
		public NSObject() { Handle = NativeHandle.Next(); }
		protected NSObject(NativeHandle handle) { Handle = handle; }

		public NativeHandle Handle { get; }

		public virtual void AwakeFromNib() { }

		public virtual bool RespondsToSelector(Selector sel) => sel != null && Messaging.Find(GetType(), sel.Name) != null;

		public NSObject PerformSelector(Selector sel) => Messaging.AsObject(Messaging.Send(this, sel.Name));
		public NSObject PerformSelector(Selector sel, NSObject obj) => Messaging.AsObject(Messaging.Send(this, sel.Name, obj));

		/// <summary>Runs on the main loop after the delay (a zero delay still waits for the next turn).</summary>
		public void PerformSelector(Selector sel, NSObject obj, double delay)
		{
			if (delay <= 0) MainLoop.Post(() => Messaging.Send(this, sel.Name, obj));
			else MainLoop.Schedule(delay, false, () => Messaging.Send(this, sel.Name, obj));
		}

		public void InvokeOnMainThread(Action action) => MainLoop.Invoke(action);
		public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		protected virtual void Dispose(bool disposing) { }
	}

	public class NSCoder : NSObject { }

	public class NSString : NSObject
	{
		readonly string value;
		/// <summary>
		/// A null string becomes empty here, while the Xamarin binding's constructor throws
		/// ArgumentNullException.
		/// </summary>
		public NSString(string str) { value = str ?? ""; }
		public static implicit operator string(NSString s) => s?.value;
		public static explicit operator NSString(string s) => s == null ? null : new NSString(s);
		public nint Length => value.Length;
		public override string ToString() => value;
		public override bool Equals(object o) => o is NSString s && s.value == value;
		public override int GetHashCode() => value.GetHashCode();
	}

	public class NSNumber : NSObject
	{
		/// <summary>
		/// Every number is kept as a double here, so integers beyond 2^53 lose precision, while
		/// Foundation's NSNumber keeps the integer type.
		/// </summary>
		readonly double value;
		NSNumber(double v) { value = v; }
		public static NSNumber FromBoolean(bool v) => new NSNumber(v ? 1 : 0);
		public static NSNumber FromDouble(double v) => new NSNumber(v);
		public bool BoolValue => value != 0;
		public double DoubleValue => value;
		public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
	}

	public class NSData : NSObject
	{
		readonly byte[] bytes;
		NSData(byte[] b) { bytes = b; }
		public static NSData FromArray(byte[] bytes) => new NSData((byte[])bytes.Clone());
		public nuint Length => (nuint)bytes.Length;
		public byte[] ToArray() => (byte[])bytes.Clone();
	}

	public class NSDictionary : NSObject
	{
		internal readonly Dictionary<string, NSObject> Items = new Dictionary<string, NSObject>();

		public static NSDictionary FromObjectsAndKeys(object[] objects, object[] keys)
		{
			// Keys are kept as their ToString text, and values that are not NSObjects become
			// NSString. So a number or bool reads back as a string here, where the binding boxes
			// it as NSNumber.
			var d = new NSDictionary();
			for (int i = 0; i < keys.Length; i++) d.Items[keys[i].ToString()] = Box(objects[i]);
			return d;
		}

		static NSObject Box(object o) => o is NSObject n ? n : new NSString(o?.ToString());

		public NSObject this[string key] => Items.TryGetValue(key, out var v) ? v : null;
		public NSObject this[NSObject key] => this[key.ToString()];
		public nuint Count => (nuint)Items.Count;

		/// <summary>Reads an XML property list (dict, array, string, integer, real, true, false).</summary>
		internal static NSDictionary FromPlist(string path)
		{
			// Only XML property lists load: a binary one throws here, and data and date elements
			// come back as NSString. Foundation reads binary plists and gives NSData and NSDate.
			var dict = XDocument.Load(path).Root.Element("dict");
			return dict == null ? new NSDictionary() : (NSDictionary)PlistValue(dict);
		}

		static NSObject PlistValue(XElement e)
		{
			switch (e.Name.LocalName) {
			case "dict":
				var d = new NSDictionary();
				var children = e.Elements().ToList();
				for (int i = 0; i + 1 < children.Count; i += 2) d.Items[children[i].Value] = PlistValue(children[i + 1]);
				return d;
			case "array": return new PlistArray(e.Elements().Select(PlistValue).ToArray());
			case "true": return NSNumber.FromBoolean(true);
			case "false": return NSNumber.FromBoolean(false);
			case "integer":
			case "real": return NSNumber.FromDouble(double.Parse(e.Value, CultureInfo.InvariantCulture));
			default: return new NSString(e.Value);
			}
		}

		sealed class PlistArray : NSObject
		{
			internal readonly NSObject[] Values;
			internal PlistArray(NSObject[] values) { Values = values; }
		}
	}

	/// <summary>The app's bundle: its folder (AppContext.BaseDirectory), with Info.plist and the nibs under Resources/.</summary>
	public class NSBundle : NSObject
	{
		static NSBundle main;
		NSDictionary info;
		NSBundle(string path) { BundlePath = path; }

		public static NSBundle MainBundle => main ??= new NSBundle(AppContext.BaseDirectory);
		public string BundlePath { get; }
		public string ResourcePath => Path.Combine(BundlePath, "Resources");

		public NSDictionary InfoDictionary {
			get {
				if (info == null) {
					var path = Path.Combine(BundlePath, "Info.plist");
					info = File.Exists(path) ? NSDictionary.FromPlist(path) : new NSDictionary();
				}
				return info;
			}
		}

		public string PathForResource(string name, string ofType)
		{
			foreach (var dir in new[] { ResourcePath, BundlePath }) {
				var p = Path.Combine(dir, name + "." + ofType);
				if (File.Exists(p)) return p;
			}
			return null;
		}
	}

	public class NSNotification : NSObject
	{
		internal NSNotification(string name, NSObject obj) { Name = name; Object = obj; }
		public string Name { get; }
		public NSObject Object { get; }
	}

	public class NSNotificationCenter : NSObject
	{
		readonly List<(NSObject observer, Selector sel, string name, NSObject obj)> observers = new();

		public void AddObserver(NSObject observer, Selector aSelector, NSString aName, NSObject anObject)
		{
			lock (observers) observers.Add((observer, aSelector, aName, anObject));
		}

		public void RemoveObserver(NSObject observer, string aName, NSObject anObject)
		{
			lock (observers) observers.RemoveAll(o => o.observer == observer && (aName == null || o.name == aName) && (anObject == null || o.obj == anObject));
		}

		/// <summary>Delivers to each observer of that name (a driver uses it for sleep/wake notices).</summary>
		public void PostNotificationName(string aName, NSObject anObject)
		{
			List<(NSObject observer, Selector sel, string name, NSObject obj)> targets;
			lock (observers) targets = observers.Where(o => (o.name == null || o.name == aName) && (o.obj == null || o.obj == anObject)).ToList();
			var note = new NSNotification(aName, anObject);
			foreach (var o in targets) Messaging.Send(o.observer, o.sel.Name, note);
		}
	}

	public class NSUrl : NSObject
	{
		readonly string text;
		readonly Uri uri;

		public NSUrl(string urlString)
		{
			text = urlString ?? throw new ArgumentNullException(nameof(urlString));
			Uri.TryCreate(text, UriKind.Absolute, out uri);
		}

		/// <summary>
		/// Only absolute URLs are accepted here, so a relative string such as a bare path gives
		/// null, where Foundation returns a relative URL.
		/// </summary>
		public static NSUrl FromString(string s) => s != null && Uri.TryCreate(s, UriKind.Absolute, out _) ? new NSUrl(s) : null;

		public static NSUrl CreateFileUrl(string[] pathComponents) => new NSUrl(new Uri(System.IO.Path.Combine(pathComponents)).AbsoluteUri);

		public NSUrl AbsoluteUrl => this;
		public string AbsoluteString => uri?.AbsoluteUri ?? text;
		public string Host => uri?.Host;
		/// <summary>
		/// A trailing slash stays on the path here, so a path ending in "/dir/" keeps it, while
		/// Foundation strips it and gives "/dir".
		/// </summary>
		public string Path => uri == null ? null : Uri.UnescapeDataString(uri.AbsolutePath);
		public bool IsFileUrl => uri?.IsFile ?? false;
		public string LastPathComponent => uri == null ? null : System.IO.Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath.TrimEnd('/')));
		public override string ToString() => AbsoluteString;
	}

	public class NSUrlRequest : NSObject
	{
		public NSUrlRequest(NSUrl url) { Url = url; }
		public NSUrl Url { get; }
	}

	public class NSHttpCookie : NSObject
	{
		internal NSHttpCookie(Cookie c) { Name = c.Name; Value = c.Value; Domain = c.Domain; Path = c.Path; }
		public string Name { get; }
		public string Value { get; }
		public string Domain { get; }
		public string Path { get; }
	}

	/// <summary>The process's cookies; the web view's HTTP client stores into it.</summary>
	public class NSHttpCookieStorage : NSObject
	{
		internal readonly CookieContainer Container = new CookieContainer();
		public static NSHttpCookieStorage SharedStorage { get; } = new NSHttpCookieStorage();
		public NSHttpCookie[] Cookies => Container.GetAllCookies().Select(c => new NSHttpCookie(c)).ToArray();
	}

	public enum NSActivityOptions : ulong { UserInitiatedAllowingIdleSystemSleep = 0x00EFFFFF }

	public class NSProcessInfo : NSObject
	{
		public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();
		public string OperatingSystemVersionString => RuntimeInformation.OSDescription + " (stand-in for Apple's frameworks)";

		[Export("beginActivityWithOptions:reason:")]
		public NSObject BeginActivity(NSActivityOptions options, string reason) => new NSString(reason);

		public void EndActivity(NSObject activity) { }
	}

	public class NSDate : NSObject
	{
		internal readonly DateTime Value;
		NSDate(DateTime v) { Value = v.ToUniversalTime(); }
		public static explicit operator NSDate(DateTime dt) => new NSDate(dt);
		public static explicit operator DateTime(NSDate d) => d.Value;
	}

	public enum NSDateFormatterStyle : ulong { None = 0, Short = 1, Medium = 2, Long = 3, Full = 4 }

	public class NSDateFormatter : NSObject
	{
		public NSDateFormatterStyle DateStyle { get; set; }
		public NSDateFormatterStyle TimeStyle { get; set; }

		public string StringFor(NSObject value)
		{
			if (value is not NSDate d) return null;
			var t = d.Value.ToLocalTime();
			// Medium, Long and Full all give the current culture's long date ("D") and long time
			// ("T") patterns here, while Foundation formats each style differently.
			var date = DateStyle switch { NSDateFormatterStyle.None => "", NSDateFormatterStyle.Short => t.ToString("d"), _ => t.ToString("D") };
			var time = TimeStyle switch { NSDateFormatterStyle.None => "", NSDateFormatterStyle.Short => t.ToString("t"), _ => t.ToString("T") };
			return (date + " " + time).Trim();
		}
	}

	public struct NSRange
	{
		public nint Location;
		public nint Length;
		public NSRange(nint start, nint len) { Location = start; Length = len; }
	}

	/// <summary>One font for the whole string; colours per character.</summary>
	public class NSAttributedString : NSObject
	{
		public NSAttributedString(string str) { Value = str ?? ""; Colours = new (CoreGraphics.CGColor, CoreGraphics.CGColor)[Value.Length]; }
		public string Value { get; }
		internal CoreText.CTFont Font;
		internal readonly (CoreGraphics.CGColor Foreground, CoreGraphics.CGColor Background)[] Colours;
	}

	public class NSMutableAttributedString : NSAttributedString
	{
		public NSMutableAttributedString(string str) : base(str) { }
		public void AddAttributes(CoreText.CTStringAttributes attrs, NSRange range)
		{
			Font = attrs.Font ?? Font;
			for (nint i = range.Location; i < range.Location + range.Length && i < Colours.Length; i++)
				Colours[i] = (attrs.ForegroundColor ?? Colours[i].Foreground, attrs.BackgroundColor ?? Colours[i].Background);
		}
		public void BeginEditing() { }
		public void EndEditing() { }
	}

	public enum AEEventClass : uint { Internet = 0x4755524c /* 'GURL' */ }
	public enum AEEventID : uint { GetUrl = 0x4755524c /* 'GURL' */ }

	public class NSAppleEventDescriptor : NSObject
	{
		readonly NSAppleEventDescriptor[] items;
		NSAppleEventDescriptor(string value, NSAppleEventDescriptor[] items) { StringValue = value; this.items = items; }
		public string StringValue { get; }
		public nint NumberOfItems => items?.Length ?? 0;
		/// <summary>One-based, as in Apple's API.</summary>
		public NSAppleEventDescriptor DescriptorAtIndex(nint index) => index >= 1 && index <= NumberOfItems ? items[index - 1] : null;
		internal static NSAppleEventDescriptor ForUrl(string url) => new NSAppleEventDescriptor(url, new[] { new NSAppleEventDescriptor(url, null) });
	}

	public class NSAppleEventManager : NSObject
	{
		readonly Dictionary<(AEEventClass, AEEventID), (NSObject handler, Selector sel)> handlers = new();
		public static NSAppleEventManager SharedAppleEventManager { get; } = new NSAppleEventManager();

		public void SetEventHandler(NSObject handler, Selector handleEventSelector, AEEventClass eventClass, AEEventID eventID)
		{
			handlers[(eventClass, eventID)] = (handler, handleEventSelector);
		}

		/// <summary>Stand-in only (a driver's hook): delivers a "get URL" event, as opening a link would, on the main loop.</summary>
		public void DeliverGetUrl(string url)
		{
			MainLoop.Post(() => {
				if (handlers.TryGetValue((AEEventClass.Internet, AEEventID.GetUrl), out var h))
					Messaging.Send(h.handler, h.sel.Name, NSAppleEventDescriptor.ForUrl(url), null);
			});
		}
	}
}
