/// <summary>
/// Makefile variable names for a project's target name and binary directory.
/// </summary>
public class ProjectVariableNames
{
    public static string TargetName = "TARGETNAME";
    public static string BinaryDir = "BINARYDIR";
}

/// <summary>
/// Names for the output target and its destination directory.
/// </summary>
public class OutputVariableNames
{
    public static string Target = "TARGET";
    public static string DestDir = "DESTDIR";
}
