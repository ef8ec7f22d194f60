/*
 * Backs the project-type step of the Windows wizard, where the user chooses between creating a new
 * project and importing one, and picks a build system, a language standard and CMake options. The
 * constructor fills the choices from a settings-backed Preferences object, and CommitPage writes
 * them back only on Finish. ProjectType and EffectiveBuildSystem fold the separate flags into
 * single values for later steps. Changes to properties that affect which pages apply trigger
 * RaiseUpdatePageVisibilityEvent.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using VisualGDB.Wizard.Windows;

namespace VisualGDB.WPF.Wizards.Windows
{
	internal partial class WindowsProjectTypePage : UserControl
	{
		public enum NewProjectType
		{
			[DisplayLabel("Application")] Application,
			[DisplayLabel("Shared Library")] SharedLibrary,
			[DisplayLabel("Static Library")] StaticLibrary,
			[DisplayLabel("A Cygwin Python module")] Python
		}

		public enum BuildSystemType
		{
			Make,
			CMake,
			MSBuild,
		}

		/// <summary>
		/// Pairs a build system with its display text; ToString returns the text, so a list that
		/// shows the object displays that text.
		/// </summary>
		public class WindowsBuildSystem
		{
			public WindowsBuildSystem(BuildSystemType type, string text)
			{
				Type = type;
				Text = text;
			}

			public override string ToString()
			{
				return Text;
			}

			public BuildSystemType Type { get; }

			public string Text { get; }
		}

		public readonly ControllerImpl Controller;

		public WindowsProjectTypePage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		private void ShowCMakeHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.CMake2);
		}

		public class ControllerImpl : WPFWizardPageController
		{
			readonly Preferences _Preferences = new Preferences();
			bool _ImportOther = true;

			public WindowsBuildSystem[] SupportedBuildSystems { get; }

			public ControllerImpl(UIElement control) : base(control, "Project Type")
			{
				CreateNewProject = true;

				VSIcon = Embedded.EmbeddedProjectTypePage.GetVSIcon(32);
				// When Major2 is at least 10, MSBuild is listed first; otherwise only GNU Make and
				// CMake are offered.
				if (HostHelpers.AppServices.Major2 >= 10)
					SupportedBuildSystems = new[] { new WindowsBuildSystem(BuildSystemType.MSBuild, "MSBuild"), new WindowsBuildSystem(BuildSystemType.Make, "GNU Make"), new WindowsBuildSystem(BuildSystemType.CMake, "CMake") };
				else
					SupportedBuildSystems = new[] { new WindowsBuildSystem(BuildSystemType.Make, "GNU Make"), new WindowsBuildSystem(BuildSystemType.CMake, "CMake") };

				// The saved build system is used only if it is in the list, otherwise the first
				// entry is used. For example, a saved MSBuild with Major2 below 10 falls back to
				// GNU Make.
				SelectedBuildSystem = SupportedBuildSystems.Where(s => s.Type == _Preferences.BuildSystem).FirstOrDefault() ?? SupportedBuildSystems.FirstOrDefault();

				SupportedLanguageStandards = KnownFiles.LanguageStandards.Value;
				// An unmatched saved name falls back to the element at index 3, so that list must
				// hold at least four entries.
				SelectedStandard = SupportedLanguageStandards.Where(s => s.Name == _Preferences.DefaultLanguageStandard).FirstOrDefault() ?? SupportedLanguageStandards[3];
				UseCMakeProjectSubsystem = _Preferences.UseCMakeProjectSubsystem;
				UseNinja = _Preferences.UseNinja;
			}

			public BitmapImage VSIcon { get; }

			private class Preferences : SettingsStore
			{
				/// <summary>
				/// The field initializers are the values seen before anything is saved. The base
				/// constructor gets the settings path, and CommitPage writes these fields back
				/// through Save.
				/// </summary>
				public BuildSystemType BuildSystem = BuildSystemType.Make;
				public string DefaultLanguageStandard = "C++";
				public bool UseCMakeProjectSubsystem = true;
				public bool UseNinja = true;

				public Preferences() : base(@"Wizards\Windows")
				{
				}
			}

			public WindowsProjectType ProjectType
			{
				// ImportExistingProject is checked first, so it takes priority over any
				// NewProjectType value.
				get
				{
					if (ImportExistingProject)
						return WindowsProjectType.ImportExistingProject;

					if (NewProjectType == NewProjectType.StaticLibrary)
						return WindowsProjectType.NewStaticLibrary;

					if (NewProjectType == NewProjectType.SharedLibrary)
						return WindowsProjectType.NewDynamicLibrary;

					if (NewProjectType == NewProjectType.Python)
						return WindowsProjectType.PythonModule;

					return WindowsProjectType.NewApp;
				}
				set
				{
					switch (value)
					{
						case WindowsProjectType.ImportExistingProject:
							ImportExistingProject = true;
							break;
						case WindowsProjectType.NewDynamicLibrary:
							CreateNewProject = true;
							NewProjectType = NewProjectType.SharedLibrary;
							break;
						case WindowsProjectType.NewStaticLibrary:
							CreateNewProject = true;
							NewProjectType = NewProjectType.StaticLibrary;
							break;
						case WindowsProjectType.PythonModule:
							CreateNewProject = true;
							NewProjectType = NewProjectType.Python;
							break;
						case WindowsProjectType.NewApp:
						default:
							CreateNewProject = true;
							NewProjectType = NewProjectType.Application;
							break;
					}
				}
			}

			public bool GenerateCPPFiles
			{
				get
				{
					// With no standard selected, C++ files are assumed.
					return CLanguageStandardFlag?.CPP ?? true;
				}
			}

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);

				// Only these properties change which later pages apply, so only they raise the
				// visibility update.
				if (name == "CreateNewProject" || name == "ImportExistingProject" || name == "NewProjectType" || name == "SelectedBuildSystem" || name == "ImportCmakeProject")
					RaiseUpdatePageVisibilityEvent();
			}

			public CLanguageStandard CLanguageStandardFlag
			{
				get
				{
					return SelectedStandard;
				}
			}

			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				base.CommitPage(commitMode);

				// Preferences are saved only on Finish, not on Advance. A missing build system
				// keeps the previously stored one, while a missing standard stores a null name.
				if (commitMode == PageBase.CommitMode.Finish)
				{
					_Preferences.DefaultLanguageStandard = SelectedStandard?.Name;
					_Preferences.UseCMakeProjectSubsystem = UseCMakeProjectSubsystem;
					_Preferences.UseNinja = UseNinja;
					if (SelectedBuildSystem != null)
						_Preferences.BuildSystem = SelectedBuildSystem.Type;
					_Preferences.Save();
				}
			}

			public bool ImportCMake
			{
				get
				{
					return ImportExistingProject && ImportCmakeProject;
				}
			}

			bool _CreateNewProject;

			public bool CreateNewProject
			{
				get
				{
					return _CreateNewProject;
				}
				set
				{
					_CreateNewProject = value;
					OnPropertyChanged("CreateNewProject");
				}
			}

			NewProjectType _NewProjectType;

			public NewProjectType NewProjectType
			{
				get
				{
					return _NewProjectType;
				}
				set
				{
					_NewProjectType = value;
					OnPropertyChanged("NewProjectType");
				}
			}

			public BuildSystemType EffectiveBuildSystem
			{
				// An import uses CMake only when ImportCmakeProject is also set, and Make
				// otherwise. A new project uses the selected system, or CMake if none is selected.
				get
				{
					if (ImportExistingProject)
					{
						if (!ImportCMake)
							return BuildSystemType.Make;

						return BuildSystemType.CMake;
					}

					return SelectedBuildSystem?.Type ?? BuildSystemType.CMake;
				}
			}

			WindowsBuildSystem _SelectedBuildSystem;

			public WindowsBuildSystem SelectedBuildSystem
			{
				get
				{
					return _SelectedBuildSystem;
				}
				set
				{
					_SelectedBuildSystem = value;
					OnPropertyChanged("SelectedBuildSystem");
					// IsCMake is derived from this property, so its change is announced here as
					// well.
					OnPropertyChanged("IsCMake");
				}
			}

			bool _UseNinja;

			public bool UseNinja
			{
				get
				{
					return _UseNinja;
				}
				set
				{
					_UseNinja = value;
					OnPropertyChanged("UseNinja");
				}
			}

			CLanguageStandard[] _SupportedLanguageStandards;

			public CLanguageStandard[] SupportedLanguageStandards
			{
				get
				{
					return _SupportedLanguageStandards;
				}
				set
				{
					_SupportedLanguageStandards = value;
					OnPropertyChanged("SupportedLanguageStandards");
				}
			}

			CLanguageStandard _SelectedStandard;

			public CLanguageStandard SelectedStandard
			{
				get
				{
					return _SelectedStandard;
				}
				set
				{
					_SelectedStandard = value;
					OnPropertyChanged("SelectedStandard");
				}
			}

			bool _ImportExistingProject;

			public bool ImportExistingProject
			{
				get
				{
					return _ImportExistingProject;
				}
				set
				{
					_ImportExistingProject = value;
					OnPropertyChanged("ImportExistingProject");
				}
			}

			bool _ImportCmakeProject;

			public bool ImportCmakeProject
			{
				get
				{
					return _ImportCmakeProject;
				}
				set
				{
					_ImportCmakeProject = value;
					OnPropertyChanged("ImportCmakeProject");
				}
			}

			/// <summary>
			/// Starts as true and, unlike the other options, is not loaded from or saved to
			/// Preferences.
			/// </summary>
			public bool ImportOther
			{
				get
				{
					return _ImportOther;
				}
				set
				{
					_ImportOther = value;
					OnPropertyChanged("ImportOther");
				}
			}

			bool _UseCMakeProjectSubsystem;

			public bool UseCMakeProjectSubsystem
			{
				get
				{
					return _UseCMakeProjectSubsystem;
				}
				set
				{
					_UseCMakeProjectSubsystem = value;
					OnPropertyChanged("UseCMakeProjectSubsystem");
				}
			}

			public bool IsCMake
			{
				get
				{
					return SelectedBuildSystem?.Type == BuildSystemType.CMake;
				}
			}
		}
	}
}
