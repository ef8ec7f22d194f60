/*
 * Supplies every value of the bound value's enum type, for example as a list's items, and an empty
 * string array for null or non-enum input.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace SmarTTY.GUI
{
    public class EnumValueFetcher : IValueConverter
    {
        /// <summary>
        /// Caches one Enum.GetValues array per enum type for the life of this converter, so
        /// repeated conversions return the same array instance.
        /// </summary>
        private Dictionary<Type, Array> _ValueDict = new Dictionary<Type, Array>();
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value == null)
            {
                return new string[] { };
            }
            var type = value.GetType();
            if (!type.IsEnum)
            {
                return new string[] { };
            }
            if(_ValueDict.TryGetValue(type, out var array))
            {
                return array;
            }
            return _ValueDict[type] = Enum.GetValues(type);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
