/*
 * Base item contracts: a node's hierarchy status, highlighted name text, and language entity data
 * made of an FQN, a token type and an internal ID.
 */
using GalleRio.IntelliSense;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public enum HierarchicalNodeStatus
	{
		Leaf,
		Expanded,
		Collapsed
	}

	public interface IHighlightableItem
	{
		string Name { get; }
		ColoredTextBlockCollection ColoredBlocks { get; }
	}

	public interface ILanguageEntityItem
	{
		string FQN { get; }
		LanguageTokenType TokenType { get; }
		uint GetInternalID();
	}
}
