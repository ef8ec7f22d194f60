/// <summary>
/// A tests node for one project. UniqueID adds ":$tests" to the project's ID so it cannot collide
/// with the project node itself.
/// </summary>
class TestsEntry : BuildRequest3
{
    public readonly ProjectModel.BuildTarget Project;
    public readonly TestKind Kind;

    public string UniqueID => Project.UniqueID + ":$tests";

    public TestsEntry(ProjectModel.BuildTarget project, TestKind kind)
    {
        Project = project;
        Kind = kind;
    }

    public enum TestKind
    {
        None,
        Build,
        Flash,
        Test,
        Monitor,
        /// <summary>The project's unit tests are turned off; the node offers to enable them.</summary>
        Disabled
    }
}
