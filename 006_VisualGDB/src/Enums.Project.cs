using System;
using System.Runtime.InteropServices;

public enum ItemKind2
{
	Kind0 = 0,
	Kind1 = 1,
	Kind2 = 2,
	Kind3 = 3,
	Kind4 = 4,
	Kind5 = 5,
	Kind6 = 6,
	Kind7 = 7,
	Kind8 = 8,
	Kind9 = 9,
	Kind10 = 10,
	Kind11 = 11,
	Kind12 = 12,
	Kind13 = 13,
	Kind14 = 14,
	Kind15 = 15,
	Kind16 = 16,
	Kind17 = 17,
	Kind18 = 18,
	Kind19 = 19,
	Kind20 = 20,
	Kind21 = 21,
	Kind22 = 22,
	Kind23 = 23,
	Kind24 = 24,
	Kind25 = 25,
	Kind26 = 26,
	Kind27 = 27,
	Kind28 = 28,
	Kind29 = 29,
	Kind30 = 30,
	Kind31 = 31,
	Kind32 = 32,
	Kind33 = 33,
	// The named kinds a validated node of the code model is read by (ValidationResult.IsValid);
	// the engine's own numbers above stay as they are.
	FuncGroup = 100,
	Namespace = 101,
	Function = 102,
}

public enum OperationMode
{
	Mode0 = 0,
	Mode1 = 1,
	Mode2 = 2,
	Mode3 = 3,
}

internal enum SessionState
{
	State0 = 0,
	State1 = 1,

	// The stages of a CMake build at which a project subsystem runs its own steps
	// (BuildEventHandler.RunPreparationAction): before a reconfigure, after a successful build.
	PerReconfigure = State0,
	PerSuccessfulBuild = State1,
}

public enum VisibilityMode
{
	Mode0 = 0,
	Mode1 = 1,
}

/// <summary>
/// What a project context is made for, which decides how strictly it resolves the toolchain and
/// BSP: with None (the default) a missing toolchain or BSP is tolerated and a placeholder MCU is
/// used; for every other stage a missing toolchain or BSP is an error.
/// </summary>
public enum DeploymentStage
{
	Stage0 = 0,
	Stage1 = 1,
	Stage2 = 2,
	Stage3 = 3,

	// The names callers use for the stages.
	None = Stage0,
	Default = Stage1,
	c = Stage1,
	Configuration = Stage2,
	e = Stage2,
	Build = Stage3,
	SwitchActiveBuildConfiguration = Stage3,
}

/// <summary>
/// How the session host opens a document (IGdbSessionHost.OpenFile). The values are those of the
/// host's own open options: Flag1 opens the designer view, Flag2 opens only a document that is
/// open already, Flag4 reuses the open view (no new window, no activation) and Flag8 keeps the
/// IDE's new-document state (the preview tab) out of the open.
/// </summary>
[Flags]
public enum ExportFlags
{
	None = 0,
	Default = None,
	Flag1 = 1,
	Flag2 = 2,
	Flag4 = 4,
	Flag8 = 8,

	Designer = Flag1,
	OnlyIfOpen = Flag2,
	UseExistingView = Flag4,
	SuppressNewDocumentState = Flag8,

	// The names callers use. Opening to show a document (in its text editor) is the plain open;
	// reading or editing the lines of a document goes through the view that is open already.
	Normal = None,
	Activate = None,
	Active = None,
	TextOnly = None,
	ForceTextEditor = None,
	LikelyText = None,
	b = None,
	Source = UseExistingView,
	c = UseExistingView,
	d = UseExistingView,
	MaintainFocusStateAcrossModuleBorders = SuppressNewDocumentState,
}

[Flags]
public enum AccessFlags6
{
	None = 0,
	Recursive = 1,
}

public enum ErrorKind
{
	Kind0 = 0,
	/// <summary>The file holds the definition (a registered source of its own).</summary>
	Definition = 1,
	/// <summary>The file is compiled as a translation unit.</summary>
	Source = 2,
	Kind3 = 3,
	Kind4 = 4,
	Kind5 = 5,
	Kind6 = 6,
	Kind7 = 7,
}

/// <summary>
/// The Guid fixes this enum's identity for interop; changing the values can break callers that
/// depend on it.
/// </summary>
[Guid("A0C8A1CE-51C0-41DC-AF27-E896DCBCDB1E")]
public enum ProcessorMode
{
	Mode0 = 0,
	Mode1 = 1,
	Mode2 = 2,
	Mode3 = 3,
	Mode4 = 4,

	// The metadata keys of a kernel pack (KernelPackCache.EnsureMetadata), in the order it writes them.
	UrlQualifier = Mode0,
	KernelVersion = Mode1,
	KernelRelease = Mode2,
	DistributionName = Mode3,
	DistributionVersion = Mode4,
}

/// <summary>
/// Basic is 7, the union of Flag1, Flag2 and Flag4, so checking for Basic means all three bits are
/// set, while Flag8 stays outside it.
/// </summary>
[Flags]
public enum ServiceFlags
{
	/// <summary>
	/// Declared first with the value 7, so converting 7 to text yields "Basic" rather than a list
	/// of three flags.
	/// </summary>
	Basic = 7,
	Flag1 = 1,
	Flag2 = 2,
	Flag4 = 4,
	Flag8 = 8,
}

public enum VerificationMode
{
	Mode0 = 0,
	Mode1 = 1,
	Mode2 = 2,
}

/// <summary>
/// Values are powers of two but the type has no Flags attribute, so combined values print as plain
/// numbers.
/// </summary>
public enum SetupOptions
{
	/// <summary>The drop is refused.</summary>
	None = 0,
	Copy = 1,
	/// <summary>The dropped items are moved to the target.</summary>
	Move = 2,
	Link = 4,

	// The names the tree's drag-and-drop and removal checks use: a move is allowed, nothing
	// (None) is denied.
	Allowed = Move,
	Denied = None,

	// What a selection dropped on (or removed with) a target holds: targets only, or targets
	// mixed with other items.
	MultipleTargets = 8,
	Mixed = 16,
}

/// <summary>
/// The type is exposed to COM, so its numeric values are part of the interop contract and must not
/// be renumbered.
/// </summary>
[Guid("35F1A0D0-3E9A-11D2-8499-005345000000")]
[ComVisible(true)]
public enum RegistrationState
{
	/// <summary>
	/// Unknown is -1 so that it stays apart from the non-negative states.
	/// </summary>
	Unknown = -1,
	State0 = 0,
	State1 = 1,
	State2 = 2,
	State3 = 3,
}

[Flags]
public enum DeviceCapabilities
{
	None = 0,
	Flag1 = 1,
	Flag2 = 2,
	Flag4 = 4,
	Flag8 = 8,
	Flag16 = 16,
	Flag32 = 32,
	Flag64 = 64,
	Flag128 = 128,
	Flag256 = 256,
	Flag512 = 512,
	Flag1024 = 1024,
	Flag2048 = 2048,
	Flag4096 = 4096,
	/// <summary>
	/// Basic is 7, the same as Flag1 | Flag2 | Flag4; a value of 7 reads back as Basic.
	/// </summary>
	Basic = 7,
	/// <summary>The cursor query with no extras, as the basic flags.</summary>
	Standard = Basic,
	/// <summary>The cursor's enclosing context is reported too.</summary>
	WithContext = Flag8,
	/// <summary>The cursor's documentation comments are reported too.</summary>
	WithComments = Flag16,
	/// <summary>Only the declaration (signature and file) is asked for.</summary>
	DeclarationOnly = Flag32,
}

/// <summary>
/// Which language a toolchain probe asks the compiler's built-in settings for: Auto runs the full
/// toolchain test, C and CPlusPlus only read the specs for that language.
/// </summary>
public enum UpdateChannel
{
	Auto = 0,
	C = 1,
	CPlusPlus = 2,
}

/// <summary>
/// How a CMake configuration (BuildPaths) is worked out: ForceToolchainFileUpdate writes the
/// generated toolchain file again on a project with a primary host even when its hash is
/// unchanged; Build marks a configuration made for a build command.
/// </summary>
[Flags]
public enum OptionFlags
{
	None = 0,
	Default = None,
	ForceToolchainFileUpdate = 1,
	Build = 2,
}
