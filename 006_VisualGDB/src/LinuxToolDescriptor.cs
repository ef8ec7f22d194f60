using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using GalleRio;

/// <summary>
/// Adds a new Linux make configuration to an existing project through a three-page wizard
/// (summary, build and deployment machines with the toolchain, source placement); the Linux
/// counterpart of WindowsConfigurationFactory.
/// </summary>
internal class LinuxToolDescriptor : ISettingsResolver
{
	public IProjectConfigurationView ResolveSettings(ProjectContext3 projectContext, IProjectEditContext context, IProjectConfiguration configuration, string configurationName)
	{
		IVCProject project = configuration.NativeProject;
		ProjectSettingsBuilder settings = ShowCreationWizard(projectContext, project, configurationName);
		if (settings == null)
			return null;

		// Reuses the project's existing build subsystem if the wizard reported one; otherwise a
		// new accessor is created from the chosen factory.
		IBuildSubsystemFactory projectAccessor = settings.ConfigurationSummary.ExistingProject;
		if (projectAccessor == null)
		{
			if (settings.ConfigurationSummary.Factory == null)
				throw new Exception("Cannot create a new configuration - please select a project type");
			projectAccessor = settings.ConfigurationSummary.Factory.ResolveTarget(context, project.FullPath, Path.GetFileNameWithoutExtension(project.FullPath), VisualGDB.Backend.Subsystems.ProjectTargetType.Executable);
			if (projectAccessor == null)
				throw new Exception("Cannot create a new configuration - project creation failed");
		}

		IMakeConfiguration newConfig = project.AddMakeConfiguration(null, settings.ConfigurationSummary.ConfigurationName);
		IProjectConfigurationView engine = configuration.GetConfiguration(ConfigurationId.FromName(newConfig.NameIncludingPlatform), true);

		// As in the Windows wizard, debug configurations get the debug flags and the others the
		// release flags, merged over the flags chosen on the target page.
		var target = settings.TargetSettings;
		ToolFlags flags = (target.ToolFlags ?? ToolFlags.Default).Merge(settings.ConfigurationSummary.IsDebugConfiguration ? ProjectWizardBase.MSBuildToolFlags : ProjectWizardBase.MakeToolFlags);
		VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase subsystemInstance = projectAccessor.CreateSubsystemSettings(context, newConfig, settings.ConfigurationSummary.IsDebugConfiguration, target.ManagedToolchain, flags, target.ToolchainTestResult, ToolchainType.Linux, target.ExternalBuildSettings, null, null, target.BuildOnWindows ? null : target.BuildHost);

		VisualGDB.VisualGDBProjectSettings2 settings2 = settings.CreateProjectSettings(newConfig, settings.ConfigurationSummary.ConfigurationName, subsystemInstance);
		// Written before MainExecutable is set, since that value comes from the saved file name.
		ProjectWizardBase.WriteSettingsAndProgramFiles(newConfig, settings2, Path.GetDirectoryName(project.FullPath), Path.GetFileNameWithoutExtension(project.FullPath));

		newConfig.MainExecutable = "$(ProjectDir)" + Path.GetFileName(settings2.SavedFileName);
		newConfig.DisableDefaultIncludeDirs();

		// The specs found by the toolchain test, if it ran; otherwise empty specs.
		RawGCCSpecs specs = target.ToolchainTestResult?.Specs ?? new RawGCCSpecs();

		ToolchainKey key = target.ManagedToolchain.Key;
		context.SetPackageInformation(new GalleRio.ProjectPackageInformation()
		{
			ToolchainID = key.ID,
			ToolchainVersion = key.Version.ToString()
		});

		new BuildProjectContext(target.Toolchain, specs, null).SaveRawToConfiguration(engine);
		return engine;
	}

	/// <summary>
	/// Returns null when the wizard is cancelled; the export handlers fill in the result page by
	/// page.
	/// </summary>
	private static ProjectSettingsBuilder ShowCreationWizard(ProjectContext3 projectContext, IVCProject project, string defConfName)
	{
		var newSettings = new ProjectSettingsBuilder();
		ConfigurationSettings extensionSettings = projectContext.ExtensionSettings;
		newSettings.ConfigurationSummary.ConfigurationName = defConfName;
		string projectDirectory = Path.GetDirectoryName(project.FullPath);
		string projectName = Path.GetFileNameWithoutExtension(project.FullPath);

		var summaryPage = new VisualGDB.WPF.Wizards.Common.NewConfigurationSummaryPage(false).Controller;
		summaryPage.ConfigurePage += delegate
		{
			var factories = new List<IProjectTargetResolver>(projectContext.GetProjectFactories());
			summaryPage.LoadSettings(newSettings.ConfigurationSummary.ConfigurationName, extensionSettings, factories);
		};
		summaryPage.ExportData += delegate { newSettings.ConfigurationSummary = summaryPage.GetSettings(); };

		var targetPage = new VisualGDB.WPF.Wizards.Linux.LinuxTargetPage().Controller;
		targetPage.ConfigurePage += delegate
		{
			// The new configuration builds the project's existing sources as an application.
			targetPage.ApplyProjectType(VisualGDB.Wizard.Linux.LinuxProjectType.ImportExistingProject, null, newSettings.ConfigurationSummary.ProjectHelper, projectDirectory, null, null, false, false);
		};
		targetPage.ExportData += delegate { newSettings.TargetSettings = targetPage.TargetSettings; };

		var sourcePage = new VisualGDB.WPF.Wizards.Linux.SourceDisposition.LinuxSourceDispositionNewPage().Controller;
		sourcePage.ConfigurePage += delegate
		{
			var target = newSettings.TargetSettings;
			string masks = BSPEngine.LoadedBSP.Combine(target.ExternalBuildSettings?.FileTransferMasks ?? HostHelpers.AppServices.AppSettings.Common.Files.SourceTransferDefaultFileMasks, null, ";");
			// The sources already live in the project folder, so that folder stays the local one.
			sourcePage.SetCommonSettings(target.BuildOnWindows ? null : target.BuildHost, projectDirectory, projectName, projectDirectory, false, masks, false);
		};
		sourcePage.ExportData += delegate
		{
			string vsProjectDirectory = projectDirectory;
			newSettings.SourceDispositionSettings = sourcePage.ExportCommonSettings(ref vsProjectDirectory);
		};

		var window = new VisualGDB.WPF.Wizards.WPFWizardWindow("New Linux Configuration", summaryPage, targetPage, sourcePage);
		return HostHelpers.ShowWindowDialog(window) == true ? newSettings : null;
	}

	public override string ToString()
	{
		return "Linux";
	}
}
