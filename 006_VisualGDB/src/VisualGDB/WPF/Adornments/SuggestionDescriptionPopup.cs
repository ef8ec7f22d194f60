using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VisualGDB.WPF.Adornments
{
	/// <summary>
	/// The description the editor shows beside a completion item: the item's declaration text, then,
	/// when the list gives both, a line with the lead text and the link text after it (as the list's
	/// own tooltip draws them); clicking the link runs the list's click handler.
	/// </summary>
	public class SuggestionDescriptionPopup : StackPanel
	{
		public SuggestionDescriptionPopup(string declaration, string summary, string details, EventHandler clickHandler)
		{
			Children.Add(new TextBlock { Text = declaration, TextWrapping = TextWrapping.Wrap });
			if (summary == null || string.IsNullOrEmpty(details))
				return;

			var linkLine = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
			linkLine.Inlines.Add(new Run(summary));
			var link = new Hyperlink(new Run(details));
			if (clickHandler != null)
				link.Click += (s, e) => clickHandler(this, EventArgs.Empty);
			linkLine.Inlines.Add(link);
			Children.Add(linkLine);
		}
	}
}
