/*
 * Wraps the Carbon functions that switch the system's symbolic hot key mode.
 * PushSymbolicHotKeyMode sets a mode and returns a token, and passing that token to
 * PopSymbolicHotKeyMode restores the mode that was active before.
 */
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
        private static extern IntPtr _PushSymbolicHotKeyMode(HIHotKeyMode mode);

        [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "PopSymbolicHotKeyMode")]
        private static extern IntPtr _PopSymbolicHotKeyMode(IntPtr token);

        /// <summary>
        /// The members take the values 0, 1 and 2 in the order declared and are passed to Carbon as
        /// those numbers.
        /// </summary>
        public enum HIHotKeyMode
        {
            HIHotKeyModeAllEnabled,
            HIHotKeyModeAllDisabled,
            HIHotKeyModeAllDisabledExceptUniversalAccess,
        }

		public static IntPtr PushSymbolicHotKeyMode (HIHotKeyMode mode)
		{
			return _PushSymbolicHotKeyMode(mode);
		}


		public static void PopSymbolicHotKeyMode (IntPtr token)
		{
			_PopSymbolicHotKeyMode(token);
		}
	}
}
