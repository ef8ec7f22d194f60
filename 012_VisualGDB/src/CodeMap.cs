/*
 * Connects a code-map command layer to the Visual Studio graph document window and the editor's
 * language service. CodeMapWindow wraps a window pane: it answers selection queries, starts
 * transactions that work on a copy of the graph, and marks the node for the current solution as
 * the cursor location. CodeMapTransaction collects node and link edits on that copy, and Complete
 * merges them into the live graph in one undoable update, optionally showing an info bar.
 * CodeMapProgressReporter posts progress to a captured synchronization context, drives the
 * window's embedded progress indicator, and forwards an abort to the running command.
 * CodeMapAuthoringScope answers go-to-definition, member-list, method and tooltip requests by
 * delegating to CommandSupport's providers, returning empty results when the interop, declaration
 * or tooltip provider is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Progression;
using Microsoft.VisualStudio.Progression.CodeSchema;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio;

class CodeMapWindow : ICodeMapWindow
{
	public readonly IGraphDocumentWindowPane DocumentWindowPane;		
	internal int sequence;
	public readonly CodeMapProvider NodeIds;
	internal readonly SynchronizationContext UiContext;

	public CodeMapWindow(IGraphDocumentWindowPane window, CodeMapProvider package)
	{
		DocumentWindowPane = window;
		NodeIds = package;
		// Captures whichever context is current at construction; it is stored here and not used
		// elsewhere in this class.
		UiContext = SynchronizationContext.Current;
	}

	public IOwnedCodeMapTransaction BeginTransaction()
	{
		// Edits go to a copy so the live graph changes only when the transaction completes;
		// selected nodes are looked up by Id in the copy so the transaction refers to the copy's
		// nodes.
		var newGraph = DocumentWindowPane.Graph.Copy();
		var codeMapNodes = DocumentWindowPane.Selection.Where(n => n is GraphNode).Select(n => (ICodeMapNode)new CodeMapNode(newGraph.Nodes.Get((n as GraphNode).Id)));

		return new CodeMapTransaction(this, newGraph, codeMapNodes.ToArray());
	}

	public ICodeMapNode[] SelectedNodes
	{
		get
		{
			var graphNodes = DocumentWindowPane.Selection;
			// Unlike BeginTransaction, these wrap the live graph's nodes directly.
			return graphNodes.Where(n => n is GraphNode).Select(n => (ICodeMapNode)new CodeMapNode((GraphNode)n)).ToArray();
		}
	}

	public IEnumerable<CodeMapNodeType> SelectedNodeTypes
	{
		get
		{
			// Used as a set to drop duplicate types; values are always true. Five selected nodes
			// of two types yield two keys.
			Dictionary<CodeMapNodeType, bool> list = new Dictionary<CodeMapNodeType, bool>();

			foreach (var node in DocumentWindowPane.Selection.Where(n => n is GraphNode))
			{
				var language = (node as GraphNode)[DgmlProperties.Language] as string;
				Guid guid;
				// Only nodes whose Language property parses as a GUID equal to the provider's
				// packageGuid are counted; nodes with no language or another GUID are skipped.
				if (language != null && Guid.TryParse(language, out guid) && guid == NodeIds.packageGuid)
				{
					list[CodeMapProvider.GetNodeType(node as GraphNode)] = true;
				}
			}

			return list.Keys;
		}
	}

	internal void SetCursorLocation(string solutionPath)
	{
		// Repeating the same path, including null after null, does no work.
		if (CurrentLoadedSolution == solutionPath)
			return;

		try
		{
			if (CurrentLoadedSolution != null)
			{
				// Looks the node up by escaped label, the same escaping FindNode and CreateNode
				// use, so solution nodes created through a transaction are found.
				var node = DocumentWindowPane.Graph.Nodes.Get(CodeMapProvider.EscapeLabel(CurrentLoadedSolution));
				if (node != null)
					node[GraphObjectExtensions.IsCursorLocation] = false;
			}
			if (solutionPath != null)
			{
				var node = DocumentWindowPane.Graph.Nodes.Get(CodeMapProvider.EscapeLabel(solutionPath));
				if (node != null)
					node[GraphObjectExtensions.IsCursorLocation] = true;
			}
			// Updated only after both flag changes succeed; on an exception the old value stays
			// and the error is reported, so the next call retries.
			CurrentLoadedSolution = solutionPath;
		}
		catch (Exception ex)
		{
			NodeIds.ReportError(ex);
		}
	}

	private string CurrentLoadedSolution;
}

class CodeMapTransaction : IOwnedCodeMapTransaction
{
	Graph m_graph;
	ICodeMapNode[] m_selectedNodes;
	CodeMapWindow m_owner;

	public CodeMapTransaction(CodeMapWindow owner, Graph graph, ICodeMapNode[] selectedNodes)
	{
		m_owner = owner;
		m_graph = graph;
		m_selectedNodes = selectedNodes;
	}

	public ICodeMapNode[] SelectedNodes
	{
		get { return m_selectedNodes; }
	}

	public ICodeMapNode FindNode(string id)
	{
		// Searches only this transaction's copy, so nodes added by CreateNode in the same
		// transaction are found.
		var node = m_graph.Nodes.Get(CodeMapProvider.EscapeLabel(id));
		if (node == null)
			return null;
		else
			return new CodeMapNode(node);
	}

	public ICodeMapNode CreateNode(string id)
	{
		// LanguageID is set to the package GUID so SelectedNodeTypes later recognizes the node.
		var node = m_graph.Nodes.CreateNew(CodeMapProvider.EscapeLabel(id));
		var codeMapNode = new CodeMapNode(node);
		codeMapNode.LanguageID = m_owner.NodeIds.packageGuid;
		m_graph.Nodes.Add(node);
		return codeMapNode;
	}

	bool Completed;
	string m_infoText;

	public void Complete()
	{
		// Completed is set only after the merge, so repeat calls do nothing, but a failed merge
		// leaves the transaction completable again.
		if (Completed)
			return;

		// Merging inside one update with UndoOption.Add makes the whole result a single undo step.
		using (var t = m_owner.DocumentWindowPane.Graph.BeginUpdate(new object(), "CodeDB search", UndoOption.Add))
		{
			m_owner.DocumentWindowPane.Graph.Merge(m_graph);
			t.Complete();
		}
		if (m_infoText != null)
			m_owner.DocumentWindowPane.ShowInfoBar(new StandardInfoBar(m_infoText));

		Completed = true;
	}

	public void CreateLinkIfMissing(ICodeMapNode source, ICodeMapNode target, CodeMapLinkType linkType)
	{
		GraphCategory category;
		switch (linkType)
		{
			case CodeMapLinkType.Calls:
				category = LinkCategories.Calls;
				break;
			case CodeMapLinkType.Contains:
				category = LinkCategories.Contains;
				break;
			case CodeMapLinkType.InheritsFrom:
				category = LinkCategories.InheritsFrom;
				break;
			case CodeMapLinkType.ReferencesData:
				category = LinkCategories.FieldReference;
				break;
			case CodeMapLinkType.Implements:
				category = LinkCategories.Implements;
				break;
			default:
				throw new ArgumentException("Unsupported link type");
		}
		// GetOrCreate reuses a link with the same source, target and category, so repeated calls
		// add no duplicates. Both nodes must be CodeMapNode instances.
		var link = m_graph.Links.GetOrCreate((source as CodeMapNode).Node, (target as CodeMapNode).Node, "", category);
		if (linkType == CodeMapLinkType.Contains)
		{
			//Always set contained node to be inside its parent
			(source as CodeMapNode).Node.SetValue("Group", GraphGroupStyle.Expanded);
		}
	}

	public void SetInfoText(string infoText)
	{
		// Only stored; Complete shows it after the merge, and the last call wins.
		this.m_infoText = infoText;
	}

	public ICodeMapNode[] GetAllGraphNodes()
	{
		// Covers every node in the copy: the copied ones plus those created here.
		var nodes = m_graph.Nodes.Select(n => new CodeMapNode(n)).ToArray();
		return nodes;
	}
}

class CodeMapProgressReporter : ICodeMapProgress
{
	private readonly IGraphDocumentWindowPane window;
	private ProgressTask progressTask;
	private readonly SynchronizationContext context;
	private ICodeMapCommand m_edt;
	private string m_title;

	public CodeMapProgressReporter(IGraphDocumentWindowPane window, SynchronizationContext context, ICodeMapCommand edt)
	{
		this.window = window;
		this.context = context;
		m_edt = edt;
		m_title = edt.ProgressOpName;
	}

	internal void CompleteProgress()
	{
		// Does nothing when no progress indicator was ever initialized.
		if (window.EmbeddedProgressIndicator.Initialized)
		{
			window.EmbeddedProgressIndicator.CompleteTask("");
			window.EmbeddedProgressIndicator.Uninitialize();
		}
	}


	void OnProgressAbort(IProgressUIController controller)
	{
		m_edt.Abort();
	}

	//This function encapsulates the implementation of UI progress indicator for Code Map
	//It is not thread-aware and should be called through this.context
	void InternalReportProgress(string message, double progress)
	{
		// Values from 0 to 1 drive the percentage bar; any other value, such as -1, switches to
		// indeterminate mode and shows only the message.
		bool isDeterminate = progress >= 0 && progress <= 1;
		// The first report builds the task and initializes the indicator; progressTask is never
		// reset, so later reports only update mode, percentage and message.
		if (progressTask == null)
		{
			progressTask = new ProgressTask(m_title, new[] { m_edt.ProgressOpName }, OnProgressAbort);

			if (window.EmbeddedProgressIndicator.Initialized)
			{
				//The following line ensures that IProgressUIControl.Initialize doesn't ignore us in "Initial = true" mode
				window.EmbeddedProgressIndicator.SetStepResult(0, StepResult.Failure);

				window.EmbeddedProgressIndicator.CompleteTask("");
				window.EmbeddedProgressIndicator.Uninitialize();
			}
			window.EmbeddedProgressIndicator.Initialize(ProgressControlFormFactor.Standard, isDeterminate, progressTask);
			// A single block with weight 1.0 makes step 0's percentage the overall progress.
			window.EmbeddedProgressIndicator.SetPercentageBlocks(new[] { 1.0 });
			window.EmbeddedProgressIndicator.SetStepResult(0, StepResult.Incomplete);
			window.EmbeddedProgressIndicator.CurrentStep = 0;
		}
		window.EmbeddedProgressIndicator.IsIndeterminate = !isDeterminate;
		if (isDeterminate)
			window.EmbeddedProgressIndicator.SetPercentage(0, progress);
		window.EmbeddedProgressIndicator.SetSubStatus(message == null ? "" : message);
	}

	public void ReportProgress(string message, double progress)
	{
		// Post queues the update on the captured context and returns at once, since
		// InternalReportProgress is not thread-aware.
		context.Post(delegate { InternalReportProgress(message, progress); }, null);

	}
}

class CodeMapAuthoringScope : AuthoringScope
{
	protected CommandSupport engine;
	readonly IVsTextView view;

	public MethodEntry[] MethodItems;
	public int Version;
	public CommandSupport.DelimiterSet ScopeData;

	DravidorLanguageService navigator;
	CodeSource parseCache;

	public CodeMapAuthoringScope(CommandSupport package, IVsTextView view, DravidorLanguageService navigator, CodeSource parseCache)
	{
		this.engine = package;
		this.view = view;
		this.navigator = navigator;
		this.parseCache = parseCache;
	}

	public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView ptv, int line, int idx, out TextSpan span)
	{
		if (engine.LanguageServicesInterop == null)
		{
			span = new TextSpan();
			return null;
		}

		var result = engine.LanguageServicesInterop.GetGotoDefinition(TokenConverters.ToCommandStatus(cmd), ptv, line, idx, null);
		if (result.FilePath == null)
		{
			span = new TextSpan();
			return null;
		}

		// With a navigator present, the document is opened here and OperationCanceledException is
		// thrown so the caller does not navigate again; the span is not returned.
		if (navigator != null)
		{
			navigator.OpenDocumentAt(result.FilePath, result.Location, true);
			throw new OperationCanceledException();
		}

		span = TokenConverters.ToTextSpan(result.Location);
		return result.FilePath;
	}

	public CommandSupport.GoToResult ResolveGoTo(VSConstants.VSStd97CmdID cmd, IVsTextView ptv, int line, int idx, CommandSupport.GoToRequest locationRecord)
	{
		if (engine.LanguageServicesInterop == null)
		{
			// Unlike Goto, a missing interop is an error here rather than an empty result.
			throw new Exception("GoTo result object missing");
		}
		return engine.LanguageServicesInterop.GetGotoDefinition(TokenConverters.ToCommandStatus(cmd), ptv, line, idx, locationRecord);
	}

	public override Methods GetMethods(int line, int col, string name)
	{
		// Ignores its arguments; MethodItems, Version and ScopeData must be set by the caller
		// beforehand.
		return new MethodList(MethodItems, Version, ScopeData);
	}

	public override Declarations GetDeclarations(IVsTextView vTextView, int line, int col, TokenInfo info, ParseReason reason)
	{
		DeclarationSet decls;
		if (engine.DeclarationProvider == null)
		{
			decls = new DeclarationList(new List<Declaration>());
		}
		else
		{
			// Only these four member-list reasons are handled; any other reason throws
			// ArgumentException.
			switch (reason)
			{
				case ParseReason.MemberSelect:
				case ParseReason.MemberSelectAndHighlightBraces:
				case ParseReason.CompleteWord:
				case ParseReason.DisplayMemberList:
					decls = engine.DeclarationProvider.FindDeclarationsAtPosition(vTextView, line, col, parseCache);
					break;
				default:
					throw new ArgumentException("reason");
			}
		}
		return new DeclarationsAdapter(decls);
	}
	
	public override string GetDataTipText(int line, int col, out TextSpan span)
	{
		if (engine.TooltipProvider == null)
		{
			span = new TextSpan();
			return null;
		}

		var tip = engine.TooltipProvider.GetTooltipAtPosition(view, line, col);
		// The tooltip's Key is the text and its Value the location converted to the span.
		span = TokenConverters.ToTextSpan(tip.Value);
		return tip.Key;
	}
}
