/*
 * Hosts a dialog whose data context is a small controller holding a main binary path and GDB
 * launch parameters, and each setter raises a change notification so bound controls update. The
 * constructor also registers a remote file-system accessor in the window resources from the given
 * host settings.
 */
using Dravidor;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using VelmeNex.WPF.Basics;
using VisualGDBProjectHelpers;

namespace VisualGDB.WPF.Wizards.Custom
{
	/// <summary>
	/// Interaction logic for GDBCommandEditWindow.xaml
	/// </summary>
	public partial class GDBCommandEditWindow : Window
	{
		public readonly ControllerImpl Controller;
		public GDBCommandEditWindow(ZalmeZa.Commands.RemoteHostSettings settings)
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl();
			RemoteFSAccessor.RegisterFSAccessor(Resources, settings, null);
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
		}


		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private string _MainBinary;
			private GDBLaunchParameters _Parameters;

			public string MainBinary { get { return _MainBinary; } set { _MainBinary = value; OnPropertyChanged("MainBinary"); } }

			public GDBLaunchParameters Parameters { get { return _Parameters; } set { _Parameters = value; OnPropertyChanged("Parameters"); } }
		}
	}
}
