using System;
using System.IO;
using VisualGDB.Backend.ProjectLoadChecks;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.WPF.Embedded;

/// <summary>
/// The load check of ESP-IDF projects: the ESP-IDF checkout the project builds against (named in
/// its legacy or CMake build settings) must be present next to its toolchain. A missing checkout
/// is reported, pointing the user at the settings page where another one can be chosen. Projects
/// without a toolchain are left to the missing-toolchain check.
/// </summary>
internal class ESPIDFEngineExtension : IPathMapper2
{
	/// <summary>Identifies the missing-checkout problem among the project's load problems.</summary>
	struct MissingCheckoutKey
	{
		public string Checkout;
	}

	public JobState MapPath(IComponentHost context)
	{
		var project = context.Project;
		if (project?.Toolchain2 == null)
			return JobState.None;

		var build = ((ProjectInfo2)project).ProjectConfiguration.Build;
		var checkout = (build as ESPIDFBuildSubsystemSettings)?.IDFCheckout ?? (build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.ESPIDFExtension?.IDFCheckout;
		if (checkout?.Subdirectory == null)
			return JobState.None;

		string path;
		try
		{
			path = EspIdfProjectSubsystem.GetCheckoutProjectPath(project, checkout);
		}
		catch (Exception)
		{
			path = null;
		}

		if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
			context.Initialize(new MissingCheckoutKey { Checkout = checkout.ToString() }, ErrorCode2.Value4, new MissingCheckoutRepair(checkout), ToggleState3.Off);
		return JobState.None;
	}

	class MissingCheckoutRepair : IRepairable
	{
		readonly IDFCheckoutDatabase.IDFCheckout _Checkout;
		readonly ProjectRepairPrompt _Prompt;

		public MissingCheckoutRepair(IDFCheckoutDatabase.IDFCheckout checkout)
		{
			_Checkout = checkout;
			_Prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, $"The ESP-IDF checkout this project uses ({checkout}) is missing", "Details", "Ignore");
		}

		public string Title => "Missing ESP-IDF checkout";

		public ProjectRepairPrompt Prompt => _Prompt;

		public void Repair(IDebugSessionCommands context, object property)
		{
			// A declined prompt leaves the project as it is.
			if (property is PromptAnswer choice && !choice.IsChosen)
				return;
			throw new Exception($"The ESP-IDF checkout {_Checkout} was not found. Please download it again, or select another checkout on the ESP-IDF Project page of the project properties.");
		}
	}
}
