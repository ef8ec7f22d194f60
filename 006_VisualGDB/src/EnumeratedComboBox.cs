/*
 * A combo box for an enumerated property that maps between the values it stores and the
 * suggestions it shows. The constructor fills the items from the suggestion list and selects the
 * default. It wires the change handler to text edits when free entry is allowed, or to selection
 * changes otherwise. Contains selects the item matching a loaded value, GetValue reads the stored
 * value back, and GetDisplayName puts the prefix in front of it.
 */
using System;
using System.Windows.Forms;
using BSPEngine;

public class EnumeratedComboBox : ComboBox, IPropertyView {

    protected readonly PropertyEntry.Enumerated enumeratedEntry;

    public PropertyEntry Entry {
        get {
            return enumeratedEntry;
        }
    }

    public EnumeratedComboBox(PropertyEntry.Enumerated entry, EventHandler changeHandler) {

        this.enumeratedEntry = entry;

        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        // Free entry needs the editable DropDown style, because DropDownList accepts only the
        // listed items.
        DropDownStyle = entry.AllowFreeEntry ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
        if(this.enumeratedEntry.SuggestionList != null) {
            foreach(PropertyEntry.Enumerated.Suggestion suggestion in
                    this.enumeratedEntry.SuggestionList) {
                Items.Add(suggestion);
            }

            // DefaultEntryIndex must be -1 or a valid item index, or the SelectedIndex setter
            // throws.
            SelectedIndex = this.enumeratedEntry.DefaultEntryIndex;
        }

        if(this.enumeratedEntry.AllowFreeEntry) {
            TextChanged += changeHandler;
        } else {
            SelectedValueChanged += changeHandler;
        }
    }

    /// <inheritdoc />
    public bool Contains(string value) {

        // A value starting with the prefix is matched without it; value must not be null, since
        // StartsWith is called on it.
        if(!string.IsNullOrEmpty(this.enumeratedEntry.GNUPrefix) && value.StartsWith(this.enumeratedEntry.GNUPrefix)) {
            value = value.Substring(this.enumeratedEntry.GNUPrefix.Length);
        }

        if(this.enumeratedEntry.SuggestionList != null) {
            int fallbackIndex = -1; // better compare against the user-friendly name if we can't find internal one

            for(int index = 0 ; index < Items.Count ; ++index) {
                PropertyEntry.Enumerated.Suggestion suggestion =
                    Items[index] as PropertyEntry.Enumerated.Suggestion;

                if(suggestion != null){
                    // A match on the internal value returns at once, while a match on the
                    // user-friendly name only records the latest such index as a fallback.
                    if(suggestion.InternalValue == value) {
                        SelectedIndex = index;
                        return true;
                    } else if(suggestion.UserFriendlyName == value) {
                        fallbackIndex = index;
                    }
                }
            }

            if(fallbackIndex != -1) {
                SelectedIndex = fallbackIndex;
                return true;
            }

            // Okay, check anyway with user-level strings
            for(int i = 0 ; i < this.enumeratedEntry.SuggestionList.Length ; ++i) {
                if(this.enumeratedEntry.SuggestionList[i].UserFriendlyName == value) {
                    SelectedIndex = i;
                    return true;
                }
            }

        }

        if(this.enumeratedEntry.AllowFreeEntry) {
            // An unmatched free-entry value becomes a new first item with only InternalValue set,
            // so GetValue returns it; each such call inserts one more item.
            var newSuggestion = new PropertyEntry.Enumerated.Suggestion { InternalValue = value };
            Items.Insert(0, newSuggestion);
            try{
                SelectedIndex = 0;
            } catch {}
            return true;
        }

        return false;
    }

    /// <inheritdoc />
    public bool IsValid() {
        // The selection is reset to the default entry and its text is copied into the edit field;
        // the method returns true in every case.
        SelectedIndex = enumeratedEntry.DefaultEntryIndex;
        PropertyEntry.Enumerated.Suggestion suggestion = SelectedItem as PropertyEntry.Enumerated.Suggestion;
        if(suggestion != null) {
            Text = suggestion.ToString();
        }
        return true;
    }

    /// <summary>
    /// Returns the value to be written to the PCP
    /// </summary>
    public string GetValue() {
        // The selected item's internal value wins, and Text is used when nothing is selected, for
        // example after typing in free-entry mode.
        PropertyEntry.Enumerated.Suggestion suggestion = SelectedItem as PropertyEntry.Enumerated.Suggestion;
        if(suggestion != null && suggestion.InternalValue != null) {
            return suggestion.InternalValue;
        } else {
            return Text;
        }
    }

    /// <inheritdoc />
    public string GetDisplayName() {
        // A null prefix adds nothing here, since C# string concatenation treats null as empty.
        return enumeratedEntry.GNUPrefix + GetValue();
    }
}
