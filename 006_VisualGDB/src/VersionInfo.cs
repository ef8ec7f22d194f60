using System.Reflection;

/// <summary>
/// Version of this program, as reported in error and deadlock reports.
/// </summary>
public static class VersionInfo
{
    /// <summary>
    /// The file version of this assembly, or its assembly version where it has none.
    /// </summary>
    public static string GetVersion()
    {
        Assembly assembly = typeof(VersionInfo).Assembly;
        var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
        return fileVersion?.Version ?? assembly.GetName().Version.ToString();
    }
}
