/*
 * Implements the Visual Studio package that hosts VisualKernel. It registers its project and
 * editor factories, the command watcher and the solution event sink, and lazily creates the
 * Makefile and C/C++ language services. Initialize first builds the list of language service
 * factories, then runs main-thread setup that installs a VisualKernelHost as
 * ServiceLocator.Instance and only then sets _Initialized. Other threads and callers reach the
 * package through ProvideActiveInstance, which waits or loads the package until that flag is set.
 * The language services are built only when EnsureInitialized or RegisterLanguageServices runs,
 * and that must happen after Host exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IServiceProvider = System.IServiceProvider;
using Thread = System.Threading.Thread;
using VisualGDB.GUI.WPF;
using VisualGDB.WPF;
using VisualGDB.Editors;
using GalleRio.IntelliSense;
using GalleRio.GUI;
using env = EnvDTE;
using EnvDTE80;
using GalleRio;

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// </summary>
    public class VisualGDBPackageCommon : Package
    {
        #region Package State
        /// <summary>
        /// Set early in PerformBackgroundInitialization, before _Initialized, so
        /// ProvideActiveInstance can see an instance that is still being set up.
        /// </summary>
        private static VisualGDBPackageCommon _ActiveInstance;
        /// <summary>
        /// Becomes true only after all factories are registered in
        /// RunSynchronousInitializationFromMainThread; if that setup throws, it stays false and
        /// blocking callers of ProvideActiveInstance keep waiting.
        /// </summary>
        private bool _Initialized;
        /// <summary>
        /// Recorded at the start of main-thread setup; IsThisMainThread compares against it.
        /// </summary>
        private int _ManagedIdOfMainThread;
        /// <summary>
        /// Delegate handed to the language service registry in DoHookTextManager; it stays null
        /// until a C/C++ service object is supplied there.
        /// </summary>
        private CppFilePathFilter _CppFilePathFilter;

        internal static ServiceProvider ServiceProvider;
        #endregion

        public const bool ShowNewProjectCommand = false;

        /// <summary>
        /// With optional set, returns _ActiveInstance as-is, which may be null or not yet
        /// initialized. Otherwise it does not return until the instance is initialized, apart from
        /// one case: an uninitialized instance is returned when called on its own main thread,
        /// because waiting there would block the very thread doing the initialization.
        /// </summary>
        internal static VisualGDBPackageCommon ProvideActiveInstance(bool optional = false, env::DTE optionalDTE = null)
        {
            // Skips all waiting when already initialized or when the caller accepts a partial or
            // missing instance.
            if (_ActiveInstance?._Initialized != true && !optional)
            {
                if (optionalDTE != null)
                {
                    try
                    {
                        // Asks the shell, through the supplied DTE, to load the package with the
                        // fixed GUID. A successful load runs Initialize synchronously, so the flag
                        // can be checked right away. Any failure is ignored, and the code falls
                        // through to waiting.
                        var sp = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)optionalDTE);
                        var shell = (IVsShell)sp.GetService(typeof(SVsShell));
                        var pkgId = new Guid("8A980BAD-F6F6-473E-A4C1-1F8A86FD0B97");
                        IVsPackage JunkPackage;
                        shell.LoadPackage(ref pkgId, out JunkPackage);
                        if (_ActiveInstance?._Initialized == true)
                            return _ActiveInstance;
                    }
                    catch
                    {
                    }
                }

                var inst = _ActiveInstance;
                // Main-thread re-entry during initialization: waiting here would never end, so the
                // half-initialized instance is returned.
                if (inst != null && inst.IsThisMainThread && !inst._Initialized)
                    return inst;

                // On an STA thread, a wait window polls the predicate and keeps the UI responsive.
                // Other threads sleep in 100 ms steps until the flag is set.
                if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                    PackageWaitWindow.Show(() => _ActiveInstance?._Initialized == true);
                else
                {
                    while (_ActiveInstance?._Initialized != true)
                        Thread.Sleep(100);
                }

                // Only the wait-window path can reach this check unfinished, when the window
                // closes before initialization completes; that is reported as cancellation.
                if (_ActiveInstance?._Initialized != true)
                    throw new OperationCanceledException();
            }

            return _ActiveInstance;
        }
        
        public bool Initialized => _Initialized;
        internal ProjectSelectionWatcher CommandManager { get; private set; }
        internal SolutionEventSink ProjectLoadMonitor { get; private set; }
        internal VisualKernelHost Host { get; private set; }

        /// <summary>
        /// True only on the thread that ran RunSynchronousInitializationFromMainThread; before that
        /// runs, the stored id is 0 and this is false.
        /// </summary>
        public bool IsThisMainThread => _ManagedIdOfMainThread == Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// OutOfProc unless the installation registry overrides it in the constructor.
        /// </summary>
        private readonly CppLanguageServiceMode _CppLanguageServiceMode = CppLanguageServiceMode.OutOfProc;

        /// <summary>
        /// Protocols already registered by EnsureURLIsDebuggable, so each is passed to the debugger
        /// only once.
        /// </summary>
        private HashSet<string> _DebuggableURLTypes = new HashSet<string>();

        /// <summary>
        /// Default constructor of the package.
        /// Inside this method you can place any initialization code that does not require 
        /// any Visual Studio service because at this point the package object is created but 
        /// not sited yet inside Visual Studio environment. The place to do all the other 
        /// initialization is the Initialize method.
        /// </summary>
        protected VisualGDBPackageCommon()
        {
            // The registry value is read before the package is sited, so it must not depend on any
            // IDE service. For example, a stored 0 selects Disabled and a 2 selects InProc. A
            // missing key or a non-integer value keeps OutOfProc.
            var rk = ServiceLocator.GetRegistryKeyForInstallationSettings(true);
        
            if (rk?.GetValue("CppLanguageServiceSupport") is int mode)
                _CppLanguageServiceMode = (CppLanguageServiceMode)mode;
        }

        /// <summary>
        /// Points the IDE's extension-to-language mapping at the Makefile service and, when obj is
        /// given, at the C/C++ service. Failures are only logged, so the language service keeps
        /// running without the override.
        /// </summary>
        private void DoHookTextManager(env::DTE dte, CppLanguageService.CppLanguageServiceObject obj)
        {
            try
            {
                var cppguid = Guid.Empty;
                string fileExts = null;
                // With a null obj, the C/C++ GUID stays empty and no extension list is passed, so
                // only the Makefile mapping is affected.
                if (obj != null)
                {
                    _CppFilePathFilter = (fn) => obj.CanHandleCppFile(fn);
                    cppguid = typeof(CppLanguageService.CppLanguageServiceObject).GUID;
                    // Builds one semicolon-separated list, source extensions first and header
                    // extensions after, for example "c;cpp;h" when the two arrays hold {"c","cpp"}
                    // and {"h"}.
                    fileExts = String.Join(";", CppLanguageService.CppLanguageServiceObject.SourceFileExtensions) + ";" + String.Join(";", CppLanguageService.CppLanguageServiceObject.HeaderExtensions);
                }

                LanguageServiceRegistry.GetInstance().OverrideExtensionToLanguageGuids((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte, typeof(Dravidor.LanguageServices.MakefileLanguageService).GUID, default(Guid), cppguid, fileExts, _CppFilePathFilter);
            }
            catch (Exception ex)
            {
                ErrorReporter2.LogHandledException(ex);
            }
        }

        /// <summary>
        /// Does nothing while the C/C++ service is disabled or has not been created yet.
        /// </summary>
        internal void InvalidateLangaugeServiceSettingsForProject(string prjPath)
        {
            if (_CppLanguageServiceMode != CppLanguageServiceMode.Disabled)
                _CppLanguageService?.InvalidateProjectConfiguration(prjPath);
        }

        /// <summary>
        /// Pairs a language service type with a deferred factory, so services are built only when
        /// RegisterLanguageServices runs, not when the package initializes.
        /// </summary>
        private struct LanguageServiceCreator
        {
            public Type Type;
            public Func<env::DTE, ILanguageService> Factory;

            public LanguageServiceCreator(Type type, Func<env::DTE, ILanguageService> factory)
            {
                Type = type;
                Factory = factory;
            }
        }

        private enum CppLanguageServiceMode
        {
            Disabled = 0,
            OutOfProc = 1,
            InProc = 2,
        }

        /// <summary>
        /// Filled by PerformBackgroundInitialization; null before that, which makes
        /// EnsureInitialized skip registration.
        /// </summary>
        private List<LanguageServiceCreator> _CreatableLanguageServices;

        /// <summary>
        /// Adapter through which the C/C++ language service object reaches package state: the DTE,
        /// project events, settings and the Code Explorer activation mode.
        /// </summary>
        private class CppEngineHost : CppLanguageService.CppLanguageServiceObject.ICppLanguageServiceHost
        {
            private VisualGDBPackageCommon _Package;
            public IVcProjectResolver VCProjectWrapperFactory { get; } = new ConfigurationResolver();
            public CppLanguageService.CppLanguageServiceObject.IClangFormatSettingsSynchronizer ClangFormatSettingsSynchronizer { get; } = new ClangFormatSettingsSynchronizer(ServiceLocator.GetAppDataDirectory() + "\\.clang-format");
            public IAdvancedControlHost AdvancedControlHost { get; } = new AdvancedControlHost();
            
            public CppEngineHost(VisualGDBPackageCommon pkg, env::DTE dte)
            {
                _Package = pkg;
                DTE = dte;
                // Reads pkg.Host, which exists only after main-thread setup, so this host must not
                // be built before RunSynchronousInitializationFromMainThread.
                ArgExtractor = new CppProjectArgumentExtractor(pkg.Host);
            }

            public env::DTE DTE{get;}

            public GalleRio.CppEngine.IProjectArgumentExtractor ArgExtractor { get; }

            /// <summary>
            /// Returns the static property instance that the C/C++ factory creates just before
            /// constructing this host.
            /// </summary>
            public CppLanguageService.CppLanguageServiceObject.IProperty<bool> EnabledByDefault => EngineEnabledPropertyInstance;

            public IProjectEvents ProjectLoadMonitor => _Package.ProjectLoadMonitor;

            public ISymbolCacheFile CreateSymbolCacheFile(string fullPath) => new SymbolCacheFiles.SymbolCacheFile(fullPath);
            public bool ShowCodeExplorerAutomatically
            {
                get
                {
                    // If the add-in kernel is not running, mode is null and the getter reports
                    // false.
                    var mode = _Package.Host.EnsureKernel(false)?.toolWindowHost.GetActivationModeForReason(VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerActivationReason.ProjectLoaded);
                    // Implicit and EnsureVisible both count as showing Code Explorer when a
                    // project loads.
                    return mode == Add_In.ToolWindowActivationMode.Implicit || mode == Add_In.ToolWindowActivationMode.EnsureVisible;
                }
                // True maps to Implicit, false to Explicit; with no kernel running, the setter
                // does nothing.
                set => _Package.Host.EnsureKernel(false)?.toolWindowHost?.ChangeActivationModeForReason(VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerActivationReason.ProjectLoaded, value ? Add_In.ToolWindowActivationMode.Implicit : Add_In.ToolWindowActivationMode.Explicit);
            }

            public void ShowMEFWarning()
            {
                // The user can turn this dialog off through the checkbox below, and then it never
                // appears again.
                if (!ServiceLocator.Instance.GetSettings().Common.GUI.ShowMEFWarning)
                    return;

                AdvancedMessageBox box = new AdvancedMessageBox("Cannot connect to the smart tag backend. Do you want to attempt fixing this by resetting the MEF cache?", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Question,
                    "Do not show this warning again", (AdvancedMessageBox.ButtonDescription)DialogResult.Yes, (AdvancedMessageBox.ButtonDescription)DialogResult.No);
                box.SetDetailProvider("Read more about MEF cache issues", () => { HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.MEFCacheResetHelp); return null; });

                box.ShowDialog();
                
                // The checkbox choice is persisted whichever button was pressed.
                if (box.CheckBoxIsChecked)
                {
                    ServiceLocator.Instance.GetSettings().Common.GUI.ShowMEFWarning = false;
                    ServiceLocator.Instance.GetSettings().Save();
                }

                // Index 0 is the first button, Yes; any other answer stops before files are
                // touched.
                if (box.PressedButtonIndex != 0)
                    return;


                env::DTE dte = DTE;
                // The cache folder name comes from the last segment of the DTE registry root. For
                // example, a root ending in "\\Inst" gives
                // LocalAppData\\Microsoft\\VisualStudio\\Inst\\ComponentModelCache.
                string vsCacheDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\VisualStudio\\" + Path.GetFileName(dte.RegistryRoot) + "\\ComponentModelCache";
                var files = Directory.GetFiles(vsCacheDir, "*.cache", SearchOption.AllDirectories);
                // Each *.cache file in all subfolders is deleted on its own; a file that cannot be
                // deleted, such as one in use, is skipped silently.
                foreach (var oldfile in files)
                {
                    try
                    {
                        File.Delete(oldfile);
                    }
                    catch
                    {
                    }
                }

                box = new AdvancedMessageBox("MEF cache has been reset. Please restart Visual Studio. If it doesn't help, please try resetting it manually.", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Information,
                    null, (AdvancedMessageBox.ButtonDescription)DialogResult.OK);
                box.SetDetailProvider("Read more about MEF cache issues", () => { HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.MEFCacheResetHelp); return null; });

                box.ShowDialog();

            }
        }

        private class IntelliSenseFeatures : IRefactorSettings
        {
            /// <summary>
            /// Refactor scripting follows the AdvancedRefactoring feature flag and is off when the
            /// flag is not set.
            /// </summary>
            public bool EnableRefactorScript => FeatureFlags.IsFeatureEnabled(FeatureFlags.FeatureFlag.AdvancedRefactoring, false);
        }

        /// <summary>
        /// Exposes the "enable Clang IntelliSense by default" setting as a property the language
        /// service can read and watch.
        /// </summary>
        internal class EngineEnabledProperty : CppLanguageService.CppLanguageServiceObject.IProperty<bool>
        {
            public bool Value
            {
                get { return ServiceLocator.Instance.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault; }
                // Each assignment saves the whole settings store, but it does not raise
                // ValueChanged; OnValueChanged has to be called separately.
                set { ServiceLocator.Instance.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault = value; ServiceLocator.Instance.GetSettings().Save(); }
            }

            public event Action<bool> ValueChanged;

            public void OnValueChanged() => ValueChanged?.Invoke(Value);
        }

        /// <summary>
        /// Created inside the C/C++ language service factory; it stays null while that service is
        /// disabled or not yet built.
        /// </summary>
        internal static EngineEnabledProperty EngineEnabledPropertyInstance;
        /// <summary>
        /// Idle-time component that owns the registered language services; it is created in
        /// main-thread setup and disposed with the package.
        /// </summary>
        private OleIdleComponent _LanguageServiceContainer;
        
        /// <summary>
        /// A failing factory is reported and skipped, so the remaining registrations in
        /// RunSynchronousInitializationFromMainThread still run.
        /// </summary>
        private void DoRegisterProjectFactory(IVsProjectFactory factory)
        {
            try
            {
                RegisterProjectFactory(factory);
            }
            catch (Exception ex)
            {
                if (ReportRegistrationErrors)
                    ErrorReporter2.Error("Failed to register the " + factory.GetType().FullName + " project factory: {0}", ex);
            }
        }

        private bool ReportRegistrationErrors => true;

        private void DoRegisterEditorFactory(IVsEditorFactory factory)
        {
            try
            {
                RegisterEditorFactory(factory);
            }
            catch (Exception ex)
            {
                if (ReportRegistrationErrors)
                    ErrorReporter2.Error("Failed to register the " + factory.GetType().FullName + " editor factory: {0}", ex);
            }
        }

        /// <summary>
        /// Set at the end of the C/C++ factory; null until then or when the mode is Disabled, and
        /// every accessor below passes that null on.
        /// </summary>
        private CppLanguageService.CppLanguageServiceObject _CppLanguageService;

        private void PerformBackgroundInitialization()
        {
            using (Diagnostics2.VsLog.StartSection("Initializing assemblies"))
            {
                // Published before _Initialized becomes true, which is what lets
                // ProvideActiveInstance detect main-thread re-entry.
                _ActiveInstance = this;

                AssemblyLoader.LoadAssemblyForDelayedEmbedding(typeof(VisualGDBPackageCommon).Assembly);
                AssemblyLoader.LoadAssemblyForDelayedEmbedding(typeof(IVcProjectResolver).Assembly);
                BrushKeyMapper.MapBrushKeys();
                AssemblyLoader.LoadAssemblyForDelayedEmbedding("AlviVia.dll");
                AssemblyLoader.LoadAssemblyForDelayedEmbedding("BSPEngine.dll");
                AssemblyLoader.LoadAssemblyForDelayedEmbedding(typeof(CoreAssemblyMarker).Assembly);

                var creatableLangs = new List<LanguageServiceCreator>();

                bool isVS2010OrOlder = false;

                // The Makefile service is always offered; the C/C++ service is added only when the
                // mode is not Disabled.
                creatableLangs.Add(new LanguageServiceCreator(typeof(Dravidor.LanguageServices.MakefileLanguageService),
                    (dte) => new Dravidor.LanguageServices.MakefileLanguageService(isVS2010OrOlder)));

                if (_CppLanguageServiceMode != CppLanguageServiceMode.Disabled)
                {
                    creatableLangs.Add(new LanguageServiceCreator(typeof(CppLanguageService.CppLanguageServiceObject),
                        (dte) =>
                    {
                        // Must exist before CppEngineHost is built, because the host's
                        // EnabledByDefault returns this static.
                        EngineEnabledPropertyInstance = new EngineEnabledProperty();

                        var logger = CreateGlobalCppEngineLogIfEnabled();
                        logger?.WriteLine("Creating CppEngine...");

                        CppEngineHost host = new CppEngineHost(this, dte);
                        // The second argument selects out-of-process hosting: true for OutOfProc,
                        // false for InProc.
                        var cppobj = new CppLanguageService.CppLanguageServiceObject(host, _CppLanguageServiceMode == CppLanguageServiceMode.OutOfProc, new Guid("39EF88DA-4F89-4B79-897C-7B641C146734"), logger, new IntelliSenseFeatures());

                        logger?.WriteLine("CppEngine created...");

                        // Subscribed before PerformDelayedInitialization so that status changes
                        // raised during that step already reach the status bar.
                        cppobj.GFTStatusChanged += Cppobj_GFTStatusChanged;
                        cppobj.PerformDelayedInitialization();


                        if (VisualGDB.Add_In.Tool_Windows.WPF.ClangIntellISenseDiagnosticsToolControl.Instance != null)
                            VisualGDB.Add_In.Tool_Windows.WPF.ClangIntellISenseDiagnosticsToolControl.Instance.UpdateDataContext();

                        // The text manager is hooked only when the PatchTextManager setting is on;
                        // otherwise the IDE's own extension mapping stays.
                        if (ServiceLocator.Instance.GetSettings().Common.IntelliSense.PatchTextManager)
                            DoHookTextManager(dte, cppobj);

                        _CppLanguageService = cppobj;
                        return cppobj;
                    }));
                }

                // Assigned only after the list is complete, so EnsureInitialized never sees a
                // partial list.
                _CreatableLanguageServices = creatableLangs;
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        // Overridden Package Implementation
        #region Package Members

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override void Initialize()
        {
            // The order matters: the factory list and _ActiveInstance come first, then main-thread
            // setup creates Host and sets _Initialized.
            base.Initialize();
            PerformBackgroundInitialization();
            RunSynchronousInitializationFromMainThread();
        }

        void RunSynchronousInitializationFromMainThread()
        {
            // Setup must run on the UI thread; its managed thread id is stored right after for
            // IsThisMainThread.
            MainThreadSetup.EnsureMainThread();

            _ManagedIdOfMainThread = Thread.CurrentThread.ManagedThreadId;
            try
            {
                // Each required service either resolves or throws; the catch below only logs,
                // leaving the package uninitialized.
                IOleComponentManager oleMgr = GetService<SOleComponentManager, IOleComponentManager>() ?? throw new Exception("Missing SOleComponentManager");
                IVsMonitorSelection monitorSel = GetService<SVsShellMonitorSelection, IVsMonitorSelection>() ?? throw new Exception("Failed to get the selection monitor");
                OleMenuCommandService menuService = GetService<IMenuCommandService, OleMenuCommandService>() ?? throw new Exception("Failed to get the menu command service");
                IVsSolution solution = GetService<SVsSolution, IVsSolution>() ?? throw new Exception("Missing SVsSolution");

                using (Diagnostics2.VsLog.StartSection("Registering factories"))
                {
                    ProjectLoadMonitor = new SolutionEventSink(solution);
                    ProjectLoadMonitor.ProjectOpened += ProjectLoadMonitor_VCProjectLoadedHook;
                    CommandManager = new ProjectSelectionWatcher(menuService, monitorSel, CommandTable.Commands);
                    // Any command invocation first starts the add-in kernel, throwing if that
                    // fails.
                    CommandManager.CommandInvoking += () => { EnsureAddInIsInitialized(true); };
                    _LanguageServiceContainer = new OleIdleComponent(oleMgr);
                    
                    var vsVer = new VisualKernelHost.DelayPair(12, 2013);
                    // Keeps the previous locator so Dispose can restore it once this Host is gone.
                    _FallbackHost = ServiceLocator.Instance;
                    ServiceLocator.Instance = Host = new VisualKernelHost(this, vsVer, new HostSettings());

                    // In GUI-testing mode, an extra settings command and a title updater are
                    // added.
                    if (Host.GuiTestingEnabled)
                    {
                        CommandManager.AddSettingsCommand();
                        _GUITestingHelper = new TestHostTitleUpdater(this);
                    }

                    DoRegisterProjectFactory(new ProjectFactory(this));
                    DoRegisterEditorFactory(new SimpleWindowPaneFactory(this));
                    DoRegisterEditorFactory(new RemoteSourceFileEditorFactory(this));
                    DoRegisterEditorFactory(new ClangFormatEditorFactory(this));
                    DoRegisterEditorFactory(new LinuxKernelProjectDesignerFactory(this));
                    DoRegisterEditorFactory(new KernelProjectDesignerFactory(this));
                    DoRegisterEditorFactory(new TraceFileEditorFactory(this));
                    DoRegisterEditorFactory(new TraceToolWindowFactory(this));
                }

                // Set after every factory is registered, so callers waiting in
                // ProvideActiveInstance see a complete package.
                _Initialized = true;

                // Loading the solution state and refreshing the startup project are deferred to a
                // later main-thread round instead of running inside Initialize.
                ServiceLocator.ScheduleMainThreadInitializationRoundTask(() =>
                {
                    ProjectLoadMonitor.Initialize();
                    CommandManager.RefreshStartupProject();
                });
            }
            catch (Exception ex)
            {
                Diagnostics2.VsLog.WriteException(ex, @"failed to initialize");
                ErrorReporter2.LogHandledException(ex);
            }
        }

        /// <summary>
        /// Scans each opened project file for VisualKernel markers and starts the add-in on the
        /// first match. The handler then unsubscribes, so later project loads are no longer
        /// scanned.
        /// </summary>
        private void ProjectLoadMonitor_VCProjectLoadedHook(IVsHierarchy hier, env::Project obj)
        {
            try
            {
                using (var section = Diagnostics2.VsLog.StartSection("Checking if a VisualKernel-based project is being loaded..."))
                {
                    var toLookFor = new string[] {"$(VISUALKERNEL_DIR)", ".vkrnlsettings"};
                    bool found = false;
                    // ReadWrite sharing lets the file be read while the IDE or another process
                    // still holds it open for writing.
                    using (var file = File.Open(obj.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var bytes = new byte[file.Length];
                        file.Read(bytes, 0, bytes.Length);
                        // The raw bytes are read as ASCII, which is enough to find the ASCII
                        // marker strings.
                        var str = System.Text.Encoding.ASCII.GetString(bytes);
                        foreach (var s in toLookFor)
                            if (str.Contains(s))
                            {
                                found = true;
                                section?.AddStage("Loading VisualKernel");
                                break;
                            }
                    }

                    if (found)
                    {
                        Diagnostics2.VsLog.WriteLine(obj.FullName + " is a VisualKernel project. Loading VisualKernel...");
                        EnsureAddInIsInitialized();
                        // Unsubscribing after the first match means the add-in is started only
                        // once per package lifetime from this path.
                        ProjectLoadMonitor.ProjectOpened -= ProjectLoadMonitor_VCProjectLoadedHook;
                    }
                    else
                    {
                        Diagnostics2.VsLog.WriteLine(obj.FullName + " is not a VisualKernel project.");

                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.VsLog.WriteException(ex, @"failed to handle project load");
                ErrorReporter2.LogHandledException(ex);
            }
        }

        /// <summary>
        /// Returns a new auto-flushing log writer only when the installation registry names a
        /// CppEngineLogDir; otherwise, or on any failure, it returns null and logging is off.
        /// </summary>
        private StreamWriter CreateGlobalCppEngineLogIfEnabled()
        {
            try
            {
                var rk = ServiceLocator.GetRegistryKeyForInstallationSettings(true);
                string dir = rk.GetValue("CppEngineLogDir") as string;
                if (dir != null)
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        // The file name is the current time as a Windows file time, so each
                        // session writes a new file, for example <dir>\\133000000000000000.log.
                        var path = String.Format("{0}\\{1}.log", dir, DateTime.Now.ToFileTime());

                        var result = File.CreateText(path);
                        // AutoFlush writes every line straight to disk, so nothing stays in the
                        // buffer if the process ends without closing the writer.
                        result.AutoFlush = true;
                        return result;
                    }
                    catch (Exception ex)
                    {
                        ErrorReporter2.LogHandledException(ex);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Mirrors the C/C++ database status in the debug interface status text; a null status or
        /// null text clears it with -1 counts.
        /// </summary>
        private void Cppobj_GFTStatusChanged(DatabaseLogEntry.DatabaseStatus obj)
        {
            var s = obj?.GetText();
            if (s == null)
                ServiceLocator.Instance.GetDebugInterface()?.SetStatusText(null, -1, -1);
            else
                ServiceLocator.Instance.GetDebugInterface()?.SetStatusText(s, obj.NumPending, obj.NumProcessed);
        }

        /// <summary>
        /// Detects a command-line build by looking for /build, /rebuild, /deploy or /clean among
        /// space-separated arguments, ignoring case. For example, "x.sln /Build Debug" yields
        /// "/build" and returns true. Any exception from the DTE counts as false.
        /// </summary>
        private static bool IsDTELaunchedInCommandLineMode(env::DTE dte)
        {
            try
            {
                var cmdl = dte.CommandLineArguments;
                if (cmdl == null) return false;
                foreach (var arg in cmdl.Split(' '))
                {
                    var l = arg.ToLower();
                    if (l == "/build" || l == "/rebuild" || l == "/deploy" || l == "/clean")
                        return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        internal CppLanguageService.CppLanguageServiceObject GetCppLanguageServiceInstance()
        {
            return _CppLanguageService;
        }

        /// <summary>
        /// The C/C++ language service as the formatting and document code reach it (null until it
        /// has been created).
        /// </summary>
        internal GalleRio.CppEngine.ICppLanguageService GetCppLanguageService()
        {
            return _CppLanguageService;
        }

        /// <summary>
        /// The host wrapper of the C/C++ language service, whose fonts and colours the tool windows
        /// paint with; null while the service is not running.
        /// </summary>
        internal ILanguageWrapper GetVisualSettings()
        {
            return _CppLanguageService?.ServiceWrapper;
        }

        private bool _LanguageServicesRegistered;

        /// <summary>
        /// Registers the package's language services with the IDE the first time something needs
        /// them (an options page of the C/C++ service, an editor); later calls do nothing. Before
        /// the package has prepared its language service list nothing is registered yet.
        /// </summary>
        internal void EnsureInitialized()
        {
            // Skipped when already registered or before the factory list exists; in the latter
            // case a later call can still register.
            if (_LanguageServicesRegistered || _CreatableLanguageServices == null)
                return;
            // The flag is set before registering, so a failing or re-entrant registration is never
            // repeated.
            _LanguageServicesRegistered = true;
            RegisterLanguageServices(DTE);
        }

        /// <summary>The add-in's solution-level services (project saving...); the add-in is initialized first, and a failure throws.</summary>
        internal AddInController GetSolutionService()
        {
            // Starts the add-in kernel if needed; throwOnFailure makes a failure raise an
            // exception instead of returning null.
            return EnsureAddInIsInitialized(true);
        }

        internal AddInController EnsureAddInIsInitialized(bool throwOnFailure = false)
        {
            return Host.EnsureKernel(throwOnFailure);
        }

        /// <summary>
        /// Builds each language service through its factory, wraps and sites it, then registers it
        /// with the idle component and as a promoted package service. One try surrounds the loop,
        /// so an exception skips any remaining services.
        /// </summary>
        internal void RegisterLanguageServices(env::DTE dte)
        {
            try
            {
                using (new SuppressionScope())
                    foreach (var creator in _CreatableLanguageServices)
                    {
                        var real = creator.Factory(dte);
                        var wrapper = new DravidorLanguageService(real);
                        wrapper.SetSite(this);
                        wrapper.Initialize();

                        _LanguageServiceContainer.RegisterLanguageService(wrapper);
                        ((IServiceContainer)this).AddService(wrapper.Wrapper.GetType(), wrapper, true);
                    }
            }
            catch (Exception ex)
            {
                // A COMException is taken as a sign that Visual C++ is missing and leads to the
                // help prompt; other errors are reported as is.
                if (ex is COMException)
                    ReportMissingVCPPTools();
                else
                    ErrorReporter2.Error("Failed to register language service: {0}", ex);
            }
        }

        public IVsOutputWindow VSOutputWindow => (IVsOutputWindow)GetService(typeof(SVsOutputWindow));
        #endregion

        protected override void Dispose(bool disposing)
        {
            _GUITestingHelper?.Dispose();
            if (_LanguageServiceContainer != null)
            {
                _LanguageServiceContainer.Dispose();
                _LanguageServiceContainer = null;
            }

            CommandManager?.Dispose();
            ProjectLoadMonitor?.Dispose();

            // The previous locator is restored before Host is disposed, so nothing resolved during
            // disposal reaches the host being torn down.
            ServiceLocator.Instance = _FallbackHost;
            Host?.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Looks up instance 0 of the pane type; returns null when it is missing and
        /// createIfMissing is false.
        /// </summary>
        public _ControlClass GetToolWindow<_ControlClass>(bool createIfMissing = true) where _ControlClass : ToolWindowPane
        {
            return FindToolWindow(typeof(_ControlClass), 0, createIfMissing) as _ControlClass;
        }

        public _ControlClass ShowToolWindow<_ControlClass>() where _ControlClass : ToolWindowPane
        {
            // Unlike ShowAdvancedToolWindow, this shows the frame without taking focus.
            var window = FindToolWindow(typeof(_ControlClass), 0, true) as _ControlClass;
            if (window?.Frame == null)
                throw new Exception("Cannot create tool window of type " + typeof(_ControlClass).Name);

            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            windowFrame.ShowNoActivate();
            return window;
        }
        
        public _Page GetSettingsPage<_Page>() where _Page : DialogPage
        {
            return (_Page)GetDialogPage(typeof(_Page));
        }

        /// <summary>
        /// Logs the inner exception only when one is given, then offers to open help on installing
        /// Visual C++.
        /// </summary>
        public static void ReportMissingVCPPTools(string message = null, Exception innerException = null)
        {
            if (innerException != null)
                Diagnostics2.VsLog.WriteException(innerException, message ?? "VC++ package missing");

            if (ErrorReporter2.YesNoQuestion("Your Visual Studio installation appears to be missing Visual C++. Do you want to display instructions on resolving it?"))
                HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.MissingVCPPTools);
        }


        public void CheckoutFeaturesAndShowWelcomeMessages()
        {
            // Runs only once the C/C++ service exists; without it, neither registry nor settings
            // are touched.
            if (_CppLanguageService != null)
            {
                var rk = ServiceLocator.GetRegistryKeyForInstallationSettings(true);
                if (rk == null)
                    return;

                // First-run branch: FeatureCheckoutComplete is missing or 0 until this sets it to
                // 1.
                if ((rk.GetValue("FeatureCheckoutComplete") as int? ?? 0) == 0)
                {
                    var features = rk.GetValue("CheckoutFeatures") as string;
                    if (String.IsNullOrEmpty(features))
                        features = "*";

                    // An empty list or "*" enables the engine; otherwise a whole entry must match.
                    // For example, "Foo;CppEngine" becomes ";Foo;CppEngine;" and matches, while
                    // "CppEngineX" does not.
                    ServiceLocator.Instance.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault = (features == "*" || (";" + features + ";").Contains(";CppEngine;"));
                    ServiceLocator.Instance.GetSettings().Save();

                    rk.SetValue("FeatureCheckoutComplete", 1);
                }

                String features2 = "";

                bool cppEnabled = ServiceLocator.Instance.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault;
                // The welcome dialog may change cppEnabled through the ref argument.
                _CppLanguageService.ShowWelcomeMessageIfEnabled(ref cppEnabled, "VisualKernel");
                if (cppEnabled)
                    features2 += "CppEngine;";

                // EnabledFeatures ends up as "CppEngine;" or an empty string.
                rk.SetValue("EnabledFeatures", features2);

                // The settings are saved only when the dialog changed the choice.
                if (cppEnabled != ServiceLocator.Instance.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault)
                {
                    ServiceLocator.Instance.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault = cppEnabled;
                    ServiceLocator.Instance.GetSettings().Save();
                }
            }
        }
        
        public _Iface GetService<_Service, _Iface>()
        {
            // The result is cast directly, so a service of an unrelated type throws
            // InvalidCastException, while a missing service gives null.
            return (_Iface)GetService(typeof(_Service));
        }

        private TestHostTitleUpdater _GUITestingHelper;
        private env.DTE _CachedDTE;
        private AddInBase _FallbackHost;

        internal void EnsureAllFontsAndColorsItemsExist(env::DTE dte)
        {
            _LanguageServiceContainer.ResetFontColorCaches(dte, this);
        }


        /// <summary>
        /// Obtains the expression under cursor.
        /// </summary>
        /// <param name="contextObj">Context obj, either a project item or a hierarchy item key</param>
        /// <returns></returns>
        internal string GetExpressionUnderCursor(object contextObj)
        {
            // A project item gives its first file name; an ItemKey gives the hierarchy's canonical
            // name for its item id.
            string path = null;
            if (contextObj is env::ProjectItem prjItem)
                path = prjItem.FileNames[0];
            else if (contextObj is ItemKey itemKey)
                itemKey.Host.GetCanonicalName(itemKey.Id, out path);

            if (path == null)
                return null;

            //locate the open document and the cursor position
            IVsUIHierarchy h;
            uint p;
            IVsWindowFrame f;
            // Only documents already open in a frame are read; a closed file yields null.
            if (!VsShellUtilities.IsDocumentOpen(this, path, Guid.Empty, out h, out p, out f) || f == null)
                return null;

            IVsTextView textView = VsShellUtilities.GetTextView(f);
            if (textView == null)
                return null;

            int row, col;
            if (ErrorHandler.Failed(textView.GetCaretPos(out row, out col)))
                return null;

            try
            {
                //first, try extracting the C++ expression
                var cppsvc = _CppLanguageService;
                if (cppsvc != null)
                {
                    textView.GetBuffer(out var buf);
                    string line = null;
                    int maxCol = 0;
                    // With a null buffer, line stays null and the C/C++ lookup gets no line text.
                    buf?.GetLengthOfLine(row, out maxCol);
                    buf?.GetLineText(row, 0, row, maxCol, out line);

                    // A fully qualified name from the C/C++ service takes priority; any exception
                    // falls through to the plain word lookup.
                    var clangExpr = cppsvc.TryGetExpressionFQN(path, row, col, line);
                    if (clangExpr != null)
                        return clangExpr;
                }
            }
            catch
            {
            }

            //try extracting a word at cursor
            var extents = new TextSpan[1];
            // Falls back to the token under the caret, taken from the word extent.
            if (ErrorHandler.Failed(textView.GetWordExtent(row, col, (uint) WORDEXTFLAGS.WORDEXT_FINDTOKEN, extents)))
                return null;

            string text;
            if (ErrorHandler.Failed(textView.GetTextStream(extents[0].iStartLine, extents[0].iStartIndex, extents[0].iEndLine, extents[0].iEndIndex, out text)))
                return null;

            return text;
        }

        public TControl ShowAdvancedToolWindow<TControl, TWindow>(int number)
            where TControl : System.Windows.FrameworkElement, IToolWindowBase
            where TWindow : FactoryToolWindow<TControl>
        {
            // Unlike ShowToolWindow, this takes an instance number and activates the frame with
            // Show.
            var window = FindToolWindow(typeof(TWindow), number, true) as TWindow;
            if (window?.Frame == null)
                throw new Exception("Cannot create tool window of type " + typeof(TWindow).Name);

            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            windowFrame.Show();
            return window.GetControl(true);
        }

        public env::DTE DTE
        {
            get
            {
                try
                {
                    // The DTE is cached after the first successful lookup; a null or failed lookup
                    // leaves the cache empty, so the next access tries again.
                    if (_CachedDTE == null)
                        _CachedDTE = GetService<env::DTE, env::DTE>();
                    return _CachedDTE;
                }
                catch
                {
                    return null;
                }
            }
        }

        public bool IsToolWindowVisible(string id)
        {
            try
            {
                // Windows.Item throws for an unknown id, which is reported as not visible.
                var window = DTE.Windows.Item(id) as Window2;
                return window != null && window.Visible;
            }
            catch
            {
                return false;
            }
        }

        internal env.Window GetActiveMemoryWindow()
        {
            // Returns the first visible window whose ObjectKind equals the fixed GUID string, or
            // null when there is none.
            foreach (env.Window wnd in DTE.Windows)
                if (wnd.ObjectKind == "{350F9856-A72B-11D2-8AD0-00C04F79E479}" && wnd.Visible)
                    return wnd;

            return null;
        }

        public void CloseAllWindows()
        {
            var uiShell = GetService<SVsUIShell, IVsUIShell>();

            // Walks the ProvideToolWindow attributes on the runtime type, inherited ones included,
            // and hides instance 0 of each tool type. Any instance that did not exist yet is
            // created first.
            foreach (var window in GetType().GetCustomAttributes(true).OfType<ProvideToolWindowAttribute>())
            {
                if (window.ToolType != null)
                {
                    var toolWindownPane = FindToolWindow(window.ToolType, 0, true);
                    var frame = toolWindownPane?.Frame as IVsWindowFrame;
                    frame?.Hide();
                }
            }
        }

        public void EnsureURLIsDebuggable(string url)
        {
            // Takes the prefix before ':'; a URL without one yields null and nothing is
            // registered.
            string protocol = AddressParser.ExtractPrefix(url, ':', null);
            if (protocol == null || _DebuggableURLTypes.Contains(protocol))
                return;

            try
            {
                var svc = GetService<IVsDebuggableProtocol, IVsDebuggableProtocol>();
                // The debugger is given the prefix with its colon. The protocol is cached only
                // after success, so a failed registration is logged and retried on the next call.
                ErrorHandler.ThrowOnFailure(svc.AddDebuggableProtocol(protocol + ":"));
                _DebuggableURLTypes.Add(protocol);
            }
            catch (Exception ex)
            {
                Diagnostics2.Logger.WriteException(ex, "failed to mark " + url + " as debuggable");
            }
        }
    }
}
