/*
 * Sink that writes each log line through System.Diagnostics.Trace, stamped with the local time, a
 * fixed-width kind tag and the logger's path; the line number it is given is not written.
 */
using System;
using System.Diagnostics;

namespace Proxy.Mono.Utility.PrxLog
{
	/// <summary>
	/// Log sink that writes through System.Diagnostics.Trace to the console.
	/// </summary>
	public class SystemDiagnosticsLogger : IPrxLog
	{
		public SystemDiagnosticsLogger()
		{
			// The lock on the listener collection keeps two constructors running at once from both
			// adding one, so making several sinks adds a console listener at most once.
			lock (Trace.Listeners) {
				foreach (TraceListener listener in Trace.Listeners) {
					if (listener is ConsoleTraceListener) {
						return;
					}
				}
				Trace.Listeners.Add(new ConsoleTraceListener());
			}
		}

		static void Write(string kind, string path, string format, object[] args)
		{
			// Trace.WriteLine reaches every registered listener, not only the console one; a line
			// looks like "12:03:04.005 INFO  Net: text".
			Trace.WriteLine(string.Format("{0:HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, kind, path, string.Format(format, args)));
		}

		public void WriteError(string path, int line, string format, params object[] args) { Write("ERROR", path, format, args); }
		public void WriteDebug(string path, int line, string format, params object[] args) { Write("DEBUG", path, format, args); }
		public void WriteInfo(string path, int line, string format, params object[] args) { Write("INFO ", path, format, args); }
		public void WriteWarning(string path, int line, string format, params object[] args) { Write("WARN ", path, format, args); }

		public void WriteException(string path, int line, Exception e_)
		{
			Write("ERROR", path, "{0}", new object[] { e_ });
		}
	}
}
