namespace GalleRio.IntelliSense
{
	/// <summary>
	/// One on/off filter per kind of symbol reference shown in the find results.
	/// </summary>
	public class SymbolFindFilters
	{
		public ISimpleTypeBasedFilter Declaration, Write, Call, AddressOf, TypeConversion, Instantiation, Sizeof, Macro, Other;
	}
}
