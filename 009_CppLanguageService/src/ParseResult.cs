using ZalmeZa;

namespace CppLanguageService
{
/// <summary>
/// What a search result line shows: the file and kind of the found symbol (b), the place in the
/// file (f()) and the quoted line with the found part (c()); the order keeps results sorted.
/// </summary>
public struct ParseResult
{
	/// <summary>The file a result is in and the kind of token found there.</summary>
	public class ResultSource
	{
		/// <summary>The full path of the file.</summary>
		public string d;
		/// <summary>The kind of the found token (picks the highlight brush).</summary>
		public TokenFlags b;
	}

	public readonly ResultSource b;
	public readonly int Order;
	readonly IncludeLocation _Location;

	public ParseResult(string filePath, int order, TokenFlags options, IncludeLocation location)
	{
		b = new ResultSource { d = filePath, b = options };
		Order = order;
		_Location = location;
	}

	/// <summary>The 0-based line and column where the found part starts.</summary>
	public SourceCoordinates f()
	{
		return new SourceCoordinates(_Location.Line, _Location.Column);
	}

	/// <summary>The quoted line with the found part marked.</summary>
	public IncludeLocation c()
	{
		return _Location;
	}
}
}
