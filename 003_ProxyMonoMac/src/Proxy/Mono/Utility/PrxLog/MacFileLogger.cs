using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility;

namespace Proxy.Mono.Utility.PrxLog 
{
	/// <summary>
	/// Mac file logger implementation using libprxlog
	/// </summary>
	public class MacFileLogger : IPrxLog {
		/// <summary>
		/// Shared by all instances: Setup configures one native log directory and base name for the
		/// process.
		/// </summary>
		static LogLevel log_level = LogLevel.None;
		static string log_dir = "";
		static string log_base_name = "";

		[DllImport("libprxlog", CharSet=CharSet.Ansi, EntryPoint="prxlog_setup")]
		static extern int prxlog_setup(string dir, string basename, int level);

		/// <summary>
		/// Setup logging to a file.
		/// Note: This method is static, so it is important to call it one time,
		/// then set up further logging by creating instances of the MacFileLogger class
		/// </summary>
		/// <param name="dir"></param>
		/// <param name="basename"></param>
		/// <param name="level"></param>
		public static void Setup(string dir, string basename, LogLevel level) 
		{
            // if already setup, don't do it again
            if (log_dir.EqualsNoCase(dir) && log_base_name.EqualsNoCase(basename) && log_level >= level) {
                return;
            }

			try
			{
				// A failure to create the directory is only reported to syslog; the native setup
				// still runs and decides whether to throw.
				Directory.CreateDirectory(dir);
			}
			catch (Exception e)
			{
				WriteErrorToSyslog("{0} :: MacFileLogger CreateDirectory({1}) failed: {2}", basename, dir, e.Message);
			}

			int rslt = prxlog_setup(dir, basename, (int)ConvertLogLevel(level));
			if (rslt != 0) {
				throw new Exception(string.Format("Failed to setup file logging. Error: {0}", rslt));
			}
			
			// Recorded only after native setup succeeds, so a failed setup is retried on the next
			// call.
			log_dir = dir;
			log_base_name = basename;
			log_level = level;
		}

		// utility function to convert to native log level
		private static prxlog_level_t ConvertLogLevel(LogLevel level)
		{
			switch(level)
			{
				case LogLevel.Info: return prxlog_level_t.PRXLOG_INFO;
				case LogLevel.Error: return prxlog_level_t.PRXLOG_ERROR;
				case LogLevel.Warning: return prxlog_level_t.PRXLOG_WARNING;
				case LogLevel.Debug: return prxlog_level_t.PRXLOG_DEBUG;
				case LogLevel.None: return prxlog_level_t.PRXLOG_OFF;
				// Unknown levels turn logging off rather than throwing.
				default: return prxlog_level_t.PRXLOG_OFF;
			}
		}

		[DllImport("libprxlog", EntryPoint="prxlog_shutdown")]
		static extern int prxlog_shutdown();

		/// <summary>
		/// Shutdown the logging system. 
		/// Calling this method is important in order to
		/// flush the buffered writes and close the files.
		/// </summary>
		public static void Shutdown() {
			prxlog_shutdown();
		}


		[DllImport("libprxlog", CharSet=CharSet.Ansi , EntryPoint="prxlog_open")]
		static extern int prxlog_open(string modulename, ref int id);
		
		[DllImport("libprxlog", CharSet=CharSet.Ansi, EntryPoint="prxlog_logline")]
		static extern int prxlog_logline(int id, int level, string line);

		int module_id = -1;

#pragma warning disable 1591
		/// <summary>
		/// Numeric values are passed straight to the native library, so their order and numbers
		/// must stay as they are.
		/// </summary>
		public enum prxlog_level_t : int
		{
			PRXLOG_DEBUG = 0,
			PRXLOG_INFO = 1,
			PRXLOG_WARNING = 2,
			PRXLOG_ERROR = 3,
			PRXLOG_CRITICAL = 4,
			PRXLOG_OFF = 5
		};
#pragma warning restore 1591

		/// <summary>
		/// Setup the MacFileLogger for a specific module, that 
		/// module will log to a file of the same name.
		/// </summary>
		/// <param name="modulename"></param>
		public MacFileLogger(string modulename) 
		{
			// The native library fills module_id; it stays -1 if the open fails, and the
			// constructor then throws.
			int rslt = prxlog_open(modulename, ref module_id);
			if (rslt != 0) {
				throw new Exception(string.Format("Failed to setup file logging for module: {0}. Error: {1}", modulename, rslt));
			}
		}

		/// <summary>
		/// Log error only when log level is set to Error or higher
		/// </summary>
		/// <param name="path"></param>
		/// <param name="line"></param>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public void WriteError(string path, int line, string format, params object[] args) {
			// The source line is padded to four characters, e.g. line 42 gives "[  42]". The path
			// argument is not written.
			WriteLog(prxlog_level_t.PRXLOG_ERROR, string.Format("[{0,4}]", line) + format, args);
		}

		/// <summary>
		/// Log debug information only when log level is set to Debug
		/// </summary>
		/// <param name="path"></param>
		/// <param name="line"></param>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public void WriteDebug(string path, int line, string format, params object[] args) {
			WriteLog(prxlog_level_t.PRXLOG_DEBUG, string.Format("[{0,4}]", line) + format, args);
		}

		/// <summary>
		/// Log information only when log level is set to Info or higher
		/// </summary>
		/// <param name="path"></param>
		/// <param name="line"></param>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public void WriteInfo(string path, int line, string format, params object[] args) {
			WriteLog(prxlog_level_t.PRXLOG_INFO, string.Format("[{0,4}]", line) + format, args);
		}

		/// <summary>
		/// Log warning only when log level is set to Warning or higher
		/// </summary>
		/// <param name="path"></param>
		/// <param name="line"></param>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public void WriteWarning(string path, int line, string format, params object[] args) {
			WriteLog(prxlog_level_t.PRXLOG_WARNING, string.Format("[{0,4}]", line) + format, args);
		}

	
		/// <summary>
		/// Log exception information
		/// </summary>
		/// <param name="path"></param>
		/// <param name="line"></param>
		/// <param name="e_"></param>
		public void WriteException(string path, int line, System.Exception e_) {
			WriteLog(prxlog_level_t.PRXLOG_ERROR, string.Format("[{0,4}]", line) + "Exception - Message: {0}, HResult: 0x{1:X}, StackTrace:\r{2}", 
						e_.Message, e_.HResult, e_.StackTrace ?? "");

			if (e_.InnerException != null) {
				// Only one level of inner exception is logged; deeper ones are dropped.
				WriteLog(prxlog_level_t.PRXLOG_ERROR, "Inner Exception - Message: {0}, HResult: 0x{1:X}, StackTrace:\r{2}", e_.InnerException?.Message ?? "Null inner exception", e_.InnerException?.HResult ?? -1, e_.InnerException?.StackTrace ?? "");
			}
		}

		void WriteLog(prxlog_level_t level, string format, params object[] args)
		{
			// The format string and its arguments must match, or string.Format throws before
			// anything reaches the native log.
			prxlog_logline(module_id, (int)level, string.Format(format, args));
		}

		/// <summary>
		/// Write error to syslog on Mac
		/// </summary>
		/// <param name="format_"></param>
		/// <param name="args_"></param>
		public static void WriteErrorToSyslog(string format_, params object[] args_)
		{
			try
			{
				// Starts the syslog command-line tool with -s -l error and does not wait for it.
				// Any failure is swallowed, because this is the fallback when file logging is not
				// working.
				ProcessStartInfo startInfo = new ProcessStartInfo("syslog");
				startInfo.ArgumentList.Add("-s");
				startInfo.ArgumentList.Add("-l");
				startInfo.ArgumentList.Add("error");
				startInfo.ArgumentList.Add(string.Format(format_, args_));
				Process.Start(startInfo);
			}
			catch(Exception)
			{
				// ignore
			}
		}
	}
}
