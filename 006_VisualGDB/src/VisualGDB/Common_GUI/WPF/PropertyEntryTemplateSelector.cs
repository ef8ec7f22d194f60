/*
 * Picks the WPF data template for each property row from the runtime type of the wrapped property
 * entry. String, boolean and integral entries each get their own template. Enumerated entries get
 * an editable combo when free entry is allowed, otherwise a list box if their suggestions fit in
 * the configured width, else a fixed combo. Anything else falls back to the base selector.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using static VisualGDB.Common_GUI.WPF.PropertyListEditor.Controller;

namespace VisualGDB.Common_GUI.WPF
{
    public class PropertyEntryTemplateSelector : DataTemplateSelector
    {
        public DataTemplate Text { get; set; }
        public DataTemplate Boolean { get; set; }
        public DataTemplate Integral { get; set; }
        public DataTemplate EnumeratedComboWithEdit { get; set; }
        public DataTemplate EnumeratedComboWithNoEdit { get; set; }
        public DataTemplate EnumeratedListBox { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // A null item or one that is not a PropertyWrapper leaves pw null, so every check
            // fails and the base selector is used.
            var pw = item as PropertyWrapper;
            if (pw?.Property is BSPEngine.PropertyEntry.String)
                return Text;
            if (pw?.Property is BSPEngine.PropertyEntry.Boolean)
                return Boolean;
            if (pw?.Property is BSPEngine.PropertyEntry.Integral)
                return Integral;
            if (pw?.Property is BSPEngine.PropertyEntry.Enumerated en)
            {
                // Free entry is checked first, so an editable enumeration never becomes a list
                // box, however few suggestions it has.
                if (en.AllowFreeEntry)
                    return EnumeratedComboWithEdit;
                if (CanShowAsListBox(en))
                    return EnumeratedListBox;
                return EnumeratedComboWithNoEdit;
            }
            return base.SelectTemplate(item, container);
        }

        private static bool CanShowAsListBox(BSPEngine.PropertyEntry.Enumerated e)
        {
            // Without a suggestion list the fixed combo is chosen.
            if (e?.SuggestionList == null)
                return false;
            int totalDisplayWidth = 0;
            foreach (var suggestion in e.SuggestionList)
                totalDisplayWidth += (suggestion.ToString() ?? "").Length + 4;
            return totalDisplayWidth < HostHelpers.AppServices.AppSettings.Common.GUI.HorizontalListBoxThreshold;
        }
    }
}
