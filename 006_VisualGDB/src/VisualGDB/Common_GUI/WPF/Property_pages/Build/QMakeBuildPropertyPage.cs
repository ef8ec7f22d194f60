using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Build.QMake;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// How a QMake project is built: the configuration name passed to make, extra qmake
	/// arguments, where the generated Makefile is, whether the .pro file follows the project's
	/// source list, and the folder of generated files (fetched back after each build when asked).
	/// Projects built another way have nothing to edit here.
	/// </summary>
	internal class QMakeBuildPropertyPage : SimpleSettingsPageBase
	{
		readonly TextBox _ConfigurationName, _QMakeArguments, _MakeFile, _GeneratedFolder;
		readonly CheckBox _UpdateSources, _DownloadGenerated;

		public QMakeBuildPropertyPage()
		{
			_ConfigurationName = AddText("Make configuration name:");
			_QMakeArguments = AddText("Additional qmake arguments:");
			_MakeFile = AddText("Makefile (relative to the source directory):");
			_UpdateSources = AddCheck("Keep the source lists of the .pro file in step with the project");
			_GeneratedFolder = AddText("Subfolder of the build directory for generated files:");
			_DownloadGenerated = AddCheck("Download the generated files after each build");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var qmake = settings.Build as QMakeBuildSubsystemSettings;
			IsEnabled = qmake != null;
			if (qmake == null)
				return;
			_ConfigurationName.Text = qmake.MakeConfigurationName ?? "";
			_QMakeArguments.Text = qmake.QMakeAdditionalArguments ?? "";
			_MakeFile.Text = qmake.MakeFilePathRelativeToSourceDir ?? "";
			_UpdateSources.IsChecked = qmake.UpdateSourcesInQmakeFile;
			_GeneratedFolder.Text = qmake.GeneratedFilesFolder ?? "";
			_DownloadGenerated.IsChecked = qmake.DownloadGeneratedHeaders;
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			if (!(settings.Build is QMakeBuildSubsystemSettings qmake))
				return;
			qmake.MakeConfigurationName = NullIfEmpty(_ConfigurationName);
			qmake.QMakeAdditionalArguments = NullIfEmpty(_QMakeArguments);
			qmake.MakeFilePathRelativeToSourceDir = NullIfEmpty(_MakeFile) ?? "Makefile";
			qmake.UpdateSourcesInQmakeFile = _UpdateSources.IsChecked == true;
			qmake.GeneratedFilesFolder = NullIfEmpty(_GeneratedFolder);
			qmake.DownloadGeneratedHeaders = _DownloadGenerated.IsChecked == true;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x200000;
			public System.Drawing.Image Icon => Properties.Resources.hammer32;
			public string Title => "QMake Build Settings";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new QMakeBuildPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
