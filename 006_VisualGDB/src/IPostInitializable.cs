/// <summary>
/// A subsystem that adds its own variables once the project context has set up the rest.
/// </summary>
internal interface IPostInitializable
{
    void ExportBuildVariables(VariableManager variables);
}
