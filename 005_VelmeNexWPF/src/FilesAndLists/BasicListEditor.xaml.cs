/*
 * A text box control that exposes its text as a bindable Text property and lets a host rewrite it
 * through the EditValue event when the button is clicked. Typed edits are written back by
 * reflection into the bound source property named by the binding path, then the target is
 * refreshed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VelmeNex.WPF.FilesAndLists
{
	/// <summary>
	/// Interaction logic for BasicListEditor.xaml
	/// </summary>
	public partial class BasicListEditor : UserControl
	{
		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(BasicListEditor), new PropertyMetadata(false));

		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(BasicListEditor), new PropertyMetadata(TextChanged));

		public BasicListEditor()
		{
			InitializeComponent();
		}

		public string Text { get => txt.Text; set => txt.Text = value; }

		public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

		private static void TextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as BasicListEditor).txt.Text = e.NewValue?.ToString();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Handlers may replace evt.Text; whatever it holds after all handlers run becomes the
			// new text, so with no handler the text is rewritten unchanged.
			var evt = new EditListEventArgs { Text = Text };
			EditValue?.Invoke(this, evt);
			Text = evt.Text;
		}

		public class EditListEventArgs : EventArgs
		{
			public string Text;
		}

		public event EventHandler<EditListEventArgs> EditValue;

		private void txt_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Reflection finds the property by the whole path string, so a nested path finds no
			// property and the failure is swallowed.
			BindingExpression binding = GetBindingExpression(TextProperty);
			if (binding != null)
			{
				try
				{
					var target = binding.DataItem;
					target.GetType().GetProperty(binding.ParentBinding.Path.Path).SetValue(target, txt.Text, null);
					binding.UpdateTarget();
				}
				catch { }
			}
		}
	}
}
