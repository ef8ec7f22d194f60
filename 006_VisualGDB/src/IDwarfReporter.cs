using System;

/// <summary>
/// Follows the reading of DWARF debug information unit by unit.
/// </summary>
public interface IDwarfReporter
{
	/// <summary>
	/// Called before each compilation unit is read; setting abort stops the reading. The returned
	/// notifier, if any, receives the address ranges of the unit's entries and then the unit's own
	/// range list attribute, and is disposed after the unit.
	/// </summary>
	IProjectNotifier OnUnitProgress(DebugEntry entry, int index, int count, ref bool abort);

	/// <summary>
	/// Returns true to go on with the next unit after one failed to parse.
	/// </summary>
	bool OnParseError(DebugEntry entry, Exception ex);

	void Report(string message);
}
