/*
 * Sets the contract for showing symbol find results as a tree of nodes. Each node has colored
 * text, an image index, an icon, flags and child nodes. The control receives root nodes, filters
 * and progress reports, and raises cancel, double-click and filter-change events. It also answers
 * whether full file paths are shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalleRio.IntelliSense
{
	public interface ISymbolReferenceFormatter
	{
		bool ShowFullFilePaths {get;}
	}

	/// <summary>
	/// Each member is a single bit, and the value 2 is skipped. Bits combine with |. For example, a
	/// write inside a macro is IsWrite | IsMacro = 12.
	/// </summary>
	[Flags]
	public enum SymbolFindResultNodeFlags
	{
		None = 0,
		IsSynthetic = 1,
		IsWrite = 4,
		IsMacro = 8, //in macro argument or definition
		IsDeclaration = 16,
		IsCall = 32,
		IsSizeof = 64,
		IsAddressOf = 128,
		IsTypeConversion = 256,
		IsVariableDeclaration = 512,
		IsOtherReference = 1024
	}

	/// <summary>
	/// Not a flags enum, so a node shows one icon while its Flags can hold several bits at once.
	/// </summary>
	public enum SymbolFindResultIcon
	{
		None,
		Write,
		Declaration,
		Call,
		Sizeof,
		AddressOf,
		TypeConversion,
		VariableDeclaration
	}

	public interface ISymbolFindResultsNode
	{
		ColoredTextBlockCollection Blocks { get;}
		int ImageIndex { get;}
		/// <summary>
		/// Nodes nest through ChildNodes, so a tree passed to AddSingleEntityRefs can be any depth.
		/// </summary>
		ISymbolFindResultsNode[] ChildNodes { get;}

		void OnDoubleClick();
		void TriggerTextUpdate();
		SymbolFindResultNodeFlags Flags {get;}
		SymbolFindResultIcon Icon { get;}
	}

	public interface ISymbolFindResultsControl: ISymbolReferenceFormatter
	{
		void HideProgressGUI();
		/// <summary>
		/// Write-only, so the control does not hand back the filters it was given.
		/// </summary>
		SymbolFindFilters Filters { set;}
		void AddSingleEntityRefs(ISymbolFindResultsNode rootNode);
		void ResetContent();
		void DisplayProgress(string globalCacheMessage, double mappedProgress, string progressText, string mostImpactfulInvalidatedInput);

		event EventHandler Cancel;
		event EventHandler UnroutedDoubleClick;
		event Action<string> FilterChanged;
	}
}
