using System;
using System.Linq;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Asks for the serial (COM) port a board is on: the ports of this machine are offered, and
	/// another name can be typed.
	/// </summary>
	partial class COMPortSelectionWindow
	{
		public ControllerImpl Controller { get; }
		readonly bool _AllowEmpty;

		public COMPortSelectionWindow(string prompt, bool allowEmpty)
		{
			_AllowEmpty = allowEmpty;
			Controller = new ControllerImpl(prompt);
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public ControllerImpl(string prompt)
			{
				Prompt = prompt;
				Ports = PortEnumerator.GetAvailablePorts().Select(p => p.Port).ToArray();
				_Port = Ports.FirstOrDefault();
			}

			public string Prompt { get; }
			public string[] Ports { get; }

			string _Port;
			public string Port
			{
				get => _Port;
				set { _Port = value; OnPropertyChanged(nameof(Port)); }
			}
		}

		public struct Result
		{
			/// <summary>The chosen port (e.g. COM3); null when none was given and that was allowed.</summary>
			public string Port;
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			if (!_AllowEmpty && string.IsNullOrWhiteSpace(Controller.Port))
			{
				MessageDialogs.ShowError("Please specify the COM port.");
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Shows the window with the given prompt; with allowEmpty, OK may be pressed without a
		/// port. Throws OperationCanceledException when the user cancels.
		/// </summary>
		public static Result Run(string prompt, bool allowEmpty)
		{
			var wnd = new COMPortSelectionWindow(prompt, allowEmpty);
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				throw new OperationCanceledException();
			string port = wnd.Controller.Port?.Trim();
			return new Result { Port = string.IsNullOrEmpty(port) ? null : port };
		}
	}
}
