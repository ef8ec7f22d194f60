/*
 * Inspects the MSBuild configuration matching the active session for two problems: a Makefile
 * configuration on the VisualGDB platform, and a toolchain profile whose .props files are missing.
 * Both are found by expanding six MSBuild macros in one call and splitting the result. The profile
 * repair corrects the remote build host for Linux-subsystem hosts and rewrites the profile files,
 * while the configuration warning has no repair action.
 */
using System;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.ProjectLoadChecks;

internal class MsBuildToolchainCheck : IPathMapper2
{
	class InconsistentConfigRepair : IRepairable
	{
		readonly ProjectRepairPrompt prompt;
		public string Title => "Inconsistent Configuration Type";
		public ProjectRepairPrompt Prompt => prompt;

		public InconsistentConfigRepair()
		{
			string message = "Found a non-MSBuild configuration using the VisualGDB platform. This is unsupported and may cause unexpected behavior. Please use the 'VisualGDB' platform for MSBuild configurations and other platform for non-MSBuild configurations.";
			prompt = new ProjectRepairPrompt.Simple(ProjectRepairPromptIcon.Warning, message);
		}

		public void Repair(IDebugSessionCommands context, object property)
		{
		}
	}

	class MissingProfileRepair : IRepairable
	{
		readonly ProjectRepairPrompt prompt;
		public string Title => "Missing Toolchain Profile";
		public ProjectRepairPrompt Prompt => prompt;

		public MissingProfileRepair(ManagedToolchain toolchain)
		{
			// The prompt is only built when the setting is Ask; MapPath skips this repair for No,
			// so for Yes the prompt stays null.
			if (HostHelpers.AppServices.AppSettings.Common.Other.RebuildMissingToolchainProfiles == VisualGDB.VisualGDBSettings.YesNoAsk.Ask)
			{
				prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Build,
					$"The {toolchain} toolchain is missing the .props files required by the MSBuild projects. VisualKernel can automatically regenerate them.",
					"Repair", "Ignore");
			}
		}

		public void Repair(IDebugSessionCommands context, object property)
		{
			// A declined prompt stops here; a missing answer proceeds with the repair.
			PromptAnswer choice = property as PromptAnswer;
			if (choice != null)
				if (!choice.IsChosen)
					return;

			var project = context.Project;
			string configName = context.CurrentSession?.Kind.NameIncludingPlatform;
			IVCConfiguration cfg = context.CurrentSession?.NativeProject.Configurations.FirstOrDefault(o => o.NameIncludingPlatform == configName);
			if (project == null || cfg == null)
				return;

			// For a Linux-subsystem host, a build host that expands to localhost is replaced by
			// the identity of the project's default remote host.
			if (project.DefaultRemoteHost?.Transport == TransportType.LinuxSubsystem && cfg.ExpandMacros("$(RemoteBuildHost)") == "localhost")
				cfg.SetCustomPropertyValue("ConfigurationGeneral", "RemoteBuildHost", HostFormatter.GetIdentity(project.DefaultRemoteHost).Id);

			MSBuildPropsWriter.SaveToolchainProfile(project.Toolchain2, project.DefaultHostContext, project.CommandTransformer, true);
			context.Stop(RepairOutcome.EnvironmentSetup);
		}
	}

	private struct ProfileRepairContext
	{
		public BSPEngine.ToolchainKey Key;
		public RemoteHostSettings Host;
	}

	public JobState MapPath(IComponentHost context)
	{
		if (!HostHelpers.AppServices.AppSettings.Common.ProjectLoadChecks.CheckMSBuildToolchains)
			return JobState.Completed;

		var configuration = context.Owner;
		if (configuration == null)
			return JobState.Completed;

		string configName = configuration.Kind.NameIncludingPlatform;
		var cfg = configuration.NativeProject.Configurations.FirstOrDefault(o => o.NameIncludingPlatform == configName);

		if (cfg != null)
		{
			// The macros are joined with '|' so one expansion yields all six values; indexes
			// follow the order written here, for example index 2 is the profile path, index 3 the
			// toolchain ID and index 5 the configuration type.
			var configMacros = (cfg.ExpandMacros("$(VisualGDBSettingsFile)|$(ToolchainDir)|$(ToolchainProfile)|$(ToolchainID)|$(ToolchainVersion)|$(ConfigurationType)")??"").Split('|');
			// Continues only on the VisualGDB platform, and only when the settings-file macro
			// expanded to a non-empty value with no unexpanded $( reference left.
			if (configMacros.Length == 6 && !System.String.IsNullOrEmpty(configMacros[0]) && configMacros[0].IndexOf($"$(") == -1 && cfg.PlatformName == "VisualGDB")
			{
				if (configMacros[5] == "Makefile")
				{
					context.Initialize(typeof(InconsistentConfigRepair), ErrorCode2.Value9, new InconsistentConfigRepair(), ToggleState3.Off);
				}
				else if (HostHelpers.AppServices.AppSettings.Common.Other.RebuildMissingToolchainProfiles != VisualGDB.VisualGDBSettings.YesNoAsk.No)
				{
					var profilePath = configMacros[2];
					var profileCacheRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\VisualGDB\\VisualKernel\\ToolchainProfiles";
					// Profiles under the local application data cache are checked even if their
					// directory no longer exists; a profile elsewhere is only checked if its
					// directory exists.
					bool isInProfileCache = profilePath.StartsWith(profileCacheRoot, StringComparison.InvariantCultureIgnoreCase);
					bool profileMissing = false;
					if(profilePath != "")
					{
						if(isInProfileCache || Directory.Exists(profilePath))
						{
							if (!MSBuildPropsWriter.HasToolchainProps(profilePath))
								profileMissing = true;
						}
					}
					// An empty profile path with a non-empty toolchain ID also counts as missing.
					if (profilePath == "" && configMacros[3] != "")
						profileMissing = true;

					var prj = context.Project;
					if (prj.Toolchain2 == null)
						return JobState.Running;

					if (profileMissing)
					{
						Logger.BuildMessageLog.Trace("Found a missing toolchain profile. Expanded var snapshot: " + string.Join("\n", configMacros));
						var info = new ProfileRepairContext {
							Key = context.Project.BuildKey,
							Host = context.Project.DefaultRemoteHost
						};
						context.Initialize(info, ErrorCode2.Value7, new MissingProfileRepair(prj.Toolchain2), ToggleState3.On);
					}
				}
			}
		}
		return JobState.None;
	}
}
