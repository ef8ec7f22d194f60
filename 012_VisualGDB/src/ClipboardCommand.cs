using System.Runtime.InteropServices;

/// <summary>The standard clipboard commands the project tree handles itself (VSStd97 command set).</summary>
[Guid("5EFC7975-14BC-11CF-9B2B-00AA00573819")]
public enum ClipboardCommand
{
	Copy = 15,
	Cut = 16,
	Paste = 26,
}
