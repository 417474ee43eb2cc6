/*
 * Converts between the current time and whole seconds since the Unix epoch, held in an int.
 */
using System;

namespace Calvevel.Diagnostics
{
	class TimeStampHelper
	{
		public static int GetCurrentTimestamp()
		{
			TimeSpan elapsedTime = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			// The cast drops the fraction, so 90.7 seconds becomes 90.
			return (int)elapsedTime.TotalSeconds;
		}

		public static DateTime GetDateFromTimestamp(int seconds)
		{
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) + TimeSpan.FromSeconds(seconds);
		}
	}
}
