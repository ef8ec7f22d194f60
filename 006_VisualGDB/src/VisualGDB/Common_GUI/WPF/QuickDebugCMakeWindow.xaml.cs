/*
 * Dialog that edits a CMake quick-debug preset: an optional remote host plus the command line to
 * run. The controller loads the preset from an XML file in local data on creation, falling back to
 * the CMake path variable with argument "." when no action is stored, and saves it again when OK
 * passes validation. For a local host, OK first expands build variables and requires the
 * executable and the working directory to exist; any failure is logged and the OK is cancelled.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using VisualGDB.WPF;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for QuickDebugCMakeWindow.xaml
	/// </summary>
	public partial class QuickDebugCMakeWindow : Window
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private ZalmeZa.Commands.RemoteHostSettings _RemoteHost;
			public ZalmeZa.Commands.RemoteHostSettings RemoteHost
			{
				get => _RemoteHost;
				set
				{
					_RemoteHost = value;
					OnPropertyChanged(nameof(RemoteHost));
					OnPropertyChanged(nameof(IsRemote));
					OnPropertyChanged(nameof(ShowLocalWarning));
					// Message box resources are reloaded for the new host on each assignment,
					// including the one made from the constructor.
					ModelAccessorWrapper.LoadCommonMessageBoxResources(_Resources, value, null);
				}
			}

			public bool IsRemote => ZalmeZa.Commands.RemoteHostSettings.IsValid(_RemoteHost);

			/// <summary>
			/// True only for a local host whose command is not the default CMake path variable.
			/// </summary>
			public bool ShowLocalWarning => !IsRemote && (Action?.Command != "$(DRAVIDOR_CMAKE_PATH)");

			readonly string _PresetFile = Path.Combine(HostHelpers.LocalDataDirectory, "CMakeQuickDebugPreset.xml");

			public ControllerImpl(ResourceDictionary resources)
			{
				// Assigned before Preset, because the RemoteHost setter passes _Resources on.
				_Resources = resources;
				try
				{
					var p = new CMakeQuickDebugPreset();
					if (File.Exists(_PresetFile))
						p = XmlTools.LoadObject<CMakeQuickDebugPreset>(_PresetFile);
					if (p.Action == null)
						p.Action = new ZalmeZa.Commands.CommandLineAction { Command = "$(DRAVIDOR_CMAKE_PATH)", Arguments = "." };
					Preset = p;
				}
				catch { }
			}


			private ZalmeZa.Commands.CommandLineAction _Action;

			public ZalmeZa.Commands.CommandLineAction Action
			{
				get => _Action;
				set { _Action = value; OnPropertyChanged(nameof(Action)); OnPropertyChanged(nameof(ShowLocalWarning)); }
			}

			private ResourceDictionary _Resources;

			public CMakeQuickDebugPreset Preset
			{
				get
				{
					// A new object is built on each read, so changing its fields does not affect
					// the controller.
					return new CMakeQuickDebugPreset { Action = Action, RemoteHost = RemoteHost };
				}
				set
				{
					RemoteHost = value?.RemoteHost;
					Action = value?.Action;
				}
			}

			public void SavePreset()
			{
				XmlTools.SaveObject(Preset, _PresetFile);
			}
		}

		public QuickDebugCMakeWindow()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(Resources);
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
		}

		public readonly ControllerImpl Controller;

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			try
			{
				if (!ZalmeZa.Commands.RemoteHostSettings.IsValid(Controller.RemoteHost))
				{
					// Validation uses the expanded copy, while the preset is saved with the
					// unexpanded action.
					var action = new BuildVariableResolver().ExpandVariables(Controller.Action, true);
					var cmake = action.Command;
					if (!File.Exists(cmake))
						throw new Exception($"Missing CMake executable: {cmake}");

					if (string.IsNullOrEmpty(action.WorkingDirectory) || !Directory.Exists(action.WorkingDirectory))
						throw new Exception($"Missing/non-existent working directory");
				}
				Controller.SavePreset();
			}
			catch (Exception ex)
			{
				ErrorReporter.LogException(ex);
				e.Cancel = true;
			}
		}

		private void OpenDoc_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.QuickDebug);
		}
	}

	public class CMakeQuickDebugPreset
	{
		public ZalmeZa.Commands.RemoteHostSettings RemoteHost;
		public ZalmeZa.Commands.CommandLineAction Action;
	}
}
