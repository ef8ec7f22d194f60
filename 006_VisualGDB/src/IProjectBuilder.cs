/// <summary>
/// Turns a project of type _ProjectType and a build request into a project node.
/// </summary>
internal interface IProjectBuilder<_ProjectType> {
    IProjectNode2 Build(_ProjectType project, BuildRequest3 request);
}
