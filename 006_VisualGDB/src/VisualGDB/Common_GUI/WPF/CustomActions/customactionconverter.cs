/*
 * Passes a bound value through only when its runtime type can be assigned to the target type, so a
 * mismatched value becomes null; null stays null, and ConvertBack returns values unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	public class CustomActionConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return null;

			var lhs = value.GetType();
			var rhs = targetType;

			return rhs.IsAssignableFrom(lhs) ? value : null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}
	}
}
