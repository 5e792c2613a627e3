using System;

namespace Proxy.Mono.Utility.PrxLog
{
	/// <summary>
	/// Severity of a log line; a line is written when its level is at or below LogManager.LogLevel.
	/// </summary>
	public enum LogLevel
	{
		None = 0,
		Error = 1,
		Warning = 2,
		Info = 3,
		Debug = 4,
		Verbose = 5
	}

	/// <summary>
	/// A log sink. The path and line name the place that wrote the line.
	/// </summary>
	public interface IPrxLog
	{
		void WriteError(string path, int line, string format, params object[] args);
		void WriteDebug(string path, int line, string format, params object[] args);
		void WriteInfo(string path, int line, string format, params object[] args);
		void WriteWarning(string path, int line, string format, params object[] args);
		void WriteException(string path, int line, Exception e_);
	}

	/// <summary>
	/// Process-wide log settings: the highest level written, the debug channels switched on, and
	/// the sink every Logger writes to (none until one is set).
	/// </summary>
	public static class LogManager
	{
		public static LogLevel LogLevel { get; set; } = LogLevel.Info;

		/// <summary>
		/// Info, debug and verbose lines that name a channel mask are written only when the mask
		/// shares a bit with these flags; errors and warnings always are.
		/// </summary>
		public static ulong DebugFlags { get; set; }

		public static IPrxLog PrxLog { get; set; }
	}

	/// <summary>
	/// Channel masks of the transport's log lines.
	/// </summary>
	public static class LogContexts
	{
		public const ulong PrxNetProtocol = 0x1;
		public const ulong SessionCert = 0x2;
		public const ulong PrxOptionsProc = 0x4;
		public const ulong ClientApplication = 0x8;
		public const ulong ClientApplicationCert = 0x10;
		public const ulong PRX_TRC_ASF = 0x20;
	}
}
