// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): maps the framework paths
// that part 003 names in DllImport ("/System/Library/Frameworks/X.framework/X") to the stand-in's
// libX.so (native/standin.c, built with the project) in the app's or the stand-in's folder.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Foundation
{
	static class NativeLibraries
	{
#pragma warning disable CA2255
		[ModuleInitializer]
#pragma warning restore CA2255
		internal static void Register() => AssemblyLoadContext.Default.ResolvingUnmanagedDll += Resolve;

		static IntPtr Resolve(Assembly assembly, string name)
		{
			if (!name.StartsWith("/System/Library/Frameworks/", StringComparison.Ordinal)) return IntPtr.Zero;
			var file = "lib" + Path.GetFileName(name) + ".so";
			foreach (var dir in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(typeof(NativeLibraries).Assembly.Location) })
				if (dir != null && NativeLibrary.TryLoad(Path.Combine(dir, file), out var handle)) return handle;
			return IntPtr.Zero;
		}
	}
}
