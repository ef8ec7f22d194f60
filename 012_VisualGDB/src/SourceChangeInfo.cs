/// <summary>
/// Describes a change to source files that may require open files to be parsed again.
/// </summary>
public class SourceChangeInfo
{
	/// <summary>The project engine whose sources changed (null: none named).</summary>
	public IJalsaVioProject Project;
}
