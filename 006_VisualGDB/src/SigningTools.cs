/// <summary>
/// Where the JDK tools that sign an Android app and talk to a device's Java side are: the Java
/// launcher, jarsigner, keytool and the JDK's tools.jar, all under the JDK directory of the
/// Android settings. A path that cannot be formed (no JDK directory set) is null.
/// </summary>
public static class SigningTools {
    static string JdkPath {
        get {
            return HostHelpers.AppServices.AppSettings.Android.Tools.JDKPath;
        }
    }
    static string InJdk(string relativePath) {
        try {
            return System.IO.Path.Combine(JdkPath, relativePath);
        } catch {
            return null;
        }
    }
    public static string JavaPath {
        get {
            return InJdk("bin\\java.exe");
        }
    }
    public static string JarSignerPath {
        get {
            return InJdk("bin\\jarsigner.exe");
        }
    }
    public static string JarKeyToolPath {
        get {
            return InJdk("bin\\keytool.exe");
        }
    }
    /// <summary>The JDK's tools.jar (with the debugger interface classes the debug launcher loads).</summary>
    public static string SignerJarPath {
        get {
            return InJdk("lib\\tools.jar");
        }
    }
}
