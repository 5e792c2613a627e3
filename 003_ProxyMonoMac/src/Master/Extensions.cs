/*
 * Converts DateTime to NSDate, treating an unspecified Kind as UTC before converting.
 */
using System;
using Foundation;

namespace Proxy.Mono.Mac.Master
{
	public static class Extensions
	{
		public static NSDate DateTimeToNSDate (this DateTime date)
		{
			if (date.Kind == DateTimeKind.Unspecified)
				date = DateTime.SpecifyKind (date, DateTimeKind.Utc);

			return (NSDate)date;
		}
	}
}
