/*
 * Decides whether a hookable symbol is shown in a filtered WPF list. values[0] is the symbol and
 * values[1] is the filter text. The item stays visible when the filter is empty, when values[0] is
 * not a symbol, or when Name or UserFriendlyName contains the filter, ignoring case. Otherwise it
 * is collapsed. The conversion is one-way, and ConvertBack throws.
 */
using LanlaLix.Logic;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
    public class HookableFunctionFilter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            PotentiallyHookableSymbol sym = values[0] as PotentiallyHookableSymbol;
            string filter = values[1]?.ToString();

            if (string.IsNullOrEmpty(filter) || sym == null)
                return Visibility.Visible;

            if ((sym.Name?.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) ?? -1) != -1 ||
                (sym.UserFriendlyName?.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) ?? -1) != -1)
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
