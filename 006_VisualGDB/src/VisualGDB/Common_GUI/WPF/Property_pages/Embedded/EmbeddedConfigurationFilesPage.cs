/*
 * Lets the user choose where the embedded project's memory list is taken from and whether the
 * generated configuration files are kept. The combo box is filled with every value of
 * EmbeddedMemoryListSource, and its selected item is the enum value itself, which Import sets and
 * Export reads back. Import disables the page when the project subsystem settings are not embedded
 * ones, and Export then writes nothing.
 */
using System;
using System.Linq;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// How the configuration files of an embedded project are produced: where the memory list
	/// comes from (the device definition or the linker script) and whether the generated files are
	/// kept for troubleshooting.
	/// </summary>
	internal class EmbeddedConfigurationFilesPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.ComboBox _MemoryListSource;
		readonly System.Windows.Controls.CheckBox _Troubleshoot;

		public EmbeddedConfigurationFilesPage()
		{
			AddHeading("Configuration Files");
			// The boxed enum values are the items themselves, so SelectedItem can be set from, and
			// tested against, an EmbeddedMemoryListSource directly.
			_MemoryListSource = AddCombo("Take the memory list from:", Enum.GetValues(typeof(EmbeddedMemoryListSource)).Cast<object>().ToArray());
			_Troubleshoot = AddCheck("Keep the generated configuration files for troubleshooting");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var project = settings?.Project as EmbeddedProjectSubsystemSettings;
			IsEnabled = project != null;
			// Without embedded settings the combo box shows DeviceDefinition.
			_MemoryListSource.SelectedItem = project?.MemoryListSource ?? EmbeddedMemoryListSource.DeviceDefinition;
			_Troubleshoot.IsChecked = project?.TroubleshootGeneratedConfigurationFiles ?? false;
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			if (!(settings?.Project is EmbeddedProjectSubsystemSettings project))
				return;
			// If nothing is selected, the stored source stays as it was rather than being reset.
			if (_MemoryListSource.SelectedItem is EmbeddedMemoryListSource source)
				project.MemoryListSource = source;
			project.TroubleshootGeneratedConfigurationFiles = _Troubleshoot.IsChecked == true;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x200010;
			public System.Drawing.Image Icon => Properties.Resources.custom_build_32;
			public string Title => "Configuration Files";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new EmbeddedConfigurationFilesPage();
				// The page is returned whatever TryUpdateProjectContext reports.
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
