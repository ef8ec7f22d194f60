using System;
using System.Globalization;

/// <summary>
/// Time stamps shown in lists of changes and events.
/// </summary>
public static class TimeFormatter
{
	/// <summary>
	/// The time of day down to the millisecond (e.g. "14:03:27.125"), so two entries made a moment
	/// apart still read differently; a stamp from another day also gets its date.
	/// </summary>
	public static string ToAlwaysUniqueShortForm(DateTime time)
	{
		string text = time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
		if (time.Date != DateTime.Now.Date)
			text = time.ToString("yyyy-MM-dd ", CultureInfo.InvariantCulture) + text;
		return text;
	}
}
