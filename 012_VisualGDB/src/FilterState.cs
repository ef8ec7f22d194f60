using System;

/// <summary>
/// What a typed character or command asks the language service to do. The first flags mirror
/// the editor's token triggers (TokenConverters maps them one by one); Enter, ShowSession and
/// NoOp are the command filter's own requests.
/// </summary>
[Flags]
public enum FilterState
{
	None = 0,
	MemberSelect = 0x01,
	MatchBraces = 0x02,
	MethodTip = 0x04,
	ParameterStart = 0x08,
	ParameterNext = 0x10,
	ParameterEnd = 0x20,
	Parameter = 0x40,
	/// <summary>Enter was pressed: a pending session may commit or the line may be re-indented.</summary>
	Enter = 0x100,
	/// <summary>The user asked for the completion session explicitly.</summary>
	ShowSession = 0x200,
	/// <summary>The command needs no language service action; only the state is refreshed.</summary>
	NoOp = 0x400,
}
