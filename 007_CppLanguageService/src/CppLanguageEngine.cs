/*
 * Acts as the Visual Studio host for a C/C++ language engine that can run in-process or in a
 * separate host process. The constructor loads settings from the registry and Visual Studio
 * properties, builds the colorable-item table indexed by SemanticTokenKind, chooses an execution
 * manager, starts a polling thread that copies engine messages into the logger, and starts a 300
 * ms UI timer. Editor activity enters through OnOpenView and SetActiveView, which update an
 * OpenFileCache most-recently-used list and attach a WPF top source bar for the current
 * header-discovery model. Any bar attachment that cannot happen at once is retried on a later
 * timer tick through OnActiveModelChanged. Most queries go through engineProxy or the TextViewSite
 * passed to SetEngine, so SetEngine must run before members that use m_Engine. Dispose stops the
 * timer and the polling thread before it releases the engine proxy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows.Forms;
using CppLanguageService;
using CppLanguageService.Properties;
using EnvDTE;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;
using ZalmeZa;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using VisualGDB.AutoTests;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.SourceBars;
using Process = System.Diagnostics.Process;
using Thread = System.Threading.Thread;

[Guid("63A3135F-717F-465B-B256-6ACE424DA1B5")]
public class CppLanguageEngine : ILanguageService, IDisposable, CodeDbBackEndFactory, IVsExpansionEvents, ICppLanguageService, ICodeVisualSettingsProvider, ICFLAGSDisplayer
{
    public const string NormalReferenceKey = "DravidorCppNormalRef";
    public const string WriteReferenceKey = "DravidorCppWriteRef";
    public const string MacroReferenceKey = "DravidorCppMacroRef";
    public const string GdbDebuggerName = "C/C++ (gdb)";

    private readonly IParser m_Colorizer;
    private readonly CommentSettings2 m_CommentSettings;
    /// <summary>
    /// One ColorableItem per SemanticTokenKind, stored at index (kind - 1) because the enum starts
    /// at 1; TokenFormats exposes the array as it is.
    /// </summary>
    private readonly ColorableItem[] m_CppDefinitionTokens;
    /// <summary>
    /// Assigned only in the out-of-process branch of the constructor, where IsUiThread compares
    /// thread ids against it.
    /// </summary>
    private readonly Thread UIThread;
    internal readonly ClangProjectRegistry projectManager;
    internal readonly EngineLogger logger;
    internal readonly RemoteObjectHolder<MemoryStatistics> engineProxy;
    internal readonly ClipboardHistoryMenu symbolIndexer;
    private readonly ExecutionManager executionManager;
    /// <summary>
    /// Captured from the constructing thread; when it is null, PostToUi and InvokeOnUi silently do
    /// nothing.
    /// </summary>
    private readonly System.Threading.SynchronizationContext m_UIThreadContext;
    public readonly CodeJumpsManager annotationManager;
    internal AnnotationManager codeAnnotations;
    public int reparseCount;
    private Thread m_PollingThread;
    private bool stopPolling;
    public readonly EnvDTE.DTE Dte;
    private readonly OpenFileCache m_OpenFileCache;
    private readonly HeaderDiscoveryController headerDiscovery;
    public readonly VcProjectLoader ProjectResolver;
    private readonly System.Windows.Forms.Timer refreshTimer;
    public readonly dh2 HostServices;
    internal static ObservableEngineStatus ActiveStatus;
    /// <summary>
    /// Last preprocessor configuration reported by OnTimerTick; ActiveItemChanged fires only when
    /// the new value differs by object.Equals.
    /// </summary>
    private ep.a m_LastActiveItem;
    private long changeCounter;
    /// <summary>
    /// Built lazily by IsReservedWord from GetReservedWordsText and then kept for the engine's
    /// lifetime.
    /// </summary>
    private Dictionary<string, bool> reservedWords;
    /// <summary>
    /// Standalone window created by SetupTopSourceBar; while it exists, the top bar is placed in
    /// this window instead of being attached to the editor.
    /// </summary>
    private System.Windows.Window m_TopBarHostWindow;
    /// <summary>
    /// Keeps CreateEngineHost from registering the IPC channel more than once for this engine
    /// instance.
    /// </summary>
    private bool ipcChannelRegistered;
    private TextViewSite m_Engine;
    /// <summary>
    /// Count of images already in the list before AddStatusImages appended its own; GetImageIndex
    /// adds this offset.
    /// </summary>
    private int imageIndexOffset;
    /// <summary>
    /// Created on demand under m_Locker by GetCompletionSession and disposed on every
    /// SetActiveView, so each view switch rebuilds it from current settings.
    /// </summary>
    private SmartSuggestionListForm m_SuggestionList;
    internal readonly ViewFilter codeImages;
    public readonly Guid languageServiceId;
    private IVsTextView CurrentView;
    private SourceFileSession m_ActiveSourceFile;
    private IDisposable outlineSubscription;
    private TopSourceBar outlineHost;
    /// <summary>
    /// Set when the top bar could not be attached; the next timer tick clears it and replays
    /// OnActiveModelChanged.
    /// </summary>
    private bool m_RequireTopSourceBarRefresh;
    /// <summary>
    /// Non-zero while SetActiveView is replacing the bar, so that OnActiveModelChanged ignores
    /// model changes raised in the middle of the switch.
    /// </summary>
    private int m_ViewSwitchDepth;
    /// <summary>
    /// Cache for GetReservedWordsText; a null result is stored as null, so the next call queries
    /// the engine again.
    /// </summary>
    private string m_ReservedWordsText;
    public static CppLanguageEngine Instance;
    public bool isWarmedUp;
    private EnvDTE.DebuggerEvents m_DebuggerEvents;
    public readonly int versionMajor;
    public static bool isShuttingDown;
    internal readonly IObservableValue<bool> observedFlag;
    private IGlobalTopBarModelProvider m_GlobalTopBarModelProvider;
    /// <summary>
    /// Sorted snippet list cached by GetSnippets and reset to null by the IVsExpansionEvents
    /// callbacks.
    /// </summary>
    private List<VsExpansion> ExpansionList;
    private IVsExpansionManager m_ExpansionManager;
    /// <summary>
    /// Ensures the MEF cache reset prompt is shown at most once per engine instance.
    /// </summary>
    private bool m_MefResetOffered;
    public readonly ISettingsSource settingsSource;
    public readonly ObservableEngineStatus observableStatus;

    /// <summary>
    /// Maps an extension that includes its leading dot to true for source files and false for
    /// headers, ignoring case; the constructor assigns a new dictionary here and fills it.
    /// </summary>
    public readonly Dictionary<string, bool> SourceExtensions = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
    public readonly bool useBackgroundThread = true;
    public readonly CppLanguageServiceSettings Settings = new CppLanguageServiceSettings();
    /// <summary>
    /// Guards creation and disposal of m_SuggestionList.
    /// </summary>
    private object m_Locker = new object();
    public SymbolSearchPresenter pendingQueue = new SymbolSearchPresenter();

    public static readonly string[] SourceExtensionList = { "cpp", "c", "cc", "cxx", "ino" };
    public static readonly string[] HeaderExtensions = { "h", "hpp", "hxx" };
    public static readonly Guid SnippetProviderId = new Guid("{B2F072B0-ABC1-11D0-9D62-00C04FD9DFD9}");

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Auto)]
    public static extern IntPtr GetModuleHandle(string a);

    public event Action<int> Progress;

    /// <summary>Occurs on every refresh timer tick.</summary>
    public event EventHandler Ticked;

    /// <summary>
    /// Raised from the UI timer with the active file's preprocessor configuration, which may be
    /// null when no file or backend is active.
    /// </summary>
    public event Action<ep.a> ActiveItemChanged;

    public CppLanguageEngine(EnvDTE.DTE dte, VcProjectLoader projectLoader, IProjectArgumentExtractor extractor, bool useOutOfProcessEngine,
        Guid packageGuid, StreamWriter logFile, IObservableValue<bool> flag, ISettingsSource settings,
        IAdvancedControlHost advancedControlHost, dh2 hostServices)
    {
        HostServices = hostServices;
        settingsSource = settings;
        // A Windows Forms timer raises Tick on the thread whose message loop created it, so
        // OnTimerTick runs on the UI thread.
        refreshTimer = new System.Windows.Forms.Timer();
        refreshTimer.Interval = 300;
        refreshTimer.Tick += new EventHandler(OnTimerTick);
        refreshTimer.Enabled = true;
        observedFlag = flag;
        codeAnnotations = new AnnotationManager(this);
        ActiveStatus = observableStatus = new ObservableEngineStatus(this);
        ProjectResolver = projectLoader;
        annotationManager = new CodeJumpsManager(this, advancedControlHost);

        if (logFile != null)
        {
            // Locks the shared writer so that this line cannot interleave with other code that
            // locks the same StreamWriter.
            var tmp_1 = logFile;
            Monitor.Enter(tmp_1);
            try
            {
                logFile.WriteLine("Initializing CppEngine...");
            }
            finally
            {
                Monitor.Exit(tmp_1);
            }
        }

        logger = new EngineLogger(logFile);
        symbolIndexer = new ClipboardHistoryMenu(this);

        // Takes the digits before the first dot as the major version: "15.0" gives 15, and text
        // that does not parse leaves versionMajor at 0.
        string Version = dte.Version;
        int first = Version.IndexOf('.');
        if (first != -1)
        {
            Version = Version.Substring(0, first);
        }

        Int32.TryParse(Version, out versionMajor);

        try
        {
            // CreateSubKey opens the per-user key, or creates it if missing, before by1.b reads
            // Settings from it together with the formatting-settings assembly.
            RegistryKey root = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings\\CppEngine");
            by1.b(Settings, root, typeof(CppEngine.Statements.StatementFormattingSettings).Assembly);
            // Major versions 14 and later read C/C++ options from the ApplicationPrivateSettings
            // roaming path; earlier versions use the Languages path.
            if (versionMajor >= 14)
                Settings.AttachToVsProperties(dte.RegistryRoot + @"\ApplicationPrivateSettings\LanguageService\C/C++\Roaming", true);
            else
                Settings.AttachToVsProperties(dte.RegistryRoot + @"\Languages\Language Services\C/C++", false);
        }
        catch (Exception ex)
        {
            // A settings failure is only logged, and construction continues with whatever Settings
            // holds at that point.
            logger.BeginScope(EngineLogger.Component.CppEngine, null, false).j(ex, "while trying to load settings");
        }

        m_OpenFileCache = new OpenFileCache(Settings);

        headerDiscovery = new HeaderDiscoveryController(this);
        // The timer's deferred-refresh path also calls OnActiveModelChanged, so model changes and
        // retries share one handler.
        headerDiscovery.ActiveModelChanged += OnActiveModelChanged;

        languageServiceId = packageGuid;
        m_Colorizer = new CppCompletionSource(this);

        Dte = dte;
        m_DebuggerEvents = dte.Events.DebuggerEvents;
        // Must run on the UI thread so that PostToUi and InvokeOnUi later marshal back to it.
        m_UIThreadContext = SynchronizationContext.Current;

        codeImages = new CodeAnnotationImages();
        m_CommentSettings = new CommentSettings2
        {
            Command = "//",
            PreprocessCommandContents = true,
            BlockCommentStart = "/*",
            BlockCommentEnd = "*/"
        };

        // Sized from the number of enum values, so each kind from 1 to 31 has a slot at kind - 1.
        m_CppDefinitionTokens = new ColorableItem[Enum.GetValues(typeof(SemanticTokenKind)).Length];

        #region Initialize Token Descriptors
        AddLegacyItem(SemanticTokenKind.Identifier, "Identifier", ColorCode.r, ColorCode.y);
        AddLegacyItem(SemanticTokenKind.Keyword, "Keyword", ColorCode.q, ColorCode.y);
        AddLegacyItem(SemanticTokenKind.Comment, "Comment", ColorCode.p, ColorCode.y);
        AddLegacyItem(SemanticTokenKind.XmlDocComment, "XML Doc Comment", ColorCode.p, ColorCode.y);
        AddLegacyItem(SemanticTokenKind.Number, "Number", ColorCode.r, ColorCode.y);
        AddLegacyItem(SemanticTokenKind.PreprocessorKeyword, "Preprocessor Keyword", ColorCode.q, ColorCode.y);
        AddLegacyItem(SemanticTokenKind.String, "String", ColorCode.s, ColorCode.y);
        AddLegacyItem(SemanticTokenKind.Operator, "Operator", ColorCode.r, ColorCode.y);
        AddLegacyItem(SemanticTokenKind.ExcludedCode, "Excluded Code", ColorCode.i, ColorCode.y);

        AddSemanticItem(SemanticTokenKind.ClassTemplate, "CppClassTemplateSemanticTokenFormat", "C++ Class Templates", ColorCode.f, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.Enumerator, "CppEnumSemanticTokenFormat", "C++ Enumerators", ColorCode.k, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.Field, "CppMemberFieldSemanticTokenFormat", "C++ Fields", ColorCode.k, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.FunctionTemplate, "CppFunctionTemplateSemanticTokenFormat", "C++ Function Templates", ColorCode.s, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.Function, "CppFunctionSemanticTokenFormat", "C++ Functions", ColorCode.s, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.Label, "CppLabelSemanticTokenFormat", "C++ Labels", ColorCode.k, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.LocalVariable, "CppLocalVariableSemanticTokenFormat", "C++ Local Variables", ColorCode.k, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.Macro, "CppMacroSemanticTokenFormat", "C++ Macros", ColorCode.f1, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.MemberFunction, "CppMemberFunctionSemanticTokenFormat", "C++ Member Functions", ColorCode.s, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.MemberOperator, "CppMemberOperatorSemanticTokenFormat", "C++ Member Operator Functions", ColorCode.f, ColorCode.y, "CppTypeSemanticTokenFormat");
        AddSemanticItem(SemanticTokenKind.Namespace, "CppNamespaceSemanticTokenFormat", "C++ Namespaces", ColorCode.k, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.Parameter, "CppParameterSemanticTokenFormat", "C++ Parameters", ColorCode.i, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.StaticField, "CppStaticMemberFieldSemanticTokenFormat", "C++ Static Fields", ColorCode.k, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.StaticMemberFunction, "CppStaticMemberFunctionSemanticTokenFormat", "C++ Static Member Functions", ColorCode.s, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.Type, "CppTypeSemanticTokenFormat", "C++ User Types", ColorCode.f, ColorCode.y, null);
        AddSemanticItem(SemanticTokenKind.GlobalVariable, "CppGlobalVariableSemanticTokenFormat", "C++ Variables", ColorCode.k, ColorCode.y, null);

        AddCustomItem(SemanticTokenKind.Constructor, "DravidorCppStructors", "C++ Constructors and Destructors", ColorCode.s, ColorCode.y, "CppFunctionSemanticTokenFormat", default(Color), default(Color));
        AddCustomItem(SemanticTokenKind.TemplateTypeParameter, "DravidorCppTypeParams", "C++ Template Type Parameters", ColorCode.f, ColorCode.y, "CppParameterSemanticTokenFormat", default(Color), default(Color));
        AddCustomItem(SemanticTokenKind.TemplateNonTypeParameter, "DravidorCppNonTypeParams", "C++ Template Non-Type Parameters", ColorCode.i, ColorCode.y, "CppParameterSemanticTokenFormat", default(Color), default(Color));
        // The three code-reference items carry explicit background colors, for example RGB
        // 253,251,172 for normal references, which the other items leave at default(Color).
        AddCustomItem(SemanticTokenKind.CodeReference, NormalReferenceKey, "Code reference", ColorCode.r, ColorCode.e1, null, default(Color), Color.FromArgb(253, 251, 172));
        AddCustomItem(SemanticTokenKind.CodeReferenceWrite, WriteReferenceKey, "Code reference (write)", ColorCode.r, ColorCode.z, null, default(Color), Color.FromArgb(253, 174, 172));
        AddCustomItem(SemanticTokenKind.CodeReferenceMacro, MacroReferenceKey, "Code reference (C/C++ macro)", ColorCode.r, ColorCode.i, null, default(Color), Color.FromArgb(212, 212, 212));
        #endregion

        // The out-of-process path logs host exceptions through OnEngineException, answers
        // ownership queries with IsUiThread, and creates the remote engine only when the proxy's
        // factory lambda calls CreateEngineHost.
        if (useOutOfProcessEngine)
        {
            var host = new ExecutionManager.ProcessExecutionManager();
            host.ExceptionRaised += OnEngineException;
            UIThread = Thread.CurrentThread;
            host.OwnershipChanged += IsUiThread;
            executionManager = host;
            engineProxy = new RemoteObjectHolder<MemoryStatistics>(executionManager, () => CreateEngineHost(host), false);
        }
        else
        {
            // The in-process path uses a worker-thread manager and a MemoryStatistics object
            // constructed directly.
            executionManager = new ExecutionManager.WorkerThreadExecutionManager();
            engineProxy = new RemoteObjectHolder<MemoryStatistics>(executionManager, () => new MemoryStatistics(), true);
        }

        projectManager = new ClangProjectRegistry(this, dte, extractor, this);
        // Closing the solution releases the engine proxy.
        projectManager.SolutionClosed += new EventHandler(OnSolutionClosed);

        SourceExtensions = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

        if (useBackgroundThread)
        {
            // A new Thread is a foreground thread by default, so Dispose must set stopPolling or
            // the loop keeps running.
            m_PollingThread = new Thread(PollEngineMessages);
            m_PollingThread.Start();
        }

        foreach (string ext in SourceExtensionList)
            SourceExtensions["." + ext] = true;

        foreach (string ext in HeaderExtensions)
            SourceExtensions["." + ext] = false;

        // Set last, after every field this constructor assigns.
        Instance = this;
    }

    internal void RaiseProgress(int index)
    {
        // Does nothing when no handler is attached.
        Progress?.Invoke(index);
    }

    private void AddLegacyItem(SemanticTokenKind kind, string name, ColorCode foreground, ColorCode background)
    {
        // Legacy items have no base format and no explicit colors; the name is used as both the
        // internal and the display name.
        m_CppDefinitionTokens[(int)kind - 1] = new ColorableItem(name, name, foreground, background, Color.Empty, Color.Empty, vy.c, null, null, null);
    }

    private void AddSemanticItem(SemanticTokenKind kind, string name, string displayName, ColorCode foreground = ColorCode.k, ColorCode background = ColorCode.y, string baseFormat = null)
    {
        // Semantic items pass their name again in two later argument positions, and baseFormat
        // lets one format build on another, as MemberOperator does with
        // CppTypeSemanticTokenFormat.
        m_CppDefinitionTokens[(int)kind - 1] = new ColorableItem(name, displayName, foreground, background, Color.Empty, Color.Empty, vy.c, name, baseFormat, name);
    }

    private void AddCustomItem(SemanticTokenKind kind, string name, string displayName, ColorCode foreground = ColorCode.k, ColorCode background = ColorCode.y, string baseFormat = null, Color foreColor = default(Color), Color backColor = default(Color))
    {
        // Custom items pass baseFormat in the position where semantic items pass their name, and
        // they are the only ones that supply explicit foreground and background colors.
        m_CppDefinitionTokens[(int)kind - 1] = new ColorableItem(name, displayName, foreground, background, foreColor, backColor, vy.c, baseFormat, null, null);
    }

    /// <summary>
    /// Write-only; stores 1 or 0 under the same key and value name that ShowStartupWarnings reads.
    /// </summary>
    internal bool ShowWelcomeMessage
    {
        set
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings\\CppEngine");
            key.SetValue("ShowWelcomeMessage", value ? 1 : 0);
        }
    }

    /// <summary>
    /// Each flag defaults to true when the registry value is missing or is not an int. The caller's
    /// enabled flag is passed into each dialog and read back after it closes.
    /// </summary>
    public void ShowStartupWarnings(ref bool enabled, string fileName)
    {
        bool showWelcomeMessage = true;
        bool showVAXWarning = true;

        RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings\\CppEngine");
        if (key != null)
        {
            var val = key.GetValue("ShowWelcomeMessage");
            if (val is int)
                showWelcomeMessage = ((int)val) != 0;
            val = key.GetValue("ShowVAXWarning");
            if (val is int)
                showVAXWarning = ((int)val) != 0;
        }

        // This method does not clear the welcome flag, so the dialog appears on every call until
        // something sets ShowWelcomeMessage to false.
        if (showWelcomeMessage)
            using (var wnd = new WelcomeDialog(this) { EngineEnabled = enabled })
            {
                ((DisplayHelper)wnd).f();
                enabled = wnd.EngineEnabled;
            }

        // Shown only when va_x.dll is loaded in this process; afterwards ShowVAXWarning is written
        // as 0, so it appears once.
        if (showVAXWarning && GetModuleHandle("va_x.dll") != IntPtr.Zero)
            using (var wnd = new ol(fileName) { i = enabled })
            {
                ((DisplayHelper)wnd).f();
                enabled = wnd.i;
                if (key != null)
                    key.SetValue("ShowVAXWarning", 0);
            }
    }

    /// <summary>
    /// Examples: "16.0.31" gives 16, "12" gives 12, and null, empty or non-numeric text gives 0.
    /// </summary>
    public static int ParseMajorVersion(string version)
    {
        int result = 0;
        if (String.IsNullOrEmpty(version))
            return result;
        int first = version.IndexOf('.');
        if (first >= 0)
            version = version.Substring(0, first);

        Int32.TryParse(version, out result);
        return result;
    }

    /// <summary>
    /// annotateAll overrides the per-category CodeJumps switches only for the listed kinds; every
    /// other kind returns false, even when annotateAll is true.
    /// </summary>
    internal static bool ShouldAnnotateToken(CppLanguageServiceSettings settings, SymbolKind kind, bool annotateAll)
    {
        switch (kind)
        {
            case SymbolKind.Field:
            case SymbolKind.StaticField:
            case SymbolKind.BitField:
            case SymbolKind.Property:
                return annotateAll || settings.CodeJumps.AnnotateFields;
            case SymbolKind.Function:
            case SymbolKind.Method:
            case SymbolKind.Constructor:
            case SymbolKind.Destructor:
            case SymbolKind.StaticMethod:
            case SymbolKind.FunctionTemplate:
            case SymbolKind.MethodTemplate:
            case SymbolKind.ConversionFunction:
                return annotateAll || settings.CodeJumps.AnnotateFunctions;
            case SymbolKind.Class:
            case SymbolKind.Struct:
            case SymbolKind.ClassTemplate:
                return annotateAll || settings.CodeJumps.AnnotateClasses;
            case SymbolKind.GlobalVariable:
            case SymbolKind.StaticVariable:
                return annotateAll || settings.CodeJumps.AnnotateGlobalVariables;
            default:
                return false;
        }
    }

    /// <summary>
    /// The loop stops one character early, so a '\r' at the very end is not reported: "a\rb"
    /// returns true, while "a\r\nb" and "a\r" return false.
    /// </summary>
    public static bool ContainsLoneCarriageReturn(string text)
    {
        if (text == null)
            return false;
        for (int i = 0; i < text.Length - 1; i++)
        {
            if (text[i] == '\r' && text[i + 1] != '\n')
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the edit list from SourceFileSession.ComputeFormatEdits; the formatter lambda
    /// fetches a formatter from the engine with Default2 options and applies the style string
    /// before returning it.
    /// </summary>
    public List<KeyValuePair<TextSpan, string>> GetReferenceSpans(Microsoft.VisualStudio.Package.Source buffer, string fileName, string style)
    {
        return SourceFileSession.ComputeFormatEdits(new JalsaVioBackend.ClangFormatter(executionManager, null, () =>
        {
            tc2 formatter = engineProxy.ExecuteWithRetry<tc2>(engine => engine.d(), CallOptions.Default2);
            formatter.a(style);
            return formatter;
        }), fileName, buffer.GetTextLines(), buffer.GetText(), default(TextSpan));
    }

    /// <summary>
    /// Two separate try blocks keep a failure in the top-bar refresh from skipping the
    /// configuration check. Both swallow exceptions so that nothing escapes into the UI message
    /// loop.
    /// </summary>
    private void OnTimerTick(object sender, EventArgs e)
    {
        try
        {
            Ticked?.Invoke(this, e);
            if (m_RequireTopSourceBarRefresh)
            {
                // The flag is cleared before the retry, so a retry that still cannot attach can
                // set it again for the next tick.
                m_RequireTopSourceBarRefresh = false;
                OnActiveModelChanged(headerDiscovery, headerDiscovery.ActiveModel);
            }

            headerDiscovery?.RunPeriodicUpdates();
        }
        catch
        {
        }

        try
        {
            // The null-conditional chain yields null when there is no active file or it has no
            // parser backend, and null is then reported as a change like any other value.
            ep.a current = m_ActiveSourceFile?.ParserBackend?.PreprocessorConfiguration;

            if (!object.Equals(current, m_LastActiveItem))
                ActiveItemChanged?.Invoke(current);

            m_LastActiveItem = current;
        }
        catch
        {
        }
    }

    public long ChangeCount
    {
        get { return changeCounter; }
        private set { changeCounter = value; }
    }

    public void NotifyChanged(string path)
    {
        // Increments the global counter and the annotation version together; the path argument
        // does not affect either.
        ChangeCount++;
        annotationManager.IncrementVersion();
    }

    /// <summary>
    /// Each '\n'-separated line has its first character dropped, so a line "Xwhile" adds "while",
    /// and lines shorter than two characters are skipped. Lookups use the default case-sensitive
    /// comparer.
    /// </summary>
    public bool IsReservedWord(string word)
    {
        if (reservedWords == null)
        {
            Dictionary<string, bool> words = new Dictionary<string, bool>();
            string text = GetReservedWordsText();
            // Returns without caching, so a later call tries again once the engine can supply the
            // text.
            if (text == null)
                return false;
            foreach (string line in text.Split(new char[] { '\n' }))
            {
                if (line.Length >= 2)
                    words[line.Substring(1)] = true;
            }

            reservedWords = words;
        }

        return reservedWords.ContainsKey(word);
    }

    public void ShowTopBarHost()
    {
        // Runs asynchronously on the captured UI context, and does nothing when none was captured.
        PostToUi(new ThreadStart(SetupTopSourceBar));
    }

    public void NoOp()
    {
    }

    /// <summary>
    /// Loops until Dispose sets stopPolling. reachedEngine becomes true only when the CachedOnly
    /// call actually ran the lambda and engine.h(100) did not throw; otherwise the thread sleeps
    /// 100 ms before retrying.
    /// </summary>
    private void PollEngineMessages()
    {
        while (!stopPolling)
        {
            try
            {
                bool reachedEngine = false;
                ep[] messages = engineProxy.ExecuteWithRetry<ep[]>(engine =>
                {
                    reachedEngine = true;
                    try
                    {
                        return engine.h(100);
                    }
                    catch
                    {
                        reachedEngine = false;
                        return null;
                    }
                }, CallOptions.CachedOnly);

                if (!reachedEngine)
                {
                    Thread.Sleep(100);
                    continue;
                }

                if (messages != null)
                {
                    foreach (ep message in messages)
                    {
                        var entryType = EngineLogger.EntryType.Info;
                        // Failure messages with b == 0 are logged as errors and those with b == 1
                        // as warnings; every other message, failure or not, is logged as Info with
                        // its own d value passed to WriteEntryAt.
                        ep.f failure = message as ep.f;
                        if (failure != null)
                        {
                            switch (failure.b)
                            {
                                case 0: entryType = EngineLogger.EntryType.Error; break;
                                case 1: entryType = EngineLogger.EntryType.Warning; break;
                            }
                        }
                        logger.WriteEntryAt(entryType, EngineLogger.Component.CodeDatabase, message.ToString(), message.d);
                    }
                }
            }
            catch
            {
            }
        }
    }

    private void OnSolutionClosed(object sender, EventArgs e)
    {
        engineProxy.Release();
    }

    private void OnEngineException(Exception ex, bool reconnecting)
    {
        // Only lost connections that are being retried are logged; other calls to this handler are
        // ignored.
        if (reconnecting && ex != null)
            logger.WriteEntry(EngineLogger.EntryType.Exception, EngineLogger.Component.RemotingEngine, "Connection to C++ engine host lost: " + ex.Message + ". Attempting to reconnect...", ex, null);
    }

    private MemoryStatistics CreateEngineHost(ExecutionManager.ProcessExecutionManager host)
    {
        // Registers an IPC remoting channel only when none named "ipc" exists, and records this so
        // the check runs once.
        if (!ipcChannelRegistered)
        {
            if (ChannelServices.GetChannel("ipc") == null)
                ChannelServices.RegisterChannel(new IpcChannel(), false);

            ipcChannelRegistered = true;
        }

        string ext = "";
        // Selects CppEngineHost64.exe for the Use64Bit setting, or for AutoDetect when af1.b()
        // returns true; otherwise it selects CppEngineHost.exe.
        if (Settings.Other.EngineBitness == CppLanguageServiceSettings.EngineBitness.AutoDetect && af1.b())
            ext = "64";
        else if (Settings.Other.EngineBitness == CppLanguageServiceSettings.EngineBitness.Use64Bit)
            ext = "64";

        string finalPath;
        Process instance = MemoryStatistics.x("CppEngineHost" + ext + ".exe", out finalPath);
        MemoryStatistics engine = host.GetRemoteObject<MemoryStatistics>(instance, finalPath);

        // When crash-dump upload is enabled, the host is given a minidump path under
        // LocalApplicationData and the path of EngineCrashReporter.exe next to this assembly;
        // CreateDirectory does nothing if the folder already exists.
        if (Settings.Other.SuggestUploadingCrashDumps)
        {
            string dumpFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\VisualGDB\\CppEngineDumps";
            Directory.CreateDirectory(dumpFolder);
            string reporterPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "EngineCrashReporter.exe");
            engine.w(dumpFolder + @"\minidump.dmp", reporterPath);
        }

        return engine;
    }

    /// <summary>
    /// When Visual Studio settings synchronization is on, this reads m_Engine.Preferences, so
    /// SetEngine must have been called first.
    /// </summary>
    public void SynchronizeSettings()
    {
        Settings.SynchronizeWithVsSettings();
        if (Settings.FormattingEngine.SynchronizeVSSettings)
        {
            xr preferences = m_Engine.Preferences;
            settingsSource.Apply(preferences, Settings);
        }
    }

    /// <summary>
    /// The extension must include its leading dot; ".H" is known because the comparer ignores case.
    /// </summary>
    public bool IsKnownSource(string Extension)
    {
        return SourceExtensions.ContainsKey(Extension);
    }

    /// <summary>
    /// True only for source extensions: ".cpp" gives true, ".h" gives false, and an unknown
    /// extension gives false because b stays false.
    /// </summary>
    public bool IsEnabledSource(string Extension)
    {
        bool b;
        return SourceExtensions.TryGetValue(Extension, out b) & b;
    }

    public IParser Colorizer
    {
        get { return m_Colorizer; }
    }

    public CommentSettings2 CommentSettings
    {
        get { return m_CommentSettings; }
    }

    public ColorableItem[] TokenFormats
    {
        get { return m_CppDefinitionTokens; }
    }

    /// <summary>
    /// Both this method and CreateSession return a new SyntaxTokenSource on each call.
    /// </summary>
    public ITokenSource CreateFeatureSession()
    {
        return new SyntaxTokenSource(this);
    }

    internal SyntaxTokenSource CreateSession()
    {
        return new SyntaxTokenSource(this);
    }

    public string DisplayName
    {
        get { return "C/C++ (VisualKernel)"; }
    }

    public string FileFilter
    {
        // A description line and a semicolon-separated pattern line, separated by '\n'; .ino is
        // not in the pattern.
        get { return "C/C++ files\n*.c;*.cpp;*.cc;*.cxx\n"; }
    }

    /// <summary>
    /// Looks for a backend in this order: the project that owns the file, the first active solution
    /// project, then the registry's active config. When all three fail it logs an error and returns
    /// null.
    /// </summary>
    public ParseContext ResolveFileTarget(string fileName)
    {
        if (fileName == null)
            return null;
        JalsaVioBackend backend = projectManager.GetProjectForFile(fileName, null) as JalsaVioBackend;
        if (backend == null)
        {
            try
            {
                // DTE returns the active projects as an object array; only a first element that is
                // a Project is used, and any COM failure is logged so the next fallback can be
                // tried.
                object[] activeProjects = (object[])Dte.ActiveSolutionProjects;
                if (activeProjects != null && activeProjects.Length != 0 && activeProjects[0] is Project)
                    backend = projectManager.GetProjectConfig((activeProjects[0] as Project).FullName, true) as JalsaVioBackend;
            }
            catch (Exception ex)
            {
                LogException(ex, "while trying to locate the active project");
            }
            if (backend == null)
                backend = projectManager.GetActiveConfig() as JalsaVioBackend;
            if (backend == null)
            {
                logger.WriteEntryAt(EngineLogger.EntryType.Error, EngineLogger.Component.ProjectBackend, "Cannot find a project that can handle the source file (" + fileName + ")", DateTime.Now);
                return null;
            }
        }

        return backend.GetTranslationUnit(fileName, false);
    }

    public TextViewSite EngineInstance
    {
        get { return m_Engine; }
    }

    /// <summary>
    /// Returns false during shutdown. Otherwise a file is claimed either when its project is
    /// registered or when HasUnattachedProjects reports open projects not yet attached.
    /// </summary>
    public bool ShouldHandleFile(string fileName)
    {
        if (isShuttingDown)
            return false;

        CodeDatabaseBackEnd container = projectManager.GetProjectForFile(fileName, null);
        if (container != null)
        {
            logger.WriteEntry(EngineLogger.EntryType.Info, EngineLogger.Component.CppFileServiceHook, fileName + " belongs to a compatible project (" + container.ProjectFilePath + ") and will be handled by our engine", null, null);
            return true;
        }
        else if (projectManager.HasUnattachedProjects())
        {
            logger.WriteEntry(EngineLogger.EntryType.Info, EngineLogger.Component.CppFileServiceHook, fileName + " will be handled by Clang IntelliSense because all open projects have it enabled", null, null);
            return true;
        }
        else
            return false;
    }

    /// <summary>
    /// Stops the timer and the polling loop before releasing the engine, so neither calls into a
    /// released proxy. The polling thread gets one second to exit before it is aborted.
    /// </summary>
    public void Dispose()
    {
        refreshTimer.Enabled = false;
        stopPolling = true;
        if (m_PollingThread != null && !m_PollingThread.Join(1000))
            m_PollingThread.Abort();

        projectManager.Dispose();
        if (engineProxy != null)
            engineProxy.TryRelease();
        executionManager.Dispose();
    }

    public void HandleProjectFileChange(string projectName)
    {
        projectManager.ForceRecheck(projectName);
    }

    public void ReattachToProject(string projectName)
    {
        try
        {
            IVsHierarchy hierarchy;
            // Obtains IVsSolution through a ServiceProvider that wraps the DTE object, then
            // resolves the project's hierarchy from its unique name; failures are logged only.
            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(((IVsSolution)new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Dte).GetService(typeof(SVsSolution))).GetProjectOfUniqueName(projectName, out hierarchy)))
                projectManager.ReattachProjectHierarchy(hierarchy);
        }
        catch (Exception ex)
        {
            logger.BeginScope(EngineLogger.Component.CppEngine, null, false).j(ex, "while trying to re-attach to project");
        }
    }

    public bool IsAvailable
    {
        get { return true; }
    }

    internal void LogMessage(string str, EngineLogger.EntryType entry)
    {
        logger.WriteEntry(entry, EngineLogger.Component.CppEngine, str, null, null);
    }

    public void LogInfo(string str)
    {
        logger.WriteEntry(EngineLogger.EntryType.Info, EngineLogger.Component.CppEngine, str, null, null);
    }

    public void LogException(Exception ex, string msg)
    {
        logger.WriteEntry(EngineLogger.EntryType.Exception, EngineLogger.Component.CppEngine, msg, ex, null);
    }

    public bool IsEnabled
    {
        get { return true; }
    }

    public void SetEngine(TextViewSite engine)
    {
        m_Engine = engine;
    }

    public void NavigateToLocation(string fileName, int start, int end)
    {
        // If either offset is -1, no span is passed and only the file is opened.
        m_Engine.h1(fileName, (start == -1 || end == -1) ? null : new BraceSpan(start, end), true);
    }

    public bool ContainsHandle(IntPtr handle)
    {
        return m_Engine.f1(handle);
    }

    internal AppearanceOptions GetDefaultFont()
    {
        return m_Engine.u2();
    }

    /// <summary>
    /// Records the current count before appending seven images in the order of the ImageIndex enum;
    /// with 12 existing images, Snippet maps to index 12 + 5 = 17.
    /// </summary>
    public void AddStatusImages(ImageList imageList)
    {
        imageIndexOffset = imageList.Images.Count;
        imageList.Images.Add(Resources.file16);
        imageList.Images.Add(Resources.folder16);
        imageList.Images.Add(Resources.bulb16);
        imageList.Images.Add(Resources.reference);
        imageList.Images.Add(Resources.warn16);
        imageList.Images.Add(Resources.snippet16);
        imageList.Images.Add(Resources.package);
    }

    public int GetImageIndex(ImageIndex type)
    {
        return imageIndexOffset + (int)type;
    }

    public bool InsertBracesOnSelection
    {
        get { return Settings.TypingAssist.InsertBracesAroundSelection; }
    }

    internal MemoryStatistics.a1 GetEngineInfo()
    {
        return engineProxy.ExecuteWithRetry<MemoryStatistics.a1>(engine => engine.e(), CallOptions.CachedOnly);
    }

    /// <summary>
    /// Created on first use under m_Locker with the current completion preferences. If the default
    /// font cannot be read, the failure is logged and default(AppearanceOptions) is applied.
    /// </summary>
    internal SmartSuggestionListForm GetCompletionSession()
    {
        lock (m_Locker)
        {
            if (m_SuggestionList == null)
            {
                m_SuggestionList = new SmartSuggestionListForm(this);
                CppLanguageServiceSettings.CodeCompletionPreferences preferences = Settings.CodeCompletion.Preferences;
                m_SuggestionList.NonInheritedFirst = preferences.PrioritizeNonInherited;
                m_SuggestionList.CompatibleFirst = preferences.PrioritizeTypeMatch;
                m_SuggestionList.FilterByText = preferences.FilterByName;
                m_SuggestionList.ShowInaccessible = !preferences.HideInaccessibleEntries;

                AppearanceOptions appearance = default(AppearanceOptions);
                try
                {
                    appearance = GetDefaultFont();
                }
                catch (Exception ex)
                {
                    logger.BeginScope(EngineLogger.Component.ProjectBackend, null, false).j(ex, "while trying to query default Visual Studio font");
                }

                m_SuggestionList.ApplyAppearance(appearance);
            }

            return m_SuggestionList;
        }
    }

    public void OnOpenView(IVsTextView view, string fileName)
    {
        // Passing no file node leaves the OpenFileCache, the active source file and the annotation
        // filter unchanged.
        SetActiveView(view, null);
    }

    internal void SetActiveView(IVsTextView view, LinkedListNode<SourceFileSession> file)
    {
        lock (m_Locker)
        {
            // Disposed on each switch so that the next GetCompletionSession builds a fresh list
            // with current settings and font.
            if (m_SuggestionList != null)
                m_SuggestionList.Dispose();
            m_SuggestionList = null;
        }

        if (file != null)
            m_OpenFileCache.History(file);

        CurrentView = view;
        try
        {
            // Raised before the old bar is torn down and lowered in finally, so model-change
            // events fired by SetActiveSourceFile or SetProjects are ignored instead of attaching
            // a second bar.
            m_ViewSwitchDepth++;
            outlineSubscription?.Dispose();
            outlineSubscription = null;
            outlineHost = null;
            if (m_TopBarHostWindow != null)
                m_TopBarHostWindow.Content = null;

            if (file != null)
                headerDiscovery.SetActiveSourceFile(file.Value);
            else
                headerDiscovery.SetProjects(projectManager.GetClangProjects());

            ITopSourceBarModel supportedModel = headerDiscovery.ActiveModel;
            if (view != null && supportedModel != null)
            {
                IEditorBarManager mgr = EngineInstance.o2(view);
                // The bar is attached to the editor only when a bar manager exists and no
                // standalone window is in use; otherwise the refresh flag lets the next timer tick
                // place it through OnActiveModelChanged.
                if (mgr != null && m_TopBarHostWindow == null)
                {
                    outlineHost = new TopSourceBar { DataContext = supportedModel };
                    outlineSubscription = mgr.AttachWpfBar(outlineHost, true);
                }
                else
                    m_RequireTopSourceBarRefresh = true;
            }
        }
        finally
        {
            m_ViewSwitchDepth--;
        }

        // The active file and annotation state change only after the bar work, and only when a
        // file node was passed.
        if (file != null)
        {
            m_ActiveSourceFile = file.Value;
            annotationManager.SetFilter(file.Value.FilePath);
            AnnotationManager.SetRefresher(file.Value);
        }
    }

    private void OnActiveModelChanged(HeaderDiscoveryController sender, ITopSourceBarModel model)
    {
        // Ignores events raised while SetActiveView is switching views, since that method sets up
        // the bar itself.
        if (m_ViewSwitchDepth > 0)
            return;

        // A null model removes the bar from both the editor and the standalone window.
        if (model == null)
        {
            outlineSubscription?.Dispose();
            outlineSubscription = null;
            outlineHost = null;
            if (m_TopBarHostWindow != null)
                m_TopBarHostWindow.Content = null;
            return;
        }

        TopSourceBar oldBar = outlineHost;
        // An existing bar is reused by swapping its DataContext; a new bar goes to the standalone
        // window if there is one, else to the current view's bar manager, else waits for the
        // timer.
        if (!ReferenceEquals(model, oldBar?.DataContext))
        {
            if (oldBar == null)
            {
                IEditorBarManager mgr = EngineInstance.o2(CurrentView);
                if (m_TopBarHostWindow != null)
                {
                    outlineHost = new TopSourceBar { DataContext = model };
                    m_TopBarHostWindow.Content = outlineHost;
                }
                else if (mgr != null)
                {
                    outlineHost = new TopSourceBar { DataContext = model };
                    outlineSubscription = mgr.AttachWpfBar(outlineHost, true);
                }
                else
                    m_RequireTopSourceBarRefresh = true;
            }
            else
                oldBar.DataContext = model;
        }
    }

    internal void ReleaseFile(LinkedListNode<SourceFileSession> file)
    {
        // Only removes the node from the most-recently-used list; unlike eviction in History, it
        // does not discard the file's cached data.
        m_OpenFileCache.Downgrade(file);
    }

    public bool DiagnosticsEnabled
    {
        set
        {
            // All three hy fields receive the same value.
            m_Engine.o(new hy { a = value, b = value, c = value });
        }
    }

    public ViewFilter CodeImages
    {
        get { return codeImages; }
    }

    /// <summary>
    /// Returns the on-disk spelling of a path that matches ignoring case, so "C:\src\Foo.CPP"
    /// becomes "C:\src\foo.cpp" when that is how the file is stored. Null, empty and URL paths, no
    /// match, and any I/O error all return the input unchanged.
    /// </summary>
    internal static string ResolveCaseInsensitivePath(string path)
    {
        if (string.IsNullOrEmpty(path) || JalsaVioBackend.IsUrl(path))
            return path;
        try
        {
            string[] files = Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path));
            if (files.Length != 0 && StringComparer.InvariantCultureIgnoreCase.Compare(files[0], path) == 0)
                path = files[0];
        }
        catch
        {
        }
        return path;
    }

    public _Interface GetServiceAs<_Service, _Interface>()
    {
        // A direct cast, so a service that does not implement _Interface throws
        // InvalidCastException.
        return (_Interface)m_Engine.GetService(typeof(_Service));
    }

    public void PostToUi(ThreadStart threadStart)
    {
        if (m_UIThreadContext != null)
        {
            // Queues the delegate and returns at once.
            m_UIThreadContext.Post(delegate
            {
                threadStart();
            }, null);
        }
    }

    public void InvokeOnUi(ThreadStart threadStart)
    {
        if (m_UIThreadContext != null)
        {
            // Blocks the caller until the delegate has run on the UI thread.
            m_UIThreadContext.Send(delegate
            {
                threadStart();
            }, null);
        }
    }

    internal string GetReservedWordsText()
    {
        if (m_ReservedWordsText != null)
            return m_ReservedWordsText;

        string text = null;
        try
        {
            // Any engine failure leaves text null, and the caller sees null.
            text = engineProxy.ExecuteWithRetry<string>(engine => engine.z(), CallOptions.Default2);
        }
        catch
        {
        }
        m_ReservedWordsText = text;
        return text;
    }

    public string PreprocessExpression(string expression, string fileName, int lineNumber)
    {
        return PreprocessExpressionCore(expression, fileName, lineNumber, null, true);
    }

    /// <summary>
    /// Finds a session in this order: the one passed in, m_Engine.k1(), m_Engine.k(fileName), then
    /// the translation unit of the file's project. The parse lease is disposed when done, and any
    /// exception is logged with null returned.
    /// </summary>
    internal string PreprocessExpressionCore(string expression, string fileName, int lineNumber, SourceFileSession parserController, bool fullyExpand)
    {
        try
        {
            if (fileName == null)
                return null;

            SourceFileSession controller = parserController;
            if (controller == null)
            {
                controller = m_Engine.k1() as SourceFileSession;
                if (controller == null)
                {
                    controller = m_Engine.k(fileName) as SourceFileSession;
                    if (controller == null)
                        controller = (projectManager.GetProjectForFile(fileName, null) as JalsaVioBackend)?.GetTranslationUnit(fileName, false) as SourceFileSession;
                }
            }
            if (controller == null)
                return null;

            fileName = Path.GetFullPath(fileName);
            JalsaVioBackend.SourceText text = new JalsaVioBackend.SourceText(expression);
            using (IndexSession.IndexLease lease = controller.AcquireParse(false))
            {
                // A null lease means no parse is available, so no expansion is attempted.
                if (lease == null)
                    return null;

                // The expression is preprocessed as if it appeared at lineNumber of the full file
                // path, so the macro definitions in scope there apply.
                ParseTree.DirectiveLine[] lines = controller.ParserBackend.PreprocessText(lease.Session, null, text, SourceSpan.d, new JalsaVioBackend.MacroContext { FileName = fileName, Line = lineNumber }, true);
                if (lines == null)
                    return null;

                return k03.k(lines, fullyExpand);
            }
        }
        catch (Exception ex)
        {
            logger.BeginScope(EngineLogger.Component.Preprocessor, null, false).j(ex, "while trying to preprocess a debugger expression");
            return null;
        }
    }

    public string GetFullExpressionName(string filePath, int line, int column, string lineText)
    {
        try
        {
            if (filePath == null)
                return null;

            SourceFileSession controller = m_Engine.k1() as SourceFileSession;
            if (controller == null)
            {
                controller = m_Engine.k(filePath) as SourceFileSession;
                if (controller == null)
                    controller = (projectManager.GetProjectForFile(filePath, null) as JalsaVioBackend).GetTranslationUnit(filePath, false) as SourceFileSession;
            }
            if (controller == null)
                return null;

            if (lineText != null)
            {
                // Moves the column left while Tokenizer.h holds for the character at it, stopping
                // at column 0 or when the column is already past the end of lineText.
                while (column < lineText.Length && (column > 0 && Tokenizer.h(lineText[column])))
                    column--;
            }

            // Only the first candidate found near the position is used, through its Item.b()
            // result.
            JalsaVioBackend.CompletionCandidate[] members = controller.FindNearbyReferences(new SourceCoordinates(line, column), Tokenizer.TokenKind.Identifier, null, true, default(ResolveMode), default(SearchOptions), true, SourceFileSession.ParseMode.Full);
            if (members != null && members.Length > 0)
                return members[0].Item.b();

            return null;
        }
        catch (Exception ex)
        {
            logger.BeginScope(EngineLogger.Component.Preprocessor, null, false).j(ex, "while trying to extract full expression name");
            return null;
        }
    }

    internal SyntaxTokenSource GetSession()
    {
        return CreateSession();
    }

    public bool IsDebugging
    {
        get { return m_Engine.IsDebugging; }
    }

    internal string[] GetReferencedProjectPaths(string projectPath)
    {
        // Projects are matched by exact, case-sensitive FullName; null is returned when none
        // matches or the resolver throws.
        foreach (Project project in Dte.Solution.Projects)
        {
            if (project.FullName == projectPath)
            {
                try
                {
                    return ProjectResolver.d(Dte.Solution, project).ReferencedProjectFullPaths;
                }
                catch
                {
                    return null;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Cancellations are ignored completely. The dialog is modal and runs on the calling thread,
    /// and for a TargetInvocationException it shows the inner exception's message.
    /// </summary>
    internal static void ReportException(Exception ex, bool log)
    {
        if (ex is OperationCanceledException)
            return;

        if (log)
            ActiveStatus?.LogLineFromArbitraryThread(EngineLogger.EntryType.Exception, EngineLogger.Component.Unknown, ex.Message, DateTime.Now, null, ex);

        string message = ex.Message;
        if (ex is TargetInvocationException && ex.InnerException != null)
            message = ex.InnerException.Message;

        MessageBox.Show(message, "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }

    public bool SynchronizeClangFormatSettings
    {
        get { return Settings.FormattingEngine.SynchronizeVSSettings; }
        // Each setter in this group saves all settings right away.
        set
        {
            Settings.FormattingEngine.SynchronizeVSSettings = value;
            Settings.Save();
        }
    }

    public FormattingEngineSettingsSnapshot FormattingEngineSettings
    {
        // Returns a new copy, so changing the snapshot has no effect until it is assigned back
        // through the setter.
        get
        {
            return new FormattingEngineSettingsSnapshot
            {
                CheckForClangFormatFiles = Settings.FormattingEngine.CheckForClangFormatFiles,
                DefaultFormattingEngine = Settings.FormattingEngine.DefaultFormattingEngine,
                SynchronizeVSSettings = Settings.FormattingEngine.SynchronizeVSSettings
            };
        }
        set
        {
            Settings.FormattingEngine.CheckForClangFormatFiles = value.CheckForClangFormatFiles;
            Settings.FormattingEngine.DefaultFormattingEngine = value.DefaultFormattingEngine;
            Settings.FormattingEngine.SynchronizeVSSettings = value.SynchronizeVSSettings;
            Settings.Save();
        }
    }

    public void ReportLogLine(bool isError, string line)
    {
        ActiveStatus?.LogLineFromArbitraryThread(isError ? EngineLogger.EntryType.Error : EngineLogger.EntryType.Info, EngineLogger.Component.External, line, DateTime.Now, null, null);
    }

    public void ResetBackend()
    {
        projectManager.LoadExistingProjects();
    }

    public CodeMapProviderBase Annotator
    {
        // A new provider is created on every read.
        get { return new CodeMapProvider(this); }
    }

    public bool IsReady
    {
        get { return true; }
    }

    public bool EnableHeaderDiscovery
    {
        get { return Settings.Other.EnableHeaderDiscovery; }
        set
        {
            Settings.Other.EnableHeaderDiscovery = value;
            Settings.Save();
        }
    }

    IObservableLanguageServiceStatus ICppLanguageService.ObservableStatus
    {
        get { return observableStatus; }
    }

    public LanguagePreferences AdaptiveReparseSettings
    {
        get
        {
            // Maps the adaptive reparse settings onto the fields of LanguagePreferences: c is
            // Enabled, b is the delay after typing, a is the minimum interval, and d is the
            // parse-time multiplier.
            return new LanguagePreferences
            {
                c = Settings.AdaptiveReparse.Enabled,
                b = Settings.AdaptiveReparse.MinDelayAfterTyping,
                a = Settings.AdaptiveReparse.MinInterval,
                d = Settings.AdaptiveReparse.ParseTimeMultiplier
            };
        }
    }

    object ICppLanguageService.CodeAnnotationManager
    {
        get { return codeAnnotations; }
    }

    public HeaderDiscoveryStateSnapshot HeaderDiscoveryState
    {
        get { return headerDiscovery.HeaderDiscoveryState; }
    }

    public IGlobalTopBarModelProvider GlobalTopBarModelProvider
    {
        get { return m_GlobalTopBarModelProvider; }
        set { m_GlobalTopBarModelProvider = value; }
    }

    public int CodeJumpsRelationLimit
    {
        get { return Settings.CodeJumps.RelationCountLimit; }
    }

    public void HandleException(Exception ex)
    {
        ReportException(ex, true);
    }

    public CFLAGSFilters GetCFLAGSFilters()
    {
        // Loads the tuning info on every call; nothing is cached.
        CppEngine.ClangEngineTuningInfo info = CppEngine.ClangEngineTuningInfo.Load();
        return new CFLAGSFilters(info.RelevantCFLAGS, info.RelevantCFLAGSWithArg, info.RelevantCFLAGPrefixes, info);
    }

    /// <summary>
    /// On first use, gets the expansion manager from the text manager service and subscribes this
    /// object to IVsExpansionEvents so that snippet changes clear the cache. Snippets without a
    /// shortcut are dropped, and the rest are sorted by ordinal shortcut and cached.
    /// </summary>
    internal IEnumerable<VsExpansion> GetSnippets(SourceFileSession activeFile)
    {
        List<VsExpansion> result = new List<VsExpansion>();
        if (ExpansionList == null)
        {
            using (activeFile.CompletionLog.l("Retrieving snippet list", new object[0]))
            {
                try
                {
                    if (m_ExpansionManager == null)
                    {
                        IVsTextManager2 textManager = GetServiceAs<SVsTextManager, IVsTextManager2>();
                        if (textManager == null)
                            return result;

                        textManager.GetExpansionManager(out m_ExpansionManager);
                        if (m_ExpansionManager == null)
                            return new List<VsExpansion>();

                        IConnectionPointContainer container = m_ExpansionManager as IConnectionPointContainer;
                        if (container != null)
                        {
                            Guid iid = typeof(IVsExpansionEvents).GUID;
                            IConnectionPoint connectionPoint;
                            container.FindConnectionPoint(ref iid, out connectionPoint);
                            if (connectionPoint != null)
                            {
                                uint cookie;
                                // The advise cookie is not stored.
                                connectionPoint.Advise(this, out cookie);
                            }
                        }
                    }

                    IVsExpansionEnumeration enumerator = null;
                    m_ExpansionManager.EnumerateExpansions(SnippetProviderId, 0, null, 0, 0, 0, out enumerator);
                    if (enumerator == null)
                        return result;

                    uint count = 0;
                    uint fetched = 0;
                    VsExpansion expansion = default(VsExpansion);
                    // One unmanaged buffer the size of VsExpansion is reused for every Next call
                    // and freed after the loop.
                    IntPtr[] buffer = new IntPtr[1] { Marshal.AllocCoTaskMem(Marshal.SizeOf(expansion)) };
                    enumerator.GetCount(out count);

                    for (uint i = 0; i < count; i++)
                    {
                        enumerator.Next(1, buffer, out fetched);
                        if (fetched > 0)
                        {
                            expansion = (VsExpansion)Marshal.PtrToStructure(buffer[0], typeof(VsExpansion));
                            if (!string.IsNullOrEmpty(expansion.shortcut))
                                result.Add(expansion);
                        }
                    }

                    Marshal.FreeCoTaskMem(buffer[0]);
                    result.Sort((a, b) => StringComparer.Ordinal.Compare(a.shortcut, b.shortcut));
                    ExpansionList = result;
                }
                catch (Exception ex)
                {
                    activeFile.CompletionLog.j(ex, "while trying to enumerate C++ code snippets");
                    return result;
                }
            }
        }

        if (ExpansionList == null)
            return new List<VsExpansion>();
        return ExpansionList;
    }

    public int OnAfterSnippetsKeyBindingChange(uint dwCmdGuid, uint dwCmdId, int fBound)
    {
        // Clearing the cache makes the next GetSnippets enumerate again; returning 0 reports S_OK.
        ExpansionList = null;
        return 0;
    }

    public int OnAfterSnippetsUpdate()
    {
        ExpansionList = null;
        return 0;
    }

    internal string FormatSnippetTooltip(VsExpansion expansion)
    {
        // The extra line is added only when the setting requires a second TAB press to insert a
        // snippet.
        if (Settings.CodeCompletion.RequireExtraTabForSnippets)
            return string.Format("{0}\r\n{1}\r\nPress TAB twice to insert snippet", expansion.title, expansion.description);
        else
            return string.Format("{0}\r\n{1}\r\n", expansion.title, expansion.description);
    }

    public bool SuspendCodeAnnotations
    {
        get { return Settings.CodeJumps.SuspendAnnotations; }
        set
        {
            Settings.CodeJumps.SuspendAnnotations = value;
            Settings.Save();
        }
    }

    /// <summary>
    /// Offered once per engine instance. On Yes, it deletes every *.cache file under the
    /// ComponentModelCache folder, named by the last segment of the DTE registry root, in all
    /// subfolders; files that cannot be deleted are skipped.
    /// </summary>
    internal void OfferSmartTagReset()
    {
        if (!m_MefResetOffered)
        {
            m_MefResetOffered = true;
            if (MessageBox.Show("Cannot connect to the smart tag backend. Do you want to attempt fixing this by resetting the MEF cache?", "Clang IntelliSense", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
            {
                DTE dte = m_Engine.GetService(typeof(DTE)) as DTE;

                foreach (string fileName in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Microsoft\VisualStudio\" + Path.GetFileName(dte.RegistryRoot) + "\\ComponentModelCache", "*.cache", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch
                    {
                    }
                }

                MessageBox.Show("MEF cache has been reset. Please restart Visual Studio.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
    }

    public void ResetFileState(string projectPath)
    {
        projectManager.SetActiveProjectPath(projectPath);
    }

    internal void ApplySettings(JalsaVioBackend backend, SearchMode mode)
    {
        projectManager.OnSearchStarting(backend.ProjectFilePath, mode);
    }

    public CodeVisualSettings GetCodeVisualSettings()
    {
        return m_Engine.GetCodeVisualSettings();
    }

    internal HeaderDiscoveryState LoadCachedData()
    {
        byte[] data = engineProxy?.ExecuteWithRetry<byte[]>(engine => engine.a(), CallOptions.CachedOnly);
        if (data == null)
            return default(HeaderDiscoveryState);
        return MemoryStatistics.p(data);
    }

    public MemoryVisualSettings GetMemoryVisualSettings()
    {
        return m_Engine.GetMemoryVisualSettings();
    }

    CodeDatabaseBackEnd CodeDbBackEndFactory.a(string path, string projectType, SourceFileCollection files, JalsaVioProfile profile, ItemResolver resolver, IClangJalsaVioCompatibleProject compatibleInstance)
    {
        return new JalsaVioBackend(this, projectType, path, files, profile, resolver, compatibleInstance);
    }

    public void ReparseActiveSourceFileAfterBuild()
    {
        m_ActiveSourceFile?.ParserBackend?.RequestRefresh();
        // Asks the active file's backend, if any, to refresh, then calls m_Engine.j3() in every
        // case.
        m_Engine.j3();
    }

    /// <summary>
    /// Throws when the project has no Clang backend. Each "-Xanalyzer" is removed together with the
    /// argument after it, so ["-O2","-Xanalyzer","-x","-Wall"] becomes ["-O2","-Wall"], and i is
    /// stepped back so the element moved into that slot is checked too.
    /// </summary>
    public object GetDefaultCodeAnalyzerSettingsForProject(string projPath)
    {
        CodeDatabaseBackEnd container = projectManager.GetProjectConfig(projPath, true);
        if (container == null)
            throw new Exception(projPath + " is not using Clang-based IntelliSense. Please enable the Clang IntelliSense in order to use static code analysis.");

        List<string> rawFlags = (container.CompilerArguments ?? new string[0]).ToList();
        for (int i = 0; i < rawFlags.Count; i++)
            if (rawFlags[i] == "-Xanalyzer")
            {
                rawFlags.RemoveRange(i, 2);
                i--;
            }

        return engineProxy.ExecuteWithRetry<MemoryStatistics.g>(engine => engine.q(rawFlags.ToArray()), CallOptions.Default2);
    }

    public void SetAutoReparse(bool clearCache = true)
    {
        m_Engine.x1(clearCache);
    }

    public bool ReplaceBackendForRenamedFile(string oldPath, string newPath)
    {
        return m_Engine.s(oldPath, newPath);
    }

    public KeyValuePair<string, string>[] GetBuiltinFormattingStyles()
    {
        return engineProxy.ExecuteWithRetry<KeyValuePair<string, string>[]>(engine => engine.g1(), CallOptions.Default2);
    }

    public IGlobalSymbolLookup CreateGlobalSymbolLookup()
    {
        return new vt(this);
    }

    /// <summary>
    /// URLs are never treated as the settings file; both paths are made absolute before
    /// GraphModel.s2 compares them, and any exception gives false.
    /// </summary>
    public bool IsMainClangFormatSettingsFile(string fileName)
    {
        if (JalsaVioBackend.IsUrl(fileName))
            return false;
        try
        {
            return GraphModel.s2(Path.GetFullPath(fileName), Path.GetFullPath(settingsSource.FilePath));
        }
        catch
        {
            return false;
        }
    }

    public void DisplayFlags(string[] rawFlags)
    {
        var wnd = new CFLAGSInspectionWindow(rawFlags);
        BackgroundDispatcher.UiDispatcher.w().j_2(wnd);
    }

    private bool IsUiThread(Thread th)
    {
        // Compares managed thread ids with the thread that ran the constructor.
        return th.ManagedThreadId == UIThread.ManagedThreadId;
    }

    /// <summary>
    /// Creates the 800x70 topmost host window only once. It drops any editor-attached bar and sets
    /// the refresh flag, so the next timer tick moves the bar into the window.
    /// </summary>
    private void SetupTopSourceBar()
    {
        if (m_TopBarHostWindow == null)
        {
            m_TopBarHostWindow = new System.Windows.Window
            {
                Width = 800.0,
                Height = 70.0,
                Title = "Top source bar host"
            };
            m_TopBarHostWindow.Show();
            m_TopBarHostWindow.Topmost = true;
            outlineHost = null;
            outlineSubscription?.Dispose();
            outlineSubscription = null;
            m_RequireTopSourceBarRefresh = true;
        }
    }

    /// <summary>Keeps the most recently used source files loaded and releases the rest.</summary>
    private class OpenFileCache
    {
        private readonly CppLanguageServiceSettings settings;
        /// <summary>
        /// The head is the most recently used file; all access is done under a lock on this list.
        /// </summary>
        private LinkedList<SourceFileSession> files = new LinkedList<SourceFileSession>();

        public OpenFileCache(CppLanguageServiceSettings languageSettings)
        {
            settings = languageSettings;
        }

        public void History(LinkedListNode<SourceFileSession> file)
        {
            try
            {
                var fileListToCleanup = new List<SourceFileSession>() { Capacity = 10 };
                lock (files)
                {
                    // A node already in this list is moved to the front; a node that is in no list
                    // is simply added at the front.
                    if (file.List == files)
                        files.Remove(file);

                    files.AddFirst(file);
                    // Evicts from the tail while the count is over MaximumLoadedFiles, but always
                    // keeps at least one file: with a limit of 3 and [A,B,C], activating D gives
                    // [D,A,B,C] and evicts C.
                    while (files.Count > 1 && files.Count > settings.Indexing.Other.MaximumLoadedFiles)
                    {
                        fileListToCleanup.Add(files.Last.Value);
                        files.RemoveLast();
                    }
                }

                // Cached data is discarded outside the lock, and one file's failure does not stop
                // the others.
                foreach (var doc in fileListToCleanup)
                {
                    try
                    {
                        doc.DiscardCachedData();
                    }
                    catch { }
                }
            }
            catch { }
        }

        public void Downgrade(LinkedListNode<SourceFileSession> file)
        {
            lock (files)
            {
                if (file.List == files)
                    files.Remove(file);
            }
        }
    }

    private class CodeAnnotationImages : ViewFilter
    {
        /// <summary>
        /// e, g and a give indices 0, 1 and 2, matching the error, warning and info images in the
        /// list that c() builds.
        /// </summary>
        public int e
        {
            get { return 0; }
        }

        public int g
        {
            get { return 1; }
        }

        public int a
        {
            get { return 2; }
        }

        public ImageList c()
        {
            // A new ImageList is built on each call.
            return new ImageList
            {
                ImageSize = new Size(16, 16),
                Images = { Resources.doc_err, Resources.doc_warn, Resources.doc_info }
            };
        }
    }

    /// <summary>
    /// Values start at 1 and are used as index + 1 into the colorable-item array, so adding a
    /// member grows that array and needs a matching Add*Item call.
    /// </summary>
    public enum SemanticTokenKind
    {
        Identifier = 1,
        Keyword = 2,
        PreprocessorKeyword = 3,
        String = 4,
        Operator = 5,
        ExcludedCode = 6,
        ClassTemplate = 7,
        Enumerator = 8,
        Field = 9,
        FunctionTemplate = 10,
        Function = 11,
        Label = 12,
        LocalVariable = 13,
        Macro = 14,
        MemberFunction = 15,
        MemberOperator = 16,
        Namespace = 17,
        Parameter = 18,
        StaticField = 19,
        StaticMemberFunction = 20,
        Type = 21,
        GlobalVariable = 22,
        Constructor = 23,
        TemplateTypeParameter = 24,
        TemplateNonTypeParameter = 25,
        CodeReference = 26,
        CodeReferenceWrite = 27,
        CodeReferenceMacro = 28,
        Number = 29,
        Comment = 30,
        XmlDocComment = 31,
    }

    /// <summary>
    /// The order must match the order in which AddStatusImages appends images, since GetImageIndex
    /// adds the value to the recorded offset.
    /// </summary>
    public enum ImageIndex
    {
        File = 0,
        Folder = 1,
        Bulb = 2,
        Reference = 3,
        Warning = 4,
        Snippet = 5,
        Package = 6,
    }

    public interface ISettingsSource
    {
        /// <summary>
        /// Compared with an editor file's full path by IsMainClangFormatSettingsFile.
        /// </summary>
        string FilePath { get; }
        /// <summary>
        /// Called by SynchronizeSettings when formatting settings are synchronized with Visual
        /// Studio.
        /// </summary>
        void Apply(xr preferences, CppLanguageServiceSettings settings);
    }

    public interface IObservableValue<_Type>
    {
        _Type Value { get; set; }
        event Action<_Type> ValueChanged;
    }
}
