// Stand-in for the IDE's code map (Progression / architecture explorer) interfaces, which no
// package registry serves. Only the members the code map integration calls are here; the IDE
// supplies the real implementations at run time.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.GraphModel;

namespace Microsoft.VisualStudio.Progression
{
	/// <summary>Receives the opening and closing of code map documents.</summary>
	public interface IGraphDocumentNotify
	{
		void OnGraphDocumentCreated(IGraphDocumentWindowPane document);
		void OnGraphDocumentClosed(IGraphDocumentWindowPane document);
	}

	/// <summary>The IDE service that owns the open code map documents.</summary>
	public interface IGraphDocumentManager
	{
		IGraphDocumentWindowPane MostRecentlyActivated { get; }
		IEnumerable<IGraphDocumentWindowPane> Windows { get; }
		IGraphDocumentWindowPane CreateNewDgmlDocument(string fileName);
		void AdviseGraphDocumentEvents(IGraphDocumentNotify sink);
	}

	/// <summary>One open code map window.</summary>
	public interface IGraphDocumentWindowPane
	{
		Graph Graph { get; }
		IEnumerable<GraphObject> Selection { get; }
		IProgressUIControl EmbeddedProgressIndicator { get; }
		void ShowInfoBar(StandardInfoBar infoBar);
		void BeginIgnoreLayoutChanges();
		void EndIgnoreLayoutChanges();
		void Show();
	}

	/// <summary>The progress strip embedded in a code map window.</summary>
	public interface IProgressUIControl
	{
		bool Initialized { get; }
		bool IsIndeterminate { get; set; }
		int CurrentStep { get; set; }
		void Initialize(ProgressControlFormFactor formFactor, bool isDeterminate, ProgressTask task);
		void Uninitialize();
		void CompleteTask(string message);
		void SetPercentageBlocks(double[] blocks);
		void SetPercentage(int step, double percentage);
		void SetStepResult(int step, StepResult result);
		void SetSubStatus(string status);
	}

	/// <summary>Handed to the abort callback of a progress task.</summary>
	public interface IProgressUIController
	{
	}

	public enum ProgressControlFormFactor
	{
		Standard,
		Compact,
	}

	public enum StepResult
	{
		Incomplete,
		Success,
		Failure,
	}

	/// <summary>A task shown in a progress strip: its title, the names of its steps and what to do on abort.</summary>
	public class ProgressTask
	{
		public readonly string Title;
		public readonly string[] StepNames;
		public readonly Action<IProgressUIController> AbortCallback;

		public ProgressTask(string title, string[] stepNames, Action<IProgressUIController> abortCallback)
		{
			Title = title;
			StepNames = stepNames;
			AbortCallback = abortCallback;
		}
	}

	/// <summary>A plain text info bar shown at the top of a code map window.</summary>
	public class StandardInfoBar
	{
		public readonly string Text;

		public StandardInfoBar(string text)
		{
			Text = text;
		}
	}

	/// <summary>
	/// What a code map action handler receives: the nodes the action was invoked on, and the list
	/// of nodes that some handler has taken care of (the IDE handles the rest itself).
	/// </summary>
	public class ActionContext
	{
		private readonly List<GraphNode> _Handled = new List<GraphNode>();

		public ActionContext(IEnumerable<GraphNode> inputNodes)
		{
			InputNodes = inputNodes ?? new GraphNode[0];
		}

		public IEnumerable<GraphNode> InputNodes { get; }

		public IEnumerable<GraphNode> HandledNodes => _Handled;

		public void AddHandled(GraphNode node)
		{
			if (node != null && !_Handled.Contains(node))
				_Handled.Add(node);
		}
	}

	/// <summary>A handler registered for one of the code map's actions.</summary>
	public class ActionHandler
	{
		public readonly Action<ActionContext> Handler;

		public ActionHandler(Action<ActionContext> handler)
		{
			Handler = handler ?? throw new ArgumentNullException(nameof(handler));
		}
	}

	/// <summary>One action of the code map (Open...): the handlers it offers its nodes to, in order.</summary>
	public class GraphAction
	{
		public readonly string Name;
		public readonly List<ActionHandler> ActionHandlers = new List<ActionHandler>();

		public GraphAction(string name)
		{
			Name = name;
		}
	}

	/// <summary>The code map's standard actions.</summary>
	public static class Actions
	{
		/// <summary>Opening a node (double-click or Go To Definition on a code map node).</summary>
		public static readonly GraphAction Open = new GraphAction("Open");
	}

	/// <summary>The DGML schema every code map document uses.</summary>
	public static class DgmlCommonSchema
	{
		public static readonly GraphSchema Schema = new GraphSchema("DgmlCommonSchema");
	}
}

namespace Microsoft.VisualStudio.Progression.CodeSchema
{
	using Microsoft.VisualStudio.GraphModel;

	/// <summary>The code schema the code map's nodes, links and properties are defined in.</summary>
	internal static class CodeSchemaDefinition
	{
		public static readonly GraphSchema Schema = new GraphSchema("CodeSchema");
	}

	/// <summary>Categories of code map nodes.</summary>
	public static class NodeCategories
	{
		public static readonly GraphCategory Class = CodeSchemaDefinition.Schema.Categories.AddNewCategory("CodeSchema_Class");
		public static readonly GraphCategory Method = CodeSchemaDefinition.Schema.Categories.AddNewCategory("CodeSchema_Method");
		public static readonly GraphCategory Field = CodeSchemaDefinition.Schema.Categories.AddNewCategory("CodeSchema_Field");
	}

	/// <summary>Categories of code map links.</summary>
	public static class LinkCategories
	{
		public static readonly GraphCategory Calls = CodeSchemaDefinition.Schema.Categories.AddNewCategory("CodeSchema_Calls");
		public static readonly GraphCategory Contains = CodeSchemaDefinition.Schema.Categories.AddNewCategory("Contains");
		public static readonly GraphCategory InheritsFrom = CodeSchemaDefinition.Schema.Categories.AddNewCategory("InheritsFrom");
		public static readonly GraphCategory FieldReference = CodeSchemaDefinition.Schema.Categories.AddNewCategory("CodeSchema_FieldRead");
		public static readonly GraphCategory Implements = CodeSchemaDefinition.Schema.Categories.AddNewCategory("Implements");
	}

	/// <summary>Properties of code map nodes.</summary>
	public static class DgmlProperties
	{
		public static readonly GraphProperty Label = CodeSchemaDefinition.Schema.Properties.AddNewProperty("Label", typeof(string));
		public static readonly GraphProperty Description = CodeSchemaDefinition.Schema.Properties.AddNewProperty("Description", typeof(string));
		public static readonly GraphProperty Language = CodeSchemaDefinition.Schema.Properties.AddNewProperty("Language", typeof(string));
		public static readonly GraphProperty QueryPath = CodeSchemaDefinition.Schema.Properties.AddNewProperty("QueryPath", typeof(string));
	}

	/// <summary>Properties the code map sets on graph objects.</summary>
	public static class GraphObjectExtensions
	{
		public static readonly GraphProperty IsCursorLocation = CodeSchemaDefinition.Schema.Properties.AddNewProperty("IsCursorLocation", typeof(bool));
	}
}
