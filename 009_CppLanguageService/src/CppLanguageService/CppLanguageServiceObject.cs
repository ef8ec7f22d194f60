/*
 * Implements the C/C++ language service object that an editor wrapper drives. The constructor
 * loads settings from the registry and the IDE, fills the colour table, starts the code database
 * either in a separate host process or on a worker thread, and wires up the project manager, the
 * source-bar broker and a 300 ms UI timer. Editor events arrive through OnSourceFileActivated,
 * OnSourceFileClosed and OnSourceFileModified, which maintain a most-recently-used file list, the
 * top source bar and the code-jump filter. Engine queries go through
 * CodeDBFactory.ExecuteWithRetry, while a background thread copies database log entries into the
 * logger until Dispose stops it. Members that use ServiceWrapper dereference it without a null
 * check, so OnWrapperAttached must run before any of them.
 */
using CppEngine;
using CppEngine.Outlining;
using CppEngine.Statements;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using VisualGDB.AutoTests;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.IntelliSense;
using VisualGDB.WPF.SourceBars;
using _Thread = System.Threading.Thread;
using System.Runtime.InteropServices;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;

namespace CppLanguageService
{
    /// <summary>
    /// Central service object. One instance owns the settings, the code database connection, the
    /// project manager and the editor-facing state such as the active file, the top source bar and
    /// the cached suggestion list. The constructor publishes the instance through the static
    /// ActiveService and LastKnownStatusObject fields.
    /// </summary>
    [GuidAttribute("63A3135F-717F-465B-B256-6ACE424DA1B5")]
	public class CppLanguageServiceObject : ILanguageService, IDisposable, ICompilerFlagsSessionFactory, IVsExpansionEvents, ICppLanguageService, ICFLAGSDisplayer, IExtendedLanguageService, WordBoundaryProvider
	{
		/// <summary>
		/// Item names shared by the reference-highlight entries registered in the constructor. They
		/// are public so that other code can look up the same classification by name.
		/// </summary>
		public const string NormalReferenceColorableItem = "DravidorCppNormalRef";
		public const string WriteReferenceColorableItem = "DravidorCppWriteRef";
		public const string MacroReferenceColorableItem = "DravidorCppMacroRef";
		/// <summary>
		/// _ColorableItems is indexed by CppTokenColor minus one. The enum starts at 1, so Text
		/// lands in slot 0.
		/// </summary>
		readonly IParserProvider _Parser;
		readonly LanguageInfo _Commenter;
		readonly ClassificationStyle[] _ColorableItems;

		internal readonly SolutionProjectManager ProjectManager;
		internal readonly EngineLogger LogManager;
		/// <summary>
		/// Holds the code database, local or remote. Every engine call goes through
		/// ExecuteWithRetry with a FeatureState that each call site chooses.
		/// </summary>
		internal readonly RemoteObjectHolder<CodeDatabase> CodeDBFactory;
		internal readonly ClipboardHistory ClipboardRing;
		private readonly ExecutionManager _ExecMgr;
		/// <summary>
		/// Thread that constructed the service. GetVsExpansionList compares against it to decide
		/// whether it may query the IDE directly or must post itself over.
		/// </summary>
		private readonly _Thread _UIThread;

		/// <summary>
		/// Captured at construction. BeginInvoke and Invoke marshal through it and silently do
		/// nothing when the constructing thread had no synchronization context.
		/// </summary>
		private readonly SynchronizationContext _SyncContext;
		public readonly CodeJumpsManager CodeJumpsManager;
		internal AnnotationManager CodeAnnotationManager;
		public int SuppressChangeDrivenTags;
		_Thread _DatabaseLogReadingThread;
		/// <summary>
		/// Polled by DatabaseLogReadingThreadBody on each loop iteration. Dispose sets it and then
		/// waits for the thread.
		/// </summary>
		private bool _ShutdownLogReadingThread;
		public readonly DTE DTE;
		readonly FileUseTracker _UseTracker;
		readonly TopSourceBarManager _SourceBarModelBroker;
		readonly System.Windows.Forms.Timer _RefreshTimer;
		public readonly IRefactorSettings Features;
		public readonly ICppLanguageServiceHost Host;

		/// <summary>
		/// Static, so that the static ReportException and ReportLogLine can log without an
		/// instance. It holds the status object of the most recently constructed service.
		/// </summary>
		internal static ObservableEngineStatus LastKnownStatusObject;
		public static CppLanguageServiceObject ActiveService;
		public static bool DisabledGlobally;
		public bool AutoUpdatePreprocessorLens;
		private DebuggerEvents _DebuggerEventsInstance;
		public readonly SourceSearch RefactorScriptManager;
		public readonly ObservableEngineStatus Status;

		internal int SuggestionTypeMask { get; set; }

		public event EventHandler RefreshTimerTick;

		internal bool ShowWelcomeMessage
		{
			get
			{
				// A missing key, a missing value or a non-integer value all count as enabled. Only
				// a stored integer 0 hides the message. GetUserSettingsKey uses CreateSubKey, so
				// reading can create the key.
				object value = GetUserSettingsKey()?.GetValue("ShowWelcomeMessage");
				if(value is int i && i == 0)
					return false;
				return true;
			}
			set
			{
				// Stored as 1 or 0 so that the getter's integer test can read it back.
				GetUserSettingsKey().SetValue("ShowWelcomeMessage", value ? 1 : 0);
			}
		}

		public void ShowWelcomeMessageIfEnabled(ref bool engineEnabled, string productName)
		{
			// Reads the one-time flag for the engine-selection dialog. As with ShowWelcomeMessage,
			// a missing value means the dialog is still pending.
			bool invokeShowMessage = true;
			var userKey = GetUserSettingsKey();
			if (userKey != null)
			{
				object value = userKey.GetValue("ShowVAXWarning");
				if (value is int i)
					invokeShowMessage = (i != 0);
			}
			if (ShowWelcomeMessage)
				GlobalIntelliSenseSettingsWindow.Run(new IntelliSenseSettingsModel(this), ref engineEnabled);
			// The dialog appears only when the flag is still set and a module named va_x.dll is
			// already loaded in the process. GetModuleHandle returns IntPtr.Zero when it is not.
			if (invokeShowMessage && GetModuleHandle("va_x.dll") != IntPtr.Zero)
			{
				using (EngineSelectionDialog dlg = new EngineSelectionDialog(productName) { UseClangEngine = engineEnabled })
				{
					dlg.ShowModal();
					// The user's choice overwrites the caller's flag. The stored flag is then
					// cleared so the dialog is not shown again.
					engineEnabled = dlg.UseClangEngine;
					if(userKey != null)
						userKey.SetValue("ShowVAXWarning", 0);
				}
			}
		}

		/// <summary>
		/// Keeps only the major part of a dotted version string. For example "17.4" becomes "17",
		/// which parses to 17. Null, empty or unparsable input returns 0 because TryParse leaves
		/// result at 0 on failure.
		/// </summary>
		public static int ParseVSVersionToInt(string version)
		{
			int result = 0;
			if (string.IsNullOrEmpty(version))
				return result;
			int firstDot = version.IndexOf('.');
			if (firstDot >= 0)
				version = version.Substring(0, firstDot);
			int.TryParse(version, out result);
			return result;
		}

		/// <summary>
		/// Plain entry with no merge source or backup, used for the basic token kinds. The name
		/// doubles as the display name.
		/// </summary>
		void RegisterColor(CppTokenColor color, string name, ColorSlot foreground, ColorSlot background)
		{
			_ColorableItems[(int)color - 1] = new ClassificationStyle(name, name, foreground, background, System.Drawing.Color.Empty, System.Drawing.Color.Empty, ParseOptions.None, null, null, null);
		}

		/// <summary>
		/// Entry that takes its look from an IDE classification of the same name. backupColor names
		/// a second classification to use instead, as UserType does for the member-operator entry.
		/// </summary>
		void RegisterMergingCppColor(CppTokenColor color, string name, string displayName, ColorSlot foreground = ColorSlot.Slot00, ColorSlot background = ColorSlot.Slot01, string backupColor = null)
		{
			_ColorableItems[(int)color - 1] = new ClassificationStyle(name, displayName, foreground, background, System.Drawing.Color.Empty, System.Drawing.Color.Empty, ParseOptions.None, name, backupColor, name);
		}

		/// <summary>
		/// Entry with its own name and display name. It can optionally follow one IDE item
		/// (sourceVsColor) and carry explicit full colours. The reference highlights use this to
		/// set their background RGB.
		/// </summary>
		void RegisterColor(CppTokenColor color, string name, string displayName, ColorSlot foreground = ColorSlot.Slot00, ColorSlot background = ColorSlot.Slot01, string sourceVsColor = null, System.Drawing.Color fullForeColor = default(System.Drawing.Color), System.Drawing.Color fullBackColor = default(System.Drawing.Color))
		{
			_ColorableItems[(int)color - 1] = new ClassificationStyle(name, displayName, foreground, background, fullForeColor, fullBackColor, ParseOptions.None, sourceVsColor, null, null);
		}

		private Microsoft.Win32.RegistryKey GetUserSettingsKey()
		{
			// Uses CreateSubKey rather than OpenSubKey, so the key is created on first use.
			return Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings\CppEngine");
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr GetModuleHandle(string lpModuleName);

		public CppLanguageServiceObject(ICppLanguageServiceHost host, bool outOfProcMode, Guid extensionCommandGuid, StreamWriter globalLog, IRefactorSettings features)
		{
			Features = features;
			Host = host;
			// The UI timer drives RefreshTimer_Tick every 300 ms: the public RefreshTimerTick
			// event, deferred top-bar attachment, periodic bar updates and status-change
			// notification.
			_RefreshTimer = new System.Windows.Forms.Timer();
			_RefreshTimer.Interval = 300;
			_RefreshTimer.Tick += RefreshTimer_Tick;
			_RefreshTimer.Enabled = true;
			CodeAnnotationManager = new AnnotationManager(this);
			// Also published statically so that static helpers can log through the most recent
			// instance.
			LastKnownStatusObject = Status = new ObservableEngineStatus(this);
			CodeJumpsManager = new CodeJumpsManager(this, host.AdvancedControlHost);
			RefactorScriptManager = new SourceSearch(".refscript");
			// The user settings folder is added first and the binaries folder second, each with a
			// different flag passed to AddPath.
			RefactorScriptManager.AddPath(ServiceHost.GetSettingsSubfolder("RefactorScripts"), false);
			RefactorScriptManager.AddPath(Path.Combine(ServiceHost.GetBinariesFolder(), "RefactorScripts"), true);
			if (globalLog != null)
				lock (globalLog)
					globalLog.WriteLine("Initializing CppEngine...");	
			LogManager = new EngineLogger(globalLog);
			ClipboardRing = new ClipboardHistory(this);
			DTE = host.DTE;
			// Major IDE version, for example "16.0" becomes 16. It picks the registry layout below
			// and gates the async suggestion list in EffectiveSuggestionListGUI.
			string realVSVersion = DTE.Version;
			int firstDot = realVSVersion.IndexOf('.');
			if (firstDot != -1)
				realVSVersion = realVSVersion.Substring(0, firstDot);
			int.TryParse(realVSVersion, out VSVersion);
			try
			{
				var userSettings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings\CppEngine");
				// Settings are loaded from the per-user key first and then bound to the IDE's own
				// C/C++ options. Major version 14 and later use the ApplicationPrivateSettings
				// roaming path; older versions use the legacy Language Services key. Failures are
				// logged and construction continues with whatever was loaded.
				RegistrySettingsBinder.LoadFromReg(Settings, userSettings, typeof(StatementFormattingSettings).Assembly);
				if (VSVersion >= 14)
					Settings.AttachToVsProperties(DTE.RegistryRoot + @"\ApplicationPrivateSettings\LanguageService\C/C++\Roaming", true);
				else
					Settings.AttachToVsProperties(DTE.RegistryRoot + @"\Languages\Language Services\C/C++", false);
			}
			catch(Exception e)
			{
				LogManager.CreateContext(EngineLogger.Component.CppEngine, null, false).LogException(e, "while trying to load settings");
			}
			// Built after the settings load because the tracker reads the MaximumLoadedFiles limit
			// from the same live Settings object on each activation.
			_UseTracker = new FileUseTracker(Settings);
			_SourceBarModelBroker = new TopSourceBarManager(this);
			// Model changes from the broker are routed to
			// _SourceBarModelBroker_ActiveModelChanged. That handler ignores them while a
			// TopLevelBarChangeHolder is active.
			_SourceBarModelBroker.ActiveTopSourceBarModelChanged += _SourceBarModelBroker_ActiveModelChanged;

			ExtensionCommandGuid = extensionCommandGuid;
			_Parser = new CppIntelliSenseSource(this);
			_DebuggerEventsInstance = DTE.Events.DebuggerEvents;
			_SyncContext = SynchronizationContext.Current;

			ErrorImageListProvider = new ErrorImageProvider();
            _Commenter = new LanguageInfo
            {
                Description = "//",
                IsBuiltIn = true,
                Id = "/*",
                Title = "*/",
            };

			// One slot per CppTokenColor value. The calls below fill all 31 slots, from Text (slot
			// 0) to SpecialComment (slot 30).
			_ColorableItems = new ClassificationStyle[Enum.GetValues(typeof(CppTokenColor)).Length];
			RegisterColor(CppTokenColor.Text, "Identifier", ColorSlot.Slot23, ColorSlot.Slot01);
			RegisterColor(CppTokenColor.Keyword, "Keyword", ColorSlot.Slot15, ColorSlot.Slot01);
			RegisterColor(CppTokenColor.PreprocessorKeyword, "Preprocessor Keyword", ColorSlot.Slot15, ColorSlot.Slot01);
			RegisterColor(CppTokenColor.SpecialComment, "XML Doc Comment", ColorSlot.Slot05, ColorSlot.Slot01);
			RegisterColor(CppTokenColor.Number, "Number", ColorSlot.Slot23, ColorSlot.Slot01);
			RegisterColor(CppTokenColor.Comment, "Comment", ColorSlot.Slot05, ColorSlot.Slot01);
			RegisterColor(CppTokenColor.String, "String", ColorSlot.Slot04, ColorSlot.Slot01);
			RegisterColor(CppTokenColor.BasicOperator, "Operator", ColorSlot.Slot23, ColorSlot.Slot01);
			RegisterColor(CppTokenColor.ExcludedCode, "Excluded Code", ColorSlot.Slot11, ColorSlot.Slot01);

			RegisterMergingCppColor(CppTokenColor.ClassTemplate, "CppClassTemplateSemanticTokenFormat", "C++ Class Templates", ColorSlot.Slot09, ColorSlot.Slot01, null);
			RegisterMergingCppColor(CppTokenColor.Enumerator, "CppEnumSemanticTokenFormat", "C++ Enumerators");
			RegisterMergingCppColor(CppTokenColor.Field, "CppMemberFieldSemanticTokenFormat", "C++ Fields");
			RegisterMergingCppColor(CppTokenColor.FunctionTemplate, "CppFunctionTemplateSemanticTokenFormat", "C++ Function Templates", ColorSlot.Slot04, ColorSlot.Slot01, null);
			RegisterMergingCppColor(CppTokenColor.Function, "CppFunctionSemanticTokenFormat", "C++ Functions", ColorSlot.Slot04, ColorSlot.Slot01, null);
			RegisterMergingCppColor(CppTokenColor.Label, "CppLabelSemanticTokenFormat", "C++ Labels");
			RegisterMergingCppColor(CppTokenColor.LocalVariable, "CppLocalVariableSemanticTokenFormat", "C++ Local Variables");
			RegisterMergingCppColor(CppTokenColor.PreprocessorMacro, "CppMacroSemanticTokenFormat", "C++ Macros", ColorSlot.Slot08, ColorSlot.Slot01, null);
			RegisterMergingCppColor(CppTokenColor.MemberFunction, "CppMemberFunctionSemanticTokenFormat", "C++ Member Functions", ColorSlot.Slot04, ColorSlot.Slot01, null);
			RegisterMergingCppColor(CppTokenColor.Operator, "CppMemberOperatorSemanticTokenFormat", "C++ Member Operator Functions", ColorSlot.Slot09, ColorSlot.Slot01, "CppTypeSemanticTokenFormat");
			RegisterMergingCppColor(CppTokenColor.Namespace, "CppNamespaceSemanticTokenFormat", "C++ Namespaces");
			RegisterMergingCppColor(CppTokenColor.Parameter, "CppParameterSemanticTokenFormat", "C++ Parameters", ColorSlot.Slot11);
			RegisterMergingCppColor(CppTokenColor.StaticField, "CppStaticMemberFieldSemanticTokenFormat", "C++ Static Fields");
			RegisterMergingCppColor(CppTokenColor.StaticFunction, "CppStaticMemberFunctionSemanticTokenFormat", "C++ Static Member Functions", ColorSlot.Slot04, ColorSlot.Slot01, null);
			RegisterMergingCppColor(CppTokenColor.UserType, "CppTypeSemanticTokenFormat", "C++ User Types", ColorSlot.Slot09, ColorSlot.Slot01, null);
			RegisterMergingCppColor(CppTokenColor.Variable, "CppGlobalVariableSemanticTokenFormat", "C++ Variables");

			RegisterColor(CppTokenColor.ConstructorOrDestructor, "DravidorCppStructors", "C++ Constructors and Destructors", ColorSlot.Slot04,
				ColorSlot.Slot01, "CppFunctionSemanticTokenFormat");
			RegisterColor(CppTokenColor.TemplateTypeParam, "DravidorCppTypeParams", "C++ Template Type Parameters", ColorSlot.Slot09,
				ColorSlot.Slot01, "CppParameterSemanticTokenFormat");
			RegisterColor(CppTokenColor.TemplateNonTypeParam, "DravidorCppNonTypeParams", "C++ Template Non-Type Parameters", ColorSlot.Slot11,
				ColorSlot.Slot01, "CppParameterSemanticTokenFormat");
			// The three reference highlights also carry explicit background RGB values. All other
			// entries leave the full colours empty.
			RegisterColor(CppTokenColor.NormalReference, NormalReferenceColorableItem, "Code reference", ColorSlot.Slot23,
				ColorSlot.Slot14, null, default(System.Drawing.Color), System.Drawing.Color.FromArgb(253, 251, 172));
			RegisterColor(CppTokenColor.WriteReference, WriteReferenceColorableItem, "Code reference (write)", ColorSlot.Slot23,
				ColorSlot.Slot16, null, default(System.Drawing.Color), System.Drawing.Color.FromArgb(253, 174, 172));
			RegisterColor(CppTokenColor.MacroReference, MacroReferenceColorableItem, "Code reference (C/C++ macro)", ColorSlot.Slot23,
				ColorSlot.Slot11, null, default(System.Drawing.Color), System.Drawing.Color.FromArgb(212, 212, 212));

			// Out-of-process mode starts a separate engine host lazily through
			// CreateRemoteCodeDatabaseFactory and logs lost connections through
			// remotingExecMgr_ExceptionCaught. In-process mode builds a CodeDatabase on a
			// worker-thread execution manager. The final boolean passed to RemoteObjectHolder
			// differs between the two modes.
			if (outOfProcMode)
			{
				var rx = new ExecutionManager.ProcessExecutionManager();
				rx.ErrorHandled += remotingExecMgr_ExceptionCaught;
				_UIThread = _Thread.CurrentThread;
				// The filter returns true only for the thread that constructed the service.
				rx.ThreadFilterChanged += t => t.ManagedThreadId == _UIThread.ManagedThreadId;
				_ExecMgr = rx;
				CodeDBFactory = new RemoteObjectHolder<CodeDatabase>(_ExecMgr, () => CreateRemoteCodeDatabaseFactory(rx), false);
			}
			else
			{
				_UIThread = _Thread.CurrentThread;
				_ExecMgr = new ExecutionManager.WorkerThreadExecutionManager();
				CodeDBFactory = new RemoteObjectHolder<CodeDatabase>(_ExecMgr, () => new CodeDatabase(), true);
			}

			ProjectManager = new SolutionProjectManager(this, DTE, host.ArgExtractor, this);
			ProjectManager.SolutionClosed += ProjectManager_SolutionClosed;
			// Extension lookup ignores case. Source extensions map to true and header extensions
			// to false, so IsSourceFileExtension(".HPP") is false while
			// IsSupportedFileExtension(".HPP") is true.
			SupportedFileExtensions = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
			// RouteDatabaseLogEvents is initialized to true by its field initializer, which runs
			// before this constructor body, so the log thread starts here.
			if (RouteDatabaseLogEvents)
			{
				_DatabaseLogReadingThread = new System.Threading.Thread(DatabaseLogReadingThreadBody);
				_DatabaseLogReadingThread.Start();
			}

			foreach (string ext in SourceFileExtensions)
				SupportedFileExtensions["." + ext] = true;

			foreach (string ext in HeaderExtensions)
				SupportedFileExtensions["." + ext] = false;

			// Published last, once every field above has been assigned.
			ActiveService = this;
		}

		public readonly Dictionary<string, bool> SupportedFileExtensions = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

		public readonly bool RouteDatabaseLogEvents = true;

		public static void ShowEntityInCodeExplorer(string uniqueName)
		{
			// Looks up the tool window through the settings manager. It returns quietly when the
			// window or its controller is missing, and any exception from switching the view is
			// swallowed.
			var toolWindow = ServiceHost.SettingsManager.GetInstance().GetToolWindow(AuxiliaryWindowType.CodeExplorer) as ICodeExplorerToolControl;
			if (toolWindow is null)
				return;
			var controller = toolWindow.Controller;
			if (controller is null)
				return;
			try
			{
				// Switches to the last view mode whose view is a global view. Last throws when
				// none exists, and the empty catch absorbs that.
				controller.SelectedViewMode = controller.ViewModes.Last(m => m.View is ICodeExplorerGlobalView);
				if (controller.ActiveView is ICodeExplorerGlobalView glv)
				{
					(glv as ICodeExplorerWindow)?.OnStateChanged(CodeExplorerState.Visible);
					glv.SelectionFQN = uniqueName;
				}
			}
			catch{ }
		}

		public readonly CppLanguageServiceSettings Settings = new CppLanguageServiceSettings();

		public void GoTo(string includedFile, int line = -1, int col = -1)
		{
			// A negative line opens the file without a position.
			LineColumnRange span = null;
			if (line >= 0)
			{
				span = new LineColumnRange() { StartLine = line, StartColumn = line };
				if (col >= 0)
					span.EndLine = span.EndColumn = col;
			}
			ServiceWrapper.CreateTextView(includedFile, span, true);
		}

		private readonly object formCacheLock = new object();

		public string PreprocessClangFormatFile(string clangFormatContents)
		{
			string[] blacklist;

			// Only acts when the ignore list has non-blank text. Otherwise the contents are
			// returned unchanged.
			if (!string.IsNullOrEmpty(Settings.FormattingEngine.IgnoredClangFormatStatements?.Trim()) )
			{
				// Entries are separated by semicolons and matched as plain substrings. With
				// "SortIncludes;Standard", any line containing either word is dropped before the
				// rest is rejoined with "\n".
				blacklist = Settings.FormattingEngine.IgnoredClangFormatStatements.Split(';');
				var lines = clangFormatContents.Split('\n');
				lines = lines.Where(l => !LineContainsAnyStatement(l, blacklist)).ToArray();
				clangFormatContents = string.Join("\n", lines);
			}

			return clangFormatContents;
		}

		//Returns true, if the line contains any of the provided statements.
		private bool LineContainsAnyStatement(string line, string[] statements)
		{
			foreach(var st in statements)
				if (line.Contains(st))
					return true;

			return false;
		}

		/// <summary>
		/// Decides whether a code-jump annotation applies to a symbol kind. Kinds fall into four
		/// groups (fields, functions and macros, types and namespaces, globals), each gated by its
		/// own CodeJumps setting. alwaysCreate bypasses the setting. Kinds not listed, such as
		/// local variables, never qualify.
		/// </summary>
		internal static bool IsCompatibleWithCodeJumps(CppLanguageServiceSettings settings, SymbolKind dtt, bool alwaysCreate)
		{
			switch (dtt)
			{
				case SymbolKind.MemberVariable:
				case SymbolKind.StaticMemberVariable:
				case SymbolKind.TemplateNonTypeParameter:
				case SymbolKind.EnumeratorValue:
					if (!alwaysCreate && !settings.CodeJumps.AnnotateFields)
						return false;
					return true;
				case SymbolKind.Function:
				case SymbolKind.Method:
				case SymbolKind.MemberOperator:
				case SymbolKind.StaticMethod:
				case SymbolKind.Constructor:
				case SymbolKind.Destructor:
				case SymbolKind.ConversionOperator:
				case SymbolKind.PreprocessorMacro:
					if (!alwaysCreate && !settings.CodeJumps.AnnotateFunctions)
						return false;
					return true;
				case SymbolKind.ClassTemplate:
				case SymbolKind.UserType:
				case SymbolKind.FunctionTemplate:
				case SymbolKind.EnumName:
				case SymbolKind.Namespace:
				case SymbolKind.TemplateTypeParameter:
					if (!alwaysCreate && !settings.CodeJumps.AnnotateClasses)
						return false;
					return true;
				case SymbolKind.GlobalVariable:
				case SymbolKind.StaticLocalVariable:
					if (!alwaysCreate && !settings.CodeJumps.AnnotateGlobalVariables)
						return false;
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Looks for a carriage return followed by something other than a line feed. Null text
		/// yields false.
		/// </summary>
		public static bool StringHasInvalidLineEndings(string text)
		{
			if (text == null)
				return false;
			for (int i = 0; i < text.Length - 2; i++)
				if (text[i] == '\r' && text[i + 1] != '\n')
					return true;
			return false;
		}

		public List<KeyValuePair<TextSpan, string>> FormatSourceFileUsingCustomStyle(ITextBuffer source, string filePath, string styleContents)
		{
			// Builds clang-format edits for the whole buffer using a caller-supplied style. The
			// factory lambda creates a formatter in the code database and feeds it the style after
			// PreprocessClangFormatFile has removed ignored statements.
			return SourceFileSession.BuildFormatEdits(new ProjectJalsaVioBackend.ClangFormatConfig(this, _ExecMgr, null, () =>
			{
				var formatter = CodeDBFactory.ExecuteWithRetry(f => f.CreateClangFormatter(), FeatureState.Default2);
				formatter.SetStyle(PreprocessClangFormatFile(styleContents));
				return formatter;
			}), filePath, source.GetTextLines(), source.GetText(), default(Microsoft.VisualStudio.TextManager.Interop.TextSpan), false);
		}

		private void RefreshTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				// The two try blocks are independent, so a failure in the event or bar handling
				// does not stop the status notification below.
				RefreshTimerTick?.Invoke(this, e);
				// Set when a bar could not be attached earlier. Replaying the broker's current
				// model through the change handler retries the attachment.
				if (_TopSourceBarAttachPending)
				{
					_TopSourceBarAttachPending = false;
					_SourceBarModelBroker_ActiveModelChanged(_SourceBarModelBroker, _SourceBarModelBroker.ActiveTopSourceBarModel);
				}
				// Periodic bar updates pause while any TopLevelBarChangeHolder is still
				// undisposed.
				if (_SuspendTopBarBrokerEvents == 0)
					_SourceBarModelBroker?.PerformPeriodicUpdates();
			}
			catch { }
			try
			{
				var newEvent = _LastActiveFile?.CodeEngine?.CodeModelSummary;
				// GFTStatusChanged fires only when the active file's summary differs from the last
				// one reported, compared with object.Equals. The field starts null, so the first
				// non-null summary is reported.
				if (!object.Equals(newEvent, _LastReportedEvent))
					GFTStatusChanged?.Invoke(newEvent);
				_LastReportedEvent = newEvent;
			}
			catch { }
		}

		public long FileModificationCounter { get; private set; }

		public event Action<DatabaseLogEntry.DatabaseStatus> GFTStatusChanged;
		private DatabaseLogEntry.DatabaseStatus _LastReportedEvent;

		public void OnSourceFileModified(string filePath)
		{
			// The counter grows by one for each reported modification. The code-jump refresh
			// follows each change.
			FileModificationCounter++;
			CodeJumpsManager.Refresh();
		}

		private Dictionary<string, bool> GetAnnotatedKeywordSet()
		{
			Dictionary<string, bool> rs = new Dictionary<string, bool>();
			// Each keyword line contributes its text after the first character. For example,
			// "xabc" adds "abc". Lines shorter than two characters are skipped.
			foreach (var line in GetAnnotatedKeywords().Split('\n'))
			{
				if (line.Length < 2)
					continue;
				rs[line.Substring(1)] = true;
			}
			return rs;
		}


		Dictionary<string, bool> _Keywords = null;
		public bool IsKeyword(string keyword)
		{
			// When the engine has no keyword list, the set is not built and the method returns
			// false. The next call asks again because GetAnnotatedKeywords does not cache null.
			if (_Keywords == null && GetAnnotatedKeywords() == null)
				return false;
			if (_Keywords == null)
				_Keywords = GetAnnotatedKeywordSet();
			return _Keywords.ContainsKey(keyword);
		}

		System.Windows.Window _BarTestWindow = null;
		public void StartHeaderDiscoveryBarTesting()
		{
			// Runs on the UI thread through BeginInvoke and creates the topmost test window only
			// once, with an automation id that tests can look up. The current editor bar is
			// dropped and the attachment is marked pending, so the next timer tick routes the
			// model into this window's Content instead of an editor.
			BeginInvoke(delegate
			{
				if (_BarTestWindow == null)
				{
					_BarTestWindow = new System.Windows.Window() { Width = 800, Height = 70, Title = "Top source bar host" };
					AutomationProperties.SetAutomationId(_BarTestWindow, "TopSourceBarHost");
					_BarTestWindow.Show();
					_BarTestWindow.Topmost = true;
					_ActiveTopSourceBar = null;
					_TopSourceBarHolder?.Dispose();
					_TopSourceBarHolder = null;
					_TopSourceBarAttachPending = true;
				}
			});
		}

		public void AssertMainThread()
		{
		}

		void DatabaseLogReadingThreadBody()
		{
			while (!_ShutdownLogReadingThread)
			{
				try
				{
					bool invoked = false;
					// Uses CachedOnly. When the lambda was not run, or ReadLog threw, the flag
					// stays false and the loop sleeps 100 ms before trying again. After a
					// successful read it loops without sleeping.
					var logs = CodeDBFactory.ExecuteWithRetry((CodeDatabase db) =>
					{
						invoked = true;
						try { return db.ReadLog(100); }
						catch { invoked = false; return null; }
					}, FeatureState.CachedOnly);
					if (!invoked)
					{
						System.Threading.Thread.Sleep(100);
						continue;
					}
					if (logs != null)
					{
						foreach (var line in logs)
						{
							var type = EngineLogger.EntryType.Info;
							// Error entries map severity 0 to Error and 1 to Warning. Any other
							// severity, and any non-error entry, is logged as Info with the
							// entry's own timestamp.
							if (line is DatabaseLogEntry.DatabaseErrorEntry dfn)
								switch (dfn.Severity)
								{
									case 0:
										type = EngineLogger.EntryType.Error;
										break;
									case 1:
										type = EngineLogger.EntryType.Warning;
										break;
								}
							LogManager.WriteAt(type, EngineLogger.Component.CodeDatabase, line.ToString(), line.TimeStamp);
						}
					}
				}
				catch { }
			}
		}

		public void OnHasProjectsChanged(bool hasProjects, string solutionPath)
		{
			// The controller exists only while projects are loaded. It is created on the first
			// notification with projects and disposed on the first one without. The last active
			// file is passed only if it has not been disposed.
			if (hasProjects && _CodeExplorerController == null)
				_CodeExplorerController = new CodeExplorer.CodeExplorerController(this, _LastActiveFile?.IsDisposed == true ? null : _LastActiveFile, solutionPath);
			else if (!hasProjects && _CodeExplorerController != null)
				Disposable.Dispose(ref _CodeExplorerController);
			// Raised on every call, even when nothing changed. The controller in the arguments is
			// null when no projects are loaded.
			CodeExplorerControllerChanged?.Invoke(this, new CodeExplorerEventArgs() { Controller = _CodeExplorerController });
		}

		internal CodeExplorer.CodeExplorerController CodeExplorerController
		{
			get { return _CodeExplorerController; }
		}
		private CodeExplorer.CodeExplorerController _CodeExplorerController;

		public event EventHandler<CodeExplorerEventArgs> CodeExplorerControllerChanged;

		bool _ChannelRegistered;

		void ProjectManager_SolutionClosed(object sender, EventArgs e)
		{
			// Closing the solution releases the code database. The holder can create it again on
			// the next ExecuteWithRetry.
			CodeDBFactory.Release();
		}

		void remotingExecMgr_ExceptionCaught(Exception ex, bool isDisconnectionException)
		{
			//We must not crash the app when the remoting server dies. It will be restarted when the action is performed.
			if (isDisconnectionException && ex != null)
				LogManager.Write(EngineLogger.EntryType.Exception, EngineLogger.Component.RemotingEngine, "Connection to C++ engine host lost: " + ex.Message + ". Attempting to reconnect...", ex, null);
		}

		private CodeDatabase CreateRemoteCodeDatabaseFactory(ExecutionManager.ProcessExecutionManager execMgr)
		{
			// The IPC channel is registered once per service and skipped if a channel named "ipc"
			// already exists, since registering a duplicate channel name throws.
			if (!_ChannelRegistered)
			{
				if (ChannelServices.GetChannel("ipc") == null)
					ChannelServices.RegisterChannel(new IpcChannel(), false);
				_ChannelRegistered = true;
			}

			string ipcPortName;
			string suffix = "";
			// Auto picks the 64-bit host on a 64-bit OS, and Use64Bit forces it. For example, Auto
			// on a 32-bit OS starts "CppEngineHost.exe", while Use64Bit starts
			// "CppEngineHost64.exe".
			if (Settings.Other.EngineBitness == CppLanguageServiceSettings.EngineBitness.Auto && EngineHostDetector.Is64BitOS())
				suffix = "64";
			else if (Settings.Other.EngineBitness == CppLanguageServiceSettings.EngineBitness.Use64Bit)
				suffix = "64";
			System.Diagnostics.Process remoteEngine = CodeDatabase.StartRemotingEngine("CppEngineHost" + suffix + ".exe", out ipcPortName);
			var remoteObject = execMgr.AttachRemote<CodeDatabase>(remoteEngine, ipcPortName);
			// When crash-dump upload is enabled, the remote engine is told where to write its
			// minidump and which reporter executable, next to this assembly, to run afterwards.
			if (Settings.Other.SuggestUploadingCrashDumps)
			{
				string crashFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\VisualGDB\CppEngineDumps";
				Directory.CreateDirectory(crashFolder);
				var reporter = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "EngineCrashReporter.exe");
				remoteObject.SetupPostMortemDumpReporting(crashFolder + @"\minidump.dmp", reporter);
			}
			return remoteObject;
		}

		public void SynchronizeSettingsWithVSSettings()
		{
			Settings.SynchronizeWithVsSettings();
			// Pushes the IDE view preferences into the clang-format settings file only when
			// synchronization is enabled. It reads ServiceWrapper, so the wrapper must already be
			// attached.
			if (Settings.FormattingEngine.SynchronizeVSSettings)
			{
				ViewPreferences prefs = _ServiceWrapper.Preferences;
				Host.ClangFormatSettingsSynchronizer.SynchronizeSettings(prefs, Settings);
			}
		}

		public ICommentRule[] GetCommentRules()
		{
			// Loads the tuning info from the binaries folder on each call and wraps each grouping
			// rule so that its enabled state reads and writes the service settings.
			return ClangEngineTuningInfo.Load(ServiceHost.GetBinariesFolder()).CommentGroupingRules.ArraySelect(r => (ICommentRule)(new CommentRuleImpl(this, r)));
		}

		private class CommentRuleImpl : ICommentRule
		{
			private CppLanguageServiceObject _Service;
			private CommentGroupingRule _Rule;

			public CommentRuleImpl(CppLanguageServiceObject cppLanguageServiceObject, CommentGroupingRule r)
			{
				this._Service = cppLanguageServiceObject;
				_Rule = r;
			}

			public string Name => _Rule.DisplayText;
			public bool IsEnabled
			{
				get
				{
					// Disabled rules are kept as one semicolon-separated string in the
					// CodeExplorer settings. An empty string means every rule is enabled.
					var list = _Service.Settings.CodeExplorer.DisabledCommentRules;
					if (string.IsNullOrEmpty(list))
						return true;
					return !(";" + list + ";").Contains(_Rule.ID ?? "");
				}

				set
				{
					// A rule without an ID cannot be recorded, so toggling it does nothing.
					if (_Rule.ID.IsNullOrEmpty())
						return;

					string[] components = (_Service.Settings.CodeExplorer.DisabledCommentRules ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

					// Enabling removes the ID and disabling appends it without duplicates. For
					// example, starting from "a;b", disabling "c" gives "a;b;c", and then enabling
					// "a" gives "b;c". Every change is saved at once.
					if (value)
						components = components.Except(new string[] { _Rule.ID }).ToArray();
					else
						components = components.AppendSlow(_Rule.ID).Distinct().ToArray();

					_Service.Settings.CodeExplorer.DisabledCommentRules = string.Join(";", components);
					_Service.Settings.Save();
				}
			}
		}

		public bool IsSupportedFileExtension(string extensionWithDot)
		{
			return SupportedFileExtensions.ContainsKey(extensionWithDot);
		}

		public bool IsSourceFileExtension(string extensionWithDot)
		{
			bool rs;
			// True only for extensions registered as source files. Headers and unknown extensions
			// give false.
			return SupportedFileExtensions.TryGetValue(extensionWithDot, out rs) && rs;
		}

		/// <summary>
		/// The identifier around offset in the line (offset may be just past its end); false when
		/// there is none there. The editor selects it when the file has no per-file session.
		/// </summary>
		public bool TryLocate(string text, int offset, out int start, out int end)
		{
			// Both bounds start at offset and widen over identifier characters. An offset just
			// past a word still finds it because the backward scan looks at text[start - 1].
			// Out-of-range input returns false with both bounds left at offset.
			start = end = offset;
			if (text == null || offset < 0 || offset > text.Length)
				return false;
			while (start > 0 && CharClassifier.IsIdentifierChar(text[start - 1]))
				start--;
			while (end < text.Length && CharClassifier.IsIdentifierChar(text[end]))
				end++;
			return end > start;
		}

		/// <summary>
		/// Explicit implementation that forwards to TryLocate.
		/// </summary>
		bool WordBoundaryProvider.TryFindWordBounds(string line, int index, out int wordStart, out int wordEnd) { return TryLocate(line, index, out wordStart, out wordEnd); }

		public IParserProvider Parser { get { return _Parser; } }

		public LanguageInfo Commenter { get { return _Commenter; } }
		public ClassificationStyle[] ColorableItems { get { return _ColorableItems; } }

		public ITokenizer GetTokenizer()
		{
			// Each call returns a new tokenizer bound to this service.
			return new CppTokenizer(this);
		}

		internal CppTokenizer CreateTemporaryTokenizer()
		{
			return new CppTokenizer(this);
		}

		public string Name
		{
			get { return "C/C++ (VisualKernel)"; }
		}

		public string FormatFilterList
		{
			get
			{
				// One filter entry: a description line followed by a semicolon list of source
				// patterns, each ending in "\n".
				return "C/C++ files" +
				  "\n" + "*.c;*.cpp;*.cc;*.cxx" +
				  "\n";
			}
		}
		public ISourceFileHandler CreateSourceFileExtension(string filePath)
		{
			if (filePath == null)
				return null;
			// Resolves the project backend in order: the project that owns the path, then the
			// first project selected in the solution, then the active engine. If none of them is a
			// ProjectJalsaVioBackend, an error is logged and null is returned.
			var backend = ProjectManager.GetEngineForPath(filePath, null) as ProjectJalsaVioBackend;
			if (backend == null)
			{
				try
				{
					// ActiveSolutionProjects can throw when nothing is selected. The exception is
					// logged and the next fallback is tried.
					object[] items = (object[])DTE.ActiveSolutionProjects;
					if (items != null && items.Length != 0 && items[0] is EnvDTE.Project proj)
						backend = ProjectManager.GetEngine(proj.FullName, true) as ProjectJalsaVioBackend;
				}
				catch (Exception ex)
				{
					LogException(ex, "while trying to locate the active project");
				}

				if (backend == null)
					backend = ProjectManager.GetActiveEngine() as ProjectJalsaVioBackend;

				if (backend == null)
				{
					LogManager.WriteAt(EngineLogger.EntryType.Error, EngineLogger.Component.ProjectBackend, "Cannot find a project that can handle the source file (" +
					  filePath + ")", DateTime.Now);
					return null;
				}
			}

			return backend.CreateTuHandle(filePath, false);
		}

		public ILanguageWrapper ServiceWrapper { get { return _ServiceWrapper; } }

		ILanguageWrapper _ServiceWrapper;

		public bool CanHandleCppFile(string fn)
		{
			// DisabledGlobally overrides everything. Otherwise a file is accepted if its project
			// is attached, or if every open project is attached even though this file belongs to
			// none of them.
			if (DisabledGlobally)
				return false;
			ICompilerFlagsSession backend = ProjectManager.GetEngineForPath(fn, null);
			if (backend != null)
			{
				LogManager.Write(EngineLogger.EntryType.Info, EngineLogger.Component.CppFileServiceHook, fn + " belongs to a compatible project (" + backend.ProjectPath + ") and will be handled by our engine", null, null);
				return true;
			}
			if (ProjectManager.AllProjectsAttached())
			{
				LogManager.Write(EngineLogger.EntryType.Info, EngineLogger.Component.CppFileServiceHook, fn + " will be handled by Clang IntelliSense because all open projects have it enabled", null, null);
				return true;
			}
			return false;
		}

		public void Dispose()
		{
			// Shutdown order matters. The timer stops first, then the log thread gets up to one
			// second to leave its loop before it is aborted. Only after that are the project
			// manager, the database holder and the execution manager released, so the thread stops
			// polling before the database it reads from is released.
			_RefreshTimer.Enabled = false;
			_ShutdownLogReadingThread = true;
			if (_DatabaseLogReadingThread != null)
				if (!_DatabaseLogReadingThread.Join(1000))
					_DatabaseLogReadingThread.Abort();

			ProjectManager.Dispose();
			if (CodeDBFactory != null)
				CodeDBFactory.TryRelease();
			_ExecMgr.Dispose();
		}

		public void InvalidateProjectConfiguration(string fullProjectPath)
		{
			ProjectManager.MarkProjectsForRecheck(fullProjectPath);
		}

		public void ReattachToProject(string projectPath)
		{
			try
			{
				// Wraps the IDE automation object as a service provider to reach the solution
				// service. It reattaches only when the project lookup succeeds and logs any
				// exception.
				var shell = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)DTE);
                IVsHierarchy hier;
                if (Microsoft.VisualStudio.ErrorHandler.Succeeded(((IVsSolution)shell.GetService(typeof(SVsSolution))).GetProjectOfUniqueName(projectPath, out hier)))
                    ProjectManager.ReattachProject(hier);
			}
			catch (Exception ex)
			{
				LogManager.CreateContext(EngineLogger.Component.CppEngine, null, false).LogException(ex, "while trying to re-attach to project");
			}
		}
		public bool WatchFileSaveEvents
		{
			get { return true; }
		}

		internal void LogEvent(string text, EngineLogger.EntryType type)
		{
			LogManager.Write(type, EngineLogger.Component.CppEngine, text, null, null);
		}

		public void LogEvent(string text)
		{
			LogManager.Write(EngineLogger.EntryType.Info, EngineLogger.Component.CppEngine, text, null, null);
		}

		public void LogException(Exception ex, string info)
		{
			LogManager.Write(EngineLogger.EntryType.Exception, EngineLogger.Component.CppEngine, info, ex, null);
		}
		public bool SupportsExtendedCompletionInterfaces
		{
			get { return true; }
		}

		public void OnWrapperAttached(ILanguageWrapper wrapper)
		{
			_ServiceWrapper = wrapper;
		}

		public void OpenLocation(string fileName, int line, int col)
		{
			// A position is passed only when both line and column are given. A value of -1 in
			// either opens the file without one.
			_ServiceWrapper.CreateTextView(fileName, line == -1 || col == -1 ? null : new LineColumnRange(line, col), true);
		}

		public bool ThemeWindow(IntPtr hwnd)
		{
			return _ServiceWrapper.IsOwnedWindow(hwnd);
		}

		int _FirstCustomImageIndex;

		public void InsertCustomIconsToServiceImageList(ImageList imageList)
		{
			// Records where the custom icons begin before appending them. MapCustomImageIndex adds
			// CustomImageIndex to this base, so the order of the Add calls must match the enum
			// order.
			_FirstCustomImageIndex = imageList.Images.Count;
			imageList.Images.Add(VisualGDBLanguageServices.Resources.file16);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.folder16);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.bulb16);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.reference);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.warn16);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.snippet16);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.package);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.event16);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.up16orange);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.led_green);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.filter16);
			imageList.Images.Add(VisualGDBLanguageServices.Resources.lock16);
		}

		/// <summary>
		/// Offsets of the icons appended by InsertCustomIconsToServiceImageList, in the same order.
		/// </summary>
		public enum CustomImageIndex
		{
			File,
			Folder,
			Bulb,
			Reference,
			Warning,
			Snippet,
			Package,
			Event,
			UpOrange,
			GreenLED,
			Filter,
			Lock
		}

		/// <summary>
		/// Token kinds starting at 1. The colour registration subtracts one to index
		/// _ColorableItems, so new values must stay contiguous or the array size from
		/// Enum.GetValues will not match.
		/// </summary>
		public enum CppTokenColor
		{
			Text = 1,
			Keyword = 2,
			Comment = 3,
			String = 4,
			BasicOperator = 5,
			ExcludedCode = 6,
			ClassTemplate = 7,
			Enumerator = 8,
			Field = 9,
			FunctionTemplate = 10,
			Function = 11,
			Label = 12,
			LocalVariable = 13,
			PreprocessorMacro = 14,
			MemberFunction = 15,
			Operator = 16,
			Namespace = 17,
			Parameter = 18,
			StaticField = 19,
			StaticFunction = 20,
			UserType = 21,
			Variable = 22,
			ConstructorOrDestructor = 23,
			TemplateTypeParam = 24,
			TemplateNonTypeParam = 25,
			NormalReference = 26,
			WriteReference = 27,
			MacroReference = 28,
			Number = 29,
			PreprocessorKeyword = 30,
			SpecialComment = 31,
		}

		public int MapCustomImageIndex(CustomImageIndex idx)
		{
			// For example, if the list held 20 images before insertion, File maps to 20 and Lock
			// to 31.
			return _FirstCustomImageIndex + (int)idx;
		}

		public bool SupportAutoBracesAroundSelection
		{
			get
			{
				return Settings.TypingAssist.InsertBracesAroundSelection;
			}
		}

		internal CodeDatabase.CodeDatabaseStatistics GetPerformanceStatistics()
		{
			return CodeDBFactory.ExecuteWithRetry(f => { return f.CollectPerformanceStatistics(); }, FeatureState.CachedOnly);
		}

		public CppLanguageServiceSettings.SuggestionListGUIType EffectiveSuggestionListGUI
		{
			get
			{
				var v = Settings.CodeCompletion.SuggestionListGUI;
				// The async list is not available before major version 16, so it falls back to
				// Advanced. For example, a setting of VS2019Async under version 15 yields
				// Advanced.
				if (v == CppLanguageServiceSettings.SuggestionListGUIType.VS2019Async && VSVersion < 16)
					v = CppLanguageServiceSettings.SuggestionListGUIType.Advanced;
				return v;
			}
		}

		SmartSuggestionListForm _CachedSuggestionListForm;

		internal SmartSuggestionListForm ProvideSuggestionListForm()
		{
			// The form is built once and reused until OnSourceFileActivated disposes it. Both
			// paths take formCacheLock, so a rebuild cannot overlap with a reset.
			lock (formCacheLock)
			{
				if (_CachedSuggestionListForm == null)
				{
					_CachedSuggestionListForm = new SmartSuggestionListForm(this);
					_CachedSuggestionListForm.ShowNonInheritedFirst = Settings.CodeCompletion.Preferences.PrioritizeNonInherited;
					_CachedSuggestionListForm.ShowCompatibleFirst = Settings.CodeCompletion.Preferences.PrioritizeTypeMatch;
					_CachedSuggestionListForm.FilterEnabled = Settings.CodeCompletion.Preferences.FilterByName;
					_CachedSuggestionListForm.ShowInaccessible = !Settings.CodeCompletion.Preferences.HideInaccessibleEntries;
					CodeCompletionVisualSettings vsg = new CodeCompletionVisualSettings();
					// If the IDE font query fails, the default visual settings constructed above
					// are applied instead, and the failure is logged.
					try { vsg = _ServiceWrapper.FontsAndColors.GetCompletionVisualSettings(); }
					catch (Exception ex) { LogManager.CreateContext(EngineLogger.Component.ProjectBackend, null, false).LogException(ex, "while trying to query default Visual Studio font"); }
					_CachedSuggestionListForm.ApplyVisualSettings(vsg);
				}
				return _CachedSuggestionListForm;
			}
		}

		public SymbolFindResultsManager SymbolFindController = new SymbolFindResultsManager();

		public void OnSourceFileWithNoBackendActivated(IVsTextView textView, string fullPath)
		{
			// Activation without a backend still clears the suggestion form and rebuilds the top
			// bar from the list of Clang projects.
			OnSourceFileActivated(textView, null);
		}

		public bool ShouldCancelParse(ParseReasonWrapper reason)
		{
			return false;
		}

		public IDisposable SuppressTopLevelBarChanges()
		{
			// Returns a token that suspends the broker's model-change handling and periodic bar
			// updates until it is disposed.
			return new TopLevelBarChangeHolder(this);
		}

		class TopLevelBarChangeHolder : IDisposable
		{
			private CppLanguageServiceObject _Service;

			public TopLevelBarChangeHolder(CppLanguageServiceObject cppLanguageServiceObject)
			{
				this._Service = cppLanguageServiceObject;
				// Nested holders stack because this is a counter. The Interlocked exchange in
				// Dispose makes sure each holder decrements it only once, even if disposed twice.
				_Service._SuspendTopBarBrokerEvents++;
			}
			int _Disposed;
			public void Dispose()
			{
				if (Interlocked.Exchange(ref _Disposed, 1) == 0)
				{
					_Service._SuspendTopBarBrokerEvents--;
				}
			}
		}

		internal void OnSourceFileActivated(IVsTextView view, LinkedListNode<SourceFileSession> optionalBackendNode)
		{
			// Drops the cached suggestion form on each activation, so the next
			// ProvideSuggestionListForm builds a new one and reads the preferences again.
			lock (formCacheLock)
			{
				if (_CachedSuggestionListForm != null)
					_CachedSuggestionListForm.Dispose();
				_CachedSuggestionListForm = null;
			}

			if (optionalBackendNode != null)
				_UseTracker.OnSourceFileActivated(optionalBackendNode);
			_LastActiveView = view;

			// The old bar is torn down and the broker is updated while its events are suppressed.
			// The new model is then attached directly here instead of through
			// _SourceBarModelBroker_ActiveModelChanged.
			using (SuppressTopLevelBarChanges())
			{
				_TopSourceBarHolder?.Dispose();
				_TopSourceBarHolder = null;
				_ActiveTopSourceBar = null;
				if (_BarTestWindow != null)
					_BarTestWindow.Content = null;
				if (optionalBackendNode != null)
					_SourceBarModelBroker.OnActiveSourceFileChanged(optionalBackendNode.Value);
				else
					_SourceBarModelBroker.UpdateProjects(ProjectManager.GetClangProjects());
				var model = _SourceBarModelBroker.ActiveTopSourceBarModel;
				if (view != null && model != null)
				{
					var manager = ServiceWrapper.GetEditorBarManager(view);
					// If the view has no bar manager, or the test window is open, attachment is
					// deferred. The next timer tick replays the model through the change handler.
					if (manager != null && _BarTestWindow == null)
					{
						_ActiveTopSourceBar = new TopSourceBar() { DataContext = model };
						_TopSourceBarHolder = manager.AttachWpfBar(_ActiveTopSourceBar, true);
					}
					else
						_TopSourceBarAttachPending = true;
				}
			}

			if (optionalBackendNode != null)
			{
				// Only activations with a backend update the last active file, the code-jump
				// filter and the annotation refresh target.
				_LastActiveFile = optionalBackendNode.Value;
				CodeJumpsManager.SetFilter(optionalBackendNode.Value.FilePath);
				AnnotationManager.SetRefreshTarget(optionalBackendNode.Value);
			}
		}
		IVsTextView _LastActiveView;
		SourceFileSession _LastActiveFile;
		IDisposable _TopSourceBarHolder;
		TopSourceBar _ActiveTopSourceBar;
		bool _TopSourceBarAttachPending;
		int _SuspendTopBarBrokerEvents;

		private void _SourceBarModelBroker_ActiveModelChanged(TopSourceBarManager broker, ITopSourceBarModel model)
		{
			// Ignores changes while a TopLevelBarChangeHolder is active, because
			// OnSourceFileActivated handles the bar itself in that window.
			if (_SuspendTopBarBrokerEvents > 0)
				return;
			if (model == null)
			{
				_TopSourceBarHolder?.Dispose();
				_TopSourceBarHolder = null;
				_ActiveTopSourceBar = null;
				if (_BarTestWindow != null)
					_BarTestWindow.Content = null;
			}
			else
			{
				// A new bar is created only when none exists. An existing bar just receives the
				// new model as its DataContext, and an unchanged model is left alone.
				var tsb = _ActiveTopSourceBar;
				if(model != tsb?.DataContext)
				{
					if (tsb == null)
					{
						var manager = ServiceWrapper.GetEditorBarManager(_LastActiveView);
						if (_BarTestWindow != null)
							_BarTestWindow.Content = _ActiveTopSourceBar = new TopSourceBar() { DataContext = model };
						else if (manager != null)
						{
							_ActiveTopSourceBar = new TopSourceBar() { DataContext = model };
							_TopSourceBarHolder = manager.AttachWpfBar(_ActiveTopSourceBar, true);
						}
						else
							_TopSourceBarAttachPending = true;
					}
					else
						tsb.DataContext = model;
				}
			}
		}

		internal void OnSourceFileClosed(LinkedListNode<SourceFileSession> backendNode)
		{
			_UseTracker.OnSourceFileClosed(backendNode);
		}

		/// <summary>
		/// Most-recently-used list of open source sessions. Sessions pushed past the
		/// MaximumLoadedFiles limit lose their cached parse results. The list is locked, and the
		/// discards happen after the lock is released.
		/// </summary>
		class FileUseTracker
		{
			readonly CppLanguageServiceSettings _Settings;

			LinkedList<SourceFileSession> _LastSourceFilesInOrderOfActivation = new LinkedList<SourceFileSession>();

			public FileUseTracker(CppLanguageServiceSettings settings)
			{
				_Settings = settings;
			}

			public void OnSourceFileActivated(LinkedListNode<SourceFileSession> backend)
			{
				try
				{
					List<SourceFileSession> removedBackends = new List<SourceFileSession>() { Capacity = 10 };
					lock (_LastSourceFilesInOrderOfActivation)
					{
						// A node that is already in this list is moved to the front rather than
						// added twice.
						if (backend.List == _LastSourceFilesInOrderOfActivation)
							_LastSourceFilesInOrderOfActivation.Remove(backend);
						_LastSourceFilesInOrderOfActivation.AddFirst(backend);
						// At least one entry is always kept. For example, with a limit of 3 and a
						// list A, B, C, activating D gives D, A, B, C, and then C is removed and
						// its cached parse discarded.
						while(_LastSourceFilesInOrderOfActivation.Count > 1 && _LastSourceFilesInOrderOfActivation.Count > _Settings.Indexing.Other.MaximumLoadedFiles)
						{
							removedBackends.Add(_LastSourceFilesInOrderOfActivation.Last.Value);
							_LastSourceFilesInOrderOfActivation.RemoveLast();
						}
					}
					foreach (var bb in removedBackends)
						try { bb.DiscardCachedParse(); }
						catch { }
				}
				catch{ }
			}

			public void OnSourceFileClosed(LinkedListNode<SourceFileSession> backendNode)
			{
				lock (_LastSourceFilesInOrderOfActivation)
				{
					// Only removes a node that still belongs to this list, because eviction may
					// already have removed it.
					if (backendNode.List == _LastSourceFilesInOrderOfActivation)
						_LastSourceFilesInOrderOfActivation.Remove(backendNode);
				}
			}
		}

		public bool ShowIntelliSenseErrors
		{
			set
			{
				DisplayOptions settings = new DisplayOptions();
				settings.ShowLineNumbers = value;
				settings.HighlightLine = value;
				settings.WordWrap = value;
				_ServiceWrapper.SetViewOptions(settings);
			}
		}
		class ErrorImageProvider : IDiagnosticImageList
		{
			/// <summary>
			/// These indices match the order in which CreateImageList adds the images: error,
			/// warning, then note.
			/// </summary>
			public int ErrorImageIndex { get { return 0; } }
			public int WarningImageIndex { get { return 1; } }
			public int NoteImageIndex { get { return 2; } }

			public ImageList CreateImageList()
			{
				ImageList il = new ImageList();
				il.ImageSize = new System.Drawing.Size(16, 16);
				il.Images.Add(VisualGDBLanguageServices.Resources.doc_err);
				il.Images.Add(VisualGDBLanguageServices.Resources.doc_warn);
				il.Images.Add(VisualGDBLanguageServices.Resources.doc_info);
				return il;
			}
		}
		internal readonly IDiagnosticImageList ErrorImageListProvider;

		public IDiagnosticImageList ImageListProvider
		{
			get { return ErrorImageListProvider; }
		}

		public const string CppLanguageDisplayName = "C/C++ (gdb)";

		public readonly Guid ExtensionCommandGuid;

		public readonly int VSVersion;

		/// <summary>
		/// Replaces the file name with the casing found on disk. Because the directory part comes
		/// back as given, "C:\src\MAIN.cpp" would become "C:\src\main.cpp" if that is the name on
		/// disk. Null, empty, URL or failing input is returned unchanged.
		/// </summary>
		internal static string GetPathWithCorrectCasing(string fn)
		{
			if (string.IsNullOrEmpty(fn))
				return fn;
			if (ProjectJalsaVioBackend.IsUrl(fn))
				return fn;

			try
			{
				string[] files = Directory.GetFiles(Path.GetDirectoryName(fn), Path.GetFileName(fn));
				if (files.Length > 0 && StringComparer.InvariantCultureIgnoreCase.Compare(files[0], fn) == 0)
					fn = files[0];
			}
			catch { }
			return fn;
		}

		public _Interface GetService<_Service, _Interface>()
		{
			// _Service selects the service type and _Interface is the type the result is cast to.
			// It requires an attached wrapper.
			return (_Interface)_ServiceWrapper.GetService(typeof(_Service));
		}

		public void BeginInvoke(ThreadStart op)
		{
			if (_SyncContext != null)
				_SyncContext.Post(s => op(), null);
		}

		public void Invoke(ThreadStart op)
		{
			if (_SyncContext != null)
				_SyncContext.Send(s => op(), null);
		}

		string _CachedKeywords = null;
		public string GetAnnotatedKeywords()
		{
			// A successful result is cached for the lifetime of the service. A null result,
			// including one from a swallowed exception, is stored as null, so the next call
			// queries the engine again.
			if (_CachedKeywords != null)
				return _CachedKeywords;
			string rs = null;
			try
			{
				rs = CodeDBFactory.ExecuteWithRetry(f => f.GetKeywords(), FeatureState.Default2);
			}
			catch { }
			_CachedKeywords = rs;
			return rs;
		}

		public void EditGlobalSettings()
		{
			GlobalIntelliSenseSettingsWindow.Run(new IntelliSenseSettingsModel(this));
		}

		public string TryPreprocessDebuggerExpression(string expression, string fileName, int line)
		{
			return TryPreprocessDebuggerExpression(expression, fileName, line, null, true);
		}

		/// <summary>
		/// Attempts to preprocess a debugger expression in the context of the source file
		/// given by fileName.
		/// </summary>
		/// <param name="expression"></param>
		/// <param name="line">Optional line in target file for preprocessing context</param>
		/// <param name="fileName">File name to use as a preprocessing context</param>
		/// <param name="minimizeSpaces">Controls whether preprocessed expression should contain minimal number of spaces.</param>
		/// <param name="knownSourceFileBackend">Optional source file to use instead of locating one by fileName.</param>
		internal string TryPreprocessDebuggerExpression(string expression, string fileName, int line, SourceFileSession knownSourceFileBackend, bool minimizeSpaces)
		{
			try
			{
				if (fileName == null)
					return null;
				// Picks a session in order: the given one, the wrapper's default handler, a
				// handler created for fileName, then a new translation-unit handle from the
				// project that owns the path. The method returns null if none of these yields a
				// session.
				SourceFileSession sourceFile = knownSourceFileBackend;
                if (sourceFile == null)
                {
                    sourceFile = _ServiceWrapper.GetDefaultFileHandler() as SourceFileSession;
                    if (sourceFile == null)
                        sourceFile = _ServiceWrapper.CreateFileHandler(fileName) as SourceFileSession;
                    if (sourceFile == null)
                        sourceFile = (ProjectManager.GetEngineForPath(fileName, null) as ProjectJalsaVioBackend)?.CreateTuHandle(fileName, false) as SourceFileSession;
                }
                if (sourceFile == null)
                    return null;

                fileName = ProjectJalsaVioBackend.IsUrl(fileName) ? fileName : Path.GetFullPath(fileName);

				SourceText expr = new SourceText(expression);
				// The parse result is released by the using block. A missing parse or an empty
				// preprocessing result gives null, and exceptions are logged and also give null.
				using (var preprocessor = sourceFile.AcquireParseResult(false, false))
				{
					if (preprocessor == null)
						return null;
					var ex = sourceFile.CodeEngine.Preprocess(preprocessor.Handle, null, expr, SourceRange.Invalid, new ProjectJalsaVioBackend.SelectionInfo() { Text = fileName, Line = line }, true);
					if (ex == null)
						return null;
					return PreprocessedTextWriter.WriteExpression(ex, minimizeSpaces);
				}
			}
			catch (Exception ex)
			{
				LogManager.CreateContext(EngineLogger.Component.Preprocessor, null, false).LogException(ex, "while trying to preprocess a debugger expression");
				return null;
			}
		}

		public string TryGetExpressionFQN(string fileName, int line, int col, string lineContents)
		{
			try
			{
				if (fileName == null)
					return null;
				var sourceFile = _ServiceWrapper.GetDefaultFileHandler() as SourceFileSession;
                if (sourceFile == null)
                    sourceFile = _ServiceWrapper.CreateFileHandler(fileName) as SourceFileSession;
                if (sourceFile == null)
                    sourceFile = (ProjectManager.GetEngineForPath(fileName, null) as ProjectJalsaVioBackend)?.CreateTuHandle(fileName, false) as SourceFileSession;
				if (sourceFile == null)
					return null;
				// Moves col left while it points at an identifier character, stopping at column 0
				// or at the first non-identifier character.
				if (lineContents != null)
				{
					while (col < lineContents.Length && col > 0 && CharClassifier.IsIdentifierChar(lineContents[col]))
						col--;
				}
				var res = sourceFile.FindEntityReferences(new SourceCoordinates(line, col), CharClassifier.KeywordCategory.Identifier, null, true, CodeCompletionMode.Default, ExpressionMode.Default, true, SourceFileSession.ParseTrigger.Forced);
				// Only the first match is used, and its symbol's fully qualified name is returned.
				if (res != null && res.Length > 0)
					return res[0].Symbol.GetFQN();
				return null;
			}
			catch(Exception ex)
			{
				LogManager.CreateContext(EngineLogger.Component.Preprocessor, null, false).LogException(ex, "while trying to extract full expression name");
				return null;
			}
		}
		internal CppTokenizer ProvideImmediateWindowTokenizer() { return CreateTemporaryTokenizer(); }

		public bool IsDebugging
		{
			get { return _ServiceWrapper.IsDebugging; }
		}

		internal string[] GetDepenedncies(string projectName)
		{
			// Returns the referenced project paths of the first project whose FullName matches. It
			// returns null when no project matches or when the lookup throws.
			foreach (Project p in DTE.Solution.Projects)
				if (p.FullName == projectName)
				{
					try
					{
						return Host.VCProjectWrapperFactory.GetVCProject(DTE.Solution, p).ReferencedProjectFullPaths;
					}
					catch
					{
						return null;
					}
				}
			return null;
		}

		internal static void ReportException(Exception ex, bool reportToLogger)
		{
			// Cancellations are dropped without logging or a message box.
			if (ex is OperationCanceledException)
				return;
			if (reportToLogger)
				LastKnownStatusObject?.LogLineFromArbitraryThread(EngineLogger.EntryType.Exception, EngineLogger.Component.Unknown, ex.Message, DateTime.Now, null, ex);
			var msg = ex.Message;
			// For reflection-wrapped exceptions, the inner message is shown because it names the
			// real failure.
			if (ex is TargetInvocationException && (ex as TargetInvocationException).InnerException != null)
				msg = (ex as TargetInvocationException).InnerException.Message;
			System.Windows.Forms.MessageBox.Show(msg, "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		public bool SynchronizeClangFormatSettings
		{
			get
			{
				return Settings.FormattingEngine.SynchronizeVSSettings;
			}
			set
			{
				Settings.FormattingEngine.SynchronizeVSSettings = value;
				// Setters in this group save the settings immediately after changing them.
				Settings.Save();
			}
		}

		public FormattingEngineSettingsSnapshot FormattingEngineSettings
		{
			get
			{
				// Returns a new snapshot on each read, so changing the returned object has no
				// effect until it is assigned back through the setter.
				return new FormattingEngineSettingsSnapshot()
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
			LastKnownStatusObject?.LogLineFromArbitraryThread(isError ? EngineLogger.EntryType.Error : EngineLogger.EntryType.Warning,
				EngineLogger.Component.External, line, DateTime.Now, null, null);
		}

		public void PerformDelayedInitialization()
		{
			ProjectManager.AddExistingProjects();
		}

		public ICodeMapBackend CodeMapBackend
		{
			// Each read returns a new backend instance.
			get { return new CodeMapBackend(this); }
		}

		public bool SupportsSecondaryParsingThread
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

		IObservableLanguageServiceStatus ICppLanguageService.ObservableStatus => Status;

		public ReparseSettings AdaptiveReparseSettings => new ReparseSettings()
		{
			Enabled = Settings.AdaptiveReparse.Enabled,
			MinChars = Settings.AdaptiveReparse.MinDelayAfterTyping,
			MinLines = Settings.AdaptiveReparse.MinInterval,
			DelayMs = Settings.AdaptiveReparse.ParseTimeMultiplier
		};

		object ICppLanguageService.CodeAnnotationManager => CodeAnnotationManager;

		public VisualGDB.AutoTests.HeaderDiscoveryStateSnapshot HeaderDiscoveryStateSnapshot { get => _SourceBarModelBroker.HeaderDiscoveryState; }
		public IGlobalTopBarModelProvider GlobalTopBarModelProvider { get; set; }
		public int CodeJumpsRelationLimit => Settings.CodeJumps.RelationCountLimit;

		public void ReportException(Exception ex)
		{
			ReportException(ex, true);
		}

		public CFLAGSFilters GetCFLAGSFilters()
		{
			// Loads the tuning info from the binaries folder on each call and copies its
			// standard-year substitution and the lists of relevant flags into a new filter set.
			var settings = ClangEngineTuningInfo.Load(ServiceHost.GetBinariesFolder());
			var vs = new CFLAGSFilters.LanguageStandardSubstitutionRule
			{
				NewStandardYear = settings.LanguageStandardSubstitution.NewStandardYear,
				OldStandardYear = settings.LanguageStandardSubstitution.OldStandardYear
			};
			return new CFLAGSFilters(settings.RelevantCFLAGS, settings.RelevantCFLAGSWithArg, settings.RelevantCFLAGPrefixes, vs, settings);
		}

		/// <summary>
		/// These lists fill SupportedFileExtensions in the constructor, where a dot is prepended to
		/// each entry.
		/// </summary>
		public static readonly string[] SourceFileExtensions = new string[] { "cpp", "c", "cc", "cxx", "ino", "cu" };
		public static readonly string[] HeaderExtensions = new string[] { "h", "hpp", "hxx" };

		public static readonly Guid guidVcLanguageService = new Guid("{B2F072B0-ABC1-11D0-9D62-00C04FD9DFD9}");

		List<VsExpansion> _CachedExpansionList;
		IVsExpansionManager _ExpansionManager;
		/// <summary>
		/// Manual-reset event set when a UI-thread enumeration finishes. This code never resets it,
		/// so after the first load, later waits return at once.
		/// </summary>
		EventWaitHandle _CachedExpansionListLoaded = new EventWaitHandle(false, EventResetMode.ManualReset);

		internal IEnumerable<VsExpansion> GetVsExpansionList()
		{
			var rs = new List<VsExpansion>();
			if (_CachedExpansionList == null)
			{
				using (var log = LogManager.CreateContext(EngineLogger.Component.CodeCompletion, null, false))
				{
					// Off the UI thread, the enumeration is posted to the UI thread and the caller
					// waits up to 500 ms. It gets the cache if it is ready and an empty list
					// otherwise.
					if (_Thread.CurrentThread.ManagedThreadId != _UIThread.ManagedThreadId)
					{
						BeginInvoke(delegate
						{
							GetVsExpansionList();
						});
						_CachedExpansionListLoaded.WaitOne(500);     //Don't block the completion UI if VS is busy.
						return _CachedExpansionList == null ? rs : _CachedExpansionList;
					}
					using (log.BeginOperation("Retrieving snippet list"))
					{
						try
						{
							// The expansion manager is fetched once. This object then subscribes
							// to its snippet events, whose handlers clear the cache so the next
							// call enumerates again.
							if (_ExpansionManager == null)
							{
								var svc = GetService<SVsTextManager, IVsTextManager2>();
								if (svc == null)
									return rs;
								svc.GetExpansionManager(out _ExpansionManager);

								if (_ExpansionManager == null)
									return new List<VsExpansion>();

								if (_ExpansionManager is IConnectionPointContainer cpc)
								{
									var guid = typeof(IVsExpansionEvents).GUID;
									cpc.FindConnectionPoint(ref guid, out var pcp);
									if (pcp != null)
										pcp.Advise(this, out _);
								}
							}
							IVsExpansionEnumeration expEnum = null;
							_ExpansionManager.EnumerateExpansions(guidVcLanguageService, 0, null, 0, 0, 0, out expEnum);
							if (expEnum == null)
								return rs;
							uint[] pceltFetched = { 0 };
							var expansion = new VsExpansion();
							IntPtr[] rgelt = new IntPtr[1];
							// One unmanaged buffer sized for a single entry is reused for each
							// Next call and freed after the loop. Entries without a shortcut are
							// skipped, and the rest are sorted by shortcut using ordinal
							// comparison.
							rgelt[0] = Marshal.AllocCoTaskMem(Marshal.SizeOf(expansion));
							expEnum.GetCount(out var count);
							for (uint i = 0; i < count; i++)
							{
								expEnum.Next(1, rgelt, out pceltFetched[0]);
								if (pceltFetched[0] > 0)
								{
									expansion = (VsExpansion)Marshal.PtrToStructure(rgelt[0], typeof(VsExpansion));
									if (!string.IsNullOrEmpty(expansion.shortcut))
										rs.Add(expansion);
								}
							}
							Marshal.FreeCoTaskMem(rgelt[0]);
							rs.Sort((a, b) => StringComparer.Ordinal.Compare(a.shortcut, b.shortcut));
							_CachedExpansionList = rs;
						}
						catch (Exception ex)
						{
							log.LogException(ex, "while trying to enumerate C++ code snippets");
							return rs;
						}
						finally
						{
							// Set in finally so that waiting threads are released on success,
							// failure or early return.
							_CachedExpansionListLoaded.Set();
						}
					}
				}
			}
			if (_CachedExpansionList == null)
				return new List<VsExpansion>();
			return _CachedExpansionList;
		}

		public int OnAfterSnippetsKeyBindingChange(uint dwCmdGuid, uint dwCmdId, int fBound)
		{
			// Both snippet notifications clear the cache, so the next GetVsExpansionList call
			// enumerates again on the UI thread.
			_CachedExpansionList = null;
			return VSConstants.S_OK;
		}

		public int OnAfterSnippetsUpdate()
		{
			_CachedExpansionList = null;
			return VSConstants.S_OK;
		}

		internal string BuildSnippetDescription(VsExpansion exp)
		{
			// The description is the title and description on separate lines. A hint line about
			// pressing TAB twice is added when snippets need the extra key press.
			if (Settings.CodeCompletion.RequireExtraTabForSnippets)
				return string.Format("{0}\r\n{1}\r\nPress TAB twice to insert snippet", exp.title, exp.description);
			else
				return string.Format("{0}\r\n{1}\r\n", exp.title, exp.description);
		}

		public bool SuspendCodeJumpsAnnotations
		{
			get => Settings.CodeJumps.SuspendAnnotations;
			set
			{
				Settings.CodeJumps.SuspendAnnotations = value;
				Settings.Save();
			}
		}

		public string CodeDBSubfolderName => Settings.Indexing.Other.CodeDBFolderName;

		public IFontsAndColorsReader FontsAndColors => _ServiceWrapper.FontsAndColors;

		public string LastKnownActiveDocument => (_ServiceWrapper.GetDefaultFileHandler() as SourceFileSession)?.FilePath;

		public bool HasActiveSymbolBrowser => _CodeExplorerController?.IsGlobalsViewActive ?? false;
		
		bool _SmartTagWarningShown;
		internal void ShowSmartTagWarningIfNotAlreadyShown()
		{
			if (!_SmartTagWarningShown)
			{
				// The flag is set before the call, so the warning appears at most once per service
				// even if showing it throws.
				_SmartTagWarningShown = true;
				Host.ShowMEFWarning();
			}
		}

		public void SetCurrentlyDebuggedProject(string projectName)
		{
            ProjectManager.SetRequestedProject(projectName);
		}

		internal void OnGlobalEntitySearchStarting(ProjectJalsaVioBackend projectBackend, SearchFlags flags)
		{
			ProjectManager.OnMultiFileSearchStarting(projectBackend.ProjectPath, flags);
			// The code explorer is notified only while a controller exists, which is while
			// projects are loaded.
			_CodeExplorerController?.AddGlobalSymbol(projectBackend.ProjectPath, flags);
		}

		internal HeaderDiscovery.HeaderDiscoveryState GetHeaderDiscoveryStatus()
		{
			// With CachedOnly, a null result or a missing holder produces an empty state instead
			// of an exception.
			var sd = CodeDBFactory?.ExecuteWithRetry(c => c.QueryHeaderDiscoveryState(), FeatureState.CachedOnly);
			
			if (sd == null)
				return new HeaderDiscovery.HeaderDiscoveryState();
			return CodeDatabase.ReadHeaderDiscoveryState(sd);
		}

		ICompilerFlagsSession ICompilerFlagsSessionFactory.CreateSession(string codeDatabaseDirectory, string projectFullPath, SourceFileCollection allSourceFiles, JalsaVioProfile profile, RemoteFileIndex fsAccessor, IClangJalsaVioCompatibleProject advancedProject)
		{
			return new ProjectJalsaVioBackend(this, projectFullPath, codeDatabaseDirectory, allSourceFiles, profile, fsAccessor, advancedProject);
		}

		public void ReparseActiveSourceFileAfterBuild()
		{
			_LastActiveFile?.CodeEngine?.ClearCache();
			_ServiceWrapper.RefreshState();
		}

		public object GetDefaultCodeAnalyzerSettingsForProject(string projectPath)
		{
			var proj = ProjectManager.GetEngine(projectPath, true);
			// Projects that are not attached to this engine get an exception with a message that
			// the user can read.
			if (proj == null)
				throw new Exception(projectPath + " is not using Clang-based IntelliSense. Please enable the Clang IntelliSense in order to use static code analysis.");
			List<string> flags = (proj.IncludePaths ?? new string[0]).ToList();
			// Removes each "-Xanalyzer" together with the argument after it. The index steps back
			// one so the item that moved into slot i is checked again. For example, "-I",
			// "-Xanalyzer", "x", "-D" becomes "-I", "-D".
			for(int i = 0; i < flags.Count; i++)
				if (flags[i] == "-Xanalyzer")
				{
					flags.RemoveRange(i, 2);
					i--;
				}

			var res = CodeDBFactory.ExecuteWithRetry((CodeDatabase db) =>
			{
				return db.GetDefaultCodeAnalyzerSettings(flags.ToArray());
			}, FeatureState.Default2);
			return res;
		}


		public void RecheckProjectsForOpenFiles(bool repairNullBackends = true)
		{
			_ServiceWrapper.SetActiveState(repairNullBackends);
		}

		public bool ReplaceBackendForRenamedFile(string oldPath, string newPath)
		{
			return _ServiceWrapper.ArePathsEqual(oldPath, newPath);
		}

		public KeyValuePair<string, string>[] GetBuiltinFormattingStyles()
		{
			return CodeDBFactory.ExecuteWithRetry(f => f.ListBuiltinClangFormatStyles(), FeatureState.Default2);
		}

		public VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.IGlobalSymbolLookup CreateGlobalSymbolLookup(VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.IGlobalSymbolPersistenceManager persistenceManager, bool hierarchicalView)
		{
			var gsl = new GlobalSymbolLookup(this, persistenceManager);
			gsl.HierarchicalView = hierarchicalView;
			return gsl;
		}

		public bool IsMainClangFormatSettingsFile(string path)
		{
			// URLs never match. A path that cannot be resolved to a full path is treated as no
			// match.
			if (ProjectJalsaVioBackend.IsUrl(path))
				return false;
			try
			{
				return DirectoryMatcher.PathsEqual(Path.GetFullPath(path), Path.GetFullPath(Host.ClangFormatSettingsSynchronizer.SettingsFile));
			}
			catch
			{
				return false;
			}
		}

		public void DisplayFlags(string[] flags)
		{
			CFLAGSInspectionWindow wnd = new CFLAGSInspectionWindow(flags);
			ServiceHost.SettingsManager.GetInstance().ShowWindowOnTop(wnd);
		}

		public void DoNotShowCodeExplorerAtStartup()
		{
			Host.ShowCodeExplorerAutomatically = false;
		}

		public interface IClangFormatSettingsSynchronizer
		{
			string SettingsFile { get; }
			void SynchronizeSettings(ViewPreferences prefs, CppLanguageServiceSettings settings);
		}

		/// <summary>
		/// Services that the host supplies to this object. The constructor reads DTE,
		/// AdvancedControlHost and ArgExtractor. The other members are read later, for example by
		/// SynchronizeSettingsWithVSSettings, GetDepenedncies and
		/// ShowSmartTagWarningIfNotAlreadyShown.
		/// </summary>
		public interface ICppLanguageServiceHost
		{
			DTE DTE { get; }
			IVcProjectResolver VCProjectWrapperFactory { get; }
			IProjectArgumentExtractor ArgExtractor { get; }
			IProperty<bool> EnabledByDefault { get; }
			IClangFormatSettingsSynchronizer ClangFormatSettingsSynchronizer { get; }
			IAdvancedControlHost AdvancedControlHost { get; }
			IProjectEvents ProjectLoadMonitor { get; }
			void ShowMEFWarning();
			ISymbolCacheFile CreateSymbolCacheFile(string fullPath);
			bool ShowCodeExplorerAutomatically { get; set; }
		}

		/// <summary>
		/// Settable value that raises ValueChanged with the new value.
		/// </summary>
		public interface IProperty<_Type>
		{
			_Type Value { get; set; }
			event Action<_Type> ValueChanged;
		}
	}
}
