/// <summary>One entry of a member or word-completion list.</summary>
public class Declaration
{
	/// <summary>The text the entry inserts.</summary>
	public string Name;

	/// <summary>The text shown in the list; the name when null.</summary>
	public string DisplayText;

	public string Description;

	/// <summary>The index of the entry's glyph in the language service's image list.</summary>
	public int Glyph;

	public override string ToString()
	{
		return DisplayText ?? Name;
	}
}
