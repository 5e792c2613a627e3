/*
 * Holds string settings in a dictionary that is loaded once from a JSON file when the object is
 * built, then written back whole on each SetValue. Reads and writes lock the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Proxy.Mono.Utility.PrxConfig;

namespace Proxy.Mono.Mac
{
	/// <summary>
	/// The app's settings as one JSON file under the user's Library/Application Support/&lt;domain&gt;,
	/// written on every change.
	/// </summary>
	public class PrxConfigMacOnDisk : IPrxConfig
	{
		readonly string path;
		readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public PrxConfigMacOnDisk(string file, string domain)
		{
			// If HOME is unset, the empty prefix makes this a path relative to the current
			// directory.
			path = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "Library/Application Support", domain, file);
			if (File.Exists(path))
			{
				// An existing file replaces the empty dictionary. Its values must all be JSON
				// strings.
				values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
			}
		}

		public string GetValue(string key, string defaultValue)
		{
			lock (values)
			{
				string value;
				return values.TryGetValue(key, out value) ? value : defaultValue;
			}
		}

		public void SetValue(string key, string value)
		{
			lock (values)
			{
				values[key] = value;
				// Creates the domain folder under Application Support on the first write.
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, JsonSerializer.Serialize(values));
			}
		}
	}
}
