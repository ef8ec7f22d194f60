/*
 * Backs a wizard page where the user chooses how a Linux project is created: from built-in
 * templates, by importing an existing project, or from a user template package. The page builds a
 * ControllerImpl and makes it the data context. The controller restores earlier choices from a
 * settings store. Every setter goes through OnPropertyChanged, whose switch sets off chained
 * updates: project type sets the build-system filter and picks a build system, that rebuilds the
 * matching templates and language standards, and the chosen standard then fills the template list.
 * On advancing, CommitPage checks the MSBuild choice, saves the choices and loads the chosen
 * template package.
 */
#pragma warning disable 1591

namespace VisualGDB.WPF.Wizards.Linux
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using ZalmeZa.Commands;
	using Backend;

	/// <summary>
	/// Interaction logic for LinuxProjectTypePage.xaml
	/// </summary>
	internal partial class LinuxProjectTypePage : UserControl
	{
		/// <summary>
		/// Passes a null project name through to the LinuxProjectTemplates collection built by the
		/// controller.
		/// </summary>
		public LinuxProjectTypePage() : this (null)
		{
		}

		public LinuxProjectTypePage(string projectName)
		{
			InitializeComponent();
			// The controller is created after InitializeComponent but before DataContext is set,
			// so the XAML bindings resolve against a fully built controller.
			this.Controller = new ControllerImpl(this, projectName);
			this.DataContext = this.Controller;
		}

		public ControllerImpl Controller { get; }

		private void ShowCMakeHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.CMake2);
		}

		/// <summary>
		/// Pairs a build system kind with its display text and a bit mask of the project categories
		/// it is offered for.
		/// </summary>
		public class LinuxBuildSystem
		{
			public BuildSystemType Type{ get; }
			public string Text { get; }
			/// <summary>
			/// Returning Text lets a list control show the display name without a template.
			/// </summary>
			public override string ToString() { return this.Text;  }
			public LinuxBuildSystem(BuildSystemType type, string name, BuildSystemCategory filter)
			{
				this.Type = type;
				this.Text = name;
				this.Categories = filter;
			}
			public BuildSystemCategory Categories;

			internal bool MatchesFilter(BuildSystemCategory filter)
			{
				// Any shared bit is enough. For example, Qt has Normal (1), so Library (2) gives 1
				// & 2 = 0 and hides it, while Normal gives 1 and shows it.
				return (this.Categories & filter) != BuildSystemCategory.None;
			}
		}

		public class ControllerImpl : WPFWizardPageController
		{
			/// <summary>
			/// Re-filtered and copied to an array on every read. The BuildSystemFilter setter
			/// raises a change for this property so bound lists refresh.
			/// </summary>
			public System.Collections.Generic.IEnumerable<LinuxBuildSystem> SupportedBuildSystems { get { return this._BuildSystems.Where(s => s.MatchesFilter(this._BuildSystemFilter)).ToArray(); } }
			/// <summary>
			/// Order matters: selection falls back to the first entry that passes the filter, so
			/// MSBuild wins whenever the stored default is filtered out.
			/// </summary>
			readonly LinuxBuildSystem[] _BuildSystems = new LinuxBuildSystem[]
			{
				new LinuxBuildSystem(BuildSystemType.MSBuild, "MSBuild", BuildSystemCategory.Normal | BuildSystemCategory.Python | BuildSystemCategory.Library | BuildSystemCategory.Test),
				new LinuxBuildSystem(BuildSystemType.Make, "GNU Make", BuildSystemCategory.Normal | BuildSystemCategory.Python | BuildSystemCategory.Library | BuildSystemCategory.Test),
				new LinuxBuildSystem(BuildSystemType.CMake, "CMake", BuildSystemCategory.Normal | BuildSystemCategory.Python | BuildSystemCategory.Library | BuildSystemCategory.Test),
				new LinuxBuildSystem(BuildSystemType.QMake, "Qt", BuildSystemCategory.Normal),
				new LinuxBuildSystem(BuildSystemType.Python, "Python code only", BuildSystemCategory.Python),
			};

			readonly RegistryStore _RegKey = new RegistryStore("Wizards\\Linux");
			/// <summary>
			/// These three start as true, and the constructor turns them off only when the stored
			/// value is exactly 0, so a missing entry keeps them on.
			/// </summary>
			bool _UseNinja = true;
			bool _ShowAdvancedOptionsEnabled = true;
			bool _UseCMakeProjectSubsystem = true;
			bool _ImportCmakeProject = true;

			public ControllerImpl(UIElement control, string projectName)
				: base(control, "Project Type")
			{
				this.VSIcon = Embedded.EmbeddedProjectTypePage.GetVSIcon(32);

				// Must be assigned before CreateNewProject is set below, because that setter runs
				// LocateMatchingTemplate, which reads these templates.
				this._ProjectTemplates = new LinuxProjectTemplates(projectName);

				// At this point NewProjectType still holds its default, Application, and
				// _DefaultBuildSystem still holds MSBuild, so this first cascade uses those
				// values.
				this.CreateNewProject = true;
				// Values are stored as ints, and any nonzero value means true. Setting the
				// property also writes the value straight back through the ShowAdvancedOptions
				// case.
				object obj = this._RegKey.GetValue("EnableAdvancedSettings");
				if (obj is int)
					this.ShowAdvancedOptions = (int)obj != 0;

				if (this._RegKey.GetValue("UseCMakeProjectSubsystem") is int cms)
					if (cms == 0)
						this.UseCMakeProjectSubsystem = false;

				if (this._RegKey.GetValue("UseNinja") is int nj)
					if (nj == 0)
						this.UseNinja = false;

				if (this._RegKey.GetValue("PlaceAllObjectFilesTogether") is int pat)
					this.PlaceAllObjectFilesTogether = pat != 0;

				// MSBuild is the default only when the host's major version is 10 or more. A
				// stored name overrides it if it parses, and a parse failure keeps the computed
				// default.
				this._DefaultBuildSystem = HostHelpers.AppServices.Major2 >= 10 ? BuildSystemType.MSBuild : BuildSystemType.Make;
				if (this._RegKey.GetValue("DefaultBuildSystem") is string s)
				{
					try
					{
						object o = Enum.Parse(typeof(BuildSystemType), s);
						if (o is BuildSystemType t)
							this._DefaultBuildSystem = t;
					}
					catch { }
				}
				// Can be null when the default is not in the current filter. The NewProjectType
				// assignment below runs OnTargetTypeChanged, which picks again with a fallback.
				this.SelectedBuildSystem = this.SupportedBuildSystems.FirstOrDefault(bs => bs.Type == this._DefaultBuildSystem);

				this.NewProjectType = NewProjectType.Application;
			}

			/// <summary>
			/// Every setter calls this override, so each case runs on every assignment, even when
			/// the value did not change. Some cases set other properties and so run further cases.
			/// </summary>
			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);

				switch (name)
				{
					// Templates are rebuilt first. OnTargetTypeChanged then sets
					// SelectedBuildSystem, which runs LocateMatchingTemplate again with the new
					// build system.
					case nameof(CreateNewProject):
						this.LocateMatchingTemplate();
						this.RaiseUpdatePageVisibilityEvent();
						this.RaiseInputsValidChangedEvent();
						this.OnTargetTypeChanged();
						break;
					case nameof(SelectedProjectTemplateUnexpanded):
						this.RaiseInputsValidChangedEvent();
						break;
					case nameof(NewProjectType):
						this.OnTargetTypeChanged();
						break;
					case nameof(ImportExistingProject):
						this.RaiseUpdatePageVisibilityEvent();
						break;
					case nameof(SelectedBuildSystem):
						this.LocateMatchingTemplate();
						break;
					case nameof(UseTemplate):
						// A template package carries its own settings, so advanced options are
						// switched off and disabled, and the file picker is pointed at template
						// packages.
						if (this.UseTemplate)
						{
							this.ShowAdvancedOptionsEnabled = this.ShowAdvancedOptions = false;
							this.TemplatePathFilter = "VisualKernel Project Templates|*.vkrnlxpt";
							this.TemplatePathInitialDirectory = HostHelpers.GetProjectTemplateDirectory(true);
						}
						else this.ShowAdvancedOptionsEnabled = true;
						this.RaiseUpdatePageVisibilityEvent();
						this.RaiseInputsValidChangedEvent();
						break;
					case nameof(SelectedStandard):
						// The selector shows only when there is more than one template. The first
						// template is preselected, and it is null when there is no list.
						this.ShowNormalTemplateSelector = (this.SelectedProjectTemplates?.Length ?? 0) > 1;
						this.SelectedProjectTemplateUnexpanded = this.SelectedProjectTemplates?.FirstOrDefault();
						this.MatchingTemplates = this.SelectedProjectTemplates;
						break;
					case nameof(TemplatePath):
						this.OnTemplatePathChanged();
						break;
					case nameof(ShowAdvancedOptions):
						this.RaiseUpdatePageVisibilityEvent();
						// Saved at once, unlike the other choices, which are saved only in
						// CommitPage.
						this._RegKey.SetValue("EnableAdvancedSettings", this.ShowAdvancedOptions ? 1 : 0);
						break;
					case nameof(SelectedFrameworkObject):
						this.RaiseInputsValidChangedEvent();
						break;
				}
			}

			public Backend.LinuxUserProjectTemplate ProjectTemplate { get; private set; } = null;
			/// <summary>
			/// Only Advance does any work. ProjectTemplate is cleared and then set again only in
			/// template mode, so readers should look at it only after this commit.
			/// </summary>
			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				if (commitMode == PageBase.CommitMode.Advance)
				{
					if (this.UseMSBuild && HostHelpers.AppServices.Major2 < 10)
						throw new Exception("Visual Studio 2008 does not support C/C++ MSBuild projects. Please upgrade to VS2010 or later.");

					// A null standard or build system is stored as null. LocateMatchingTemplate
					// then falls back to "C++", and the constructor keeps its computed default.
					this._RegKey.SetValue("DefaultLanguageStandard", this.SelectedStandard?.Name);
					this._RegKey.SetValue("UseCMakeProjectSubsystem", this.UseCMakeProjectSubsystem ? 1 : 0);
					this._RegKey.SetValue("UseNinja", this.UseNinja ? 1 : 0);
					this._RegKey.SetValue("DefaultBuildSystem", this.SelectedBuildSystem?.Type.ToString());
					this._RegKey.SetValue("PlaceAllObjectFilesTogether", this.PlaceAllObjectFilesTogether ? 1 : 0);

					this.ProjectTemplate = null;
					if (this.UseTemplate)
					{
						// The package is loaded again from TemplatePath instead of reusing the one
						// read for the host preview. It must be a Linux template that has project
						// settings.
						if (!(Backend.UserProjectTemplate.FromPackage(this.TemplatePath) is Backend.LinuxUserProjectTemplate tpl) || tpl.ProjectSettings == null)
							throw new Exception("The specified project template is not a Linux project template");

						// The user-edited host replaces the template's host only when both are
						// valid. Otherwise the template's host is kept.
						if (RemoteHostSettings.IsValid(tpl.ProjectSettings.BuildHost) && RemoteHostSettings.IsValid(this.TemplateBuildHost))
							tpl.ProjectSettings.BuildHost = this.TemplateBuildHost;

						if (RemoteHostSettings.IsValid(tpl.ProjectSettings.DeploymentHost) && RemoteHostSettings.IsValid(this.TemplateDeployHost))
							tpl.ProjectSettings.DeploymentHost = this.TemplateDeployHost;

						this.ProjectTemplate = tpl;
					}
				}
				base.CommitPage(commitMode);
			}

			readonly LinuxProjectTemplates _ProjectTemplates;
			BuildSystemType _DefaultBuildSystem;
			/// <summary>
			/// The Python check works both ways: a Python project needs a main script, and any
			/// other type must have none. The build system must match for every type.
			/// </summary>
			private bool IsMatchingTemplate(VisualGDB.Wizard.ProjectTemplate template, VisualGDB.Wizard.ExternalBuildSystemType selectedBuildSys)
			{
				if ((template.MainPythonScript != null) != (this.NewProjectType == NewProjectType.Python))
					return false;

				if ((this.NewProjectType == NewProjectType.SharedLibrary) && !template.DynamicLib)
					return false;

				if ((this.NewProjectType == NewProjectType.StaticLibrary) && !template.StaticLib)
					return false;

				if ((this.NewProjectType == NewProjectType.Application) && !template.App)
					return false;

				if (this.NewProjectType == NewProjectType.UnitTest && (!template.UnitTest || template.BuildSystem != selectedBuildSys) )
					return false;

				if (template.BuildSystem != selectedBuildSys)
					return false;

				return true;
			}

			/// <summary>
			/// The C list takes every template whose language is not Cpp, and the C++ list takes
			/// every template whose language is not C, so a template of any other language appears
			/// in both.
			/// </summary>
			VisualGDB.Wizard.ProjectTemplate[] _CTemplate;
			VisualGDB.Wizard.ProjectTemplate[] _CPPTemplate;
			private void LocateMatchingTemplate()
			{
				if (!this.CreateNewProject)
					return;

				// MSBuild and GNU Make both map to Make. A null selection is treated as MSBuild
				// and so also maps to Make.
				var selectedBuildSys = VisualGDB.Wizard.ExternalBuildSystemType.Make;
				BuildSystemType fmt = this.SelectedBuildSystem?.Type ?? BuildSystemType.MSBuild;
				switch (fmt)
				{
					case BuildSystemType.CMake: selectedBuildSys = VisualGDB.Wizard.ExternalBuildSystemType.CMake; break;
					case BuildSystemType.QMake: selectedBuildSys = VisualGDB.Wizard.ExternalBuildSystemType.QMake; break;
					case BuildSystemType.Python: selectedBuildSys = VisualGDB.Wizard.ExternalBuildSystemType.None; break;
				}

				var b = this._ProjectTemplates.Templates.Where(t => this.IsMatchingTemplate(t, selectedBuildSys)).ToArray();
				this._CTemplate = b.Where(t => t.Language != VisualGDB.Wizard.TemplateLanguage.Cpp).ToArray();
				this._CPPTemplate = b.Where(t => t.Language != VisualGDB.Wizard.TemplateLanguage.C).ToArray();
				// When nothing matches, both lists get a single empty-project template, so neither
				// list is empty after this method runs.
				if (this._CTemplate.Length == 0 && this._CPPTemplate.Length == 0)
					this._CTemplate = this._CPPTemplate = (new VisualGDB.Wizard.ProjectTemplate[] { new VisualGDB.Wizard.ProjectTemplate() { Name = "Empty project", Description = "An empty project containing no source files.", BuildSystem = selectedBuildSys} });
				// The stored standard name from the last commit, or "C++" when nothing is stored.
				string defLang = ((string)this._RegKey.GetValue("DefaultLanguageStandard")) ?? "C++";
				List<VisualGDB.Wizard.Windows.CLanguageStandard> ss = new System.Collections.Generic.List<VisualGDB.Wizard.Windows.CLanguageStandard>();
				VisualGDB.Wizard.Windows.CLanguageStandard sd = null;
				// Only standards whose language has templates are offered. If the stored name is
				// not among them, sd stays null.
				foreach (var l in KnownFiles.LanguageStandards.Value)
					if ((l.CPP ? this._CPPTemplate : this._CTemplate).Length != 0)
					{
						ss.Add(l);
						if (l.Name == defLang)
							sd = l;
					}
				this.SupportedLanguageStandards = ss.ToArray();
				// Setting this runs the SelectedStandard case, which fills MatchingTemplates and
				// preselects a template.
				this.SelectedStandard = sd;
			}

			/// <summary>
			/// Returns the first failing check's message, or null when the inputs are valid.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (this.CreateNewProject && this.SelectedProjectTemplate == null)
					return "Please select a project template from the list";

				if (this.UseTemplate)
				{
					string s = this.TemplatePath;
					if (string.IsNullOrEmpty(s) || !System.IO.File.Exists(s))
						return "Please specify a valid project template file";
				}

				if (this.CreateNewProject && this.NewProjectType == NewProjectType.UnitTest && this.SelectedFrameworkObject == null)
					return "Please select a test framework";

				return null;
			}

			/// <summary>
			/// Template mode comes first, then import, then the new-project type. Application is
			/// the fall-through result.
			/// </summary>
			public VisualGDB.Wizard.Linux.LinuxProjectType ProjectType
			{
				get
				{
					if (this.UseTemplate)
						return VisualGDB.Wizard.Linux.LinuxProjectType.FromTemplate;

					if (this.ImportExistingProject)
						return this.ImportCmakeProject ? VisualGDB.Wizard.Linux.LinuxProjectType.ImportCMakeProject : VisualGDB.Wizard.Linux.LinuxProjectType.ImportExistingProject;

					if (this.NewProjectType == NewProjectType.StaticLibrary)
						return VisualGDB.Wizard.Linux.LinuxProjectType.NewStaticLibrary;

					if (this.NewProjectType == NewProjectType.SharedLibrary)
						return VisualGDB.Wizard.Linux.LinuxProjectType.NewDynamicLibrary;

					if (this.NewProjectType == NewProjectType.Python)
						return VisualGDB.Wizard.Linux.LinuxProjectType.Python;

					if (this.NewProjectType == NewProjectType.UnitTest)
						return VisualGDB.Wizard.Linux.LinuxProjectType.NewUnitTest;

					return VisualGDB.Wizard.Linux.LinuxProjectType.NewApp;
				}
			}

			public bool IsNewProject { get { return this.CreateNewProject || this.UseTemplate; } }

			public VisualGDB.Wizard.Windows.CLanguageStandard CLanguageStandardFlag => this.SelectedStandard;

			/// <summary>
			/// Null when importing or when using a package. With no standard selected it picks the
			/// C++ list, and it returns null when both lists are still unset or the chosen list is
			/// empty.
			/// </summary>
			public VisualGDB.Wizard.ProjectTemplate[] SelectedProjectTemplates
			{
				get
				{
					if (!this.IsNewProject || this.UseTemplate)
						return null;

					bool cpp = this.SelectedStandard?.CPP ?? true;
					var t = cpp ? this._CPPTemplate : this._CTemplate;
					if (t == null)
						t = this._CPPTemplate ?? this._CTemplate;
					if (t == null || t.Length == 0)
						return null;

					return t;
				}
			}
			public VisualGDB.Wizard.ProjectTemplate SelectedProjectTemplate
			{
				get
				{
					if (!this.IsNewProject)
						return null;

					// Expands the template's commands on every read instead of caching the result.
					return this._ProjectTemplates.ExpandTemplateCommands(this.SelectedProjectTemplateUnexpanded);
				}
			}

			/// <summary>
			/// Application maps to Normal, Python to Python, and both library kinds to Library.
			/// UnitTest falls into the last branch and gets Test.
			/// </summary>
			void OnTargetTypeChanged()
			{
				if (this.NewProjectType == NewProjectType.Application)
					this.BuildSystemFilter = BuildSystemCategory.Normal;
				else if (this.NewProjectType == NewProjectType.Python)
					this.BuildSystemFilter = BuildSystemCategory.Python;
				else if (this.NewProjectType == NewProjectType.StaticLibrary || this.NewProjectType == NewProjectType.SharedLibrary)
					this.BuildSystemFilter = BuildSystemCategory.Library;
				else
					this.BuildSystemFilter = BuildSystemCategory.Test;

				// Example: a Python project with the default CMake keeps CMake, because CMake has
				// the Python bit. With the default Qt, it falls back to MSBuild, the first entry
				// that passes.
				this.SelectedBuildSystem = this.SupportedBuildSystems.FirstOrDefault(s => s.Type == this._DefaultBuildSystem) ?? this.SupportedBuildSystems.FirstOrDefault();
				this.RaiseUpdatePageVisibilityEvent();
			}

			public bool EnableAdvancedPage => this.ShowAdvancedOptions;

			/// <summary>
			/// A package that is not a Linux template disables both host editors. An exception
			/// leaves the host fields as they were, and inputs are revalidated in every case.
			/// </summary>
			void OnTemplatePathChanged()
			{
				try
				{
					var pkg = Backend.UserProjectTemplate.FromPackage(this.TemplatePath);
					if (!(pkg is Backend.LinuxUserProjectTemplate tpl) || tpl.ProjectSettings == null)
					{
						this.TemplateBuildHostEnabled = this.TemplateDeployHostEnabled = false;
						return;
					}

					if (RemoteHostSettings.IsValid(tpl.ProjectSettings.BuildHost))
					{
						this.TemplateBuildHost = tpl.ProjectSettings.BuildHost;
						this.TemplateBuildHostEnabled = true;
					}
					else
					{
						this.TemplateBuildHostEnabled = false;
						this.TemplateBuildHost = null;
					}

					if (RemoteHostSettings.IsValid(tpl.ProjectSettings.DeploymentHost))
					{
						this.TemplateDeployHost = tpl.ProjectSettings.DeploymentHost;
						this.TemplateDeployHostEnabled = true;
					}
					else
					{
						this.TemplateDeployHostEnabled = false;
						this.TemplateDeployHost = null;
					}
				}
				catch
				{
				}
				this.RaiseInputsValidChangedEvent();
			}

			/// <summary>
			/// Valid settings are shown and enabled. Otherwise the editor is disabled and cleared.
			/// </summary>
			private void FindBestConnection(RemoteHostEditControl control, RemoteHostSettings settings)
			{
				if (RemoteHostSettings.IsValid(settings))
				{
					control.Settings = settings;
					control.Enabled = true;
					return;
				}

				control.Enabled = false;
				control.Settings = null;
			}

			/// <summary>
			/// Finish is offered early only in template mode with valid inputs. Any exception from
			/// validation counts as false.
			/// </summary>
			public override bool AlwaysShowFinishButton()
			{
				try
				{
					return this.UseTemplate && this.CheckInputsAndReturnErrorIfAny() == null;
				}
				catch { return false; }
			}

			/// <summary>
			/// Null unless a new unit-test project is being created.
			/// </summary>
			public VisualGDB.TestEngine.TestFrameworkDefinition TestFrameworkObject => (this.CreateNewProject && this.NewProjectType == NewProjectType.UnitTest) ? this.SelectedFrameworkObject : null;

			#region Controller's properties
			/// <summary>
			/// For a new project this checks the selected build system. In template mode it checks
			/// the committed package's build settings, and for an import it is false.
			/// </summary>
			public bool UseMSBuild => this.CreateNewProject ? this.SelectedBuildSystem?.Type == LinuxProjectTypePage.BuildSystemType.MSBuild : (this.UseTemplate && this.ProjectTemplate?.BuildSettings is UserProjectTemplate.MSBuildSettingsTemplate);

			public bool UseNinja { get { return this._UseNinja; } set { this._UseNinja = value; this.OnPropertyChanged(nameof(UseNinja)); } }

			public VisualGDB.Wizard.ProjectTemplate SelectedProjectTemplateUnexpanded
			{
				get { return this._SelectedProjectTemplateUnexpanded; }
				// IsCMake and ShowNinjaSelector depend on this template, so bound views are told
				// to re-read them.
				set { this._SelectedProjectTemplateUnexpanded = value; this.OnPropertyChanged(nameof(SelectedProjectTemplateUnexpanded)); this.OnPropertyChanged(nameof(IsCMake)); this.OnPropertyChanged(nameof(ShowNinjaSelector)); }
			}

			public bool ShowNormalTemplateSelector { get { return this._ShowNormalTemplateSelector; } set { this._ShowNormalTemplateSelector = value; this.OnPropertyChanged(nameof(ShowNormalTemplateSelector)); } }

			public VisualGDB.Wizard.Windows.CLanguageStandard SelectedStandard
			{
				get { return this._SelectedStandard; }
				set { this._SelectedStandard = value; this.OnPropertyChanged(nameof(SelectedStandard)); }
			}

			public VisualGDB.Wizard.ProjectTemplate[] MatchingTemplates { get { return this._MatchingTemplates; } set { this._MatchingTemplates = value; this.OnPropertyChanged(nameof(MatchingTemplates)); } }

			public VisualGDB.Wizard.Windows.CLanguageStandard[] SupportedLanguageStandards { get { return this._SupportedLanguageStandards; } set { this._SupportedLanguageStandards = value; this.OnPropertyChanged(nameof(SupportedLanguageStandards)); } }

			VisualGDB.Wizard.ProjectTemplate _SelectedProjectTemplateUnexpanded;
			bool _ShowNormalTemplateSelector;
			VisualGDB.Wizard.Windows.CLanguageStandard _SelectedStandard;
			VisualGDB.Wizard.ProjectTemplate[] _MatchingTemplates;
			VisualGDB.Wizard.Windows.CLanguageStandard[] _SupportedLanguageStandards;

			public VisualGDB.TestEngine.TestFrameworkDefinition SelectedFrameworkObject
			{
				get { return this._SelectedFrameworkObject; }
				set { this._SelectedFrameworkObject = value; this.OnPropertyChanged(nameof(SelectedFrameworkObject)); this.RaiseInputsValidChangedEvent(); }
			}

			VisualGDB.TestEngine.TestFrameworkDefinition _SelectedFrameworkObject;

			public BuildSystemCategory BuildSystemFilter
			{
				get { return this._BuildSystemFilter; }
				// Does not change SelectedBuildSystem itself. OnTargetTypeChanged picks a new one
				// right after setting this.
				set { this._BuildSystemFilter = value; this.OnPropertyChanged(nameof(BuildSystemFilter)); this.OnPropertyChanged(nameof(this.SupportedBuildSystems)); }
			}

			public LinuxBuildSystem SelectedBuildSystem
			{
				get { return this._SelectedBuildSystem; }
				set { this._SelectedBuildSystem = value; this.OnPropertyChanged(nameof(SelectedBuildSystem)); this.OnPropertyChanged(nameof(IsCMake)); this.OnPropertyChanged(nameof(this.ShowNinjaSelector)); this.OnPropertyChanged(nameof(this.ShowLanguageStandard)); }
			}

			/// <summary>
			/// True for a CMake build system, or for a template flagged as CMake under another
			/// build system.
			/// </summary>
			public bool IsCMake => this.SelectedBuildSystem?.Type == BuildSystemType.CMake || (this.SelectedProjectTemplateUnexpanded?.IsCMake ?? false);

			/// <summary>
			/// The Ninja option shows for CMake and MSBuild only.
			/// </summary>
			public bool ShowNinjaSelector => this.IsCMake || this.SelectedBuildSystem?.Type == BuildSystemType.MSBuild;

			public bool ShowAdvancedOptionsEnabled { get { return this._ShowAdvancedOptionsEnabled; } set { this._ShowAdvancedOptionsEnabled = value; this.OnPropertyChanged(nameof(ShowAdvancedOptionsEnabled)); } }

			public bool ShowAdvancedOptions
			{
				get { return this._ShowAdvancedOptions; }
				set { this._ShowAdvancedOptions = value; this.OnPropertyChanged(nameof(ShowAdvancedOptions));}
			}

			public bool UseCMakeProjectSubsystem { get { return this._UseCMakeProjectSubsystem; } set { this._UseCMakeProjectSubsystem = value; this.OnPropertyChanged(nameof(UseCMakeProjectSubsystem)); } }

			/// <summary>
			/// Unit tests force the CMake project subsystem on in the NewProjectType setter, so the
			/// toggle is disabled for them.
			/// </summary>
			public bool CanToggleCMakeProjectSubsystem { get { return this.NewProjectType != NewProjectType.UnitTest; } }

			public bool PlaceAllObjectFilesTogether { get { return this._PlaceAllObjectFilesTogether; } set { this._PlaceAllObjectFilesTogether = value; this.OnPropertyChanged(nameof(PlaceAllObjectFilesTogether)); } }

			public bool ImportCmakeProject { get { return this._ImportCmakeProject; } set { this._ImportCmakeProject = value; this.OnPropertyChanged(nameof(ImportCmakeProject)); } }

			public bool ImportExistingProject
			{
				get { return this._ImportExistingProject; }
				set { this._ImportExistingProject = value; this.OnPropertyChanged(nameof(ImportExistingProject)); }
			}

			public bool IsUnitTestProject => this._NewProjectType == NewProjectType.UnitTest;

			/// <summary>
			/// False only when both the project type and the build system are Python.
			/// </summary>
			public bool ShowLanguageStandard => (this._NewProjectType != NewProjectType.Python) || this.SelectedBuildSystem?.Type != BuildSystemType.Python;

			public NewProjectType NewProjectType
			{
				get { return this._NewProjectType; }
				set
				{
					this._NewProjectType = value;
					// This runs OnTargetTypeChanged through the override before the notifications
					// below and before the subsystem is forced on.
					this.OnPropertyChanged(nameof(NewProjectType));
					this.OnPropertyChanged(nameof(IsUnitTestProject));
					this.OnPropertyChanged(nameof(ShowLanguageStandard));
					this.OnPropertyChanged(nameof(CanToggleCMakeProjectSubsystem));
					if (value == NewProjectType.UnitTest)
						this.UseCMakeProjectSubsystem = true;
				}
			}

			public NewProjectType[] NewProjectTypes
			{
				get
				{
					// Unit Test is offered only when the Admin feature flag is enabled.
					if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
						return new NewProjectType[] { NewProjectType.Application, NewProjectType.SharedLibrary, NewProjectType.StaticLibrary, NewProjectType.Python, NewProjectType.UnitTest };
					return new NewProjectType[] { NewProjectType.Application, NewProjectType.SharedLibrary, NewProjectType.StaticLibrary, NewProjectType.Python };
				}
			}

			public bool CreateNewProject { get { return this._CreateNewProject; } set { this._CreateNewProject = value; this.OnPropertyChanged(nameof(CreateNewProject)); } }

			public bool TemplateDeployHostEnabled { get { return this._TemplateDeployHostEnabled; } set { this._TemplateDeployHostEnabled = value; this.OnPropertyChanged(nameof(TemplateDeployHostEnabled)); } }

			public RemoteHostSettings TemplateDeployHost { get { return this._TemplateDeployHost; } set { this._TemplateDeployHost = value; this.OnPropertyChanged(nameof(TemplateDeployHost)); } }

			public bool TemplateBuildHostEnabled { get { return this._TemplateBuildHostEnabled; } set { this._TemplateBuildHostEnabled = value; this.OnPropertyChanged(nameof(TemplateBuildHostEnabled)); } }

			public RemoteHostSettings TemplateBuildHost { get { return this._TemplateBuildHost; } set { this._TemplateBuildHost = value; this.OnPropertyChanged(nameof(TemplateBuildHost)); } }

			public string TemplatePathFilter { get { return this._TemplatePathFilter; } set { this._TemplatePathFilter = value; this.OnPropertyChanged(nameof(TemplatePathFilter)); } }

			public string TemplatePathInitialDirectory { get { return this._TemplatePathInitialDirectory; } set { this._TemplatePathInitialDirectory = value; this.OnPropertyChanged(nameof(TemplatePathInitialDirectory)); } }

			public string TemplatePath { get { return this._TemplatePath; } set { this._TemplatePath = value; this.OnPropertyChanged(nameof(TemplatePath)); } }

			public bool UseTemplate { get { return this._UseTemplate; } set { this._UseTemplate = value; this.OnPropertyChanged(nameof(UseTemplate)); } }

			public System.Windows.Media.Imaging.BitmapImage VSIcon { get; }

			BuildSystemCategory _BuildSystemFilter;

			LinuxBuildSystem _SelectedBuildSystem;
			bool _ShowAdvancedOptions;
			bool _PlaceAllObjectFilesTogether;

			bool _ImportExistingProject;
			NewProjectType _NewProjectType;
			bool _CreateNewProject;
			bool _TemplateDeployHostEnabled;
			RemoteHostSettings _TemplateDeployHost;
			bool _TemplateBuildHostEnabled;
			RemoteHostSettings _TemplateBuildHost;
			string _TemplatePathFilter;
			string _TemplatePathInitialDirectory;
			string _TemplatePath;
			bool _UseTemplate;
			#endregion
		}

		/// <summary>
		/// Kinds the page offers. Each one is mapped to an external build system type in
		/// LocateMatchingTemplate.
		/// </summary>
		public enum BuildSystemType { MSBuild, Make, CMake, QMake, Python}
		/// <summary>
		/// DisplayLabel gives the text shown to the user. Application is 0, so it is also the value
		/// of a fresh field.
		/// </summary>
		public enum NewProjectType
		{
			[DisplayLabel("Application")]
			Application,
			[DisplayLabel("Shared Library")]
			SharedLibrary,
			[DisplayLabel("Static Library")]
			StaticLibrary,
			[DisplayLabel("Python-based")]
			Python,

			[DisplayLabel("Unit Test")]
			UnitTest,
		}

		/// <summary>
		/// Each value is a separate bit, so LinuxBuildSystem combines them with | and MatchesFilter
		/// tests them with &amp;.
		/// </summary>
		public enum BuildSystemCategory
		{
			None = 0,
			Normal = 1,
			Library = 2,
			Test = 4,
			Python = 8,
		}
	}
}
#pragma warning restore 1591
