using System;
using System.Windows.Media;

/// <summary>
/// Colors of tracepoint markers by the age of their last event: a tracepoint hit just now is drawn
/// in full color, one hit a while ago fades towards gray, and one never hit is gray.
/// </summary>
public static class AgeColorCalculator
{
	static readonly Color RecentColor = Color.FromRgb(0xE0, 0x40, 0x20);
	static readonly Color MutedColor = Color.FromRgb(0xA0, 0xA0, 0xA0);

	/// <summary>
	/// The marker color for an event at <paramref name="lastEventTime"/>: it fades linearly from
	/// the full color to gray over <paramref name="timeframeSeconds"/> seconds (one second when no
	/// timeframe is set). DateTime.MinValue stands for "never hit".
	/// </summary>
	public static Color MuteColor(DateTime lastEventTime, double timeframeSeconds)
	{
		if (lastEventTime == DateTime.MinValue)
			return MutedColor;
		if (timeframeSeconds <= 0)
			timeframeSeconds = 1;

		double age = (DateTime.Now - lastEventTime).TotalSeconds;
		double weight = Math.Max(0, Math.Min(1, age / timeframeSeconds));
		return Color.FromRgb(Mix(RecentColor.R, MutedColor.R, weight), Mix(RecentColor.G, MutedColor.G, weight), Mix(RecentColor.B, MutedColor.B, weight));
	}

	static byte Mix(byte from, byte to, double weight) => (byte)Math.Round(from + (to - from) * weight);
}
