/*
 * A watch-row control that shows a text block until the bound RealTimeWatchItem starts editing,
 * then swaps in a text box with a completion popup. The item's IsEditing property drives the swap:
 * a double-click, typing, or pasting into the selected parent ListBoxItem sets it, and
 * Item_PropertyChanged switches the visible element and focuses the box. Navigation keys hand the
 * text to the item's EndEdit, Escape first restores the item's text, and losing focus writes the
 * box text back if still editing. While editing, the control listens to ConsumeEscape so that
 * Escape closes an open popup before anything else.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Expressions = VisualGDBExpressions;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public partial class OnDemandEditBox
	{
		public static readonly DependencyProperty CompletionItemsProperty = DependencyProperty.Register("CompletionItems", typeof(ICompletionPopupContentProvider), typeof(OnDemandEditBox), new PropertyMetadata(null));

		public event EventHandler EditCompleted;


		public OnDemandEditBox()
		{
			InitializeComponent();
		}

		public ICompletionPopupContentProvider CompletionItems
		{
			get { return (ICompletionPopupContentProvider) GetValue(CompletionItemsProperty); }
			set { SetValue(CompletionItemsProperty, value); }
		}

		/// <summary>
		/// Closes the popup in every case, but copies the box text into the item only if the item
		/// is still editing; an edit already ended by a key is left alone.
		/// </summary>
		void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			RealTimeWatchItem item = (sender as FrameworkElement)?.DataContext as RealTimeWatchItem;

			if (item == null)
				return;

			if (completionPopup.IsOpen)
				completionPopup.IsOpen = false;

			if (!item.IsEditing)
				return;

			item.IsEditing = false;
			item.Text = ((TextBox)sender).Text;
		}

		/// <summary>
		/// A double-click on the displayed text enters edit mode only while the control is enabled.
		/// </summary>
		void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ClickCount == 2 && IsEnabled)
			{
				((sender as FrameworkElement).DataContext as RealTimeWatchItem).IsEditing = true;
				e.Handled = true;
			}
		}

		/// <summary>
		/// Moves the PropertyChanged subscription from the old item to the new one, so only the
		/// current item drives this control.
		/// </summary>
		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			RealTimeWatchItem item = e.OldValue as RealTimeWatchItem;
			if (item != null)
				item.PropertyChanged -= Item_PropertyChanged;

			item = e.NewValue as RealTimeWatchItem;
			if (item != null)
				item.PropertyChanged += Item_PropertyChanged;
		}

		private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(RealTimeWatchItem.IsEditing))
			{
				RealTimeWatchItem item = sender as RealTimeWatchItem;
				// Makes both elements visible so the text box can take focus and have its text
				// selected; the final visibility is set at the end of this handler.
				this.textBlock.Visibility = this.textEdit.Visibility = Visibility.Visible;

				// ConsumeEscape is handled only while editing, so Escape reaches the popup only
				// during an edit.
				if (item.IsEditing)
				{
					this.textEdit.SelectionStart = 0;
					this.textEdit.SelectionLength = this.textEdit.Text.Length;
					this.textEdit.Focus();

					item.ConsumeEscape += Item_ConsumeEscape;
				}
				else
				{
					EditCompleted?.Invoke(this, EventArgs.Empty);
					item.ConsumeEscape -= Item_ConsumeEscape;
				}

				textBlock.Visibility = item.IsEditing ? Visibility.Hidden : Visibility.Visible;
				textEdit.Visibility = !item.IsEditing ? Visibility.Hidden : Visibility.Visible;
			}
		}

		/// <summary>
		/// Lets Escape close an open popup first and marks it consumed, so that the same press does
		/// not also end the edit.
		/// </summary>
		private void Item_ConsumeEscape(object sender, RealTimeWatchItem.ConsumeEscapeEventArgs e)
		{
			if (completionPopup.IsOpen)
			{
				completionPopup.IsOpen = false;
				e.Consumed = true;
			}
		}

		private void textEdit_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			RealTimeWatchItem item = (sender as FrameworkElement)?.DataContext as RealTimeWatchItem;

			if (item == null || !IsEnabled)
				return;

			// An open popup sees keys first; any key it handles goes no further.
			if (completionPopup.IsOpen && completionPopup.TryHandleKey(e))
			{
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Space)
			{
				// Ctrl+Space is marked handled so no space is typed, but it still reaches the Show
				// call below, so it opens the popup.
				if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
					e.Handled = true;
			}

			// The pressed key is passed to EndEdit so the item can tell how the edit ended.
			if (e.Key == Key.Down || e.Key == Key.Return)
			{
				item.EndEdit(e.Key, this.textEdit.Text);
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Up)
			{
				item.EndEdit(e.Key, this.textEdit.Text);
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Escape)
			{
				// Restores the item's text before ending, so EndEdit receives the unedited value.
				this.textEdit.Text = item.Text;
				item.EndEdit(e.Key, this.textEdit.Text);
				e.Handled = true;
				return;
			}

			// Every other key, including arrows not handled above, reopens the popup; Backspace
			// and Delete do not.
			if (e.Key != Key.Back && e.Key != Key.Delete)
				completionPopup.Show();
		}

		ListBoxItem _ParentItem;

		/// <summary>
		/// Walks up the visual tree to the nearest ListBoxItem and moves the TextInput and KeyDown
		/// handlers from the previous one to it, so typing or pasting on a selected row starts an
		/// edit.
		/// </summary>
		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);

			for (DependencyObject parent = this; parent != null; parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
				if (parent is ListBoxItem)
				{
					if (_ParentItem != null)
					{
						_ParentItem.TextInput -= _ParentItem_TextInput;
						_ParentItem.KeyDown -= _ParentItem_KeyDown;
					}

					_ParentItem = parent as ListBoxItem;
					_ParentItem.TextInput += _ParentItem_TextInput;
					_ParentItem.KeyDown += _ParentItem_KeyDown;
					break;
				}
		}

		private void _ParentItem_KeyDown(object sender, KeyEventArgs e)
		{
			// Ctrl+V or Ctrl+Insert starts an edit with the clipboard text.
			if (e.Key == Key.V || e.Key == Key.Insert)
				if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
				{
					BeginAutoInit(Clipboard.GetText());
					e.Handled = true;
				}
		}

		private void _ParentItem_TextInput(object sender, TextCompositionEventArgs e)
		{
			// Enter arrives as a carriage return and must not start an edit.
			if (e.Text == "\r")
				return;

			e.Handled = true;
			BeginAutoInit(e.Text);

			completionPopup.Show();
		}

		private void BeginAutoInit(string text)
		{
			RealTimeWatchItem item = DataContext as RealTimeWatchItem;
			// Only the selected row of an enabled control starts editing; with no parent
			// ListBoxItem, IsSelected is null and the method returns.
			if (item == null || _ParentItem?.IsSelected != true || !IsEnabled)
				return;

			item.Text = text;
			this.textEdit.Text = text;
			// Setting IsEditing runs Item_PropertyChanged, which selects all the text; the next
			// lines override that selection.
			item.IsEditing = true;

			// If we typed a text manually, place the cursor at the end.
			textEdit.SelectionStart = textEdit.Text.Length;
			textEdit.SelectionLength = 0;
		}

		/// <summary>
		/// Replaces the box text with the chosen completion expression, or an empty string when
		/// nothing is selected, and ends the edit with the committing key.
		/// </summary>
		private void completionPopup_Commit(object sender, BasicCompletionPopup.CommitEventArgs e)
		{
			RealTimeWatchItem item = (sender as FrameworkElement)?.DataContext as RealTimeWatchItem;
			if (item != null)
				item.EndEdit(e.Key, textEdit.Text = completionPopup.SelectedItem?.Expression ?? "");

			completionPopup.IsOpen = false;
		}
	}
}
