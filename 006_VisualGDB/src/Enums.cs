using System;

/// <summary>
/// Bit flags that may be combined. Value 8 is skipped, so Resources is 16 rather than the next
/// power of two.
/// </summary>
[Flags]
public enum ContentFlags : int
{
	Symbols = 1,
	Sources = 2,
	Headers = 4,
	Resources = 16,
	Libraries = 32,
}

public enum SortOrder : int
{
	Ascending = 0,
	Descending = 1,
}

/// <summary>
/// The state of a project's load or of an operation on it. The project tree and the commands
/// name the same states by what they mean there: a project whose code model is loading is
/// Loading (Busy, Building, Refreshing), one whose model is loaded is Ready (Idle, Configured).
/// </summary>
public enum BuildState : int
{
	NotStarted = 0,
	Running = 1,
	Succeeded = 2,
	Failed = 3,
	Debugging = 4,

	Loading = Running,
	Busy = Running,
	Building = Running,
	Refreshing = Running,
	Ready = Succeeded,
	Idle = Succeeded,
	Configured = Succeeded,
}

public enum PathTransform : int
{
	None = 0,
	ToLocal = 1,
	ToRemote = 2,
	ToRelative = 3,
	/// <summary>The files are deleted (a file scope of the project tree follows the deletion).</summary>
	Delete = 4,
}

public enum NavigationMode : int
{
	Forward = 0,
	Backward = 1,
}

public enum SplitMode : int
{
	None = 0,
	Horizontal = 1,
	Vertical = 2,
	/// <summary>
	/// How a statement definition's option takes its values (OptionSpec): words separated by
	/// spaces, KEY=VALUE pairs separated by the option's separator, or a list of arguments.
	/// </summary>
	Regular = 3,
	KeyValue = 4,
	ArgumentList = 5,
}

/// <summary>
/// Values are explicit and have gaps (6 is absent, Extended is 256), so new members must not take a
/// skipped value by accident.
/// </summary>
public enum FileCommand : int
{
	Open = 1,
	Close = 2,
	Read = 3,
	Write = 4,
	Seek = 5,
	Flush = 7,
	Stat = 8,
	Delete = 9,
	Rename = 10,
	List = 11,
	Create = 12,
	Truncate = 13,
	Lock = 14,
	Unlock = 15,
	Extended = 256,
}

/// <summary>
/// Values are powers of two, but the type has no Flags attribute, so combined values will not print
/// as names.
/// </summary>
public enum BuildConfigurations : int
{
	None = 0,
	Debug = 1,
	Release = 2,
	Custom = 4,
}

/// <summary>
/// Default is 0, so an unset field reads as Default (the same value as Lowest).
/// </summary>
public enum Priority : int
{
	Default = 0,
	Lowest = 0,
	Low = 1,
	Normal = 2,
	High = 3,
	Highest = 4,
}

internal enum CoverageUpdateKind : int
{
	Full = 0,
	Incremental = 1,
}

public enum AnnotationCommandIds : int
{
	None = 0,
	Add = 1,
	Remove = 2,
	Edit = 3,
	Next = 4,
	Previous = 5,
	Clear = 6,
	/// <summary>Shows the memory explorer tool window.</summary>
	MemoryExplorer = 7,
	/// <summary>Turns the chronometer annotations in the code on or off.</summary>
	ToggleChronometer = 8,
	/// <summary>Tells the user that there is no data to show yet.</summary>
	NoData = 9,
	/// <summary>Shows the live watch tool window.</summary>
	LiveWatch = 10,
	/// <summary>Shows the disassembly window, which navigates to addresses.</summary>
	Disassembly = 11,
	/// <summary>Shows the code explorer, which navigates to symbols.</summary>
	CodeExplorer = 12,
	b = CodeExplorer,
}

public enum Alignment : int
{
	Left = 0,
	Center = 1,
	Right = 2,
	Near = Left,
	Far = Right,
}

public enum BuildCommandKind : int
{
	Build = 0,
	Clean = 1,
	Rebuild = 2,
	/// <summary>A custom action run before or after the build step, on the host its action names.</summary>
	AfterMake = 3,
	/// <summary>Runs on the project's default (target) host, whatever host the action names.</summary>
	OnTargetHost = 4,
	/// <summary>Runs on the project's alternate host.</summary>
	OnAlternateHost = 5,
	/// <summary>A helper command whose output is of no interest to the user.</summary>
	SuppressOutput = 6,
}

public enum TraceCommand : int
{
	Start = 0,
	Stop = 1,
}

public enum DisassemblyOptions : int
{
	Default = 0,
	WithSource = 1,
}

public enum ItemKind : int
{
	Unknown = 0,
	File = 1,
	Folder = 2,
	Project = 3,
	Solution = 4,
	Reference = 5,
	Filter = 6,
}
