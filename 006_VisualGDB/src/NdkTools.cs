/// <summary>
/// Builds paths inside an Android NDK root, either from the NDK path in the application settings or
/// from one passed in; no method checks that the result exists, and each returns null when
/// Path.Combine throws.
/// </summary>
public class NdkTools {
    public static string NdkBuildPath {
        get {
            return BuildNdkBuildPath(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath);
        }
    }
    public static string BuildNdkBuildPath(string ndkPath) {
        try {
            return System.IO.Path.Combine(ndkPath, "ndk-build.cmd");
        } catch {
            return null;
        }
    }
    public static string SamplesPath {
        get {
            return BuildSamplesPath(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath);
        }
    }
    public static string BuildSamplesPath(string ndkPath) {
        try {
            return System.IO.Path.Combine(ndkPath, "samples");
        } catch {
            return null;
        }
    }
    /// <summary>
    /// Returns the NDK's gdbserver for devices of the architecture ("arm", "arm64", "x86"...)
    /// without checking that it exists.
    /// </summary>
    public static string BuildGdbServerPath(string ndkPath, string arch) {
        try {
            // For arch "arm" this gives <ndkPath>\prebuilt\android-arm\gdbserver\gdbserver, a file
            // with no extension.
            return System.IO.Path.Combine(ndkPath, "prebuilt\\android-" + arch + "\\gdbserver\\gdbserver");
        } catch {
            return null;
        }
    }
    public NdkTools() {
    }
}
