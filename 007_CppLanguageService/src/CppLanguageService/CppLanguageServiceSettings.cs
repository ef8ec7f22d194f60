/*
 * Holds the C++ language service's user options as a tree of public fields grouped into nested
 * structs, with the defaults given by the field initializers. Code that works by reflection walks
 * these fields through the Settings.IReflectableSettings contract. GetDefaultSettings supplies a
 * fresh instance as the default baseline, ShouldSkipReflectingField leaves out fields whose values
 * come from Visual Studio's registry key, and Save writes the whole object to the current user's
 * registry hive. AttachToVsProperties must run first for that registry link to exist. After that,
 * SynchronizeWithVsSettings can be polled to copy Visual Studio's changes into the Formatting
 * settings.
 */
using System.Reflection;
using GalleRio;
using GalleRio.CppEngine;

namespace CppLanguageService
{
	public class CppLanguageServiceSettings : Settings.IReflectableSettings
	{
		/// <summary>
		/// Stays null until AttachToVsProperties runs, and every member that uses it checks for
		/// null first. Until then, syncing does nothing and no field is skipped.
		/// </summary>
		RegistrySettingsSynchronizer _Synchronizer;
		/// <summary>
		/// Creating the synchronizer reads the key at regKeyPath right away and overwrites any
		/// linked Formatting fields on this instance. Calling it again replaces the synchronizer
		/// and throws away the fields the earlier one recorded.
		/// </summary>
		internal void AttachToVsProperties(string regKeyPath, bool newFormat)
		{
			_Synchronizer = new RegistrySettingsSynchronizer(regKeyPath, this, newFormat);
		}

		/// <summary>
		/// This is cheap to poll because the synchronizer only rereads the registry after its
		/// change notifier has fired. It does nothing before AttachToVsProperties.
		/// </summary>
		public void SynchronizeWithVsSettings()
		{
			if(_Synchronizer != null) _Synchronizer.SynchronizeWithVsSettings(this);
		}

		/// <summary>
		/// Returns true only for fields that the synchronizer filled from the Visual Studio
		/// registry key. Those values belong to Visual Studio, so reflection over this object
		/// should pass them by. With no synchronizer attached, nothing is skipped.
		/// </summary>
		public bool ShouldSkipReflectingField(FieldInfo fld)
		{
			return _Synchronizer != null ? _Synchronizer.ShouldSkipReflectingField(fld) : false;
		}

		/// <summary>
		/// Any exception, for example when the key cannot be created or a value cannot be written,
		/// is swallowed. The in-memory settings stay as they are and the caller gets no sign of
		/// failure.
		/// </summary>
		public void Save()
		{
			try
			{
				// The StatementFormattingSettings assembly is passed to the writer alongside the
				// object. The synchronizer uses the same assembly as the rule for which nested
				// struct types it descends into.
				RegistryWriter.Save(this, Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings\\CppEngine"), typeof(CppEngine.Statements.StatementFormattingSettings).Assembly);
			}
			catch
			{
			}
		}

		/// <summary>
		/// The default is simply a new instance, so the field initializers below are the only
		/// source of defaults. The returned object has no synchronizer attached, so it skips no
		/// fields.
		/// </summary>
		public object GetDefaultSettings()
		{
			return new CppLanguageServiceSettings();
		}

		/// <summary>
		/// Struct fields that are not listed here get their C# default values. So
		/// SuggestNamesWhileTyping starts as false, PreprocessorMacroTipMode starts as
		/// MacroDefinition (its first member), and Preferences.DefaultTypeMask starts as 0.
		/// ExtraSuggestedCPPKeywords and ExcludedExtensionsForIncludeFileCompletion are lists
		/// separated by ';'. With the value given here, #include completion leaves out files ending
		/// in c, cpp, cxx and cc.
		/// </summary>
		public CodeCompletionSettings CodeCompletion = new CodeCompletionSettings
		{
			EnableDeclarationTips = true,
			ShowInheritedMembersBelow = true,
			MaxHintLineLength = -1,
			MaxPrecedingCommentLines = -1,
			MaxFollowingCommentLines = -1,
			MaxDeclarationLines = -1,
			EnableUnderscoreFiltering = true,
			EnableSmartSuggestionUI = true,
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
			Preferences = new CodeCompletionPreferences
			{
				FilterByName = true,
				PrioritizeNonInherited = true,
				PrioritizeTypeMatch = true,
				HideInaccessibleEntries = true,
			},
		};

		/// <summary>
		/// CommentingStyle is set to StartOfLine, which is also that enum's default.
		/// TrackClipboardHistory is on, with up to 100 history entries and 10 lines shown per
		/// entry.
		/// </summary>
		public TypingAssistSettings TypingAssist = new TypingAssistSettings
		{
			InsertMatchingBrackets = true,
			InsertBracesAroundSelection = true,
			TrackClipboardHistory = true,
			ClipboardHistorySize = 100,
			MaxClipboardHistoryLines = 10,
			CommentingStyle = CommentingStyle.StartOfLine,
			MoveSemicolonOutsideBrackets = true,
		};

		/// <summary>
		/// ShowAllRelevantLoopStatements is left at false. ReferenceHighlightDelay of 2000 is the
		/// interval, in milliseconds per its description, after an edit during which reference
		/// highlighting is held back.
		/// </summary>
		public BracketHighlightSettings BracketHighlight = new BracketHighlightSettings
		{
			HighlightLoops = true,
			HighlightConditionals = true,
			HighlightPreprocessorDirectives = true,
			HighlightSwitches = true,
			MaxUpwardScanDistance = 1000,
			HighlightSameVariableReferences = true,
			OutlineCurlyBrackets = true,
			ReferenceHighlightDelay = 2000
		};

		/// <summary>
		/// Every nested struct is filled in explicitly. RecordUnverifiedCalls and the other fields
		/// not listed default to false. PreambleThresholdInSeconds of 86400 means files modified
		/// within the last 24 hours have their headers cached. The GlobalCache numbers are taken
		/// from IndexingDefaults, so changing those constants changes the defaults here as well.
		/// </summary>
		public IndexingSettings Indexing = new IndexingSettings
		{
			PrecompiledHeaders = new IndexingSettings.PrecompiledHeaderSettings
			{
				MaxPrecompiledHeadersPerFile = 3,
				PrecompiledHeaderRefThreshold = 10,
				PreambleThresholdInSeconds = 86400
			},

			Search = new IndexingSettings.SearchSettings
			{
				GoToDefinitionTimeout = 500,
				FindDefinitionScope = ProjectSearchMode.EntireSolution,
				FindReferencesScope = ProjectSearchMode.EntireSolution,
				CodeJumpScope = ProjectSearchMode.EntireSolution,
				SearchForDefinitionInMatchingFilesFirst = true,
			},

			GlobalCache = new IndexingSettings.GlobalCacheSettings
			{
				MinValidFileFractionPerChunk = IndexingDefaults.DefaultGlobalCacheLimit,
				MinCoverageForFirstChunk = IndexingDefaults.DefaultMinimumFirstChunkCoverage,
				MinFilesInLinkedChunk = IndexingDefaults.DefaultMinFilesToCreateAdditionalChunk,
				DefinitionLinkerMemorySoftLimitMB = IndexingDefaults.DefinitionLinkerMemorySoftLimitMB,
				EnableMultithreadedParsing = IndexingDefaults.DefaultMultiThreadParserEnabled,
				MaxParseThreads = IndexingDefaults.DefaultMaxParseThreads,
				MultiThreadParserMemoryLimit = IndexingDefaults.DefaultMultiThreadParserMemoryLimit,
				IndexSymbolDefinitions = true,
				IndexSymbolReferences = true,
				IndexMacroReferences = true,
				IndexInheritanceTree =  true,
				IndexCallTree = true,
				IndexOverrideTree = true,
				IndexDataUses =true,
				IndexFunctionPointerAssignments = true,
			},

			Other = new IndexingSettings.OtherSettings
			{
				CodeDBFolderName = "CodeDB",
				EnableHeaderFileOptimization = true,
				MaximumLoadedFiles = 10
			},
		};

		/// <summary>
		/// Extended is the third of the four CommentVerbosityLevel steps, between Brief and Full.
		/// </summary>
		public ArgumentHintSettings ArgumentHints = new ArgumentHintSettings
		{
			ResolveTemplateTypes = false,
			QualifyTypedefs = true,
			CommentVerbosityLevel = CommentVerbosityLevel.Extended
		};

		/// <summary>
		/// ForceCStandard and ForceCPPStandard are left false. Per their descriptions, gnu11 and
		/// gnu++1y are therefore used only when the build arguments carry no -std= of their own.
		/// </summary>
		public ErrorReportingSettings ErrorReporting = new ErrorReportingSettings
		{
			MaxErrorCount = 100,
			IgnoredWarningGroups = "",
			DefaultCStandard = "gnu11",
			DefaultCXXStandard = "gnu++1y",
		};

		/// <summary>
		/// TypePolicy and ArgMode are not set, so they start at their first enum members, Shortest
		/// and ByReference. CommitWithEnter starts as false.
		/// </summary>
		public RefactoringSettings Refactoring = new RefactoringSettings
		{
			OneLinePerArgument = true,
			FieldPrefix = "m_",
			FieldCase = IdentifierCase.Unchanged,
			StripPrefixes = false,
		};

		/// <summary>
		/// SynchronizeVSSettings here controls updating the default .clang-format file. It is
		/// separate from the registry link that AttachToVsProperties sets up for Formatting.
		/// </summary>
		public FormattingEngineSettings FormattingEngine = new FormattingEngineSettings
		{
			CheckForClangFormatFiles = true,
			DefaultFormattingEngine = CppCodeFormattingEngine.Builtin,
			SynchronizeVSSettings = true,
		};

		/// <summary>
		/// The synchronizer finds this field by the literal name "Formatting" through reflection.
		/// If it is renamed, that lookup finds nothing and the Visual Studio link stops working.
		/// </summary>
		public CppEngine.Statements.StatementFormattingSettings Formatting = CppEngine.Statements.StatementFormattingSettings.Default;

		/// <summary>
		/// Fields not listed take their defaults: EngineBitness is Auto, MultipleMatchMode is
		/// PreferClangIntelliSense, and HideAllNavigationBars, DiagnoseTULookup and
		/// DisableOutlining are false.
		/// </summary>
		public OtherSettings Other = new OtherSettings
		{
			MaxChangeDrivenTags = 3,
			ShowSmartNavigationBar = true,
			EnableHeaderDiscovery = true,
			SuggestUploadingCrashDumps = true,
			RemoteDirectoryRefreshPeriod = 30000,
			CollapseToDefinitionsAffectsComments = true,
			AdjustFunctionOutlining = true,
			ShowNavigationBarItemsAsDeclared = true,
		};

		public AnnotationSettings Annotations = new AnnotationSettings
		{
			AnnotateFunctionSizes = true,
		};



		/// <summary>
		/// Adding nodes past 100 in the code map is the point at which the 'too many nodes' warning
		/// applies.
		/// </summary>
		public CodeMapSettings CodeMap = new CodeMapSettings
		{
			StripScopeFromNodeNames = true,
			FetchConnectionsToExistingNodes = true,
			TooManyNodesWarningThreshold = 100,
		};

		/// <summary>
		/// Popup sizes are bounded to a width of 500 to 1000 and a height of 100 to 400.
		/// SuspendAnnotations is not set, so annotations start out visible.
		/// </summary>
		public CodeJumpSettings CodeJumps = new CodeJumpSettings
		{
			AnnotateClasses = true,
			AnnotateFunctions = true,
			AnnotateFields =  true,
			AnnotateGlobalVariables = true,
			ReplaceQuickInfoTooltips = true,
			MinimumPopupWidth = 500,
			MinimumPopupHeight = 100,
			MaximumPopupWidth = 1000,
			MaximumPopupHeight = 400,
			ActivateSymbolFindWindow = true,
			RelationCountLimit = 100,
		};

		/// <summary>
		/// According to the ParseTimeMultiplier description, a reparse that took 300 ms gives a
		/// period of 300 × 5 = 1500 ms. MinInterval then keeps very fast parses from repeating more
		/// often than every 500 ms.
		/// </summary>
		public AdaptiveReparseSettings AdaptiveReparse = new AdaptiveReparseSettings
		{
			Enabled = true,
			MinInterval = 500,
			MinDelayAfterTyping = 200,
			ParseTimeMultiplier = 5,
		};

		public CommentSettings Comments = new CommentSettings
		{
			TaskKeywords = "todo;bug;fixme",
			InsertStarForMultilineComments = true,
			AutoCloseBlockComments = true,
			GenerateDoxygenCommentTemplates = true,
			SpecialCommentPrefixes = "///;//!",
		};

		/// <summary>
		/// Nested settings types are plain structs with public fields, so reflection sees each
		/// field and a copy of the struct carries every value with it.
		/// </summary>
		public struct CodeJumpSettings
		{
			[SettingDescription(null, "Enables or disables the display of CodeJumps labels for functions and methods")]
			public bool AnnotateFunctions;
			[SettingDescription(null, "Enables or disables the display of CodeJumps labels for classes")]
			public bool AnnotateClasses;
			[SettingDescription(null, "Enables or disables the display of CodeJumps labels for fields")]
			public bool AnnotateFields;
			[SettingDescription(null, "Enables or disables the display of CodeJumps labels for global variables")]
			public bool AnnotateGlobalVariables;
			[SettingDescription("Replace QuickInfo tooltips", "Allows viewing CodeJumps information by hovering the mouse over any reference to an entity in the code")]
			public bool ReplaceQuickInfoTooltips;
			public int MinimumPopupWidth;
			public int MinimumPopupHeight;
			public int MaximumPopupWidth;
			public int MaximumPopupHeight;
			[SettingDescription("Auto-activate Symbol Find Window", "Specifies whether the Find Symbol window will be automatically activated when a CodeJumps search is going background due to a popup being closed")]
			public bool ActivateSymbolFindWindow;
			[SettingDescription("Temporarily Suspend Annotations", "Allows temporarily hiding all annotations. Use the command under Edit->Advanced or a shortcut on the navigation bar to toggle this setting.")]
			public bool SuspendAnnotations;
			[SettingDescription("Maximum Visible Relations", "Allows limiting the amount of relations (e.g. function calls) shown at once. The limit is applied after applying the filter.")]
			public int RelationCountLimit;

			/// <summary>
			/// This is derived rather than stored, so it has no field for reflection to save. It is
			/// true if any of the four Annotate flags is set. For example, with only AnnotateFields
			/// true it returns true, and with all four false it returns false. SuspendAnnotations
			/// and ReplaceQuickInfoTooltips do not affect it.
			/// </summary>
			public bool EnableCodeAnnotations
			{
				get
				{
					return AnnotateFunctions || AnnotateClasses || AnnotateFields || AnnotateGlobalVariables;
				}
			}
		}

		public struct AdaptiveReparseSettings
		{
			public bool Enabled;
			[SettingDescription(null, "Specifies how often will the source file be reparsed. The reparse period will be set to (DurationOfLastReparse) x (ParseTimeMultiplier)")]
			public int ParseTimeMultiplier;
			[SettingDescription("Minimum Interval", "Specifies the minimum reparsing interval (msec). Even if the reparsing is extremely fast, the IntelliSense Engine will not reparse the sources more often than that.")]
			public int MinInterval;
			[SettingDescription("Delay After Last Change", "Specifies the minimum time that must elapse since the last file change (i.e. since a character was typed) before doing a background reparse.")]
			public int MinDelayAfterTyping;
		}

		public struct AnnotationSettings
		{
			public bool AnnotateFunctionSizes;
		}

		public struct ArgumentHintSettings
		{
			public bool ResolveTemplateTypes;
			public bool QualifyTypedefs;
			public CommentVerbosityLevel CommentVerbosityLevel;
		}

		/// <summary>
		/// Used by RefactoringSettings.ArgMode. An unset field gets ByReference, so reordering
		/// these members changes that default.
		/// </summary>
		public enum ArgumentMode
		{
			ByReference,
			ByConstReference,
			ByValue,
		}

		public struct BracketHighlightSettings
		{
			[SettingDescription("Highlight matching 'break'/'continue'", null)]
			public bool HighlightLoops;
			[SettingDescription("Highlight matching 'if'/'else'", null)]
			public bool HighlightConditionals;
			[SettingDescription("Highlight matching preprocessor directives", null)]
			public bool HighlightPreprocessorDirectives;
			[SettingDescription("Highlight matching 'switch'/'case'", null)]
			public bool HighlightSwitches;
			public int MaxUpwardScanDistance;
			public bool ShowAllRelevantLoopStatements;
			public bool HighlightSameVariableReferences;
			[SettingDescription(null, "Specifies whether matching '{' and '}' as collapsible blocks.")]
			public bool OutlineCurlyBrackets;
			[SettingDescription(null, "Reference highlighting won't be performed if the source code has been modified recently (within the interval specified here).")]
			public int ReferenceHighlightDelay;
		}

		/// <summary>
		/// Reached through CodeCompletionSettings.Preferences, so it sits one level deeper in the
		/// settings tree than its sibling fields.
		/// </summary>
		public struct CodeCompletionPreferences
		{
			public bool PrioritizeNonInherited;
			public bool PrioritizeTypeMatch;
			public bool HideInaccessibleEntries;
			public bool FilterByName;
			public int DefaultTypeMask;
		}

		public struct CodeCompletionSettings
		{
			[SettingDescription("Enable tooltips for IntelliSense suggestions", "If enabled, the comments around the declaration will be shown as tooltips for IntelliSense suggestions.")]
			public bool EnableDeclarationTips;
			[SettingDescription(null, "Specifies whether non-inherited members should be shown on top of the suggestion lists.")]
			public bool ShowInheritedMembersBelow;
			/// <summary>
			/// The default instance sets this and the three line limits below to -1.
			/// </summary>
			public int MaxHintLineLength;
			[SettingDescription(null, "Specifies the maximum amount of comment lines before the declaration that will be shown in the data tip.")]
			public int MaxPrecedingCommentLines;
			[SettingDescription(null, "Specifies the maximum amount of comment lines after the declaration that will be shown in the data tip.")]
			public int MaxFollowingCommentLines;
			public int MaxDeclarationLines;
			public int TooltipLineLimit;
			public bool ParseStructuredCommentsInTooltips;
			public bool ShowFunctionDeclarationInTooltips;
			[SettingDescription("Auto-filter names starting with '_'", null)]
			public bool EnableUnderscoreFiltering;
			[SettingDescription("Enable Smart Suggestion Lists", "Specifies whether to replace Visual Studio suggestion list GUI with advanced lists supporting dynamic filtering.")]
			public bool EnableSmartSuggestionUI;
			[SettingDescription("Insert '(' after function calls", null)]
			public bool InsertBracketsAfterFunctionCalls;
			[SettingDescription("Insert spaces after function calls", null)]
			public bool InsertSpacesAfterFunctionCalls;
			public bool ShowTypeMatchingIcons;
			[SettingDescription(null, "If enabled, suggestion lists will be shown each time an identifier is typed in.")]
			public bool SuggestNamesWhileTyping;
			public CodeCompletionPreferences Preferences;
			[SettingDescription("Insert '<' after template names", null)]
			public bool AutoInsertTemplateBrackets;
			public bool EnableCodeSnippets;
			[SettingDescription("Insert snippets after an extra 'TAB'", "If enabled, C++ Code Snippets will be inserted selecting the snippet and pressing TAB twice.")]
			public bool RequireExtraTabForSnippets;
			[SettingDescription("Excluded Extensions for #include", "Specifies the file extensions that are ignored when completing the #include directives.")]
			public string ExcludedExtensionsForIncludeFileCompletion;
			[SettingDescription("Tooltips for Preprocessor Macros", null)]
			public PreprocessorMacroTipMode PreprocessorMacroTipMode;
			[SettingDescription("Additional suggested C++ keywords", null)]
			public string ExtraSuggestedCPPKeywords;
		}

		public struct CodeMapSettings
		{
			public bool StripScopeFromNodeNames;
			[SettingDescription(null, "When enabled, adding new nodes to CodeMap will result in checking their connections to all previously added nodes")]
			public bool FetchConnectionsToExistingNodes;
			[SettingDescription("'Too many nodes' warning threshold", null)]
			public int TooManyNodesWarningThreshold;
			[SettingDescription("Additional 'Show on Code Map' command", null)]
			public bool AlwaysShowBackupCommand;
		}

		public struct CommentSettings
		{
			[SettingDescription("Task Keywords", "Specifies keywords in comments that will be translated to tasks under View->Tasks window.")]
			public string TaskKeywords;
			[SettingDescription("Insert '*' for multi-line comments", "If enabled, '*' will be automatically inserted at the beginning of a new line when editing a multi-line comment.")]
			public bool InsertStarForMultilineComments;
			[SettingDescription("Auto-close block comments", "Specifies whether the block comments starting with '/*' will be automatically closed with '*/'")]
			public bool AutoCloseBlockComments;
			[SettingDescription("Generate Doxygen Comment Templates", "Specifies whether to generate Doxygen-style command blocks with '\\brief' and '\\param' statements when starting a comment with '//!' or '/*!'")]
			public bool GenerateDoxygenCommentTemplates;
			[SettingDescription("Scan Entire Project for Comments", "Specifies whether the entire project will be scanned for comments like TODO (as opposed to just open files)")]
			public bool ScanEntireProjectForComments;
			[SettingDescription("Special Comment Prefixes", "Specifies the prefixes for the comments that will be shown with different color")]
			public string SpecialCommentPrefixes;
		}

		/// <summary>
		/// The members run from least to most comment text. None is the value an unset field
		/// receives.
		/// </summary>
		public enum CommentVerbosityLevel
		{
			None,
			Brief,
			Extended,
			Full,
		}

		public enum CommentingStyle
		{
			StartOfLine,
			StartOfText,
		}

		/// <summary>
		/// Auto is first, so an OtherSettings value that was never set asks for Auto.
		/// </summary>
		public enum EngineBitness
		{
			Auto,
			Use32Bit,
			Use64Bit,
		}

		public struct ErrorReportingSettings
		{
			[SettingDescription("Max. error count", null)]
			public int MaxErrorCount;
			[SettingDescription(null, "Specifies ignored Clang warning groups (e.g. variadic-macros) separated by ';'")]
			public string IgnoredWarningGroups;
			[SettingDescription("Default C standard", "Specifies the -std= argument value for C files")]
			public string DefaultCStandard;
			[SettingDescription("Default C++ standard", "Specifies the -std= argument value for C++ files")]
			public string DefaultCXXStandard;
			[SettingDescription("Force C standard", "Ignore any -std= arguments found in Makefile and always use the value specified here")]
			public bool ForceCStandard;
			[SettingDescription("Force C++ standard", "Ignore any -std= arguments found in Makefile and always use the value specified here")]
			public bool ForceCPPStandard;
		}

		public struct FormattingEngineSettings
		{
			public CppCodeFormattingEngine DefaultFormattingEngine;
			public bool CheckForClangFormatFiles;
			[SettingDescription("Automatically configure clang-format from VS settings", "If this option is enabled, the default .clang-format file will be automatically updated based on common Visual Studio formatting settings")]
			public bool SynchronizeVSSettings;
		}

		public enum IdentifierCase
		{
			Unchanged,
			Uppercase,
			Lowercase,
		}

		/// <summary>
		/// Groups four nested structs. Each one is a value-type field, so reflection must descend
		/// through IndexingSettings to reach their members.
		/// </summary>
		public struct IndexingSettings
		{
			[SettingDescription("Automatic Header Precompilation", null)]
			public PrecompiledHeaderSettings PrecompiledHeaders;
			[SettingDescription("Search Settings", null)]
			public SearchSettings Search;
			[SettingDescription("Global Cache Settings", null)]
			public GlobalCacheSettings GlobalCache;
			[SettingDescription("Other Settings", null)]
			public OtherSettings Other;

			/// <summary>
			/// The three chunk thresholds mix units. The first two are percentages and
			/// MinFilesInLinkedChunk is a count of files, as their labels show.
			/// </summary>
			public struct GlobalCacheSettings
			{
				[SettingDescription("Chunk rebuilding threshold (%)", "Specifies the amount of outdated files in a global cache chunk that will trigger invalidating and rebuilding the entire chunk.")]
				public int MinValidFileFractionPerChunk;
				[SettingDescription("Min. coverage for first chunk (%)", "Specifies the amount of outdated or missing files in the first cache chunk that will trigger invalidating and rebuilding the entire chunk.")]
				public int MinCoverageForFirstChunk;
				[SettingDescription("Chunk creation threshold (files)", "Specifies the minimum amount of source files not covered by cache chunks that results in creation of a new chunk.")]
				public int MinFilesInLinkedChunk;
				[SettingDescription("Recommended RAM usage (MB)", "Specifies the amount of RAM that will be used during building of cache chunks. Larger values will increase the cache search performance.")]
				public int DefinitionLinkerMemorySoftLimitMB;
				[SettingDescription("Enable multi-threaded cache updating", "If enabled, the cache will be updated using all available CPU cores.")]
				public bool EnableMultithreadedParsing;
				[SettingDescription("Maximum parse threads", "Limits the maximum amount of source cache updating threads. Use this if the engine frequently runs out of memory.")]
				public int MaxParseThreads;
				[SettingDescription("Multi-thread parse memory limit", "Limits the maximum amount of memory used during multi-thread parsing (32-bit engine only).")]
				public int MultiThreadParserMemoryLimit;
				public bool IndexSymbolDefinitions;
				public bool IndexSymbolReferences;
				public bool IndexMacroReferences;
				public bool IndexInheritanceTree;
				public bool IndexCallTree;
				public bool IndexOverrideTree;
				public bool IndexDataUses;
				public bool IndexFunctionPointerAssignments;
				public bool RecordUnverifiedCalls;
			}

			public struct OtherSettings
			{
				[SettingDescription("Code Database folder name", "Specifies the folder name inside the project folder that will store various cached data related to code completion and navigation.")]
				public string CodeDBFolderName;
				[SettingDescription("Prioritize preprocessor macros", "If enabled, go-to-definition on a preprocessor macro will show the macro definition and ignore any entities referenced by the macro.")]
				public bool PreprocessorMacrosHideExpandedSymbols;
				public bool EnableHeaderFileOptimization;
				[SettingDescription("Max. simultaneously loaded files", "Specifies the maximum amount of the files that can have navigation information loaded at the same time. Reduce this to reduce memory usage.")]
				public int MaximumLoadedFiles;
			}

			public struct PrecompiledHeaderSettings
			{
				[SettingDescription("Max. precompiled headers per file", "Specifies the amount of sequential headers that can be auto-converted to PCHs.")]
				public int MaxPrecompiledHeadersPerFile;
				[SettingDescription("Min. references for auto-precompilation", "Specifies the amount source files that should reference a header in order to select it for automatic precompilation.")]
				public int PrecompiledHeaderRefThreshold;
				[SettingDescription("Preamble creation threshold (sec.)", "All headers of recently modified files (within the amount of seconds specified here) will be cached to improve performance.")]
				public int PreambleThresholdInSeconds;
			}

			/// <summary>
			/// The three scope fields share ProjectSearchMode, so go-to-definition, find-references
			/// and CodeJumps can each be limited separately.
			/// </summary>
			public struct SearchSettings
			{
				[SettingDescription("Go-to-definition timeout", "If a go-to-definition operation is not complete within the timeout specified here (msec), it will be performed in background.")]
				public int GoToDefinitionTimeout;
				public ProjectSearchMode FindDefinitionScope;
				public ProjectSearchMode FindReferencesScope;
				public ProjectSearchMode CodeJumpScope;
				[SettingDescription("Restrict tree browser to file scope", "Allows restricting tree browser (e.g. class inheritance) to entities defined within the current translation unit.")]
				public bool TreeBrowserLocalOnlyMode;
				[SettingDescription("Smart go-to-definition", "If enabled, will first search for definitions in source files with matching names.")]
				public bool SearchForDefinitionInMatchingFilesFirst;
			}
		}

		/// <summary>
		/// Selects the behaviour for files that both ordinary projects and Clang IntelliSense
		/// projects include. PreferClangIntelliSense is the value when the field is unset.
		/// </summary>
		public enum MultipleMatchMode
		{
			PreferClangIntelliSense,
			PreferVisualStudioIntelliSense,
		}

		public struct OtherSettings
		{
			[SettingDescription("Max. change-driven tags", "Specifies the maximum amount of change-driven tags active at once (e.g. renaming)")]
			public int MaxChangeDrivenTags;
			public bool ShowSmartNavigationBar;
			public bool HideAllNavigationBars;
			[SettingDescription("Automatically search for missing headers", "Allows searching source directories & project directories for missing headers")]
			public bool EnableHeaderDiscovery;
			[SettingDescription("Enable crash analysis", "When Clang IntelliSense crashes, show a window with crash details and an option to submit the dump")]
			public bool SuggestUploadingCrashDumps;
			[SettingDescription("Diagnose TU Lookup", "Show verbose diagnostic messages about locating translation units for headers")]
			public bool DiagnoseTULookup;
			[SettingDescription("Disable Outlining", null)]
			public bool DisableOutlining;
			[SettingDescription("Use 64-bit or 32-bit Clang Engine", null)]
			public EngineBitness EngineBitness;
			[SettingDescription("Remote Directory Refresh Period", null)]
			public int RemoteDirectoryRefreshPeriod;
			[SettingDescription("Collapse-to-definition Affects Comments", null)]
			public bool CollapseToDefinitionsAffectsComments;
			[SettingDescription("More Precise Function Outlining", "Outline functions based on the exact function bounds instead of the curly brackets.")]
			public bool AdjustFunctionOutlining;
			[SettingDescription("For Files Used by Multiple Projects", "Specifies the behavior for files referenced by both normal Visual Studio projects and Clang IntelliSense-enabled projects.")]
			public MultipleMatchMode MultipleMatchMode;
			[SettingDescription("Show Navigation Bar Items as Declared", null)]
			public bool ShowNavigationBarItemsAsDeclared;
		}

		/// <summary>
		/// The SettingDescription on each member supplies the display text for that choice. An
		/// unset CodeCompletionSettings.PreprocessorMacroTipMode gets MacroDefinition.
		/// </summary>
		public enum PreprocessorMacroTipMode
		{
			[SettingDescription("Macro definition", null)]
			MacroDefinition,
			[SettingDescription("Entire preprocessed line", null)]
			PreprocessedLine,
			[SettingDescription("Preprocessed expression", null)]
			PreprocessedValue,
			[SettingDescription("Tooltips for referenced entities", null)]
			TargetEntityDescription,
		}

		/// <summary>
		/// Ordered from the narrowest scope to the widest. All three search scopes in the defaults
		/// pick EntireSolution.
		/// </summary>
		public enum ProjectSearchMode
		{
			CurrentProject,
			ReferencedProjects,
			EntireSolution,
		}

		public struct RefactoringSettings
		{
			public bool OneLinePerArgument;
			public TypeSelectionPolicy TypePolicy;
			[SettingDescription("Non-trivial argument mode", null)]
			public ArgumentMode ArgMode;
			[SettingDescription("Field name prefix", null)]
			public string FieldPrefix;
			public bool StripPrefixes;
			[SettingDescription("Field name case", null)]
			public IdentifierCase FieldCase;
			public bool CommitWithEnter;
		}

		/// <summary>
		/// Used by RefactoringSettings.TypePolicy. An unset field gets Shortest.
		/// </summary>
		public enum TypeSelectionPolicy
		{
			Shortest,
			AsWritten,
			Resolved,
		}

		/// <summary>
		/// ClipboardHistorySize counts entries, while MaxClipboardHistoryLines limits the lines
		/// shown for each entry.
		/// </summary>
		public struct TypingAssistSettings
		{
			[SettingDescription("Auto-match brackets", "Specifies whether to insert a closing bracket when an opening bracket is typed.")]
			public bool InsertMatchingBrackets;
			[SettingDescription(null, "If enabled, typing '(', '[' or '{' when a block of text is selected will enclose this text in brackets.")]
			public bool InsertBracesAroundSelection;
			public bool TrackClipboardHistory;
			public bool MoveSemicolonOutsideBrackets;
			public int ClipboardHistorySize;
			[SettingDescription("Max. Clipboard History Lines", null)]
			public int MaxClipboardHistoryLines;
			public CommentingStyle CommentingStyle;
		}
	}
}
