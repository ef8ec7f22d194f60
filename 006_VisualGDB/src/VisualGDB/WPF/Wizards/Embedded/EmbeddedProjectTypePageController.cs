/*
 * Holds the state of the project-type page and serves as its binding source. RadioButtonValues
 * records which source option is chosen and asks the controller to refresh page visibility or
 * input validity on changes. Derived properties such as ProjectType, EffectiveProjectSubsystem and
 * TestFrameworkObject turn those choices into the result read by later steps. The constructor
 * restores saved settings from the registry, CheckInputsAndReturnErrorIfAny validates, and
 * CommitPage saves settings and, on Advance, imports a project or loads a template. The language
 * standard list is rebuilt whenever the project type or test framework changes.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using VisualGDB.Backend;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.TestEngine;
using VisualGDB.Wizard.Windows;
using VisualGDB.Wizard.Embedded;
using VisualGDB.Wizard;
using System.ComponentModel;
using BSPEngine;
using System.Diagnostics.CodeAnalysis;
using VisualGDB.GUI.WPF;
using System.Windows.Forms;

namespace VisualGDB.WPF.Wizards.Embedded
{
	public partial class EmbeddedProjectTypePage
	{
		internal class ControllerImpl : WPFWizardPageController
		{
			private bool _EnableAdvancedPages;
			/// <summary>
			/// The setter also raises the visibility event so the wizard re-evaluates which pages
			/// show.
			/// </summary>
			public bool EnableAdvancedPages
			{
				get { return _EnableAdvancedPages; }
				set { _EnableAdvancedPages = value; OnPropertyChanged("EnableAdvancedPages"); RaiseUpdatePageVisibilityEvent(); }
			}

			/// <summary>
			/// Each read builds a new bitmap through GetVSIcon and may return null.
			/// </summary>
			public BitmapImage VSIcon32
			{
				get { return EmbeddedProjectTypePage.GetVSIcon(32); }
			}

			public BitmapImage VSIcon16
			{
				get { return EmbeddedProjectTypePage.GetVSIcon(16); }
			}

			public RadioButtonValues RadioButtons { get; private set; }

			/// <summary>
			/// Registry store for choices kept between wizard runs; read in the constructor and
			/// written in CommitPage.
			/// </summary>
			private RegistryStore _RegKey = new RegistryStore("Wizards\\Embedded");

			private readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

			private string _ProjectName;
			private readonly TestFrameworkSelectionControl _TestFrameworkSelector;
			private readonly LinuxProjectTemplates _ProjectTemplates;

			private CLanguageStandard _SelectedLanguageStandard;
			public ObservableCollection<CLanguageStandard> LanguageStandards { get; } = new ObservableCollection<CLanguageStandard>();

			private NewEmbeddedProjectSubsystem _NewProjectSubsystem;

			private string _TemplateFile;
			private string _ImportedProject;
			private NewProjectType _NewProjectType;

			/// <summary>
			/// Bound option flags; every setter notifies its own binding, and some also trigger
			/// controller visibility and validity updates.
			/// </summary>
			public class RadioButtonValues : INotifyPropertyChanged
			{
				public event PropertyChangedEventHandler PropertyChanged;
				private readonly ControllerImpl _Controller;

				public RadioButtonValues(ControllerImpl controller)
				{
					_Controller=controller;
				}

				/// <summary>
				/// Defaults to true, so a fresh page starts on the new-project option.
				/// </summary>
				private bool _NewProject = true;
				public bool NewProject
				{
					get => _NewProject;
					set
					{
						_NewProject = value;
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewProject)));
						_Controller.RaiseUpdatePageVisibilityEvent();
						_Controller.RaiseInputsValidChangedEvent();
					}
				}

				private bool _ExistingProject;
				public bool ExistingProject
				{
					get => _ExistingProject;
					set
					{
						_ExistingProject = value;
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExistingProject)));
						_Controller.RaiseUpdatePageVisibilityEvent();
					}
				}

				/// <summary>
				/// ExistingMSBuild and ExistingMake only notify their own binding.
				/// </summary>
				private bool _ExistingMSBuild, _ExistingMake, _ExistingCMake, _ExistingManual, _FromTemplate;
				public bool ExistingMSBuild
				{
					get => _ExistingMSBuild;
					set
					{
						_ExistingMSBuild = value;
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExistingMSBuild)));
					}
				}

				public bool ExistingMake
				{
					get => _ExistingMake;
					set
					{
						_ExistingMake = value;
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExistingMake)));
					}
				}

				public bool ExistingCMake
				{
					get => _ExistingCMake;
					set
					{
						_ExistingCMake = value;
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExistingCMake)));
						_Controller.RaiseUpdatePageVisibilityEvent();
					}
				}

				public bool ExistingManual
				{
					get => _ExistingManual;
					set
					{
						_ExistingManual = value;
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExistingManual)));
						_Controller.RaiseUpdatePageVisibilityEvent();
					}
				}

				public bool FromTemplate
				{
					get => _FromTemplate;
					set
					{
						_FromTemplate = value;
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FromTemplate)));
						_Controller.RaiseInputsValidChangedEvent();
						_Controller.RaiseUpdatePageVisibilityEvent();
					}
				}

				bool _Import3rdParty;

				public bool Import3rdParty
				{
					get => _Import3rdParty;
					set
					{
						_Import3rdParty = value;
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Import3rdParty)));
						_Controller.RaiseInputsValidChangedEvent();
						_Controller.RaiseUpdatePageVisibilityEvent();
					}
				}
			}

			/// <summary>
			/// Order matters: RadioButtons and _TestFrameworkSelector must be set before
			/// UpdateLanguageStandard and SelectedFrameworkChanged, which read both.
			/// </summary>
			public ControllerImpl(UIElement control, string projectName, TestFrameworkSelectionControl testFrameworkSelector) : base(control, "Project Type")
			{
				RadioButtons = new RadioButtonValues(this);
				_ProjectName = projectName;
				_TestFrameworkSelector = testFrameworkSelector;
				_ProjectTemplates = new LinuxProjectTemplates(projectName);

				// Flags are stored as ints; a missing or non-int value leaves the property
				// default.
				object advControls = _RegKey.GetValue("EnableAdvancedSettings");

				if (advControls is int)
					EnableAdvancedPages = (int)advControls != 0;

				advControls = _RegKey.GetValue("EnableMultiThreadedBuild");

				if (advControls is int)
					MultiThreadedBuild = (int)advControls != 0;

				advControls = _RegKey.GetValue("PlaceAllObjectFilesTogether");
				if (advControls is int)
					PlaceAllObjectFilesTogether = (int)advControls != 0;

				// A missing value defaults to MSBuild; e.g. host major version 9 with saved
				// MSBuild becomes Make, matching NewProjectSubsystems, which omits MSBuild below
				// 10.
				var ps = (_RegKey.GetValue("Subsystem") as int?).GetValueOrDefault((int)NewEmbeddedProjectSubsystem.MSBuild);

				if (HostHelpers.AppServices.Major2 < 10 && ps == (int)NewEmbeddedProjectSubsystem.MSBuild)
					ps = (int)NewEmbeddedProjectSubsystem.Make;

				NewProjectSubsystem = (NewEmbeddedProjectSubsystem)ps;
				// The existing-project flags mirror the restored subsystem; only Make and MSBuild
				// are set here.
				RadioButtons.ExistingMake = ((NewEmbeddedProjectSubsystem)ps) == NewEmbeddedProjectSubsystem.Make;
				RadioButtons.ExistingMSBuild = ((NewEmbeddedProjectSubsystem)ps) == NewEmbeddedProjectSubsystem.MSBuild;
				UpdateLanguageStandard();
				SelectedFrameworkChanged();
			}

			public bool MultiThreadedBuild { get; set; } = true;

			public bool GenerateHex { get; set; }
			public bool GenerateBin { get; set; } = true;
			public bool GenerateBat { get; set; }
			public bool CopyImportedFiles { get; set; } = true;

			/// <summary>
			/// Returns the first error message found, or the base result; AlwaysShowFinishButton
			/// treats null as valid.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if(RadioButtons.Import3rdParty)
				{
					if (SelectedImporter == null)
						return "Please select the imported project type";

					if (ImportedProjectPath.IsNullOrEmpty())
						return "Please select a project to import";

					// Existence is checked at validation time, not when the path is chosen.
					if (!File.Exists(ImportedProjectPath))
						return ImportedProjectPath + " doesn't exist";
				}
				else if (RadioButtons.FromTemplate)
				{
					if (TemplateFile.IsNullOrEmpty() || !File.Exists(TemplateFile))
						return "Please specify a valid project template file";
				}

				if (RadioButtons.NewProject && SelectedLanguageStandard == null)
					return "Please select a language standard";

				if (RadioButtons.NewProject && (NewProjectType == NewProjectType.UnitTest))
				{
					if (_TestFrameworkSelector.SelectedFrameworkID == null)
						return "Please select a test framework";

				}

				return base.CheckInputsAndReturnErrorIfAny();
			}

			/// <summary>
			/// True only for a new unit-test project whose framework is C++-only.
			/// </summary>
			public bool EffectiveCPPOnly => RadioButtons.NewProject && NewProjectType == NewProjectType.UnitTest && CPPOnlyFrameworkSelected;
			/// <summary>
			/// True when no standard is selected, when the standard is C++, or when C++ is forced.
			/// </summary>
			public bool EffectiveGenerateCPP => (SelectedLanguageStandard?.CPP ?? true) || EffectiveCPPOnly;
			/// <summary>
			/// On Advance, may throw to block the step; on Finish, it stores the subsystem. Both
			/// paths end in the base commit.
			/// </summary>
			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				if (commitMode == PageBase.CommitMode.Advance)
				{
					// MSBuild is refused only for host major versions 1 to 9.
					if (NewProjectSubsystem == NewEmbeddedProjectSubsystem.MSBuild && HostHelpers.AppServices.Major2 > 0 && HostHelpers.AppServices.Major2 < 10)
						throw new Exception("Visual Studio 2008 does not support C/C++ MSBuild projects. Please upgrade to VS2010 or later.");

					// Results of an earlier commit are cleared so going back and choosing another
					// option leaves no stale template or import.
					ProjectTemplate = null;
					// Settings are saved before importing, so they persist even if the import
					// throws.
					_RegKey.SetValue("DefaultLanguageStandard", SelectedLanguageStandard?.Name);
					ImportedProject = null;
					_RegKey.SetValue("EnableMultiThreadedBuild", MultiThreadedBuild ? 1 : 0);
					_RegKey.SetValue("PlaceAllObjectFilesTogether", PlaceAllObjectFilesTogether ? 1 : 0);

					if (RadioButtons.Import3rdParty)
					{
						var importer = SelectedImporter ?? throw new Exception("No project importer selected");
						ImportedProject = importer.ImportProject(new ProjectImportParameters
						{
							ProjectFile = ImportedProjectPath
						}, new ProjectImportContext(ProjectImporterInvocationContext.Wizard, null));

						if (ImportedProject == null)
							throw new Exception("3rd-party project importer returned invalid project object");

						// Records which importer produced the project.
						ImportedProject.ImporterID = importer.UniqueID;
						VerifyAssemblyFilesInteractively(ImportedProject.RootDirectory);
					}
					else if (RadioButtons.FromTemplate)
						ProjectTemplate = UserProjectTemplate.FromPackage(TemplateFile) as EmbeddedUserProjectTemplate ?? throw new Exception("The specified project template is not an Embedded project template");
					else if(RadioButtons.NewProject && NewProjectType == NewProjectType.UnitTest)
					{
						var testFramework = _TestFrameworkSelector.SelectedFrameworkObject;

						if (testFramework == null)
							throw new Exception("Please select a valid test framework");
					}
				}

				// The subsystem is saved only when the wizard finishes.
				if (commitMode == PageBase.CommitMode.Finish)
					_RegKey.SetValue("Subsystem", (int)NewProjectSubsystem);

				base.CommitPage(commitMode);
			}

			/// <summary>
			/// Collects every imported file whose path ends in lowercase ".s". If the user
			/// confirms, it renames each one on disk and in the project to ".S". For example,
			/// "start.s" keeps all but its last two characters, giving "start" + ".S".
			/// </summary>
			private void VerifyAssemblyFilesInteractively(ImportedExternalProject.VirtualDirectory rootDirectory)
			{
				List<ImportedExternalProject.ImportedFile> allFiles = new List<ImportedExternalProject.ImportedFile>();
				LocateAllFilesRecursively(rootDirectory, allFiles);
				var lowercaseAssemblyFiles = allFiles.Where(f => f.FullPath.EndsWith(".s")).ToArray();
				// Without such files, no dialog is shown.
				if (lowercaseAssemblyFiles.Length == 0)
					return;

				var line = $"Found {lowercaseAssemblyFiles.Length} assembly files with lowercase .s extension.\nGCC may not build these files correctly.\nDo you want to change the extension to uppercase?";
				var msg = new AdvancedMessageBox(line, "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Question, null, DialogResult.Yes, DialogResult.No);
				msg.SetDetailProvider("Show found files", () => line + "\r\n\t" + string.Join("\r\n\t", lowercaseAssemblyFiles.ArraySelect(f => f.FullPath)));
				msg.ShowDialog();
				if (msg.PressedButtonResult is DialogResult r && r == DialogResult.Yes)
				{
					foreach (var v in lowercaseAssemblyFiles)
					{
						var oldPath = v.FullPath;
						// FullPath is updated before the move; if File.Move throws, the exception
						// leaves CommitPage with that entry already changed.
						v.FullPath = v.FullPath.Substring(0, v.FullPath.Length - 2) + ".S";
						File.Move(oldPath, v.FullPath);
					}
				}
			}

			/// <summary>
			/// Depth-first walk that appends files to allFiles; a null directory or null lists
			/// count as empty.
			/// </summary>
			private void LocateAllFilesRecursively(ImportedExternalProject.VirtualDirectory dir, List<ImportedExternalProject.ImportedFile> allFiles)
			{
				if (dir == null)
					return;
				foreach (ImportedExternalProject.ImportedFile f in dir.Files.EnsureNotNull())
					allFiles.Add(f);

				foreach (ImportedExternalProject.VirtualDirectory d in dir.Subdirectories.EnsureNotNull())
					LocateAllFilesRecursively(d, allFiles);
			}

			/// <summary>
			/// Offers Finish early only for a valid template choice; any exception during
			/// validation hides it.
			/// </summary>
			public override bool AlwaysShowFinishButton()
			{
				try
				{
					return RadioButtons.FromTemplate && CheckInputsAndReturnErrorIfAny() == null;
				}
				catch
				{
					return false;
				}
			}

			public CLanguageStandard SelectedLanguageStandard
			{
				get { return _SelectedLanguageStandard; }
				set { _SelectedLanguageStandard = value; OnPropertyChanged("SelectedLanguageStandard"); RaiseInputsValidChangedEvent();}
			}

			/// <summary>
			/// Rebuilds the list and reselects the saved standard, or "C++" when none is saved.
			/// Non-C++ standards are dropped when EffectiveCPPOnly is true. If the desired name is
			/// absent, index stays 0 and the first entry is chosen; e.g. a saved C-only standard
			/// under a C++-only test framework selects the first C++ entry. An empty list makes the
			/// indexing throw, which is caught, leaving the selection unchanged.
			/// </summary>
			private void UpdateLanguageStandard()
			{
				string desiredName = (string)_RegKey.GetValue("DefaultLanguageStandard") ?? "C++";
				LanguageStandards.Clear();
				int index = 0;
				foreach (var v in KnownFiles.LanguageStandards.Value)
				{
					if ((!v.CPP) && EffectiveCPPOnly)
						continue;

					LanguageStandards.Add(v);
					if (v.Name == desiredName)
						index = LanguageStandards.Count - 1;
				}

				try
				{
					SelectedLanguageStandard = LanguageStandards[index];
				}
				catch
				{
				}
			}

			/// <summary>
			/// Both flags depend on the Admin feature flag, which defaults to false.
			/// </summary>
			public bool HasTemplates => FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false);
			public bool HasTests => FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false);
			public string UserProjectTemplateFilter => "VisualKernel Project Templates|*.vkrnlxpt";
			/// <summary>
			/// MSBuild is offered only when the host major version is 10 or higher.
			/// </summary>
			public NewEmbeddedProjectSubsystem[] NewProjectSubsystems
			{
				get {
					if (HostHelpers.AppServices.Major2 >= 10)
						return new[]
						{
							NewEmbeddedProjectSubsystem.MSBuild,
							NewEmbeddedProjectSubsystem.CMake,
							NewEmbeddedProjectSubsystem.Make
						};
					else
						return new[]
						{
							NewEmbeddedProjectSubsystem.CMake,
							NewEmbeddedProjectSubsystem.Make
						};
				}
			}

			public NewEmbeddedProjectSubsystem NewProjectSubsystem
			{
				get { return _NewProjectSubsystem; }
				set { _NewProjectSubsystem = value; OnPropertyChanged("NewProjectSubsystem"); }
			}

			/// <summary>
			/// Called by the page when the framework selector changes and once by the constructor.
			/// It refreshes the C++-only binding, revalidates and rebuilds the standard list.
			/// </summary>
			internal void SelectedFrameworkChanged()
			{
				OnPropertyChanged(nameof(CPPOnlyFrameworkSelected));
				RaiseInputsValidChangedEvent();
				UpdateLanguageStandard();
			}

			public bool CPPOnlyFrameworkSelected => _TestFrameworkSelector.SelectedFrameworkObject?.CPPOnly == true;

			public string TemplateFile
			{
				get { return _TemplateFile; }
				set { _TemplateFile = value; OnPropertyChanged("TemplateFile"); RaiseInputsValidChangedEvent(); }
			}

			public string ImportedProjectPath
			{
				get { return _ImportedProject; }
				set { _ImportedProject = value; OnPropertyChanged("ImportedProjectPath"); RaiseInputsValidChangedEvent(); }
			}

			/// <summary>
			/// Rebuilds the standards because switching to or from UnitTest can change the C++-only
			/// filter.
			/// </summary>
			public NewProjectType NewProjectType
			{
				get { return _NewProjectType; }
				set
				{
					_NewProjectType = value; OnPropertyChanged("NewProjectType"); RaiseInputsValidChangedEvent();
					UpdateLanguageStandard();
				}
			}

			/// <summary>
			/// UnitTest is offered only with the Admin feature flag.
			/// </summary>
			public NewProjectType[] NewProjectTypes
			{
				get
				{
					if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
						return new[] { NewProjectType.Binary, NewProjectType.StaticLibrary, NewProjectType.UnitTest };
					else
						return new[] { NewProjectType.Binary, NewProjectType.StaticLibrary };
				}
			}

			public string TemplateDirectory => HostHelpers.GetProjectTemplateDirectory(true);

			/// <summary>
			/// Checked in order: template, import, then existing project (manual, CMake, otherwise
			/// makefile), else a new project. Binary and UnitTest both map to NewELF.
			/// </summary>
			public EmbeddedProjectType ProjectType
			{
				get
				{
					if (RadioButtons.FromTemplate)
						return EmbeddedProjectType.FromTemplate;

					if (RadioButtons.Import3rdParty)
						return EmbeddedProjectType.Imported3rdParty;

					if (RadioButtons.ExistingProject)
					{
						if (RadioButtons.ExistingManual)
							return EmbeddedProjectType.ImportWithCustomBuild;

						if (RadioButtons.ExistingCMake)
							return EmbeddedProjectType.ImportCMake;

						return EmbeddedProjectType.ImportIntoNewMakefile;
					}

					return NewProjectType == NewProjectType.StaticLibrary ? EmbeddedProjectType.NewStaticLibrary : EmbeddedProjectType.NewELF;
				}
			}

			public EmbeddedUserProjectTemplate ProjectTemplate { get; private set; }

			public bool PlaceAllObjectFilesTogether
			{
				get { return _PlaceAllObjectFilesTogether; }
				set { _PlaceAllObjectFilesTogether = value; OnPropertyChanged("PlaceAllObjectFilesTogether"); }
			}
			private bool _PlaceAllObjectFilesTogether;

			/// <summary>
			/// For templates, the result comes from ProjectTemplate, which only CommitPage sets;
			/// before that it is null and Make is returned.
			/// </summary>
			public NewEmbeddedProjectSubsystem EffectiveProjectSubsystem
			{
				get
				{
					if (RadioButtons.NewProject || RadioButtons.Import3rdParty)
						return NewProjectSubsystem;
					else if (RadioButtons.FromTemplate)
					{
						if (ProjectTemplate?.BuildSettings is UserProjectTemplate.MSBuildSettingsTemplate)
							return NewEmbeddedProjectSubsystem.MSBuild;
						else if (ProjectTemplate?.BuildSettings is UserProjectTemplate.CMakeBuildSettingsTemplate)
							return NewEmbeddedProjectSubsystem.CMake;
						else
							return NewEmbeddedProjectSubsystem.Make;
					}
					else if (RadioButtons.ExistingMSBuild)
						return NewEmbeddedProjectSubsystem.MSBuild;
					else if (RadioButtons.ExistingCMake)
						return NewEmbeddedProjectSubsystem.CMake;
					else
						return NewEmbeddedProjectSubsystem.Make;
				}
			}
			/// <summary>
			/// Null unless a new unit-test project is selected.
			/// </summary>
			public TestFrameworkDefinition TestFrameworkObject => (RadioButtons.NewProject && NewProjectType == NewProjectType.UnitTest) ? _TestFrameworkSelector.SelectedFrameworkObject : null;

			public bool MoveImportedProject { get; set; }
			public bool RenameImportedProject { get; set; }

			public List<IExternalProjectImporter> ProjectImporters { get; private set; }
			public IExternalProjectImporter SelectedImporter
			{
				get => _SelectedImporter;
				set
				{
					_SelectedImporter = value;
					OnPropertyChanged(nameof(SelectedImporter));
					RaiseInputsValidChangedEvent();
				}
			}
			private IExternalProjectImporter _SelectedImporter;
			public ImportedExternalProject ImportedProject { get; private set; }

			/// <summary>
			/// Collapsed for host major versions 1 to 9; version 0 shows the item.
			/// </summary>
			public System.Windows.Visibility MSBuildItemVisibility
			{
				get
				{
					if (HostHelpers.AppServices.Major2 > 0 && HostHelpers.AppServices.Major2 < 10)
						return System.Windows.Visibility.Collapsed;
					else
						return System.Windows.Visibility.Visible;
				}
			}

			/// <summary>
			/// Importers load once; later calls only re-raise the change notification.
			/// </summary>
			public void Load3rdPartyImporters()
			{
				if (ProjectImporters == null)
					ProjectImporters = HostHelpers.BspManager.LoadProjectImporters();

				OnPropertyChanged(nameof(ProjectImporters));
			}

			/// <summary>
			/// Only http or https URLs are opened; anything else is ignored.
			/// </summary>
			public void ShowImporterHelp()
			{
				var url = SelectedImporter?.HelpURL;
				if (url != null && (url.StartsWith("http://") || url.StartsWith("https://")))
					System.Diagnostics.Process.Start(url);
			}
		}
	}
}
