/// <summary>
/// Holds the environment variable names TARGET and DESTDIR in static, writable fields.
/// </summary>
public class BuildEnvironmentNames
{
    public static string TargetVariable = "TARGET";
    public static string DestDirVariable = "DESTDIR";
}
