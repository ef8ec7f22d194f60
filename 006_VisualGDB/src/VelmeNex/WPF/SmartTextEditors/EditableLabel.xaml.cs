/*
 * Shows a text label that can swap in an edit box loaded from the "EditBoxTemplate" resource,
 * switching content whenever Controller.IsEditing changes. Editing starts on a double-click, on a
 * deferred single click, on typing or Ctrl+V/Ctrl+Insert in the parent ListBoxItem, or through
 * EditOnLoad. Editing ends on Enter, Escape, Up, Down, lost focus or a committed suggestion.
 * EndEdit writes Text back when committing, raises EditCompleted, then focuses a neighbouring item
 * of the containing ListBox. Because the edit box is created lazily, a focus request made before
 * it loads is stored and applied in EditBox_Loaded.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace VelmeNex.WPF.SmartTextEditors
{
	/// <summary>
	/// Interaction logic for EditableLabel.xaml
	/// </summary>
	public partial class EditableLabel : UserControl
	{
		/// <summary>
		/// Reason editing stopped. EndEdit maps the Up, Down and Enter triggers to a move in the
		/// parent list.
		/// </summary>
		public enum EditEndTrigger
		{
			Unknown,
			LostFocus,
			UpKey,
			DownKey,
			EnterKey,
			EscapeKey,
			SuggestionEnter,
			SuggestionOther
		}

		/// <summary>
		/// ListBoxIndexDelta is filled in before handlers run. FinalTextIfCommitting stays null
		/// when the edit is discarded.
		/// </summary>
		public class EditCompletedEventArgs : EventArgs
		{
			public int ListBoxIndexDelta;
			public string FinalTextIfCommitting;
			public bool SuppressListBoxUpdate;
			public EditEndTrigger Trigger;
		}


		public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
			"Text", typeof(string), typeof(EditableLabel), new FrameworkPropertyMetadata((string)null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public static readonly DependencyProperty AlternateLabelTextProperty = DependencyProperty.Register(
			"AlternateLabelText", typeof(string), typeof(EditableLabel), new PropertyMetadata(null));

		public static readonly DependencyProperty SuggestionTemplateProperty = DependencyProperty.Register(
			"SuggestionTemplate", typeof(DataTemplate), typeof(EditableLabel), new PropertyMetadata(null));

		public static readonly DependencyProperty CompletionProviderKeyProperty = DependencyProperty.Register(
			"CompletionProviderKey", typeof(string), typeof(EditableLabel), new PropertyMetadata(VelmeNex.WPF.FilesAndLists.ModelTransformerKeys.DefaultCompletionProvider));

		public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(
			"IsEditable", typeof(bool), typeof(EditableLabel), new PropertyMetadata(true));

		public static readonly DependencyProperty LabelFontStyleProperty = DependencyProperty.Register(
			"LabelFontStyle", typeof(FontStyle), typeof(EditableLabel), new PropertyMetadata(FontStyles.Normal));

		public static readonly DependencyProperty LabelFontWeightProperty = DependencyProperty.Register(
			"LabelFontWeight", typeof(FontWeight), typeof(EditableLabel), new PropertyMetadata(FontWeights.Normal));

		public static readonly DependencyProperty LabelDecorationsProperty = DependencyProperty.Register(
			"LabelDecorations", typeof(TextDecorationCollection), typeof(EditableLabel), new PropertyMetadata(null));

		public static readonly DependencyProperty IsSingleClickEditableProperty = DependencyProperty.Register(
			"IsSingleClickEditable", typeof(bool), typeof(EditableLabel), new PropertyMetadata(false));

		/// <summary>
		/// Two-way by default, so the reset to false after editing starts also flows back to the
		/// bound source.
		/// </summary>
		public static readonly DependencyProperty EditOnLoadProperty = DependencyProperty.Register(
			"EditOnLoad", typeof(bool), typeof(EditableLabel), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


		/// <summary>
		/// Plain CLR settings, not dependency properties, so they are set directly rather than
		/// bound.
		/// </summary>
		public bool SuppressListBoxItemFocusRectangle { get; set; } = true;
		public bool CompleteEditOnSuggestionCommits { get; set; } = true;
		public bool GoToNextItemWhenCommittingWithEnter { get; set; } = true;
		public bool StartEditingOnKeyboardEvents { get; set; } = true;

		/// <summary>
		/// EditText holds the text being typed, LabelText holds what the label displays, and
		/// IsEditing selects which of the two contents is shown.
		/// </summary>
		public class ControllerImpl : INotifyPropertyChanged
		{
			bool _IsEditing;
			string _EditText;
			string _LabelText;
			public event PropertyChangedEventHandler PropertyChanged;

			void OnPropertyChanged(string name)
			{
				var handler = PropertyChanged;
				if (handler != null)
					handler(this, new PropertyChangedEventArgs(name));
			}

			public bool IsEditing
			{
				get { return _IsEditing; }
				set
				{
					_IsEditing = value;
					OnPropertyChanged("IsEditing");
				}
			}
			public string EditText
			{
				get { return _EditText; }
				set
				{
					_EditText = value;
					OnPropertyChanged("EditText");
				}
			}
			public string LabelText
			{
				get { return _LabelText; }
				set
				{
					_LabelText = value;
					OnPropertyChanged("LabelText");
				}
			}
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();
		/// <summary>
		/// Both contents are cached so repeated switches reuse the same instances. _Label is taken
		/// from the existing Content on the first switch.
		/// </summary>
		object _Label, _Edit;

		public EditableLabel()
		{
			InitializeComponent();
			Loaded += EditableLabel_Loaded;
			Controller.PropertyChanged += Controller_PropertyChanged;
		}

		private void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if(e.PropertyName == nameof(Controller.IsEditing))
			{
				if(_Label == null)
					_Label = Content;
				if(_Edit == null)
				{
					var editTemplate = (ControlTemplate)TryFindResource("EditBoxTemplate");
					if(editTemplate == null)
						throw new Exception("Missing edit box template");
					// Throws if the template resource cannot be found, so editing cannot start
					// without it.
					_Edit = editTemplate.LoadContent();
				}
				Content = Controller.IsEditing ? _Edit : _Label;
			}
			else if (e.PropertyName == nameof(Controller.EditText) && UpdateSourceImmediately && Text != Controller.EditText)
			{
				// With UpdateSourceImmediately, every change to EditText is pushed to Text while
				// typing. The inequality check avoids redundant writes.
				BindingTarget.SetValueOrBind(this, EditableLabel.TextProperty, Controller.EditText, SetValueOptions.Current);
			}
		}

		/// <summary>
		/// Nullable so a value set before the edit box exists is remembered and applied in
		/// EditBox_Loaded. Null means it was never set, and the box keeps its own default.
		/// </summary>
		bool? _EnableCompletionPopups;

		public bool EnableCompletionPopups
		{
			get => _EnableCompletionPopups ?? false;
			set
			{
				_EnableCompletionPopups = value;
				if (_EditBox != null)
					_EditBox.EnableCompletionPopups = value;
			}
		}

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public string AlternateLabelText
		{
			get { return (string)GetValue(AlternateLabelTextProperty); }
			set { SetValue(AlternateLabelTextProperty, value); }
		}

		public DataTemplate SuggestionTemplate
		{
			get { return (DataTemplate)GetValue(SuggestionTemplateProperty); }
			set { SetValue(SuggestionTemplateProperty, value); }
		}

		public string CompletionProviderKey
		{
			get { return (string)GetValue(CompletionProviderKeyProperty); }
			set { SetValue(CompletionProviderKeyProperty, value); }
		}

		public bool IsEditable
		{
			get { return (bool)GetValue(IsEditableProperty); }
			set { SetValue(IsEditableProperty, value); }
		}

		public FontStyle LabelFontStyle
		{
			get { return (FontStyle)GetValue(LabelFontStyleProperty); }
			set { SetValue(LabelFontStyleProperty, value); }
		}

		public FontWeight LabelFontWeight
		{
			get { return (FontWeight)GetValue(LabelFontWeightProperty); }
			set { SetValue(LabelFontWeightProperty, value); }
		}

		public TextDecorationCollection LabelDecorations
		{
			get { return (TextDecorationCollection)GetValue(LabelDecorationsProperty); }
			set { SetValue(LabelDecorationsProperty, value); }
		}

		public bool IsSingleClickEditable
		{
			get { return (bool)GetValue(IsSingleClickEditableProperty); }
			set { SetValue(IsSingleClickEditableProperty, value); }
		}
		public bool EditOnLoad
		{
			get { return (bool)GetValue(EditOnLoadProperty); }
			set { SetValue(EditOnLoadProperty, value); }
		}

		public bool UpdateSourceImmediately { get; set; }

		/// <summary>
		/// A double-click edits immediately. A single click is queued at ContextIdle priority, so
		/// the list's own handling of the click, which can select the parent item, can finish
		/// before BeginEdit checks IsSelected.
		/// </summary>
		private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!IsEnabled)
				return;

			if (e.ClickCount == 2)
			{
				BeginEdit(null, SmartTextBox.CaretAction.SelectAll);
				e.Handled = true;
			}
			else if (e.ClickCount == 1 && IsSingleClickEditable)
			{
				Dispatcher.BeginInvoke(new Action(BeginDelayedEdit), System.Windows.Threading.DispatcherPriority.ContextIdle);
			}
		}

		void BeginDelayedEdit()
		{
			BeginEdit(null, SmartTextBox.CaretAction.SelectAll);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// The label prefers AlternateLabelText whenever it is non-null, and falls back to Text
			// otherwise.
			if (e.Property == TextProperty || e.Property == AlternateLabelTextProperty)
				Controller.LabelText = AlternateLabelText ?? Text;
			else if (IsLoaded && (e.Property == EditOnLoadProperty) && (e.NewValue is bool b) && b)
			{
				BeginEdit(null, SmartTextBox.CaretAction.SelectAll, true);
				SetValue(EditOnLoadProperty, false);
			}

		}

		/// <summary>
		/// Handles an EditOnLoad that was already true before the control loaded, skipping the
		/// selected-item check.
		/// </summary>
		void EditableLabel_Loaded(object sender, RoutedEventArgs e)
		{
			AttachToListItem();
			if (EditOnLoad)
			{
				BeginEdit(null, SmartTextBox.CaretAction.SelectAll, true);
				BindingTarget.SetValueOrBind(this, EditOnLoadProperty, false, SetValueOptions.Current);
			}
		}

		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
			AttachToListItem();
		}

		ListBoxItem _ParentItem;

		/// <summary>
		/// Hooks the nearest ancestor ListBoxItem so typing on the selected row starts editing. The
		/// previous item's handlers are removed first to avoid duplicate subscriptions. If no
		/// ListBoxItem is found, the old hook stays.
		/// </summary>
		void AttachToListItem()
		{
			foreach (DependencyObject vis in WPFTools.WalkVisualStack(VisualParent))
			{
				ListBoxItem item = vis as ListBoxItem;
				if (item != null)
				{
					if (_ParentItem != null)
					{
						_ParentItem.TextInput -= _ParentItem_TextInput;
						_ParentItem.KeyDown -= _ParentItem_KeyDown;
					}

					_ParentItem = item;

					if (SuppressListBoxItemFocusRectangle)
						item.FocusVisualStyle = null;

					_ParentItem.TextInput += _ParentItem_TextInput;
					_ParentItem.KeyDown += _ParentItem_KeyDown;
					return;
				}
			}
		}

		void _ParentItem_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Ctrl+V or Ctrl+Insert on the row starts editing with the clipboard text replacing
			// the current text.
			if ((e.Key == Key.V) || (e.Key == Key.Insert))
			{
				if ((System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) ||
					System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)))
				{
					if (StartEditingOnKeyboardEvents)
					{
						BeginEdit(System.Windows.Clipboard.GetText());
						e.Handled = true;
					}
				}
			}
		}

		void _ParentItem_TextInput(object sender, TextCompositionEventArgs e)
		{
			// Enter arrives as "\r". It is ignored so pressing Enter on a row does not open an
			// edit containing a carriage return.
			if(e.Text == "\r")
				return;

			if (StartEditingOnKeyboardEvents)
			{
				e.Handled = true;
				BeginEdit(e.Text);
			}
		}

		SmartTextBox.CaretAction? _PendingFocusAction;

		/// <summary>
		/// Requires the parent row to be selected unless suppressListItemCheck is set. A null text
		/// means editing starts from the current Text; typed input replaces it, with the caret at
		/// the end by default.
		/// </summary>
		void BeginEdit(string text, SmartTextBox.CaretAction caretAction = SmartTextBox.CaretAction.GoToEnd, bool suppressListItemCheck = false)
		{
			if (_ParentItem?.IsSelected != true && !suppressListItemCheck)
				return;

			if (!IsEnabled || !IsEditable)
				return;

			Controller.EditText = text ?? Text;
			Controller.IsEditing = true;
			var box = _EditBox;
			// On the first edit, the edit box has only just been swapped in and is not loaded yet,
			// so the caret action waits for EditBox_Loaded.
			if (box != null && box.IsLoaded)
				box.FocusOnEditBox(caretAction);
			else
				_PendingFocusAction = caretAction;
		}

		public event EventHandler<EditCompletedEventArgs> EditCompleted;

		void EndEdit(EditEndTrigger trigger, bool commit)
		{
			// IsEditing is cleared before anything else. A nested call, such as one caused by the
			// edit box losing focus when the content swaps, therefore stops at this guard.
			if(!Controller.IsEditing)
				return;
			Controller.IsEditing = false;
			var a = new EditCompletedEventArgs
			{
				Trigger = trigger
			};
			switch(trigger)
			{
				case EditEndTrigger.DownKey:
					a.ListBoxIndexDelta = 1;
					break;
				case EditEndTrigger.UpKey:
					a.ListBoxIndexDelta = -1;
					break;
				case EditEndTrigger.EnterKey:
				case EditEndTrigger.SuggestionEnter:
					if (GoToNextItemWhenCommittingWithEnter)
						a.ListBoxIndexDelta = 1;
					break;
			}

			if (commit)
				BindingTarget.SetValueOrBind(this, TextProperty, a.FinalTextIfCommitting = Controller.EditText, SetValueOptions.Current);
			var handler = EditCompleted;
			if (handler != null)
				handler(this, a);

			if (!a.SuppressListBoxUpdate && (trigger != EditEndTrigger.LostFocus || commit))
			{
				// Skipped when there is no parent list item or focus left the list. Handlers can
				// set SuppressListBoxUpdate to keep focus where it is.
				var lb = _ParentItem?.FindVisualParent<ListBox>();
				if (lb != null)
				{
					// The target index is clamped to the list. For example, with index 4 selected
					// in 5 items and Down pressed, 4 + 1 = 5 is clamped back to 4.
					int idx = lb.SelectedIndex + a.ListBoxIndexDelta;
					if (idx < 0)
						idx = 0;
					else if (idx >= lb.Items.Count)
						idx = lb.Items.Count - 1;
					// Forces layout so the target item's container exists before it is looked up
					// and focused.
					lb.UpdateLayout();
					(lb.ItemContainerGenerator.ContainerFromIndex(idx) as ListBoxItem)?.Focus();
				}
			}
		}

		/// <summary>
		/// The edit is committed only if focus moved to another element inside the same ListBox.
		/// Focus going anywhere else, or having no parent item, discards the edit.
		/// </summary>
		private void EditBox_LostFocus(object sender, RoutedEventArgs e)
		{
			bool fromSameListbox = false;
			if (_ParentItem != null)
			{
				var lb = _ParentItem.FindVisualParent<ListBox>();
				if(Keyboard.FocusedElement is DependencyObject dep && dep.FindVisualParent<ListBox>() == lb)
					fromSameListbox = true;
			}

			EndEdit(EditEndTrigger.LostFocus, fromSameListbox);
		}

		/// <summary>
		/// Up and Down commit the edit and move to the neighbouring row. Escape discards it. Each
		/// of these keys is marked handled so the edit box does not act on it.
		/// </summary>
		private void EditBox_PreviewKeyDown(object sender, SmartTextBox.PreviewEditKeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Enter:
					EndEdit(EditEndTrigger.EnterKey, true);
					e.Handled = true;
					break;
				case Key.Escape:
					EndEdit(EditEndTrigger.EscapeKey, false);
					e.Handled = true;
					break;
				case Key.Up:
					EndEdit(EditEndTrigger.UpKey, true);
					e.Handled = true;
					break;
				case Key.Down:
					EndEdit(EditEndTrigger.DownKey, true);
					e.Handled = true;
					break;
			}
		}

		private void EditBox_SuggestionCommitted(object sender, SmartTextBox.SuggestionCommittedEventArgs e)
		{
			if(CompleteEditOnSuggestionCommits && Controller.IsEditing)
			{
				// A commit character of '\n' counts as Enter, so it can advance to the next row
				// like a plain Enter.
				EndEdit(e.CommitChar == '\n' ? EditEndTrigger.SuggestionEnter : EditEndTrigger.SuggestionOther, true);
			}
		}

		SmartTextBox _EditBox;

		/// <summary>
		/// Captures the edit box the template created, then applies any popup setting and focus
		/// request stored before it existed.
		/// </summary>
		private void EditBox_Loaded(object sender, RoutedEventArgs e)
		{
			_EditBox = (SmartTextBox)sender;
			if (_EnableCompletionPopups != null)
				_EditBox.EnableCompletionPopups = _EnableCompletionPopups.Value;
			if(_PendingFocusAction != null)
			{
				_EditBox.FocusOnEditBox(_PendingFocusAction.Value);
				_PendingFocusAction = null;
			}
		}
	}
	
}
