/// <summary>
/// A value converter that also creates a project deployer from project info, a remote session and a
/// build step host.
/// </summary>
internal interface IAddressResolver2 : IValueConverter2
{
    IProjectDeployer CreateDebugSession(ProjectInfo2 projectInfo, IRemoteSession session, IBuildStepHost host);
}
