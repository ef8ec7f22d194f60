/*
 * Registers a load-time issue when the CMake tool cannot be located, and offers a repair that
 * installs it on request. MapPath only looks the tool up; the nested repair performs the install
 * and then reports an environment-setup outcome.
 */
using MeldeTia.Tools;
using VisualGDB.Backend.ProjectLoadChecks;

internal partial class CMakePackageCheck : IPathMapper2
{
    public JobState MapPath(IComponentHost context)
    {
        if (context.Owner == null)
            return JobState.None;

        if (string.IsNullOrEmpty(AppDirectories.GetToolPath(AppDirectories.BuildTypeFlag.Default, AppDirectories.ArduinoToolIds.LocateOnly)))
            context.Initialize(default(MissingCMakeKey), ErrorCode2.Value4, new MissingCMakeRepair(), ToggleState3.On);

        return JobState.None;
    }

    class MissingCMakeRepair : IRepairable
    {
        public string Title => "Missing CMake";

        public ProjectRepairPrompt Prompt => this.prompt;

        readonly ProjectRepairPrompt prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, "The CMake package required by this project is missing", "Install", "Ignore");

        public void Repair(IDebugSessionCommands context, object property)
        {
            // A declined prompt leaves everything untouched; any other property, including none,
            // goes on to install.
            if (property is PromptAnswer choice)
                if (!choice.IsChosen)
                    return;

            AppDirectories.GetToolPath(AppDirectories.BuildTypeFlag.Default, AppDirectories.ArduinoToolIds.InstallIfMissing);
            context.Stop(RepairOutcome.EnvironmentSetup);
        }
    }
}
