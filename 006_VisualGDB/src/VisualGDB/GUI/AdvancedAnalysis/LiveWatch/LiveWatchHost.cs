using System;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	/// <summary>
	/// What the Live Watch nodes need from the window that shows them: saving changed settings,
	/// replacing a node for a new expression, plotting and value breakpoints, and holding row
	/// updates while children are rebuilt.
	/// </summary>
	internal abstract class LiveWatchHost
	{
		/// <summary>
		/// Sets and removes value breakpoints on scalar nodes.
		/// </summary>
		public interface IBreakpointController
		{
			BreakpointHandle SetBreakpoint(IScalarLiveWatchNode node, ScalarCondition condition);
		}

		/// <summary>
		/// True once the debugged program has reached its entry point, so nodes may read memory.
		/// </summary>
		public abstract bool EntryPointReached { get; }
		public abstract bool CanCreateVariblesManually { get; }
		public abstract IBreakpointController BreakpointController { get; }

		/// <summary>
		/// Marks the saved node settings as changed.
		/// </summary>
		public abstract void MarkVariablesAsChanged();
		/// <summary>
		/// Replaces the node by a node for the new expression.
		/// </summary>
		public abstract void ReplaceNode(LiveWatchNodes.NodeBase node, string expression, string preprocessedExpression);
		public abstract IScalarVariableGraphHandle StartPlottingVariable(IScalarLiveWatchNode node);
		public abstract void OnDynamicChildGroupLoaded(ILiveWatchNode owner, LiveWatchNodes.LiveWatchNodeAdapter[] children);
		public abstract void OnAnnotationLabelAttached(LiveWatchNodes.LiveWatchNodeAdapter node, bool hasLabels);
		/// <summary>
		/// Whether nodes start collapsed (top-level nodes and children may differ).
		/// </summary>
		public abstract bool IsDefaultCollapsed(bool isChild);
		public abstract IDisposable HoldRowUpdating();
	}
}
