/// <summary>
/// Builds the path of bin\ant.bat under an Ant home, from the settings or passed in, returning null
/// if Path.Combine throws.
/// </summary>
public class AntTools {
    public static string AntPath {
        get {
            return BuildAntPath(HostHelpers.AppServices.AppSettings.Android.Tools.ANTPath);
        }
    }
    public static string BuildAntPath(string antHome) {
        try {
            return System.IO.Path.Combine(antHome, "bin\\ant.bat");
        } catch {
            return null;
        }
    }
    public AntTools() {
    }
}
