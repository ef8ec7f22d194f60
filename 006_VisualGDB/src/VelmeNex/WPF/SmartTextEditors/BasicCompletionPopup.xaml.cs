/*
 * Shows a completion list next to a placement target, sizes it to the screen space available, and
 * turns keys and clicks into selection moves or commit requests. A caller opens it with Show, then
 * passes editor keys to TryHandleKey, which returns true when the popup consumed the key.
 * Controller holds the bindable selected index and the SolidMatch flag, and that flag decides
 * whether Enter commits. Commits are not applied here; the popup only raises CommitRequested on
 * Tab, on Enter with a solid match, or on a double-click.
 */
using System;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;

namespace VelmeNex.WPF.SmartTextEditors
{
	public partial class BasicCompletionPopup : Popup
	{
		public static readonly DependencyProperty SessionProperty = DependencyProperty.Register(
			"Session", typeof(IBasicCompletionSession), typeof(BasicCompletionPopup));

		public static readonly DependencyProperty SuggestionTemplateProperty = DependencyProperty.Register(
			"SuggestionTemplate", typeof(DataTemplate), typeof(BasicCompletionPopup));

		public static readonly DependencyProperty TextForegroundProperty = DependencyProperty.Register(
			"TextForeground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.WindowTextBrush));

		public static readonly DependencyProperty TextBackgroundProperty = DependencyProperty.Register(
			"TextBackground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.ControlBrush));

		public static readonly DependencyProperty HighlightedTextForegroundProperty = DependencyProperty.Register(
			"HighlightedTextForeground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.HighlightTextBrush));

		public static readonly DependencyProperty HighlightedTextBackgroundProperty = DependencyProperty.Register(
			"HighlightedTextBackground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.HighlightBrush));

		public static readonly DependencyProperty HoveredTextForegroundProperty = DependencyProperty.Register(
			"HoveredTextForeground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.HighlightTextBrush));

		public static readonly DependencyProperty HoveredTextBackgroundProperty = DependencyProperty.Register(
			"HoveredTextBackground", typeof(Brush), typeof(BasicCompletionPopup), new PropertyMetadata(SystemColors.HighlightBrush));


		/// <summary>
		/// Bindable selection state for the popup's template. Each setter raises PropertyChanged
		/// even when the value is unchanged.
		/// </summary>
		public class ControllerImpl : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;
			void OnPropertyChanged(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }

			int _SelectedIndex;
			public int SelectedIndex { get { return _SelectedIndex; } set { _SelectedIndex = value; OnPropertyChanged("SelectedIndex"); } }
			bool _SolidMatch;
			public bool SolidMatch{ get { return _SolidMatch; } set { _SolidMatch = value; OnPropertyChanged("SolidMatch"); } }

			/// <summary>
			/// Copies both the index and the solid-match flag from one filtering result, so the two
			/// values always come from the same result.
			/// </summary>
			public void UpdateSelection(SuggestionFilteringResult item)
			{
				SelectedIndex = item.Index;
				SolidMatch = item.IsSolidMatch;
			}
		}

		public ControllerImpl Controller
		{
			get { return _Controller; }
		}

		readonly ControllerImpl _Controller = new ControllerImpl();

		public BasicCompletionPopup()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Does nothing while the popup is open. Otherwise it caps MaxHeight at 200 and at the
		/// screen space left in the chosen direction. For example, with alignment Top and the point
		/// at screen Y 150 on a working area starting at 0, MaxHeight becomes min(200, 150) = 150.
		/// </summary>
		public void Show(VerticalAlignment alignment, Point point = new Point())
		{
			if (IsOpen)
				return;

			try
			{
				if (alignment == VerticalAlignment.Top)
				{
					var pt = PlacementTarget.PointToScreen(point);
					var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)pt.X, (int)pt.Y));
					MaxHeight = Math.Min(200, (int)pt.Y - screen.WorkingArea.Top);
				}
				else
				{
					// Below the target, the space is measured from the target's bottom-left
					// corner, so PlacementTarget must be a FrameworkElement for this cast to
					// succeed.
					var pt = PlacementTarget.PointToScreen(new Point(0, ((FrameworkElement)PlacementTarget).ActualHeight));
					var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)pt.X, (int)pt.Y));
					MaxHeight = Math.Min(200, screen.WorkingArea.Bottom - (int)pt.Y);
				}
			}
			catch
			{
				// Any failure above, such as a missing or non-FrameworkElement placement target,
				// falls back to the full 200.
				MaxHeight = 200;
			}
			IsOpen = true;
		}

		public IBasicCompletionSession Session
		{
			get { return (IBasicCompletionSession)(GetValue(SessionProperty)); }
			set { SetValue(SessionProperty, value); }
		}

		public DataTemplate SuggestionTemplate
		{
			get { return (DataTemplate)(GetValue(SuggestionTemplateProperty)); }
			set { SetValue(SuggestionTemplateProperty, value); }
		}

		public Brush TextForeground
		{
			get { return (Brush)(GetValue(TextForegroundProperty)); }
			set { SetValue(TextForegroundProperty, value); }
		}

		public Brush TextBackground
		{
			get { return (Brush)(GetValue(TextBackgroundProperty)); }
			set { SetValue(TextBackgroundProperty, value); }
		}

		public Brush HighlightedTextForeground
		{
			get { return (Brush)(GetValue(HighlightedTextForegroundProperty)); }
			set { SetValue(HighlightedTextForegroundProperty, value); }
		}

		public Brush HighlightedTextBackground
		{
			get { return (Brush)(GetValue(HighlightedTextBackgroundProperty)); }
			set { SetValue(HighlightedTextBackgroundProperty, value); }
		}

		public Brush HoveredTextForeground
		{
			get { return (Brush)(GetValue(HoveredTextForegroundProperty)); }
			set { SetValue(HoveredTextForegroundProperty, value); }
		}

		public Brush HoveredTextBackground
		{
			get { return (Brush)(GetValue(HoveredTextBackgroundProperty)); }
			set { SetValue(HoveredTextBackgroundProperty, value); }
		}

		public class CommitEventArgs : EventArgs
		{
			public Key Key;
			public bool IsMouseTriggered;
		}

		public event EventHandler<CommitEventArgs> CommitRequested;

		/// <summary>
		/// A closed popup consumes no keys, and an empty list consumes only Escape, so the editor
		/// still receives everything else.
		/// </summary>
		public bool TryHandleKey(Key key)
		{
			if(!IsOpen)
				return false;
			if (listBox.Items.Count == 0 && key != Key.Escape)
				return false;

			switch (key)
			{
				case Key.Up:
					// Clamped at the first item. With no selection (-1), both Up and Down land on
					// item 0.
					listBox.SelectedIndex = Math.Max(listBox.SelectedIndex - 1, 0);
					listBox.ScrollIntoView(listBox.SelectedItem);
					return true;

				case Key.Down:
					// Clamped at the last item: with 5 items and index 4 selected, Down keeps 4.
					listBox.SelectedIndex = Math.Min(listBox.SelectedIndex + 1, listBox.Items.Count - 1);
					listBox.ScrollIntoView(listBox.SelectedItem);
					return true;

				case Key.Enter:
					// Without a solid match, Enter returns false so the editor handles it normally
					// instead of committing a guess.
					if (Controller.SolidMatch)
						goto case Key.Tab;
					else
						return false;

				case Key.Tab:
					if(CommitRequested != null)
						CommitRequested(this, new CommitEventArgs { Key = key});
					return true;

				case Key.Escape:
					// Escape closes the popup even when the list is empty, because the empty-list
					// check above lets it through.
					this.IsOpen = false;
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Marks the click handled so the ListBox does not process it itself. A double-click
		/// commits. A single click selects the clicked item and sets SolidMatch, so a following
		/// Enter commits it.
		/// </summary>
		private void Item_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			e.Handled = true;
			if (e.ClickCount >= 2)
			{
				if(CommitRequested != null)
					CommitRequested(this, new CommitEventArgs { IsMouseTriggered = true});
			}
			else
			{
				// Walks up from the clicked element to its ListBoxItem container to find the
				// item's index. If no container is found, nothing is selected.
				for (DependencyObject depObj = (DependencyObject)sender; depObj != null; depObj = VisualTreeHelper.GetParent(depObj))
				{
					var item = depObj as ListBoxItem;
					if (item != null)
					{
						var idx = listBox.ItemContainerGenerator.IndexFromContainer(item);
						listBox.SelectedIndex = idx;
						Controller.SolidMatch = true;
						break;
					}
				}
			}
		}
	}
}
