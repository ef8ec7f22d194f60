/*
 * Holds two WPF value converters. HexNumberConverter displays an integer as zero-padded hex, or as
 * a count of K when it is a multiple of 1024. It parses text back, accepting an optional 0x prefix
 * and a K or M suffix. StringToVisibilityConverter compares the value's string with the parameter,
 * or with a |-separated list, to choose Visible or else Hidden/Collapsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace VisualGDB.WPF.Styles
{
	class HexNumberConverter : IValueConverter
	{
		public bool UseDecimalForRoundValues { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// ChangeType throws for values that cannot become a ulong, such as negative numbers.
			ulong val = (ulong)System.Convert.ChangeType(value, typeof(ulong));
			if (val == 0)
				return "0";
			// Example: 4096 & 0x3FF is 0, giving "4K". 4097 is not a multiple, so it falls through
			// to "0x00001001", padded to at least eight digits.
			if(UseDecimalForRoundValues && (val & 0x3FF) == 0)
				return string.Format("{0}K", val >> 10);

			return string.Format("0x{0:x8}", val);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string str = (value == null ? null : value.ToString()) ?? "";
			ulong val = 0;
			ulong multiplier = 1;

			// Example: "0x10K" sets the multiplier to 1024, trims to "0x10", parses 16 and returns
			// 16384. "2M" returns 2097152.
			if (str.EndsWith("K", StringComparison.InvariantCultureIgnoreCase))
				multiplier = 1024;
			else if (str.EndsWith("M", StringComparison.InvariantCultureIgnoreCase))
				multiplier = 1024 * 1024;

			str = str.TrimEnd('K', 'M', 'k', 'm');
				
			if (str.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
			{
				// A bare "0x" or an empty string leaves val at 0.
				if (str.Length > 2)
					val = ulong.Parse(str.Substring(2), System.Globalization.NumberStyles.HexNumber);
			}
			else if (str.Length > 0)
				val = ulong.Parse(str);

			return System.Convert.ChangeType(val * multiplier, targetType);
		}
	}

	public class StringToVisibilityConverter : IValueConverter
	{
		public StringToVisibilityConverterMode Mode { get; set; }
		public bool OtherwiseHidden { get; set; }
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool shouldBeVisible;
			// Bars wrap both sides so only whole entries match. With parameter "A|B", value "B" is
			// found in "|A|B|", but "AB" would not be.
			if (Mode == StringToVisibilityConverterMode.List && parameter is string)
				shouldBeVisible = ("|" + ((string)parameter) + "|").Contains("|" + (value == null ? null : value.ToString()) + "|");
			else
				shouldBeVisible = (value == null ? null : value.ToString()) == (parameter == null ? null : parameter.ToString());
			
			// Modes are exclusive, so inversion applies only to the plain equality test.
			if(Mode == StringToVisibilityConverterMode.Inverted)
				shouldBeVisible = !shouldBeVisible;

			if (shouldBeVisible)
				return Visibility.Visible;

			// Hidden keeps the element's layout space; Collapsed removes it.
			return OtherwiseHidden ? Visibility.Hidden : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
