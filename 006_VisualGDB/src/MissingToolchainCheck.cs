/*
 * Detects a project whose build toolchain key is set but whose toolchain did not resolve, and
 * offers to replace it. MapPath packs the key, default remote host and toolchain kind into a
 * ToolchainContext and registers it with a MissingToolchainRepair. That repair gets a replacement
 * key from the user's modal choice, an automated package download or the version selector, then
 * writes it into the project by whichever means the project supports.
 */
using System;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using static VisualGDB.Backend.DownloadablePackageCatalog;
using VisualGDB.Backend.ProjectLoadChecks;

internal class MissingToolchainCheck : IPathMapper2
{
	public struct ToolchainContext
	{
		public readonly BSPEngine.ToolchainKey Key;
		public readonly RemoteHostSettings Host;
		public readonly BSPEngine.ToolchainType Type;

		public ToolchainContext(BSPEngine.ToolchainKey key, RemoteHostSettings host, BSPEngine.ToolchainType type)
		{
			Key = key;
			Host = host;
			Type = type;
		}
	}

	class ToolchainSubstitution
	{
		public BSPEngine.ToolchainKey Key;
		public string Description;
		public override string ToString() => Description;

		/// <summary>
		/// Returns null when the old key has no ID. The description reads "downloaded" when the
		/// selector returned the same key and "substituted" when it picked another.
		/// </summary>
		public static ToolchainSubstitution Create(BSPEngine.ToolchainKey oldKey, BSPEngine.ToolchainKey newKey)
		{
			if (oldKey.ID == null)
				return null;
			return new ToolchainSubstitution
			{
				Key = newKey,
				Description = Equals(oldKey, newKey) ? "downloaded" : "substituted"
			};
		}
	}

	class MissingToolchainRepair : IRepairable
	{
		private readonly ToolchainContext toolchain;
		private readonly ProjectRepairPrompt prompt;

		public MissingToolchainRepair(ToolchainContext toolchain)
		{
			this.toolchain = toolchain;
			prompt = new ProjectRepairPrompt.ModalAction(ProjectRepairPromptIcon.Build, 
				$"The '{this.toolchain.Key}' toolchain is not installed.", 
				new Func<ProjectRepairPrompt.ModalActionContext, object>(CustomizeToolchain),
				"Resolve...");
		}

		private object CustomizeToolchain(ProjectRepairPrompt.ModalActionContext ctx)
		{
			var host = toolchain.Host;
			// The modal context may swap in a different host before the version is selected.
			ctx.SubstituteHost(ref host);

			var ver = HostHelpers.BspManager.ToolchainProviders.SelectToolchainVersionForProject(toolchain.Key, host, toolchain.Type, null);
			return ToolchainSubstitution.Create(toolchain.Key, ver);
		}

		public string Title => "Missing toolchain";

		public ProjectRepairPrompt Prompt => prompt;

		/// <summary>
		/// newKey comes from the first source that applies: a substitution chosen in the modal
		/// prompt, an unattended package install, or the interactive selector.
		/// </summary>
		public void Repair(IDebugSessionCommands context, object property)
		{
			BSPEngine.ToolchainKey newKey;
			if (property is ToolchainSubstitution custom)
			{
				newKey = custom.Key;
			}
			else if (HostHelpers.AppServices.IsUnattended)
			{
				// Unattended mode installs packages only when the host settings are not valid;
				// otherwise it fails at once.
				if (RemoteHostSettings.IsValid(toolchain.Host))
					throw new Exception("Missing toolchain:" + toolchain.Key);

				var match = context.CCHost.FindProgramPackage<ToolchainSummary>(toolchain.Key.ID, toolchain.Key.Version.ToString());
				if (match == null)
					throw new Exception("Don't know how to install " + toolchain.Key);
				var matches = PackageDownloader.DownloadUpdatesIfAvailableInAutomatedMode(new[] { match }, false);
				// Anything other than exactly one downloaded package, including none, cancels the
				// repair.
				if (matches.Count != 1)
					throw new OperationCanceledException();
				newKey = new BSPEngine.ToolchainKey(match.PackageID, BSPEngine.ToolchainVersion.TryParse(match.PackageVersion));
			}
			else
			{
				newKey = HostHelpers.BspManager.ToolchainProviders.SelectToolchainVersionForProject(toolchain.Key, toolchain.Host, toolchain.Type, null);
			}

			// When the key is unchanged nothing is rewritten and only the environment-setup
			// outcome is reported.
			if (!Equals(newKey, toolchain.Key))
			{
				var project = context.Project;
				project.GetBackendAs<EmbeddedProjectSubsystem>()?.ChangeToolchain(newKey);
				// A build subsystem that maps toolchains takes precedence; otherwise the ID is set
				// directly on build settings that carry one, and any other project type fails.
				var mapper = project.GetBuildSubsystemAs<IToolchainMapper>(false);
				if (mapper != null)
				{
					mapper.MapToolchains(context.CurrentSession, toolchain.Key, newKey);
				}
				else if (((ProjectInfo2)project).ProjectConfiguration.Build is VisualGDB.Backend.Subsystems.BuildSubsystemSettingsWithToolchain bsWithToolchain)
				{
					bsWithToolchain.ToolchainID = newKey;
				}
				else
				{
					throw new Exception("Don't know how to replace the toolchain ID for this project type");
				}
				context.Start(RepairOutcome.ToolchainChanged);
			}

			context.Stop(RepairOutcome.EnvironmentSetup);
		}
	}

	public JobState MapPath(IComponentHost context)
	{
		var project = context.Project;
		if (project.BuildKey.ID == null)
			return JobState.None;

		if (project.Toolchain2 != null)
			return JobState.None;

		var toolchain = new ToolchainContext(project.BuildKey, project.DefaultRemoteHost, project.ToolchainKind);
		context.Initialize(toolchain, ErrorCode2.Value3, new MissingToolchainRepair(toolchain), ToggleState3.Off);

		return JobState.None;
	}
}
