/// <summary>
/// A language service that knows where the words of its language start and end (for instance
/// a C++ identifier), which the editor then selects on double-click.
/// </summary>
public interface WordBoundaryProvider
{
	/// <summary>Finds the word around the column of a line; false when there is none there.</summary>
	bool TryFindWordBounds(string line, int index, out int wordStart, out int wordEnd);
}
