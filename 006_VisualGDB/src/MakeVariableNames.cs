/// <summary>
/// Names of the variables of a project's main makefile that the Make build subsystem reads and
/// overwrites.
/// </summary>
internal static class MakeVariableNames
{
	/// <summary>
	/// The C compiler the makefile builds with.
	/// </summary>
	public const string Compiler = "CC";

	/// <summary>
	/// The kind of binary linked: APP, STATIC or SHARED.
	/// </summary>
	public const string TargetType = "TARGETTYPE";

	/// <summary>
	/// The configuration whose output the makefile builds when make is run without one.
	/// </summary>
	public const string Output = "CONFIG";
}
