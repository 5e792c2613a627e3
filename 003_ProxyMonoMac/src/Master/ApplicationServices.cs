using System.Runtime.InteropServices;

namespace Proxy.Mono.Mac.Master
{
	/// <summary>
	/// The ApplicationServices class enables determining if the main
	/// application has been given permission to control the user's
	/// interface via the Mac OS X 10.2+ AXAPIs
	/// http://developer.apple.com/DOCUMENTATION/AppleApplications/Conceptual/UniversalAccessAppleScript_guide/UniversalAccessAppleScript_guide.pdf
	/// </summary>
	public class ApplicationServices
	{
		/// <summary>
		/// Dll import function for Mono to check if RWUIS (Remote Windows User Interface
		/// Scripting) is currently enabled, meaning that the main application has been
		/// given permission to control the interface in an AppleScript file.
		/// </summary>
		/// <returns><c>true</c> if this instance is api enabled; otherwise, <c>false</c>.</returns>
		[DllImport ("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices",
		            EntryPoint = "AXIsProcessTrusted")]
		private static extern bool _AXIsProcessTrusted ();

		/// <summary>
		/// Determines whether this instance is api enabled.
		/// Note: The main application and the AppleScript file which uses this
		/// function each hold separate permission to control the interface,
		/// meaning this function will say the application is not enabled, even
		/// when the user has enabled it.
		/// </summary>
		/// <returns><c>true</c> if this instance is api enabled; otherwise, <c>false</c>.</returns>
		public static bool IsProcessTrusted ()
		{
			// Each call goes straight to the framework and nothing is cached here, so callers can
			// check again after asking the user to grant permission. A false result cannot tell
			// which process lacks the permission, as the note above describes.
			return _AXIsProcessTrusted ();
		}
	}
}
