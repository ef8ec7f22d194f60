using System.Runtime.InteropServices;

/// <summary>The commands the solution explorer window sends to a project tree (UIHierarchyWindow command set).</summary>
[Guid("60481700-078B-11D1-AAF8-00A0C9055A90")]
public enum UIHierarchyWindowCommand
{
	RightClick = 1,
	DoubleClick = 2,
	EnterKey = 3,
	StartLabelEdit = 4,
	CommitLabelEdit = 5,
	CancelLabelEdit = 6,
}
