/*
 * Edits the global Arduino settings, which are bound as the window's DataContext. A path
 * transformer converts between the real IDE directory and the $(ARDUINO_ROOT) placeholder in path
 * fields. AdditionalSources wrap the package index sources and push edits back through a callback.
 * Resetting swaps in a fresh default settings object.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using VelmeNex.WPF.FilesAndLists;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.Utils;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for ArduinoSettingsWindow.xaml
	/// </summary>
	public partial class ArduinoSettingsWindow : Window, INotifyPropertyChanged
	{
		public ArduinoSettings Settings => DataContext as ArduinoSettings;

		public ArduinoSettingsWindow(ArduinoSettings settings)
		{
			InitializeComponent();
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);

			// Stored under the default transformer resource key so that path controls resolving
			// that key use this transformer.
			Resources[ModelTransformerKeys.DefaultPathTransformer] = new BasicPathTransformer(this);
			ApplySettings(settings);
		}

		class BasicPathTransformer : IPathTransformer
		{
			ArduinoSettingsWindow _Window;

			public BasicPathTransformer(ArduinoSettingsWindow arduinoSettingsWindow)
			{
				_Window = arduinoSettingsWindow;
			}

			public void MapPath(MapPathEventArgs args)
			{
				var settings = _Window.DataContext as ArduinoSettings;
				var ide = settings?.IDEDirectory;

				if (args.Direction == PathMapDirection.BrowseToTextBox)
				{
					// When browsing, backslashes become forward slashes and the IDE directory
					// prefix becomes $(ARDUINO_ROOT). For example, with IDE C:\Arduino, the path
					// C:\Arduino\hardware becomes $(ARDUINO_ROOT)/hardware.
					args.Path = args.Path.Replace('\\', '/');
					if (ide != null)
						args.Path = args.Path.Replace(ide.Replace('\\', '/'), "$(ARDUINO_ROOT)");
				}
				else
				{
					// In the other direction, the placeholder is replaced by the IDE directory
					// exactly as stored, and slashes are not converted.
					if(ide != null)
						args.Path = args.Path.Replace("$(ARDUINO_ROOT)",ide);
				}
			}

			public void RebasePath(RebasePathEventArgs args)
			{
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		void ApplySettings(ArduinoSettings settings)
		{
			DataContext = settings;
			// The callback reads AdditionalSources when it runs, so it sees the array assigned on
			// this line.
			AdditionalSources = settings.CreatePackageSourceWrappers(() => { settings.UpdatePackageSources(AdditionalSources); });
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AdditionalSources)));

		}

		public ArduinoSettings.PackageIndexSourceWrapper[] AdditionalSources { get; private set; }

		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			// This selector edits the IDE directory. A browsed file such as C:\Arduino\arduino.exe
			// becomes C:/Arduino, and mapping back appends arduino.exe to the directory.
			if (e.Direction == PathMapDirection.BrowseToTextBox)
				e.Path = System.IO.Path.GetDirectoryName(e.Path).Replace('\\', '/');
			else
				e.Path = System.IO.Path.Combine(e.Path, "arduino.exe");
		}

		private void ResetArduinoSettings_Click(object sender, RoutedEventArgs e)
		{
			if (MessageDialogs.AskYesNo("Do you want to reset all global Arduino settings to default values?"))
			{
				// Only the window's DataContext is replaced, which is why the user is told to
				// reopen the solution.
				ApplySettings(new ArduinoSettings());
				MessageDialogs.ShowInfo("The settings have been reset. Please reopen the solution to apply the new settings.");
			}
		}
	}
}
