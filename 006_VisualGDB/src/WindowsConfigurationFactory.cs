/*
 * Builds a new Windows build configuration for an existing native project. A two-page wizard
 * collects the project type and the toolchain. The code then adds a make configuration and creates
 * build-subsystem settings for it. Finally it writes the settings files and stores the chosen
 * toolchain, with its GCC specs, in the new configuration's view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using GalleRio;

internal class WindowsConfigurationFactory : ISettingsResolver
{
	public IProjectConfigurationView ResolveSettings(ProjectContext3 projectContext, IProjectEditContext context, IProjectConfiguration configuration, string configurationName)
	{
		IVCProject project = configuration.NativeProject;
		ConfigurationResult settings = ShowCreationWizard(projectContext, project, configurationName);
		// The wizard returns null when cancelled, and the resolver returns null without changing
		// the project.
		if (settings == null)
			return null;

		// An existing build project is used as is; otherwise the selected factory creates an
		// executable target named after the project file.
		IBuildSubsystemFactory projectAccessor = settings.Summary.ExistingProject;
		if (projectAccessor == null)
		{
			if (settings.Summary.Factory == null)
				throw new Exception("Cannot create a new configuration - please select a project type");
			projectAccessor = settings.Summary.Factory.ResolveTarget(context, project.FullPath, Path.GetFileNameWithoutExtension(project.FullPath), VisualGDB.Backend.Subsystems.ProjectTargetType.Executable);
			if (projectAccessor == null)
				throw new Exception("Cannot create a new configuration - project creation failed");
		}

		IMakeConfiguration newConfig = project.AddMakeConfiguration(null, settings.Summary.ConfigurationName);

		IProjectConfigurationView engine = configuration.GetConfiguration(ConfigurationId.FromName(newConfig.NameIncludingPlatform), true);

		// Debug configurations merge the MSBuild tool flags into the defaults; others merge the
		// make tool flags.
		BSPEngine.ToolFlags flags = BSPEngine.ToolFlags.Default.Merge(settings.Summary.IsDebugConfiguration ? ProjectWizardBase.MSBuildToolFlags : ProjectWizardBase.MakeToolFlags);
		VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase subsystemInstance = projectAccessor.CreateSubsystemSettings(context, newConfig, settings.Summary.IsDebugConfiguration, settings.ToolchainInfo, flags, settings.ToolchainTestResult, BSPEngine.ToolchainType.Windows, settings.BuildSubsystemSettings, null, null, null);

		VisualGDB.VisualGDBProjectSettings2 settings2 = settings.CreateNewProjectSettingsStorage(newConfig, settings.Summary.ConfigurationName, subsystemInstance);
		ProjectWizardBase.WriteSettingsAndProgramFiles(newConfig, settings2, Path.GetDirectoryName(project.FullPath), Path.GetFileNameWithoutExtension(project.FullPath));

		// MainExecutable is set to the saved settings file's name, relative to the project
		// directory.
		newConfig.MainExecutable = "$(ProjectDir)" + Path.GetFileName(settings2.SavedFileName);
		newConfig.DisableDefaultIncludeDirs();

		RawGCCSpecs specs;
		// GCC specs come from the toolchain test when it produced custom ones; otherwise an empty
		// spec set is saved.
		if (settings.ToolchainTestResult != null && settings.ToolchainTestResult.CustomGCCSpecs != null)
			specs = settings.ToolchainTestResult.CustomGCCSpecs;
		else
			specs = new RawGCCSpecs();

		ToolchainKey key = settings.ToolchainInfo.Key;
		// The toolchain's ID and version are recorded as package information on the project.
		context.SetPackageInformation(new GalleRio.ProjectPackageInformation()
				  {
					  ToolchainID = key.ID,
					  ToolchainVersion = key.Version.ToString()
				  });

		// Writes the computed toolchain and specs into the new configuration view, which is then
		// returned to the caller.
		new BuildProjectContext(settings.ToolchainInfo.ComputedToolchain, specs, null).SaveRawToConfiguration(engine);

		return engine;
	}

	/// <summary>
	/// The two pages exchange data only through newSettings. ConfigurePage fills a page from it
	/// when the page is shown, and ExportData copies the page's values back when the user leaves
	/// it.
	/// </summary>
	private static ConfigurationResult ShowCreationWizard(ProjectContext3 projectContext, IVCProject project, string defConfName)
	{
		var newSettings = new ConfigurationResult();
		ConfigurationSettings extensionSettings = projectContext.ExtensionSettings;
		newSettings.Summary.ConfigurationName = defConfName;
		var bspSummaryPage = new VisualGDB.WPF.Wizards.Common.NewConfigurationSummaryPage(false).Controller;

		bspSummaryPage.ConfigurePage += delegate(VisualGDB.WPF.Wizards.WPFWizardPageController controller)
		{
			var factories = new List<IProjectTargetResolver>(projectContext.GetProjectFactories());
			// QMake project factories are removed from the project-type choices offered here.
			factories.RemoveAll(f => f is ProjectFileContext.QMakeProjectFactory);
			bspSummaryPage.LoadSettings(newSettings.Summary.ConfigurationName, extensionSettings, factories);
		};
		bspSummaryPage.ExportData += delegate { newSettings.Summary = bspSummaryPage.GetSettings(); };

		var compilerSelectionPage = new VisualGDB.WPF.Wizards.Windows.WindowsToolchainSelectionPage().Controller;
		compilerSelectionPage.ConfigurePage += delegate
		  {
			  // A toolchain picked earlier is reselected when the user returns to this page. The
			  // selected project factory's configuration is passed as the build helper, or null if
			  // no factory is selected.
			  if (newSettings.ToolchainInfo != null)
				  compilerSelectionPage.SelectedToolchain = newSettings.ToolchainInfo;
			  compilerSelectionPage.SetBuildHelper(newSettings.Summary.Factory == null ? null : newSettings.Summary.Factory.Configuration, false);
		  };

		compilerSelectionPage.ExportData += delegate
		{
			newSettings.ToolchainInfo = compilerSelectionPage.SelectedToolchain;
			newSettings.ToolchainTestResult = compilerSelectionPage.ToolchainTestResult;
			newSettings.BuildSubsystemSettings = compilerSelectionPage.BuildSubsystemSettings;
		};

		newSettings.ProjectDirectory = Path.GetDirectoryName(project.FullPath);

		VisualGDB.WPF.Wizards.WPFWizardWindow configurationCreationPage = new VisualGDB.WPF.Wizards.WPFWizardWindow("New Windows Configuration", bspSummaryPage, compilerSelectionPage);
		// Only a dialog result of true yields the collected settings; closing or cancelling gives
		// null.
		return HostHelpers.ShowWindowDialog(configurationCreationPage) == true ? newSettings : null;
	}

	/// <summary>
	/// The label this resolver shows in lists.
	/// </summary>
	public override string ToString()
	{
		return "Windows";
	}
}
