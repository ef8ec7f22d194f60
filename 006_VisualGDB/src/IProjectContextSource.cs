/// <summary>
/// Returns the most recent project context and reports whether a new one can be created.
/// </summary>
internal interface IProjectContextSource
{
    ProjectContext3 GetMostRecentProjectContext();
    bool CanCreateProjectContext { get; }
}
