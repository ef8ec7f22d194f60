/*
 * Lets the user pick an Arduino board and COM port on a wizard page, and remembers those choices
 * in the registry. The page forwards its double-click and tools-button events to the controller.
 * The controller restores the last board when it is built, blocks progress until a board is
 * selected, and on Finish loads and caches a code model for the chosen board. Choices are stored
 * per family, which is the FQN reduced by TakeBeforeFirst on ',', so a remembered COM port follows
 * the family rather than each full board FQN.
 */
using static PageBase;
using System.Windows.Markup;
using VelmeNex.WPF.FilesAndLists;
using VisualGDB.GUI.WPF;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using System.Windows;
using VelmeNex.WPF;
using Dravidor;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Wizards.Embedded.Arduino
{
	/// <summary>
	/// Interaction logic for ArduinoPlatformPage.xaml
	/// </summary>
	internal partial class ArduinoPlatformPage : System.Windows.Controls.UserControl
	{
		public ArduinoPlatformPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		private void ArduinoBoardSelector_BoardDoubleClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			Controller.OnBoardDoubleClicked();
		}

		private void ConfigureArduinoTools_Click(object sender, RoutedEventArgs e)
		{
			Controller.ConfigureArduinoTools();
		}

		public class ControllerImpl : WPFWizardPageController
		{
			/// <summary>
			/// Two registry areas are used: one holds the last used board family, the other maps
			/// each family to its last COM port.
			/// </summary>
			readonly RegistryStore _Registry = new RegistryStore("Wizards\\Arduino");
			readonly RegistryStore _COMPortRegistry = new RegistryStore("Wizards\\Arduino\\DefaultCOMPorts");

			public ControllerImpl(UIElement control) :  base(control, "Arduino Device")
			{
				Settings = ArduinoSettingsProvider.GetGlobalSettings();
				// Only the family part is saved under LastUsedBoard, so this restores that reduced
				// string rather than the full FQN that was committed.
				SelectedBoardFQN = _Registry.GetValue("LastUsedBoard") as string;
			}


			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (SelectedBoardWrapper == null)
					return "Please select an Arduino-compatible device";
				return null;
			}
			string _TestedBoard;
			public ArduinoCodeModel TestedBoardModel { get; private set; }
			public override void CommitPage(CommitMode commitMode)
			{
				if(commitMode == CommitMode.Finish && SelectedBoardWrapper != null)
				{
					var board = SelectedBoardWrapper.FQN;
					// The model is reloaded only when none is cached or the board changed. A null
					// result from TryLoadFQNs leaves TestedBoardModel null, so the next Finish
					// tries again.
					if (TestedBoardModel == null || board != _TestedBoard)
					{
						TestedBoardModel = ArduinoCodeModelFactory.TryLoadFQNs(board);
						_TestedBoard = board;
					}

					var family = SizeFormatter.TakeBeforeFirst(board, ',', board);
					_Registry.SetValue("LastUsedBoard", family);
					_COMPortRegistry.SetValue(family, COMPort);
				}
				base.CommitPage(commitMode);
			}

			private string _Filter;

			public string Filter { get { return _Filter; } set { _Filter = value; OnPropertyChanged("Filter"); } }


			private ArduinoSettings _Settings;
			private string _SelectedBoardFQN;

			public ArduinoSettings Settings { get { return _Settings; } private set { _Settings = value; OnPropertyChanged("Settings"); } }

			public string SelectedBoardFQN { get { return _SelectedBoardFQN; } set { _SelectedBoardFQN = value; OnPropertyChanged("SelectedBoardFQN"); } }

			private ArduinoBoardWrapper _SelectedBoardWrapper;
			public ArduinoBoardWrapper SelectedBoardWrapper
			{ 
				get { return _SelectedBoardWrapper; }
				set
				{
					_SelectedBoardWrapper = value;
					OnPropertyChanged("SelectedBoardWrapper");
					RaiseInputsValidChangedEvent();
					// Looks up the saved port for the family. When one exists it overwrites
					// COMPort; otherwise the port the user already had stays.
					var board = SizeFormatter.TakeBeforeFirst(value?.FQN, ',', value?.FQN);
					if(board != null)
					{
						var com = _COMPortRegistry.GetValue(board) as string;
						if(com!=null)
							COMPort = com;
					}
				}
			}

			private string _COMPort;
			public string COMPort { get { return _COMPort; } set { _COMPort = value; OnPropertyChanged("COMPort"); } }

			private bool _COMPortIsMissing;
			public bool COMPortIsMissing { get { return _COMPortIsMissing; } set { _COMPortIsMissing = value; OnPropertyChanged("COMPortIsMissing"); RaiseInputsValidChangedEvent(); } }


			public void OnBoardDoubleClicked()
			{
				if (SelectedBoardWrapper != null)
					RequestNextOrFinish();
			}

			public void ConfigureArduinoTools()
			{
				ArduinoSettingsProvider.ConfigureTools();
				Settings = ArduinoSettingsProvider.GetGlobalSettings();
			}
		}
	}
}
