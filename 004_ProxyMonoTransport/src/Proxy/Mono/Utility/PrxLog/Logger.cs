using System;

namespace Proxy.Mono.Utility.PrxLog
{
	/// <summary>
	/// A named logger; filters each line by LogManager.LogLevel and LogManager.DebugFlags and
	/// hands it to LogManager.PrxLog.
	/// </summary>
	public class Logger
	{
		readonly string name;

		public Logger(string name)
		{
			this.name = name;
		}

		public static bool IsEnabled(LogLevel level, ulong mask)
		{
			if (LogManager.PrxLog == null || level == LogLevel.None || level > LogManager.LogLevel) {
				return false;
			}
			return level < LogLevel.Debug || mask == 0 || (mask & LogManager.DebugFlags) != 0;
		}

		internal void Write(LogLevel level, ulong mask, string prefix, string format, object[] args)
		{
			if (!IsEnabled(level, mask)) {
				return;
			}
			string text = format ?? "";
			if (args != null && args.Length > 0) {
				try {
					text = string.Format(format, args);
				} catch (FormatException) {
					text = format + " " + string.Join(", ", args);
				}
			}
			text = prefix + text;
			IPrxLog log = LogManager.PrxLog;
			switch (level) {
			case LogLevel.Error: log.WriteError(name, 0, "{0}", text); break;
			case LogLevel.Warning: log.WriteWarning(name, 0, "{0}", text); break;
			case LogLevel.Info: log.WriteInfo(name, 0, "{0}", text); break;
			default: log.WriteDebug(name, 0, "{0}", text); break;
			}
		}

		internal void Write(LogLevel level, string prefix, Exception e)
		{
			if (IsEnabled(level, 0) && e != null) {
				if (prefix.Length > 0) {
					Write(level, 0, prefix, "exception:", null);
				}
				LogManager.PrxLog.WriteException(name, 0, e);
			}
		}

		public void WriteError(ulong mask, string format, params object[] args) { Write(LogLevel.Error, mask, "", format, args); }
		public void WriteWarning(ulong mask, string format, params object[] args) { Write(LogLevel.Warning, mask, "", format, args); }
		public void WriteInfo(ulong mask, string format, params object[] args) { Write(LogLevel.Info, mask, "", format, args); }
		public void WriteDebug(ulong mask, string format, params object[] args) { Write(LogLevel.Debug, mask, "", format, args); }

		public void WriteError(string format, params object[] args) { Write(LogLevel.Error, 0, "", format, args); }
		public void WriteWarning(string format, params object[] args) { Write(LogLevel.Warning, 0, "", format, args); }
		public void WriteInfo(string format, params object[] args) { Write(LogLevel.Info, 0, "", format, args); }
		public void WriteDebug(string format, params object[] args) { Write(LogLevel.Debug, 0, "", format, args); }

		public void WriteException(Exception e) { Write(LogLevel.Error, "", e); }
		public void WriteException(LogLevel level, Exception e) { Write(level, "", e); }
	}

	/// <summary>
	/// Writes through a shared Logger, each line tagged with the owner's type and instance.
	/// </summary>
	public class InstanceLogger
	{
		readonly Logger logger;
		readonly string prefix;

		public InstanceLogger(Logger logger, object owner)
		{
			this.logger = logger;
			this.prefix = string.Format("{0}#{1:x8}: ", owner.GetType().Name, owner.GetHashCode());
		}

		public void WriteError(ulong mask, string format, params object[] args) { logger.Write(LogLevel.Error, mask, prefix, format, args); }
		public void WriteWarning(ulong mask, string format, params object[] args) { logger.Write(LogLevel.Warning, mask, prefix, format, args); }
		public void WriteInfo(ulong mask, string format, params object[] args) { logger.Write(LogLevel.Info, mask, prefix, format, args); }
		public void WriteDebug(ulong mask, string format, params object[] args) { logger.Write(LogLevel.Debug, mask, prefix, format, args); }

		/// <summary>
		/// The level given is the line's own level, for both forms.
		/// </summary>
		public void WriteInfo(LogLevel level, string format, params object[] args) { logger.Write(level, 0, prefix, format, args); }
		public void WriteError(LogLevel level, string format, params object[] args) { logger.Write(level, 0, prefix, format, args); }

		public void WriteError(string format, params object[] args) { logger.Write(LogLevel.Error, 0, prefix, format, args); }
		public void WriteDebug(string format, params object[] args) { logger.Write(LogLevel.Debug, 0, prefix, format, args); }

		public void WriteException(ulong mask, Exception e) { logger.Write(LogLevel.Error, prefix, e); }
		public void WriteException(LogLevel level, Exception e) { logger.Write(level, prefix, e); }
	}
}
