using GalleRio;

/// <summary>
/// The project being edited when a build step's saved state is applied back: the project itself,
/// its file-list edit session, and where the chosen toolchain descriptor goes.
/// </summary>
internal interface IBuildContext
{
    ProjectContext4 Project { get; }
    IProjectEditContext EditContext { get; }
    void UpdateToolchainDescriptor(ToolchainDescriptor descriptor);
    /// <summary>The IDE's project the state is applied to (its loaded project object comes through GetReport).</summary>
    IProjectConfiguration Configuration { get; }
}
