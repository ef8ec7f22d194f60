namespace GalleRio.IntelliSense
{
	/// <summary>
	/// Plain color choice for a text block, separate from SymbolFindResultNodeFlags.
	/// </summary>
	public enum TextBlockColorType //not the flags!
	{
		Default,
		NormalHighlight
	}
}
