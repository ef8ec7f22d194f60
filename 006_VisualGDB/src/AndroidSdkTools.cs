/// <summary>
/// Resolves paths of Android SDK tools under an SDK root: each static property reads the SDK path
/// from the application settings and passes it to a matching Build or Find method, which callers
/// can also call with any other root. The Build methods only join a fixed relative path and never
/// check that the file exists, while the Find methods probe the disk and fall back from a fixed
/// location to versioned build-tools folders. Each method returns null instead of throwing when the
/// path cannot be built or searched.
/// </summary>
public class AndroidSdkTools {
    public static string AdbPath {
        get {
            return BuildAdbPath(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath);
        }
    }
    /// <summary>
    /// Path.Combine throws for a null root or, on the .NET Framework, one with invalid path
    /// characters; the catch turns either into a null result, as in the other Build methods.
    /// </summary>
    public static string BuildAdbPath(string sdkPath) {
        try {
            return System.IO.Path.Combine(sdkPath, "platform-tools\\adb.exe");
        } catch {
            return null;
        }
    }
    public static string AvdManagerPath {
        get {
            return BuildAvdManagerPath(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath);
        }
    }
    public static string BuildAvdManagerPath(string sdkPath) {
        try {
            return System.IO.Path.Combine(sdkPath, "AVD Manager.exe");
        } catch {
            return null;
        }
    }
    public static string AndroidBatPath {
        get {
            return BuildAndroidBatPath(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath);
        }
    }
    public static string BuildAndroidBatPath(string sdkPath) {
        try {
            return System.IO.Path.Combine(sdkPath, "tools\\android.bat");
        } catch {
            return null;
        }
    }
    public static string SdkManagerPath {
        get {
            return BuildSdkManagerPath(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath);
        }
    }
    public static string BuildSdkManagerPath(string sdkPath) {
        try {
            return System.IO.Path.Combine(sdkPath, "SDK Manager.exe");
        } catch {
            return null;
        }
    }
    public static string ZipalignPath {
        get {
            return FindZipalign(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath);
        }
    }
    /// <summary>
    /// Prefers tools\zipalign.exe; otherwise returns the first build-tools subfolder, in the order
    /// below, that holds zipalign.exe. A missing build-tools folder makes GetDirectories throw,
    /// which gives null.
    /// </summary>
    public static string FindZipalign(string sdkPath) {
        try {
            string toolsZipalign = System.IO.Path.Combine(sdkPath, "tools\\zipalign.exe");
            if (System.IO.File.Exists(toolsZipalign)) {
                return toolsZipalign;
            }
            string buildToolsDir = System.IO.Path.Combine(sdkPath, "build-tools");
            System.Collections.Generic.List<string> versionDirs = new System.Collections.Generic.List<string>(System.IO.Directory.GetDirectories(buildToolsDir));
            // Sorts folder names as strings in descending order, so "27.0.3" is tried before
            // "26.0.2"; the comparison is by characters, not by parsed version numbers.
            versionDirs.Sort((x, y) => y.CompareTo(x));
            foreach (string versionDir in versionDirs) {
                string candidate = System.IO.Path.Combine(versionDir, "zipalign.exe");
                if (System.IO.File.Exists(candidate)) {
                    return candidate;
                }
            }
            return null;
        } catch {
            return null;
        }
    }
    public static string AaptPath {
        get {
            return FindAapt(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath);
        }
    }
    public static string FindAapt(string sdkPath) {
        try {
            string platformToolsAapt = System.IO.Path.Combine(sdkPath, "platform-tools\\aapt.exe");
            if (System.IO.File.Exists(platformToolsAapt)) {
                return platformToolsAapt;
            }
            string buildToolsDir = System.IO.Path.Combine(sdkPath, "build-tools");
            string[] versionDirs = System.IO.Directory.GetDirectories(buildToolsDir);
            // These folders are not sorted: they are tried from last to first in whatever order
            // Directory.GetDirectories returns them.
            for (int i = versionDirs.Length - 1; i >= 0; i--) {
                string candidate = System.IO.Path.Combine(System.IO.Path.Combine(buildToolsDir, versionDirs[i]), "aapt.exe");
                if (System.IO.File.Exists(candidate)) {
                    return candidate;
                }
            }
            return null;
        } catch {
            return null;
        }
    }
    public static string[] DdmlibJars {
        get {
            return FindDdmlibJars(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath);
        }
    }
    public static string[] FindDdmlibJars(string sdkPath) {
        try {
            string ddmlib = System.IO.Path.Combine(sdkPath, "tools\\lib\\ddmlib.jar");
            if (System.IO.File.Exists(ddmlib)) {
                return new string[]{ddmlib};
            }
            // Without the unversioned jar, each ddmlib-*.jar is paired with the common jar of the
            // same suffix, e.g. tools\lib\ddmlib-22.0.jar with tools\lib\common-22.0.jar, and the
            // first pair whose common jar exists is returned.
            foreach (string versionedDdmlib in System.IO.Directory.GetFiles(System.IO.Path.Combine(sdkPath, "tools\\lib"), "ddmlib-*.jar")) {
                string common = versionedDdmlib.Replace("\\ddmlib-", "\\common-");
                if (System.IO.File.Exists(common)) {
                    return new string[]{versionedDdmlib, common};
                }
            }
            // With no pair found, the ddmlib.jar path is returned although the check above showed
            // it is absent; a missing tools\lib folder makes GetFiles throw, giving null instead.
            return new string[]{ddmlib};
        } catch {
            return null;
        }
    }
    public AndroidSdkTools() {
    }
}
