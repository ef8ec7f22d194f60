/// <summary>
/// The quick-info lookups of a language service's parser (apart from TokenParser.cs, because the
/// request names the buffer's CodeSource).
/// </summary>
internal partial interface TokenParser
{
	/// <summary>
	/// Starts a quick-info lookup of the symbol at the request's position; null when there is no
	/// symbol there. The extended text is fetched later from the result (RetrieveExtendedQuickInfo).
	/// </summary>
	ParseResult GetTypeSymbolAtPosition(ParseRequest request);

	/// <summary>
	/// Where a quick-info lookup is asked for: the buffer's source, the zero-based line, the column
	/// counted from the line's start, the offset of the line's start in the file (LineContents) and
	/// the whole text of the file.
	/// </summary>
	public class ParseRequest
	{
		public CodeSource Source;
		public int Line;
		public int Column;
		public int LineContents;
		public string FileContents;
	}

	/// <summary>
	/// A started quick-info lookup. RetrieveExtendedQuickInfo runs on a worker thread and may take
	/// long; Cancel asks it to stop.
	/// </summary>
	public abstract class ParseResult
	{
		/// <summary>The content to show, or null when there is none.</summary>
		public abstract QuickInfoProvider RetrieveExtendedQuickInfo();

		public abstract void Cancel();
	}

	/// <summary>
	/// The content of a quick-info tooltip and the span of the trigger line it applies to.
	/// </summary>
	public abstract class QuickInfoProvider
	{
		/// <summary>The tooltip content (text or a WPF element); null for none. Called on the UI thread.</summary>
		public abstract object GetContent();

		/// <summary>The start of the span, counted from the start of the trigger line.</summary>
		public abstract int GetStartOffset();

		public abstract int GetLength();
	}
}
