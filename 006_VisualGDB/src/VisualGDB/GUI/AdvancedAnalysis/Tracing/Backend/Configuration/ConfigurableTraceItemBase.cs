/*
 * Forms the shared base for nodes in the trace configuration grid. Each node keeps its logical
 * parent and the configurator that owns it. A node's IDs come from its parent chain. QualifiedID
 * joins each level's partial ID with "/", and BuildReference records the same chain as a path
 * array. LookupNodeForReference walks that path level by level, creating children on demand. The
 * name filter and the flag filter also create children for auto-expandable nodes before reporting
 * how the node should be shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration;
using MeldeTia.Tools;
using Dravidor;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration
{
	public abstract class ConfigurableTraceItemBase : GridNode, System.ComponentModel.INotifyPropertyChanged
	{
		public readonly string QualifiedID;
		public readonly string PartialID;
		readonly ITraceItemConfigurator _Configurator;
		readonly ConfigurableTraceItemBase _LogicalParent;

		public abstract bool? ShouldTrace { get; set; }
		public abstract bool CanEditReferences { get; }
		public abstract string SizeText { get; }
		public abstract string ReasonIfUntraceable { get; }
		public abstract string TypeName { get; }
		public abstract bool CanCheckDirectly { get; }
		public abstract bool IsFavorite { get; set; }
		public abstract bool CanAutoExpand { get; }
		public abstract ITraceableDataItemView[] Views { get; }
		public abstract ITraceableDataItemView SelectedView { get; set; }
		public abstract void OnDataReferencesUpdated();
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		public IEnumerable<ConfigurableTraceItemBase> IterateLogicalParentChain()
		{
			for (var n = this; n != null; n = n._LogicalParent)
				yield return n;
		}

		/// <summary>
		/// Example: a node with partial ID "b" under a root with partial ID "a" gets QualifiedID
		/// "a/b". The root's QualifiedID is just "a".
		/// </summary>
		public ConfigurableTraceItemBase(ITraceItemConfigurator configurator, string text, string partialID, ConfigurableTraceItemBase logicalParent = null) : base(text)
		{
			_Configurator = configurator;
			_LogicalParent = logicalParent;
			QualifiedID = (logicalParent == null) ? partialID : (logicalParent.QualifiedID + "/" + partialID);
			PartialID = partialID;
		}

		string _DetailText;
		public string DetailText
		{
			get => _DetailText;
			protected set
			{
				_DetailText = value;
				OnPropertyChanged(nameof(DetailText));
			}
		}

		protected string FormatSize(long size) => SizeFormatter.FormatSize(size, false);
		protected virtual void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
		}

		public FilterResult ApplyNameFilter(FilterControllerBase.NameFilter filter)
		{
			// Children are created first so the filter can also reach descendants of
			// auto-expandable nodes. A node that does not match returns ConditionallyVisible, so
			// it can still appear through a matching child.
			if (ChildProvider != null && CanAutoExpand)
				MaterializeChildren();

			if (Text != null && filter.Matches(Text))
				return FilterResult.Shown;
			if (TypeName != null && filter.Matches(TypeName))
				return FilterResult.Shown;
			return FilterResult.ConditionallyVisible;
		}

		public FilterResult ApplyFlagFilter(bool showFavoritesOnly, bool showTracedDataOnly)
		{
			if (ChildProvider != null && CanAutoExpand)
				MaterializeChildren();

			if (showFavoritesOnly && !IsFavorite)
				return FilterResult.ConditionallyVisible;
			// ShouldTrace is null for a mixed state. That maps to AncestorMatch, so the node stays
			// visible as the parent of traced children.
			if (showTracedDataOnly)
			{
				if (ShouldTrace == null)
					return FilterResult.AncestorMatch;
				if (ShouldTrace == true)
					return FilterResult.Shown;
				return FilterResult.ConditionallyVisible;
			}
			return FilterResult.Shown;
		}

		public TraceableDataItemReference BuildReference()
		{
			// The path runs from the root down to this node, because the parent chain yields this
			// node first and is then reversed.
			return new TraceableDataItemReference() { Path = this.IterateLogicalParentChain().Reverse().ArraySelect(n => n.PartialID) };
		}

		/// <summary>
		/// Succeeds when this node's full path is a prefix of the reference path. In that case
		/// nextLevel is the length of this node's path.
		/// </summary>
		bool MatchesReferenceFragment(TraceableDataItemReference reference, int level, out int nextLevel)
		{
			var fragment = BuildReference();
			if (fragment.Path == null || reference.Path == null || fragment.Path.Length > reference.Path.Length)
			{
				nextLevel = -1;
				return false;
			}

			for (int i = 0; i < fragment.Path.Length; i++)
				if (fragment.Path[i] != reference.Path[i])
				{
					nextLevel = -1;
					return false;
				}

			nextLevel = fragment.Path.Length;
			return true;
		}

		/// <summary>
		/// Example: reference ["a","b"] matches root "a" with nextLevel 1. The search then moves
		/// into the children of "a", where ["a","b"] matches with nextLevel 2 and that node is
		/// returned. The first matching node decides the result, even when the deeper search finds
		/// nothing.
		/// </summary>
		public static ConfigurableTraceItemBase LookupNodeForReference(ConfigurableTraceItemBase[] nodes, TraceableDataItemReference reference, int level = 0)
		{
			if (reference.Path.IsNullOrEmpty() || level >= reference.Path.Length)
				return null;

			foreach (var node in nodes)
			{
				int nextLevel;
				if (node.MatchesReferenceFragment(reference, level, out nextLevel))
				{
					if (nextLevel < reference.Path.Length)
						return LookupNodeForReference(node.MaterializeChildren().OfType<ConfigurableTraceItemBase>().ToArray(), reference, nextLevel);
					return node;
				}
			}
			return null;
		}

		/// <summary>
		/// Joins display texts from the root down with ".", unlike QualifiedID, which joins partial
		/// IDs with "/".
		/// </summary>
		public string UserFriendlyFullPath => string.Join(".", this.IterateLogicalParentChain().Reverse().ArraySelect(n => n.Text));

		public void BeginEditingReferences()
		{
			// Does nothing unless the selected view supports references and both the configurator
			// and its host are present.
			if (SelectedView is ITraceableDataItemViewWithReferences rv)
				_Configurator?.Host?.BeginEditingViewReferences(this, rv);
		}
	}
}
