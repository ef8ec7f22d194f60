using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Lets an element stand for one value of an enum (or bool) property: the result is true
	/// (or Visible, for a Visibility target) when the bound value's name equals the converter
	/// parameter. Checking a radio button bound through it writes that value back; unchecking
	/// writes nothing, so the button checked next decides the value.
	/// </summary>
	public class EnumMatchConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool match = value != null && parameter != null && string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);
			if (targetType == typeof(Visibility))
				return match ? Visibility.Visible : Visibility.Collapsed;
			return match;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is bool isChecked && isChecked && parameter != null)
			{
				var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
				if (type.IsEnum)
					return Enum.Parse(type, parameter.ToString(), true);
				if (type == typeof(bool))
					return bool.Parse(parameter.ToString());
			}
			return Binding.DoNothing;
		}
	}
}
