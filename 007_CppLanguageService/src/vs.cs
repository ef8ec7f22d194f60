/// <summary>
/// Visual GDB build directory entries
/// </summary>
public class BuildVariableNames
{
	public BuildVariableNames() { }

	/// <summary>
	/// Variable names a makefile uses for the build target name and output binary directory.
	/// </summary>
	public static string TargetNameVariable = "TARGETNAME";
	public static string BinaryDirVariable = "BINARYDIR";
}

/// <summary>
/// Visual GDB post-link directive entries
/// </summary>
public class OutputVariableNames
{
	public OutputVariableNames() { }

	/// <summary>
	/// Variable names for the post-link target and destination directory.
	/// </summary>
	public static string TargetVariable = "TARGET";
	public static string DestDirVariable = "DESTDIR";
}
