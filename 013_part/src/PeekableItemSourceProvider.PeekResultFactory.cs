using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;

public partial class CppPeekableItemSourceProvider
{
	/// <summary>The editor's factory of peek results, imported from the IDE's composition container.</summary>
	[Import]
	internal IPeekResultFactory PeekResultFactory { get; set; }
}

internal partial class CppPeekableItemSource
{
	/// <summary>Handed down from the provider to the items the source makes.</summary>
	private IPeekResultFactory PeekResultFactory { get; }

	private partial class PeekItem
	{
		/// <summary>Makes the peek results of the item's definition.</summary>
		private IPeekResultFactory PeekResultFactory { get; }
	}
}
