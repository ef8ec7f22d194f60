/*
 * Turns bound Color values into SolidColorBrush objects for WPF bindings, reusing one cached brush
 * per distinct color; an unset Color takes the colors of the popup registered through
 * SetDefaultColors instead.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace VisualGDB.WPF.Adornments
{
	public class CachingColorToBrushConverter : IValueConverter
	{
		readonly Dictionary<Color, SolidColorBrush> _Cache = new Dictionary<Color, SolidColorBrush>();
		private CodeJumpPopup _Popup;

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is Color c)
			{
				// A default Color counts as unset. Parameter "f" picks the popup's Foreground and
				// anything else picks its Background. The result is null until SetDefaultColors
				// has run.
				if (c == new Color())
				{
					if (parameter?.ToString() == "f") return _Popup?.Foreground;
					return _Popup?.Background;
				}

				return _Cache.GetOrInsert(c, c2 => new SolidColorBrush(c2));
			}
			// Values that are not a Color give null.
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		public void SetDefaultColors(CodeJumpPopup codeJumpPopup)
		{
			_Popup = codeJumpPopup;
		}
	}
}
