using System;

/// <summary>Constants of the disassembly listings read from gdb.</summary>
public static class GDBListAssemblyLines
{
	/// <summary>Which flags of a disassembly line are known and set.</summary>
	[Flags]
	public enum DataFlags
	{
		None = 0,
		/// <summary>The other flags were determined.</summary>
		IsValid = 1,
		/// <summary>The instruction has source code.</summary>
		HasSource = 2,
		/// <summary>The instruction is in another source file than the one before it.</summary>
		DocumentChange = 4,
	}
}
