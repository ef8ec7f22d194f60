/*
 * Holds an alternative source-directory mapping that the user edits on this page, and reports it
 * only if the user changed it. ImportMapping starts from an empty mapping with an Unknown path
 * style and exposes the toolchain's own mapping alongside it. Validation text comes from the
 * editor's ErrorLineUpdated event and is returned by the input check.
 */
namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// Interaction logic for AdvancedPathMappingPage.xaml
	/// </summary>
	internal partial class AdvancedPathMappingPage : System.Windows.Controls.UserControl
	{
		public AdvancedPathMappingPage()
		{
			InitializeComponent();
			this.DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		private void PathMappingEditor_ErrorLineUpdated(string obj)
		{
			Controller.UpdateErrorLine(obj);
		}

		public class ControllerImpl : WPFWizardPageController
		{
			AdvancedPathMappingPage _Control;
			bool _Changed;
			VisualGDBProjectHelpers.SourceDirMapping _Mapping;
			
			VisualGDBProjectHelpers.SourceDirMapping _MappingFromToolchain;
			string _ErrorLine;
			public ControllerImpl(AdvancedPathMappingPage control) : base(control, "Path mapping (advanced)")
			{
				_Control = control;
			}

			public VisualGDBProjectHelpers.SourceDirMapping Mapping { get { return _Mapping; } set { _Mapping = value; OnPropertyChanged(nameof(Mapping)); } }
			public VisualGDBProjectHelpers.SourceDirMapping MappingFromToolchain { get { return _MappingFromToolchain; } set { _MappingFromToolchain = value; OnPropertyChanged(nameof(MappingFromToolchain)); } }
			public void ImportMapping(VisualGDB.Wizard.Toolchains.ToolchainDefinition toolchain)
			{
				Mapping = new VisualGDBProjectHelpers.SourceDirMapping { PathStyle = VisualGDBProjectHelpers.GDBPathStyle.Unknown };
				MappingFromToolchain = toolchain?.SourceDirMapping;
				// Cleared last because the Mapping assignment above has already set the flag
				// through OnPropertyChanged.
				_Changed = false;
			}

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				// Only Mapping counts as a change; setting MappingFromToolchain raises the
				// notification without marking the page changed.
				if (name == nameof(Mapping))
					_Changed = true;
			}
			public void ExportSettings(ref VisualGDB.Wizard.Common.CommonAdvancedSettings settings)
			{
				// An unchanged page exports null in place of the blank mapping.
				if (_Changed)
					settings.AlternativeSourceDirMapping = Mapping;
				else
					settings.AlternativeSourceDirMapping = null;
			}

			internal void UpdateErrorLine(string obj)
			{
				RaiseInputsValidChangedEvent();
				_ErrorLine = obj;
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				// Returns whatever the editor last reported; a null value means no error.
				return _ErrorLine;

			}
		}
	}
}
