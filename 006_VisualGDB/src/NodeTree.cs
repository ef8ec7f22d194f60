/*
 * A group node holds child tree nodes and turns them into a model group. When handed a model
 * group, it passes its own items and the group's values to UpdateTree instead of replacing itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Dravidor;
using MeldeTia.Serialization;
using MeldeTia.Tools;
using VisualGDBExpressions;

partial class NodeTree
{
	private abstract partial class TreeNode
	{
		public class GroupNode : TreeNode
		{
			public List<TreeNode> Items = new List<TreeNode>();

			public override string ToString()
			{
				return $"{_Name}: {Items.Count} values";
			}

			public override ModelNode ToModel()
			{
				// Children whose ToModel returns null are dropped, so Values can be shorter than
				// Items.
				return new ModelNode.ModelGroup { Name = _Name, Values = Items.Select(item => item.ToModel()).WhereNotNull().ToArray() };
			}

			public override bool TryCollect(ModelNode node, List<Replacement> replacements)
			{
				if (node is ModelNode.ModelGroup en)
				{
					// The path passed on is the last child's path, or, when Items is empty, this
					// node's Path followed by ObjectRootMarker.
					UpdateTree(Items, en.Values, replacements, Scope, Items.LastOrDefault()?.Path ?? (Path + ObjectRootMarker));
					return true;
				}

				// Any other kind of model node is refused here, and Items is left untouched.
				return false;
			}
		}
	}
}
