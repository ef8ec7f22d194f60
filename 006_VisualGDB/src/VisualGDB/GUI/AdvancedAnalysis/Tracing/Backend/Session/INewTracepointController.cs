/*
 * Change-notifying model for picking new tracepoints. It holds a filterable list of nodes,
 * category, module and favorites filters, and the selection and checking of nodes. It also gives a
 * commit message and a flag saying whether commit is allowed.
 */
using System.Collections;
using System.ComponentModel;
using AlviVia;
using VisualGDB.Common_GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface INewTracepointController : INotifyPropertyChanged
	{
		IFilterableLinearCollection<INewTracepointNode> Tracepoints { get; }
		void CheckItems(IList selectedItems);
		void OnSelectedNodesChanged(IList selectedItems);
		string CommitMessage { get; }
		bool CanCommit { get; }
		bool ShowFavoritesOnly { get; set; }
		ICategoryBasedFilterCollection CategoryFilters { get; }
		ICategoryBasedFilterCollection ModuleFilters { get; }
		INewTracepointNode SelectedNode { get; set; }
	}
}
