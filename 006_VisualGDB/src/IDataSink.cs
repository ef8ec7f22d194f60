/// <summary>
/// Takes property page providers through Add and exposes its project context.
/// </summary>
internal interface IDataSink
{
    ProjectContext3 Context { get; }
    void Add(IPropertyPageProvider2 provider);
}
