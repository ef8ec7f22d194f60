/*
 * Gives an item one template when its container sits inside a combo box item, as in an open
 * drop-down list, and NormalTemplate anywhere else.
 */
namespace VisualGDB.Common_GUI.WPF
{
    public class COMPortTemplateSelector : System.Windows.Controls.DataTemplateSelector
    {
        public System.Windows.DataTemplate NormalTemplate { get; set; }
        public System.Windows.DataTemplate DropDownTemplate { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            bool InsideCombo = false;
            // Walks up the visual tree until GetParent returns null at the root, stopping at the
            // first ComboBoxItem ancestor.
            for (System.Windows.DependencyObject p = container; p != null; p = System.Windows.Media.VisualTreeHelper.GetParent(p))
            {
                if (p is System.Windows.Controls.ComboBoxItem)
                {
                    InsideCombo = true;
                    break;
                }
            }

            if (!InsideCombo)
                return NormalTemplate;

            return DropDownTemplate;
        }
    }
}
