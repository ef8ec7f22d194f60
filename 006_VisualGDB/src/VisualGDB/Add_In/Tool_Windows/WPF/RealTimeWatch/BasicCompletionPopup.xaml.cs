/*
 * Shows a list of completion items that narrows as the host updates FilterString. When the popup
 * opens it takes a snapshot of the provider's items. RefilterItems then orders that snapshot into
 * prefix matches followed by substring matches, and publishes the result through PropertyChanged.
 * The host forwards keystrokes to TryHandleKey for navigation, Escape and commit. Tab, Enter and
 * double-click raise Commit, leaving the host to read the selection and apply it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using M = System.Windows.Controls.Primitives;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	/// <summary>
	/// Interaction logic for BasicCompletionPopup.xaml
	/// </summary>
	public partial class BasicCompletionPopup : M.Popup,  INotifyPropertyChanged
	{
		/// <summary>
		/// Setting either property refilters. The provider's items are only re-read in OnOpened, so
		/// a new provider set while the popup is open filters the previous snapshot.
		/// </summary>
		public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(ICompletionPopupContentProvider), typeof(BasicCompletionPopup), new PropertyMetadata(null, (s, e) => { (s as BasicCompletionPopup).RefilterItems(); }));
		public static readonly DependencyProperty FilterStringProperty = DependencyProperty.Register("FilterString", typeof(string), typeof(BasicCompletionPopup), new PropertyMetadata(null, (s, e) => { (s as BasicCompletionPopup).RefilterItems(); }));

		public BasicCompletionPopup ()
		{
			InitializeComponent();
		}

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            _Items = Items?.GetItems();
            RefilterItems();
        }

        public void Show()
        {
            if (IsOpen == true)
                return;

			try
			{
				// Caps the height at 200 or at the space left between the target's bottom edge and
				// the bottom of that screen's working area. For example, a target ending at y=900
				// on a working area ending at 1040 gives 140.
				var point1 = PlacementTarget.PointToScreen(new Point(0, (PlacementTarget as FrameworkElement).ActualHeight));
				var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)point1.X, (int)point1.Y));
				MaxHeight = Math.Min(200, screen.WorkingArea.Bottom - (int)point1.Y);
			}
			catch
			{
				// Any failure, such as no placement target or one that is not a FrameworkElement,
				// falls back to the 200 cap.
				MaxHeight = 200;
			}

			IsOpen = true;
        }

		public ICompletionPopupContentProvider Items
		{
			get { return (ICompletionPopupContentProvider)GetValue(ItemsProperty); }
			set { SetValue(ItemsProperty, value); }
		}

		/// <summary>
		/// With filter "ab", "abc" is a case-sensitive prefix match and is listed first, and "xAbc"
		/// is a case-insensitive substring match listed after it. Each group keeps its source
		/// order, and items matching neither are dropped.
		/// </summary>
		private void RefilterItems()
		{
			var filter = this.FilterString;

			if (String.IsNullOrEmpty(filter) || _Items == null)
				FilteredItems = _Items;
			else
			{
				var solidMatches = new List<CompletionPopupItem>();
				var halfMatches = new List<CompletionPopupItem>();

				foreach (var i in _Items)
				{
					var e = i.Expression ?? "";
					var d = i.DisplayName ?? "";

					if (e.StartsWith(filter) || d.StartsWith(filter))
						solidMatches.Add(i);
					else if (e.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1 || d.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)
						halfMatches.Add(i);
				}

				SolidMatch = solidMatches.Count != 0;

				solidMatches.AddRange(halfMatches);
				FilteredItems = solidMatches;
			}

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FilteredItems"));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SolidMatch"));

			this.PopupBorder.Visibility = FilteredItems != null && FilteredItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
			if (FilteredItems != null && FilteredItems.Count > 0)
				listBox.SelectedIndex = 0;
		}

        public bool SolidMatch { get; private set; }

		public List<CompletionPopupItem> FilteredItems { get; private set; }

		public string FilterString
		{
			get { return (string)GetValue(FilterStringProperty); }
			set { SetValue(FilterStringProperty, value); }
		}

		private CompletionPopupItem _SelectedItem = null;
		public CompletionPopupItem SelectedItem
		{
			get { return _SelectedItem; }
			set
			{
				_SelectedItem = value;
				// A new selection re-arms the first-key Enter commit checked in TryHandleKey.
				_KeysPressedSinceSelectionChanged = false;
			}
		}

		public event EventHandler<CommitEventArgs> Commit;

		public class CommitEventArgs : EventArgs
		{
			public System.Windows.Input.Key Key;
			public bool IsMouseTriggered;
		}

		private List<CompletionPopupItem> _Items;
		private bool _KeysPressedSinceSelectionChanged;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Returning true means the popup consumed the key. Every call counts as a key since the
		/// last selection change, even when the list is empty and false is returned.
		/// </summary>
		public bool TryHandleKey(System.Windows.Input.KeyEventArgs e)
		{
			var canCommitWithEnter = _KeysPressedSinceSelectionChanged;
			_KeysPressedSinceSelectionChanged = true;

			if (listBox.Items.Count == 0)
				return false;

			switch (e.Key)
			{
				case System.Windows.Input.Key.Up:
					listBox.SelectedIndex = Math.Max(listBox.SelectedIndex - 1, 0);
					listBox.ScrollIntoView(listBox.SelectedItem);
					return true;
				case System.Windows.Input.Key.Down:
					listBox.SelectedIndex = Math.Min(listBox.SelectedIndex + 1, listBox.Items.Count - 1);
					listBox.ScrollIntoView(listBox.SelectedItem);
					return true;
				case System.Windows.Input.Key.Tab:
					Commit?.Invoke(this, new CommitEventArgs() { Key = e.Key });
					return true;
				case System.Windows.Input.Key.Return:
					// Enter commits if some item starts with the filter, or if this is the first
					// key since the selection changed. Otherwise it returns false so the host
					// handles Enter.
					if (SolidMatch || canCommitWithEnter == false)
					{
						Commit?.Invoke(this, new CommitEventArgs() { Key = e.Key });
						return true;
					}
					break;
				case System.Windows.Input.Key.Escape:
					IsOpen = false;
					return true;
			}

			return false;
		}

		private void StackPanel_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			e.Handled = true;

			// A double click commits with IsMouseTriggered set. A single click walks up the visual
			// tree from the clicked element to its ListBoxItem and selects that index.
			if (e.ClickCount >= 2)
				Commit?.Invoke(this, new CommitEventArgs() { IsMouseTriggered = true });
			else
				for (var p = sender as System.Windows.DependencyObject; p != null; p = System.Windows.Media.VisualTreeHelper.GetParent(p))
				{
					if (p is System.Windows.Controls.ListBoxItem)
					{
						var newIndex = listBox.ItemContainerGenerator.IndexFromContainer(p as System.Windows.Controls.ListBoxItem);
						listBox.SelectedIndex = newIndex;
						break;
					}
				}
		}
	}

}
