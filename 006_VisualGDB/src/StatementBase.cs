/// <summary>
/// A statement of a structured build file (a makefile or CMake statement, a flags entry) that
/// the property editors read and edit; Owner is the file or definition it comes from.
/// </summary>
public interface StatementBase
{
	IScopedSession Owner { get; }
}
