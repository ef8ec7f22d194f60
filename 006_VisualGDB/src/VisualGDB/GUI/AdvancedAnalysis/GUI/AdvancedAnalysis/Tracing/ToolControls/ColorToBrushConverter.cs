/*
 * Converts a packed uint color to an opaque SolidColorBrush for bindings; converting back is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
    public class ColorToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Red comes from bits 16–23, green from 8–15 and blue from 0–7, and the top byte is
            // dropped, so 0x80FF8000 becomes opaque (255,128,0). Non-uint values give null.
            if (value is uint u)
                return new SolidColorBrush(Color.FromArgb(255, (byte)(u >> 16), (byte)(u >> 8), (byte)u));
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
