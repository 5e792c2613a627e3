using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Mac.DebugLogSettings
{
	/// <summary>
	/// Reads the log level and debug flags from a property list under the user's
	/// Library/Preferences, e.g. &lt;key&gt;LogLevel&lt;/key&gt;&lt;string&gt;Debug&lt;/string&gt; and
	/// &lt;key&gt;DebugFlags&lt;/key&gt;&lt;integer&gt;2097152&lt;/integer&gt;. Without the file the defaults stay.
	/// </summary>
	public class DebugLogSettings
	{
		public const ulong VERBOSE_MOUSEMOVE_DEBUG = 0x10000000;
		public const ulong VERBOSE_KEYPRESS_DEBUG = 0x20000000;

		readonly string plistPath;

		public DebugLogSettings(string plistPath)
		{
			this.plistPath = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "Library/Preferences", plistPath);
		}

		public void LoadLogSettings()
		{
			if (!File.Exists(plistPath))
			{
				return;
			}
			var dict = XDocument.Load(plistPath).Descendants("dict").First().Elements().ToList();
			for (int i = 0; i + 1 < dict.Count; i += 2)
			{
				if (dict[i].Value == "LogLevel")
				{
					LogManager.LogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), dict[i + 1].Value, true);
				}
				else if (dict[i].Value == "DebugFlags")
				{
					LogManager.DebugFlags = ulong.Parse(dict[i + 1].Value);
				}
			}
		}
	}
}
