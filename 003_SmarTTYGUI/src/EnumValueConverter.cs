/*
 * Turns an enum value into display text for a one-way binding. It prefers the Description
 * attribute on the matching enum member and falls back to ToString, which is also used for any
 * non-enum value.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Data;

namespace SmarTTY.GUI
{
    public class EnumValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            if(value.GetType().IsEnum)
            {
                try
                {
                    // A combined or undefined value names no field, so fi is null and the ToString
                    // text is used.
                    var fi = value.GetType().GetField(value.ToString());
                    if (fi != null)
                    {
                        var attributes = (fi.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute);
                        if (attributes != null)
                        {
                            return attributes.Description;
                        }
                    }
                }
                catch
                {

                }
            }
            
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
