/// <summary>
/// The project subsystem that a project's settings name: it opens the session that the project
/// context builds and deploys through.
/// </summary>
internal interface IBackendFactory : IValueConverter2
{
    IRemoteSession CreateSession(ProjectInfo2 project, DeploymentStage stage);

    /// <summary>
    /// Whether projects with these subsystem settings can be built on a remote machine.
    /// </summary>
    bool CanHandleRemoteBuilds(object currentSettings);
}
