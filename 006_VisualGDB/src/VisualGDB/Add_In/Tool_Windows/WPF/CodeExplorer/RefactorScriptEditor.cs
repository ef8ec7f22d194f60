/*
 * Provides a script text editor with lexer-based coloring, bracket auto-pairing, '>' line prefixes
 * and a completion popup, plus a data template selector for bool and string argument values and a
 * presenter that shows details of a language symbol. In the editor, Retokenize or AttachColorInfo
 * fills a per-line token array, and GetLineColoringInfo reads that array when lines are drawn.
 * Typing '.' or '$' raises GetCompletionSuggestions, and the returned list opens a
 * SimpleCompletionSession in the assigned popup. Later line edits refilter that session. Caret
 * moves or Escape close it, and Tab, or Enter and '.' on a solid match, commit the popup's
 * selected index. SymbolDetailConverter wraps an entity item in a SymbolDetailPresenter, whose
 * controller rebuilds a SymbolInfo whenever Item changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MeldeTia.Tools;
using MeldeTia;
using GalleRio.CppEngine;
using static TextBuffer;
using VelmeNex.WPF.Basics;
using Brush = System.Drawing.Brush;
using Keys = System.Windows.Forms.Keys;
using se = VelmeNex.WPF.SmartTextEditors;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// Chooses a template from the runtime type of the item: the nested Bool and String value types
	/// get the matching property, and any other item falls back to the base selector.
	/// </summary>
	public class ArgumentTemplateSelector : DataTemplateSelector
	{
		public DataTemplate Bool {get;set;}
		public DataTemplate String { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item is RefactorScriptWindow.ControllerImpl.EditableArgumentValue.Bool)
				return Bool;
			else if (item is RefactorScriptWindow.ControllerImpl.EditableArgumentValue.String)
				return String;
			else
				return base.SelectTemplate(item, container);
		}
	}


	public class RefactorScriptEditor : ConsoleTextOperations
	{
		/// <summary>
		/// Created by ApplyVisualSettings; until that runs they are null, and keywords, strings and
		/// comments are drawn without a specific foreground.
		/// </summary>
		Brush _KeywordBrush, _StringBrush, _CommentBrush;
		/// <summary>
		/// Token spans indexed by line number; a null array means no line is colored.
		/// </summary>
		DiagnosticEventArgs[] _Tokens;

		/// <summary>
		/// Non-null only while a completion session is open; IsCompletionActive reports exactly
		/// this.
		/// </summary>
		SimpleCompletionSession _ActiveSession;

		se.BasicCompletionPopup _CompletionPopup;
		public RefactorScriptEditor()
		{
			MarginsHidden = true;
		}

		/// <summary>
		/// Converts the stored spans of one line into coloring spans, or returns null when there is
		/// no token array or the line's entry has no spans.
		/// </summary>
		protected override ColoringSpan[] GetLineColoringInfo(int line)
		{
			var tokens = _Tokens?.TryGet(line);
			if (tokens?.Spans == null)
				return null;

			return tokens.Spans.ArraySelect(t => new ColoringSpan
			{
				Start = t.Start,
				End = t.End,
				ForegroundBrush = GetTextBrush(t.Kind),
				BackgroundBrush = GetBackBrush(t.Kind),
			});
		}

		/// <summary>
		/// Only matching braces get a background (yellow); every other kind keeps the normal
		/// background.
		/// </summary>
		private Brush GetBackBrush(BuildStage2 type)
		{
			if (type == BuildStage2.MatchingBraces)
				return System.Drawing.Brushes.Yellow;
			else
				return null;
		}

		private Brush GetTextBrush(BuildStage2 type)
		{
			switch (type)
			{
				case BuildStage2.Keyword: return _KeywordBrush;
				case BuildStage2.PreprocessorString: case BuildStage2.QuotedString: case BuildStage2.MatchingBraces: return _StringBrush;
				case BuildStage2.Comment: return _CommentBrush;
			}
			return null;
		}

		public void ApplyVisualSettings(CodeVisualSettings settings)
		{
			Font = settings.CommandWindowFont;
			ForeColor = settings.ComboBoxText;
			BackColor = settings.ComboBoxBackground;
			_KeywordBrush = new SolidBrush(settings.Keyword);
			_StringBrush = new SolidBrush(settings.String);
			_CommentBrush = new SolidBrush(settings.Comment);
		}

		/// <summary>
		/// Replaces the whole token array with spans computed elsewhere and repaints; entries are
		/// read by line index.
		/// </summary>
		internal void AttachColorInfo(DiagnosticEventArgs[] tokens)
		{
			_Tokens = tokens;
			Redraw();
		}

		/// <summary>
		/// Unless Shift is held, the prefix carried to a new line is the leading run of spaces,
		/// tabs and '&gt;' characters, so quoted lines keep their markers; for "  &gt;&gt; foo" the
		/// loop stops at 'f' with len 5, giving "  &gt;&gt; ".
		/// </summary>
		public override string GetTabPrefixOfLine(int lineNum)
		{
			if ((ModifierKeys & Keys.Shift) == Keys.Shift)
				return base.GetTabPrefixOfLine(lineNum);
            var line = LineBuffer.GetLine(lineNum);
            int len;
			for (len = 0; len < line.Length; len++)
			{
				if (line[len] != ' ' && line[len] != '\t' && line[len] != '>')
					break;
			}

			return line.Substring(0, len);
		}

		/// <summary>
		/// A null lexer leaves the existing tokens in place. The lexer state is passed by ref from
		/// one line to the next, so a token still open at the end of a line continues on the
		/// following one.
		/// </summary>
		public void Retokenize(Lexer tokenizer)
		{
			if (tokenizer == null)
				return;
			var state = Lexer.TokenKind.Initial;
			// Sized to the current line count, so colors only line up with the text if this runs
			// again after lines are added or removed.
			_Tokens = new DiagnosticEventArgs[LineBuffer.LineCount];
			for(int i=0;i<_Tokens.Length;i++)
			{
				var line = tokenizer.Tokenize(LineBuffer.GetLine(i), ref state, true);
				_Tokens[i] = new DiagnosticEventArgs
				{
					Line = i,
					Spans = line.ArraySelect(t => new SourceSpan2
					{
						Start = t.BeginPos,
						End = t.End,
						Kind = GeneratorParser.ToSpanKind(t.Type),
					})
				};
			}

			Redraw();
		}

		public bool IsCompletionActive { get { return _ActiveSession != null; } }

		public event EventHandler<GetCompletionSuggestionsEventArgs> GetCompletionSuggestions;

		public class GetCompletionSuggestionsEventArgs : EventArgs
		{
			public int Line, Col;
			public se.BasicCompletionSuggestion[] Suggestions;
		}

		/// <summary>
		/// The closing bracket most recently auto-inserted and its line; typing that same character
		/// again on that line steps over the existing one, and the line is reset to -1 after one
		/// use.
		/// </summary>
		char _PendingTerminator;
		int _PendingTerminatorLine;


		/// <summary>
		/// Moves the CommitRequested subscription from the old popup to the new one, so only the
		/// current popup can commit.
		/// </summary>
		public se.BasicCompletionPopup CompletionPopup
		{
			get { return _CompletionPopup; }
			set
			{
				if (_CompletionPopup != null)
					_CompletionPopup.CommitRequested -= _CompletionPopup_CommitRequested;
				_CompletionPopup = value;
				if (_CompletionPopup != null)
					_CompletionPopup.CommitRequested += _CompletionPopup_CommitRequested;
			}
		}

		/// <summary>
		/// Called by the popup and also by the key handlers with null arguments; it commits the
		/// selection and then closes the session in either case.
		/// </summary>
		private void _CompletionPopup_CommitRequested(object sender, se.BasicCompletionPopup.CommitEventArgs e)
		{
			_ActiveSession?.Commit(_CompletionPopup.Controller.SelectedIndex);
			DismissCompletionSession();
		}

		/// <summary>
		/// Runs in order: overtype of a pending closer, '&gt;' prefixing, then bracket pairing,
		/// before passing the possibly altered insertion to the base handler.
		/// </summary>
		protected override void OnSingleCharacterTyped(char character, ref string insertedString, ref TextPosition newLocation)
		{
			if(character == _PendingTerminator && CaretPosition.Line == _PendingTerminatorLine)
			{
				_PendingTerminatorLine = -1;
				var line = GetLineText(CaretPosition.Line);
				var pos = CaretPosition.Column;
				// Example: typing '(' gives "()" with the caret between them; typing ')' then
				// inserts nothing and moves the caret past the existing ')'.
				if (pos < line.Length && line[pos] == character)
				{
					insertedString = "";
					newLocation = new TextPosition(CaretPosition.Column + 1, CaretPosition.Line);
					return;
				}
			}

			// On any line except the first, if the line holds nothing but its indent prefix, '>'
			// is put at the front of the line instead of at the caret; "> " becomes ">> " with the
			// caret at column 3.
			if (character == '>' && CaretPosition.Line > 0)
			{
				var line = GetLineText(CaretPosition.Line);
				if (GetTabPrefixOfLine(CaretPosition.Line) == line)
				{
					Replace(new TextPosition(0, CaretPosition.Line), new TextPosition(line.Length, CaretPosition.Line), false, ">" + line);
					insertedString = null;
					newLocation = new TextPosition(line.Length+1, CaretPosition.Line);
				}
			}

			char otherTerminator = '\0';
			switch (character)
			{
				case '(':
					otherTerminator = ')';
					break;
				case '[':
					otherTerminator = ']';
					break;
				case '{':
					otherTerminator = '}';
					break;
			}

			// Pairing is skipped when the caret sits directly before an identifier character, so
			// '(' typed before "foo" inserts only '('.
			if (otherTerminator != '\0')
			{
				var line = GetLineText(CaretPosition.Line) ?? "";
				var pos = CaretPosition.Column;
				if (pos < line.Length && pos >= 0 && Lexer.IsIdentifierChar(line[pos]))
					otherTerminator = '\0';
			}

			if (otherTerminator != '\0')
			{
				_PendingTerminator = otherTerminator;
				_PendingTerminatorLine = CaretPosition.Line;
				// Both characters are inserted and the caret is placed between them.
				insertedString = new string(new[] { character, otherTerminator });
				newLocation = new TextPosition(CaretPosition.Column + 1, CaretPosition.Line);
			}

			base.OnSingleCharacterTyped(character, ref insertedString, ref newLocation);			
		}

		protected override void OnAfterSingleCharacterTyped(char character, TextPosition newLocation)
		{
			base.OnAfterSingleCharacterTyped(character, newLocation);

			// A session opens only if none is active, someone handles GetCompletionSuggestions and
			// a popup is assigned; a handler that leaves Suggestions null means no popup appears.
			if (character == '.' || character == '$')
			{
				if(_ActiveSession == null && GetCompletionSuggestions != null && CompletionPopup != null)
				{
					var cursorPos = CaretPosition;
					var args = new GetCompletionSuggestionsEventArgs{Line = cursorPos.Line, Col = cursorPos.Column};
					GetCompletionSuggestions?.Invoke(this, args);
					if (args.Suggestions != null)
					{
						_ActiveSession = new SimpleCompletionSession(this, cursorPos, args.Suggestions);
						// The popup is placed at the caret's character location, one line height
						// lower. Selection starts on the first item without a solid match, so
						// Enter is not captured until the user navigates or the filter finds a
						// prefix match.
						var textPoint = System.Drawing.Point.Round(GetCharLocation(cursorPos.Column, cursorPos.Line));
						CompletionPopup.HorizontalOffset = textPoint.X;
						CompletionPopup.VerticalOffset = textPoint.Y + LineHeight;
						CompletionPopup.Session = _ActiveSession;
						CompletionPopup.IsOpen = true;
						CompletionPopup.Controller.SelectedIndex = 0;
						CompletionPopup.Controller.SolidMatch = false;
					}
				}
			}
		}

		protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
		{
			// Escape closes the session but is still passed on unhandled. Up and Down move the
			// selection within [0, count-1] and mark it solid; with no filtered suggestions Down
			// sets the index to -1, which Commit ignores.
			if(_ActiveSession != null && CompletionPopup != null)
			{
				if (e.KeyCode == Keys.Escape)
				{
					DismissCompletionSession();
				}
				else if(e.KeyCode == Keys.Up)
				{
					CompletionPopup.Controller.SelectedIndex = Math.Max(0, CompletionPopup.Controller.SelectedIndex - 1);
					CompletionPopup.Controller.SolidMatch = true;
					e.Handled = true;
				}
				else if(e.KeyCode == Keys.Down)
				{
					CompletionPopup.Controller.SelectedIndex = Math.Min((_ActiveSession.FilteredSuggestions?.Length ?? 0) - 1, CompletionPopup.Controller.SelectedIndex + 1);
					CompletionPopup.Controller.SolidMatch = true;
					e.Handled = true;
				}
			}
			base.OnKeyDown(e);
		}

		protected override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e)
		{
			// Tab always commits. Enter and '.' commit only on a solid match, and '.' is not
			// marked handled, so the dot is still passed to the base handler after the completion
			// is inserted.
			if(_ActiveSession != null && _CompletionPopup != null)
			{
				if (e.KeyChar == '\t')
				{
					_CompletionPopup_CommitRequested(null, null);
					e.Handled = true;
				}
				else if(e.KeyChar == '\r' && _CompletionPopup?.Controller.SolidMatch == true)
				{
					_CompletionPopup_CommitRequested(null, null);
					e.Handled = true;
				}
				else if(e.KeyChar == '.' && _CompletionPopup?.Controller.SolidMatch == true)
				{
					_CompletionPopup_CommitRequested(null, null);
				}

				if (e.Handled)
					return;
			}

			base.OnKeyPress(e);
		}

		protected override void OnCursorMoved(TextPosition oldLocation, TextPosition newLocation, bool selectionActive, TextBrowserControl.MoveOrigin actionType)
		{
			base.OnCursorMoved(oldLocation, newLocation, selectionActive, actionType);
			if(_ActiveSession != null)
			{
				// The session ends when the caret leaves the session's line or moves left of the
				// column where it opened.
				if(newLocation.Line != _ActiveSession.CursorLocation.Line || newLocation.Column < _ActiveSession.CursorLocation.Column)
				{
					DismissCompletionSession();
					return;
                }
			}
		}

		private void DismissCompletionSession()
		{
			_ActiveSession = null;
			CompletionPopup.IsOpen = false;
		}

		/// <summary>
		/// Every edit on a line refilters the open session; a Cancel result closes the popup, and
		/// any other result updates the popup's selection.
		/// </summary>
		protected override void OnSingleLineChanged(int line, int offset, int oldLen, int newLen)
		{
			base.OnSingleLineChanged(line, offset, oldLen, newLen);
			if(_ActiveSession != null)
			{
				var res = _ActiveSession.UpdateItems();
				if(res.Action == se.CompletionSessionAction.Cancel)
				{
					DismissCompletionSession();
					return;
				}
				else
				{
					CompletionPopup?.Controller?.UpdateSelection(res);
				}
			}
		}

		/// <summary>
		/// Filters the suggestion list captured when completion opened against the word being
		/// typed, which starts at the recorded column and runs right over identifier characters.
		/// </summary>
		private class SimpleCompletionSession : NotifyPropertyChangedImpl, se.IBasicCompletionSession
		{
			private RefactorScriptEditor _Editor;
			public readonly TextPosition CursorLocation;
			se.BasicCompletionSuggestion[] _Suggestions;
			public readonly int StartOfWord;
			private string _EmptyText;
			private se.BasicCompletionSuggestion[] _FilteredSuggestions;

			public SimpleCompletionSession(RefactorScriptEditor refactorScriptEditor, TextPosition cursorLocation, se.BasicCompletionSuggestion[] suggestions)
			{
				_Editor = refactorScriptEditor;
				CursorLocation = cursorLocation;
				_Suggestions = suggestions;
				StartOfWord = cursorLocation.Column;
				FilteredSuggestions = suggestions;
			}

			public string EmptyText
			{
				get { return _EmptyText; }
				set
				{
					_EmptyText = value;
					OnPropertyChanged(nameof(EmptyText));
				}
			}
			public se.BasicCompletionSuggestion[] FilteredSuggestions
			{ get { return _FilteredSuggestions; }
				set
				{
					_FilteredSuggestions = value;
					OnPropertyChanged(nameof(FilteredSuggestions));
				}
			}

			/// <summary>
			/// Recomputed from the current line text on each use. For Start 4 on "abc.fo+x", End
			/// moves from 4 across 'f' and 'o' to 6 and Text is "fo". If the line has shrunk below
			/// Start, End is clamped below Start and Text stays null.
			/// </summary>
			private KeyRangeWithText KeyRange
			{
				get
				{
					var range = new KeyRangeWithText
					{
						Line = CursorLocation.Line,
						Start = StartOfWord
					};

					var line = _Editor.GetLineText(range.Line);
					range.End = Math.Min(range.Start, line.Length);

					while (range.End < line.Length && Lexer.IsIdentifierChar(line[range.End]))
						range.End++;

					if (range.End >= range.Start && range.Start >= 0)
						range.Text = line.Substring(range.Start, range.End - range.Start);
					return range;
				}
			}

			public void Cancel()
			{
			}

			public void Commit(ref string entireTextBoxText, ref int cursorPosition, se.BasicCompletionSuggestion selectedResult, char commitChar)
			{
				throw new NotSupportedException();
			}

			public se.SuggestionFilteringResult UpdateItems(string entireTextBoxText, int cursorPosition, se.TextChangeCollection textChanges)
			{
				throw new NotSupportedException();
			}

			public se.SuggestionFilteringResult UpdateItems()
			{
				try
				{
					var range = KeyRange;
					// The caret may sit from one column before the word start through its end;
					// anything else throws, and the catch below turns it into Cancel. A null Text
					// also makes IndexOf throw and cancels.
					if (range.Line != _Editor.CaretPosition.Line || _Editor.CaretPosition.Column < range.Start - 1 || _Editor.CaretPosition.Column > range.End)
						throw new OperationCanceledException();

					var text = range.Text;

					var newSuggestions = new List<se.BasicCompletionSuggestion>();

					se.SuggestionFilteringResult result = default(se.SuggestionFilteringResult);
					// Keeps suggestions containing the text in any case; the first one that starts
					// with it under a case-sensitive comparison becomes the solid match. For text
					// "ge" and "Get", "Target", "getX", all three are kept and Index is 2.
					foreach (var sg in _Suggestions)
					{
						var raw = sg.DisplayText ?? sg.RawValue;
						if (raw.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) != -1)
						{
							if (raw.StartsWith(text) && !result.IsSolidMatch)
							{
								result.IsSolidMatch = true;
								result.Index = newSuggestions.Count;
							}
							newSuggestions.Add(sg);
						}
					}

					// When nothing matches, EmptyText holds the message to show, and the filtered
					// list is stored through NullIfEmpty.
					if (newSuggestions.Count == 0)
						EmptyText = "No suggestions match '" + text + "'";
					else
						EmptyText = null;

					FilteredSuggestions = newSuggestions.ToArray().NullIfEmpty();
					return result;
				}
				catch
				{
					return new se.SuggestionFilteringResult{Action = se.CompletionSessionAction.Cancel};
				}
			}

			struct KeyRangeWithText
			{
				public int Line, Start, End;
				public string Text;
			}

			/// <summary>
			/// Replaces the current word with the selected item's RawValue, falling back to
			/// DisplayText. Filtering uses the reverse order of these two. Nothing happens when
			/// Text is null, the list is null or the index is out of range.
			/// </summary>
			public void Commit(int selectionIndex)
			{
				var range = KeyRange;
				if (range.Text != null && selectionIndex >= 0 && FilteredSuggestions != null && selectionIndex < FilteredSuggestions.Length)
					_Editor.Replace(new TextPosition(range.Start, range.Line), new TextPosition(range.End, range.Line), false, FilteredSuggestions[selectionIndex].RawValue ?? FilteredSuggestions[selectionIndex].DisplayText);
			}
		}
	}

	public partial class SymbolDetailPresenter : UserControl
	{
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public SymbolDetailPresenter()
		{
			InitializeComponent();
		}

		public ILanguageEntityItem Item
		{
			get => (ILanguageEntityItem)GetValue(ItemProperty);
			set => SetValue(ItemProperty, value);
		}


		public static readonly DependencyProperty ItemProperty =
			DependencyProperty.Register("Item", typeof(ILanguageEntityItem), typeof(SymbolDetailPresenter));

		/// <summary>
		/// Rebuilds the controller's Info only when Item is set to an ILanguageEntityItem; setting
		/// null keeps the previous details shown.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if(e.Property == ItemProperty && e.NewValue is ILanguageEntityItem item)
			{
				Controller.Update(item);
			}
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private SymbolInfo _Info;

			public SymbolInfo Info
			{
				get => _Info;
				private set
				{
					_Info = value;
					OnPropertyChanged(nameof(Info));
				}
			}

			internal void Update(ILanguageEntityItem item)
			{
				Info = new SymbolInfo(item.FQN, item.TokenType);
			}
		}

		public class SymbolInfo
		{
			/// <summary>
			/// The brief and full names come from ScopeName.Split with ContextInfo.Last and
			/// ContextInfo.All; Type and Icon stay at their defaults when the token type is None.
			/// </summary>
			public SymbolInfo(string fqn, LanguageTokenType dtt)
			{
				BriefName = ScopeName.Split(fqn, ContextInfo.Last);
				FullName = ScopeName.Split(fqn, ContextInfo.All);
				if (dtt != LanguageTokenType.None)
				{
					Type = SymbolKindExtensions.ToDisplayName(dtt);
					Icon = SymbolIconProvider.ToGlobalSymbolIcon(dtt);
				}
			}

			public string BriefName { get; }
			public string FullName { get; }
			public string Type { get; }
			public GlobalSymbolIcon Icon { get; }
		}
	}

	public class SymbolDetailConverter : IValueConverter
	{
		/// <summary>
		/// Builds a new presenter, at most 600 wide, for each entity item; any other value gives
		/// null.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if(value is ILanguageEntityItem item)
			{
				return new SymbolDetailPresenter{Item = item, MaxWidth = 600};
			}
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
