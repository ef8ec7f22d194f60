/// <summary>
/// Describes a change to source files that may require open files to be parsed again.
/// </summary>
public class SourceChangeInfo
{
}
