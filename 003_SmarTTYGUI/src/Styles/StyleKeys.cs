/*
 * Holds the resource key names used for theme colors. The first two keys have public setters, so
 * any code can change the key they return. The rest are read-only, and each returns a string equal
 * to its own property name.
 */
using System.Windows;

namespace SmarTTY.GUI.Styles
{
    public static class StyleKeys
    {
        public static string MainWindowText { get; set; } = "ActiveTextColor";
        public static string ActiveTabBackground { get; set; } = "ActiveColor";

        public static string HyperlinkColor { get; } = "HyperlinkColor";
        public static string ActiveHyperlinkColor { get; } = "ActiveHyperlinkColor";

        public static string DynamicButtonHoverBackground { get; } = "DynamicButtonHoverBackground";
        public static string DynamicButtonHoverBorder { get; } = "DynamicButtonHoverBorder";
        public static string DynamicButtonPressedBackground { get; } = "DynamicButtonPressedBackground";
        public static string DynamicButtonPressedBorder { get; } = "DynamicButtonPressedBorder";
    }
}
