using System;
using System.Drawing;

/// <summary>
/// Colour conversions for painting: HSL (hue, saturation and lightness, each from 0 to 1, hue
/// going once round the colour wheel) to an RGB colour.
/// </summary>
internal static class ColorMath
{
	public static Color FromHSL(double hue, double saturation, double lightness)
	{
		hue = hue - Math.Floor(hue);
		saturation = Clamp(saturation);
		lightness = Clamp(lightness);
		if (saturation == 0)
		{
			int grey = ToByte(lightness);
			return Color.FromArgb(grey, grey, grey);
		}

		double q = lightness < 0.5 ? lightness * (1 + saturation) : lightness + saturation - lightness * saturation;
		double p = 2 * lightness - q;
		return Color.FromArgb(ToByte(HueToChannel(p, q, hue + 1.0 / 3)), ToByte(HueToChannel(p, q, hue)), ToByte(HueToChannel(p, q, hue - 1.0 / 3)));
	}

	static double HueToChannel(double p, double q, double t)
	{
		if (t < 0)
			t += 1;
		if (t > 1)
			t -= 1;
		if (t < 1.0 / 6)
			return p + (q - p) * 6 * t;
		if (t < 0.5)
			return q;
		if (t < 2.0 / 3)
			return p + (q - p) * (2.0 / 3 - t) * 6;
		return p;
	}

	static double Clamp(double value) => value < 0 ? 0 : value > 1 ? 1 : value;

	static int ToByte(double value) => (int)Math.Round(Clamp(value) * 255);
}
