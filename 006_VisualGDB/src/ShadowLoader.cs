using System.IO;
using System.Reflection;

/// <summary>
/// Loads an assembly from a copy of it, so the original file stays free: a project extension can
/// be rebuilt while the project that uses it is loaded.
/// </summary>
internal static class ShadowLoader
{
    public static Assembly Load(string assemblyPath)
    {
        string fullPath = Path.GetFullPath(assemblyPath);
        // Each version of the file (path and time of last write) gets its own copy, so a rebuilt
        // extension is loaded anew and an unchanged one reuses its copy.
        string version = fullPath.ToLowerInvariant().GetHashCode().ToString("x8") + "-" + File.GetLastWriteTimeUtc(fullPath).Ticks.ToString("x");
        string directory = Path.Combine(Path.GetTempPath(), "ShadowCopies", version);
        string copy = Path.Combine(directory, Path.GetFileName(fullPath));
        if (!File.Exists(copy))
        {
            Directory.CreateDirectory(directory);
            File.Copy(fullPath, copy, true);
        }
        return Assembly.LoadFrom(copy);
    }
}
