using ZalmeZa;

/// <summary>
/// A mark on a source text given by its character offset; SourceText.ApplyAnnotationPositions
/// turns the offset into line and column. The one-letter members are the names the source text
/// uses.
/// </summary>
public class Annotation2
{
	/// <summary>The offset of the mark in the text.</summary>
	public int Offset;

	/// <summary>The line and column of Offset, once ApplyAnnotationPositions has worked them out.</summary>
	public SourceCoordinates Position = SourceCoordinates.Invalid;

	public int i { get { return Offset; } set { Offset = value; } }
	public SourceCoordinates h { get { return Position; } set { Position = value; } }

	public override string ToString() => Offset + " (" + Position + ")";
}
