/*
 * Case-insensitive ordinal helpers for strings: an equality test, a replace, and an equality
 * comparer for hashed collections.
 */
using System;
using System.Collections.Generic;

namespace Proxy.Mono.Utility
{
	public static class StringExtensions
	{
		public static bool EqualsNoCase(this string s, string other)
		{
			return string.Equals(s, other, StringComparison.OrdinalIgnoreCase);
		}

		public static string ReplaceNoCase(this string s, string oldValue, string newValue)
		{
			return s.Replace(oldValue, newValue, StringComparison.OrdinalIgnoreCase);
		}
	}

	public class NoCaseComparer : IEqualityComparer<string>
	{
		public bool Equals(string x, string y)
		{
			return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
		}

		public int GetHashCode(string s)
		{
			// Hashes by the same ordinal ignore-case rule as Equals, so keys that compare equal
			// land in the same bucket.
			return StringComparer.OrdinalIgnoreCase.GetHashCode(s);
		}
	}
}
