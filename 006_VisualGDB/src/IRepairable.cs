/// <summary>
/// A repair offered by a project load check, with a title, a prompt and a Repair action.
/// </summary>
internal interface IRepairable
{
    string Title
    {
        get;
    }
    VisualGDB.Backend.ProjectLoadChecks.ProjectRepairPrompt Prompt
    {
        get;
    }
    void Repair(IDebugSessionCommands commands, object context);
}
