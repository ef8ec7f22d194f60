/*
 * Picks a tooltip template from an item's runtime type. A PathInfo gets FullPathInfo, an
 * OptionInfo gets OptionInfo and a FileOrDirectoryInfo gets FileInfo, checked in that order. Any
 * other item falls back to the base selector's choice.
 */
using System.Windows;
using System.Windows.Controls;
using static VisualTTY.VirtualTerminalPopupSummary;

namespace SmarTTY.GUI
{
    public class TooltipTemplateSelector : DataTemplateSelector
    {
        public DataTemplate FullPathInfo { get; set; }
        public DataTemplate OptionInfo { get; set; }
        public DataTemplate FileInfo { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is PathInfo)
                return FullPathInfo;
            if (item is VisualTTY.VirtualTerminalPopupSummary.OptionInfo)
                return OptionInfo;
            if (item is FileOrDirectoryInfo)
                return FileInfo;

            return base.SelectTemplate(item, container);
        }
    }
}
