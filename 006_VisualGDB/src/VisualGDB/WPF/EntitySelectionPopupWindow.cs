using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.LanguageServices.Interfaces;

namespace VisualGDB.WPF
{
	/// <summary>
	/// A small borderless list shown at a point of the screen (for example when a symbol under the
	/// cursor resolves to several entities): each entry shows the entity's icon and text. Enter,
	/// a click or a double click picks an entry; Escape or clicking elsewhere closes the list
	/// without a choice.
	/// </summary>
	public class EntitySelectionPopupWindow : Window
	{
		readonly ListBox _List = new ListBox { BorderThickness = new Thickness(0) };
		object _Selection;

		EntitySelectionPopupWindow(IEnumerable items)
		{
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			Topmost = true;
			SizeToContent = SizeToContent.WidthAndHeight;
			MaxHeight = 400;
			BorderThickness = new Thickness(1);
			BorderBrush = SystemColors.ActiveBorderBrush;

			foreach (var item in items ?? new object[0])
				_List.Items.Add(new ListBoxItem { Content = MakeView(item), Tag = item });
			if (_List.Items.Count > 0)
				_List.SelectedIndex = 0;
			Content = _List;

			_List.MouseUp += (s, e) => { if (e.ChangedButton == MouseButton.Left) Pick(); };
			_List.MouseDoubleClick += (s, e) => Pick();
			PreviewKeyDown += OnKeyDown;
			Deactivated += (s, e) => { if (IsVisible) Close(); };
			Loaded += (s, e) =>
			{
				_List.Focus();
				(_List.ItemContainerGenerator.ContainerFromIndex(_List.SelectedIndex) as ListBoxItem)?.Focus();
			};
		}

		static FrameworkElement MakeView(object item)
		{
			var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
			if (item is ISimpleSelectableEntity entity)
			{
				if (entity.Icon != null)
					panel.Children.Add(new Image { Source = entity.Icon, Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) });
				panel.Children.Add(new TextBlock { Text = entity.Text ?? "", VerticalAlignment = VerticalAlignment.Center });
			}
			else
				panel.Children.Add(new TextBlock { Text = item?.ToString() ?? "", VerticalAlignment = VerticalAlignment.Center });
			return panel;
		}

		void OnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				e.Handled = true;
				Close();
			}
			else if (e.Key == Key.Enter)
			{
				e.Handled = true;
				Pick();
			}
		}

		void Pick()
		{
			_Selection = (_List.SelectedItem as ListBoxItem)?.Tag;
			if (_Selection != null)
				Close();
		}

		/// <summary>
		/// Shows the items with the list's top left corner at the given screen point and returns the
		/// one picked, or null when the list was closed without a choice (or had no items).
		/// </summary>
		public static object Show(Point location, IEnumerable items)
		{
			var wnd = new EntitySelectionPopupWindow(items);
			if (wnd._List.Items.Count == 0)
				return null;
			wnd.WindowStartupLocation = WindowStartupLocation.Manual;
			wnd.Left = location.X;
			wnd.Top = location.Y;
			wnd.ShowDialog();
			return wnd._Selection;
		}
	}
}
