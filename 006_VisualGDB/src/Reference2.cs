using ZalmeZa;
using VisualGDB.Backend;

/// <summary>
/// A reference to a symbol in a source text, given by the line and column where it starts;
/// SourceText.ResolveReferenceSpans fills in the span of the identifier found there. The
/// one-letter members are the names the source text uses.
/// </summary>
public class Reference2
{
	/// <summary>The line and column where the referenced identifier starts.</summary>
	public SourceCoordinates Position = SourceCoordinates.Invalid;

	/// <summary>The identifier's span on its line, once ResolveReferenceSpans has worked it out.</summary>
	public TextSpan Span;

	public SourceCoordinates h { get { return Position; } set { Position = value; } }
	public TextSpan b_2 { get { return Span; } set { Span = value; } }

	public override string ToString() => Span.Source != null ? Span.Text + " (" + Position + ")" : Position.ToString();
}
