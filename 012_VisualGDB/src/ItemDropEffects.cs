using System;

/// <summary>
/// Drag-and-drop effects of the project tree; the bits match the OLE DROPEFFECT values that the IDE
/// passes as pdwEffect.
/// </summary>
[Flags]
public enum ItemDropEffects
{
	None = 0,
	Copy = 1,
	Move = 2,
	Link = 4,
}
