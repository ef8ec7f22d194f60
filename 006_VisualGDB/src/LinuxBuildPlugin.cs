using System;
using System.Collections.Generic;
using ZalmeZa.Commands;
using VisualGDB.Backend.ProjectLoadChecks;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// Load check of Linux projects: the build and deployment machines the project names must be
/// known here, i.e. an SSH host needs a saved connection and an alias a defined target. Each
/// unknown machine is reported; its repair offers to create the connection (or alias) now.
/// </summary>
internal class LinuxBuildPlugin : IPathMapper2
{
	/// <summary>Identifies one unknown machine among the project's load problems.</summary>
	struct UnknownHostKey
	{
		public string Host;
	}

	class MissingConnectionRepair : IRepairable
	{
		readonly RemoteHostSettings _Host;
		readonly ProjectRepairPrompt _Prompt;

		public MissingConnectionRepair(RemoteHostSettings host)
		{
			_Host = host;
			_Prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Linux, $"This project uses {host.UserFriendlyHostName}, for which no connection is configured on this computer.", "Configure", "Ignore");
		}

		public string Title => "Unknown remote host";

		public ProjectRepairPrompt Prompt => _Prompt;

		/// <summary>Opening the machine interactively offers to create its connection or alias and saves it.</summary>
		public void Repair(IDebugSessionCommands context, object property)
		{
			if (property is PromptAnswer choice && !choice.IsChosen)
				return;
			var factory = HostHelpers.AppServices.HostConnectionFactory;
			if (_Host.Transport == TransportType.Alias)
				factory.ResolveAlias(_Host, true);
			else
				using (factory.OpenTarget(_Host))
				{
				}
		}
	}

	public JobState MapPath(IComponentHost context)
	{
		if (!HostHelpers.AppServices.AppSettings.Common.ProjectLoadChecks.CheckRemoteHosts)
			return JobState.Completed;

		var project = context.Project as ProjectInfo2;
		var settings = project?.ProjectConfiguration.Project as LinuxProjectSubsystemSettings;
		if (settings == null)
			return JobState.None;

		var reported = new HashSet<string>();
		foreach (var host in new[] { settings.BuildHost, settings.DeploymentHost })
		{
			if (!RemoteHostSettings.IsValid(host) || IsKnown(host) || !reported.Add(host.ToString()))
				continue;
			context.Initialize(new UnknownHostKey { Host = host.ToString() }, ErrorCode2.Value1, new MissingConnectionRepair(host), ToggleState3.Off);
		}
		return JobState.None;
	}

	/// <summary>SSH hosts need a saved connection and aliases a target; other transports need nothing stored here.</summary>
	static bool IsKnown(RemoteHostSettings host)
	{
		var factory = HostHelpers.AppServices.HostConnectionFactory;
		switch (host.Transport)
		{
			case TransportType.SSH:
				return factory.HasSavedConnection(host.HostName, host.UserName);
			case TransportType.Alias:
				return factory.Aliases.GetTarget(host.HostName) != null;
			default:
				return true;
		}
	}
}
