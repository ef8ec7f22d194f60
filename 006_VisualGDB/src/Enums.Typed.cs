/*
 * Defines numeric enumerations used elsewhere, several of them [Flags] bit sets. Every member has
 * an explicit value, so the integers stay fixed even if members are reordered.
 */
using System;
using System.Runtime.InteropServices;

public enum ConnectionState2 : int
{
	Idle = 0,
	Starting = 1,
	Running = 2,
	Paused = 3,
	Stopping = 4,
	Stopped = 5,
	Failed = 6,
	/// <summary>
	/// Connecting and the states after it come numerically after Failed, so a comparison such as
	/// state &gt;= Running does not follow a lifecycle order.
	/// </summary>
	Connecting = 7,
	Connected = 8,
	Reconnecting = 9,
	Closed = 10,
}

internal enum ToggleState3 : int
{
	Off = 0,
	On = 1,
}

[Flags]
public enum ConnectionFlags2 : int
{
	None = 0,
	Read = 1,
	/// <summary>
	/// The values are distinct powers of two, so they combine: Read | Write is 3.
	/// </summary>
	Write = 2,
	Execute = 4,
}

internal enum ParsingMode : int
{
	Default = 0,
	Incremental = 1,
	Full = 2,
}

[Flags]
internal enum FileAccessFlags : int
{
	None = 0,
	Read = 1,
	Write = 2,
	Execute = 4,
}

public enum TaskState2 : int
{
	None = 0,
	Pending = 1,
	Running = 2,
	Done = 3,
	Failed = 4,
}

[Flags]
internal enum ToggleFlags : int
{
	None = 0,
	Enabled = 1,
}

[ComVisible(true)]
public enum RunMode : int
{
	Sync = 0,
	Async = 1,
}

[Flags]
public enum AccessMask : uint
{
	/// <summary>
	/// Each high bit is one right: Read is 2^31, Write is 2^30 and Execute is 2^29, so ReadWrite =
	/// 2147483648 + 1073741824 = 3221225472. AllRights sets bits 0 through 29, so it includes
	/// Execute but neither Read nor Write.
	/// </summary>
	ReadWrite = 3221225472u,
	AllRights = 1073741823u,
	Execute = 536870912u,
	None = 0u,
	Write = 1073741824u,
	Read = 2147483648u,
}

public enum LogLevel3 : int
{
	None = 0,
	Info = 1,
	Warning = 2,
	Error = 3,
	/// <summary>
	/// Levels are not ordered by severity: Debug is 4, above Error at 3, so numeric comparisons do
	/// not rank importance.
	/// </summary>
	Debug = 4,
	Trace = 5,
	Notice = 6,
	Alert = 7,
	Critical = 8,
	Fatal = 9,
	Verbose = 10,
	Silent = 11,
	Progress = 12,
	Detail = 13,
}

internal enum NodeKind : int
{
	Unknown = 0,
	File = 1,
	Folder = 2,
}
