/*
 * Parses a URL query into a dictionary whose keys ignore case, and reads entries with a default.
 */
using System;
using System.Collections.Generic;

namespace Proxy.Mono.Master.CommonMaster
{
	public static class Utils
	{
		/// <summary>
		/// "a=1&amp;b=x%20y" as a dictionary whose keys ignore case; values are URL-decoded.
		/// </summary>
		public static Dictionary<string, string> ConvertQueryToDictionary(string query)
		{
			var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// A null query gives an empty dictionary, and empty segments such as those in
			// "a=1&&b=2" are skipped.
			foreach (string pair in (query ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int equals = pair.IndexOf('=');
				string key = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
				// A pair without '=' maps to "", and a repeated key keeps its last value. '+'
				// turns into a space before unescaping, so "x+y" gives "x y" while "%2B" stays a
				// plus.
				dict[key] = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
			}
			return dict;
		}

		public static string ExtractFromDictionary(Dictionary<string, string> dict, string key, string defaultValue)
		{
			string value;
			return dict.TryGetValue(key, out value) ? value : defaultValue;
		}
	}
}
