/*
 * Displays one error message with a button that runs an optional fix action. GUIFixableError
 * carries the message, the fix label and the action. An exception thrown by the action is reported
 * rather than propagated.
 */
using GalleRio;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for ErrorFixControl.xaml
	/// </summary>
	public partial class ErrorFixControl : UserControl
	{
		public static readonly DependencyProperty ErrorProperty = DependencyProperty.Register("Error", typeof(GUIFixableError), typeof(ErrorFixControl));

		public ErrorFixControl()
		{
			InitializeComponent();
		}

		public GUIFixableError Error
		{
			get => (GUIFixableError)GetValue(ErrorProperty);
			set => SetValue(ErrorProperty, value);
		}

		private void FixSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Nothing happens when no error is set or the error has no fix action.
				Error?.FixAction?.Invoke();
			}
			catch(Exception ex)
			{
				MessageDialogs.ReportUnhandled(ex, true);
			}
		}
	}

	public class GUIFixableError
	{
		public System.Action FixAction;
		public string Error { get; }
		public string FixText { get; }
		public GUIFixableError(string error, string fixText, System.Action fixAction = null)
		{
			Error = error;
			FixText = fixText;
			FixAction = fixAction;

		}
		/// <summary>
		/// An error built from an exception has only the message; FixText and FixAction stay null.
		/// </summary>
		public GUIFixableError(Exception ex) => Error = ex.Message;
	}
}
