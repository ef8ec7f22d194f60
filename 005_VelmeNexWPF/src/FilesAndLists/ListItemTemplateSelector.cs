/*
 * Picks the DataTemplate for an ExpandableListEditor list item from its runtime type, returning
 * one of the templates set through the properties below. Custom items take their template from the
 * nearest ExpandableListEditor ancestor of the container instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelmeNex.WPF.FilesAndLists
{
    public class ListItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate String { get; set; }
        public DataTemplate KeyValue { get; set; }
        public DataTemplate File { get; set; }
        public DataTemplate Folder { get; set; }
        public DataTemplate FolderWithRelFlag { get; set; }
        public DataTemplate StringWithFlag { get; set; }
        public DataTemplate StringWithOptionalMinus { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The is checks also match derived types, so the first matching test decides; the
            // CustomItemBase test comes before StringWithOptionalMinus and wins for any type
            // matching both.
            if (item is ExpandableListEditor.ListContext.Item.PlainString)
                return String;
            else if (item is ExpandableListEditor.ListContext.Item.KeyValue)
                return KeyValue;
            else if (item is ExpandableListEditor.ListContext.Item.File)
                return File;
            else if (item is ExpandableListEditor.ListContext.Item.Folder)
                return Folder;
            else if (item is ExpandableListEditor.ListContext.Item.FolderWithRelFlag)
                return FolderWithRelFlag;
            else if (item is ExpandableListEditor.ListContext.Item.StringWithFlag)
                return StringWithFlag;
            {
                if (item is ExpandableListEditor.ListContext.Item.CustomItemBase)
                {
                    // Walks up the visual tree from the container and uses the first
                    // ExpandableListEditor found.
                    for (var o = container; o != null; o = VisualTreeHelper.GetParent(o))
                    {
                        if (o is ExpandableListEditor node)
                        {
                            return node.CustomItemTemplate;
                        }
                    }

                    // A custom item with no editor ancestor gets no template.
                    return null;
                }
            }

            if (item is ExpandableListEditor.ListContext.Item.StringWithOptionalMinus)
                return StringWithOptionalMinus;

            // Any other item falls back to the base selector.
            return base.SelectTemplate(item, container);
        }
    }
}
