/// <summary>
/// A statement of a structured build file (a makefile or CMake statement, a flags entry) that
/// the property editors read and edit; Owner is the file or definition it comes from.
/// </summary>
public interface StatementBase
{
	IScopedSession Owner { get; }

	/// <summary>
	/// The BSP file that the statement was taken over from, or null for a statement written in
	/// its own file (the selectors leave taken-over statements out).
	/// </summary>
	string OriginalBSP { get; }
}
