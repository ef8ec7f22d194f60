using VisualGDB.Backend.ProjectLoadChecks;

/// <summary>
/// The load check of Arduino projects: Arduino projects build with the Arduino tools, so when
/// they are not installed the project offers to install them.
/// </summary>
internal class ArduinoPageProvider : IPathMapper2
{
	/// <summary>Identifies the missing-tools problem among the project's load problems.</summary>
	struct MissingArduinoToolsKey
	{
	}

	public JobState MapPath(IComponentHost context)
	{
		// LocateOnly only looks for the tools; no path means they are absent.
		if (ArduinoBuildSubsystem.EnsureArduinoTools(AppDirectories.ArduinoToolIds.LocateOnly) == null)
			context.Initialize(default(MissingArduinoToolsKey), ErrorCode2.Value4, new MissingArduinoToolsRepair(), ToggleState3.On);
		return JobState.None;
	}

	class MissingArduinoToolsRepair : IRepairable
	{
		readonly ProjectRepairPrompt _Prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, "The Arduino tools required to build this project are missing", "Install", "Ignore");

		public string Title => "Missing Arduino tools";

		public ProjectRepairPrompt Prompt => _Prompt;

		public void Repair(IDebugSessionCommands context, object property)
		{
			// A declined prompt leaves the project as it is; no answer at all means install.
			if (property is PromptAnswer choice && !choice.IsChosen)
				return;

			if (ArduinoBuildSubsystem.EnsureArduinoTools(AppDirectories.ArduinoToolIds.InstallIfMissing) != null)
				context.Stop(RepairOutcome.EnvironmentSetup);
		}
	}
}
