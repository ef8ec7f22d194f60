/*
 * Holds the project-type choice of a kernel module wizard in a controller that serves as the
 * page's data context. NewProject and ImportProject are two boolean views of a single SetupMode
 * field, and changing that field raises change notifications for all three properties, along with
 * validity and page-visibility events. The template list is built once, in the constructor, with
 * the first template preselected.
 */
using System.Linq;
using System.Windows.Controls;
using VisualGDB.Wizard;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
	/// <summary>
	/// The first page of the kernel module wizard: a new module from a template, or an existing
	/// module's sources imported; and whether the advanced kernel project subsystem is used.
	/// </summary>
	public partial class LinuxKernelModuleTypePage : UserControl
	{
		public LinuxKernelModuleTypePage(string projectName)
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this, projectName);
		}

		internal ControllerImpl Controller { get; }

		internal class ControllerImpl : WPFWizardPageController
		{
			WizardState.SetupMode _ProjectType = WizardState.SetupMode.Generated;
			ProjectTemplate _ProjectTemplate;
			bool _UseAdvancedSubsystem = true;

			public ControllerImpl(LinuxKernelModuleTypePage page, string projectName)
				: base(page, "Project type")
			{
				// If no templates are found, FirstOrDefault leaves the template null, and
				// validation then rejects a new project.
				Templates = new KernelModuleProjectTemplates(KernelToolsLocator.Instance.ToolsDirectory, projectName).Templates.ToArray();
				_ProjectTemplate = Templates.FirstOrDefault();
			}

			public ProjectTemplate[] Templates { get; }

			public WizardState.SetupMode ProjectType
			{
				get => _ProjectType;
				set
				{
					_ProjectType = value;
					OnPropertyChanged(nameof(ProjectType));
					OnPropertyChanged(nameof(NewProject));
					OnPropertyChanged(nameof(ImportProject));
					RaiseInputsValidChangedEvent();
					// Other wizard pages depend on the project type, so the wizard is told to
					// recompute which pages it shows.
					RaiseUpdatePageVisibilityEvent();
				}
			}

			public bool NewProject
			{
				get => _ProjectType == WizardState.SetupMode.Generated;
				// A true value switches the mode and false is ignored, so the mode changes only
				// when the other property is set to true.
				set { if (value) ProjectType = WizardState.SetupMode.Generated; }
			}

			public bool ImportProject
			{
				get => _ProjectType == WizardState.SetupMode.Imported;
				set { if (value) ProjectType = WizardState.SetupMode.Imported; }
			}

			/// <summary>The template of a new module; an imported module takes none.</summary>
			public ProjectTemplate ProjectTemplate
			{
				// The stored template is kept while importing, so switching back to a new project
				// restores it.
				get => NewProject ? _ProjectTemplate : null;
				set { _ProjectTemplate = value; OnPropertyChanged(nameof(ProjectTemplate)); RaiseInputsValidChangedEvent(); }
			}

			public bool UseAdvancedSubsystem
			{
				get => _UseAdvancedSubsystem;
				set { _UseAdvancedSubsystem = value; OnPropertyChanged(nameof(UseAdvancedSubsystem)); RaiseUpdatePageVisibilityEvent(); }
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (NewProject && _ProjectTemplate == null)
					return "Please select a project template";
				return null;
			}
		}
	}
}
