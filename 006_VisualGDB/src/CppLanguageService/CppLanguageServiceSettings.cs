/*
 * Holds the C++ language service configuration as public fields, with nested structs grouped by
 * options page and PropertyDisplay attributes giving labels and descriptions. Each field
 * initializer is a default value, so a freshly constructed instance is the default configuration.
 * AttachToVsProperties creates a FormattingRegistrySettings for a registry key path and this
 * instance. After that, SynchronizeWithVsSettings refreshes this object from it and
 * ShouldSkipReflectingField asks it about individual fields. Save writes named values under a
 * current-user registry key through RegistrySettingsBinder. Calls made before AttachToVsProperties
 * do nothing or return false.
 */
using System;
using System.Collections.Generic;

namespace CppLanguageService;

/// <summary>
/// Implements IReflectableSettings, so the fields below are what get reflected. Every settings
/// group is a struct held by value in a public field, so reading a group into a local variable and
/// changing it leaves this object unchanged until the copy is assigned back.
/// </summary>
public class CppLanguageServiceSettings : GalleRio.Settings.IReflectableSettings
{	
	/// <summary>
	/// Stays null until AttachToVsProperties runs, and both methods that read it check for null
	/// first; nothing else in this class clears it.
	/// </summary>
	FormattingRegistrySettings _Synchronizer = null;

	/// <summary>
	/// Each call builds a new synchronizer and drops the previous one. newFormat is forwarded
	/// unchanged, and the synchronizer is given this instance, the same object it later refreshes.
	/// </summary>
	public void AttachToVsProperties(string regKeyPath, bool newFormat) => _Synchronizer = new FormattingRegistrySettings(regKeyPath, this, newFormat);

	/// <summary>
	/// The null-conditional call makes this a no-op when AttachToVsProperties was never called.
	/// </summary>
	public void SynchronizeWithVsSettings() => _Synchronizer?.Refresh(this);
	/// <summary>
	/// Without a synchronizer every field answers false, so nothing is skipped. Once attached, the
	/// answer for each field is whatever IsLoaded reports for it.
	/// </summary>
	public bool ShouldSkipReflectingField(System.Reflection.FieldInfo fld) => _Synchronizer != null ? _Synchronizer.IsLoaded(fld) : false;

	/// <summary>
	/// Persists to a fixed subkey under HKEY_CURRENT_USER. CreateSubKey opens the key if it exists
	/// and creates it otherwise.
	/// </summary>
	public void Save()
	{
		// The empty catch swallows every exception from opening the key or writing values, so a
		// failed save never reaches the caller and gives no sign it failed.
		try
		{
			// The assembly containing StatementFormattingSettings is passed to the binder along
			// with this object; the final argument is null.
			RegistrySettingsBinder.SaveNamedValues(this, Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings\CppEngine"), typeof(CppEngine.Statements.StatementFormattingSettings).Assembly, null);
		}
		catch { }
	}

	/// <summary>
	/// Returns a new instance rather than shared state, so the defaults are exactly the field
	/// initializers in this class. A field an initializer leaves out takes the C# default: false,
	/// 0, null, or the enum member whose value is zero.
	/// </summary>
	public object GetDefaultSettings() { return new CppLanguageServiceSettings(); }

	/// <summary>
	/// MaxHintLineLength and the three comment and declaration line limits all start at -1, while
	/// TooltipLineLimit is 20. PreprocessorMacroTipMode is not set, so it starts at
	/// MacroDefinition, the first member. ExtraSuggestedCPPKeywords holds five keywords separated
	/// by ';'.
	/// </summary>
	public CodeCompletionSettings CodeCompletion = new()
	{
        EnableDeclarationTips = true,
		ShowInheritedMembersBelow = true,
		MaxHintLineLength = -1,
		MaxPrecedingCommentLines =-1,
		MaxFollowingCommentLines = -1,
		MaxDeclarationLines = -1,
		EnableUnderscoreFiltering = true,
		SuggestionListGUI = SuggestionListGUIType.Advanced,
		InsertBracketsAfterFunctionCalls = true,
		InsertSpacesAfterFunctionCalls = false,
		ShowTypeMatchingIcons = true,
		AutoInsertTemplateBrackets = true,
		EnableCodeSnippets = true,
		ExtraSuggestedCPPKeywords = "static_cast;const_cast;reinterpret_cast;decltype;static_assert",
		RequireExtraTabForSnippets = false,
		ExcludedExtensionsForIncludeFileCompletion = "c;cpp;cxx;cc",
		TooltipLineLimit = 20,
		ParseStructuredCommentsInTooltips = true,
		ShowFunctionDeclarationInTooltips = true,
		SuggestNamesWhileTyping = true,
		SuggestionTooltipDelay = 250,
        TreatCFunctionsAsMethods = true,
		Preferences = new CodeCompletionPreferences()
		{
			FilterByName = true,
			PrioritizeNonInherited = true,
			PrioritizeTypeMatch = true,
			HideInaccessibleEntries = true,
		},
	};
	
	#region codeCompletionSettings

	/// <summary>
	/// CategoryName and PageName are compile-time constants, and several other settings structs
	/// declare the same pair; here they name the "Advanced" category and the "Code Completion"
	/// page.
	/// </summary>
	public struct CodeCompletionSettings
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Code Completion";

		[PropertyDisplay("Enable tooltips for IntelliSense suggestions", "If enabled, the comments around the declaration will be shown as tooltips for IntelliSense suggestions.")]
		public bool EnableDeclarationTips;

		[PropertyDisplay(null, "Specifies whether non-inherited members should be shown on top of the suggestion lists.")]
		public bool ShowInheritedMembersBelow;
		/// <summary>
		/// Has no PropertyDisplay attribute, unlike its neighbours. Its default of -1 comes only
		/// from the initializer above.
		/// </summary>
		public int MaxHintLineLength;

		[PropertyDisplay(null, "Specifies the maximum amount of comment lines before the declaration that will be shown in the data tip.")]
		public int MaxPrecedingCommentLines;

		[PropertyDisplay(null, "Specifies the maximum amount of comment lines after the declaration that will be shown in the data tip.")]
		public int MaxFollowingCommentLines;

		public int MaxDeclarationLines;
		public int TooltipLineLimit;
		public bool ParseStructuredCommentsInTooltips;
		public bool ShowFunctionDeclarationInTooltips;

		[PropertyDisplay("Auto-filter names starting with '_'", null)]
		public bool EnableUnderscoreFiltering;

		[PropertyDisplay("Smart Suggestion List GUI", "Specifies whether to replace Visual Studio suggestion list GUI with advanced lists supporting dynamic filtering.")]
		public SuggestionListGUIType SuggestionListGUI;

		[PropertyDisplay("Insert '(' after function calls", null)]
		public bool InsertBracketsAfterFunctionCalls;

		[PropertyDisplay("Insert spaces after function calls", null)]
		public bool InsertSpacesAfterFunctionCalls;
		public bool ShowTypeMatchingIcons;

		[PropertyDisplay(null, "If enabled, suggestion lists will be shown each time an identifier is typed in.")]
		public bool SuggestNamesWhileTyping;
		/// <summary>
		/// Nested struct stored by value inside CodeCompletionSettings. To change one preference,
		/// copy both structs out, edit the copy and assign it back to CodeCompletion.
		/// </summary>
		public CodeCompletionPreferences Preferences;

		[PropertyDisplay("Insert '<' after template names", null)]
		public bool AutoInsertTemplateBrackets;
		public bool EnableCodeSnippets;

		[PropertyDisplay("Insert snippets after an extra 'TAB'", "If enabled, C++ Code Snippets will be inserted selecting the snippet and pressing TAB twice.")]
		public bool RequireExtraTabForSnippets;

		[PropertyDisplay("Excluded Extensions for #include", "Specifies the file extensions that are ignored when completing the #include directives.")]
		public string ExcludedExtensionsForIncludeFileCompletion;

		[PropertyDisplay("Tooltips for Preprocessor Macros", null)]
		public PreprocessorMacroTipMode PreprocessorMacroTipMode;

		[PropertyDisplay("Additional suggested C++ keywords", null)]
		public string ExtraSuggestedCPPKeywords;

		[PropertyDisplay("Suggestion Tooltip Delay", "Specifies the delay before showing the tooltip with suggestion details. Decreasing this would slow down code suggestion display, as the hint will be updated too often")]
		public int SuggestionTooltipDelay;

		[PropertyDisplay("Treat C functions as methods", null)]
		public bool TreatCFunctionsAsMethods;
	}

	/// <summary>
	/// Plain flag set with no page constants or display attributes; all four flags start as true in
	/// the CodeCompletion initializer.
	/// </summary>
	public struct CodeCompletionPreferences
	{
		public bool PrioritizeNonInherited;
		public bool PrioritizeTypeMatch;
		public bool HideInaccessibleEntries;
		public bool FilterByName;
	}

	#endregion
	
	/// <summary>
	/// Clipboard history is on, with ClipboardHistorySize 100 and MaxClipboardHistoryLines 10.
	/// Commenting starts at StartOfLine.
	/// </summary>
	public TypingAssistSettings TypingAssist = new()
	{
        InsertMatchingBrackets = true,
		InsertBracesAroundSelection = true,
		TrackClipboardHistory = true,
		ClipboardHistorySize = 100,
		MaxClipboardHistoryLines = 10,
		CommentingStyle = CommentingStyle.StartOfLine,
		MoveSemicolonOutsideBrackets = true,
		InsertBracesAroundIndentedStatements = true,
	};	
	#region typingAssistSettings

	/// <summary>
	/// Only three of its eight fields carry PropertyDisplay; the rest, such as
	/// ClipboardHistorySize, get their defaults solely from the initializer.
	/// </summary>
	public struct TypingAssistSettings
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Typing Assist";

		[PropertyDisplay("Auto-match brackets", "Specifies whether to insert a closing bracket when an opening bracket is typed.")]
		public bool InsertMatchingBrackets;

		[PropertyDisplay(null, "If enabled, typing '(', '[' or '{' when a block of text is selected will enclose this text in brackets.")]
		public bool InsertBracesAroundSelection;
		/// <summary>
		/// Enabled by default; ClipboardHistorySize and MaxClipboardHistoryLines below are the size
		/// limits that go with it.
		/// </summary>
		public bool TrackClipboardHistory;
		public bool MoveSemicolonOutsideBrackets;
		public int ClipboardHistorySize;

		[PropertyDisplay("Max. Clipboard History Lines", null)]
		public int MaxClipboardHistoryLines;
		public CommentingStyle CommentingStyle;

		[PropertyDisplay("Insert Braces Around Indented Statements", "If enabled, typing '{' before of an indented statement will surround the statement with '{}'.")]
		public bool InsertBracesAroundIndentedStatements;
	}

	#endregion
	
	/// <summary>
	/// ShowAllRelevantLoopStatements is left out, so it starts as false; every other flag here is
	/// set to true.
	/// </summary>
	public BracketHighlightSettings BracketHighlight = new()
	{
		HighlightLoops = true,
		HighlightConditionals = true,
		HighlightPreprocessorDirectives = true,
		HighlightSwitches = true,
		MaxUpwardScanDistance = 1000,
		HighlightSameVariableReferences = true,
		OutlineCurlyBrackets = true,
		ReferenceHighlightDelay = 2000,
	};
	#region bracketHighlightSettings

	/// <summary>
	/// CategoryName "Advanced" and PageName "Bracket Highlighting" mark where this struct belongs.
	/// </summary>
	public struct BracketHighlightSettings
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Bracket Highlighting";

		[PropertyDisplay("Highlight matching 'break'/'continue'", null)]
		public bool HighlightLoops;

		[PropertyDisplay("Highlight matching 'if'/'else'", null)]
		public bool HighlightConditionals;

		[PropertyDisplay("Highlight matching preprocessor directives", null)]
		public bool HighlightPreprocessorDirectives;

		[PropertyDisplay("Highlight matching 'switch'/'case'", null)]
		public bool HighlightSwitches;
		/// <summary>
		/// Upward scan limit, set to 1000 in the default initializer; it has no display attribute.
		/// </summary>
		public int MaxUpwardScanDistance;
		public bool ShowAllRelevantLoopStatements;
		public bool HighlightSameVariableReferences;

		[PropertyDisplay(null, "Specifies whether matching '{' and '}' as collapsible blocks.")]
		public bool OutlineCurlyBrackets;

		/// <summary>
		/// The description states reference highlighting waits while the code has been modified
		/// within this interval. The default is 2000.
		/// </summary>
		[PropertyDisplay(null, "Reference highlighting won't be performed if the source code has been modified recently (within the interval specified here).")]
		public int ReferenceHighlightDelay;
	}


	#endregion
	
	/// <summary>
	/// Three of the four groups use literal defaults. GlobalCache takes its size and thread values
	/// from IndexingDefaults and sets the index flags directly: IndexLocalVariables and
	/// RecordUnverifiedCalls are false, the rest true.
	/// </summary>
	public IndexingSettings Indexing = new()
	{
		PrecompiledHeaders = new()
		{
            //Allow auto-precompilation of up to 3 sequential headers
            MaxPrecompiledHeadersPerFile = 3
            , PrecompiledHeaderRefThreshold = 10
            , PreambleThresholdInSeconds = 24 * 60 * 60
		},
		Search = new()
		{
            GoToDefinitionTimeout = 500,
			FindDefinitionScope = ProjectSearchMode.EntireSolution,
			FindReferencesScope = ProjectSearchMode.EntireSolution,
			CodeJumpScope = ProjectSearchMode.EntireSolution,
			SearchForDefinitionInMatchingFilesFirst = true,
		},
		GlobalCache = new()
		{
            MinValidFileFractionPerChunk = IndexingDefaults.MinValidFileFractionPerChunk
            , MinCoverageForFirstChunk = IndexingDefaults.MinCoverageForFirstChunk
            , MinFilesInLinkedChunk = IndexingDefaults.MinFilesInLinkedChunk
            , DefinitionLinkerMemorySoftLimitMB = IndexingDefaults.DefinitionLinkerMemorySoftLimitMB
            , EnableMultithreadedParsing = IndexingDefaults.EnableMultithreadedParsing
            , MaxParseThreads = IndexingDefaults.MaxParseThreads
            , MultiThreadParserMemoryLimit = IndexingDefaults.MultiThreadParserMemoryLimit
            , IndexSymbolDefinitions = true
			, IndexSymbolReferences = true
			, IndexMacroReferences = true
			, IndexInheritanceTree = true
			, IndexCallTree = true
			, IndexOverrideTree = true
			, IndexDataUses = true
			, IndexFunctionPointerAssignments = true
			, IndexTypeInstances = true
			, IndexIndirectTypeInstances = true
			, IndexLocalVariables = false
			, IndexTypeLifecycle = true
			, RecordUnverifiedCalls = false
		},
		Other = new()
		{
            CodeDBFolderName = @"CodeDB"
			, EnableHeaderFileOptimization = true
			, MaximumLoadedFiles = 10,
		}
	};
	#region indexingSettings

	/// <summary>
	/// Unlike the other groups, this struct holds four nested structs rather than flat fields, each
	/// exposed through a field with its own PropertyDisplay caption.
	/// </summary>
	public struct IndexingSettings
	{
		public const string CategoryName = "";
		public const string PageName = "Indexing";

		/// <summary>
		/// The nested structs declare no CategoryName or PageName; only the enclosing
		/// IndexingSettings has them.
		/// </summary>
		public struct PrecompiledHeaderSettings
		{
			[PropertyDisplay("Max. precompiled headers per file", "Specifies the amount of sequential headers that can be auto-converted to PCHs.")]
			public int MaxPrecompiledHeadersPerFile;

			[PropertyDisplay("Min. references for auto-precompilation", "Specifies the amount source files that should reference a header in order to select it for automatic precompilation.")]
			public int PrecompiledHeaderRefThreshold;

			[PropertyDisplay("Preamble creation threshold (sec.)", "All headers of recently modified files (within the amount of seconds specified here) will be cached to improve performance.")]
			public int PreambleThresholdInSeconds;
		}

		public struct SearchSettings
		{
			[PropertyDisplay("Go-to-definition timeout", "If a go-to-definition operation is not complete within the timeout specified here (msec), it will be performed in background.")]
			public int GoToDefinitionTimeout;

			public ProjectSearchMode FindDefinitionScope;
			public ProjectSearchMode FindReferencesScope;
			public ProjectSearchMode CodeJumpScope;

			/// <summary>
			/// Not set in the default initializer, so it starts as false.
			/// </summary>
			[PropertyDisplay("Restrict tree browser to file scope", "Allows restricting tree browser (e.g. class inheritance) to entities defined within the current translation unit.")]
			public bool TreeBrowserLocalOnlyMode;

			[PropertyDisplay("Smart go-to-definition", "If enabled, will first search for definitions in source files with matching names.")]
			public bool SearchForDefinitionInMatchingFilesFirst;
		}

		[PropertyDisplay("Automatic Header Precompilation", null)]
		public PrecompiledHeaderSettings PrecompiledHeaders;

		[PropertyDisplay("Search Settings", null)]
		public SearchSettings Search;

		public struct GlobalCacheSettings
		{
			/// <summary>
			/// The label marks this value as a percentage, as does MinCoverageForFirstChunk below.
			/// </summary>
			[PropertyDisplay("Chunk rebuilding threshold (%)", "Specifies the amount of outdated files in a global cache chunk that will trigger invalidating and rebuilding the entire chunk.")]
			public int MinValidFileFractionPerChunk;

			[PropertyDisplay("Min. coverage for first chunk (%)", "Specifies the amount of outdated or missing files in the first cache chunk that will trigger invalidating and rebuilding the entire chunk.")]
			public int MinCoverageForFirstChunk;

			[PropertyDisplay("Chunk creation threshold (files)", "Specifies the minimum amount of source files not covered by cache chunks that results in creation of a new chunk.")]
			public int MinFilesInLinkedChunk;

			[PropertyDisplay("Recommended RAM usage (MB)", "Specifies the amount of RAM that will be used during building of cache chunks. Larger values will increase the cache search performance.")]
			public int DefinitionLinkerMemorySoftLimitMB;

			[PropertyDisplay("Enable multi-threaded cache updating", "If enabled, the cache will be updated using all available CPU cores.")]
			public bool EnableMultithreadedParsing;

			[PropertyDisplay("Maximum parse threads", "Limits the maximum amount of source cache updating threads. Use this if the engine frequently runs out of memory.")]
			public int MaxParseThreads;

			[PropertyDisplay("Multi-thread parse memory limit", "Limits the maximum amount of memory used during multi-thread parsing (32-bit engine only).")]
			public int MultiThreadParserMemoryLimit;

			/// <summary>
			/// These index flags carry no display attributes; their defaults come only from the
			/// GlobalCache initializer.
			/// </summary>
			public bool IndexSymbolDefinitions;
			public bool IndexSymbolReferences;
			public bool IndexMacroReferences;
			public bool IndexInheritanceTree;
			public bool IndexCallTree;
			public bool IndexOverrideTree;
			public bool IndexDataUses;
			public bool IndexFunctionPointerAssignments;
			public bool IndexTypeInstances;
			public bool IndexIndirectTypeInstances;
			public bool IndexTypeLifecycle;
			public bool IndexLocalVariables;

			public bool RecordUnverifiedCalls;
		}

		[PropertyDisplay("Global Cache Settings", null)]
		public GlobalCacheSettings GlobalCache;

		/// <summary>
		/// This nested OtherSettings is a separate type from the class-level OtherSettings further
		/// down. Inside IndexingSettings the name resolves to this one.
		/// </summary>
		public struct OtherSettings
		{
			[PropertyDisplay("Code Database folder name", "Specifies the folder name inside the project folder that will store various cached data related to code completion and navigation.")]
			public string CodeDBFolderName;

			[PropertyDisplay("Prioritize preprocessor macros", "If enabled, go-to-definition on a preprocessor macro will show the macro definition and ignore any entities referenced by the macro.")]
			public bool PreprocessorMacrosHideExpandedSymbols;
			public bool EnableHeaderFileOptimization;

			[PropertyDisplay("Max. simultaneously loaded files", "Specifies the maximum amount of the files that can have navigation information loaded at the same time. Reduce this to reduce memory usage.")]
			public int MaximumLoadedFiles;
		}

		[PropertyDisplay("Other Settings", null)]
		public OtherSettings Other;
	}

	#endregion
	
	/// <summary>
	/// ResolveTemplateTypes is off, typedefs are qualified, and comment verbosity is Extended, the
	/// third of four levels.
	/// </summary>
	public ArgumentHintSettings ArgumentHints = new()
	{
		ResolveTemplateTypes = false,
		QualifyTypedefs = true,
		CommentVerbosityLevel = CommentVerbosityLevel.Extended,
	};
	#region argumentHintSettings

	/// <summary>
	/// None of its fields carry PropertyDisplay attributes.
	/// </summary>
	public struct ArgumentHintSettings
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Argument Hints";

		public bool ResolveTemplateTypes;
		public bool QualifyTypedefs;
		public CommentVerbosityLevel CommentVerbosityLevel;
	}


	#endregion

	/// <summary>
	/// Default standards are "gnu11" for C and "gnu++1y" for C++. ForceCStandard and
	/// ForceCPPStandard are not set, so they start as false.
	/// </summary>
	public ErrorReportingSettings ErrorReporting = new()
	{
		MaxErrorCount = 100,
		IgnoredWarningGroups = "",
		DefaultCStandard = "gnu11",
		DefaultCXXStandard = "gnu++1y",
		WarnAboutDetachedSources = true,
	};
	#region errorReportingSettings

	/// <summary>
	/// The two default-standard strings are the -std= values the descriptions refer to. The Force
	/// flags, when true, make those values win over -std= found in Makefiles.
	/// </summary>
	public struct ErrorReportingSettings
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Error Reporting";

		[PropertyDisplay("Max. error count", null)]
		public int MaxErrorCount;

		[PropertyDisplay(null, "Specifies ignored Clang warning groups (e.g. variadic-macros) separated by ';'")]
		public string IgnoredWarningGroups;

		[PropertyDisplay("Default C standard", "Specifies the -std= argument value for C files")]
		public string DefaultCStandard;

		[PropertyDisplay("Default C++ standard", "Specifies the -std= argument value for C++ files")]
		public string DefaultCXXStandard;

		[PropertyDisplay("Force C standard", "Ignore any -std= arguments found in Makefile and always use the value specified here")]
		public bool ForceCStandard;

		[PropertyDisplay("Force C++ standard", "Ignore any -std= arguments found in Makefile and always use the value specified here")]
		public bool ForceCPPStandard;

		[PropertyDisplay("Warn about Detached Files", "Allows showing a warning if the currently edited file is not a part of any project")]
		public bool WarnAboutDetachedSources;
	}


	#endregion

	/// <summary>
	/// TypePolicy and ArgMode are not set, so they start at their first members, Shortest and
	/// ByReference. CommitWithEnter starts as false.
	/// </summary>
	public RefactoringSettings Refactoring = new()
	{
		OneLinePerArgument = true,
		FieldPrefix = "m_",
		FieldCase = IdentifierCase.Unchanged,
		StripPrefixes = false,
	};
	#region refactoringsSettings

	/// <summary>
	/// Unlike most settings structs here, this one declares no CategoryName or PageName constants.
	/// </summary>
	public struct RefactoringSettings
	{
		public bool OneLinePerArgument;
		public TypeSelectionPolicy TypePolicy;

		[PropertyDisplay("Non-trivial argument mode", null)]
		public ArgumentMode ArgMode;

		[PropertyDisplay("Field name prefix", null)]
		public string FieldPrefix;
		public bool StripPrefixes;

		[PropertyDisplay("Field name case", null)]
		public IdentifierCase FieldCase;
		public bool CommitWithEnter;
	}




	#endregion

	/// <summary>
	/// IgnoredClangFormatStatements is not set, so it starts as null rather than an empty list.
	/// </summary>
	public FormattingEngineSettings FormattingEngine = new()
	{
		CheckForClangFormatFiles = true,
        DefaultFormattingEngine = GalleRio.CppEngine.CppCodeFormattingEngine.DravidorFormat,
		SynchronizeVSSettings = true,
	};
	/// <summary>
	/// DefaultFormattingEngine's type comes from GalleRio.CppEngine. The "Dravidor" engine is
	/// chosen by default, and clang-format files are checked.
	/// </summary>
	public struct FormattingEngineSettings
	{
		public const string CategoryName = "";
		public const string PageName = "Formatting Engine";

		public GalleRio.CppEngine.CppCodeFormattingEngine DefaultFormattingEngine;
		public bool CheckForClangFormatFiles;

		[PropertyDisplay("Automatically configure clang-format from VS settings", "If this option is enabled, the default .clang-format file will be automatically updated based on common Visual Studio formatting settings")]
		public bool SynchronizeVSSettings;

		/// <summary>
		/// The description gives this as a semicolon-separated list, the same format as the keyword
		/// strings elsewhere in this class.
		/// </summary>
		[PropertyDisplay("Ignored clang-format statements", "Specifies a semicolon-separated list of clang-format statements that will be filtered out when loading format files")]
		public string IgnoredClangFormatStatements;
	}

	/// <summary>
	/// Starts from StatementFormattingSettings.Default. Save passes the assembly that defines this
	/// type to the registry binder.
	/// </summary>
	public CppEngine.Statements.StatementFormattingSettings Formatting = CppEngine.Statements.StatementFormattingSettings.Default;

	/// <summary>
	/// ShowNavigationBarItemsAsDeclared is not set, so it starts as false.
	/// </summary>
	public NavigationBarSettings NavigationBar = new()
	{
		ShowTemplateArguments = true,
		ShowFunctionArguments = true,
	};

	#region navigationSettings

	public struct NavigationBarSettings
	{
		public const string CategoryName = "";
		public const string PageName = "Navigation Bar";

		[PropertyDisplay("Show Template Arguments", null)]
		public bool ShowTemplateArguments;

		[PropertyDisplay("Show Function Arguments", null)]
		public bool ShowFunctionArguments;

		[PropertyDisplay("Show Navigation Bar Items as Declared", null)]
		public bool ShowNavigationBarItemsAsDeclared;
	}

	#endregion
	
	/// <summary>
	/// EngineBitness and MultipleMatchMode are not set, so they start at Auto and
	/// PreferClangIntelliSense. RemoteDirectoryRefreshPeriod starts at 30000.
	/// </summary>
	public OtherSettings Other = new()
	{
		MaxChangeDrivenTags = 3,
		ShowSmartNavigationBar = true,
		EnableHeaderDiscovery = true,
		SuggestUploadingCrashDumps = true,
		RemoteDirectoryRefreshPeriod = 30000,
		CollapseToDefinitionsAffectsComments = true,
		AdjustFunctionOutlining = true,
		ShowUnsupportedEncodingHints = true,
		ShowRefactorScriptTags = true,
		ShowEvaluatedConstantValues = true,
	};
	#region otherSettings

	/// <summary>
	/// This class-level OtherSettings differs from IndexingSettings.OtherSettings. Code outside
	/// IndexingSettings that names OtherSettings gets this one.
	/// </summary>
	public struct OtherSettings
	{
		public const string CategoryName = "";
		public const string PageName = "Other";

		[PropertyDisplay("Max. change-driven tags", "Specifies the maximum amount of change-driven tags active at once (e.g. renaming)")]
		public int MaxChangeDrivenTags;
		public bool ShowSmartNavigationBar;
		/// <summary>
		/// Not set in the default initializer; it starts as false, while ShowSmartNavigationBar
		/// above starts as true.
		/// </summary>
		public bool HideAllNavigationBars;

		[PropertyDisplay("Automatically search for missing headers", "Allows searching source directories & project directories for missing headers")]
		public bool EnableHeaderDiscovery;

		[PropertyDisplay("Enable crash analysis", "When Clang IntelliSense crashes, show a window with crash details and an option to submit the dump")]
		public bool SuggestUploadingCrashDumps;

		[PropertyDisplay("Diagnose TU Lookup", "Show verbose diagnostic messages about locating translation units for headers")]
		public bool DiagnoseTULookup;

		[PropertyDisplay("Disable Outlining", null)]
		public bool DisableOutlining;

		[PropertyDisplay("Disable Quick Info", null)]
		public bool DisableQuickInfo;

		/// <summary>
		/// The default is Auto, the zero member of EngineBitness, because the initializer does not
		/// set it.
		/// </summary>
		[PropertyDisplay("Use 64-bit or 32-bit Clang Engine", null)]
		public EngineBitness EngineBitness;

		[PropertyDisplay("Remote Directory Refresh Period", null)]
		public int RemoteDirectoryRefreshPeriod;

		[PropertyDisplay("Collapse-to-definition Affects Comments", null)]
		public bool CollapseToDefinitionsAffectsComments;

		[PropertyDisplay("More Precise Function Outlining", "Outline functions based on the exact function bounds instead of the curly brackets.")]
		public bool AdjustFunctionOutlining;

		/// <summary>
		/// Left at PreferClangIntelliSense, the zero member, by default.
		/// </summary>
		[PropertyDisplay("For Files Used by Multiple Projects", "Specifies the behavior for files referenced by both normal Visual Studio projects and Clang IntelliSense-enabled projects.")]
		public MultipleMatchMode MultipleMatchMode;

		[PropertyDisplay("Show Unsupported Encoding Hints", "Allows displaying popup tips when the encoding of the currently open file is not supported")]
		public bool ShowUnsupportedEncodingHints;

		[PropertyDisplay("Show RefactorScript Smart Tags", "Allows showing smart tags for RefactorScripts compatible with the currently edited entity")]
		public bool ShowRefactorScriptTags;

		[PropertyDisplay("Show Evaluated Constant Values", "Shows evaluated values of constants in the QuickInfo tips")]
		public bool ShowEvaluatedConstantValues;
	}

	#endregion
	
	/// <summary>
	/// Only AnnotateFunctionSizes is on, and the struct has no other fields.
	/// </summary>
	public AnnotationSettings Annotations = new()
	{
		AnnotateFunctionSizes = true,
	};
	#region annotationSetting

	public struct AnnotationSettings
	{
		public const string CategoryName = "";
		public const string PageName = "Annotations";

		public bool AnnotateFunctionSizes;
	}

	#endregion
	
	/// <summary>
	/// A warning threshold of 100 nodes. AlwaysShowBackupCommand is not set, so it starts as false.
	/// </summary>
	public CodeMapSettings CodeMap = new()
	{
		StripScopeFromNodeNames = true,
		FetchConnectionsToExistingNodes = true,
		TooManyNodesWarningThreshold = 100,
	};
	#region codeMapSetting

	public struct CodeMapSettings
	{
		public const string CategoryName = "";
		public const string PageName = "Code Map";

		public bool StripScopeFromNodeNames;

		[PropertyDisplay(null, "When enabled, adding new nodes to CodeMap will result in checking their connections to all previously added nodes")]
		public bool FetchConnectionsToExistingNodes;

		[PropertyDisplay("'Too many nodes' warning threshold", null)]
		public int TooManyNodesWarningThreshold;

		[PropertyDisplay("Additional 'Show on Code Map' command", null)]
		public bool AlwaysShowBackupCommand;
	}


	#endregion
	
	/// <summary>
	/// Popups start at a minimum of 500 × 100 and a maximum of 1000 × 400, and at most 100
	/// relations are shown.
	/// </summary>
	public CodeJumpSettings CodeJumps = new()
	{
		AnnotateClasses = true,
		AnnotateFunctions = true,
		AnnotateFields = true,
		AnnotateGlobalVariables = true,
		ReplaceQuickInfoTooltips = true,
		MinimumPopupWidth = 500,
		MinimumPopupHeight = 100,
		MaximumPopupWidth = 1000,
		MaximumPopupHeight = 400,
		RelationCountLimit = 100,
	};
	#region codeJumpSettings

	public struct CodeJumpSettings
	{
		public const string CategoryName = "";
		public const string PageName = "CodeJumps";

		[PropertyDisplay(null, "Enables or disables the display of CodeJumps labels for functions and methods")]
		public bool AnnotateFunctions;

		[PropertyDisplay(null, "Enables or disables the display of CodeJumps labels for classes")]
		public bool AnnotateClasses;

		[PropertyDisplay(null, "Enables or disables the display of CodeJumps labels for fields")]
		public bool AnnotateFields;

		[PropertyDisplay(null, "Enables or disables the display of CodeJumps labels for global variables")]
		public bool AnnotateGlobalVariables;

		[PropertyDisplay("Replace QuickInfo tooltips", "Allows viewing CodeJumps information by hovering the mouse over any reference to an entity in the code")]
		public bool ReplaceQuickInfoTooltips;

		/// <summary>
		/// Each declaration defines two fields that share the int type. None of the four popup
		/// bounds has a display attribute.
		/// </summary>
		public int MinimumPopupWidth, MinimumPopupHeight;
		public int MaximumPopupWidth, MaximumPopupHeight;

		/// <summary>
		/// SuspendAnnotations starts as false. EnableCodeAnnotations below does not read it.
		/// </summary>
		[PropertyDisplay("Temporarily Suspend Annotations", "Allows temporarily hiding all annotations. Use the command under Edit->Advanced or a shortcut on the navigation bar to toggle this setting.")]
		public bool SuspendAnnotations;

		[PropertyDisplay("Maximum Visible Relations", "Allows limiting the amount of relations (e.g. function calls) shown at once. The limit is applied after applying the filter.")]
		public int RelationCountLimit;

		/// <summary>
		/// A computed property with no stored state, re-evaluated on every read. It is true when
		/// any of the four Annotate flags is set; with all four false it is false.
		/// </summary>
		public bool EnableCodeAnnotations =>
			AnnotateFunctions || AnnotateClasses || AnnotateFields || AnnotateGlobalVariables;
	}


	#endregion

	/// <summary>
	/// Several flags are left out and start as false: ShowImportedSymbols, ShowOutlineScopes,
	/// ShowOutlineFunctionArgs and ShowOutlineTemplateArgs. DisabledCommentRules starts as null,
	/// and OutlineDetailMode starts at its zero value.
	/// </summary>
	public CodeExplorerSettings CodeExplorer = new()
	{
		ShowGlobalDetails = true,
		ShowOutlineDetails = true,
		ShowDetailScopes = true,
		ShowListFunctionArgs = true,
		ShowListTempateArgs = true,
		ShowDetailFunctionArgs = true,
		ShowDetailTempateArgs = true,
		GlobalFilterIgnoresArgs = true,
		UpdateGlobalsAutomatically = true,
		ShowGlobalEntityTypes = true,
		ExpandTopLevelDetailNodes = true,
		ShowOutlineScopeBar = true,
		TrackOutlineSelection = true,
		ShowOutlineVariables = true,
		ShowOutlineTags = true,
		UpdateOutlineAutomatically = true,
		SingleClickOutlineNavigation = true,
		ShowIncludedFilesInOutline = true,
		ShowFunctionBlocksInOutline = true,
		ShowNonFunctionBlocksInOutline = true,
		ShowOtherBlockLikeEntities = true,
		GroupMethodsByScope = true,
		ShowIncludeDirectivesInOutline = true,
		ShowPreprocessorMacrosInOutline = true,
		DefineGroupingThreshold = 5,
		IncludeGroupingThreshold = 5,
		MaxTooltipLines = 10,
        ShowSemanticQuotes = true,
		OutlineExpandedDetailDepth = 5,
		AutoCollapseOutlineFunctions = true,
		FindCommonRootsInDetailView = true,
        GroupOutlineReferencesByEntity = true,

        MaximumNodesPerPass = 100,

		DisplayHideCheckBox = true,
    };
	#region codeExplorerSettings

	/// <summary>
	/// The largest group. Fields with PropertyDisplay come first, followed by a run of undecorated
	/// fields whose defaults come only from the initializer.
	/// </summary>
	public struct CodeExplorerSettings
	{
		public const string CategoryName = "";
		public const string PageName = "Code Explorer";

		[PropertyDisplay("Show result scopes", "Show scopes (e.g. classes/namespaces) of discovered relations")]
		public bool ShowDetailScopes;

		[PropertyDisplay("Show function arguments", "Show function arguments when browsing all symbols")]
		public bool ShowListFunctionArgs;

		[PropertyDisplay("Show template arguments", "Show template arguments when browsing all symbols")]
		public bool ShowListTempateArgs;

		[PropertyDisplay("Show result function arguments", "Show function arguments of discovered relations")]
		public bool ShowDetailFunctionArgs;

		[PropertyDisplay("Show result template arguments", "Show template arguments of discovered relations")]
		public bool ShowDetailTempateArgs;

		[PropertyDisplay("Show symbols without definition", "Show symbols that are not defined in the code (e.g. printf())")]
		public bool ShowImportedSymbols;

		[PropertyDisplay("Globals filter ignores function arguments", "If enabled, the filter in the global view will not apply to the function argument types")]
		public bool GlobalFilterIgnoresArgs;

		[PropertyDisplay("Update automatically", "Automatically update the contents when the project is changed")]
		public bool UpdateGlobalsAutomatically;

		[PropertyDisplay("Show global entity types", "Show entity type (e.g. 'class' or 'virtual') for each element in the global view")]
		public bool ShowGlobalEntityTypes;

		[PropertyDisplay("Expand top-level detail nodes", "Expand top-level nodes in the detail view")]
		public bool ExpandTopLevelDetailNodes;

		[PropertyDisplay("Show outline scopes", "Show full scopes in outline view")]
		public bool ShowOutlineScopes;

		[PropertyDisplay("Show outline scope bar", "Show the scope of the current item on top of the outline view")]
		public bool ShowOutlineScopeBar;

		[PropertyDisplay("Show outline function arguments", "Show function arguments in outline view")]
		public bool ShowOutlineFunctionArgs;

		[PropertyDisplay("Show outline template arguments", "Show template arguments in outline view")]
		public bool ShowOutlineTemplateArgs;

		[PropertyDisplay("Show outline variables", "Show local variables in outline")]
		public bool ShowOutlineVariables;

		[PropertyDisplay("Show outline function qualifiers", "Show qualifiers like 'static', 'virtual', etc. in outline view")]
		public bool ShowOutlineTags;

		[PropertyDisplay("Track outline selection", "Automatically update the selected outline node when moving the cursor")]
		public bool TrackOutlineSelection;

		[PropertyDisplay("Update outline automatically", "Automatically update the outline view when source file is reparsed")]
		public bool UpdateOutlineAutomatically;

		[PropertyDisplay("Single-click outline navigation", "Immediately go to the selected node in Outline view when it is selected")]
		public bool SingleClickOutlineNavigation;

		[PropertyDisplay("Show included files in outline", "Shows the tree of all included files in the outline view")]
		public bool ShowIncludedFilesInOutline;
		/// <summary>
		/// DefineGroupingThreshold and IncludeGroupingThreshold both default to 5 and
		/// MaxTooltipLines to 10.
		/// </summary>
		public int DefineGroupingThreshold;
		public int MaxTooltipLines;
		public int IncludeGroupingThreshold;
		public bool ShowFunctionBlocksInOutline;
		public bool ShowVariableBlocksInOutline;
		public bool ShowNonFunctionBlocksInOutline;
		public bool ShowOnlyBlocksWithStatements;
		public bool ShowOtherBlockLikeEntities;
		public bool GroupMethodsByScope;
		public bool ShowIncludeDirectivesInOutline;
		public bool ShowPreprocessorMacrosInOutline;

		public string DisabledCommentRules;

		public bool ShowGlobalDetails;
		public bool ShowOutlineDetails;
		/// <summary>
		/// The type comes from the Code Explorer tool-window namespace; no value is set above, so
		/// it holds that enum's zero value.
		/// </summary>
		public VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerOutlineViewMode OutlineDetailMode;
		public bool OutlineFollowsTargetEntities;
		public bool ShowSemanticQuotes;
		public bool GlobalsViewFollowsCursor;
		public int OutlineExpandedDetailDepth;
		public bool AutoCollapseOutlineFunctions;
		public bool FindCommonRootsInDetailView;
		public bool GroupOutlineReferencesByEntity;

		/// <summary>
		/// Defaults to 100 in the initializer and has no display attribute.
		/// </summary>
		public int MaximumNodesPerPass;

		[PropertyDisplay("Display 'show automatically' checkbox", "Shows the 'show window automatically' checkbox at the bottom of the Code Explorer window")]
		public bool DisplayHideCheckBox;
	}

	#endregion

	/// <summary>
	/// Adaptive reparsing is on by default, with MinInterval 500, MinDelayAfterTyping 200 and
	/// ParseTimeMultiplier 5.
	/// </summary>
	public AdaptiveReparseSettings AdaptiveReparse = new()
	{
		Enabled = true,
		MinInterval = 500,
		MinDelayAfterTyping = 200,
		ParseTimeMultiplier = 5,
	};

	#region adaptiveReparseSettings

	public struct AdaptiveReparseSettings
	{
		public const string CategoryName = "";
		public const string PageName = "Adaptive Reparse";

		public bool Enabled;

		/// <summary>
		/// The description gives the period as the last reparse duration times this multiplier.
		/// With the default 5, a 300 ms reparse gives 1500.
		/// </summary>
		[PropertyDisplay(null, "Specifies how often will the source file be reparsed. The reparse period will be set to (DurationOfLastReparse) x (ParseTimeMultiplier)")]
		public int ParseTimeMultiplier;

		/// <summary>
		/// The description makes this the lower bound on the period. With the default 500, a 60 ms
		/// reparse times 5 gives 300, below that bound.
		/// </summary>
		[PropertyDisplay("Minimum Interval", "Specifies the minimum reparsing interval (msec). Even if the reparsing is extremely fast, the IntelliSense Engine will not reparse the sources more often than that.")]
		public int MinInterval;

		[PropertyDisplay("Delay After Last Change", "Specifies the minimum time that must elapse since the last file change (i.e. since a character was typed) before doing a background reparse.")]
		public int MinDelayAfterTyping;
	}

	#endregion
	
	/// <summary>
	/// TaskKeywords holds three ';'-separated keywords, and SpecialCommentPrefixes holds two.
	/// ScanEntireProjectForComments is not set, so it starts as false.
	/// </summary>
	public CommentSettings Comments = new()
	{
		TaskKeywords = "todo;bug;fixme",
		InsertStarForMultilineComments = true,
		AutoCloseBlockComments = true,
		GenerateDoxygenCommentTemplates = true,
		SpecialCommentPrefixes = "///;//!",
	};
	#region commentSettings

	public struct CommentSettings
	{
		public const string CategoryName = "";
		public const string PageName = "Comments";

		[PropertyDisplay("Task Keywords", "Specifies keywords in comments that will be translated to tasks under View->Tasks window.")]
		public string TaskKeywords;

		[PropertyDisplay("Insert '*' for multi-line comments", "If enabled, '*' will be automatically inserted at the beginning of a new line when editing a multi-line comment.")]
		public bool InsertStarForMultilineComments;

		[PropertyDisplay("Auto-close block comments", "Specifies whether the block comments starting with '/*' will be automatically closed with '*/'")]
		public bool AutoCloseBlockComments;

		[PropertyDisplay("Generate Doxygen Comment Templates", "Specifies whether to generate Doxygen-style command blocks with '\\brief' and '\\param' statements when starting a comment with '//!' or '/*!'")]
		public bool GenerateDoxygenCommentTemplates;

		[PropertyDisplay("Scan Entire Project for Comments", "Specifies whether the entire project will be scanned for comments like TODO (as opposed to just open files)")]
		public bool ScanEntireProjectForComments;

		[PropertyDisplay("Special Comment Prefixes", "Specifies the prefixes for the comments that will be shown with different color")]
		public string SpecialCommentPrefixes;
	}


	#endregion

	/// <summary>
	/// ByReference is the zero member, so RefactoringSettings.ArgMode takes it when the initializer
	/// leaves the field out.
	/// </summary>
	public enum ArgumentMode
	{
		ByReference,
		ByConstReference,
		ByValue
	}

	/// <summary>
	/// The PropertyDisplay captions differ from the member names; Regular is captioned "Basic".
	/// CodeCompletion sets Advanced explicitly rather than relying on the zero member.
	/// </summary>
	public enum SuggestionListGUIType
	{
		[PropertyDisplay("Basic", null)]
		Regular,

		[PropertyDisplay("Advanced", null)]
		Advanced,

		[PropertyDisplay("VS2019+ Native (slow)", null)]
		VS2019Async,
	};

	/// <summary>
	/// Members are in increasing order from None = 0 to Full = 3; ArgumentHints defaults to
	/// Extended, which is 2.
	/// </summary>
	public enum CommentVerbosityLevel
	{
		None, Brief, Extended, Full
	}

	/// <summary>
	/// MacroDefinition is the zero member and therefore the value CodeCompletion starts with, since
	/// the initializer leaves the field out.
	/// </summary>
	public enum PreprocessorMacroTipMode
	{
		[PropertyDisplay("Macro definition", null)]
		MacroDefinition,

		[PropertyDisplay("Entire preprocessed line", null)]
		PreprocessedLine,

		[PropertyDisplay("Preprocessed expression", null)]
		PreprocessedValue,

		[PropertyDisplay("Tooltips for referenced entities", null)]
		TargetEntityDescription
	}

	/// <summary>
	/// PreferClangIntelliSense is the zero member, so it is what OtherSettings.MultipleMatchMode
	/// starts with.
	/// </summary>
	public enum MultipleMatchMode
	{
		PreferClangIntelliSense,
		PreferVisualStudioIntelliSense,
	}

	/// <summary>
	/// Auto is the zero member and the starting value of OtherSettings.EngineBitness.
	/// </summary>
	public enum EngineBitness
	{
		Auto,

		Use32Bit,

		Use64Bit
	}

	/// <summary>
	/// Labels here use DisplayLabel instead of the PropertyDisplay attribute used elsewhere. All
	/// three search scopes in Indexing.Search default to EntireSolution.
	/// </summary>
	public enum ProjectSearchMode
	{
		[DisplayLabel("Current project only")]
		CurrentProject,

		[DisplayLabel("Current project and referenced projects")]
		ReferencedProjects,

		[DisplayLabel("Entire solution")]
		EntireSolution,
	}

	/// <summary>
	/// Shortest is the zero member, so RefactoringSettings.TypePolicy starts there.
	/// </summary>
	public enum TypeSelectionPolicy
	{
		Shortest,
		AsWritten,
		Resolved
	}

	/// <summary>
	/// StartOfLine is both the zero member and the value TypingAssist sets explicitly.
	/// </summary>
	public enum CommentingStyle
	{
		StartOfLine,
		StartOfText
	}

	/// <summary>
	/// Refactoring sets FieldCase to Unchanged explicitly; Unchanged is also the zero member.
	/// </summary>
	public enum IdentifierCase
	{
		Unchanged,
		Uppercase,
		Lowercase
	}
}
