/// <summary>
/// Value converter that also resolves a build step host for a project and a remote session.
/// </summary>
internal interface IRequestHandler : IValueConverter2
{
    IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session);
}
