/*
 * Defines an abstract event-argument base whose nested subclasses each carry one payload: a single
 * file node, a source location with a line and a navigation target, nothing at all for a refresh,
 * or an array of explorer nodes.
 */
using System;
using ZalmeZa;

abstract class CodeExplorerEventArgs : EventArgs
{
	/// <summary>
	/// Protected, so only derived types such as the nested subclasses can be created.
	/// </summary>
	protected CodeExplorerEventArgs()
	{
	}

	public class NodeEventArgs : CodeExplorerEventArgs
	{
		public readonly CppFileInsights Node;

		public NodeEventArgs(CppFileInsights node)
		{
			Node = node;
		}
	}

	public class LocationEventArgs : CodeExplorerEventArgs
	{
		public readonly SourceCoordinates Location;
		public readonly int Line;
		public readonly NavigationTarget Target;

		public LocationEventArgs(SourceCoordinates location, int line, NavigationTarget target)
		{
			Location = location;
			Line = line;
			Target = target;
		}
	}

	public class RefreshEventArgs : CodeExplorerEventArgs
	{
		public RefreshEventArgs()
		{
		}
	}

	public class NodesEventArgs : CodeExplorerEventArgs
	{
		public readonly CodeExplorerNode[] Nodes;

		public NodesEventArgs(CodeExplorerNode[] nodes)
		{
			Nodes = nodes;
		}
	}
}
