/// <summary>
/// Holds flags that control which symbol-table records ReadSymbolEntries keeps and how it adjusts
/// them. Because this is a struct, the With* methods return modified copies and leave the original
/// unchanged. Default and Raw leave IncludeEmptyNames and BuildDerivedSymbols false.
/// </summary>
public struct ReadOptions
{
	public bool IncludeCompilerNames;
	public bool ClearArmBit;
	public bool SkipZeroAddress;
	public bool IncludeEmptyNames;
	public bool BuildDerivedSymbols;

	public ReadOptions WithoutArmBit()
	{
		ReadOptions result = this;
		result.ClearArmBit = false;
		return result;
	}

	public ReadOptions WithDerived()
	{
		ReadOptions result = this;
		result.BuildDerivedSymbols = true;
		return result;
	}

	public ReadOptions WithEmptyNames()
	{
		ReadOptions result = this;
		result.IncludeEmptyNames = true;
		return result;
	}

	public static readonly ReadOptions Default = new ReadOptions() { IncludeCompilerNames = false, ClearArmBit = true, SkipZeroAddress = true };
	public static readonly ReadOptions Raw = new ReadOptions() { IncludeCompilerNames = true, ClearArmBit = false, SkipZeroAddress = false };
}
