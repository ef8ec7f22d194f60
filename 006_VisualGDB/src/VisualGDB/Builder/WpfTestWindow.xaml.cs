/*
 * A WPF window whose Controller exposes bindable sample data: a Text property, three EditableItems
 * with the last one empty, and a completion session offering Error, Warning and Info. Each setter
 * raises PropertyChanged with its property name so bound controls refresh. The completion session
 * always shows all three suggestions and picks one to highlight by searching each display text for
 * the whole text box content. Committing replaces the text with the chosen suggestion's raw value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dravidor;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.SmartTextEditors;
using VisualGDB.Utils;

namespace VisualGDB.Builder
{
	public partial class WpfTestWindow : Window
	{
		/// <summary>
		/// The property initializer runs before the constructor body, so Controller already exists
		/// when InitializeComponent loads the XAML.
		/// </summary>
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public WpfTestWindow()
		{
			InitializeComponent();
		}

		public class EditableItem : NotifyPropertyChangedImpl
		{
			private string _Text;
			public string Text
			{
				get { return _Text; }
				set
				{
					_Text = value;
					OnPropertyChanged("Text");
				}
			}
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private string _Text;
			public string Text
			{
				get { return _Text; }
				set
				{
					_Text = value;
					OnPropertyChanged("Text");
				}
			}

			public List<EditableItem> EditableItems { get; } = new List<EditableItem>() { new EditableItem() { Text = "item 1" }, new EditableItem() { Text = "item 2" }, new EditableItem() { Text = "" } };

			public enum CompletionIcon
			{
				Info,
				Warning,
				Error,
			}

			public class CompletionSession : NotifyPropertyChangedImpl, IBasicCompletionSession
			{
				public CompletionSession()
				{
					_Suggestions = new BasicCompletionSuggestion[]
					{
						new BasicCompletionSuggestion {DisplayText="Error", Icon=CompletionIcon.Error, RawValue="_ERROR_"},
						new BasicCompletionSuggestion {DisplayText="Warning", Icon=CompletionIcon.Warning, RawValue="_WARNING_"},
						new BasicCompletionSuggestion {DisplayText="Info", Icon=CompletionIcon.Info, RawValue="_INFO_"}
					};

					// EmptyText's setter stores into _ProgressText, so both names refer to the
					// same value.
					EmptyText = "Nothing here.";
				}

				private string _ProgressText;
				private BasicCompletionSuggestion[] _FilteredSuggestions;
				private BasicCompletionSuggestion[] _Suggestions;

				public string EmptyText
				{
					get { return _ProgressText; }
					set
					{
						_ProgressText = value;
						OnPropertyChanged("EmptyText");
					}
				}
				public BasicCompletionSuggestion[] FilteredSuggestions
				{
					get { return _FilteredSuggestions; }
					set
					{
						_FilteredSuggestions = value;
						OnPropertyChanged("FilteredSuggestions");
					}
				}


				public void Cancel()
				{
				}

				/// <summary>
				/// The list is never narrowed; the method only picks an index from the full text,
				/// ignoring cursorPosition and textChanges. A match at position 0 wins as a solid
				/// match, otherwise a match inside the text is used, and among several matches the
				/// last in array order wins. Examples: "in" begins "Info", giving Index 2 solid;
				/// "rr" appears inside "Error", giving Index 0, not solid; empty text gives -1.
				/// </summary>
				public SuggestionFilteringResult UpdateItems(string entireTextBoxText, int cursorPosition, TextChangeCollection textChanges)
				{
					FilteredSuggestions = _Suggestions;

					int? bestResult = null, tmpResult = null;

					if (!string.IsNullOrEmpty(entireTextBoxText))
					{
						for (int i = 0; i < _Suggestions.Length; i++)
						{
							var pos = _Suggestions[i].DisplayText.IndexOf(entireTextBoxText, StringComparison.InvariantCultureIgnoreCase);
							if (pos == 0)
								bestResult = i;
							else if (pos > 0)
								tmpResult = i;
						}
					}

					if (bestResult.HasValue)
						return new SuggestionFilteringResult { Index = bestResult.Value, IsSolidMatch = true };
					else
						return new SuggestionFilteringResult { Index = tmpResult ?? -1 };

				}

				/// <summary>
				/// A null RawValue leaves the text untouched. cursorPosition is never changed, so
				/// the cursor keeps its old offset even when the text length changes.
				/// </summary>
				public void Commit(ref string text, ref int cursorPosition, BasicCompletionSuggestion selectedResult, char commitChar)
				{
					if (selectedResult.RawValue != null)
						text = selectedResult.RawValue;
				}
			}
		}
	}
}
