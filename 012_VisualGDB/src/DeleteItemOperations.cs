using System;

/// <summary>
/// The ways an item can be removed from a project; the bits match the IDE's
/// __VSDELETEITEMOPERATION values (1 deletes from disk, 2 removes from the project).
/// </summary>
[Flags]
public enum DeleteItemOperations
{
	None = 0,
	DeleteFromDisk = 1,
	RemoveFromProject = 2,
}
