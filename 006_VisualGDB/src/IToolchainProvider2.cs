/// <summary>
/// A named, versioned toolchain provider that finds import sources by name and gives their
/// definitions.
/// </summary>
public interface IToolchainProvider2
{
    string Name
    {
        get;
    }
    string Id
    {
        get;
    }
    string Version
    {
        get;
    }
    ToolchainImportSource FindToolchain(string name);
    VisualGDB.Wizard.Toolchains.ToolchainDefinition GetDefinition(ToolchainImportSource source);
}
