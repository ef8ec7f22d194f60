/*
 * Provides a wizard page where the user picks between a new project and importing an existing
 * folder. The page sets the nested controller as its DataContext, so the XAML binds to the
 * controller's properties. Import mode checks that the folder holds a Makefile or CMakeLists.txt.
 * The CMake choice lives in a settings store that is written only when the wizard advances.
 */
using System;
using System.Windows.Controls;
using System.Windows.Markup;
using VelmeNex.WPF.FilesAndLists;
using System.IO;

namespace VisualGDB.WPF.Wizards.Embedded.ESPIDF
{
	/// <summary>
	/// Interaction logic for IDFProjectTypePage.xaml
	/// </summary>
	internal partial class IDFProjectTypePage : UserControl
	{
		#region Constructor
		public IDFProjectTypePage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}
		#endregion

		#region Controller

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WPFWizardPageController
		{

			public ControllerImpl(System.Windows.UIElement control) : base(control, "Project Type")
			{
			}

			#region Preferences

			/// <summary>
			/// UseCMake reads and writes this store directly, so a saved choice becomes the default
			/// next time.
			/// </summary>
			readonly Preferences _Preferences = new Preferences();

			class Preferences : SettingsStore
			{
				public bool UseCMake = false;

				public Preferences() : base("Wizards\\ESPIDF\\ProjectType")
				{
				}
			}

			#endregion

			#region Inputs and UI

			bool _NewProject = true;

			public bool NewProject
			{
				get { return _NewProject; }
				// Also raises the page visibility update, because this choice can show or hide
				// other pages.
				set { _NewProject = value; OnPropertyChanged(nameof(NewProject)); RaiseUpdatePageVisibilityEvent(); }
			}

			public bool UseCMake
			{
				get { return _Preferences.UseCMake; }
				set { _Preferences.UseCMake = value; OnPropertyChanged(nameof(UseCMake)); }
			}

			bool _ExistingProject;

			public bool ExistingProject
			{
				get { return _ExistingProject; }
				set { _ExistingProject = value; OnPropertyChanged(nameof(ExistingProject)); RaiseInputsValidChangedEvent(); }
			}

			string _ImportedProject;
			public string ImportedProject
			{
				get { return _ImportedProject; }
				set { _ImportedProject = value; OnPropertyChanged(nameof(ImportedProject)); RaiseInputsValidChangedEvent(); }
			}

			bool _RelocateImportedProject;

			public bool RelocateImportedProject
			{
				get { return _RelocateImportedProject; }
				set { _RelocateImportedProject = value; OnPropertyChanged(nameof(RelocateImportedProject)); }
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (ExistingProject)
				{
					if (string.IsNullOrEmpty(ImportedProject))
						return "Please specify the project to import";
					// ImportedProject is treated as a folder: "C:\proj" checks "C:\proj\Makefile",
					// then "C:\proj\CMakeLists.txt".
					if (!File.Exists(ImportedProject + "\\Makefile") && !File.Exists(ImportedProject + "\\CMakeLists.txt"))
						return "No Makefile or CMakeLists.txt in " + ImportedProject;
				}

				return base.CheckInputsAndReturnErrorIfAny();
			}

			#endregion


			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				base.CommitPage(commitMode);
				// Saving only on Advance means the choice is not stored if the user goes back.
				if (commitMode == PageBase.CommitMode.Advance)
					_Preferences.Save();
			}
		}
		#endregion

		/// <summary>
		/// Browsing turns a picked file into its folder ("C:\proj\Makefile" becomes "C:\proj"), and
		/// a path that fails to parse stays unchanged. In the other direction, Makefile is added to
		/// a non-empty folder so the dialog opens at that file.
		/// </summary>
		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			if (e.Direction == PathMapDirection.BrowseToTextBox)
			{
				try
				{
					e.Path = Path.GetDirectoryName(e.Path);
				}
				catch
				{
				}
			}
			else if (!string.IsNullOrEmpty(e.Path))
				e.Path += "\\Makefile";
		}
	}
}
