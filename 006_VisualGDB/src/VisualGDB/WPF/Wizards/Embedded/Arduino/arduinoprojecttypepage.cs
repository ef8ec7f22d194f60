/*
 * Drives a wizard page that chooses between a new Arduino project and importing an existing sketch
 * directory, and that checks whether Arduino build tools are present. Input checks rerun on
 * relevant property changes and gate navigation, while CommitPage performs the stricter
 * file-system checks only when finishing with an import. Tool presence is probed each time
 * HasArduinoTools is read, so after installing tools a change notification is enough to refresh
 * the page.
 */
using System;
using System.Windows.Markup;
using Dravidor;
using static PageBase;
using VisualGDB.GUI.WPF;
using VelmeNex.WPF.FilesAndLists;
using System.Windows;

namespace VisualGDB.WPF.Wizards.Embedded.Arduino
{
	/// <summary>
	/// Interaction logic for ArduinoProjectTypePage.xaml
	/// </summary>
	internal partial class ArduinoProjectTypePage : System.Windows.Controls.UserControl
	{
		public ArduinoProjectTypePage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WPFWizardPageController
		{
			public ControllerImpl(UIElement control) : base(control, "Project Type")
			{
			}

			public string VSProjectDirectory;
			private bool _NewProject = true;
			private bool _ExistingProject;
			public override void CommitPage(CommitMode commitMode)
			{
				// These errors are raised as exceptions rather than returned as a validation
				// string. Example: importing C:\Sketch with VSProjectDirectory c:\sketch\vs
				// matches the case-insensitive prefix test and throws unless CopyImportedSketches
				// is set.
				if (commitMode == CommitMode.Finish && ExistingProject)
				{
					if(!System.IO.Directory.Exists(ImportedProjectDirectory))
						throw new Exception("Imported project directory does not exist.");
					if(System.IO.Directory.GetFiles(ImportedProjectDirectory, "*.ino").Length==0)
						throw new Exception("Imported project directory does not contain any Arduino sketches.");
					if(VSProjectDirectory != null && VSProjectDirectory.StartsWith(ImportedProjectDirectory, StringComparison.InvariantCultureIgnoreCase) && !CopyImportedSketches)
						throw new Exception("Visual Studio project directory cannot be inside the imported project directory due to Arduino build logic restrictions.");
				}
				base.CommitPage(commitMode);
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				// The checks run in order: a missing import directory is reported before missing
				// tools, and only then do the base checks run.
				if (ExistingProject && string.IsNullOrEmpty(ImportedProjectDirectory))
					return "Please select the imported project directory";
				if (!HasArduinoTools)
					return "Please install Arduino build tools using the button above.";
				return base.CheckInputsAndReturnErrorIfAny();
			}

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				// Changing the import mode or the directory can change the result of the input
				// check, so either one triggers revalidation.
				if(name == "ExistingProject" || name == "ImportedProjectDirectory")
					RaiseInputsValidChangedEvent();
			}

			public void InstallArduinoTools()
			{
				// InstallIfMissing may install tools, so HasArduinoTools is announced again
				// afterwards and the bound UI and validation re-read it.
				ArduinoBuildSubsystem.EnsureArduinoTools(AppDirectories.ArduinoToolIds.InstallIfMissing);
				OnPropertyChanged("HasArduinoTools");
				RaiseInputsValidChangedEvent();
			}

			public bool HasArduinoTools { get { return ArduinoBuildSubsystem.EnsureArduinoTools(AppDirectories.ArduinoToolIds.LocateOnly) != null; } }

			public bool NewProject { get { return _NewProject; } set { _NewProject = value; OnPropertyChanged("NewProject"); } }

			public bool ExistingProject { get { return _ExistingProject; } set { _ExistingProject = value; OnPropertyChanged("ExistingProject"); } }

			private bool _CloneSample;
			public bool CloneSample { get { return _CloneSample; } set { _CloneSample = value; OnPropertyChanged("CloneSample"); RaiseUpdatePageVisibilityEvent(); } }

			private string _ImportedProject;
			private bool _CopyImportedSketches;

			public string ImportedProjectDirectory { get { return _ImportedProject; } set { _ImportedProject = value; OnPropertyChanged("ImportedProjectDirectory"); } }

			public bool CopyImportedSketches { get { return _CopyImportedSketches; } set { _CopyImportedSketches = value; OnPropertyChanged("CopyImportedSketches"); } }
		}

		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			if(e.Direction == VelmeNex.WPF.FilesAndLists.PathMapDirection.BrowseToTextBox)
			{
				try
				{
					// The browse result is reduced to its containing directory, so picking a
					// sketch file yields its folder. If GetDirectoryName throws, the path stays as
					// chosen.
					e.Path = System.IO.Path.GetDirectoryName(e.Path);
				}
				catch
				{ }
			}
		}

		private void InstallArduinoTools_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Controller.InstallArduinoTools();
			}
			catch(Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}
	}


	
}
