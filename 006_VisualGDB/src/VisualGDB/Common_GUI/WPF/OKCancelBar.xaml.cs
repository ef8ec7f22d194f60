using System;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The OK and Cancel buttons at the bottom of a dialog. Each button raises its event first;
	/// unless a handler sets e.Cancel, the dialog then closes with DialogResult true (OK) or
	/// false (Cancel).
	/// </summary>
	public partial class OKCancelBar : UserControl
	{
		public class CancellableEventArgs : EventArgs
		{
			public bool Cancel { get; set; }
		}

		public static readonly DependencyProperty OKButtonVisibilityProperty = DependencyProperty.Register("OKButtonVisibility", typeof(Visibility), typeof(OKCancelBar), new PropertyMetadata(Visibility.Visible));

		public Visibility OKButtonVisibility
		{
			get => (Visibility)GetValue(OKButtonVisibilityProperty);
			set => SetValue(OKButtonVisibilityProperty, value);
		}

		public event EventHandler<CancellableEventArgs> OKClicked;
		public event EventHandler<CancellableEventArgs> CancelClicked;

		public OKCancelBar()
		{
			InitializeComponent();
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			Finish(OKClicked, true);
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			Finish(CancelClicked, false);
		}

		private void Finish(EventHandler<CancellableEventArgs> handler, bool result)
		{
			var args = new CancellableEventArgs();
			handler?.Invoke(this, args);
			if (args.Cancel)
				return;
			var wnd = Window.GetWindow(this);
			if (wnd != null)
				wnd.DialogResult = result;
		}
	}
}
