/*
 * Hosts a WinForms program console inside a WPF tool window and lets the user switch which process
 * or log output it shows. ControllerImpl holds the selection state: it listens to the attached
 * ConsoleManager, rebuilds the list when consoles change, and pushes the chosen console's stream
 * into the shared ProgramConsoleControl. The outer control forwards host callbacks such as attach,
 * load-in-progress and visual settings to that controller and handles the toolbar buttons. A
 * console manager must be attached through AttachConsoleManager before any output appears.
 */
using GalleRio.CppEngine;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;
using VelmeNex.WPF.Basics;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	public partial class CombinedOutputToolControl : UserControl, GalleRio.GUI.IWpfToolWindow, GalleRio.GUI.IWpfToolWindowWithFontCallbacks, GalleRio.GUI.IToolWindowWithActivationCallback<ConsoleActivationReason>
	{
		public CombinedOutputToolControl()
		{
            // The console control is created before InitializeComponent so that Controller, which
            // is get-only and set once here, can wrap it; winformsHost comes from the markup, so
            // the child can only be assigned after InitializeComponent.
            programConsoleControl1 = new ProgramConsoleControl();
            Controller = new ControllerImpl(programConsoleControl1);
			InitializeComponent();			
			winformsHost.Child = programConsoleControl1;
			Controller.PropertyChanged += (s, e) =>
				{
					// Passing null makes ApplyVisualSettings reuse the last stored provider, so
					// toggling the colour scheme repaints without a new provider.
					if (e.PropertyName == "UseBlackAndWhiteColors")
						ApplyVisualSettings(null);
				};
		}

		/// <summary>
		/// Bindable state for the window; every setter raises change notifications for the
		/// properties it affects, including derived ones.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
            ProgramConsoleControl _ConsoleControl;

            public ControllerImpl(ProgramConsoleControl console)
			{
				_ConsoleControl = console;
			}

			public string ProductName
			{ get { return "VisualKernel"; } }

            public ConsoleManager.ConsoleEntry[] AllConsoles
			{ get { return ConsoleManager != null ? ConsoleManager.Consoles : null; } }

			ConsoleManager.ConsoleEntry _SelectedConsole;

            public ConsoleManager.ConsoleEntry SelectedConsole
			{
				get
				{
					return _SelectedConsole;
				}
				set
				{
					_SelectedConsole = value;
					OnPropertyChanged("SelectedConsole");
					// CommandLine depends on the selected console, so it is re-announced together
					// with it.
					OnPropertyChanged("CommandLine");
					// For an empty entry, Info is passed through as null.
					_ConsoleControl.SetConsole(value.console.Info, false, value.console.Classifier);
					_ConsoleControl.Focus();
				}
			}

			ConsoleManager _ConsoleManager;

			public ConsoleManager ConsoleManager
			{
				get { return _ConsoleManager; }
				set
				{
					if (_ConsoleManager == value)
						return;

					if (_ConsoleManager != null)
						_ConsoleManager.ConsoleChanged -= OnBestConsoleChanged;
					// The selection is reset before the manager is swapped, so no entry from the
					// old manager stays selected.
					SelectedConsole = new ConsoleManager.ConsoleEntry();
					_ConsoleManager = value;
					if (_ConsoleManager != null)
						_ConsoleManager.ConsoleChanged += OnBestConsoleChanged;

					OnPropertyChanged("ConsoleManager");
					OnPropertyChanged("AllConsoles");
					OnPropertyChanged("HasNoOutput");
					// With an empty selection, this falls through to picking the first console of
					// the new manager.
					UpdateConsoleList();
				}
			}

			void OnBestConsoleChanged(ConsoleManager.ConsoleType type, OutputLineRecord console)
			{
                // Unknown means no specific console should take focus: the current selection is
                // kept if it still exists.
                ConsoleManager.ConsoleType? newSel = type;
                if (type == ConsoleManager.ConsoleType.Unknown)
                    newSel = null;

                UpdateConsoleList(newSel);
            }

			public event Action<ConsoleActivationReason> WindowActivationRequested;

			public bool HasNoOutput
			{
				get { return ConsoleManager == null || ConsoleManager.NoOutput; }
			}

			public bool Paused
			{
				get { return _ConsoleControl.Paused; }
				set { _ConsoleControl.Paused = value; OnPropertyChanged("Paused"); }
			}

			public ZalmeZa.Commands.CommandLineAction CommandLine
			{
				// This returns null when the selected console is not a ProcessOutputStream.
				get { return (_SelectedConsole.console.Info as ProcessOutputStream)?.Action; }
			}

			public bool UseBlackAndWhiteColors
			{
				get { return HostHelpers.AppServices.AppSettings.Common.GUI.UseBlackWhiteConsoleColorScheme; }
				set
				{
					HostHelpers.AppServices.AppSettings.Common.GUI.UseBlackWhiteConsoleColorScheme = value;
					HostHelpers.AppServices.AppSettings.Save();
					OnPropertyChanged("UseBlackAndWhiteColors");
				}
			}

			public bool TreatLFAsCRLF
			{
				get { return _ConsoleControl.TreatLFAsCRLF; }
				set
				{
					_ConsoleControl.TreatLFAsCRLF = value;
					OnPropertyChanged("TreatLFAsCRLF");
				}
			}

			/// <summary>
			/// When explicitNewSelection is given, the first entry of that type is selected and
			/// activation is requested. Otherwise the old selection is kept unless it is empty or
			/// gone from the list. Example: when the manager fires Unknown and the previously
			/// selected console is still in AllConsoles, nothing changes.
			/// </summary>
			void UpdateConsoleList(ConsoleManager.ConsoleType? explicitNewSelection = null)
			{
				ConsoleManager.ConsoleEntry oldSel = _SelectedConsole;
					
				OnPropertyChanged("AllConsoles");
				OnPropertyChanged("HasNoOutput");

				if (explicitNewSelection != null)
				{
					var newSel = AllConsoles.FirstOrDefault(c => c.type == explicitNewSelection.Value);
					// A default entry with a null Info means no console of that type exists, so
					// the code falls back to the keep-or-first rule below.
					if (newSel.console.Info != null)
					{
						SelectedConsole = newSel;
						WindowActivationRequested?.Invoke(ConsoleActivationReason.ConsoleChanged);
						return;
					}
				}

				// Type 0 marks the empty entry set when a manager is attached or detached.
				if (oldSel.type == 0 || !AllConsoles.Contains(oldSel))
					SelectedConsole = AllConsoles != null ? AllConsoles.FirstOrDefault() : new ConsoleManager.ConsoleEntry();
            }
		}

        ProgramConsoleControl programConsoleControl1;
		IFontsAndColorsReader _Provider;

		public EventHandler MultiWindowModeRequested;

		public ControllerImpl Controller { get; }

        public string ActivateTerminalAndGetAllText(ConsoleManager.ConsoleType type)
		{
            // The selection changes only when the type differs; if no console of that type exists,
            // the method throws instead of returning another console's text.
            if (Controller.SelectedConsole.type != type)
			{
                var newSel = Controller.AllConsoles.FirstOrDefault(c => c.type == type);
                if (newSel.console.Info == null)
                    throw new Exception("Could not find any consoles of type " + type.ToString());
				Controller.SelectedConsole = newSel;
			}

			// The text is read from the shared control, which now shows the selected console.
			return programConsoleControl1.Text;
		}

		public event EventHandler<GalleRio.GUI.TitleChangedEventArgs> TitleChanged;
		/// <summary>
		/// Subscriptions go straight to the controller's event, so activation requests raised in
		/// UpdateConsoleList reach the host.
		/// </summary>
		public event Action<ConsoleActivationReason> ActivateRequested
		{
			add { Controller.WindowActivationRequested += value; }
			remove { Controller.WindowActivationRequested -= value; }
		}

		public void ApplyVisualSettings(IFontsAndColorsReader codeVisualSettingsProvider)
		{
			// A null argument means "reapply with the last provider"; a non-null one replaces the
			// stored provider. If no provider was ever supplied, nothing is applied.
			if (codeVisualSettingsProvider == null)
				codeVisualSettingsProvider = _Provider;
			if (codeVisualSettingsProvider != null)
				_Provider = codeVisualSettingsProvider;
			if (codeVisualSettingsProvider == null)
				return;

			CodeVisualSettings vs = codeVisualSettingsProvider.GetCodeVisualSettings();
			
			// The black-and-white setting overrides the theme's tool window colours.
			if (HostHelpers.AppServices.AppSettings.Common.GUI.UseBlackWhiteConsoleColorScheme)
			{
				programConsoleControl1.BackColor = System.Drawing.Color.Black;
				programConsoleControl1.ForeColor = System.Drawing.Color.White;
            }
			else
			{
				programConsoleControl1.BackColor = vs.ToolWindowBackground;
				programConsoleControl1.ForeColor = vs.ToolWindowText;
			}
			
			// The font changes only when the setting is on and the theme supplies a font;
			// otherwise the current font stays.
			if (vs.CommandWindowFont != null && HostHelpers.AppServices.AppSettings.Common.GUI.UseCommandWindowFont)
				programConsoleControl1.Font = vs.CommandWindowFont;				
		}

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowActivating()
		{
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
			// Only the start of a load detaches the manager; reattaching is left to
			// AttachConsoleManager.
			if (loadInProgress)
				Controller.ConsoleManager = null;
		}

		public void AttachConsoleManager(ConsoleManager consoleManager)
		{
			Controller.ConsoleManager = consoleManager;
		}

		private void ClearOutput_Click(object sender, RoutedEventArgs e)
		{
			programConsoleControl1.Clear();
		}

		private void CopyToClipboard_Click(object sender, RoutedEventArgs e)
		{
			programConsoleControl1.Copy();
		}

		private void Paste_Click(object sender, RoutedEventArgs e)
		{
			programConsoleControl1.Paste();
		}

		private void SaveToFile_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				SaveFileDialog dlg = new SaveFileDialog() { Title = "Save Output to File", Filter = "Text files|*.txt" };
				if (dlg.ShowDialog() != true)
					return;
					
				// The selected console's full stored text is saved, not the control's Text; any
				// exception is shown through HandleException.
				File.WriteAllText(dlg.FileName, Controller.SelectedConsole.console.Info.AllText);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void ExportBatchFile_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				BuildLogOutputView.SaveCommandLineToFile(Controller.CommandLine, null);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void SwitchToMultiWindowMode_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The mode switch happens only after the user confirms, by raising
				// MultiWindowModeRequested for the host to handle.
				if (!MessageDialogs.AskYesNo("This will disable the combined output window and will show each output in its own separate tool window. Proceed?"))
					return;
					
				MultiWindowModeRequested?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void ManageToolWindows_Click(object sender, RoutedEventArgs e)
		{
			ToolWindowManagerWindow.Run(HostHelpers.AppServices.ProjectRegistry.WindowManager, typeof(ConsoleActivationReason));
		}
	}
}
