/*
 * Connects an Arduino project to the IDE's project model. The constructor validates the saved
 * settings and fills in missing defaults. ConfigurationSet turns each distinct platform into a
 * Debug and a Release variant. CodeModelBuildTask starts a build-subsystem process that writes
 * CodeModel.json, then parses that file into one p5 group: a sketch target, core and library
 * targets, a derived toolchain and a dependency list. Other members read the first p5 in cej to
 * upload sketches, program SPIFFS images, fill IDE build info and pick a top-bar fix. A checklist
 * of file timestamps lets IsUpToDate skip rebuilds.
 */
using BSPEngine;
using MeldeTia.Tools;
using FenteRel;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Backend.Arduino;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using static VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.ProjectEngine;
using VisualGDB.Wizard.Toolchains;
using VisualTTY.DeviceTerminal;
using static VisualGDB.Backend.Arduino.ArduinoDependencyCollection;

internal partial class ArduinoProject : ProjectBase, GalleRio.CppEngine.IHighLevelHeaderDiscoveryTipProvider, GalleRio.CppEngine.IBuildSettingsAccesor, GalleRio.CppEngine.IProjectWithNoHeaderDiscovery, IProjectWithHeaderDiscovery
{
    public ArduinoProject(Images a, VisualGDB.VisualGDBProjectSettings2 b) : base(a, b)
    {
        // d1 caches library dependencies keyed by library source directory. CodeModelBuildTask
        // fills it through GetOrInsert, so each library's properties file is read once for the
        // lifetime of this project object.
        d1 = new Dictionary<string, VisualGDB.Backend.Arduino.ArduinoDependencyCollection.Dependency>();
        // Only settings whose Project is ArduinoProjectSubsystemSettings are accepted. Any other
        // project kind throws here, before any other state is built.
        j2 = cdb.Project as VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectSubsystemSettings;
        if (j2 == null)
            throw new Exception(cdb.SavedFileName + " is not an Arduino-based project");
        m_2 = new l61(this);
        // A missing ProjectModeSettings and an empty GUID are handled the same way: a new GUID is
        // assigned and the settings are saved at once, so the identity survives reloads.
        if ((j2.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
        {
            if (j2.ProjectModeSettings == null)
                j2.ProjectModeSettings = new ArduinoProjectModeSettings();
            j2.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
            cdb.SaveOrThrow();
        }
        // A null or empty configuration list is replaced by the single default configuration and
        // saved. This happens before ConfigurationSet is built, so the set starts with at least
        // one named platform.
        if ((b.Configurations?.Count ?? 0) == 0)
        {
            b.Configurations = ConfigurationSet.CreateDefaultConfigurations();
            cdb.SaveOrThrow();
        }
        // g2 and j_6 are assigned the same ConfigurationSet instance.
        g2 = new ConfigurationSet(this);
        j_6 = g2;
        base.b_4 = new rd3(this);
        // LoadArduinoPackageLists is set to 1 only when it has no value, so an existing choice is
        // kept. Any failure to read or write it is ignored and does not stop the project from
        // loading.
        try
        {
            var k = IdeHost.q1(true);
            if (k.GetValue("LoadArduinoPackageLists") == null)
                k.SetValue("LoadArduinoPackageLists", 1);
        }
        catch
        {
        }
    }

    public override void g1_2(GalleRio.CppEngine.ConfigurationInvalidatedProjectArgs a)
    {
        // The base handling runs first. Open files are then always marked for reparse, so open
        // editors pick up the code model of the newly selected configuration.
        base.g1_2(a);
        a.ReparseOpenFiles = true;
    }

    protected override string ProgressMessage => "Querying Arduino code model...";

    /// <summary>
    /// A null node is never treated as a sketch entry.
    /// </summary>
    public static bool IsSketchEntry(SourceNodeBase<ItemKey, Images.ImageIndex, ProjectItem>.VirtualNode a) => a != null && a.e.Contains(q);

    /// <summary>
    /// Opens the device terminal. Saved terminal settings are used, or fresh defaults when none are
    /// saved. Passing true to ApplyComPortSettings picks a port instead of throwing when none is
    /// configured. PopulateBuildInfo fills the raw reset sequence handed to the terminal. Any
    /// failure is shown through MessageService rather than thrown to the caller.
    /// </summary>
    public override void b_6()
    {
        try
        {
            DeviceTerminalSettings d = cdb.DeviceTerminalSettings ?? new VisualGDB.DeviceTerminalSettingsEx();
            ApplyComPortSettings(ref d, cdb, true);
            var pi = new IDELevelProjectInfoForDebugging();
            PopulateBuildInfo(null, pi);
            IdeHost.h2.a1.f_2(d, cdb, pi?.RawTerminalResetSequence, cdd?.b4);
        }
        catch (Exception ex)
        {
            MessageService.k(ex, true);
        }
    }

    /// <summary>
    /// Takes the file-name part of a and replaces every dot with a space.
    /// </summary>
    public static string ToDisplayName(string a) => PathUtils.GetFileName(a, PathUtils.c.g).Replace(".", " ");

    public partial class ConfigurationSet : s82, m6
    {
        /// <summary>
        /// Returns a fresh array copy of g, so callers can keep iterating while
        /// AddBoardConfiguration or RemoveBoardConfigurations changes the list.
        /// </summary>
        public yr2[] ConfigurationArray
        {
            get
            {
                var a = g.ToArray();
                return a;
            }
        }

        public event EventHandler<ConfigurationChangedEventArgs> ConfigurationChanged;

        /// <summary>
        /// Each distinct non-null PlatformName yields a Debug variant (true) and then a Release
        /// variant (false). Configurations with no name, or with a name already seen, are skipped.
        /// For example, configurations named Uno, Uno and Mega give four variants: Debug and
        /// Release for Uno, then for Mega.
        /// </summary>
        public ConfigurationSet(ArduinoProject a)
        {
            g = new List<ConfigurationVariant>();
            b = a;
            var plat = new HashSet<string>();
            foreach (var c in b.cdb.Configurations)
            {
                if (c.PlatformName == null || plat.Contains(c.PlatformName))
                    continue;
                plat.Add(c.PlatformName);
                g.Add(new ConfigurationVariant(c, true));
                g.Add(new ConfigurationVariant(c, false));
            }
        }

        /// <summary>
        /// a becomes the board ID and d its properties. The file name of b, through ToDisplayName,
        /// becomes the platform name. The configuration is added to the saved settings first, then
        /// its Debug and Release variants are registered. Each variant raises ConfigurationChanged
        /// and is appended to c. p1 is called last, after both variants exist.
        /// </summary>
        public void AddBoardConfiguration(string a, string b, VisualGDBProjectHelpers.PropertyDictionary d, List<mg3> c)
        {
            var cfg = new VisualGDBConfiguration
            {
                PlatformName = ArduinoProject.ToDisplayName(b),
                BuildSettingsExtension = new VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoBuildSubsystemSettingsExtension
                { BoardID = a, Properties = d },
                DebugSettingsOverride = new EmbeddedDebugSubsystemSettings()
            };
            this.b.cdb.Configurations.Add(cfg);
            AddVariant(new ConfigurationVariant(cfg, true), c);
            AddVariant(new ConfigurationVariant(cfg, false), c);
            this.b.p1();
        }

        /// <summary>
        /// The loop runs over a copy of g because g is changed inside it. Every variant whose board
        /// ID equals b is dropped from g, and its configuration is removed from the saved list. A
        /// change event is raised and its identity is appended to a. A variant with no build
        /// extension has a null board ID, so it is removed only when b is null.
        /// </summary>
        public void RemoveBoardConfigurations(string b, List<mg3> a)
        {
            foreach (var c in g.ToArray())
            {
                if (c.BuildExtension?.BoardID != b)
                    continue;
                g.Remove(c);
                this.b.cdb.Configurations.Remove(c.l);
                this.b.p1();
                ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs { ConfigurationKey = c.ConfigurationKey, Change = ConfigurationChangeKind.a });
                a.Add(c.VariantIdentity);
            }
        }

        /// <summary>
        /// The variant is stored in g before the event fires, so handlers that read
        /// ConfigurationArray already see it. Its identity is recorded for the caller afterwards.
        /// </summary>
        private void AddVariant(ConfigurationVariant b, List<mg3> a)
        {
            g.Add(b);
            ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs { ConfigurationKey = b.ConfigurationKey, Change = ConfigurationChangeKind.e });
            a.Add(b.VariantIdentity);
        }

        /// <summary>
        /// The single default configuration targets board ID arduino:avr:uno. Unlike
        /// AddBoardConfiguration, it sets no DebugSettingsOverride and no board properties.
        /// </summary>
        public static List<VisualGDBConfiguration> CreateDefaultConfigurations() => new List<VisualGDBConfiguration>
        {
            new VisualGDBConfiguration
            {
                PlatformName = "Arduino Uno",
                BuildSettingsExtension = new ArduinoBuildSubsystemSettingsExtension { BoardID = "arduino:avr:uno"}
            }
        };
    }

    public partial class ConfigurationVariant : yr2
    {
        /// <summary>
        /// a selects the debug flavour and b is the shared saved configuration. Both variants of
        /// one platform wrap the same configuration object.
        /// </summary>
        public ConfigurationVariant(VisualGDBConfiguration b, bool a)
        {
            IsDebugBuild = a;
            l = b;
        }

        public string BuildTypeName => IsDebugBuild ? "Debug" : "Release";
        public string PlatformName => l.PlatformName;
        public bool? IsDebug => IsDebugBuild;
        /// <summary>
        /// Joins build type and platform, so a Debug variant of platform Arduino Uno gets the key
        /// Debug|Arduino Uno. Change events identify variants by this key.
        /// </summary>
        public string ConfigurationKey => BuildTypeName + "|" + PlatformName;
        public mg3 VariantIdentity => new mg3(BuildTypeName, PlatformName);

        /// <summary>
        /// Uses a direct cast, so an extension of another type throws InvalidCastException. A null
        /// extension yields null, which RemoveBoardConfigurations handles with ?..
        /// </summary>
        public ArduinoBuildSubsystemSettingsExtension BuildExtension => (ArduinoBuildSubsystemSettingsExtension)l.BuildSettingsExtension;
    }

    /// <summary>
    /// Uses MainSketchFile when set, otherwise the first sketch file, and combines it with s1.n. A
    /// project with neither throws instead of returning a partial path.
    /// </summary>
    public string MainSketchPath => Path.Combine(s1.n, ProjectModeSettings.MainSketchFile ?? ProjectModeSettings.GetAllSketchFiles().FirstOrDefault() ?? throw new Exception("The Arduino project contains no sketch files"));

    public VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel CodeModel
    {
        get
        {
            // Reads the c of the first p5 in cej. It throws while no code model has been parsed,
            // or when the fallback group after a failed parse carries no model.
            var x = cej?.OfType<p5>()?.FirstOrDefault()?.c;
            if (x == null)
                throw new Exception("Arduino code model not defined");
            return x;
        }
    }

    public rd3 TargetBuilder => (rd3)base.b_4;

    /// <summary>
    /// Derives the compiler pair from the GCC paths of the sketch, core and library invocations,
    /// scanned in that order. Names ending in -gcc fill GCC, and names ending in -g++ or -gxx fill
    /// GXX. Once both are known, the rest of the current library's invocations are skipped. A path
    /// that cannot be processed is logged and does not stop the scan.
    /// </summary>
    public static ManagedToolchain CreateToolchain(VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel a, string b)
    {
        var to = new CustomToolchain { Toolchain = new ToolchainDefinition(false) };
        foreach (var c in new[] { a.Sketch, a.Core }.Concat(a.Libraries.EnsureNotNull()).WhereNotNull())
        {
            foreach (var d in c.Invocations.EnsureNotNull())
            {
                try
                {
                    // Drops the extension and any trailing dot. For example,
                    // C:\tools\bin\avr-gcc.exe becomes C:\tools\bin\avr-gcc., and the trim then
                    // gives C:\tools\bin\avr-gcc.
                    string i = Path.ChangeExtension(d.GCC, "").TrimEnd('.');
                    if (i.EndsWith("-gcc"))
                        to.Toolchain.GCC = i;
                    else if (i.EndsWith("-g++") || i.EndsWith("-gxx"))
                        to.Toolchain.GXX = i;
                    if (to.Toolchain.GCC != null && to.Toolchain.GXX != null)
                        break;
                }
                catch (Exception ex)
                {
                    eo2.x.n(ex, "failed to detect GCC");
                }
            }
        }
        // When only one compiler was found, it is used for both C and C++. Location is two
        // directory levels above the compiler, so C:\tools\bin\avr-gcc gives C:\tools. If no
        // invocation names a gcc or g++ compiler, the method returns null.
        if (to.Toolchain.GCC != null || to.Toolchain.GXX != null)
        {
            if (to.Toolchain.GCC == null)
                to.Toolchain.GCC = to.Toolchain.GXX;
            if (to.Toolchain.GXX == null)
                to.Toolchain.GXX = to.Toolchain.GCC;
            to.Toolchain.Location = Path.GetDirectoryName(Path.GetDirectoryName(to.Toolchain.GCC));
            return new ManagedToolchain(to, new BSPEngine.ToolchainSource.Other(b), HostFormatter.GetIdentity(null));
        }
        return null;
    }

    /// <summary>
    /// A null a asks the user. true or false answers without prompting, as Yes or No. On Yes,
    /// UploadSketch is handed to the build call and runs from there, so this method returns without
    /// uploading itself. Cancel stops everything. No, or an up-to-date project, uploads at once.
    /// </summary>
    public void ConfirmAndProgram(bool? a = null)
    {
        if (!IsUpToDate(false, null))
        {
            DialogResult c;
            if (a.HasValue)
                c = a.Value ? DialogResult.Yes : DialogResult.No;
            else
                c = MessageService.l(Path.GetFileNameWithoutExtension(d_6) + " has changed since last build. Do you want to build it before programming?");
            switch (c)
            {
            case DialogResult.No:
                break;
            case DialogResult.Yes:
                IdeHost.h2.a1.b2_2.j(UploadSketch);
                return;
            case DialogResult.Cancel:
                return;
            }
        }
        UploadSketch();
    }

    /// <summary>
    /// Needs the build property dictionary f of the first p5, so it fails before any code model has
    /// been parsed. c.d() runs before the w2 scope is opened around the upload. All failures are
    /// reported through MessageService and are not rethrown. The terminal opens only when
    /// ShowAfterProgramming is true.
    /// </summary>
    private void UploadSketch()
    {
        try
        {
            var d = (cej?.FirstOrDefault() as p5)?.f;
            if (d == null)
                throw new Exception("Failed to obtain Arduino build property dictionary for this project");
            var c = os2.b(cdd, d);
            c.d();
            using (IdeHost.h2.a1?.w2(c.i))
            {
                var l = c.a(true);
                vd1.c(l, "Uploading sketch file...", "Failed to upload the compiled sketch");
            }
            MessageService.c("Arduino sketch has been successfully uploaded.", ref IdeHost.h2.l_2.Embedded.Other.ConfirmMemoryProgramming);
            if (cdb.DeviceTerminalSettings?.ShowAfterProgramming == true)
                b_6();
        }
        catch (Exception ex)
        {
            MessageService.k(ex, true);
        }
    }

    /// <summary>
    /// Removes every double quote anywhere in a, not just at the ends. For example, "C:\a b\x.c"
    /// becomes C:\a b\x.c.
    /// </summary>
    private static string StripQuotes(string a) => a.Replace(@"""", "");

    /// <summary>
    /// The new path is computed from the project file location d_6 and a, then appended to
    /// AdditionalLibraryDirectories. A null list counts as empty, and no duplicate check is made.
    /// p1 runs after the change.
    /// </summary>
    public void AddLibraryDirectory(string a)
    {
        var p = PathUtils.p(PathUtils.h(d_6), a);
        var b = (ArduinoBuildSubsystemSettings)base.w.Build;
        b.AdditionalLibraryDirectories = b.AdditionalLibraryDirectories.EnsureNotNull().AppendSlow(p).ToArray();
        p1();
    }

    public te1.SpiffsSummary GetSpiffsBuildInfo()
    {
        // Passing true to z1 here differs from CodeModelBuildTask, which passes false and checks
        // for null itself.
        te1 b = cdd.z1<te1>(true);
        var o = (cej?.FirstOrDefault() as p5)?.f;
        if (o == null)
            throw new Exception("Failed to obtain Arduino build property dictionary for this project");
        return b.l(cdd, o);
    }

    /// <summary>
    /// Builds a two-step sequence: the first step updates the SPIFFS image and the second programs
    /// it. The offset a.h is written in lowercase hex, so 2686976 becomes 0x290000, followed by the
    /// quoted image path a.c. Unlike UploadSketch, failures here propagate to the caller.
    /// </summary>
    public void ProgramSpiffsImage(te1.SpiffsSummary a)
    {
        var t = new List<t62>();
        t.Add(new t62("Updating SPIFFS image...", a.b()));
        var d = (cej?.FirstOrDefault() as p5)?.f;
        if (d == null)
            throw new Exception("Failed to obtain Arduino build property dictionary for this project");
        var c = os2.b(cdd, d);
        c.d();
        using (IdeHost.h2.a1?.w2(c.i))
        {
            var i = c.a(true);
            i.AppendArguments($"0x{a.h:x} \"{a.c}\"");
            t.Add(new t62("Programming SPIFFS image...", i));
            vd1.k(t, "Updating SPIFFS partition", "Failed to build/program SPIFFS image");
        }
        MessageService.c("SPIFFS image has been successfully uploaded.", ref IdeHost.h2.l_2.Embedded.Other.ConfirmMemoryProgramming);
    }

    private partial class CodeModelBuildTask : br1
    {
        /// <summary>
        /// Requires a te1 build subsystem and throws otherwise. n is CodeModel.json inside the b
        /// folder of cee. StartBuildProcess passes this path to the build command, and
        /// ParseCodeModel reads it back.
        /// </summary>
        public CodeModelBuildTask(ArduinoProject b, zy2 a) : base(b.cdd, b.cdc, a, b.a1.c)
        {
            h = b;
            m = b.cdd.z1<te1>(false) ?? throw new Exception("Unexpected build subsystem for the advanced Arduino project");
            n = ((d72)cee).b + @"\CodeModel.json";
        }

        protected override n6[] ParseCodeModel(IEnumerable<string> a)
        {
            try
            {
                if (!File.Exists(n))
                    throw new Exception("Missing " + n);
                var c = (VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel)lk3.f(typeof(VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel), b91.c(File.ReadAllText(n)));
                new ResponseFileExpander().ExpandResponseFiles(c);
                p5 sk = new p5(c);
                n6 group = sk;
                group.c = new qd3(cee.c, xj.d);
                string linker_output = null;
                var ks = f91.f(c.LinkerCommandLine);
                // The bound stops one short of the end, so ks[jn + 1] is always valid. Scanning
                // stops at the first -o, so a -T after it is ignored. For example, -T ld.x -o
                // out.elf sets sk.h to ld.x and the output to out.elf. The joined form -Tld.x is
                // also accepted.
                for (int jn = 0; jn < ks.Count - 1; jn++)
                {
                    var arg = ks[jn].Trim('"');
                    if (arg == "-o")
                    {
                        linker_output = ks[jn + 1];
                        break;
                    }
                    else if (arg == "-T")
                        sk.h = ks[jn + 1].Trim(' ', '"');
                    else if (arg.StartsWith("-T"))
                        sk.h = arg.Substring(2).Trim();
                }
                // Without "-o" in the linker command line, the output is assumed to be &lt;output
                // subdirectory&gt;\&lt;main sketch name&gt;.elf.
                if (linker_output == null)
                    linker_output = GetDefaultLinkerOutput();
                // With no sketch compilations reported, an empty file is created at
                // build.path\sketch\&lt;build.opt.name&gt; if that file is absent. Throwing aox
                // then lets the caller rerun the code model query; aox is rethrown unchanged
                // below. If the file already exists, or the properties are missing, the parse
                // fails with an ordinary exception instead.
                if ((c.Sketch?.Invocations?.Length ?? 0) == 0)
                {
                    // A failure while creating the placeholder is swallowed, and the method then
                    // reports the ordinary missing-sources error.
                    bool c_added = false;
                    try
                    {
                        var mp = c.BuildProperties.FirstOrDefault(aq => aq.Key == "build.opt.name")?.Value;
                        var root = c.BuildProperties.FirstOrDefault(aq => aq.Key == "build.path")?.Value;
                        if (mp != null && root != null)
                        {
                            var c_path = Path.Combine(Path.Combine(root, "sketch"), mp);
                            if (!File.Exists(c_path))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(c_path));
                                File.WriteAllText(c_path, "");
                                c_added = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                    if (c_added)
                        throw new aox();
                    throw new Exception("Arduino code model did not report any sketch sources");
                }
                // First() below becomes the primary sketch invocation, and the rest are treated as
                // extra inputs. When there are several invocations, the .ino.cpp unit is moved to
                // the front. Failing that, a file whose name contains .ino. is moved instead. If
                // neither exists, the order is kept.
                if (c.Sketch.Invocations.Length > 1 && !c.Sketch.Invocations[0].InputFile.EndsWith(".ino.cpp", StringComparison.InvariantCultureIgnoreCase))
                {
                    var ff = c.Sketch.Invocations.FirstOrDefault(i => i.InputFile.EndsWith(".ino.cpp", StringComparison.InvariantCultureIgnoreCase));
                    if (ff == null)
                        ff = c.Sketch.Invocations.FirstOrDefault(i => PathNames.a(i.InputFile).ContainsInsensitive(".ino."));
                    if (ff != null)
                        c.Sketch.Invocations = c.Sketch.Invocations.Except(new[] { ff }).PrependSlow(ff).ToArray();
                }
                // The primary target keeps the whole linker command line and uses the unquoted
                // linker output as its key. Sketch contexts are built from the first invocation's
                // arguments, and ProjectModeSettings.OtherFiles become extra files.
                var mc = new cm.j
                {
                    a = ks.ToArray(),
                    c = false,
                    dty = group.c.g(StripQuotes(linker_output)),
                    i = GenerateSketchContexts(group.c, c.Sketch.Invocations.First(), c) ?? new List<cm.n>(),
                    h = new yx { h = h.ProjectModeSettings.OtherFiles.Select(cx => group.c.g(cx)).ToArray() }
                };
                // Each extra invocation is mapped into the sketch subdirectory by the name
                // PathNames.a gives for its input file. Invocations whose file is not there are
                // skipped. A failure on one file is logged and does not stop the others.
                foreach (var wg in c.Sketch.Invocations.Skip(1))
                {
                    try
                    {
                        var wy = group.c.g(h.ProjectModeSettings.SketchSubdirectory + "/" + PathNames.a(wg.InputFile));
                        if (!File.Exists(wy.c))
                            continue;
                        var wo = new cm.k(wy, group.c.g(wg.InputFile + ".o"), wg.Arguments);
                        mc.i.Add(new cm.n(wo));
                    }
                    catch (Exception ex)
                    {
                        eo2.i1.n(ex, "failed to parse additional Arduino inputs");
                    }
                }
                // Targets are keyed by output path, with the sketch first, then the core, then the
                // libraries. A later target with the same key replaces an earlier one. The core
                // target is also kept in sk.g.
                group.g = new cm();
                group.g.h[mc.dty] = mc;
                group.e = mc;
                if (c.Core != null)
                {
                    var xc = CreateLibraryTarget(c.Core, true);
                    group.g.h[xc.dty] = xc;
                    sk.g = xc;
                }
                foreach (var cl in c.Libraries.EnsureNotNull())
                {
                    var cs = CreateLibraryTarget(cl, false);
                    group.g.h[cs.dty] = cs;
                }
                group.d = ArduinoProject.CreateToolchain(c, cee.c);
                // sk.b is set when no sketch argument starts with -g. Prefixes such as -ggdb and
                // -g3 count as debug info. CreateTopBarModel offers DebugInfoFix when sk.b is set.
                bool has_debug_info = false;
                foreach (var a8 in c.Sketch.Invocations.EnsureNotNull())
                {
                    foreach (var cu in a8.Arguments.EnsureNotNull())
                        if (cu.StartsWith("-g"))
                        {
                            has_debug_info = true;
                            break;
                        }
                }
                sk.b = !has_debug_info;
                // The platform is found by comparing runtime.platform.path, case-insensitively,
                // with the normalized package paths in ue.i.l. Libraries inside that platform
                // folder are left out, as they ship with it. Other libraries are looked up through
                // the d1 cache. Any failure leaves sk.e unset, but the parse still succeeds.
                try
                {
                    var idm = new VisualGDB.Backend.Arduino.ArduinoDependencyCollection();
                    string host_platform_path = c.BuildProperties?.FirstOrDefault(aq => aq.Key == "runtime.platform.path")?.Value;
                    if (host_platform_path != null)
                    {
                        host_platform_path = Path.GetFullPath(host_platform_path);
                        ue.i.f(false);
                        var p = ue.i.l.FirstOrDefault(kv => kv.Value != null && StringComparer.InvariantCultureIgnoreCase.Compare(PathUtils.NormalizePath(kv.Value), host_platform_path) == 0);
                        VisualGDB.Backend.Arduino.ArduinoPackageTypes.PackageKey key = p.Key;
                        if (key.Name != null)
                            idm.Dependencies.Add(new Dependency { Key = key, Type = DependencyType.Platform });
                    }
                    foreach (var ab in c.Libraries.EnsureNotNull())
                    {
                        if (ab.SourceDirectory == null)
                            continue;
                        if (host_platform_path != null && PathUtils.IsPathInside(ab.SourceDirectory, host_platform_path))
                            continue;
                        var dep = h.d1.GetOrInsert(ab.SourceDirectory, lo3 => GetLibraryDependency(ab));
                        if (dep.Key.Name != null)
                            idm.Dependencies.Add(dep);
                    }
                    sk.e = idm;
                }
                catch
                {
                }
                return new[] { sk };
            }
            catch (aox)
            {
                // aox is rethrown as it is, so the caller can rerun the query instead of receiving
                // the fallback group.
                throw;
            }
            catch (Exception ex)
            {
                // Logs the exception, then echoes the build output except lines starting with ===,
                // the tagged progress and info lines handled by ProgressOutputParser.
                ced?.i("Failed to parse code model from " + n + ":" + ex.ToString());
                if (ced != null)
                {
                    ced.i("Compiler output:");
                    foreach (var vk in a)
                        if (!vk.StartsWith("==="))
                            ced.i(vk);
                }
                // The fallback group keeps the exception in a and lists outdated packages in d.
                // Its primary target has no linker arguments and uses the default output path. Its
                // sketch contexts are built with no invocation or model, so the sketch files still
                // get a target and an empty prototype macro.
                var cq = new p5(null) { a = ex };
                n6 fallback = cq;
                fallback.c = new qd3(cee.c, xj.d);
                try
                {
                    var bw = new PackageIndex(ue.i, null);
                    var a5 = bw.GetOutdatedPackages();
                    if (a5.Length > 0)
                        cq.d = a5.ToArray();
                }
                catch (Exception ex2)
                {
                    eo2.i1.n(ex2, "failed to locate outdated packages");
                }
                var dh = new cm.j
                {
                    a = new string[0],
                    c = false,
                    dty = fallback.c.g(GetDefaultLinkerOutput()),
                    i = GenerateSketchContexts(fallback.c, null, null) ?? new List<cm.n>(),
                    h = new yx { h = h.ProjectModeSettings.OtherFiles.Select(wx => fallback.c.g(wx)).ToArray() }
                };
                fallback.g = new cm();
                fallback.g.h[dh.dty] = dh;
                fallback.e = dh;
                return new[] { cq };
            }
        }

        /// <summary>
        /// Reads author, name and version from the library's properties file. If the file is
        /// missing, or reading it fails, a new Dependency with nothing set is returned, and the
        /// caller filters it by key name.
        /// </summary>
        private VisualGDB.Backend.Arduino.ArduinoDependencyCollection.Dependency GetLibraryDependency(VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel.Library a)
        {
            try
            {
                if (File.Exists(a.ExpectedPropertiesFile))
                {
                    var b = n23.b(a.ExpectedPropertiesFile);
                    return new VisualGDB.Backend.Arduino.ArduinoDependencyCollection.Dependency
                    {
                        Type = DependencyType.Library,
                        Key = new VisualGDB.Backend.Arduino.ArduinoPackageTypes.PackageKey(b.GetOrDefault("author"), b.GetOrDefault("name"), b.GetOrDefault("version"))
                    };
                }
            }
            catch
            {
            }
            return new Dependency();
        }

        /// <summary>
        /// Throws when the configuration carries no Arduino build settings. The output subdirectory
        /// is expanded with b4.b_2 under cee.c. The file is named from the main sketch through
        /// PathNames.a, or output.elf when that gives null.
        /// </summary>
        private string GetDefaultLinkerOutput()
        {
            var a = (((d72)cee).n.i as ArduinoBuildSubsystemSettings) ?? throw new Exception("The project configuration is missing the Arduino build settings");
            var c = Path.Combine(cee.c, cee.b4.b_2(a.OutputSubdirectory));
            string name = h.ProjectModeSettings.MainSketchFile;
            string linker_output = Path.Combine(c, (PathNames.a(name) ?? "output") + ".elf");
            return linker_output;
        }

        /// <summary>
        /// Writes only when the file is missing or its text differs, so an unchanged header keeps
        /// its timestamp.
        /// </summary>
        private static void WriteIfChanged(StringWriter b, string a)
        {
            var result = b.ToString();
            if (!File.Exists(a) || File.ReadAllText(a) != result)
                File.WriteAllText(a, result);
        }

        /// <summary>
        /// First writes GeneratedPrototypes.h, defining a macro that lists every prototype from the
        /// model. Then it gives each sketch file a context header, passed with -include plus the
        /// primary invocation's arguments. The second writer keeps growing: each context header is
        /// written before that sketch's own include line is appended. With sketches A.ino and
        /// B.ino, context_00 includes only the prototypes, while context_01 also includes A.ino.
        /// </summary>
        private List<cm.n> GenerateSketchContexts(qd3 a, VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel.GCCInvocation c, VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel b)
        {
            var e = new List<cm.n>();
            string folder = ((d72)cee).b;
            string prototypes_path = Path.Combine(folder, "GeneratedPrototypes.h");
            using (var sw = new StringWriter())
            {
                sw.WriteLine(@"//This file is generated by VisualKernel and is used to get accurate IntelliSense");
                sw.WriteLine("#pragma once");
                sw.WriteLine("#include <Arduino.h>");
                sw.WriteLine();
                sw.WriteLine("#define DRAVIDOR_ARDUINO_EXPAND_GENERATED_PROTOTYPES \\");
                foreach (var fp in (b?.Prototypes).EnsureNotNull())
                {
                    sw.WriteLine("\t" + fp.Prototype + " \\");
                }
                // The blank line ends the backslash-continued macro. With no prototypes, the macro
                // is defined as empty.
                sw.WriteLine();
                WriteIfChanged(sw, prototypes_path);
            }
            using (var sw = new StringWriter())
            {
                sw.WriteLine("#pragma once");
                sw.WriteLine("#include \"" + prototypes_path.Replace('\\', '/') + "\"");
                sw.WriteLine();
                int i = 0;
                foreach (var fn in h.ProjectModeSettings.GetAllSketchFiles())
                {
                    var il = a.g(h.ProjectModeSettings.SketchSubdirectory + "/" + fn);
                    // The index is padded to two digits, so sketch 0 gives context_00_ and sketch
                    // 12 gives context_12_, followed by the name PathNames.i derives from the
                    // file.
                    string context_path = Path.Combine(folder, $"context_{i:d2}_" + PathNames.i(fn) + ".h");
                    var ch = new cm.n
                    {
                        b = il,
                        a = new cm.k(il, il.j(il.e + ".o"),
                        new[] { "-include", context_path }.Concat((c?.Arguments).EnsureNotNull()))
                    };
                    eo2.i1.d($"Attaching {context_path} to {il}...");
                    e.Add(ch);
                    WriteIfChanged(sw, context_path);
                    sw.WriteLine("#include \"" + il.c.Replace('\\', '/') + "\"");
                    i++;
                }
            }
            return e;
        }

        /// <summary>
        /// Collects as headers every file under the unquoted source directory that
        /// IProjectHierarchyHost.o1 accepts. A failed directory scan is logged and leaves the
        /// header list empty. Each invocation becomes a compile item with its paths unquoted. b is
        /// true for the core target. With no ArchiveFile, the target key is
        /// __implicit_&lt;name&gt;.a in the source directory.
        /// </summary>
        private cm.j CreateLibraryTarget(VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel.Library a, bool b)
        {
            var c = new qd3(a.SourceDirectory, xj.d);
            var headers = new List<wu>();
            try
            {
                foreach (string header in Directory.GetFiles(StripQuotes(a.SourceDirectory), "*.*", SearchOption.AllDirectories))
                {
                    if (IProjectHierarchyHost.o1(header))
                        headers.Add(c.g(header));
                }
            }
            catch (Exception ex)
            {
                eo2.x.n(ex, "Failed to discover headers for " + a.Name);
            }
            return new cm.j
            {
                c = true,
                i = a.Invocations?.Select(r => new cm.n
                {
                    b = c.g(r.InputFile),
                    a = new cm.k(c.g(StripQuotes(r.InputFile)), c.g(StripQuotes(r.ObjectFile)), r.Arguments.EnsureNotNull())
                })?.ToList() ?? new List<cm.n>(),
                h = new f81 { c = b, d = a, h = headers.ToArray() },
                dty = string.IsNullOrEmpty(a.ArchiveFile) ? c.g("__implicit_" + a.Name + ".a") : c.g(StripQuotes(a.ArchiveFile))
            };
        }

        /// <summary>
        /// The output folder is created first, because the process writes CodeModel.json there. The
        /// command comes from m with the JSON path and is then passed through b4.a. When ced
        /// supplies an output sink, each output line is forwarded to it and the sink is disposed on
        /// exit. Both handlers are attached before io.s() runs.
        /// </summary>
        protected override br1.aou StartBuildProcess(y53 a)
        {
            Directory.CreateDirectory(((d72)cee).b);
            var build = m;
            var c = build.b(cee, n, true);
            c = cee.b4.a(c, true);
            var io = new l23(c, a, null, false, null, true);
            var b = ced?.m(c, null);
            if (b != null)
            {
                io.g += (mb2 d, string mp) => b.c(mp, d == mb2.a);
                io.i += code => b.Dispose();
            }
            io.s();
            return new br1.aov(io);
        }

        private class ResponseFileExpander
        {
            /// <summary>
            /// Keyed by file path. It also stores null for missing or unreadable files, so a file
            /// referenced by many invocations is read at most once.
            /// </summary>
            private readonly Dictionary<string, string[]> cache = new Dictionary<string, string[]>();

            public void ExpandResponseFiles(VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel a)
            {
                ExpandLibrary(a?.Core);
                ExpandLibrary(a?.Sketch);
                foreach (var lib in (a?.Libraries).EnsureNotNull())
                    ExpandLibrary(lib);
            }

            private void ExpandLibrary(VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel.Library a)
            {
                foreach (var inv in (a?.Invocations).EnsureNotNull())
                {
                    if (inv.Arguments == null)
                        continue;
                    for (int i = 0; i < inv.Arguments.Length; i++)
                    {
                        string arg = inv.Arguments[i]?.Trim('"');
                        if (arg?.StartsWith("@") == true)
                        {
                            string[] expanded = ReadResponseFile(arg.Substring(1));
                            if (!expanded.IsNullOrEmpty())
                            {
                                inv.Arguments = inv.Arguments.Take(i).Concat(expanded).Concat(inv.Arguments.Skip(i + 1)).ToArray();
                                i += expanded.Length - 1;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The split on \n drops only empty pieces. Trimming after the split removes \r and
            /// spaces, so a line holding only whitespace becomes an empty argument.
            /// </summary>
            private string[] ReadResponseFile(string a)
            {
                if (!cache.TryGetValue(a, out var lines))
                {
                    try
                    {
                        if (File.Exists(a))
                            lines = File.ReadAllText(a).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ArraySelect(x => x.Trim());
                    }
                    catch
                    {
                    }
                    cache[a] = lines;
                }
                return lines;
            }
        }
    }

    private partial class HeaderSuggestionProvider : GalleRio.CppEngine.IExtraSuggestedHeaderProvider
    {
        public HeaderSuggestionProvider(ArduinoProject a)
        {
            this.a = a;
        }

        public GalleRio.CppEngine.SuggestedHeaderFile[] GetSuggestedHeaderFiles(string b, string a)
        {
            // Suggestions are given only for files ending in q, and only when a is null or empty.
            // Otherwise, or before any code model exists, the method returns null.
            if (!b.EndsWith(q, StringComparison.InvariantCultureIgnoreCase) || !string.IsNullOrEmpty(a))
                return null;
            var x = (this.a.cej?.FirstOrDefault() as p5)?.c;
            if (x?.KnownHeaders != null)
            {
                // Only headers with a name and at least one library directory are kept. They are
                // sorted by lowercased name, and the path is the first library directory joined
                // with the name.
                return x.KnownHeaders.Where(h => h.Name != null && (h.LibraryDirectories?.Length ?? 0) > 0).OrderBy(h => h.Name.ToLower()).Select(h =>
                new GalleRio.CppEngine.SuggestedHeaderFile
                {
                    Name = h.Name,
                    FullPath = h.LibraryDirectories.First() + "\\" + h.Name
                }).ToArray();
            }
            return null;
        }
    }

    private partial class OutdatedPackagesFix : GalleRio.CppEngine.ITopSourceBarModel, GalleRio.CppEngine.IBasicTopBarFixModel, System.IDisposable, GalleRio.CppEngine.IHighLevelHeaderDiscoveryTip
    {
        public OutdatedPackagesFix(ArduinoProject a, PackageIndex.OutdatedPackage[] b)
        {
            this.a = a;
            this.b = b;
        }

        /// <summary>
        /// b.Length is the number of outdated packages found during the failed parse.
        /// </summary>
        public string Text => string.Format("Found {0} old Arduino package instances that may cause build conflicts with newer ones.", b.Length);
        public string ButtonText => "Review and cleanup";
        public event EventHandler HighLevelFixAttempted;

        public void Dispose()
        {
        }

        public void DoPeriodicUpdates()
        {
        }

        /// <summary>
        /// Opens the cleanup window for the packages. Only a true result calls d(false, null) on
        /// this project. Errors are shown and not rethrown.
        /// </summary>
        public void Execute()
        {
            try
            {
                var w = new VisualGDB.Common_GUI.WPF.Embedded.ArduinoPackageCleanupWindow(b);
                if (IdeHost.o(w) == true)
                    ((ItemKey)a).d(false, null);
            }
            catch (Exception ex)
            {
                MessageService.d1(ex);
            }
        }
    }

    private partial class DebugInfoFix : GalleRio.CppEngine.IBasicTopBarFixModel, System.IDisposable, GalleRio.CppEngine.ITopSourceBarModel, GalleRio.CppEngine.IHighLevelHeaderDiscoveryTip
    {
        public DebugInfoFix(ArduinoProject a)
        {
            this.b = a;
        }

        public string Text => "The currently selected Arduino platform produces binaries without debug information. The project will not be debuggable until the build settings are fixed.";
        public string ButtonText => "Fix Build Settings";
        public event EventHandler HighLevelFixAttempted;

        public void Dispose()
        {
        }

        public void DoPeriodicUpdates()
        {
        }

        public void Execute()
        {
            try
            {
                // Appends -ggdb to ExtraCompilerFlags, treating null as empty. Repeated runs
                // append it again. Because -ggdb starts with -g, once it reaches the sketch
                // invocations the parse no longer sets sk.b and this fix stops appearing.
                var y = (b.cdb.Build as ArduinoBuildSubsystemSettings) ?? throw new Exception("Failed to locate settings object");
                y.ExtraCompilerFlags = y.ExtraCompilerFlags.EnsureNotNull().AppendSlow("-ggdb").ToArray();
                b.p1();
                ((ItemKey)b).d(false, null);
            }
            catch (Exception ex)
            {
                MessageService.d1(ex);
            }
        }
    }

    /// <summary>
    /// a is made relative to s1.n, and both paths are expanded with GetFullPath. They are then
    /// compared with a case-sensitive culture comparison. Paths that cannot be expanded give false
    /// instead of an exception.
    /// </summary>
    public bool IsMainSketchPath(string a, string b)
    {
        try
        {
            string fixed_path = Path.Combine(s1.n, a);
            return StringComparer.InvariantCulture.Compare(Path.GetFullPath(b), Path.GetFullPath(fixed_path)) == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Replaces %XX, two uppercase hex digits, with that character, and %% with %. For example,
    /// 50%25 becomes 50% and a%%b becomes a%b. Lowercase hex such as %2f is left as it is. Matches
    /// are applied from last to first, so each replacement leaves earlier match positions valid.
    /// </summary>
    private static string UnescapePercent(string a)
    {
        var rg = new Regex("%([0-9A-F]{2}|%)");
        foreach (Match m in rg.Matches(a).OfType<Match>().OrderBy(x => -x.Index))
        {
            string replacement;
            if (m.Groups[1].Value == "%")
                replacement = "%";
            else
            {
                try
                {
                    replacement = new string((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber), 1);
                }
                catch
                {
                    continue;
                }
            }
            a = a.Substring(0, m.Index) + replacement + a.Substring(m.Index + m.Length);
        }
        return a;
    }

    class ProgressOutputParser : vg3
    {
        public int Priority => 10;

        /// <summary>
        /// Matches lines such as ===info ||| Progress {0} ||| [42.5] and captures 42.5.
        /// </summary>
        private readonly Regex progressRegex = new Regex(@"^===info \|\|\| Progress \{0\} \|\|\| \[([0-9\.]+)\]");

        public void ParseLine(ref string a, ref p23 b)
        {
            var m = progressRegex.Match(a);
            double p;
            if (m.Success && double.TryParse(m.Groups[1].Value, out p))
            {
                // The captured percentage is scaled to a fraction, so 42.5 reports 0.425. The line
                // text itself is left unchanged.
                b = new p23 { a = true, c = p / 100, d = true };
                return;
            }
            // Other lines made of three |||-separated parts, starting with === and ending in a
            // bracketed argument list, are rewritten. For example, ===info ||| Using {0} version
            // {1} ||| [Servo 1.2] becomes info: Using Servo version 1.2.
            var parts = a.Split(new[] { "|||" }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            if (parts.Length == 3 && parts[0].StartsWith("===") && parts[2].StartsWith("[") && parts[2].EndsWith("]"))
            {
                // Arguments are split on spaces and unescaped. Five empty strings are appended so
                // a format string with up to five more placeholders than arguments still formats.
                // If formatting throws anyway, the line is left unchanged.
                var args = parts[2].Trim('[', ']').Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => UnescapePercent(x)).Cast<object>().Concat(new String[] { "", "", "", "", "" }).ToArray();
                try
                {
                    a = parts[0].Substring(3).Trim() + string.Format(": " + UnescapePercent(parts[1]), args);
                }
                catch
                {
                }
            }
        }
    }

    protected override void AddOutputParsers(ci1 a)
    {
        // The base parsers are registered first, and the progress parser is added after them.
        base.AddOutputParsers(a);
        a.u(new ProgressOutputParser());
    }

    public override bool TryGetRootFolder(INamedResource d, IProjectHierarchyHost.o2 a, out VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder c, bool b = false)
    {
        // Only the o2.i kind can give a root folder, and only for a w4 resource. Every other
        // combination returns false with c set to null.
        if (a != IProjectHierarchyHost.o2.i)
        {
            c = null;
            return false;
        }
        if (d is w4)
        {
            c = ProjectModeSettings.RootSketchFolder;
            return true;
        }
        c = null;
        return false;
    }

    public GalleRio.CppEngine.DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string subsystemDebugName)
    {
        // Include directories cannot be added to Arduino projects, so both members of this
        // interface always throw.
        throw new NotSupportedException("Cannot add include directories to Arduino projects");
    }

    public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories,
        GalleRio.CppEngine.DiscoveredHeaderDirectoryAddContext context)
    {
        throw new NotSupportedException("Cannot add include directories to Arduino projects");
    }

    public override IProjectNode2 CreateTargetNode(BuildRequest3 a, IProjectBuilder<ArduinoProject> b)
    {
        // Cases are tried in order, so a VirtualNode is handled before the FileNode check. Only
        // file nodes whose l ends in q become MainSketchNode. Anything unmatched goes to the base
        // implementation.
        switch (a)
        {
        case SourceNodeBase<ItemKey, Images.ImageIndex, ProjectItem>.VirtualNode container:
            return new wv(this, container, b);
        case vu2 n:
            return new sq(this, n);
        case y11 reference:
            return new y91(this, reference);
        case t5 item:
            return new wk1(this, item);
        case SourceNodeBase<ItemKey, Images.ImageIndex, ProjectItem>.FileNode entry when entry.l.EndsWith(q, StringComparison.InvariantCultureIgnoreCase):
            return new MainSketchNode(this, entry, b);
        case FolderModel folder:
            return new FolderNode(this, b, folder);
        default:
            return base.CreateTargetNode(a, b);
        }
    }

    public override string GetOutputFileName(object a)
    {
        switch (a)
        {
        case SourceNodeBase<ItemKey, Images.ImageIndex, ProjectItem>.FileNode d when d.g is w4:
            {
                // Resolves d.l relative to s1.n and returns s of the result. Other objects are
                // handled by the base class.
                var e = new qd3(s1.n, xj.d);
                var h = e.g(d.l);
                return h.s;
            }
        default:
            return base.GetOutputFileName(a);
        }
    }

    protected override ProjectItem CreateTarget(n6[] a)
    {
        // Needs the first group to be a p5 with a primary target e. Both the normal parse and the
        // fallback path set e, so this fails only when no group exists.
        var c = (a?.FirstOrDefault() as p5) ?? throw new Exception("Invalid or missing Arduino target group");
        return new w4(c, ((n6)c).e ?? throw new Exception("Arduino code model is missing the primary target"), cdb.SavedFileName);
    }

    protected override br1 CreateBuildTask(yr2 b, zy2 c, ItemKey.apd a)
    {
        // Every configuration uses the same task type, and the configuration b and a are not
        // consulted here.
        return new CodeModelBuildTask(this, c);
    }

    protected override bool IsSketchTarget(SourceNodeBase<ItemKey, Images.ImageIndex, ProjectItem>.FileNode a) => a?.l?.EndsWith(q, StringComparison.InvariantCultureIgnoreCase) == true;

    protected override GalleRio.CppEngine.ITopSourceBarModel CreateTopBarModel(n6[] d)
    {
        var a = d?.FirstOrDefault() as p5;
        if (a != null)
        {
            if (a.e != null)
            {
                try
                {
                    // The dependency list is saved as XML next to the project file with extension
                    // i1. Any leading <?xml declaration is removed and a source-control note is
                    // put on the first line. Failures are ignored, so writing this file never
                    // blocks the top bar.
                    var file = Path.ChangeExtension(d_6, i1);
                    var lines = BSPEngine.XmlTools.SaveObjectToString(a.e).Split('\n').ToList();
                    if (lines[0].StartsWith("<?"))
                        lines.RemoveAt(0);
                    lines.Insert(0, "<!-- Add this file to source control in order to automatically restore library dependencies when opening the project on another machine -->");
                    is3.c(file, string.Join("\n", lines.ToArray()));
                }
                catch
                {
                }
            }
            // Only one bar is shown. Outdated packages take priority over the missing debug info
            // warning, and with neither, the base bar is used.
            if (!a.d.IsNullOrEmpty())
                return new OutdatedPackagesFix(this, a.d);
            if (a.b)
                return new DebugInfoFix(this);
        }
        return base.CreateTopBarModel(d);
    }

    protected override zl3 CreateTargetView(ProjectItem a)
    {
        if (a is w4 b)
            return new ef1(this, b);
        return base.CreateTargetView(a);
    }

    public override string SourceFileFilter => "Source/Sketch Files|*.c;*.cpp;*.cc;*.cxx;*.ino|Header Files|*.h;*.hpp";

    /// <summary>
    /// The first key in b that exists in a wins. Its value is expanded again while it still
    /// contains {, for at most 100 rounds, so circular or unresolvable references end the loop. The
    /// method returns true even when braces remain.
    /// </summary>
    private static bool TryExpandVariable(Dictionary<string, string> a, string[] b, out string c)
    {
        foreach (string key in b.EnsureNotNull())
        {
            if (a.TryGetValue(key, out c))
            {
                for (int i = 0; c.Contains("{"); i++)
                {
                    if (i >= 100)
                        break;
                    c = nk1.f(c, nk1.e, a);
                }
                return true;
            }
        }
        c = null;
        return false;
    }

    public static VisualGDB.Backend.Subsystems.ArduinoProjectIDEInfo BuildProjectIdeInfo(Dictionary<string, string> b, ManagedToolchain a)
    {
        var pi = new ArduinoProjectIDEInfo
        {
            ArduinoVariables = VisualGDBProjectHelpers.PropertyDictionary.MakePropertyDictionary(b)
        };
        ArduinoVariableNames n = sb2.h.a.VariableNames;
        // int.TryParse writes 0 on failure, so a missing or non-numeric size becomes 0.
        int.TryParse(b.GetOrDefault(n.MaximumUploadSize), out pi.FLASHSize);
        int.TryParse(b.GetOrDefault(n.MaximumUploadDataSize), out pi.RAMSize);
        // && stops early, so g is read only when the compiler command also expanded. If neither
        // variable expands, the code falls back to the GCC path of the managed toolchain a.
        if (TryExpandVariable(b, n.CompilerCommand, out var e) && TryExpandVariable(b, n.CompilerPath, out var g))
        {
            pi.ToolchainBinaryDir = g;
            e = PathNames.f(e, "");
            // A name ending in -gcc or -g++ loses its last three characters. For example, avr-gcc
            // has seven characters, so Substring(0, 4) gives avr-, and arm-none-eabi-g++ gives
            // arm-none-eabi-. Otherwise a normalized path ending in stm8 sets the CXSTM8 subtype.
            if (e.EndsWith("-gcc") || e.EndsWith("-g++"))
                pi.ToolchainPrefix = e.Substring(0, e.Length - 3);
            else if (PathUtils.NormalizePath(e)?.EndsWith("stm8", StringComparison.InvariantCultureIgnoreCase) == true)
                pi.ToolchainSubtype = BSPEngine.ToolchainSubtype.CXSTM8;
        }
        else if (a != null)
        {
            if (a.ComputedToolchain?.GCC != null)
            {
                try
                {
                    var c = Path.GetFullPath(a.ComputedToolchain.GCC);
                    g = Path.GetDirectoryName(c);
                    e = PathNames.f(Path.GetFileName(c), "");
                    pi.ToolchainBinaryDir = g;
                    if (e.EndsWith("-gcc") || e.EndsWith("-g++"))
                        pi.ToolchainPrefix = e.Substring(0, e.Length - 3);
                }
                catch (Exception ex)
                {
                    eo2.i1.n(ex, "failed to analyze gcc path");
                }
            }
        }
        // MKSPIFFSDirectory is set only when te1.c accepts the properties and key b1 is present.
        if (te1.c(b) && b.TryGetValue(b1, out var f))
            pi.MKSPIFFSDirectory = f;
        return pi;
    }

    protected override void PopulateBuildInfo(yr2 b, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding a)
    {
        base.PopulateBuildInfo(b, a);
        // Does nothing beyond the base unless a p5 with a property dictionary exists. Debug
        // requests also get the raw reset sequence, and the linker script comes from sk.h, the -T
        // value found during the parse.
        if ((cej?.FirstOrDefault() as p5) is p5 d && d.f != null)
        {
            var pi = BuildProjectIdeInfo(d.f, ((n6)d).d);
            a.ProjectSpecificInfo = pi;
            if (a is VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging dbg)
            {
                dbg.RawTerminalResetSequence = sp1.a(pi);
            }
            a.KnownLinkerScript = new LinkerScriptInfo(d.h);
        }
    }

    public bool ReprogramSketch()
    {
        // The result is always true, whatever the user chose or whether the upload succeeded.
        ConfirmAndProgram();
        return true;
    }

    // Arduino poses the toughest requirement of requiring the code model to interpret the whole build in order to generate a single project.
    // Therefore, we need to wait for the code model to be updated before starting the build.
    public override void BuildAfterCodeModelUpdate(VirtualProjectBuildType c, yr2 a, jw2 e, WaitHandle b, global::o2 d)
    {
        // While y stays true, the wait handle is polled every 100 ms. A signal on b ends the wait
        // with OperationCanceledException. Otherwise the base build starts once y is false.
        if (y)
        {
            e.d1_2("Waiting for code model update to complete...", VisualGDB.Backend.OutputLineType.Raw);
            while (y)
            {
                if (b.WaitOne(100))
                    throw new OperationCanceledException();
            }
        }
        base.BuildAfterCodeModelUpdate(c, a, e, b, d);
    }

    public static void ApplyComPortSettings(ref DeviceTerminalSettings b, VisualGDB.VisualGDBProjectSettings2 a, bool c = false)
    {
        // Only Arduino build settings with an Arduino extension are touched. A missing connection
        // becomes a serial one, and a non-serial connection is left alone. With c true, an empty
        // COM port is filled from os2.d() and stored back on the extension. With c false, an empty
        // port throws with guidance for the user.
        if (a.Build is ArduinoBuildSubsystemSettings d)
        {
            var e = d.Extension as ArduinoBuildSubsystemSettingsExtension;
            if (e != null)
            {
                if (b.Connection == null)
                    b.Connection = new DeviceTerminalSettings.ConnectionSettings.Serial();
                if (b.Connection is DeviceTerminalSettings.ConnectionSettings.Serial x)
                {
                    if (string.IsNullOrEmpty(e.COMPort))
                    {
                        if (c)
                            e.COMPort = os2.d();
                        else
                            throw new Exception("Please specify the Arduino COM port on the Arduino Project settings page of VisualKernel Project Properties.");
                    }
                    x.ComPortName = e.COMPort;
                }
            }
        }
    }

    public string[] GetLibraryAndBuildDirectories()
    {
        // Package library directories from ue.e() are expanded with b4.b_2. The project's
        // additional directories follow, resolved through te1.f. All paths are normalized, and the
        // disposable from b4() is released before returning.
        var e = ue.e();
        using (var h = this.b4())
        {
            return e.LibraryDirectories.Select(ip => h.b4.b_2(ip)).Concat(((ArduinoBuildSubsystemSettings)base.w.Build).AdditionalLibraryDirectories.EnsureNotNull().Select(dir => te1.f(h, dir))).Select(p => PathUtils.NormalizePath(p)).ToArray();
        }
    }

    public override VisualGDB.ExternalProjectSubsystems.AdvancedProjectModeSettingsBase AdvancedSettings => this.j2.ProjectModeSettings;
    /// <summary>Same as AdvancedSettings, but is strongly-typed for convenience</summary>
    public VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectModeSettings ProjectModeSettings => this.j2.ProjectModeSettings;

    public override string GetTargetPath(ProjectItem a, string c, bool b)
    {
        // The base directory is s1.h for a w4, and the library's source directory for a vu2 when
        // known. Any other target type throws. An empty c returns the base directory itself.
        string baseDir;
        switch (a)
        {
            case w4 d:
                baseDir = s1.h;
                break;

            case vu2 n:
                baseDir = n.a?.d?.SourceDirectory ?? s1.h;
                break;

            default:
                throw new NotSupportedException("Unexpected Arduino target type: " + a?.GetType()?.FullName);
        }

        if (string.IsNullOrEmpty(c))
            return baseDir;

        return Path.Combine(baseDir, c);
    }

    public override void AddNewItemTemplates(object b, List<Item> a)
    {
        // For w4 targets, the sketch template is placed first, ahead of the base class items.
        if (b is w4)
        {
            a.Insert(0, new Item
            {
                Name = "Arduino Sketch File",
                FileNameBase = "Sketch.ino",
                Type = ItemType.ArduinoFile
            });
        }
        base.AddNewItemTemplates(b, a);
    }

    public override bool IsUpToDate(bool b, yr2 a)
    {
        try
        {
            // When cdd exists, the checklist in its b folder decides the answer. A check that
            // throws is logged and falls back to the base test, as does a null cdd.
            if (cdd != null)
            {
                return UpToDateChecker.IsChecklistCurrent(((d72)cdd).b);
            }
        }
        catch (Exception ex)
        {
            eo2.x.n(ex, "failed to perform a quick up-to-date check");
        }
        return base.IsUpToDate(b, a);
    }

    public static class UpToDateChecker
    {
        /// <summary>
        /// Records the project file, every file in the directories nr2.a reports, each sketch file
        /// under the sketch subdirectory and each of OtherFiles. All are saved as
        /// UpToDateChecklist.db in the b folder. Any failure deletes the checklist, so the next
        /// check reports the project as out of date.
        /// </summary>
        public static void SaveUpToDateChecklist(string a, ja1 b)
        {
            try
            {
                var db = new ef3(FastDependencyDatabase.DependencyRecordSource.Linker);
                db.a(((d72)b).j.SavedFileName, false);
                nr2.a(db, a, b, out var h, out var k, true);
                foreach (var dir in h)
                {
                    foreach (var file in Directory.GetFiles(dir))
                        db.a(file, false);
                }
                {
                    var sp = (((d72)b).n.f as VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectSubsystemSettings)?.ProjectModeSettings;
                    if (sp != null)
                    {
                        foreach (var f in sp.GetAllSketchFiles())
                            db.a(Path.Combine(b.c, sp.SketchSubdirectory + @"\" + f), false);
                        foreach (var f in sp.OtherFiles)
                            db.a(Path.Combine(b.c, f), false);
                    }
                    db.Save(Path.Combine(((d72)b).b, "UpToDateChecklist.db"), false, true);
                }
            }
            catch
            {
                DeleteChecklist(((d72)b).b);
            }
        }

        /// <summary>
        /// Returns false when the database is missing or invalid, or any stored timestamp differs.
        /// A deleted file gets a placeholder time from File.GetLastWriteTime and so also counts as
        /// changed. It returns false, too, when a source directory holds a file not in the list, or
        /// fewer than 16 records exist. For example, ten matching records still give false.
        /// </summary>
        public static bool IsChecklistCurrent(string a)
        {
            string path = Path.Combine(a, "UpToDateChecklist.db");
            if (!File.Exists(path))
                return false;
            var db = new FastDependencyDatabase(path);
            if (!db.IsValid)
                return false;
            // Set membership ignores case, so a file listed with different casing does not count
            // as new.
            var hs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            int i = 0;
            foreach (var kv in db.AllData)
            {
                if (File.GetLastWriteTime(kv.Key) != kv.Value)
                {
                    eo2.x.d($"Arduino project is outdated due to {kv.Key}");
                    return false;
                }
                hs.Add(kv.Key);
                i++;
            }
            try
            {
                foreach (var d in db.SourceDirectories)
                {
                    foreach (var f in Directory.GetFiles(d))
                    {
                        if (!hs.Contains(f))
                        {
                            eo2.x.d($"Arduino project is outdated due to new file: {f}");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                eo2.x.n(ex, "Failed to check for new sources in source directories");
                return false;
            }
            if (i < 16)
            {
                eo2.x.d($"Arduino project has too little dependency records: {i}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Missing files and delete failures are both ignored, because this runs inside error
        /// handling.
        /// </summary>
        internal static void DeleteChecklist(string a)
        {
            try
            {
                var hm = Path.Combine(a, "UpToDateChecklist.db");
                if (File.Exists(hm))
                    File.Delete(hm);
            }
            catch
            {
            }
        }
    }

    public void SetMainSketch(string a)
    {
        // i_4 is set before the lookup, so it stays set even when no sketch matches a. Only a
        // sketch whose full path equals a becomes the main sketch, and then b(false) runs.
        i_4 = true;
        string f = ProjectModeSettings.GetAllSketchFiles().FirstOrDefault(j1 => this.IsMainSketchPath(j1, a));
        if (f == null)
            return;
        ProjectModeSettings.MainSketchFile = f;
        b(false);
    }

    public override DomainSpecificLanguageExtension LanguageExtension
    {
        get
        {
            try
            {
                // MainSketchPath is null when no main sketch is chosen. Otherwise it joins the
                // project folder, the sketch subdirectory and the file name. Any exception while
                // building the extension makes the property return null.
                return new DomainSpecificLanguageExtension.Arduino
                {
                    MainSketchPath = ProjectModeSettings.MainSketchFile == null ? null : Path.Combine(Path.Combine(Path.GetDirectoryName(d_6), ProjectModeSettings.SketchSubdirectory), ProjectModeSettings.MainSketchFile),
                    PrototypeMacroName = i,
                    HeaderProvider = new HeaderSuggestionProvider(this)
                };
            }
            catch
            {
                return null;
            }
        }
    }

    public override FilePath SketchDirectories
    {
        get
        {
            // Both arguments are the same path: the sketch subdirectory under the project file's
            // folder.
            return new FilePath(Path.Combine(Path.GetDirectoryName(d_6), ProjectModeSettings.SketchSubdirectory), Path.Combine(Path.GetDirectoryName(d_6), ProjectModeSettings.SketchSubdirectory), false);
        }
    }
}
