/*
 * Shows progress while sources are added, with a Cancel button that flags the ProgressContext set
 * as DataContext. The work updates Progress and CurrentFileName; once canceled, the next update
 * stores its value and then throws OperationCanceledException back to the updating code.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.GUI.WPF;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Interaction logic for SourceAddingProgressWindow.xaml
	/// </summary>
	public partial class SourceAddingProgressWindow : System.Windows.Window
	{
		public SourceAddingProgressWindow()
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public class ProgressContext : INotifyPropertyChanged
		{
			public int Maximum;

			private bool _Canceled;

			private int _Progress;
			/// <summary>
			/// Notifies ScaledProgress rather than Progress, since that ratio is what changes with
			/// each step.
			/// </summary>
			public int Progress { get { return _Progress; } set {
					_Progress = value;

					if (_Canceled)
						throw new OperationCanceledException();

					if (PropertyChanged != null)
						PropertyChanged(this, new PropertyChangedEventArgs("ScaledProgress"));
				} }

			public double ScaledProgress
			{
				// E.g. Progress 3 with Maximum 12 gives 0.25; with Maximum 0 the double division
				// yields infinity or NaN.
				get { return (double)_Progress / Maximum; }
			}

			private string _CurrentFileName;
			public string CurrentFileName
			{
				get { return _CurrentFileName; }
				set
				{
					_CurrentFileName = value;

					if (_Canceled)
						throw new OperationCanceledException();

					if (PropertyChanged != null)
						PropertyChanged(this, new PropertyChangedEventArgs("CurrentFileName"));
				}
			}

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
			public void Cancel() { _Canceled = true; }
		}

		/// <summary>
		/// Does nothing when DataContext is not a ProgressContext.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var context = DataContext as ProgressContext;

			context?.Cancel();
		}
	}
}
