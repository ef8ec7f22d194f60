using System;
using System.Globalization;

namespace SmarTTY.GUI
{
	/// <summary>Formatting helpers of the terminal program.</summary>
	public static class Utils
	{
		static readonly string[] Prefixes = { "", "K", "M", "G", "T", "P" };

		/// <summary>
		/// A byte count for people: 1024-based, with one decimal below 10 ("512 ", "1.5 K", "23 M");
		/// appendBytes puts a "B" after the prefix.
		/// </summary>
		public static string FormatSize(long size, bool appendBytes)
		{
			string sign = size < 0 ? "-" : "";
			double value = Math.Abs((double)size);
			int prefix = 0;
			while (value >= 1024 && prefix < Prefixes.Length - 1)
			{
				value /= 1024;
				prefix++;
			}
			string number = prefix == 0 || value >= 10 ? Math.Round(value).ToString(CultureInfo.InvariantCulture) : value.ToString("0.#", CultureInfo.InvariantCulture);
			return sign + number + " " + Prefixes[prefix] + (appendBytes ? "B" : "");
		}

		/// <summary>The size as FormatSize gives it, without the "B" (callers add it).</summary>
		public static string ToMemorySizeString(this long size) => FormatSize(size, false);
	}
}
