using System;

/// <summary>
/// How files are added to a target (ITargetWriter.WriteFolders). The one-letter members are the
/// names older callers use.
/// </summary>
[Flags]
public enum AddOptions
{
	Default = 0,
	c = Default,

	/// <summary>No message about files that are already in the target or could not be added.</summary>
	NoAlreadyAddedMessage = 1,
	b = NoAlreadyAddedMessage,

	/// <summary>The user picked the files through the target's own node (Add New/Existing Item).</summary>
	Target = 2,
}
