using System;
using ZalmeZa;

/// <summary>
/// A place in a source file a build message points at. Line and column are 0-based; a location
/// with no file is not valid.
/// </summary>
[Serializable]
public struct SourceLocation4
{
	public string File;
	public SourceCoordinates Position;

	public SourceLocation4(string file, int line, int column)
	{
		File = file;
		Position = new SourceCoordinates(line, column);
	}

	public bool IsValid => File != null;

	public override string ToString()
	{
		return IsValid ? File + Position.OneBasedText : "";
	}
}
