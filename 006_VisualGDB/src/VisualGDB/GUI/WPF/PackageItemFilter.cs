/*
 * Multi-binding converter that turns a package item and a filter string into a Visibility.
 */
using System;
using System.Windows.Data;

namespace VisualGDB.GUI.WPF
{
	public class PackageItemFilter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var item = values[0] as GalleRio.IPackageItem;
			// values[0] is the item and values[1] the filter. An empty filter, or a value that is
			// not a package item, stays visible.
			var filter = values[1].ToString();

            if (String.IsNullOrEmpty(filter) || item == null)
				return System.Windows.Visibility.Visible;

			// A package with its own MatchesFilter decides on its own. Only when that is absent or
			// returns null does the case-insensitive search over Details, Title and Version run.
			var result = (item as GalleRio.ICustomFilterablePackage)?.MatchesFilter(filter);
			if (result != null)
				return result == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

			if (item.Details.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
				(item.Title ?? "").IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
				item.Version.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) >= 0)
				return System.Windows.Visibility.Visible;

			return System.Windows.Visibility.Collapsed;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

}
