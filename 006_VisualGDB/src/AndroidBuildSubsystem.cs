/*
 * Builds and cleans an Android project in a fixed chain of steps: native code through ndk-build
 * (via the base runner), Java through Ant, and, for release builds with a keystore, signing with
 * jarsigner and aligning with zipalign. Each step returns false on failure, and Build or Clean
 * stops at the first false. The Android NDK subsystem passed in supplies the manifest path, the
 * NDK module path argument, a stand-alone check, and the frameworks. The Java reference
 * directories of those frameworks get Ant build files generated for them and are written into
 * project.properties by the makefile updater. GetApkName and QuoteArgument produce the file names
 * and quoted values for the signing and aligning command lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using GalleRio;
using VisualGDB.Backend;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using VisualGDB.Android.Frameworks;
using MeldeTia.Tools;

class AndroidBuildSubsystem : NdkBuildRunner, BuildRunner, IDisposable
{
    /// <summary>
    /// Per-configuration settings read by every step: debug or release, the JNI-only switch, custom
    /// actions, keystore, extra Ant arguments and clean options.
    /// </summary>
    AndroidBuildSubsystemSettings settings;
    readonly AndroidNDKBuildSubsystem projectReferencesSubsystem;
    /// <summary>
    /// The project's ExecutablePath, used as the project directory. It is Ant's working directory
    /// and holds build.xml, local.properties, project.properties and the bin folder with the APKs.
    /// </summary>
    readonly string fileSystemProjectDirectory;

    /// <summary>
    /// The manifest path is computed from the NDK subsystem with the project's command transformer
    /// before the base runner is constructed, because the base constructor needs it.
    /// </summary>
    public AndroidBuildSubsystem(ProjectContext4 project, AndroidBuildSubsystemSettings settings, AndroidNDKBuildSubsystem projectReferencesSubsystem)
        : base(project, settings, projectReferencesSubsystem.GetManifestPath(project.CommandTransformer))
    {
        this.settings = settings;
        fileSystemProjectDirectory = project.ExecutablePath;
        this.projectReferencesSubsystem = projectReferencesSubsystem;
    }

    /// <summary>
    /// Runs the build in this order: pre-build action, ndk-build, post-NDK action, Ant build-file
    /// generation for the project and the frameworks, the Ant debug or release target, signing and
    /// aligning, and the post-build action. Any false result ends the build with false.
    /// </summary>
    public bool Build(bool verbose, EventWaitHandle cancelOperation)
    {
        // Build and Clean both start with this gate check; when it fails, an error dialog is shown
        // and NotSupportedException is thrown instead of returning false.
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Debugger, false))
        {
            MessageDialogs.ShowError("Your edition of VisualGDB does not support Android projects.", new object[0]);
            throw new NotSupportedException();
        }

        //Compute some intermediate variables
        bool standAloneBuild = projectReferencesSubsystem.FindExecutableModule(Services) != null;

        //Run pre-build actions
        if (settings.CustomActions.PreBuildAction != null && !Services.RunCustomActions(settings.CustomActions.PreBuildAction, true))
            return false;

        // The debuggable flag is updated only when an Ant build will follow (neither JNI-only nor
        // stand-alone), and this happens before ndk-build runs.
        if (!settings.JNIOnlyBuild && !standAloneBuild)
            UpdateDebuggableFlag(settings.IsDebugConfiguration);

        //Compile the native code
        if (!RunNdkBuild(false, settings.IsDebugConfiguration, projectReferencesSubsystem.NdkModulePathArgument))
            return false;

        //Run post-JNI actions
        if (settings.CustomActions.PostNDKAction != null && !Services.RunCustomActions(settings.CustomActions.PostNDKAction, false))
            return false;

        // A JNI-only build ends after the post-NDK action, so the post-build action never runs for
        // it.
        if (settings.JNIOnlyBuild)
            return true;

        //If we're building a standalone project, stop here
        if (standAloneBuild)
        {
            // A project is stand-alone when the NDK subsystem finds an executable module. Such a
            // project also skips the Java steps and the post-build action.
            Services.WriteLine("Stand-alone application project detected. Skipping Java build.", VisualGDB.Backend.OutputLineType.Info);
            return true;
        }

        //Build the project itself
        if (!RunANTBuild(fileSystemProjectDirectory, Services))
            return false;

        //Build additional dependencies

        if (projectReferencesSubsystem.Frameworks != null)
            foreach (AndroidFramework framework in projectReferencesSubsystem.Frameworks)
            {
                // Frameworks without Java module directories are skipped. For the rest,
                // RunANTBuild only generates missing build.xml/local.properties and compiles
                // nothing, so a directory without build.xml is passed over.
                if (framework.JavaModuleDirectories == null)
                    continue;
                foreach (string externalBuildDir in framework.AbsoluteJavaReferenceDirectories)
                    if (File.Exists(Path.Combine(externalBuildDir, "build.xml")) && !RunANTBuild(externalBuildDir, Services))
                        return false;
            }

        // This is the Ant run that actually compiles and packages, using the configuration's debug
        // or release target.
        if (!RunOtherANTTarget(settings.IsDebugConfiguration ? "debug" : "release"))
            return false;

        //Automatic package signing
        if (!settings.IsDebugConfiguration)
        {
            // Signing must come before aligning, because zipalign reads the release-unsigned APK
            // that jarsigner has just signed in place.
            if (!string.IsNullOrEmpty(settings.KeystorePath))
            {
                if (!SignPackage())
                    return false;

                if (!AlignPackage())
                    return false;
            }
            else
                Services.WriteLine("Skipping signing and aligning the app as a keystore is not specified. This should be done manually before deploying the app.", VisualGDB.Backend.OutputLineType.Warning);
        }

        //Run post-build actions
        if (settings.CustomActions.PostBuildAction != null && !Services.RunCustomActions(settings.CustomActions.PostBuildAction, false))
            return false;

        return true;
    }

    /// <summary>
    /// Cleans in this order: ndk-build clean, Ant clean, extra directories, generated Ant files,
    /// then the post-clean action. A stand-alone project stops right after the native clean, so its
    /// post-clean action does not run.
    /// </summary>
    public bool Clean(EventWaitHandle cancelOperation)
    {
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Debugger, false))
        {
            MessageDialogs.ShowError("Your edition of VisualGDB does not support Android projects.", new object[0]);
            throw new NotSupportedException();
        }

        Services.TryVerifyToolchain();
        if (!RunNdkBuild(true, settings.IsDebugConfiguration, projectReferencesSubsystem.NdkModulePathArgument))
            return false;

        //If we're building a standalone project, stop here
        bool standAloneBuild = projectReferencesSubsystem.FindExecutableModule(Services) != null;
        if (standAloneBuild)
        {
            Services.WriteLine("Stand-alone application project detected. Skipping Java clean tasks.", VisualGDB.Backend.OutputLineType.Info);
            return true;
        }

        if (!settings.JNIOnlyBuild)
        {
            if (!RunOtherANTTarget("clean"))
                return false;
        }

        // This runs for JNI-only builds too; the Ant steps around it do not.
        if (!DeleteAdditionalDirectoriesOnClean())
            return false;

        if (!settings.JNIOnlyBuild)
            if (!DeleteANTFilesOnClean())
                return false;

        if (settings.CustomActions.PostCleanAction != null && !Services.RunCustomActions(settings.CustomActions.PostCleanAction, false))
            return false;

        return true;
    }

    /// <summary>
    /// Makes sure build.xml and local.properties exist in projectDir and returns true at once when
    /// both do. Otherwise it runs "android update project" with JAVA_HOME set. If that leaves the
    /// files missing, it retries with --target set to the lowest installed platform that is at
    /// least the manifest's minSdkVersion. Example: platforms android-10, android-19 and android-21
    /// with minSdkVersion 14 give android-19. The result of the retry is returned.
    /// </summary>
    static bool RunANTBuild(string projectDir, ProjectContext4 project)
    {
        string buildXml = Path.Combine(projectDir, "build.xml"), localProps = Path.Combine(projectDir, "local.properties");
        if (File.Exists(buildXml) && File.Exists(localProps))
            return true;

        project.WriteLine("build.xml/local.properties not found in " + projectDir + ". Running \"android update project\" to generate it...", VisualGDB.Backend.OutputLineType.Info);
        CommandLineAction ca = new CommandLineAction();
        ca.Environment = new ModifiedEnvirionment();
        ca.Environment.Records.Add(new ModifiedEnvirionment.Record("JAVA_HOME", HostHelpers.AppServices.AppSettings.Android.Tools.JDKPath));
        ca.Command = AndroidSdkTools.AndroidBatPath;
        ca.Arguments = string.Format("update project --path \"{0}\"", projectDir);
        // A missing tool is only logged; the command is still executed and its failure handled
        // below.
        if (!File.Exists(ca.Command))
            project.WriteLine("Cannot find " + ca.Command, VisualGDB.Backend.OutputLineType.Info);
        bool ret = project.ExecuteCommand(ca, BuildCommandKind.AfterMake, VisualGDBExtensibility.CommandFlags.None, true);
        if (ret && File.Exists(buildXml) && File.Exists(localProps))
            return true;

        string manifest = Path.Combine(projectDir, "AndroidManifest.xml");
        // Without a manifest there is no minimum SDK to choose a target from, so generation fails.
        if (!File.Exists(manifest))
            return false;

        AndroidManifest mf = new AndroidManifest(manifest, true);
        int minimalSDK = mf.MinSdkVersion;

        List<int> sdks = new List<int>();
        try
        {
            // Any error while enumerating the platforms folder is swallowed, leaving the list
            // empty so that the android-8 default below is used.
            foreach (string dir in Directory.GetDirectories(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath + "\\platforms"))
            {
                string name = Path.GetFileName(dir).ToLower();
                int num;
                // Folder names are lowercased before matching; names whose suffix is not an
                // integer, such as "android-L", are ignored.
                if (!name.StartsWith("android-") || !int.TryParse(name.Substring("android-".Length), out num))
                    continue;
                if (num >= minimalSDK)
                    sdks.Add(num);
            }
        }
        catch { }

        sdks.Sort();

        // Used when no installed platform matched; sdks[0] after sorting is the lowest matching
        // level.
        string toTry = "android-8";
        if (sdks.Count > 0)
            toTry = "android-" + sdks[0].ToString();

        project.WriteLine("Default build failed. Trying to force target to " + toTry + " . Please rebuild the project.", VisualGDB.Backend.OutputLineType.Error);
        ca.AppendArguments("--target " + toTry);
        return project.ExecuteCommand(ca, BuildCommandKind.AfterMake, VisualGDBExtensibility.CommandFlags.None, true);
    }

    /// <summary>
    /// Runs Ant with the given target in the project directory, setting JAVA_HOME, ANT_HOME and
    /// ANDROID_SDK_ROOT from the application's Android tool paths. Macro-expanded extra arguments
    /// from the settings are appended after the target.
    /// </summary>
    bool RunOtherANTTarget(string target)
    {
        CommandLineAction ca = new CommandLineAction();
        ca.Environment = new ModifiedEnvirionment();
        ca.Environment.Records.Add(new ModifiedEnvirionment.Record("JAVA_HOME", HostHelpers.AppServices.AppSettings.Android.Tools.JDKPath));
        ca.Environment.Records.Add(new ModifiedEnvirionment.Record("ANT_HOME", HostHelpers.AppServices.AppSettings.Android.Tools.ANTPath));
        ca.Environment.Records.Add(new ModifiedEnvirionment.Record("ANDROID_SDK_ROOT", HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath));
        ca.Command = AntTools.AntPath;
        ca.WorkingDirectory = fileSystemProjectDirectory;
        ca.Arguments = target;

        if (!string.IsNullOrEmpty(settings.AdditionalANTArguments))
            ca.AppendArguments(Services.CommandTransformer.ExpandMacros(settings.AdditionalANTArguments));

        // Only logged; ExecuteCommand still runs and reports the failure.
        if (!File.Exists(ca.Command))
            Services.WriteLine("Cannot find " + ca.Command, VisualGDB.Backend.OutputLineType.Error);

        return Services.ExecuteCommand(ca, BuildCommandKind.AfterMake, VisualGDBExtensibility.CommandFlags.None, true);
    }

    /// <summary>
    /// Deletes each entry of the macro-expanded, semicolon-separated list as a directory tree
    /// relative to the project directory. Empty entries and entries containing ".." are skipped.
    /// Errors for one entry are ignored and the rest are still processed, so this always returns
    /// true.
    /// </summary>
    bool DeleteAdditionalDirectoriesOnClean()
    {
        if (string.IsNullOrEmpty(settings.AdditionalDirectoriesToDeleteOnClean))
            return true;

        foreach (string dir in Services.CommandTransformer.ExpandMacros(settings.AdditionalDirectoriesToDeleteOnClean).Split(';'))
            try
            {
                if (string.IsNullOrEmpty(dir) || dir.Contains(".."))
                    continue;

                string fullPath = Path.Combine(fileSystemProjectDirectory, dir);
                Services.WriteLine("Deleting " + fullPath + " and all its contents.", VisualGDB.Backend.OutputLineType.Info);
                Directory.Delete(fullPath, true);
            }
            catch { }

        return true;
    }

    /// <summary>
    /// Deleting the generated build.xml and local.properties makes the next Build regenerate them
    /// through RunANTBuild. Delete errors are swallowed, so the method always returns true.
    /// </summary>
    bool DeleteANTFilesOnClean()
    {
        if (!settings.DeleteANTFilesOnClean)
            return true;
        string[] fileNames = { "build.xml", "local.properties" };
        foreach (string file in fileNames)
        {
            string filePath = Path.Combine(fileSystemProjectDirectory, file);
            Services.WriteLine("Deleting " + filePath, VisualGDB.Backend.OutputLineType.Info);
            try
            {
                File.Delete(filePath);
            }
            catch { }
        }
        return true;
    }

    /// <summary>
    /// Selects the suffix that GetApkName appends to the APK base name.
    /// </summary>
    enum ApkKind
    {
        Debug, DebugUnaligned, Release, ReleaseUnsigned
    };

    /// <summary>
    /// Builds bin\&lt;name&gt;-&lt;suffix&gt;.apk, where &lt;name&gt; is the project name attribute
    /// in build.xml. Example: name "MyApp" with ReleaseUnsigned gives
    /// &lt;projectDir&gt;\bin\MyApp-release-unsigned.apk. A missing build.xml, or any load or
    /// lookup error (a missing attribute throws on xn.Value), falls back to a name taken from the
    /// project directory path.
    /// </summary>
    string GetApkName(ApkKind state)
    {
        string apkTemplate = Path.Combine(fileSystemProjectDirectory, "bin");

        //Try to parse project name from build.xml
        string buildScript = Path.Combine(fileSystemProjectDirectory, "build.xml");
        try
        {
            if (File.Exists(buildScript))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading the script does not fetch external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(buildScript);
                XmlNode xn = doc.SelectSingleNode("project/@name");
                apkTemplate = Path.Combine(apkTemplate, xn.Value);
            }
            else
                apkTemplate = Path.Combine(apkTemplate, Path.GetDirectoryName(fileSystemProjectDirectory));
        }
        catch
        {
            apkTemplate = Path.Combine(apkTemplate, Path.GetDirectoryName(fileSystemProjectDirectory));
        }

        switch (state)
        {
            case ApkKind.DebugUnaligned:
                return apkTemplate + "-debug-unaligned.apk";
            case ApkKind.Release:
                return apkTemplate + "-release.apk";
            case ApkKind.ReleaseUnsigned:
                return apkTemplate + "-release-unsigned.apk";
            default:
                return apkTemplate + "-debug.apk";
        }
    }

    /// <summary>
    /// Quotes a value by the Windows command-line rules: backslashes are doubled only before a
    /// quote or at the end, and a quote gets one more escaping backslash. Example: a\"b becomes
    /// "a\\\"b" (one backslash gives 1*2+1 = 3), and C:\dir\ becomes "C:\dir\\". A null value
    /// becomes an empty quoted argument.
    /// </summary>
    static string QuoteArgument(string value)
    {
        if (value == null)
            return "\"\"";
        StringBuilder result = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in value)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }
            result.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            result.Append(ch);
        }
        result.Append('\\', backslashes * 2);
        result.Append('"');
        return result.ToString();
    }

    /// <summary>
    /// Checks the keystore, the JDK, jarsigner and keytool in turn; each missing item is logged and
    /// returns false. It then asks for credentials, reads the key's signature algorithm with
    /// keytool, and signs the release-unsigned APK in bin.
    /// </summary>
    bool SignPackage()
    {

            if (string.IsNullOrEmpty(settings.KeystorePath))
                return true;

            string fullKeystorePath = Services.CommandTransformer.ExpandMacros(settings.KeystorePath);

            Services.WriteLine("Signing app with keystore at " + fullKeystorePath + ".", VisualGDB.Backend.OutputLineType.Info);
            if (!File.Exists(fullKeystorePath))
            {
                Services.WriteLine("Keystore not found at " + fullKeystorePath + ".", VisualGDB.Backend.OutputLineType.Error);
                return false;
            }

            if (!HostHelpers.AppServices.AppSettings.AndroidChecks.JDKValid)
            {
                Services.WriteLine("JDK location at " + HostHelpers.AppServices.AppSettings.Android.Tools.JDKPath + " is not valid! Cannot sign app!", VisualGDB.Backend.OutputLineType.Error);
                return false;
            }

            string jarSigner = SigningTools.JarSignerPath;
            if (!File.Exists(jarSigner))
            {
                Services.WriteLine("Jarsigner tool not found at " + jarSigner + "!", VisualGDB.Backend.OutputLineType.Error);
                return false;
            }

            string keyToolLocation = SigningTools.JarKeyToolPath;
            if (!File.Exists(keyToolLocation))
            {
                Services.WriteLine("Keytool not found at " + keyToolLocation + "!", VisualGDB.Backend.OutputLineType.Error);
                return false;
            }

            // Cancelling the credentials dialog fails the build. The alias and passwords go onto
            // the command lines only through QuoteArgument.
            SigningCredentialsForm form = new SigningCredentialsForm();
            if (form.ShowDialog() != DialogResult.OK)
            {
                Services.WriteLine("Cancelled signing the app!", VisualGDB.Backend.OutputLineType.Error);
                return false;
            }

            string signatureAlgorithm = "SHA1withRSA";
            // keytool -list -v prints the key details, including the signature algorithm line that
            // is parsed below.
            string keyArgs = string.Format("-list -alias {0} -keystore \"{1}\" -storepass {2} -v", QuoteArgument(form.KeyAlias), fullKeystorePath, QuoteArgument(form.KeystorePassword));

            ProcessRunner cmdKeytool = new ProcessRunner(keyToolLocation, keyArgs, Path.GetDirectoryName(keyToolLocation), null, null, false);
            List<string> lst = cmdKeytool.GetResult(false, false);
            int exitCode = cmdKeytool.ExitCode;
            // A nonzero exit or no output keeps the SHA1withRSA default with a warning.
            if (exitCode != 0 || lst == null)
                Services.WriteLine("Cannot determine signature algorithm type for the key! Defaulting to " + signatureAlgorithm + ".", OutputLineType.Warning);
            else
            {
                //example output: Signature algorithm name: SHA1withRSA
                foreach (string s in lst)
                    if (s.Contains("Signature algorithm name"))
                    {
                        // Only the first "Signature algorithm name" line is used. Any RSA variant
                        // maps to SHA1withRSA and any DSA variant to SHA1withDSA; for example
                        // SHA256withRSA gives SHA1withRSA, which matches the SHA1 digest passed to
                        // jarsigner. Anything else keeps the default with a warning.
                        if (s.Contains("withRSA"))
                        {
                            signatureAlgorithm = "SHA1withRSA";
                            break;
                        }
                        if (s.Contains("withDSA"))
                        {
                            signatureAlgorithm = "SHA1withDSA";
                            break;
                        }
                        Services.WriteLine("Cannot determine signature algorithm type for the key! Defaulting to " + signatureAlgorithm + ".", OutputLineType.Warning);
                        break;
                    }
            }

            CommandLineAction cmdSign = new CommandLineAction();

            cmdSign.Command = jarSigner;
            cmdSign.WorkingDirectory = Path.Combine(fileSystemProjectDirectory, "bin");
            // Placeholder {5}, the algorithm, comes first. jarsigner signs the release-unsigned
            // APK in place under the given alias.
            cmdSign.Arguments = string.Format("-sigalg {5} -digestalg SHA1 -keystore \"{0}\" {1} {2} -storepass {3} -keypass {4}", fullKeystorePath, QuoteArgument(GetApkName(ApkKind.ReleaseUnsigned)), QuoteArgument(form.KeyAlias), QuoteArgument(form.KeystorePassword), QuoteArgument(form.KeyPassword), signatureAlgorithm);

            if (DebugOutputFlags.IsVerbose)
                cmdSign.AppendArguments("-verbose");

            Services.ExecuteCommand(cmdSign, BuildCommandKind.AfterMake, VisualGDBExtensibility.CommandFlags.None, true);

            return true;
    }

    /// <summary>
    /// Runs "zipalign -f 4 in out" from bin, writing the release APK from the signed
    /// release-unsigned one. -f overwrites an existing output file, and 4 is the byte alignment.
    /// Without verbose output, the {2} slot is left empty.
    /// </summary>
    bool AlignPackage()
    {
        Services.WriteLine("Aligning app with zipalign.", VisualGDB.Backend.OutputLineType.Info);

        if (!HostHelpers.AppServices.AppSettings.AndroidChecks.SDKValid)
        {
            Services.WriteLine("SDK location at " + HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath + " is not valid! Cannot align app!", VisualGDB.Backend.OutputLineType.Error);
            return false;
        }

        string zipalign = AndroidSdkTools.ZipalignPath;
        if (zipalign == null || !File.Exists(zipalign))
        {
            Services.WriteLine("Zipalign tool not found at " + (zipalign == null ? "NULL" : zipalign) + "!", VisualGDB.Backend.OutputLineType.Error);
            return false;
        }

        CommandLineAction ca = new CommandLineAction();
        ca.Command = zipalign;
        ca.WorkingDirectory = Path.Combine(fileSystemProjectDirectory, "bin");
        ca.Arguments = string.Format("-f {2} 4 {0} {1}", QuoteArgument(GetApkName(ApkKind.ReleaseUnsigned)), QuoteArgument(GetApkName(ApkKind.Release)), DebugOutputFlags.IsVerbose ? "-v" : "");
        return Services.ExecuteCommand(ca, BuildCommandKind.AfterMake, VisualGDBExtensibility.CommandFlags.None, true);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Returning true lets the project system request a makefile updater through
    /// CreateMakeFileUpdater.
    /// </summary>
    public bool SupportsMakeFiles
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Creates one search entry per framework that has Java reference directories. The entry is
    /// keyed by the framework's UniqueID and holds paths relative to the project directory with
    /// forward slashes, e.g. ..\lib becomes ../lib. paths stays null when no framework contributes.
    /// The updater factory targets project.properties.
    /// </summary>
    public IMakeFileUpdater CreateMakeFileUpdater(string fileName)
    {
        List<SearchEntry> paths = null;
        if (projectReferencesSubsystem.Frameworks != null)
            foreach (AndroidFramework framework in projectReferencesSubsystem.Frameworks)
            {
                string[] frameworkRefs = framework.AbsoluteJavaReferenceDirectories;
                if (frameworkRefs == null)
                    continue;
                SearchEntry spec = new SearchEntry();
                spec.Key = framework.UniqueID;
                spec.Values = new string[frameworkRefs.Length];
                for (int i = 0; i < frameworkRefs.Length; i++)
                {
                    string relPath = PathUtils.PathToRelative(fileSystemProjectDirectory, frameworkRefs[i], false);
                    // A reference on another drive cannot be expressed as a relative path; it is
                    // still added after this warning.
                    if (PathUtils.PathsAreOnDifferentDrives(relPath))
                        Services.WriteLine(string.Format("{0} is located on a different drive letter than your project. Android tools will not be able to build it.", frameworkRefs[i]), OutputLineType.Warning);
                    spec.Values[i] = relPath.Replace('\\', '/');
                }

                if (paths == null)
                    paths = new List<SearchEntry>();
                paths.Add(spec);
            }

        return new AndroidMakeFileUpdater.AndroidMakeFileUpdaterFactory(Path.Combine(fileSystemProjectDirectory, "project.properties"), paths);
    }
}
