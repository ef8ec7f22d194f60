/*
 * Applies a semicolon-separated chain of arithmetic steps from the converter parameter to a
 * numeric value, in order. For example, value 100 with parameter "-20;/2" gives 80 and then 40. If
 * the parameter is not a string, or any conversion or parse fails, the original value is returned
 * unchanged.
 */
namespace VisualGDB.Common_GUI.WPF
{
	using System;
	using System.Windows.Data;

	public class LengthDivider : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (parameter is string str)
				try
				{
					double v = System.Convert.ToDouble(value);
					foreach(var component in str.Split(';'))
					{
						// A component with no leading sign character, including an empty one, is
						// skipped.
						if(component.StartsWith("-"))
							v-= double.Parse(component.Substring(1));
						else if (component.StartsWith("+"))
							v += double.Parse(component.Substring(1));
						else if (component.StartsWith("*"))
							v *= double.Parse(component.Substring(1));
						else if (component.StartsWith("/"))
							v /= double.Parse(component.Substring(1));
					}
					return v;
				}
				catch
				{
				}
			return value;
		}

		public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new System.NotSupportedException();
		}
	}
}
