using System;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;

namespace VisualTTY
{
	/// <summary>
	/// The 16 colors a terminal shows for the ANSI color numbers: 0-7 the normal colors (black,
	/// red, green, yellow, blue, magenta, cyan, white) and 8-15 their bright variants. Kept in
	/// settings files as ARGB numbers.
	/// </summary>
	public class ConsolePalette
	{
		public const int ColorCount = 16;

		/// <summary>The colors as ARGB numbers, ColorCount of them.</summary>
		public int[] ARGB = new int[ColorCount];

		public ConsolePalette()
		{
		}

		public ConsolePalette(params Color[] colors)
		{
			if (colors.Length != ColorCount)
				throw new ArgumentException($"A console palette has {ColorCount} colors");
			ARGB = colors.Select(c => c.ToArgb()).ToArray();
		}

		[XmlIgnore]
		public Color this[int index]
		{
			get => index >= 0 && index < ARGB.Length ? Color.FromArgb(ARGB[index]) : Color.Empty;
			set => ARGB[index] = value.ToArgb();
		}

		public ConsolePalette Clone() => new ConsolePalette { ARGB = (int[])ARGB.Clone() };

		/// <summary>The colors of PuTTY's default settings.</summary>
		public static ConsolePalette PuTTY => new ConsolePalette(
			Color.FromArgb(0, 0, 0), Color.FromArgb(187, 0, 0), Color.FromArgb(0, 187, 0), Color.FromArgb(187, 187, 0),
			Color.FromArgb(0, 0, 187), Color.FromArgb(187, 0, 187), Color.FromArgb(0, 187, 187), Color.FromArgb(187, 187, 187),
			Color.FromArgb(85, 85, 85), Color.FromArgb(255, 85, 85), Color.FromArgb(85, 255, 85), Color.FromArgb(255, 255, 85),
			Color.FromArgb(85, 85, 255), Color.FromArgb(255, 85, 255), Color.FromArgb(85, 255, 255), Color.FromArgb(255, 255, 255));
	}
}
