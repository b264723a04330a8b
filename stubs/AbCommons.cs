/*
 * Stand-in for the maker's common helpers (AbCommons): the clock.
 */
using System;

namespace AbCommons.Helpers
{
	public static class DateTimeProvider
	{
		public static DateTime UtcNow => DateTime.UtcNow;
	}
}
