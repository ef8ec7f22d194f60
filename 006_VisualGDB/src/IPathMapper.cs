/// <summary>
/// Maps one path to another; Initialize hands the mapper a status reporter.
/// </summary>
public interface IPathMapper
{
    string MapPath(string path);
    void Initialize(IStatusReporter reporter);
}
