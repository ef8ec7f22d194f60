using System;

/// <summary>
/// Options for opening a document (a report or source file) in the editor.
/// </summary>
[Flags]
public enum ReportKind
{
	None = 0,
	/// <summary>Open in the designer view rather than the code view.</summary>
	Designer = 0x01,
	/// <summary>Do nothing unless the document is already open.</summary>
	OnlyIfOpen = 0x02,
	/// <summary>Reuse a view the document already has instead of opening another one.</summary>
	UseExistingView = 0x04,
	/// <summary>Open the document without making it the new active document state.</summary>
	SuppressNewDocumentState = 0x08,
	Default = UseExistingView,
}
