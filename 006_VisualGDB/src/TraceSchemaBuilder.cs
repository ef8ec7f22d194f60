/*
 * Turns a tree of configurable trace items into an array of TraceItemNode schema nodes, placing
 * each item that refers to another item after it among siblings. BuildSchema gathers traced items
 * whose views carry references, validates and resolves each non-constant reference, and records it
 * in a ReferenceGraph as an ordering constraint between two siblings under their deepest shared
 * ancestor. CreateSerializers then walks the tree again, reorders each sibling list with that
 * graph and gives each referenced item a temporary register number. The same graph is the resolver
 * handed to each view when its schema node is built, so a register has to exist before it is
 * resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration;
using static VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceableDataItemReferenceDescriptor;

class TraceSchemaBuilder
{
	ConfigurableTraceItem[] m_TopLevelItems;

	public TraceSchemaBuilder(ConfigurableTraceItem[] topLevelItems)
	{
		m_TopLevelItems = topLevelItems;
	}

	/// <summary>
	/// Collects items depth-first whose selected view can hold references; an item with ShouldTrace
	/// set to false is skipped together with its whole subtree, because the recursion only happens
	/// past that check.
	/// </summary>
	static void AddItemsForTracing(IEnumerable<ConfigurableTraceItem> items, List<ConfigurableTraceItem> target)
	{
		foreach(var i in items)
		{
			if (i.ShouldTrace == false)
				continue;

			if(i.ViewSettings.SelectedView is ITraceableDataItemViewWithReferences)
				target.Add(i);

			AddItemsForTracing(i.Children, target);
		}
	}

	public TraceItemNode[] BuildSchema()
	{
		var items = new List<ConfigurableTraceItem>();
		AddItemsForTracing(m_TopLevelItems, items);

		var ds = new ReferenceGraph();

		foreach (var item in items)
		{
			var dv = item.ViewSettings.SelectedView as ITraceableDataItemViewWithReferences ?? throw new Exception("Unexpected tracing view for '" + item.UserFriendlyFullPath + "'");
			// The null-conditional makes a missing References array compare unequal to the
			// descriptor count, so an absent array and a mis-sized one both report that the item
			// still needs configuring.
			if (dv.References?.Length != dv.ReferenceDescriptors.Length)
				throw new TraceItemException("Please configure advanced tracing parameters for '" + item.UserFriendlyFullPath + "'", item);

			item.BuildReference();
			for (int i = 0; i < dv.References.Length; i++)
			{
				if (!dv.References[i].IsValid)
					throw new TraceItemException("Please configure the '" + dv.ReferenceDescriptors[i].Name + "' for '" + item.UserFriendlyFullPath + "'", item);
				// Constant references point at no other item, so they add no ordering constraint.
				if (dv.References[i].IsConstant)
					continue;
				// Only scalar references are resolved to another item; the target is flagged as
				// referenced and the pair becomes an ordering constraint, while any other
				// descriptor kind is rejected.
				if (dv.ReferenceDescriptors[i] is ScalarItem)
				{
					var target = ResolveReference(dv.References[i], item);
					target.MarkAsReferenced();

					ds.AddConstraint(item, target, dv.ReferenceDescriptors[i]);
				}
				else
					throw new TraceItemException("Unsupported reference type '" + dv.ReferenceDescriptors[i].Name + "' for '" + item.UserFriendlyFullPath + "'", item);
			}
		}

		var result = new List<TraceItemNode>();
		CreateSerializers(m_TopLevelItems, result, ds, new Stack<string>());
		return result.ToArray();
	}

	/// <summary>
	/// TempIndex keeps each item's position among the traced siblings before OrderItems moves it,
	/// and the node stores that original slot. Registers are assigned in the new order, and each
	/// sibling's whole subtree is finished before the next sibling starts, so a referenced item has
	/// its register before a later sibling's view resolves it.
	/// </summary>
	void CreateSerializers(IEnumerable<ConfigurableTraceItem> items, List<TraceItemNode> result, ReferenceGraph depComputer, Stack<string> parentPath)
	{
		var strippedItems = items.ArrayWhere(i => i.ShouldTrace != false);
		for (int i = 0; i < strippedItems.Length; i++)
			strippedItems[i].TempIndex = i;

		// A Stack enumerates from the top, so Reverse yields a root-first path that matches the
		// keys AddConstraint stored constraints under.
		depComputer.OrderItems(new TraceableDataItemReference { Path = parentPath.Reverse().ToArray() }, ref strippedItems);

		foreach (var item in strippedItems)
		{
			var idx = depComputer.AssignRegister(item);

			var children = new List<TraceItemNode>();
			try
			{
				parentPath.Push(item.PartialID);

				CreateSerializers(item.Children, children, depComputer, parentPath);
			}
			finally
			{
				parentPath.Pop();
			}

			var sc = item.ViewSettings.GetTraceSchemaNode(depComputer);

			// A non-negative index means another item reads this one's value as a count, so its
			// schema node must be a fixed-size variable.
			if(idx >= 0)
			{
				if(!(sc?.Owner is ValueStorage.FixedSizeVariableType))
					throw new TraceItemException("'" + item.UserFriendlyFullPath + "' is not a regular fixed-size variable and cannot be used as a count expression", item);
			}

			result.Add(new TraceItemNode(sc, children.ToArray(), item.TempIndex, idx));
		}
	}

	/// <summary>
	/// Lookup starts at the top-level items; a missing node or one that is not a
	/// ConfigurableTraceItem throws, naming the referring item.
	/// </summary>
	ConfigurableTraceItem ResolveReference(TraceableDataItemReference reference, ConfigurableTraceItem context)
	{
		return ConfigurableTraceItemBase.LookupNodeForReference(m_TopLevelItems, reference, 0) as ConfigurableTraceItem ??
			throw new TraceItemException(string.Format("Could not locate the '{0}' item referenced by '{1}'", reference, context.UserFriendlyFullPath), context);
	}

	public class TraceItemException : Exception
	{
		public readonly ConfigurableTraceItem Item;

		public TraceItemException(string message, ConfigurableTraceItem item)
			: base(message)
		{
			Item = item;
		}
	}

	/// <summary>
	/// Raised when an item's reference points at the item itself or at something inside it; it also
	/// records the target and the descriptor involved.
	/// </summary>
	public class SelfReferenceException : TraceItemException
	{
		public readonly ConfigurableTraceItem ReferencedItem;
		public readonly TraceableDataItemReferenceDescriptor ReferenceDescriptor;

		public SelfReferenceException(string message, ConfigurableTraceItem item, ConfigurableTraceItem referencedItem, TraceableDataItemReferenceDescriptor referenceDescriptor)
			: base(message, item)
		{
			ReferencedItem = referencedItem;
			ReferenceDescriptor = referenceDescriptor;
		}
	}

	/// <summary>
	/// Holds sibling-ordering constraints keyed by the joined path of their shared parent, the
	/// items that need a temporary register, and the registers handed out so far.
	/// </summary>
	class ReferenceGraph : ITraceItemResolver
	{
		Dictionary<string, List<ReferenceConstraint>> m_ReferenceGraph = new Dictionary<string, List<ReferenceConstraint>>();
		HashSet<string> m_CycleDependentNodes = new HashSet<string>();
		Dictionary<string, int> m_TemporaryRegisters = new Dictionary<string, int>();

		const string PathSeparator = "->";

		/// <summary>
		/// Example: dependent [a,b,c] and target [a,d] share [a], so a constraint under key "a"
		/// says sibling b must follow sibling d, and d needs a register. A shared prefix as long as
		/// the dependent's path means the target is the dependent or lies inside it, which throws.
		/// One as long as the target's path means the target is an ancestor, so no sibling order
		/// applies and nothing is recorded.
		/// </summary>
		public void AddConstraint(ConfigurableTraceItem dependentNode, ConfigurableTraceItem target, TraceableDataItemReferenceDescriptor kind)
		{
			var dependentRef = dependentNode.BuildReference();
			var targetRef = target.BuildReference();

			var firstCommonNode = FindFirstCommonNode(dependentRef, targetRef);
			if (firstCommonNode.Path.Length >= dependentRef.Path.Length)
				throw new SelfReferenceException(kind.Name + " for " + dependentNode.UserFriendlyFullPath + " cannot reference a field inside " + dependentNode.UserFriendlyFullPath, dependentNode, target, kind);

			if (firstCommonNode.Path.Length >= targetRef.Path.Length)
				return;

			m_ReferenceGraph.GetOrInsertNew(firstCommonNode.AsString(PathSeparator)).Add(new ReferenceConstraint(targetRef.Path[firstCommonNode.Path.Length], dependentRef.Path[firstCommonNode.Path.Length], dependentNode, target, kind));
			m_CycleDependentNodes.Add(target.QualifiedID);
		}

		/// <summary>
		/// Cuts the first reference to the shared prefix; [a,b,c] and [a,d] give [a], while [a,b]
		/// and [a,b,c] give [a,b].
		/// </summary>
		static TraceableDataItemReference FindFirstCommonNode(TraceableDataItemReference first, TraceableDataItemReference second)
		{
			for(int i = 0; ; i++)
			{
				if (i >= first.Path.Length || i >= second.Path.Length)
					return first.MakeShorterReference(i);
				if (first.Path[i] != second.Path[i])
					return first.MakeShorterReference(i);
			}
		}

		/// <summary>
		/// Sorts in passes: each pass appends, in input order, every child whose targets are
		/// already ordered (including ones ordered earlier in the same pass) and defers the rest. A
		/// pass that defers all remaining children means a cycle or a target that is not among
		/// these siblings, such as one filtered out as untraced. It then throws, listing one unmet
		/// constraint per stuck child. Without constraints for this parent the array is left
		/// unchanged.
		/// </summary>
		public void OrderItems(TraceableDataItemReference parent, ref ConfigurableTraceItem[] children)
		{
			if (!m_ReferenceGraph.TryGetValue(parent.AsString(PathSeparator), out var dependencies))
				return;

			// Two constraints from the same sibling to the same target collapse into one entry,
			// keeping the last.
			var childrenByNodeID = new Dictionary<string, Dictionary<string, ReferenceConstraint>>();
			foreach (var dependency in dependencies)
				childrenByNodeID.GetOrInsertNew(dependency.SourceKey)[dependency.TargetId] = dependency;

			var remainingPassChildren = children;
			var newlyOrdered = new List<ConfigurableTraceItem>();
			var orderedIDs = new HashSet<string>();
			while (remainingPassChildren.Length > 0)
			{
				var curPass = new List<ConfigurableTraceItem>();
				var dependencyUsedForNextPass = new List<ReferenceConstraint>();

				foreach(var child in remainingPassChildren)
				{
					if(childrenByNodeID.TryGetValue(child.PartialID, out var depsPerChild))
					{
						var unsatisfiedDependency = depsPerChild.FirstOrDefault(pchild => !orderedIDs.Contains(pchild.Key));
						// FirstOrDefault on a dictionary gives a default pair with a null Value
						// when all targets are ordered.
						if (unsatisfiedDependency.Value != null)
						{
							curPass.Add(child);
							dependencyUsedForNextPass.Add(unsatisfiedDependency.Value);
							continue;
						}
					}

					newlyOrdered.Add(child);
					orderedIDs.Add(child.PartialID);
				}

				if(remainingPassChildren.Length == curPass.Count)
				{
					//We have cycles or some incomplete constraints
					var msg = new StringBuilder();
					msg.AppendLine(string.Format("Could not compute the order of items for '{0}' due to incomplete or circular constraints:", parent));
					foreach (var c in dependencyUsedForNextPass)
						msg.AppendLine("\t" + c.ToString());
					throw new TraceItemException(msg.ToString(), remainingPassChildren.FirstOrDefault());
				}

				remainingPassChildren = curPass.ToArray();
			}

			children = newlyOrdered.ToArray();
		}

		class ReferenceConstraint
		{
			public readonly string TargetId, SourceKey;
			public readonly ConfigurableTraceItem Source, Target;
			public readonly TraceableDataItemReferenceDescriptor Descriptor;

			public ReferenceConstraint(string targetId, string sourceKey, ConfigurableTraceItem source, ConfigurableTraceItem target, TraceableDataItemReferenceDescriptor descriptor)
			{
				this.TargetId = targetId;
				this.SourceKey = sourceKey;
				this.Source = source;
				this.Target = target;
				this.Descriptor = descriptor;
			}

			public override string ToString()
			{
				return SourceKey + " => " + TargetId + " because '" + Descriptor.Name + "' for '" + Source.UserFriendlyFullPath + "' is '" + Target.UserFriendlyFullPath + "'";
			}
		}

		/// <summary>
		/// Returns -1 for items no constraint targets; otherwise it returns a 1-based number fixed
		/// per path, so the first two referenced paths get 1 and 2, and repeated calls for a path
		/// return the same number.
		/// </summary>
		public int AssignRegister(ConfigurableTraceItem node)
		{
			if (!m_CycleDependentNodes.Contains(node.QualifiedID))
				return -1;	//If there are no nodes referring to this node, only its parent, the index is irrelevant and we do not need extra temporaries
			var reference = node.BuildReference();
			string path = reference.AsString(PathSeparator);
			if (!m_TemporaryRegisters.TryGetValue(path, out var id))
				m_TemporaryRegisters[path] = id = 1 + m_TemporaryRegisters.Count;
			return id;
		}

		/// <summary>
		/// Throws when the path has no register yet, for instance when AddConstraint never marked
		/// it or CreateSerializers has not reached it.
		/// </summary>
		public int Resolve(TraceableDataItemReference target)
		{
			if (!m_TemporaryRegisters.TryGetValue(target.AsString(PathSeparator), out var result))
				throw new Exception(string.Format("The '{0}' node is not assigned a temporary register", target));
			return result;
		}
	}
}
