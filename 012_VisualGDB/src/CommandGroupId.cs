using System.Runtime.InteropServices;

/// <summary>
/// IDs of the commands in the package's main command group. The GUID of this type is the GUID of
/// the command group, so a command is found as (typeof(CommandGroupId).GUID, (int)id); most IDs
/// are given as numbers cast to this type.
/// </summary>
[Guid("B4DE3CF1-7DB6-403A-9181-9534F8B8E60B")]
public enum CommandGroupId
{
	/// <summary>
	/// First ID of the range that the dynamic (per item) menu entries use; the entries take the
	/// IDs that follow it.
	/// </summary>
	DynamicItemCommands = 0x4000,
}
