// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): ObjCRuntime, headless.
// Selectors are plain names; sending one finds the [Export]/[Action] method of that name by reflection.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Foundation;

namespace ObjCRuntime
{
	/// <summary>Stands for a native object pointer; the stand-in hands out counters.</summary>
	public readonly struct NativeHandle : IEquatable<NativeHandle>
	{
		static long last;
		readonly IntPtr handle;
		public NativeHandle(IntPtr handle) { this.handle = handle; }
		internal static NativeHandle Next() => new NativeHandle((IntPtr)System.Threading.Interlocked.Increment(ref last));
		public IntPtr Handle => handle;
		public static readonly NativeHandle Zero = default;
		public bool Equals(NativeHandle other) => handle == other.handle;
		public override bool Equals(object o) => o is NativeHandle h && Equals(h);
		public override int GetHashCode() => handle.GetHashCode();
	}

	public class Selector : IEquatable<Selector>
	{
		public Selector(string name) { Name = name; }
		public string Name { get; }
		public bool Equals(Selector other) => other is not null && other.Name == Name;
		public override bool Equals(object o) => Equals(o as Selector);
		public override int GetHashCode() => Name?.GetHashCode() ?? 0;
		public override string ToString() => Name;
	}

	/// <summary>Selector dispatch: [Export]/[Action] methods and [Export] properties (getter "x", setter "setX:").</summary>
	internal static class Messaging
	{
		static readonly ConcurrentDictionary<(Type, string), MethodInfo> cache = new();
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		public static MethodInfo Find(Type type, string selector)
		{
			if (selector == null) return null;
			return cache.GetOrAdd((type, selector), key => {
				for (var t = key.Item1; t != null; t = t.BaseType) {
					foreach (var m in t.GetMethods(All))
						if (m.GetCustomAttributes<ExportAttribute>(false).Any(a => a.Selector == key.Item2)) return m;
					foreach (var p in t.GetProperties(All)) {
						var a = p.GetCustomAttribute<ExportAttribute>(false);
						if (a == null) continue;
						if (a.Selector == key.Item2) return p.GetGetMethod(true);
						if ("set" + char.ToUpperInvariant(a.Selector[0]) + a.Selector.Substring(1) + ":" == key.Item2) return p.GetSetMethod(true);
					}
				}
				return null;
			});
		}

		/// <summary>Sends the selector; missing arguments are passed as null/default, extra ones dropped.</summary>
		public static object Send(object target, string selector, params object[] args)
		{
			// An unanswered selector throws InvalidOperationException here; Objective-C raises
			// NSInvalidArgumentException for an unrecognized selector.
			var m = Find(target.GetType(), selector)
				?? throw new InvalidOperationException($"{target.GetType().Name} does not respond to selector '{selector}'");
			var ps = m.GetParameters();
			var values = new object[ps.Length];
			for (int i = 0; i < ps.Length; i++)
				values[i] = Coerce(i < args.Length ? args[i] : null, ps[i].ParameterType);
			try {
				return m.Invoke(target, values);
			} catch (TargetInvocationException e) {
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		internal static object Coerce(object value, Type type)
		{
			if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (type.IsInstanceOfType(value)) return value;
			if (type == typeof(IntPtr) && value is IConvertible) return (IntPtr)Convert.ToInt64(value);
			if (value is IntPtr p) value = (long)p;
			if (value is string s && type != typeof(object))
				value = double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
			if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(value));
			return Convert.ChangeType(value, type);
		}

		/// <summary>What an Objective-C caller would see as the return value.</summary>
		internal static NSObject AsObject(object result) => result switch {
			NSObject o => o,
			bool b => NSNumber.FromBoolean(b),
			_ => null
		};
	}
}
