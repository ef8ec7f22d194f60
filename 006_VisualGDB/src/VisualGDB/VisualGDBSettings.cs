/*
 * Holds the user settings as one class whose public fields are nested structs, one per area, along
 * with the enums those fields use. The constructor first assigns hard-coded defaults to most
 * areas. Unless told not to, it then reads saved values from a key under HKEY_CURRENT_USER and
 * fills any still-missing Android tool paths from that key's "Android" subkey. Save writes the
 * object back to the same key and passes a fresh default-only instance alongside it.
 * UpdateVSEnvironment exports three Android paths as process environment variables.
 * AndroidSettingsChecker keeps a back-reference to the owning instance and reads the current
 * Android paths to test whether the tools exist on disk.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using GalleRio.Settings;

namespace VisualGDB
{
	public partial class VisualGDBSettings: IReflectableSettings
	{
		/// <summary>
		/// Builds an instance with the registry load turned off, so the result holds only the
		/// constructor's hard-coded defaults. Save passes this instance to the binder next to the
		/// live object. Each call allocates a new object, and that object's AndroidChecks is bound
		/// to the new instance, not to the caller.
		/// </summary>
		public object GetDefaultSettings()
		{
			return new VisualGDBSettings(false);
		}
		/// <summary>
		/// Exports the NDK, ANT and SDK paths as environment variables of the current process only,
		/// so child processes started afterwards inherit them while the user and machine
		/// environment stay untouched. JDKPath and AndroidStudioPath are not exported here.
		/// </summary>
		public void UpdateVSEnvironment()
		{
			string ndkPath=Android.Tools.NDKPath;
			// A null or empty path skips the call rather than clearing the variable, so a value
			// set earlier in this process, or inherited from the parent, stays in effect.
			if(!string.IsNullOrEmpty(ndkPath))
				Environment.SetEnvironmentVariable("ANDROID_NDK_ROOT",ndkPath,EnvironmentVariableTarget.Process);

			// Same pattern as above: ANT_HOME is only overwritten when an ANT path is configured.
			string antPath=Android.Tools.ANTPath;
			if(!string.IsNullOrEmpty(antPath))
				Environment.SetEnvironmentVariable("ANT_HOME",antPath,EnvironmentVariableTarget.Process);

			// ANDROID_HOME comes from SDKPath. Calling the method again after the paths change
			// updates each of the three variables whose new value is non-empty.
			string sdkPath=Android.Tools.SDKPath;
			if(!string.IsNullOrEmpty(sdkPath))
				Environment.SetEnvironmentVariable("ANDROID_HOME",sdkPath,EnvironmentVariableTarget.Process);
		}

		/// <summary>
		/// Assigns all defaults first, then creates AndroidChecks, then optionally overlays
		/// registry values. Because of this order, the load runs against an object that already
		/// holds defaults. If the load throws, whatever state was reached stays in place. Passing
		/// false gives a pure-default instance, as GetDefaultSettings does.
		/// </summary>
		public VisualGDBSettings(bool loadFromRegistry=true)
		{
			// Every area is a struct field, so each object initializer builds a complete value and
			// copies it in. Tools and Debug are not listed here, so all four tool paths start as
			// null, which is what lets the registry fallback further down fill them.
			Android=new AndroidSettings
			{
				Tweaking=new AndroidSettings.TweakingSettings
				{AlternateGDBServerName="libgdbserver.so", ThreadNamePollPeriod=100, AppStartupTimeoutMsec=10000},
				Integration = new AndroidSettings.IntegrationSettings
				{VSAndroidDirectoryName="AndroidAPK"}
			};

			// Any field not named in these initializers keeps its type's default: false, 0, null,
			// or the enum member with value 0. For example, MemoryExplorer.DefaultSizeFormat
			// starts as Auto and Other.RestartDeviceAfterResetting as Ask. The fill pattern uses
			// unchecked because 0xA5A5A5A5 is a uint literal above int.MaxValue; the cast keeps
			// the same 32 bits as a negative int. DefaultColors uses the six-digit hex,
			// semicolon-separated form that ParseColorList reads.
			Embedded = new EmbeddedSettings
			{
				HardwareRegisters=new EmbeddedSettings.HardwareRegistersSettings { ShowCPURegisters=true,
					LiveModeRefreshPeriod=200, HistorySize=10, ConsolidateAdjacentRegisterReads=true, UseLiveEngineWhenStopped=true, FilterSaveTimeout=2000 },
				MemoryExplorer=new EmbeddedSettings.MemoryExplorerSettings {
					MainCodeSectionName = ".text", MainInitializedDataSectionName = ".data", MainZeroDataSectionName = ".bss", GroupMemoryUsageByFiles = true, GroupMemoryUsageBySections = true, CompareWithPreviousBuild = true,
					ShowAdvancedUtilizationBar=true, UpdateWhenSourceCursorMoves=true
				},
				Other=new EmbeddedSettings.OtherSettings { VerifyMemoryContents = true, StopOnUnsupportedSyscalls = true,
					ParallelizeRegisterUpdatingCommands = true, DisableExceptionsByDefault = true, ActivateOutputPaneWhenProgramming = false, ConfirmMemoryProgramming = true, MaximumFrameworkContentsItemsPerFramework = 5, PrependBSPIncludeDirectories = false, ShowEmptyProjectTemplate = true,
					NRFJProgPostProgrammingDelay = 5000, ImportSourceGroups = true, ConfirmSTM32CubeMXLaunch = true, CMakeObjectPathMax = 240,
					HighlightAuxiliaryCodeLocations = true, ConfirmRegenerationOfConfigurationFiles = true
				},
				LiveVariables = new EmbeddedSettings.LiveVariablesSettings
				{
					DefaultUpdateInterval = 100, Precision = 2, ValueScalingAnchors = "2;5", MaximumStringSize = 32, MaxAutoExpansionDepth = 4, RecentlyChangedTimeout = 5000, TryELFSymbolsForExpressions = true,
					UnusedStackFillPattern = unchecked((int)0xA5A5A5A5), StackBorderWatchSize = 64, DefaultColors="ff0000;0000ff;00ff00;ff00ff;ffa500;00ffff;556b2f;800080", EditValuesWithSingleClick=true, ShowLegend=true,
					RangeFunctions = "min;max;average"
				},
				Profiler = new EmbeddedSettings.ProfilingSettings
				{
					TracePollPeriod = 200, TraceHistorySize = 4096, EmbeddedCoverageServerTimeout = 60000, MaximumCoverageReadoutGap = 20, MaximumCoverageReadoutSize = 131072
				},
				Keil = new EmbeddedSettings.KeilSettings
				{
					ExpandAllComponentGroups = false, ExpandComponentGroupsWhenFiltering = true, RememberComponentExpansionState = true
				}
			};

			// InnerFrameFunctionNames is one semicolon-separated string holding eight names, not a
			// collection. FrameSettings and OtherSettings here are PythonSettings' own nested
			// types, distinct from the same-named types under CommonSettings and EmbeddedSettings.
			Python = new PythonSettings
			{
				Frames = new PythonSettings.FrameSettings {
					CleanupInnerFrames = true,
					HideInternalDebuggingFrames = true,
					InnerFrameFunctionNames = "fast_function;call_function;PyEval_EvalCodeEx;PyEval_EvalCode;exec_statement;_PyEval_EvalFrameDefault;_PyFunction_FastCallKeywords;function_code_fastcall",
					SkipBuiltinEvaluation = true
				},
				Other=new PythonSettings.OtherSettings { CheckSymbolConsistency = true }
			};

			// Units differ between the two values, going by their display text: the port lookup
			// value is 10 seconds, while the post-programming delay is 1000 milliseconds.
			Arduino = new ArduinoSettings { ProgrammingPortLocationTimeout = 10, ESP32PostProgrammingDelay = 1000 };
			// XSCTPathOverride holds the literal %WINDIR% tokens, since nothing in this class
			// expands them. VitisDirectory and ExtraRepositoryDirectories start as null, and
			// XSCTDiagnosticsMode starts as false.
			Seltenex = new SeltenexSettings { XSDBTimeout = 10000, TargetResetDelay = 3000, XSCTPathOverride = "%WINDIR%\\system32;%WINDIR%", EmptyDependencyListThreshold = 5 };
			
			// This struct has no nested groups, and this one initializer assigns all eighteen of
			// its fields. ExpandLocalsByDefault is written out as false even though that is
			// already a bool's default.
			Tracing = new TracingSettings
			{
				SkipSpecialGlobalSymbols=true, MarkTracepointsFavoriteOnAdd=true, ViewEventsAfterApplyingProperties=true, MaximumViewableStringLength=100, ShowTracepointHighlights=true, ShowNewTracepointLinksWhenTracing=true, ShowNewTracepointLinksWhenConfiguring=true,
				RecentTracepointHighlightingPeriod=1000, PopupWidth=800, PopupHeight=400, ActivityBlinkPeriod=150, ViewedTracepointHighlightOpacity=128, OpenReportsAfterSessions=true,
				ExpandLocalsByDefault = false, ShowTracepointsAndEventsInitially = true, ShowSideBarsWhenConfiguring = true, ShowSideBarsWhenTracing = true, TraceUpdateDelayAfterPause = 1000
			};

			// CMakeAPI is not set, so it starts at Auto, member 0. TargetNameStyle is set to
			// DeclaredTargetName, which is also member 0, so that assignment only makes the
			// default explicit. MinimumVersion stays text such as "3.15" rather than a parsed
			// version, and DefaultCMakeToolchainDirectory starts as null.
			CMake = new CMakeSettings
			{
				IngoredCMakeSubfolders=".gradle;VisualGDB;.git;build;.externalNativeBuild", CMakeDebuggerPort = 2000,
				DefaultCMakeGenerator = "Unix Makefiles", CMakeProjectRefreshPeriod = 1000, InitialBreakForCMakeSessions = true,
				DetectAmbiguousTargets = true, TargetNameStyle = SolutionExplorerTargetNameStyle.DeclaredTargetName,
				ResourceDisplayMode = EmbeddedResourceDisplayMode.ShortNames, MinimumVersion = "3.15", ShowLongPathWarnings = true,
				CompositeStatementLimit = 80, DetectToolchainFromCache = true, UsePrebuiltCMakeForLocalBuilds = true
			};

			// CacheSize is in megabytes per its display text, so 5 * 1024 gives 5120 MB.
			// CacheLocation, MbedCacheLocation and ExtraCCacheEnvironment start as null.
			CCache = new CCacheSettings { CacheSize = 5 * 1024 };
			// DefaultRAMSize is kept as text ("4G"), while DefaultImageSize is an int counted in
			// gigabytes. StartupTimeout is in seconds, so 300 is five minutes.
			Qemu = new QemuSettings() { DefaultImageSize = 16, DefaultRAMSize = "4G", TcpHostName = "127.0.0.1", StartupTimeout = 300, SuggestEjectingOSDisc = true };
			// DefaultConfigMode is not set and starts at ConfigMode.Ask. CodeModelQueryArguments
			// holds all the make flags as one string.
			Kernel = new KernelSettings() { AutoEnableJTAGPins = true, PrintkTimingCheckPeriod = 7, UseDNFIfAvailable = true, CodeModelQueryArguments = "-B -n -i",
				PackKernelReleases = true, LiveMemoryEngineTimeout = 500, LiveTracingCommandTimeout = 500, SkipOverInitialUserModeStops = true, SkipReservedNamesInLiveWatch = true, CreateKernelReleaseProjectsOnImport = true
			};

			// Tools and Directories are not initialized, so every executable path under Tools
			// starts as null and EnableWSLHangWorkaround starts as false. DataBreakpointMode is
			// set to WriteOnly explicitly, because the enum's zero member is ReadWrite.
			// ProxyVariable is set to HTTPS rather than the zero member None. Any YesNoAsk field
			// left out, such as Debug.ShowAdvancedMemoryWindows, starts at Ask.
			Common = new CommonSettings
			{
				Build=new CommonSettings.BuildSettings { EnableInlineBuilder = true, UnattendedBuildVariable = "AGENT_WORKFOLDER",  SkippedLibrariesForSymbolSearch = "lsan;asan;tsan"},
				Debug=new CommonSettings.DebugSettings()
				{
					CommandFrozenThresholdMsec=2000, RunGDBInJobObjects=true, BreakTimeoutOnExitMsec=3000, EnableLaunchPatcher = true, WarnIfNoBreakpointsAreHit=true, WarnIfGDBCrashes=true,
					EnableControllingTerminalWorkaround=true, ShowNoRegisterGroupsWarning=true, WarnAboutMissingGDBServer=true, Unescape8BitChars = true, SupportStepIntoSpecific = true, ResolveTypedefs = true,
					DataBreakpointMode = CommonSettings.DataBreakpointMode.WriteOnly, ThreadWindowWorkaroundDelay = 500, PortionedChildQueryWorkaroundTrigger = 100, AllCXXExceptions = "std::exception;std::bad_alloc", ShowPathFixTooltip = true,
					DemangleFrameFunctionNames = true, SupportWatchFormatSpecifiers = true, PreferNatvisOverManagedEvaluators = true, LocateMissingSourceFiles = true, DisassemblyReadingTimeout = 3, ShowDisassemblyTimeoutWarning = true, ShowSlowSymbolLoadTip = true, StopIfAllBreakpointsArePending = true
				},
				Files=new CommonSettings.FileSettings
				{
					BackupMakefiles=true,
					SourceTransferDefaultFileMasks="*.cpp;*.h;*.hpp;*.c;*.cc;*.cxx;*.mak;Makefile;*.txt;*.cmake",
					QtSourceTransferDefaultFileMasks = "*.cpp;*.h;*.hpp;*.pro;*.ui;*.qrc;*.qml;qmldir;*.js;CMakeLists.txt",
					SourceExtensionsToImport="cpp;c;cc;cxx",
					HeaderExtensionsToImport="h;hpp",
					NonUploadableFiles="*.sdf;*.opensdf;*.sprofreport;*.scovreport;*.vc.db",
					NonUploadableDirectories=".vs;.visualgdb;build;CodeDB;VisualGDBCache;.git;.cmake;CMakeFiles",
					AddSettingsFilesToProjects = true, DeployToDifferentTargets = true
				},
				GUI=new CommonSettings.GUISettings
				{
					SilentDeploymentTimeoutMsec=500, EnableCustomActionsMenuForAllVisualGDBProjects=true, FastFileImportThreshold=100, UseCommandWindowFont = true, UseCommandWindowFontForGDBConsole = true, HorizontalListBoxThreshold = 40,
					SuggestedBaudRates="9600;19200;38400;57600;74880;115200", SpecialErrorReportingForRemoteFiles = true, ShowCompletionSuggestionsInSettings = true, RawTerminalTimeLabelFormat = "HH:mm:ss",
					UseCombinedConsoleWindow = true, ShowMEFWarning = true
				},
				GDBSession=new CommonSettings.GDBSessionSettings
				{
					CaseInsensitiveSearchInGDBSession=true, EnableCommandCompletion = true, EnableSignalWarnings = true
				},
				IntelliSense = new CommonSettings.IntelliSenseSettings
				{
					HideErrorsInsideKernelSources = true, EnableClangIntelliSenseByDefault = true, PatchTextManager = true,
					HeaderExtensionsForSymbolSearch = ".h;.hpp;.", RedundantHeaderSearchSubdirectories = "asm;newlib;c++;x86_64-linux-gnu;i686-linux-gnu;arm-linux-gnueabihf;arm-linux-gnueabi",
					NamespacesForSymbolSearch ="std"
				},
				Other=new CommonSettings.OtherSettings
				{
					EnvironmentCheckTimeout = 1000, DownloadThreads=5,
					DeadlockCheckTimeout=0,
					IgnoreDeadlocksWithNoDravidorFrames = true, ShowProductUpdates = true,
					ProxyVariable = ProxyExportMode.HTTPS
				},
				Output=new CommonSettings.OutputSettings
				{
					EnableCustomActionsOutputPane=true, EnableLauncherOutputPane=true, EnableProgramOutputPane=true
				},
				SSH=new CommonSettings.SSHSettings
				{
					IgnoredMismatchingEnvironmentVariables = "_;SSH_CLIENT;TERM;SHELL;SSH_CONNECTION;SSH_TTY;LS_COLORS;LESSOPEN;LESSCLOSE;DISPLAY;PS1",
					MinimalDelayBetweenPtyRequests = 500, CaptureGlobalKeysInSSHConsole=true, SSHSessionCleanupTimeoutMinutes=15, ExecutableExtensions="so;;elf;a", LocateMissingHeadersInPackages = true, DeleteLocalCopiesOfMissingHeaders = true,
					RedundantResyncTimeout = 3000, ClockOffsetTolerance = 60, AllowSimultaneousOutgoingTransfers = true, ValidateDeployedFiles = true, ReconnectionTimeout = 15000, SharedFolderRetestingTimeout = 15000, UploadRetryTimeout = 1000
				},
				Test=new CommonSettings.TestSettings
				{
					TestProcessShutdownTimeout=5000, TestProcessSetupTimeout=15000
				},
				Profiling=new CommonSettings.ProfilingSettings
				{
					KeepRawValgrindReports=false, CodeCoverageHighlightOpacity=50, LiveCodeCoverageMinOpacity = 20, LiveCodeCoverageMaxOpacity = 180, HighlightCodeCoverage = true, MaxCoverageReports = 5, DeleteOldCoverageReportsDuringBackgroundChecks = true
				},
				ProjectLoadChecks = new CommonSettings.ProjectLoadCheckSettings
				{
					CheckRemoteHosts = true, CheckTestFrameworks = true, CheckArduinoPackages = true, CheckImportedProjects = true, CheckEmbeddedPackages = true, CheckBSPLayoutChanges = true, CheckESPIDFCheckouts = true, CheckMbedPackages = true, CheckMSBuildToolchains = true, CheckOldMSBuildProjectFormat = true, CheckNRFConnectPackages = true, CheckPicoSDKCheckouts = true
				}
			};

			// BuildLogMode's type is written with its full namespace. PrioritizeErrors and
			// BuildLogSearchIsCaseSensitive are not listed, so they start as false.
			AdvancedBuild = new AdvancedBuildLogSettings
			{
				BuildLogMode = VisualGDB.Backend.Subsystems.ProjectBuildLogMode.Advanced,
				ColorAdvancedBuildOutput = true,
				ShowErrors = true,
				ShowWarnings = true,
				ShowNotes = true,
				ShowEntityNames = true,
				BuildWindowReactivationTimeout = 1000
			};

			// The checker is created before the registry load and handed this. That works because
			// the checker only stores the reference. Its properties read Android.Tools at call
			// time, so they see whatever the load and any later edits put there.
			AndroidChecks=new AndroidSettingsChecker(this);
			// False for GetDefaultSettings, so a default-only instance never opens the registry.
			if (loadFromRegistry)
			{
				// Any exception from opening the key, from the binder, or from reading the Android
				// subkey lands in the empty catch below. Construction therefore always completes,
				// possibly with only part of the saved values applied.
				try
				{
					// CreateSubKey opens the key if it exists and creates it otherwise, so a first
					// run leaves an empty key behind instead of failing. Save uses the same path.
					RegistryKey settingsKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\VisualKernel\\Settings");
					// The binder receives this instance and the open key. The third argument is
					// null here and in Save.
					RegistrySettingsBinder.LoadFromReg(this, settingsKey, null);
					// The fallback runs only when at least one of the four tool paths is still
					// null after the load. An empty string counts as set and is not replaced.
					if((Android.Tools.ANTPath==null)||(Android.Tools.JDKPath==null)||(Android.Tools.NDKPath==null)||(Android.Tools.SDKPath==null))
						using (RegistryKey androidKey = settingsKey.OpenSubKey("Android"))
						{
							// Android and Tools are fields, not properties, so this assignment
							// changes the stored struct in place. If either became a property,
							// this line would stop compiling, because it would modify a returned
							// copy. `as string` yields null for a missing or non-string value, so
							// ?? keeps an already loaded path and leaves an absent one null.
							Android.Tools.ANTPath = Android.Tools.ANTPath ?? androidKey.GetValue("ANTPath") as string;
							Android.Tools.JDKPath = Android.Tools.JDKPath ?? androidKey.GetValue("JDKPath") as string;
							Android.Tools.SDKPath = Android.Tools.SDKPath ?? androidKey.GetValue("SDKPath") as string;
							// NDKPath is the value UpdateVSEnvironment later exports as
							// ANDROID_NDK_ROOT. The using block disposes the Android subkey once
							// these four reads are done.
							Android.Tools.NDKPath = Android.Tools.NDKPath ?? androidKey.GetValue("NDKPath") as string;
						}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Writes the whole object to the same per-user key the constructor reads. Failures are not
		/// rethrown: they go to MessageDialogs.HandleException, so a caller gets no signal of
		/// whether the save succeeded.
		/// </summary>
		public void Save()
		{
			try
			{
				// GetDefaultSettings runs on every save and builds a complete new default
				// instance. That instance never opens the registry, because it is constructed with
				// false.
				RegistrySettingsBinder.SaveToReg(this, Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\VisualKernel\\Settings"), null, GetDefaultSettings());
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		/// <summary>
		/// Implements IReflectableSettings. It returns false for any field passed in, so this hook
		/// excludes no field.
		/// </summary>
		public bool ShouldSkipReflectingField(FieldInfo fld)
		{
			return false;
		}

		/// <summary>
		/// Each area is a public mutable struct field. Reading one into a local gives a copy, so
		/// edits must go through the full field path, as in settings.Android.Tools.SDKPath = value,
		/// to reach this object.
		/// </summary>
		public AndroidSettings Android;
		public EmbeddedSettings Embedded;
		public PythonSettings Python;
		public ArduinoSettings Arduino;
		public SeltenexSettings Seltenex;
		public TracingSettings Tracing;
		public CMakeSettings CMake;
		public CCacheSettings CCache;
		public QemuSettings Qemu;
		public KernelSettings Kernel;
		/// <summary>
		/// Turns a semicolon-separated list of hex colors into an array with one Color per piece
		/// and never throws for bad entries: an entry that cannot be read becomes Color.Red. The
		/// output length therefore always equals the number of ';'-separated pieces. For example,
		/// "#ff0000; 0000ff;zz" gives (255,0,0), (0,0,255) and Red for the too-short "zz".
		/// </summary>
		public static Color[] ParseColorList(string lst)
		{
			// Local function. The try covers both trimming and hex parsing, so any exception in
			// either step falls through to the red fallback.
			Color ParseColor(string color)
			{
				try
				{
					// Strips leading and trailing '#', spaces and tabs, so "#00ff00", " 00ff00"
					// and "00ff00\t" all become "00ff00". Those characters are kept when they
					// appear inside the string.
					color = color.Trim(new[] { '#', ' ', '\t' });
					// Only the first six characters are read, so "ff000080" yields (255,0,0) and
					// the trailing "80" is ignored. An entry shorter than six characters skips
					// straight to the fallback.
					if (color.Length >= 6)
					{
						// byte.Parse with HexNumber accepts two hex digits in either case. A pair
						// such as "g0" throws FormatException, which the empty catch turns into
						// the red fallback.
						var r = byte.Parse(color.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
						var g = byte.Parse(color.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
						var b = byte.Parse(color.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
						// The three-argument Color.FromArgb sets alpha to 255, so every parsed
						// color is fully opaque.
						return Color.FromArgb(r, g, b);
					}
				}
				catch
				{
				}
				// Reached both for a short entry and after any parse exception, so in the result
				// an invalid entry looks the same as a genuine "ff0000".
				return Color.Red;
			}
			// A null list is treated as empty. "".Split(';') returns one empty element, so null or
			// "" gives a one-element array holding Red, not an empty array. A trailing ';'
			// likewise adds one red entry at the end.
			return (lst ?? "").Split(';').Select(ParseColor).ToArray();
		}
		public CommonSettings Common;
		public AdvancedBuildLogSettings AdvancedBuild;
		/// <summary>
		/// Readonly and assigned once in the constructor to a checker bound to this instance. An
		/// instance made by GetDefaultSettings has its own checker.
		/// </summary>
		public readonly AndroidSettingsChecker AndroidChecks;

		/// <summary>
		/// Groups the general options into nested structs. PageName is a const, and therefore
		/// static, so it is not part of any instance's data. Because every member is a value type,
		/// assigning Common to another variable copies all the nested groups with it.
		/// </summary>
		public struct CommonSettings
		{
			public const string PageName = "General";

			public OtherSettings Other;
			public OutputSettings Output;
			public BuildSettings Build;
			/// <summary>
			/// Tools and Directories get no values in the constructor, so every string in them
			/// starts as null.
			/// </summary>
			public ToolSettings Tools;
			public FileSettings Files;
			public DebugSettings Debug;
			public GUISettings GUI;
			public GDBSessionSettings GDBSession;
			public SSHSettings SSH;
			public IntelliSenseSettings IntelliSense;
			public TestSettings Test;
			public DirectorySettings Directories;
			public ProfilingSettings Profiling;
			public ProjectLoadCheckSettings ProjectLoadChecks;

			/// <summary>
			/// Debugger behaviour options. Fields with PropertyDisplay carry a label and a
			/// description. Several fields, including ThreadWindowWorkaroundDelay,
			/// ShowPathFixTooltip and DemangleFrameFunctionNames, carry no attribute.
			/// </summary>
			public struct DebugSettings
			{
				/// <summary>
				/// The constructor default is 2000 ms, that is two seconds.
				/// </summary>
				[PropertyDisplay("GDB command timeout (msec)", "VisualKernel will show the 'command taking too long to complete' window if running a GDB command exceeds the timeout specified here.")]
				public int CommandFrozenThresholdMsec;
				[PropertyDisplay("Run GDB using job objects", "VisualKernel will run local instances of gdb under job objects guaranteeing that they are terminated when Visual Studio is closed.")]
				public bool RunGDBInJobObjects;
				/// <summary>
				/// The constructor default is 3000 ms.
				/// </summary>
				[PropertyDisplay("Exit break-in timeout (msec)", "If GDB does not respond when exiting debugging and this timeout is exceeded, the GDB process will be terminated with SIGKILL.")]
				public int BreakTimeoutOnExitMsec;
				[PropertyDisplay("Hook 'Start Debugging (F5)'", "If you experience Visual Studio crashes when debugging projects, disable this option and use 'Debug->Start debugging with GDB' to debug your VisualKernel projects.")]
				public bool EnableLaunchPatcher;
				[PropertyDisplay("Warn if no breakpoints are hit", "VisualKernel will show an error dialog allowing to see debug logs if debugged program exits without triggering any breakpoints.")]
				public bool WarnIfNoBreakpointsAreHit;
				[PropertyDisplay("Warn if GDB crashes", "VisualKernel will show an error dialog allowing to see debug logs if the debugger exits unexpectedly.")]
				public bool WarnIfGDBCrashes;
				[PropertyDisplay("Controlling terminal workaround", "VisualKernel will automatically build and use a helper program to set controlling terminal for debugged Linux processes.")]
				public bool EnableControllingTerminalWorkaround;
				[PropertyDisplay("Show 'no register groups' warnings", "VisualKernel show a warning if you have a Registers window open and no register groups selected.")]
				public bool ShowNoRegisterGroupsWarning;
				/// <summary>
				/// Obsolete with its error flag set to true makes any code that names this field
				/// fail to compile. The field itself stays in the struct and remains visible
				/// through reflection, and its TargetType points at SharedIntSettingBinding.
				/// </summary>
				[PropertyDisplay("Minimal delay before an immediate break-in request", "Specifies minimum amount of milliseconds between resuming a GDB session and requesting a break-in.")]
				[Obsolete("Use a static field in GDBSession instead", true)]
				[TargetType(typeof(SharedIntSettingBinding))]
				public int MinimalPauseBetweenResumeAndBreakIn;
				[PropertyDisplay("Warn about missing GDBServer", "VisualKernel will show a warning after testing a cross-toolchain if a GDBServer is missing on the target machine.")]
				public bool WarnAboutMissingGDBServer;
				[PropertyDisplay("Automatically unescape 8-bit characters in strings", "Allows automatically converting expressions like \\200 to the corresponding characters using the system default codepage")]
				public bool Unescape8BitChars;
				[PropertyDisplay("Support 'step into specific' command", "See the StepIntoSpecific.xml file for call instruction templates")]
				public bool SupportStepIntoSpecific;
				/// <summary>
				/// The constructor does not set this field, so it starts at Ask, YesNoAsk's zero
				/// member. RememberQuickDebugSources and UseProjectSettingsWhenAttaching start the
				/// same way.
				/// </summary>
				[PropertyDisplay("Show advanced memory windows", "Replaces the default 'memory' windows with the advanced ones optimized for cross-platform debugging")]
				public YesNoAsk ShowAdvancedMemoryWindows;
				[PropertyDisplay("Remember Quick Debug Sources", "Remember the source files opened during a Quick Debug session and re-open them next time")]
				public YesNoAsk RememberQuickDebugSources;
				[PropertyDisplay("Resolve Typedefs for Type Visualizers", "If this setting is enabled, VisualKernel will automatically resolve typedefs when trying to visualize types like std::vector. This will result in a slight extra delay each time you view a variable value.")]
				public bool ResolveTypedefs;
				[PropertyDisplay("Use Startup Project Settings when Attaching", "VisualKernel will automatically use settings like path mapping from the startup project when attaching to Linux processes via Debug->Attach.")]
				public YesNoAsk UseProjectSettingsWhenAttaching;
				/// <summary>
				/// The field and its enum type share a name, so the type is written with the
				/// CommonSettings qualifier. The constructor sets WriteOnly rather than the zero
				/// member ReadWrite.
				/// </summary>
				[PropertyDisplay("Data breakpoint mode", "Specifies the default mode for data breakpoints")]
				public CommonSettings.DataBreakpointMode DataBreakpointMode;
				/// <summary>
				/// Set to 500 in the constructor, with no display attribute.
				/// </summary>
				public int ThreadWindowWorkaroundDelay;
				[PropertyDisplay("Large Array Threshold", "Specifies the minimum amount of array children that will trigger separate subrange queries")]
				public int PortionedChildQueryWorkaroundTrigger;
				[PropertyDisplay("Recognize Type Cast in Natvis Expressions", "Treats '(identifier)' constructs in Natvis expressions as type cast.")]
				public bool TreatBracketedNatvisExpressionsAsCast;

				/// <summary>
				/// Holds a semicolon-separated list. The default has two entries: std::exception
				/// and std::bad_alloc.
				/// </summary>
				[PropertyDisplay("All C++ Exceptions", "Specifies all C++ exceptions displayed in the Signals & Catchpoints window.")]

				public string AllCXXExceptions;
				public bool ShowPathFixTooltip;
				public bool DemangleFrameFunctionNames;
				[PropertyDisplay("Find Referenced Projects Recursively", "Specifies whether VisualKernel will recursively look for referenced projects when starting debug sessions.")]
				public bool FindProjectReferencesRecursively;
				public bool SupportWatchFormatSpecifiers;
				public bool PreferNatvisOverManagedEvaluators;
				[PropertyDisplay("Locate Missing Source Files", "If enabled, VisualKernel will show source file search dialog when gdb refers to source files that are not physically present")]
				public bool LocateMissingSourceFiles;
				[PropertyDisplay("Ignore Inline GDB Stub Output", "Do not show the \"Inline GDB Stub Output\" window when the gdb stub sends inline output to gdb")]
				public bool IgnoreInlineGDBStubOutput;
				/// <summary>
				/// The constructor default is 3, and the paired ShowDisassemblyTimeoutWarning
				/// defaults to true.
				/// </summary>
				public int DisassemblyReadingTimeout;
				public bool ShowDisassemblyTimeoutWarning;
				public bool ShowSlowSymbolLoadTip;
				[PropertyDisplay("Show both decimal and hexadecimal Values", "Allows showing both decimal and hexadecimal values in the Watch windows")]
				public bool ShowHexAndDecValues;
				/// <summary>
				/// ValueGroupSeparator starts as null because the constructor leaves it unset, and
				/// ShowHexAndDecValues likewise starts as false.
				/// </summary>
				[PropertyDisplay("Digit Group Separator", "Enables separators between digit groups in the Watch windows (e.g. '123 456' instead of '123456')")]
				public string ValueGroupSeparator;
				[PropertyDisplay("Stop if All Breakpoints are Pending", "If enabled, VisualKernel will stop in entry point if none of the set breakpoints managed to resolve")]
				public bool StopIfAllBreakpointsArePending;
			}

			/// <summary>
			/// Member order fixes the default: ReadWrite is 0, so any field of this type that is
			/// never assigned holds ReadWrite.
			/// </summary>
			public enum DataBreakpointMode
			{
				ReadWrite, ReadOnly, WriteOnly
			}

			/// <summary>
			/// Used by GUISettings.CustomShortcutScope, which the constructor does not set, so it
			/// starts at AllProjects.
			/// </summary>
			public enum ProjectScopeFilter
			{
				AllProjects,
				StartupProject,
				ActiveProject
			}

			/// <summary>
			/// The three symbol-search strings are semicolon-separated in the defaults.
			/// HeaderExtensionsForSymbolSearch keeps a leading dot on each entry (".h;.hpp;.").
			/// IncludeSyncExclusionMask starts as null.
			/// </summary>
			public struct IntelliSenseSettings
			{
				[PropertyDisplay("Hide errors in Linux Kernel Sources", "Hide Clang IntelliSense errors inside Linux Kernel sources when developing kernel modules")]
				public bool HideErrorsInsideKernelSources;

				/// <summary>
				/// The description is built by concatenating two literals. The compiler folds them
				/// into one constant, which is what attribute arguments require.
				/// </summary>
				[PropertyDisplay("Enable Clang IntelliSense by default", "This option controls the default state of Clang-based IntelliSense for VisualKernel projects. " +
					"Individual projects can override this setting.")]
				[TargetType(typeof(BoolTriggerBinding))]
				public bool EnableClangIntelliSenseByDefault;

				[PropertyDisplay("Highlight syntax of 'Makefile' files", "This option enables hooking the Visual Studio text manager to support syntax highlighting for 'Makefile' files.")]
				public bool PatchTextManager;
				[PropertyDisplay("Excluded Files for Header Sync", "Specifies file masks (e.g. *.o;*.dep) that will not be transferred when downloading remote include directories.")]

				public string IncludeSyncExclusionMask;
				[PropertyDisplay("Header Extensions for Symbol Search", "Specifies the extensions of the files (e.g. .h) that will be searched when resolving 'undefined symbol' errors. Specify '*' to search all files.")]
				public string HeaderExtensionsForSymbolSearch;
				[PropertyDisplay("Redundant Header Search Directories", "Specifies the subdirectories that will be ignored if the undefined symbols are found elsewhere.")]
				public string RedundantHeaderSearchSubdirectories;
				[PropertyDisplay("Symbol Search Namespaces", "Specifies the namespaces to check when looking up symbols in header files.")]
				public string NamespacesForSymbolSearch;
			}
			/// <summary>
			/// OtherSettings.ActionOnToolchainTestCancel is not set in the constructor, so it
			/// starts at Ask.
			/// </summary>
			public enum ToolchainTestFailureAction
			{
				Ask, SaveChanges, IgnoreChanges
			}

			/// <summary>
			/// EnvironmentCheckTimeout defaults to 1000 and DownloadThreads to 5. Strings not named
			/// in the constructor, such as LinuxSubsystemInterface, start as null.
			/// </summary>
			public struct OtherSettings
			{
				[PropertyDisplay("Environment check timeout", "Specifies the timeout, in milliseconds, for the 'env' command when checking environment consistency.")]
				public int EnvironmentCheckTimeout;
				[PropertyDisplay("Parallel download threads", "VisualKernel will download toolchains and BSPs using this amount of parallel threads.")]
				public int DownloadThreads;
				[PropertyDisplay("Action when toolchain test is canceled", "Specifies what to do when the toolchain test is canceled")]
				public ToolchainTestFailureAction ActionOnToolchainTestCancel;
				/// <summary>
				/// Set to 0 explicitly in the constructor, with no display attribute.
				/// </summary>
				public int DeadlockCheckTimeout;
				[PropertyDisplay("Ignore deadlocks with no Syprogs frames", "Specifies whether to ignore deadlocks that don't directly involve any Dravidor extensions")]
				public bool IgnoreDeadlocksWithNoDravidorFrames;
				[PropertyDisplay("Don't synchronize folders on project load", "This option allows disable of folder synchronization during solution load")]
				public bool DisableLoadTriggeredSynchronizedFolders;
				[PropertyDisplay("Check for missing toolchain profiles", "This option allows checking for missing toolchain profiles for MSBuild projects")]
				public YesNoAsk RebuildMissingToolchainProfiles;
				/// <summary>
				/// Proxy, ProxyUserName and ProxyPassword all start as null. ProxyVariable defaults
				/// to HTTPS in the constructor.
				/// </summary>
				[PropertyDisplay("Proxy Server", "Specifies the proxy server used to download packages. E.g. localproxy:8080")]
				public string Proxy;
				[PropertyDisplay("Proxy Server User Name", "Specifies the optional user name for the proxy server")]
				public string ProxyUserName;
				[PropertyDisplay("Proxy Server Password", "Specifies the optional password for the proxy server")]
				public string ProxyPassword;
				[PropertyDisplay("Proxy Server Variable", "Allows exporting proxy server settings to environment variables. Useful with git and other similar tools.")]
				public ProxyExportMode ProxyVariable;
				public bool ShowProductUpdates;
				public bool IgnoreSourceControlRenamingErrors;
				[PropertyDisplay("Linux Subsystem Network Interface", "Allows explicitly specifying the network interface used by WSL")]
				public string LinuxSubsystemInterface;
				[PropertyDisplay("Auto-refresh Live Watch", "Automatically refresh Live Watches when the session is stopped")]
				public bool AutoRefreshVisualWatch;

			}

			/// <summary>
			/// The constructor turns on the three output panes but leaves EnableVerboseOutput
			/// false. That field alone is bound through AlternateBoolOptionBinding.
			/// </summary>
			public struct OutputSettings
			{
				[PropertyDisplay("Enable verbose output", "VisualKernel will show additional diagnostic information when building and launching your projects.")]
				[TargetType(typeof(AlternateBoolOptionBinding))]
				public bool EnableVerboseOutput;
				[PropertyDisplay("Remember program output", "VisualKernel will show the program output in the \"Output\" window.")]
				public bool EnableProgramOutputPane;
				[PropertyDisplay("Remember launcher output", "VisualKernel will show the launcher output in the \"Output\" window.")]
				public bool EnableLauncherOutputPane;
				[PropertyDisplay("Remember custom actions output", "VisualKernel will show the custom actions output in the \"Output\" window.")]
				public bool EnableCustomActionsOutputPane;
			}

			/// <summary>
			/// UseLegacyBuildDirectories starts as false. UnattendedBuildVariable holds the name of
			/// an environment variable, "AGENT_WORKFOLDER" by default, not its value.
			/// </summary>
			public struct BuildSettings
			{
				[PropertyDisplay("Enable inline project builder", "When this option is enabled, VisualKernel project builder will run within Visual Studio process. This increases build performance by caching SSH connections.")]
				public bool EnableInlineBuilder;
				[PropertyDisplay("Unattended build variable", "Specifies the environment variable used to detect unattended builds (e.g. under TFS)")]
				public string UnattendedBuildVariable;
				[PropertyDisplay("Skipped Libraries for Symbol Search", "Specifies the names of libraries to skip when resolving the 'undefined reference' errors")]
				public string SkippedLibrariesForSymbolSearch;
				[PropertyDisplay("Use Legacy Build Directories", "Specifies whether to use legacy names for build directories (e.g. 'VisualGDB\\Debug' instead of 'build\\VisualGDB\\Debug')")]
				public bool UseLegacyBuildDirectories;
			}

			/// <summary>
			/// The constructor sets none of these fields, so each path starts as null and the WSL
			/// workaround as false until the registry load supplies values.
			/// </summary>
			public struct ToolSettings
			{
				[PropertyDisplay("Full path to cmake.exe", "Specifies the location of the CMake executable. CMake can be used as a build subsystem instead of GNU Make.")]
				public string CMakeLocation;
				[PropertyDisplay("Full path to ccache.exe", "Specifies the location of the CCache executable.")]
				public string CCacheLocation;
				[PropertyDisplay("Full path to vagrant.exe", "Specifies the location of the Vagrant executable.")]
				public string VagrantLocation;
				[PropertyDisplay("Full path to xming.exe", "Specifies the location of the XMing executable. XMing is required to debug graphical (X11) Linux applications under Windows.")]
				public string XMingLocation;
				[PropertyDisplay("Additional environment for 'vagrant up'", "Specifies the additional environment for starting Vagrant machines.")]
				public string VagrantEnvironment;
				[PropertyDisplay("Python directory", "Specifies the path to Python used by mbed")]
				public string PythonLocation;
				[PropertyDisplay("Full path to git.exe", "Specifies the path to Git used by mbed")]
				public string GitLocation;
				[PropertyDisplay("Full path to wsl.exe", "Specifies the path to wsl.exe for the Windows Subsystem for Linux")]
				public string WSLExeLocation;
				[PropertyDisplay("Full path to Qt Designer", "Specifies the path to the Qt Designer executable (designer.exe) that will be used to edit the .ui files in CMake projects")]
				public string QtDesignerLocation;
				[PropertyDisplay("Full path to nrfjprog.exe", "Specifies the path to the nrfjprog executable")]
				public string NRFJProgLocation;
				[PropertyDisplay("Enable workaround for hanging WSL commands", "Enables this setting if WSL commands freeze randomly during heavy workloads")]
				public bool EnableWSLHangWorkaround;
			}

			/// <summary>
			/// MaxMakefileItemsPerLine starts at 0, which its description treats as unlimited.
			/// DeployStaticLibraries starts as false.
			/// </summary>
			public struct FileSettings
			{
				[PropertyDisplay("Create .old files", "VisualKernel will create backups of your makefiles before modifying them.")]
				[TargetType(typeof(BoolOptionBinding))]
				public bool BackupMakefiles;
				[PropertyDisplay("Max. items per Makefile line", "Specifies the maximum amount of items (e.g. files) per single Makefile line before appending \"\\\" and continuing on the next line. Specify 0 for unlimited.")]
				[TargetType(typeof(MaxMakefileItemsPerLineBinding))]
				public int MaxMakefileItemsPerLine;
				/// <summary>
				/// The default lists ten masks separated by ';'. The Qt default below also has ten.
				/// </summary>
				[PropertyDisplay("File masks for source transfer", "These file masks are used by VisualKernel as the default file masks for new source transfer commands.")]
				public string SourceTransferDefaultFileMasks;
				[PropertyDisplay("Default file masks for Qt source transfer", "These file masks are used by VisualKernel as the default file masks for new Qt source transfer commands.")]
				public string QtSourceTransferDefaultFileMasks;
				/// <summary>
				/// These extensions have no dot or wildcard ("cpp;c;cc;cxx"), unlike the masks
				/// above and unlike HeaderExtensionsForSymbolSearch.
				/// </summary>
				[PropertyDisplay("Source extensions to import", "The files with extensions listed here will be imported to the 'Source Files' folder when importing projects.")]
				public string SourceExtensionsToImport;
				[PropertyDisplay("Header extensions to import", "The files with extensions listed here will be imported to the 'Header Files' folder when importing projects.")]
				public string HeaderExtensionsToImport;
				[PropertyDisplay("Add .vkrnlsettings files to Solution Explorer", "Specifies whether VisualKernel should add its settings files to Solution Explorer. This will automatically add them to source control.")]
				public bool AddSettingsFilesToProjects;
				[PropertyDisplay("Non-uploadable files", "Specifies file masks to skip during source uploading")]
				public string NonUploadableFiles;
				[PropertyDisplay("Non-uploadable subdirectories", "Specifies subdirectory name masks to skip during source uploading")]
				public string NonUploadableDirectories;
				[PropertyDisplay("Deploy Static Libraries", "Specifies whether static libraries (with .a extension) referenced by the debugged project should be deployed.")]
				public bool DeployStaticLibraries;
				[PropertyDisplay("Deploy to Different Targets", "If this option is disabled, VisualKernel will skip deploying dependent libraries that are not deployed to the same remote host as the main project.")]
				public bool DeployToDifferentTargets;
			}

			/// <summary>
			/// Fields not named in the constructor, such as MaxLogLines and
			/// UseBlackWhiteConsoleColorScheme, start at zero or false. SuggestedBaudRates holds
			/// six rates in one ';' string.
			/// </summary>
			public struct GUISettings
			{
				[PropertyDisplay("Deployment progress dialog threshold", "If binary deployment takes more than the specified time, a deployment progress dialog will be shown.")]
				public int SilentDeploymentTimeoutMsec;
				[PropertyDisplay("Show custom actions menu even if no custom actions are defined", "VisualKernel will show the custom actions menu even if no custom actions are defined for the active project.")]
				public bool EnableCustomActionsMenuForAllVisualGDBProjects;
				[PropertyDisplay("Fast file import threshold", "VisualKernel will import projects with more files than this value by editing .vc(x)proj files directly.")]
				public int FastFileImportThreshold;
				[PropertyDisplay("Use classic black and white color scheme for consoles", "Use black background and white text for console tool windows instead of theme colors.")]
				public bool UseBlackWhiteConsoleColorScheme;
				[PropertyDisplay("Console/log buffer size (lines)", "Specifies the maximum size of the data remembered in the Remote Program Console")]
				public int MaxLogLines;
				[PropertyDisplay("Use 'Command Window' font for output windows", "Allows using the font specified in Tools->Options->Fonts and Colors->Command Window for the 'Program Output' and 'GDBServer Output' windows")]
				public bool UseCommandWindowFont;
				[PropertyDisplay("Use 'Command Window' font for gdb session", "Allows using the font specified in Tools->Options->Fonts and Colors->Command Window for the 'GDB Session' windows")]
				public bool UseCommandWindowFontForGDBConsole;
				[PropertyDisplay("Synchronize GUI state between instances", "Allows synchronizing GUI state like Project Properties window location between several running instances of VisualGDB.")]
				public bool SynchronizeGUIStateBetweenInstances;
				[PropertyDisplay("Horizontal List Box Threshold", "Specifies the maximum total length of all suggestions for a setting for it to be shown as a horizontal list box.")]
				public int HorizontalListBoxThreshold;
				public bool ShowVerticalScrollBarInRawTerminal;
				public string SuggestedBaudRates;
				[PropertyDisplay("Error Reporting Workaround for Remote Files", "Enables a special workaround for reporting build errors for remote files that will prevent Visual Studio from treating them as invalid paths.")]
				public bool SpecialErrorReportingForRemoteFiles;
				[PropertyDisplay("Show Suggestion Popups in Settings", "Enables IntelliSense-like suggestion popups when editing VisualKernel settings.")]
				public bool ShowCompletionSuggestionsInSettings;
				[PropertyDisplay("Show Custom Shortcuts from", "Allows selecting the projects queried for Custom Shortcuts in multi-project solutions.")]
				public ProjectScopeFilter CustomShortcutScope;
				/// <summary>
				/// "HH:mm:ss" is a .NET custom format string: 24-hour hours, then minutes and
				/// seconds, so a time of 14:05:09 prints as "14:05:09".
				/// </summary>
				[PropertyDisplay("Raw Terminal Time Format", "Specifies time format for the Raw Terminal when the timing mode is enabled.")]
				public string RawTerminalTimeLabelFormat;
				[PropertyDisplay("Use Combined Output Window", "Combines Program Console, GDBServer Console and Inline GDB Stub Output into one tabbed window.")]
				public bool UseCombinedConsoleWindow;
				[PropertyDisplay("Show MEF Warning", "Shows the MEF warning if VisualKernel cannot connect to the smart tag backend.")]
				public bool ShowMEFWarning;
			}

			/// <summary>
			/// FilterGDBSessionSearchResults and ShowGDBTimingBar start as false.
			/// EnableCommandCompletion, set to true, has no display attribute.
			/// </summary>
			public struct GDBSessionSettings
			{
				[PropertyDisplay("Auto-filter search results", "Show only matching lines when searching in GDB Session window")]
				public bool FilterGDBSessionSearchResults;
				[PropertyDisplay("Case insensitive search", "Case-insensitive search in GDB Session window")]
				public bool CaseInsensitiveSearchInGDBSession;
				[PropertyDisplay("Show command timing", "GDB Session window will display the command timings")]
				public bool ShowGDBTimingBar;
				public bool EnableCommandCompletion;
				[PropertyDisplay("Warn about signal settings", "VisualKernel will show a warning when trying to change the handling of breakpoint-related signals")]
				public bool EnableSignalWarnings;
			}

			/// <summary>
			/// SSHSettings.HeaderCacheSyncMode is not set in the constructor, so it starts at
			/// ReloadMismatching, the zero member.
			/// </summary>
			public enum HeaderCacheSyncMode
			{
				ReloadMismatching, ReloadAll, ReloadMissing
			}

			/// <summary>
			/// ExtraPtyRequestDelay starts at 0 while MinimalDelayBetweenPtyRequests is 500. The
			/// two fields use different TargetType bindings, FirstIntOptionBinding and
			/// SecondIntOptionBinding.
			/// </summary>
			public struct SSHSettings
			{
				[PropertyDisplay("SSH inactivity timeout (minutes)", "VisualKernel will automatically close background SSH sessions after they are inactive (i.e. no debugging or console open) for the amount of time specified here.")]
				public int SSHSessionCleanupTimeoutMinutes;
				[PropertyDisplay("Intercept global key combinations", "Specifies whether the global key combinations (e.g. Ctrl-O) typed in the SSH console window will be captured and sent to the remote machine.")]
				public bool CaptureGlobalKeysInSSHConsole;
				[PropertyDisplay("Minimal delay between PTY requests", "Specifies the minimal delay inserted between two consecutive SSH PTY requests (msec). A value above 300 is recommended as a workaround for OpenSSH bugs.")]
				[TargetType(typeof(SecondIntOptionBinding))]
				public int MinimalDelayBetweenPtyRequests;
				[PropertyDisplay("Extra delay before PTY requests", "Specifies additional delay that will be inserted before each PTY request. Try setting it to 500 or higher if you encounter PTY-related errors.")]
				[TargetType(typeof(FirstIntOptionBinding))]
				public int ExtraPtyRequestDelay;
				/// <summary>
				/// The default holds eleven ';'-separated names, the first being a bare underscore.
				/// </summary>
				[PropertyDisplay("Ignored mismatching environment vars", "Specifies the variable names that will be excluded from variable comparison between interactive and manual mode")]

				public string IgnoredMismatchingEnvironmentVariables;
				[PropertyDisplay("Executable Extensions", "File extensions that will have the executable bit set on uploading via SSH (use the -ext1;-ext2;* syntax to specify exceptions)")]
				public string ExecutableExtensions;
				[PropertyDisplay("Locate Missing Headers in Packages", "Allows finding (with 'apt-file' or 'yum whatprovides') and installing packages that provide missing header files")]
				public bool LocateMissingHeadersInPackages;
				[PropertyDisplay("Log DravidorSync Transfers", "Enables logging DravidorSync transfers to DravidorSync.log files")]
				public bool LogDravidorSyncTransfers;

				[PropertyDisplay("Header Cache Synchronization Mode", "Specifies the behavior for synchronizing header directories")]
				public HeaderCacheSyncMode HeaderCacheSyncMode;
				[PropertyDisplay("Delete Missing Headers when Synchronizing", "If enabled, synchronizing header directories will delete local copies of headers that were deleted on the remote side")]
				public bool DeleteLocalCopiesOfMissingHeaders;
				[PropertyDisplay("Redundant Directory Synchronization Timeout", "If set to non-zero, synchronizing the same Linux directory again within the specified amount of milliseconds will be skipped")]
				public int RedundantResyncTimeout;
				/// <summary>
				/// The constructor default is 60 seconds. Its description reserves -1 to turn the
				/// check off.
				/// </summary>
				[PropertyDisplay("Clock Offset Tolerance", "Specifies the value (in seconds) of the acceptable clock difference between the Windows machine and Linux machines. Set to -1 to disable clock offset checks.")]
				public int ClockOffsetTolerance;
				[PropertyDisplay("Allow Simultaneous Outgoing Transfers", "Specifies whether to allow multiple simultaneous outgoing directory transfers to the same host (e.g. when building multiple projects). Enabling this may reduce SSH reliability")]
				public bool AllowSimultaneousOutgoingTransfers;
				[PropertyDisplay("Validate Deployed Files", "Enables automatic checking of target file sizes after deploying them.")]
				public bool ValidateDeployedFiles;
				/// <summary>
				/// The constructor default is 15000 ms, that is 15 seconds, the same as
				/// SharedFolderRetestingTimeout.
				/// </summary>
				[PropertyDisplay("No Reconnection Timeout", "If set, a canceled connection attempt to a remote host will automatically cancel any future connections within this time frame. The value is in milliseconds.")]
				public int ReconnectionTimeout;
				[PropertyDisplay("Shared Folder Retesting Timeout", "If set, VisualKernel will not retest the shared folder connection, if it was successfully tested recently.")]
				public int SharedFolderRetestingTimeout;
				[PropertyDisplay("Upload Retry Timeout", "Specifies the timeout, in milliseconds, for retrying uploads of local files that are in use by other processes.")]
				public int UploadRetryTimeout;
			}

			/// <summary>
			/// TestFrameworkDirectory starts as null. The two timeouts default to 5000 and 15000.
			/// </summary>
			public struct TestSettings
			{
				[PropertyDisplay("Test frameworks directory", "Specifies the directory where VisualKernel will store the test frameworks")]
				[TargetType(typeof(ActionTriggerBinding))]
				public string TestFrameworkDirectory;
				[PropertyDisplay("Target Shutdown Time-out", "Specifies the time to wait for the test process to exit gracefully before gathering coverage data")]
				public int TestProcessShutdownTimeout;
				[PropertyDisplay("Test Host Setup Timeout", "Specifies the time to wait for the test host to initialize when debugging tests")]
				public int TestProcessSetupTimeout;
			}

			/// <summary>
			/// Both directories start as null because the constructor does not initialize
			/// Directories at all.
			/// </summary>
			public struct DirectorySettings
			{
				public string ProjectTemplateDirectory;
				public string CustomActionTemplateDirectory;
			}

			/// <summary>
			/// Highlight opacity defaults to 50, and live coverage opacity runs from 20 to 180.
			/// KeepRawCoverageReports starts as false and DelayBeforeValgrindVgdb as 0.
			/// </summary>
			public struct ProfilingSettings
			{
				public bool KeepRawValgrindReports;
				public bool KeepRawCoverageReports;
				public int CodeCoverageHighlightOpacity;
				public int LiveCodeCoverageMinOpacity;
				public int LiveCodeCoverageMaxOpacity;
				public bool HighlightCodeCoverage;
				[PropertyDisplay("Max. coverage reports per project", "If this is not zero, VisualKernel will remove old coverage reports for projects when new reports are created.")]
				public int MaxCoverageReports;
				[PropertyDisplay("Aggressive cleanup of old reports", "If this option is enabled, VisualKernel will remove old coverage reports on each background check for new reports.")]
				public bool DeleteOldCoverageReportsDuringBackgroundChecks;
				[PropertyDisplay("Delay before starting valgrind's vgdb tool", null)]
				public int DelayBeforeValgrindVgdb;
			}

			/// <summary>
			/// The constructor sets all twelve of these checks to true.
			/// </summary>
			public struct ProjectLoadCheckSettings
			{
				public bool CheckRemoteHosts;
				public bool CheckTestFrameworks;
				public bool CheckArduinoPackages;
				public bool CheckImportedProjects;
				public bool CheckEmbeddedPackages;
				[PropertyDisplay("Check BSP layout changes", null)]
				public bool CheckBSPLayoutChanges;
				[PropertyDisplay("Check missing ESP-IDF checkouts", null)]
				public bool CheckESPIDFCheckouts;
				public bool CheckMbedPackages;
				[PropertyDisplay("Check MSBuild toolchains", null)]
				public bool CheckMSBuildToolchains;
				[PropertyDisplay("Check old project layout", null)]
				public bool CheckOldMSBuildProjectFormat;
				[PropertyDisplay("Check NRFConnect checkouts", null)]
				public bool CheckNRFConnectPackages;
				[PropertyDisplay("Check Raspberry Pi Pico SDK checkouts", null)]
				public bool CheckPicoSDKCheckouts;
			}
		}

		/// <summary>
		/// DisplayLabel gives each member its shown text. A field of this type left unassigned
		/// would be None, but OtherSettings.ProxyVariable is set to HTTPS.
		/// </summary>
		public enum ProxyExportMode
		{
			[DisplayLabel("none")]
			None,
			[DisplayLabel("https_proxy")]
			HTTPS,
			[DisplayLabel("http_proxy")]
			HTTP,
			[DisplayLabel("https_proxy and http_proxy")]
			Both
		}

		/// <summary>
		/// Auto is member 0, which is the value CMakeSettings.CMakeAPI starts with because the
		/// constructor leaves it out.
		/// </summary>
		public enum CMakeAPIType
		{
			Auto,
			FileAPI,
			ServerAPI
		}
		/// <summary>
		/// All string lists here are ';'-separated. IngoredCMakeSubfolders defaults to five names
		/// and CMakeDebuggerPort to 2000.
		/// </summary>
		public struct CMakeSettings
		{
			public const string PageName = "CMake";
			[PropertyDisplay("Ignored Subfolders in CMake View", "Specifies subfolder names ignored when opening CMake projects")]
			public string IngoredCMakeSubfolders;

			[PropertyDisplay("CMake debugging port", "Specifies the TCP port used for stepping through CMake build scripts.")]
			public int CMakeDebuggerPort;

			[PropertyDisplay("Default Project Generator", "Specifies the default project generator for CMake projects")]
			public string DefaultCMakeGenerator;

			[PropertyDisplay("Toolchain File Directory", "Specifies the default directory where VisualGDB will search for the CMake toolchain files")]
			public string DefaultCMakeToolchainDirectory;

			[PropertyDisplay("CMake Server Refresh Period", "Specifies how often VisualKernel will check with CMake Server if the underlying project has been updated")]
			public int CMakeProjectRefreshPeriod;
			[PropertyDisplay("Stop at first CMake Statement", "Specifies whether the CMake debugger should stop at the first executed Cmake statement")]
			public bool InitialBreakForCMakeSessions;
			[PropertyDisplay("API for querying CMake state", "Specifies the method used to query the internal CMake state")]
			public CMakeAPIType CMakeAPI;
			[PropertyDisplay("Detect Ambiguous Target Definitions", "Enables checking of advanced CMake projects for ambiguously defined targets and suggesting custom target schemas")]
			public bool DetectAmbiguousTargets;
			[PropertyDisplay("Target Names in Solution Explorer", "Specifies whether Solution Explorer will show file names (e.g. libMyLibrary.a) or declared target names (e.g. MyLibrary) for library targets")]
			public SolutionExplorerTargetNameStyle TargetNameStyle;
			[PropertyDisplay("Embedded Resource Display Mode", "Specifies how the embedded resources will be displayed in Solution Explorer")]
			public EmbeddedResourceDisplayMode ResourceDisplayMode;
			[PropertyDisplay("cmake_minimum_required() value", "Specifies the value of cmake_minimum_required() in generated CMakeLists.txt files")]
			public string MinimumVersion;
			[PropertyDisplay("Show warnings for long paths", "If enabled, VisualKernel will show warnings when discovering object files exceeding maximum allowed path length")]
			public bool ShowLongPathWarnings;
			[PropertyDisplay("Max. Composite Statement Length", "Specifies the maximum length, in characters, of a composite statement before it is broken down into one token per line")]
			public int CompositeStatementLimit;
			[PropertyDisplay("Detect IntelliSense Toolchain from Cache", "Enables scanning CMake variable cache for variables that could indicate a manually overridden GCC path, and uses them to compute toolchain path for IntelliSense")]
			public bool DetectToolchainFromCache;
			[PropertyDisplay("Use pre-built CMake for Local Builds", "If enabled, VisualKernel will always use the pre-built Dravidor fork of CMake for locally built projects")]
			public bool UsePrebuiltCMakeForLocalBuilds;
		}

		/// <summary>
		/// DeclaredTargetName is member 0, matching the value the constructor assigns explicitly.
		/// </summary>
		public enum SolutionExplorerTargetNameStyle
		{
			DeclaredTargetName,
			PhysicalFileName
		}

		/// <summary>
		/// ShortNames is member 0, and DisplayLabel shows it as "Resource Names".
		/// </summary>
		public enum EmbeddedResourceDisplayMode
		{
			[DisplayLabel("Resource Names")]
			ShortNames,
			[DisplayLabel("File Names")]
			FileNames
		}

		/// <summary>
		/// Both fields are set in the constructor, to 10 and 1000.
		/// </summary>
		public struct ArduinoSettings
		{
			public const string PageName = "Arduino";
			[PropertyDisplay("Programming port location timeout", "Specifies time-out in seconds for locating the programming port after resetting the board into the programming mode")]
			public int ProgrammingPortLocationTimeout;
			[PropertyDisplay("Delay between esptool and OpenOCD", "Specifies the delay in milliseconds between programming ESP32 using esptool and launching OpenOCD")]
			public int ESP32PostProgrammingDelay;
		}

		/// <summary>
		/// Ask is member 0, so every YesNoAsk field that the constructor omits, such as
		/// Embedded.Other.HookCompareSections, starts as Ask.
		/// </summary>
		public enum YesNoAsk
		{
			Ask, Yes, No
		}

		/// <summary>
		/// Ask is member 0, so KernelSettings.DefaultConfigMode starts there.
		/// </summary>
		public enum ConfigMode
		{
			Ask,
			Menuconfig,
			XConfig
		}

		/// <summary>
		/// PrintkTimingCheckPeriod, defaulting to 7, and SkipOverInitialUserModeStops have no
		/// display attribute. The two live timeouts both default to 500.
		/// </summary>
		public struct KernelSettings
		{
			public const string PageName = "Linux Kernel";
			[PropertyDisplay("Configure Kernels using", "Specifies the configuration mode used for advanced kernel projects.")]
			public ConfigMode DefaultConfigMode;
			[PropertyDisplay("Auto-enable JTAG pins", "Specifies whether to automatically enable JTAG when debugging supported embedded devices.")]
			public bool AutoEnableJTAGPins;
			public int PrintkTimingCheckPeriod;
			[PropertyDisplay("Use dnf instead of yum", "Specifies whether to ues the dnf package manager instead of yum when it is available.")]
			public bool UseDNFIfAvailable;
			[PropertyDisplay("Code model querying arguments", "Specifies the arguments passed to GNU make in order to obtain the kernel code model.")]
			public string CodeModelQueryArguments;
			[PropertyDisplay("Pack Kernel Releases", "Specifies whether to pack cached kernel releases into single files to improve performance.")]
			public bool PackKernelReleases;
			[PropertyDisplay("Live Memory Engine Timeout", "Specifies time timeout, in milliseconds, for running the live watch requests.")]
			public int LiveMemoryEngineTimeout;
			[PropertyDisplay("Live Tracing Command Timeout", "Specifies time timeout, in milliseconds, for running the live tracing requests.")]
			public int LiveTracingCommandTimeout;
			public bool SkipOverInitialUserModeStops;
			[PropertyDisplay("Skip Reserved Names in Live Watch", "If enabled, Live Watch will not include variables starting with '__'.")]
			public bool SkipReservedNamesInLiveWatch;
			[PropertyDisplay("Create Kernel Release Project on Import", "Automatically create kernel release projects for Solution Explorer when importing kernel releases.")]
			public bool CreateKernelReleaseProjectsOnImport;
		}

		/// <summary>
		/// Both nested groups are initialized in the constructor, each with every one of its fields
		/// set.
		/// </summary>
		public struct PythonSettings
		{

			public const string PageName = "Python";
			public FrameSettings Frames;
			public OtherSettings Other;

			public struct FrameSettings
			{
				[PropertyDisplay("Hide auxiliary C frames", "If enabled, VisualGDB will hide auxiliary C frames between Python frames that don't have other C frames between them.")]
				public bool CleanupInnerFrames;
				[PropertyDisplay("Hide internal outer frames", "If enabled, VisualGDB will hide the frames originating from its Python debug plugin")]
				public bool HideInternalDebuggingFrames;
				[PropertyDisplay("Auxiliary C frame functions", "Specifies the list of function names that are treated as auxiliary frames when debugging Python code")]
				public string InnerFrameFunctionNames;
				[PropertyDisplay("Do not evaluate built-in names", "Allows improving debugging performance by bypassing the long search among built-in Python objects")]
				public bool SkipBuiltinEvaluation;
			}

			public struct OtherSettings
			{
				[PropertyDisplay("Check Python symbol consistency", "Specifies whether to check the Python symbols when starting Python-based debugging")]
				public bool CheckSymbolConsistency;
			}
		}

		/// <summary>
		/// The SizeFormat, DetailedView and NumberFormat enums are nested here, so other code names
		/// them as EmbeddedSettings.SizeFormat and so on.
		/// </summary>
		public struct EmbeddedSettings
		{
			public const string PageName = "Embedded";
			public HardwareRegistersSettings HardwareRegisters;
			public MemoryExplorerSettings MemoryExplorer;
			public ProfilingSettings Profiler;
			public LiveVariablesSettings LiveVariables;
			public OtherSettings Other;
			public KeilSettings Keil;

			public enum SizeFormat
			{
				Auto,
				Bytes,
				Kilobytes
			}

			/// <summary>
			/// NoDetails is member 0, so HardwareRegisters.DetailedViewMode starts there. The
			/// trailing comma after the last member is allowed in C#.
			/// </summary>
			public enum DetailedView
			{
				NoDetails,
				ShowRegisterScheme,
				ShowMultipleRegisterValues,
			}

			/// <summary>
			/// Hexadecimal is member 0, so HardwareRegisters.ValueNumberFormat starts as
			/// Hexadecimal because the constructor leaves it unset.
			/// </summary>
			public enum NumberFormat
			{
				[DisplayLabel("Hex")]
				Hexadecimal,
				[DisplayLabel("Signed")]
				SignedDecimal,
				[DisplayLabel("Unsigned")]
				UnsignedDecimal,
				[DisplayLabel("Octal")]
				Octal,
				[DisplayLabel("Binary")]
				Binary,
				[DisplayLabel("Dec + Hex")]
				DecimalAndHexadecimal
			}

			/// <summary>
			/// GraphScope starts at 0, which its description treats as showing all data.
			/// UpdateWhenStopped, ShowGraphArea, ExpandNullPointers and ShowValuesInCode start as
			/// false. ValueScalingAnchors and RangeFunctions are ';' lists.
			/// </summary>
			public struct LiveVariablesSettings
			{
				[PropertyDisplay("Default update interval", "Specifies the default update interval (in msec) for live variables")]
				public int DefaultUpdateInterval;
				[PropertyDisplay("Update when stopped", "Specifies whether to update live variables when stopped on a breakpoint")]
				public bool UpdateWhenStopped;
				[PropertyDisplay("View scope (sec)", "Specifies how much data to display in the plot view of the live variables (0 for all data)")]
				public int GraphScope;

				[PropertyDisplay("Value precision", "Specifies the precision (digits after decimal point) of the value labels in the plot area")]
				public int Precision;
				[PropertyDisplay("Show graph area", "Specifies whether to show the graph with the values of observed variables")]
				public bool ShowGraphArea;
				[PropertyDisplay("Value scaling anchors", "Specifies the values used to compute the bounds of the graph area")]
				public string ValueScalingAnchors;

				[PropertyDisplay("Expand NULL pointers", "Specifies whether to expand children for NULL pointers")]
				public bool ExpandNullPointers;
				[PropertyDisplay("Maximum string size", "Specifies the maximum size of strings evaluated in the Live mode. Larger values will slow down evaluation.")]
				public int MaximumStringSize;
				[PropertyDisplay("Maximum Expansion Depth", "Specifies the maximum expansion depth when pressing 'Enter' in the filter in the 'Globals' view.")]
				public int MaxAutoExpansionDepth;
				[PropertyDisplay("Recently Changed Timeout", "Specifies the timeout in milliseconds, for the 'recently changed' highlight of the live variables.")]
				public int RecentlyChangedTimeout;
				[PropertyDisplay("Show Values in Code", "Enables the display of Live Variable values directly in the code. Requires Clang IntelliSense.")]
				public bool ShowValuesInCode;
				[PropertyDisplay("Try Using ELF Symbols for Expressions", "If enabled, VisualKernel will try evaluating basic expressions (only consisting of variable name) directly, without stopping GDB.")]
				public bool TryELFSymbolsForExpressions;
				/// <summary>
				/// The default is the bit pattern 0xA5A5A5A5 stored in a signed int, which reads as
				/// -1515870811.
				/// </summary>
				[PropertyDisplay("Unused Stack Fill Pattern", null)]
				public int UnusedStackFillPattern;
				[PropertyDisplay("Stack Border Watch Size", "Specifies the size of the memory region at the top of the stack, that is monitorred to detect the stack growth")]
				public int StackBorderWatchSize;
				/// <summary>
				/// The default holds eight six-digit hex entries, which ParseColorList turns into
				/// eight Colors; the first, "ff0000", becomes (255,0,0).
				/// </summary>
				[PropertyDisplay("Default Colors", "Specifies the default colors to use with for Live Watch graphs")]
				public string DefaultColors;
				[PropertyDisplay("Edit Values with Single Click", "Specifies whether editing live variable values requires a single or a double click")]
				public bool EditValuesWithSingleClick;
				[PropertyDisplay("Show Legend", "Specifies whether to show the legend in the graph view")]
				public bool ShowLegend;
				[PropertyDisplay("Enabled Range Functions", "Specifies the functions computed when selecting ranges")]
				public string RangeFunctions;
			}

			/// <summary>
			/// The three section-name strings default to ".text", ".data" and ".bss".
			/// DefaultSizeFormat, SortBySizeDifference and CollapseFreeSpace are left at Auto and
			/// false.
			/// </summary>
			public struct MemoryExplorerSettings
			{
				[PropertyDisplay("Display Sizes as", "Specifies the format used to display total/utilized memory sizes in Embedded Memory Explorer.")]
				public SizeFormat DefaultSizeFormat;
				[PropertyDisplay("Main Code Section Name", "Name of section in ELF files that contains code")]
				public string MainCodeSectionName;
				[PropertyDisplay("Uninitialized Data Section Name", "Name of section in ELF files that contains uninitialized data")]
				public string MainZeroDataSectionName;
				[PropertyDisplay("Initialized Data Section Name", "Names of section in ELF files that contains initialized data")]
				public string MainInitializedDataSectionName;

				[PropertyDisplay("Group Memory Usage by Files", "Group the results of memory usage analysis by source files")]
				public bool GroupMemoryUsageByFiles;
				[PropertyDisplay("Group Memory Usage by Sections", "Group the results of memory usage analysis by sections")]
				public bool GroupMemoryUsageBySections;
				[PropertyDisplay("Compare with Previous Build", "Compare detailed memory utilization with the previous build output from the same project")]
				public bool CompareWithPreviousBuild;
				[PropertyDisplay("Sort Items by Size Change", "Sort symbols by the size difference from the previous build, not the absolute size")]
				public bool SortBySizeDifference;
				[PropertyDisplay("Show Advanced Utilization Bar", null)]
				public bool ShowAdvancedUtilizationBar;
				[PropertyDisplay("Collapse Free Space in Utilization Bar", "Collapses free space at the end of each memory when visualizing it in the utilization bar")]
				public bool CollapseFreeSpace;
				[PropertyDisplay("Follow Source Cursor in Diassembly View", null)]
				public bool UpdateWhenSourceCursorMoves;
			}

			/// <summary>
			/// ShowWidthColumn, ShowAddressColumn, ShowAccessModeColumn, AutoRefreshValues and
			/// CollapseGroupsByDefault start as false. LiveModeRefreshPeriod defaults to 200 and
			/// HistorySize to 10.
			/// </summary>
			public struct HardwareRegistersSettings
			{
				[PropertyDisplay("Show Width column", "The Embedded Register window will show a column with register widths in bits.")]
				public bool ShowWidthColumn;
				[PropertyDisplay("Show Address column", "The Embedded Register window will show a column with register addresses in hex.")]
				public bool ShowAddressColumn;
				[PropertyDisplay("Show Access Mode column", "The Embedded Register window will show a column specifying whether the register is read-only.")]
				public bool ShowAccessModeColumn;
				[PropertyDisplay("Detailed View", "The Embedded Register window will show the selection information in the details window.")]
				public DetailedView DetailedViewMode;
				[PropertyDisplay("Register value format", "The values of hardware registers will be shown in the selected format.")]
				public NumberFormat ValueNumberFormat;
				[PropertyDisplay("Auto-refresh Register Values", "VisualGDB will automatically re-read the values of displayed embedded registers after each step.")]
				public bool AutoRefreshValues;
				[PropertyDisplay("Start with Register Groups Collapsed", "Specifies whether the register groups will be collapsed at the start of the debug session.")]
				public bool CollapseGroupsByDefault;
				[PropertyDisplay("Show CPU Registers", "Controls whether the CPU registers are shown in the hardware register window.")]
				public bool ShowCPURegisters;
				public int LiveModeRefreshPeriod;
				public int HistorySize;
				public bool ConsolidateAdjacentRegisterReads;
				[PropertyDisplay("Always Live Memory Engine", "Use Live Memory engine to read register values even when the session is stopped.")]
				public bool UseLiveEngineWhenStopped;
				[PropertyDisplay("Filter Save Timeout", "Specifies the time after which the current filter will be saved to filter history.")]
				public int FilterSaveTimeout;
			}

			/// <summary>
			/// MaximumParallelGcovInstances is not set and starts at 0. MaximumCoverageReadoutSize
			/// defaults to 131072, which is 128 × 1024, and MaximumCoverageReadoutGap to 20.
			/// </summary>
			public struct ProfilingSettings
			{
				[PropertyDisplay("Trace Update Period", "Specifies the period (in milliseconds) to update the live tracing data")]
				public int TracePollPeriod;
				public int TraceHistorySize;
				public int EmbeddedCoverageServerTimeout;
				public int MaximumCoverageReadoutSize;
				public int MaximumCoverageReadoutGap;
				public int MaximumParallelGcovInstances;
			}

			/// <summary>
			/// GlobalStackAnalyzerRuleFiles, the two checkout directories and
			/// ExternalConfiguratorDiagnosticsFile start as null. NRFJProgPostProgrammingDelay
			/// defaults to 5000 and CMakeObjectPathMax to 240.
			/// </summary>
			public struct OtherSettings
			{
				[PropertyDisplay("Restart Device after Resetting", "Specifies whether to automatically continue the debug session after resetting the embedded device via the toolbar command.")]
				public YesNoAsk RestartDeviceAfterResetting;
				[PropertyDisplay("Verify Memory when Programming", "When this option is enabled, the 'Program without debugging' command will compare the programmed memory contents with the programmed program")]
				public bool VerifyMemoryContents;
				[PropertyDisplay("Stop on Unsupported Syscalls", "When VisualGDB encounters an unsupported semihosting syscall, it will stop the program as if it was a breakpoint")]
				public bool StopOnUnsupportedSyscalls;
				[PropertyDisplay("Use GUI instead of compare-sections command", null)]
				public YesNoAsk HookCompareSections;
				public bool ParallelizeRegisterUpdatingCommands;
				[PropertyDisplay("Disable Exceptions for New Projects", "This option controls the state of C++ exceptions/RTTI for new embedded projects")]
				public bool DisableExceptionsByDefault;
				[PropertyDisplay("Activate Output Pane when Programming FLASH", "This option controls whether the Output pane will be explicitly activated when programming ESP-IDF or Arduino FLASH memory via the menu command")]
				public bool ActivateOutputPaneWhenProgramming;
				[PropertyDisplay("Show 'FLASH Programming Complete' message", "This option controls whether succesfull FLASH programming will result in a message confirming it")]
				public bool ConfirmMemoryProgramming;
				public string GlobalStackAnalyzerRuleFiles;
				public int MaximumFrameworkContentsItemsPerFramework;
				[PropertyDisplay("Place BSP include directories before user-specified ones", "This option controls whether the BSP-specific include directories go before or after the directories specified in the .vcxproj file for MSBuild projects")]
				public bool PrependBSPIncludeDirectories;
				[PropertyDisplay("Show USB instance IDs", "Shows full USB instance IDs when picking USB-based debug interfaces. This simplifies troubleshooting serial number-related issues.")]
				public bool ShowUSBInstanceIDs;
				[PropertyDisplay("Show Empty Project Template", "Shows the 'empty project' template in the Project Sample page of the Embedded Project Wizard.")]
				public bool ShowEmptyProjectTemplate;
				[PropertyDisplay("NRFConnect Checkout Directory", "Specifies the directory where VisualKernel will save the NRFConnect SDK checkouts.")]
				public string NRFConnectCheckoutDirectory;
				[PropertyDisplay("NRFJProg Post-programming Delay", "Specifies the delay between programming the FLASH memory with nrfjprog and starting the debug session.")]
				public int NRFJProgPostProgrammingDelay;
				[PropertyDisplay("Import Source Groups for CMake", "Specifies whether to import the source group information from the embedded projects, translating them to the source_group() statements.")]
				public bool ImportSourceGroups;
				[PropertyDisplay("Confirm STM32CubeMX Launch", "Specifies whether to confirm the launch of the STM32CubeMX tool from the project wizard")]
				public bool ConfirmSTM32CubeMXLaunch;
				[PropertyDisplay("Maximum CMake Object File Path", "Specifies the value of CMAKE_OBJECT_PATH_MAX that will be saved in the toolchain.cmake files")]
				public int CMakeObjectPathMax;
				[PropertyDisplay("Pico SDK Checkout Directory", "Specifies the directory where VisualKernel will save the Raspberry Pi Pico SDK checkouts.")]
				public string PicoSDKCheckoutDirectory;
				[PropertyDisplay("Highlight PIO Code Locations", "Specifies whether to highlight the currently running PIO instructions in code.")]
				public bool HighlightAuxiliaryCodeLocations;
				[PropertyDisplay("External Configurator Diagnostics File", "This can specify a path to a temporary .bat file that will be generated to run external configurators manually.")]
				public string ExternalConfiguratorDiagnosticsFile;
				[PropertyDisplay("Confirm Regeneration of Configuration Files", "If enabled, VisualKernel will display a confirmation message before regenerating framework-specific configuration files")]
				public bool ConfirmRegenerationOfConfigurationFiles;
			}

			/// <summary>
			/// The constructor leaves ExpandAllComponentGroups false and sets the other two bools
			/// true. ExtraPackDirectories starts as null.
			/// </summary>
			public struct KeilSettings
			{
				public bool ExpandAllComponentGroups;
				public bool RememberComponentExpansionState;
				public bool ExpandComponentGroupsWhenFiltering;
				public string ExtraPackDirectories;
			}
		}

		/// <summary>
		/// Only Tweaking and Integration get defaults. Tools and Debug start zeroed, which is why
		/// the constructor's Android-subkey fallback can fill the paths.
		/// </summary>
		public struct AndroidSettings
		{
			public const string PageName = "Android";
			public ToolsSettings Tools;
			public TweakingSettings Tweaking;
			public IntegrationSettings Integration;
			public DebugSettings Debug;

			/// <summary>
			/// SubmitBugreportsByDefault and ShowDWARF4Warning start as false. The poll period
			/// defaults to 100 and the startup timeout to 10000 ms.
			/// </summary>
			public struct TweakingSettings
			{
				[PropertyDisplay("Search knowledge base by default", "Specifies the default state of the 'search knowledge base' checkbox in the error report dialog.")]
				public bool SubmitBugreportsByDefault;
				[PropertyDisplay("Show DWARF4 warning", "Show a warning if the current toolchain produces debug information incompatible with the current GDB")]
				public bool ShowDWARF4Warning;
				[PropertyDisplay("Thread name poll period", "Specifies the period (msec) for looking up thread names set with pthread_setname_np()")]
				public int ThreadNamePollPeriod;
				[PropertyDisplay("Alternate gdbserver name", "Alternate name for the gdbserver executable in the lib folder")]
				public string AlternateGDBServerName;
				[PropertyDisplay("Android App startup timeout (msec)", "If the Android App fails to start within the time specified here, VisualKernel will abort debugging and show an error message.")]
				public int AppStartupTimeoutMsec;
			}

			/// <summary>
			/// FrameworksDir starts as null. VSAndroidDirectoryName defaults to "AndroidAPK".
			/// </summary>
			public struct IntegrationSettings
			{
				[PropertyDisplay("Framework directory", "Specifies directory containing installed Android frameworks")]
				public string FrameworksDir;
				[PropertyDisplay("VS-Android Output Subdirectory", "Specifies directory name inside the project directory that contains AndroidManifest.xml and other build files")]
				public string VSAndroidDirectoryName;
			}

			/// <summary>
			/// The constructor backfills four of these paths, all but AndroidStudioPath, from the
			/// Android registry subkey, and UpdateVSEnvironment exports three of them.
			/// AndroidStudioPath is used by neither.
			/// </summary>
			public struct ToolsSettings
			{
				[PropertyDisplay("Java JDK", "Specifies the directory where Java JDK is installed.")]
				public string JDKPath;
				[PropertyDisplay("Android SDK", "Specifies the directory where Android SDK is installed")]
				public string SDKPath;
				[PropertyDisplay("Android NDK", "Specifies the directory where Android NDK is installed")]
				public string NDKPath;
				[PropertyDisplay("Apache ANT", "Specifies the directory where Apache Ant is installed.")]
				public string ANTPath;
				[PropertyDisplay("Android Studio", "Specifies the directory where Android Studio is installed.")]
				public string AndroidStudioPath;
			}

			/// <summary>
			/// The constructor leaves this group unset, so all four flags start as false.
			/// </summary>
			public struct DebugSettings
			{
				[PropertyDisplay("Debug App Startup", "Specifies whether VisualGDB should debug the code that is executed during App startup")]
				public bool DebugAppStartup;
				[PropertyDisplay("Do not Redeploy App", "If enabled, VisualGDB will not try to deploy the app each time it is debugged")]
				public bool DebugDeployedApp;
				[PropertyDisplay("Disable -file-list-exec-source-files", "Globally disables source file list querying for all Android projects. This improves performance but disables certain workarounds.")]
				public bool DoNotQueryAllSourceFiles;
				[PropertyDisplay("Check local GDBServer on debugging", null)]
				public bool CheckLocalGDBServerOnDebugging; 
			}
		}

		/// <summary>
		/// Reports whether the configured Android tool paths point at existing files. It reads
		/// Android.Tools through the owning instance on every property access, so results follow
		/// later edits without rebuilding the checker. Every property catches any exception and
		/// returns false, so a null path, for which Path.Combine throws ArgumentNullException,
		/// reads as invalid rather than failing.
		/// </summary>
		public class AndroidSettingsChecker
		{
			/// <summary>
			/// Back-reference set once in the constructor. The checker only reads through it.
			/// </summary>
			private readonly VisualGDBSettings _Settings;
			public AndroidSettingsChecker(VisualGDBSettings settings)
			{
				_Settings = settings;
			}

			/// <summary>
			/// True only when the path that AndroidSdkTools.BuildAdbPath builds from SDKPath names
			/// an existing file. File.Exists itself returns false instead of throwing for missing
			/// paths, so the catch covers exceptions raised while building the path.
			/// </summary>
			public bool SDKValid
			{
				get
				{
					try
					{
						return File.Exists(AndroidSdkTools.BuildAdbPath(_Settings.Android.Tools.SDKPath));
					}
					catch
					{
						return false;
					}
				}
			}

			/// <summary>
			/// Short-circuits: if the SDK check fails, the NDK directory is never probed. The NDK
			/// passes if either "ndk-gdb" or "ndk-gdb.cmd" sits directly in NDKPath; with NDKPath
			/// "C:\ndk", it probes "C:\ndk\ndk-gdb" and then "C:\ndk\ndk-gdb.cmd".
			/// </summary>
			public bool SDKAndNDKValid
			{
				get
				{
					try
					{
						return File.Exists(AndroidSdkTools.BuildAdbPath(_Settings.Android.Tools.SDKPath))
							&& (File.Exists(Path.Combine(_Settings.Android.Tools.NDKPath, "ndk-gdb")) || File.Exists(Path.Combine(_Settings.Android.Tools.NDKPath, "ndk-gdb.cmd")));
					}
					catch
					{
						return false;
					}
				}
			}

			/// <summary>
			/// Requires both bin\javac.exe under JDKPath and bin\ant.cmd under ANTPath. With
			/// JDKPath "C:\jdk", the first probe is "C:\jdk\bin\javac.exe". If JDKPath is valid but
			/// ANTPath is null, the second Path.Combine throws and the catch returns false.
			/// </summary>
			public bool JDKAndANTValid
			{
				get
				{
					try
					{
						return File.Exists(Path.Combine(_Settings.Android.Tools.JDKPath, @"bin\javac.exe"))
						  && File.Exists(Path.Combine(_Settings.Android.Tools.ANTPath, @"bin\ant.cmd"));
					}
					catch
					{
						return false;
					}
				}
			}

			/// <summary>
			/// Runs the same probe as the first half of JDKAndANTValid, without requiring ANTPath.
			/// </summary>
			public bool JDKValid
			{
				get
				{
					try
					{
						return File.Exists(Path.Combine(_Settings.Android.Tools.JDKPath, @"bin\javac.exe"));
					}
					catch
					{
						return false;
					}
				}
			}
		}

		/// <summary>
		/// A flat struct whose fields carry no display attributes. The constructor sets all
		/// eighteen, including an 800 by 400 popup and a highlight opacity of 128.
		/// </summary>
		public struct TracingSettings
		{
			public const string PageName = "Tracing";
			public bool SkipSpecialGlobalSymbols;
			public bool ExpandLocalsByDefault;
			public bool MarkTracepointsFavoriteOnAdd;
			public bool ViewEventsAfterApplyingProperties;
			public int MaximumViewableStringLength;
			public bool ShowTracepointHighlights;
			public bool ShowNewTracepointLinksWhenTracing;
			public bool ShowNewTracepointLinksWhenConfiguring;
			public int RecentTracepointHighlightingPeriod;
			public int PopupWidth;
			public int PopupHeight;
			public int ActivityBlinkPeriod;
			public int ViewedTracepointHighlightOpacity;
			public bool OpenReportsAfterSessions;
			public bool ShowTracepointsAndEventsInitially;
			public bool ShowSideBarsWhenTracing;
			public bool ShowSideBarsWhenConfiguring;
			public int TraceUpdateDelayAfterPause;
		}

		/// <summary>
		/// VitisDirectory has no display attribute and starts as null. XSDBTimeout defaults to
		/// 10000 and TargetResetDelay to 3000.
		/// </summary>
		public struct SeltenexSettings
		{
			public const string PageName = "Seltenex";

			public string VitisDirectory;
			[PropertyDisplay("XSDB Initialization Timeout", "Specifies time-out to wait for XSCT command interface (XSDB) to initialize")]
			public int XSDBTimeout;
			[PropertyDisplay("Target Reset Delay", "Specifies the time given for the target to be fully reset")]
			public int TargetResetDelay;
			[PropertyDisplay("XSCT Path Override", "Allows overriding the %PATH% variable when launching XSCT to avoid conflicts")]
			public string XSCTPathOverride;
			[PropertyDisplay("Additional Repository Directories", "Specifies additional repository directories where the Seltenex tools will look for libraries and drivers, separated with ';'")]
			public string ExtraRepositoryDirectories;
			[PropertyDisplay("Empty Dependency List Threshold", "Targets reporting fewer sources/headers than this value will always be considered outdated")]
			public int EmptyDependencyListThreshold;
			[PropertyDisplay("XSCT Diagnostics Mode", "Launches XSCT tool in a separate Command Prompt window")]
			public bool XSCTDiagnosticsMode;
		}

		/// <summary>
		/// Only CacheSize is given a default. The three strings start as null, and both bools start
		/// as false.
		/// </summary>
		public struct CCacheSettings
		{
			public const string PageName = "CCache";
			[PropertyDisplay("Maximum Cache Size (MB)", "Specifies the maximum CCache size in megabytes")]
			public int CacheSize;
			[PropertyDisplay("Cache Directory", "Specifies the directory containing cached files")]
			public string CacheLocation;
			[PropertyDisplay("Cache Directory (mbed)", "Specifies optional alternate cache directory for mbed projects")]
			public string MbedCacheLocation;
			[PropertyDisplay("Enable Debug Mode", "Enables debug mode of CCache")]
			public bool EnableDebugMode;
			[PropertyDisplay("Additional CCache Environment", "Specifies additional environment variables passed to CCache (NAME1=VAL1;NAME2=VAL2)")]
			public string ExtraCCacheEnvironment;
			[PropertyDisplay("Hardlink Cached Objects", "Object files found in cache will be hardlinked instead of being copied")]
			public bool EnableHardlinking;
		}

		/// <summary>
		/// DefaultImageSize is counted in gigabytes, DefaultRAMSize is free text, and
		/// StartupTimeout is in seconds, so each field uses a different unit convention.
		/// TcpHostName defaults to the loopback address 127.0.0.1.
		/// </summary>
		public struct QemuSettings
		{
			[PropertyDisplay("Default New Disk Size", "Specifies the default size of the new virtual disks, in gigabytes")]
			public int DefaultImageSize;
			[PropertyDisplay("Default RAM Size", "Specifies the default RAM size of the new VMs")]
			public string DefaultRAMSize;
			[PropertyDisplay("TCP Host Name", "Specifies the host name to connect to the TCP ports forwarded by the VM")]
			public string TcpHostName;
			[PropertyDisplay("Startup Timeout (console)", "Specifies the maximum time to wait, in seconds, for the VM to start when running in unattended mode")]
			public int StartupTimeout;
			[PropertyDisplay("Suggest Ejecting OS Disc", "Suggest ejecting the installer disc after the OS has been installed")]
			public bool SuggestEjectingOSDisc;
		}

		/// <summary>
		/// BuildLogMode's enum comes from VisualGDB.Backend.Subsystems and defaults to Advanced.
		/// PrioritizeErrors and BuildLogSearchIsCaseSensitive start as false, and
		/// BuildWindowReactivationTimeout defaults to 1000 ms.
		/// </summary>
		public struct AdvancedBuildLogSettings
		{
			public const string PageName = "Advanced Build";
			[PropertyDisplay("Show build output from VisualKernel projects in", "Allows routing the project build output to the regular Output window, Advanced Output window or both.")]
			public VisualGDB.Backend.Subsystems.ProjectBuildLogMode BuildLogMode;
			public bool ColorAdvancedBuildOutput;
			public bool BuildLogSearchIsCaseSensitive;
			public bool ShowErrors;
			public bool ShowWarnings;
			public bool ShowNotes;
			public bool ShowEntityNames;
			[PropertyDisplay("Show errors before warnings and messages", "Controls whether errors are displayed together with other build messages, or on before them.")]
			public bool PrioritizeErrors;
			[PropertyDisplay("Build Results Window Stickiness", "Specifies the time-out, in milliseconds for VisualKernel to bring the 'Build Results' window on top if it gets replaced by the VS Errors list or any other tool window.")]
			public int BuildWindowReactivationTimeout;
		}

	}
}
