using System;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// How a command is run on a target; the values combine.
	/// </summary>
	[Flags]
	public enum CommandFlags
	{
		None = 0,
		/// <summary>
		/// Runs the command as root through sudo.
		/// </summary>
		UseSUDO = 1,
		EnableTerminalEmulation = 2,
		DisableCharacterEchoing = 4,
		RunInSeparateWindow = 8,
		HideAllOutput = 16,
		/// <summary>
		/// Runs the command with administrator rights on a Windows host.
		/// </summary>
		Elevated = 32,
		/// <summary>
		/// A non-zero exit code is not treated as a failure.
		/// </summary>
		DoNotCheckErrorCode = 64,
		/// <summary>
		/// The output is passed on as it comes, without parsing it for messages.
		/// </summary>
		DisableProcessing = 128,
	}
}
