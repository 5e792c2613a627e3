using System;
using System.Runtime;
using System.Runtime.InteropServices;
using Foundation;
using AppKit;

namespace Proxy.Mono.Mac.Master
{
    public class Carbon
    {
        [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "PushSymbolicHotKeyMode")]
        private static extern IntPtr _PushSymbolicHotKeyMode(HIHotKeyMode p0);

        [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "PopSymbolicHotKeyMode")]
        private static extern IntPtr _PopSymbolicHotKeyMode(IntPtr p0);

        public enum HIHotKeyMode
        {
            HIHotKeyModeAllEnabled,
            HIHotKeyModeAllDisabled,
            HIHotKeyModeAllDisabledExceptUniversalAccess,
        }

		public static IntPtr PushSymbolicHotKeyMode (HIHotKeyMode p0)
		{
			return _PushSymbolicHotKeyMode(p0);
		}


		public static void PopSymbolicHotKeyMode (IntPtr p0)
		{
			_PopSymbolicHotKeyMode(p0);
		}
	}
}
