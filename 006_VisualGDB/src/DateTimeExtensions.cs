/*
 * Reports whether msec milliseconds of local clock time have passed since d.
 */
using System;

public static class DateTimeExtensions
{
	public static bool HasElapsed(this DateTime d, double msec)
	{
		return (DateTime.Now - d).TotalMilliseconds >= msec;
	}
}
