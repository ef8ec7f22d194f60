using ZalmeZa;

/// <summary>
/// One foldable block the source outliner (Outliner) finds in a file: a brace scope, a
/// conditional-compilation branch, a #pragma region, a run of comments, #include or #define lines...
/// It spans Start..End (End stays invalid until the block is closed); the editor folds it and the
/// outline tree places it among the code items.
/// </summary>
public abstract partial class Statement
{
	/// <summary>Where the block starts.</summary>
	public SourcePosition2 Start { get; protected set; }

	/// <summary>Where the block ends; invalid while it is still open.</summary>
	public SourcePosition2 End { get; protected set; }

	/// <summary>Set when another region of the file already folds the same lines (see OutlineBuilder).</summary>
	public bool FoldedElsewhere;

	protected Statement(SourcePosition2 start)
	{
		Start = start;
		End = SourcePosition2.Invalid;
	}

	protected Statement(SourcePosition2 start, SourcePosition2 end)
	{
		Start = start;
		End = end;
	}

	/// <summary>The block's extent.</summary>
	public TextRange Range => new TextRange(Start.Coordinates, End.Coordinates);

	/// <summary>What the block is, as the outliner's log and the outline show it.</summary>
	public abstract string Title { get; }

	/// <summary>The text the editor shows in place of the folded block.</summary>
	public virtual string CollapsedText => "...";

	/// <summary>
	/// True for the blocks that "Collapse to Definitions" folds: the bodies of definitions, and
	/// comments when the options say so.
	/// </summary>
	public virtual bool IsDefinitionFold(FoldingOptions options) => false;

	/// <summary>A block can be folded when it is closed and spans more than one line.</summary>
	public bool IsFoldable => !FoldedElsewhere && Start.IsValid && End.IsValid && End.Coordinates.Line > Start.Coordinates.Line;

	/// <summary>
	/// Closes the block at the given position. A position before the start (or an invalid one)
	/// cannot end it: the block is then dropped and false returned.
	/// </summary>
	public virtual bool TryClose(SourcePosition2 end)
	{
		if (!end.IsValid || !Start.IsValid || end.Coordinates < Start.Coordinates)
			return false;
		End = end;
		return true;
	}

	public override string ToString()
	{
		return string.Format("{0} {1} .. {2}", Title, Start, End);
	}

	// Short names under which some callers reach the members above.
	public SourcePosition2 u => Start;
	public SourcePosition2 p => End;
	public TextRange x => Range;
	public bool t() { return IsFoldable; }
	public string e_2() { return CollapsedText; }
	public bool f(FoldingOptions options) { return IsDefinitionFold(options); }
}
