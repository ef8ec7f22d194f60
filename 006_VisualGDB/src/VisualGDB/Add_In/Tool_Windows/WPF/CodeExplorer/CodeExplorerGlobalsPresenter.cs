namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// The global symbols view of Code Explorer. Its details views go to the definition of an item
	/// through it, so that all of them navigate the same way.
	/// </summary>
	public partial class CodeExplorerGlobalsPresenter
	{
		/// <summary>
		/// Opens the definition of the item, found by its ID in the active lookup; nothing happens
		/// without a lookup or an item.
		/// </summary>
		public static void GoToDefinition(IGlobalSymbolLookup lookup, ILanguageEntityItem item)
		{
			if (lookup == null || item == null)
				return;
			lookup.GoToItem(item.GetInternalID());
		}
	}
}
