using System;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Shows the progress of an operation made of several stages: its title, current line and
	/// progress, and, when expanded, the list of stages. Cancel asks the operation to stop.
	/// </summary>
	public partial class ItemizedProgressControl : UserControl
	{
		public ItemizedProgressControl()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty ContextProperty = DependencyProperty.Register(nameof(Context), typeof(ItemizedProgressContext), typeof(ItemizedProgressControl), new PropertyMetadata(null));

		public ItemizedProgressContext Context
		{
			get => (ItemizedProgressContext)GetValue(ContextProperty);
			set => SetValue(ContextProperty, value);
		}

		public class ExpandedOrCollapsedEventArgs : EventArgs
		{
			public readonly bool Expanded;

			public ExpandedOrCollapsedEventArgs(bool expanded)
			{
				Expanded = expanded;
			}
		}

		/// <summary>
		/// Raised when the list of stages is shown or hidden.
		/// </summary>
		public event EventHandler<ExpandedOrCollapsedEventArgs> ExpandedOrCollapsed;

		private void Expander_ExpandedOrCollapsed(object sender, RoutedEventArgs e)
		{
			ExpandedOrCollapsed?.Invoke(this, new ExpandedOrCollapsedEventArgs(expander.IsExpanded));
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			Context?.Cancel();
		}
	}
}
