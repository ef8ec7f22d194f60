/*
 * Wraps a text box with a completion popup. Typing a single character while the box is focused, or
 * pressing Ctrl+Space, asks a provider found as a resource to start a session, and later text and
 * caret changes are fed to that session until it commits or cancels. Controller.CompletionSession
 * holds the current session: TryStartSession sets it, and DoCommit, CancelCompletionSession and
 * the popup's Closed handler clear it. Each UpdateItems result is pushed into the popup, and
 * DoCommit uses the popup's selected index to pick the suggestion to write back. Keys the popup
 * doesn't consume are offered to hosts through PreviewEditKeyDown.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.FilesAndLists;
using static VelmeNex.WPF.SmartTextEditors.SmartTextBox;

namespace VelmeNex.WPF.SmartTextEditors
{
	/// <summary>
	/// Interaction logic for SmartTextBox.xaml
	/// </summary>
	public partial class SmartTextBox : UserControl
	{
		/// <summary>
		/// Chooses whether the popup opens below the box (Bottom, the default) or above it (Top);
		/// both TryStartSession and the placement callback read it.
		/// </summary>
		public VerticalAlignment PopupAlignment { get; set; } = VerticalAlignment.Bottom;

		public SmartTextBox()
		{
			InitializeComponent();
			// The popup asks this callback for its position, so it can follow the character where
			// the session began.
			completionPopup.CustomPopupPlacementCallback += CompletionPopup_PlacementCallback;

		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Any exception from assigning the style is swallowed, so a style the popup cannot
			// take is ignored.
			if (e.Property == CompletionPopupStyleProperty)
			{
				try { completionPopup.Style = e.NewValue as Style; } catch { };
			}
		}

		/// <summary>
		/// Exposes the current completion session with change notification; null means no session
		/// is active.
		/// </summary>
		public class ControllerImpl : INotifyPropertyChanged
		{
			private IBasicCompletionSession _CompletionSession;
			public event PropertyChangedEventHandler PropertyChanged;

			private void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			public IBasicCompletionSession CompletionSession
			{
				get => _CompletionSession;
				set
				{
					_CompletionSession = value;
					OnPropertyChanged(nameof(CompletionSession));
				}
			}
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();

		/// <summary>
		/// Registered to bind two-way by default, so bindings on Text need no explicit Mode.
		/// </summary>
		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register(nameof(Text), typeof(string), typeof(SmartTextBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
			);

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		/// <summary>
		/// TryStartSession looks this key up with TryFindResource to get the provider; a null key,
		/// or one that finds no IBasicCompletionProvider, means no session starts.
		/// </summary>
		public static readonly DependencyProperty CompletionProviderKeyProperty =
			DependencyProperty.Register(nameof(CompletionProviderKey), typeof(string), typeof(SmartTextBox),
			new PropertyMetadata((string)ModelTransformerKeys.DefaultCompletionProvider)
			);
		/// <summary>
		/// Passed unchanged to the provider when a session starts.
		/// </summary>
		public static readonly DependencyProperty CompletionProviderContextProperty =
			DependencyProperty.Register(nameof(CompletionProviderContext), typeof(ICompletionProviderContext), typeof(SmartTextBox),
			new PropertyMetadata((PropertyChangedCallback)null)
			);

		public string CompletionProviderKey
		{
			get { return (string)GetValue(CompletionProviderKeyProperty); }
			set { SetValue(CompletionProviderKeyProperty, value); }
		}

		public ICompletionProviderContext CompletionProviderContext
		{
			get { return (ICompletionProviderContext)GetValue(CompletionProviderContextProperty); }
			set { SetValue(CompletionProviderContextProperty, value); }
		}

		public static readonly DependencyProperty SuggestionTemplateProperty =
			DependencyProperty.Register(nameof(SuggestionTemplate), typeof(DataTemplate), typeof(SmartTextBox),
			new PropertyMetadata((PropertyChangedCallback)null)
			);

		public DataTemplate SuggestionTemplate
		{
			get => (DataTemplate)GetValue(SuggestionTemplateProperty);
			set => SetValue(SuggestionTemplateProperty, value);
		}


		public static readonly DependencyProperty CompletionPopupStyleProperty =
			DependencyProperty.Register(nameof(CompletionPopupStyle), typeof(Style), typeof(SmartTextBox),
			new PropertyMetadata((PropertyChangedCallback)null)
			);

		public Style CompletionPopupStyle
		{
			get => (Style)GetValue(CompletionPopupStyleProperty);
			set => SetValue(CompletionPopupStyleProperty, value);
		}


		public static readonly DependencyProperty AcceptsReturnProperty =
			DependencyProperty.Register(nameof(AcceptsReturn), typeof(bool), typeof(SmartTextBox),
			new PropertyMetadata(false)
			);

		public bool AcceptsReturn
		{
			get => (bool)GetValue(AcceptsReturnProperty);
			set => SetValue(AcceptsReturnProperty, value);
		}


		public static readonly DependencyProperty VerticalTextAlignmentProperty =
			DependencyProperty.Register(nameof(VerticalTextAlignment), typeof(VerticalAlignment), typeof(SmartTextBox),
			new PropertyMetadata(VerticalAlignment.Center)
			);

		public VerticalAlignment VerticalTextAlignment
		{
			get => (VerticalAlignment)GetValue(VerticalTextAlignmentProperty);
			set => SetValue(VerticalTextAlignmentProperty, value);
		}


		public static readonly DependencyProperty TextWrappingProperty =
			DependencyProperty.Register(nameof(TextWrapping), typeof(TextWrapping), typeof(SmartTextBox),
			new PropertyMetadata(TextWrapping.NoWrap)
			);

		public TextWrapping TextWrapping
		{
			get => (TextWrapping)GetValue(TextWrappingProperty);
			set => SetValue(TextWrappingProperty, value);
		}


		public static readonly DependencyProperty VerticalScrollBarVisibilityProperty =
			DependencyProperty.Register(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(SmartTextBox),
			new PropertyMetadata(ScrollBarVisibility.Hidden)
			);

		public ScrollBarVisibility VerticalScrollBarVisibility
		{
			get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty);
			set => SetValue(VerticalScrollBarVisibilityProperty, value);
		}


		public class PreviewEditKeyEventArgs : EventArgs
		{
			public Key Key;
			public bool Handled;
		}

		public event EventHandler<PreviewEditKeyEventArgs> PreviewEditKeyDown;

		/// <summary>
		/// Nullable attached property: true or false on this control or on an element yielded by
		/// WalkVisualStack turns popups on or off, and null defers to the next element.
		/// </summary>
		public static readonly DependencyProperty EnableCompletionPopupsProperty =
			DependencyProperty.RegisterAttached("EnableCompletionPopups", typeof(bool?), typeof(SmartTextBox),
			new PropertyMetadata((PropertyChangedCallback)null)
			);

		public static bool? GetEnableCompletionPopups(DependencyObject obj)
		{
			return (bool?)obj.GetValue(EnableCompletionPopupsProperty);
		}

		public static void SetEnableCompletionPopups(DependencyObject obj, bool? value)
		{
			obj.SetValue(EnableCompletionPopupsProperty, value);
		}

		public bool? EnableCompletionPopups
		{
			get { return (bool?)GetValue(EnableCompletionPopupsProperty); }
			set { SetValue(EnableCompletionPopupsProperty, value); }
		}


		/// <summary>
		/// The first non-null value wins and stops the walk, so an element set to false gives
		/// false. If every value is null the result is true, and any exception gives false.
		/// </summary>
		private bool ShouldShowCompletionPopup()
		{
			try
			{
				var value = EnableCompletionPopups;
				if (value == null)
				{
					foreach (var v in this.WalkVisualStack())
					{
						if (v == null || value != null)
							break;
						var localValue = GetEnableCompletionPopups(v);
						if (localValue != null)
							value = localValue.Value;
					}
				}
				return value != false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// An open popup gets the first chance at the key. With the popup closed, Ctrl+Space starts
		/// a session. Anything still unhandled goes to PreviewEditKeyDown.
		/// </summary>
		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (!e.Handled)
			{
				if (ShouldShowCompletionPopup())
				{
					if (completionPopup.IsOpen)
					{
						if (completionPopup.TryHandleKey(e.Key))
						{
							e.Handled = true;
							return;
						}
					}
					else if (e.Key == Key.Space)
					{
						if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
						{
							// Passes '\0' as the typed character, since the shortcut, not typing,
							// requested the session.
							TryStartSession('\0');
							e.Handled = true;
						}
					}
				}
			}
			if (!e.Handled)
			{
				var args = new PreviewEditKeyEventArgs()
				{
					Key = e.Key
				};
				PreviewEditKeyDown?.Invoke(this, args);
				// A handler that sets Handled marks the original preview key event handled.
				if (args.Handled)
					e.Handled = true;
			}
		}

		/// <summary>
		/// The provider may move caretIndex, and the value it leaves becomes the anchor where the
		/// popup is placed. Nothing happens when there is no key, no provider, or the provider
		/// returns null.
		/// </summary>
		void TryStartSession(char typedChar)
		{
			var caretIndex = textBox.CaretIndex;
			if (CompletionProviderKey == null)
				return;

			var prov = this.TryFindResource(CompletionProviderKey) as IBasicCompletionProvider;
			if (prov == null)
				return;

			var session = prov.TryStartCompletionSession(CompletionProviderContext, Text, ref caretIndex, typedChar);
			if (session != null)
			{
				Controller.CompletionSession = session;
				if (session is IBasicCompletionSessionWithBackgroundUpdates sss)
				{
					// Background results are applied only while this session is still the current
					// one, so an older session cannot change the popup of a newer one.
					sss.SelectionUpdated += (s, e) =>
					{
						if (s == Controller.CompletionSession)
							completionPopup.Controller.UpdateSelection(e.Result);
					};
				}

				// Fills the popup with the session's first results before showing it; no change
				// set is passed.
				completionPopup.Controller.UpdateSelection(session.UpdateItems(textBox.Text ?? "", textBox.CaretIndex, null));

				_AnchorCursorPosition = caretIndex;
				try
				{
					// While Show runs, _InitializedSession marks the new session, so a Closed
					// event raised during Show does not cancel it (see CompletionPopup_Closed).
					_InitializedSession = session;
					completionPopup.Show(PopupAlignment, default(Point));
				}
				finally
				{
					_InitializedSession = null;
				}
			}
		}

		public enum CaretAction
		{
			None,
			GoToEnd,
			SelectAll
		}

		/// <summary>
		/// Focuses the inner text box both logically and for the keyboard, then optionally moves
		/// the caret to the end or selects all text.
		/// </summary>
		public void FocusOnEditBox(CaretAction action = CaretAction.None)
		{
			textBox.Focus();
			Keyboard.Focus(textBox);

			switch (action)
			{
				case CaretAction.GoToEnd:
					textBox.SelectionStart = textBox.Text.Length;
					textBox.SelectionLength = 0;
					break;
				case CaretAction.SelectAll:
					textBox.SelectionStart = 0;
					textBox.SelectionLength = textBox.Text.Length;
					break;
			}
		}

		public event TextChangedEventHandler TextChanged;

		/// <summary>
		/// While a session is open, each edit goes to it with its change list. While the popup is
		/// closed, an edit may start a session instead. TextChanged is raised for every edit either
		/// way.
		/// </summary>
		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (ShouldShowCompletionPopup())
			{
				if (completionPopup.IsOpen && Controller.CompletionSession != null)
				{
					HandleTextEvent(new TextChangeCollection(textBox.Text ?? "", e.Changes));
				}
				else if (!completionPopup.IsOpen)
				{
					var changes = new TextChangeCollection(textBox.Text ?? "", e.Changes);
					// SingleChar is '\0' unless the edit was one change adding one character, so
					// pastes and deletions start nothing, and neither do edits made while the box
					// lacks keyboard focus.
					if (changes.SingleChar != default(char) && textBox.IsKeyboardFocused)
						TryStartSession(changes.SingleChar);
				}
			}

			TextChanged?.Invoke(this, e);
		}

		private void TextBox_SelectionChanged(object sender, RoutedEventArgs e)
		{
			// Passes no changes, so HandleTextEvent acts only if the caret moved since its last
			// report.
			HandleTextEvent(null);
		}

		/// <summary>
		/// Tab gives '\t', Return gives '\n', and any other key gives '\0' as the commit character.
		/// </summary>
		private void CompletionPopup_CommitRequested(object sender, BasicCompletionPopup.CommitEventArgs e)
		{
			char commitChar = default;

			switch (e.Key)
			{
				case Key.Tab:
					commitChar = '\t';
					break;
				case Key.Return:
					commitChar = '\n';
					break;
			}
			DoCommit(commitChar);
		}

		/// <summary>
		/// Needs a current session. With a valid selection, the session's Commit may rewrite the
		/// text and move the caret. The session is cleared before the popup closes, so
		/// CompletionPopup_Closed finds nothing to cancel. SuggestionCommitted is raised last,
		/// after the text and caret are set.
		/// </summary>
		private void DoCommit(char ch)
		{
			var text = textBox.Text;
			var sugs = Controller.CompletionSession.FilteredSuggestions;
			SuggestionCommittedEventArgs args = null;
			// Example: with three filtered suggestions, only selected indices 0 to 2 commit; -1
			// (nothing selected) just closes the popup.
			if (sugs != null && completionPopup.Controller.SelectedIndex >= 0 && completionPopup.Controller.SelectedIndex < sugs.Length)
			{
				int caretIndex = textBox.CaretIndex;
				var discdisp = sugs[completionPopup.Controller.SelectedIndex];

				Controller.CompletionSession.Commit(ref text, ref caretIndex, discdisp, ch);
				Controller.CompletionSession = null;
				args = new SuggestionCommittedEventArgs(discdisp, ch);

				BindingTarget.SetValueOrBind(textBox, TextBox.TextProperty, text, SetValueOptions.Current);
				textBox.CaretIndex = caretIndex;
			}
			completionPopup.IsOpen = false;
			if (args != null)
				SuggestionCommitted?.Invoke(this, args);
		}

		public class SuggestionCommittedEventArgs : EventArgs
		{
			public readonly BasicCompletionSuggestion Suggestion;
			public readonly char CommitChar;

			public SuggestionCommittedEventArgs(BasicCompletionSuggestion suggestion, char ch)
			{
				Suggestion = suggestion;
				CommitChar = ch;
			}
		}
		public event EventHandler<SuggestionCommittedEventArgs> SuggestionCommitted;

		/// <summary>
		/// Returns early when no changes are given and the caret hasn't moved, or when there is no
		/// session. _LastReportedCursorPosition is updated only when a session exists.
		/// </summary>
		void HandleTextEvent(TextChangeCollection optionalChanges)
		{
			var caretIndex = textBox.CaretIndex;
			if (optionalChanges == null && _LastReportedCursorPosition == caretIndex)
				return;

			var session = Controller.CompletionSession;
			if (session == null)
				return;

			_LastReportedCursorPosition = caretIndex;
			var result = session.UpdateItems(textBox.Text, caretIndex, optionalChanges);
			completionPopup.Controller.UpdateSelection(result);
			switch (result.Action)
			{
				case CompletionSessionAction.CommitAndMaybeReopen:
				case CompletionSessionAction.Commit:
					// The character whose typing caused the commit becomes the commit character; a
					// caret move alone commits with '\0'.
					DoCommit(optionalChanges?.SingleChar ?? default(char));
					// After committing, any leftover session is cleared and the provider is asked
					// again with the same character.
					if (result.Action == CompletionSessionAction.CommitAndMaybeReopen)
					{
						CancelCompletionSession();
						TryStartSession(optionalChanges?.SingleChar ?? default(char));
					}
					break;
				case CompletionSessionAction.Cancel:
					CancelCompletionSession();
					break;
			}
		}

		/// <summary>
		/// Skips the session TryStartSession is currently showing; any other close cancels and
		/// clears the current session.
		/// </summary>
		private void CompletionPopup_Closed(object sender, EventArgs e)
		{
			if (Controller.CompletionSession == _InitializedSession && _InitializedSession != null)
				return;

			Controller.CompletionSession?.Cancel();
			Controller.CompletionSession = null;
		}

		/// <summary>
		/// With no session, this only closes the popup.
		/// </summary>
		public void CancelCompletionSession()
		{
			completionPopup.IsOpen = false;
			Controller.CompletionSession?.Cancel();
			Controller.CompletionSession = null;
		}

		/// <summary>
		/// Caret index at the last HandleTextEvent update, so selection events that leave the caret
		/// in place are ignored.
		/// </summary>
		int _LastReportedCursorPosition;
		/// <summary>
		/// Caret index the provider returned at session start; the placement callback aligns the
		/// popup with this character.
		/// </summary>
		int _AnchorCursorPosition;
		/// <summary>
		/// Non-null only while TryStartSession is inside completionPopup.Show.
		/// </summary>
		IBasicCompletionSession _InitializedSession;
		/// <summary>
		/// Returns null when the target is not a FrameworkElement. The x offset is the left edge of
		/// the anchor character when the target is a TextBox and the anchor lies in 0..Text.Length,
		/// where Length is the end of the text; otherwise it is 0.
		/// </summary>
		public CustomPopupPlacement[] CompletionPopup_PlacementCallback(Size popupSize, Size targetSize, Point offset)
		{
			if (!(completionPopup.PlacementTarget is FrameworkElement fe))
				return null;

			double charOffset = 0;
			if (fe is TextBox tb && _AnchorCursorPosition >= 0 && _AnchorCursorPosition <= tb.Text.Length)
				charOffset = tb.GetRectFromCharacterIndex(_AnchorCursorPosition, false).Left;

			// Example: with a popup 200 high and this control 24 high, Top gives y = -224.
			// Otherwise y is the target's height, just below it.
			if (PopupAlignment == VerticalAlignment.Top)
				return new CustomPopupPlacement[]
				{
					new CustomPopupPlacement(new Point(charOffset, -(popupSize.Height + this.ActualHeight)),PopupPrimaryAxis.Vertical)
				};

			return new CustomPopupPlacement[]{
			new CustomPopupPlacement(new Point(charOffset, fe.ActualHeight), PopupPrimaryAxis.Vertical)};
		}

		public event RoutedEventHandler TextBoxLostFocus;

		/// <summary>
		/// Losing focus ends an open session before the event is forwarded to TextBoxLostFocus
		/// subscribers.
		/// </summary>
		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			if (completionPopup.IsOpen)
				CancelCompletionSession();
			TextBoxLostFocus?.Invoke(this, e);
		}

		/// <summary>
		/// The popup gets Escape first, then PreviewEditKeyDown handlers; true means one of them
		/// consumed it.
		/// </summary>
		public bool TryConsumeEscape()
		{
			if (completionPopup.TryHandleKey(Key.Escape))
				return true;

			var args = new PreviewEditKeyEventArgs()
			{
				Key = Key.Escape
			};
			PreviewEditKeyDown?.Invoke(this, args);
			return args.Handled;
		}

		public bool IsPopupVisible => completionPopup.IsOpen;
	}
}
