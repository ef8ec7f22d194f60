/*
 * Contracts for a symbol find-results view. Results form a tree of nodes, each with colored text,
 * one icon kind and a set of bit flags. The control shows and hides progress, takes root nodes,
 * resets its content, and raises events for cancel, unrouted double-clicks and filter changes.
 */
using System;

namespace GalleRio.IntelliSense
{
	public interface ISymbolReferenceFormatter
	{
		bool ShowFullFilePaths { get; }
	}

	public enum SymbolFindResultIcon
	{
		None,
		Write,
		Declaration,
		Call,
		Sizeof,
		AddressOf,
		TypeConversion,
		VariableDeclaration,
	}

	/// <summary>
	/// These are bit values meant to be combined: a macro that is also a call is IsMacro | IsCall =
	/// 8 + 32 = 40, and no member uses the value 2.
	/// </summary>
	[Flags]
	public enum SymbolFindResultNodeFlags
	{
		None = 0,
		IsSynthetic = 1,
		IsWrite = 4,
		IsMacro = 8,
		IsDeclaration = 16,
		IsCall = 32,
		IsSizeof = 64,
		IsAddressOf = 128,
		IsTypeConversion = 256,
		IsVariableDeclaration = 512,
		IsOtherReference = 1024,
	}

	public interface ISymbolFindResultsNode
	{
		ColoredTextBlockCollection Blocks { get; }
		int ImageIndex { get; }
		ISymbolFindResultsNode[] ChildNodes { get; }
		void OnDoubleClick();
		void TriggerTextUpdate();
		SymbolFindResultNodeFlags Flags { get; }
		SymbolFindResultIcon Icon { get; }
	}
	
	/// <summary>
	/// Through its base interface the control also exposes ShowFullFilePaths, and Filters can only
	/// be written.
	/// </summary>
	public interface ISymbolFindResultsControl : ISymbolReferenceFormatter
	{
		void HideProgressGUI();
		SymbolFindFilters Filters { set; }
		void AddSingleEntityRefs(ISymbolFindResultsNode rootNode);
		void ResetContent();
		void DisplayProgress(string globalCacheMessage, double mappedProgress, string progressText, string mostImpactfulInvalidatedInput);
		event EventHandler Cancel;
		event EventHandler UnroutedDoubleClick;
		event Action<string> FilterChanged;
	}
}
