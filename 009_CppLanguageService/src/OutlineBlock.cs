using System;
using ZalmeZa;

/// <summary>
/// A collapsible block of a file for the editor's outlining: its span and the text shown in its
/// place while it is collapsed.
/// </summary>
[Serializable]
public struct OutlineBlock
{
	public SourceCoordinates Start;
	public SourceCoordinates End;
	public string CollapsedText;
	/// <summary>True when the block starts collapsed (e.g. a long comment).</summary>
	public bool Collapsed;
}
