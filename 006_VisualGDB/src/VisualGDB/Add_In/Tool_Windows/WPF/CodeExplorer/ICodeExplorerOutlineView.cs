/*
 * Contracts for the file outline view: a node tree with selection, scope entries and settings,
 * scroll requests for items, comment rules, and the commands outline items accept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using GalleRio.IntelliSense;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public interface ICodeExplorerOutlineView : ICodeExplorerView, INotifyPropertyChanged
	{
		InputNodeTree Nodes { get; }
		GridNode SelectedNode { get; set; }
		event EventHandler<ScrollRequestEventArgs<IFileOutlineItem>> RequestScrollItemIntoView;
		IOutlineViewSettings ViewSettings { get; }
		ICodeExplorerOutlineScopeItem[] Scope { get; }
		bool SuspendUpdates { get; set; }
		bool HasNoSourceFile { get; }
		void CopyNodesToClipboard();
		/// <summary>
		/// AllSelectedNodes can only be written, so a whole selection can be pushed in but not read
		/// back through it.
		/// </summary>
		IEnumerable<GridNode> AllSelectedNodes { set; }
	}

	public interface ICommentRule
	{
		string Name { get; }
		bool IsEnabled { get; set; }
	}

	public enum OutlineItemCommand
	{
		CollapseDirectChildren,
		CollapseSiblings,
		CollapseLevel,
		CollapseType,
		CollapseAbove,
		CollapseBelow,
		/// <summary>
		/// FirstExpandCommand shares ExpandAll's value of 6. Values 0 to 5 are collapse commands
		/// and 6 to 13 are expand commands, while ToggleLevelCollapse is 14 and OpenIncludedFile is
		/// 15.
		/// </summary>
		FirstExpandCommand,
		ExpandAll = FirstExpandCommand,
		ExpandDirectChildren,
		ExpandRecursively,
		ExpandSiblings,
		ExpandLevel,
		ExpandType,
		ExpandAbove,
		ExpandBelow,
		ToggleLevelCollapse,
		OpenIncludedFile,
	}
}
