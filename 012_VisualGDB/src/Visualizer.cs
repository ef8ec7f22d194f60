/*
 * Connects a package's code map actions to Visual Studio graph (DGML) documents. CodeMapProvider
 * subscribes to the document manager and gives graph windows a CodeMapWindow, kept in a
 * dictionary, plus a context-menu command. On each status query that command picks the supplied
 * actions that accept the selected node types and shows them as menu items. A click runs the
 * chosen action on a worker thread inside a transaction, then completes it on the window's UI
 * context, with the window's sequence flag allowing one run at a time. CodeMapNode exposes a
 * GraphNode's DGML properties and categories through ICodeMapNode, and ids pass through
 * EscapeLabel and UnescapeLabel.
 */
using Microsoft.VisualStudio.GraphModel;
using GalleRio;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Progression;
using Microsoft.VisualStudio.Progression.CodeSchema;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using System.ComponentModel.Design;
using System.Threading;

public class CodeMapProvider : ICodeMapProvider, IGraphDocumentNotify
{
	/// <summary>Told about the errors of code map actions (reports them to the user).</summary>
	public delegate void ErrorReporter(Exception ex);

	readonly CommandID codeMapCommandId;
	readonly CodeMapGoToHandler gotoHandler;
	readonly ICodeMapCommand[] supportedActions;
	public readonly Guid packageGuid;
	IServiceProvider services;
	IGraphDocumentManager docManager;

	/// <summary>
	/// Keyed by window pane. Entries are added when a window is created or first requested and
	/// removed when it closes, and SetEntityAtCursorLocation walks the values.
	/// </summary>
	Dictionary<IGraphDocumentWindowPane, CodeMapWindow> codemaps = new Dictionary<IGraphDocumentWindowPane, CodeMapWindow>();

	public ICodeMapWindow CreateOrGetCodeMapForCurrentProject()
	{
		// Reuses the most recently activated graph document and only creates a new one when there
		// is none, so repeated calls keep returning the same map.
		var document = docManager.MostRecentlyActivated;
		if (document == null)
		{
			document = docManager.CreateNewDgmlDocument("DravidorCodeMap.dgml");

			try
			{
				// Layout changes are suppressed while the template is merged, and the finally
				// block ends suppression even when loading throws.
				document.BeginIgnoreLayoutChanges();
				// The standard template is read from an already loaded assembly; if that assembly
				// isn't loaded, only the common schema is added.
				var standardAssembly = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.StartsWith("Microsoft.VisualStudio.ArchitectureExplorerPackage")).FirstOrDefault();
				if (standardAssembly != null)
				{
					using (var stdResourceStream = standardAssembly.GetManifestResourceStream("Microsoft.VisualStudio.Progression.Resources.StandardTemplate.dgml"))
					{
						Graph standard = Graph.Load(stdResourceStream, DgmlCommonSchema.Schema);
						document.Graph.Merge(standard);
					}
				}

				document.Graph.AddSchema(DgmlCommonSchema.Schema);
			}
			catch { } //Ignore any errors loading the StandardTemplate.dgml that defines how nodes are shown
			finally
			{
				document.EndIgnoreLayoutChanges();
			}
		}

		document.Show();
		CodeMapWindow v;
		// A CodeMapWindow is cached per document, so one built by OnGraphDocumentCreated is
		// returned here rather than duplicated.
		if (!codemaps.TryGetValue(document, out v))
			codemaps[document] = v = new CodeMapWindow(document, this);
		return v;
	}

	/// <summary>
	/// EscapeLabel applies these in list order and UnescapeLabel in reverse order. "&amp;" must
	/// stay first so the ampersands added by later entries are not escaped again, and it is
	/// restored last; for example "a&lt;b" becomes "a&amp;lt;b" and then "(a&amp;lt;b)".
	/// </summary>
	readonly static List<KeyValuePair<string, string>> specials = new List<KeyValuePair<string, string>>
	{
		new KeyValuePair<string, string>("&", "&amp;"),
		new KeyValuePair<string, string>("@", "&at;"),	//@ sign is treated in a special way
		new KeyValuePair<string, string>("<", "&lt;"),	//angle brackets (<>) seem to be common graphs for types like vector<int>
		new KeyValuePair<string, string>(">", "&gt;"),
		new KeyValuePair<string, string>("(", "&leftb;"),	//don't use '(' for query path - we call path.Trim('('), so when looking for list of child in LINQ, Trim('(') will miss the top top '('
		new KeyValuePair<string, string>(")", "&rightb;"),
	};

	static void RunCommandClick(ICodeMapCommand c, CodeMapWindow map)
	{
		if (c == null)
			return;

		IOwnedCodeMapTransaction Transaction = map.BeginTransaction();
		// With no UI context to post back to, the action runs synchronously on the caller's thread
		// without a progress reporter.
		if (map.UiContext == null)
		{
			c.Invoke(Transaction, null);
			Transaction.Complete();
			return;
		}
		CodeMapProgressReporter progress = new CodeMapProgressReporter(map.DocumentWindowPane, map.UiContext, c);
		// sequence works as a busy flag: Exchange sets it to 1 and returns the previous value, so
		// a second click while it is still 1 shows the warning instead of starting another run.
		if (Interlocked.Exchange(ref map.sequence, 1) == 1)
		{
			System.Windows.Forms.MessageBox.Show("Another CodeMap search is currently active. Please cancel it first before starting another one.", "Clang IntelliSense", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
			return;
		}
		// The action runs on a new thread, while completing the progress and the transaction is
		// posted back to the window's UI context.
		new Thread(() =>
		{
			try
			{
				c.Invoke(Transaction, progress);
				map.UiContext.Post(new SendOrPostCallback(_ =>
				{
					try
					{
						progress.CompleteProgress();
						Transaction.Complete();
					}
					catch (Exception ex) { map.NodeIds.ReportError(ex); }
					// Runs after the try/catch, so the busy flag is cleared even when completion
					// throws.
					Interlocked.Exchange(ref map.sequence, 0);
				}), null);
			}
			catch (Exception ex)
			{
				map.NodeIds.ReportError(ex);
				// A failure inside the action itself clears the flag here, because the posted
				// callback is never queued.
				Interlocked.Exchange(ref map.sequence, 0);
			}
		}).Start();
	}

	class CodeMapMenuCommand : OleMenuCommand
	{
		readonly CodeMapWindow map;
		IMenuCommandService mcs;
		List<CodeMapNodeType> oldSelection = new List<CodeMapNodeType>();
		ICodeMapCommand currentAction;
		List<CodeMapSubCommand> oldAdditional = new List<CodeMapSubCommand>();

		public CodeMapMenuCommand(CommandID id, CodeMapWindow map, IMenuCommandService mcs)
			: base(Handler, id)
		{
			this.map = map;
			this.mcs = mcs;
			this.BeforeQueryStatus += new EventHandler(OurCommand_BeforeQueryStatus);
			Enabled = Visible = false;
		}

		/// <summary>
		/// Rebuilds the menu only when the selected node types differ from the previous query;
		/// SequenceEqual compares order as well as content.
		/// </summary>
		void OurCommand_BeforeQueryStatus(object sender, EventArgs e)
		{
			var SelectedTypes = map.SelectedNodeTypes;
			if (SelectedTypes == null)
				SelectedTypes = new List<CodeMapNodeType>();
			if (oldSelection.SequenceEqual(SelectedTypes))
				return;
			oldSelection.Clear();
			oldSelection.AddRange(SelectedTypes);
			List<ICodeMapCommand> ApplicableActions = new List<ICodeMapCommand>();
			// An action applies when its SupportedNodeTypes contains at least one selected type; a
			// null list never applies.
			foreach (var a in map.NodeIds.supportedActions)
			{
				var SupportedNodes = a.SupportedNodeTypes;
				bool IsNodeSupported = false;
				if (SupportedNodes != null)
					foreach (var SelectedType in SelectedTypes)
						if (SupportedNodes.Contains(SelectedType))
						{
							IsNodeSupported = true;
							break;
						}
				if (IsNodeSupported)
					ApplicableActions.Add(a);
			}

			// Extra commands from the previous selection are unregistered before new ones are
			// added, so their IDs can be reused.
			foreach (var c in oldAdditional)
				mcs.RemoveCommand(c);
			oldAdditional.Clear();

			if (ApplicableActions.Count == 0)
			{
				Enabled = Visible = false;
				currentAction = null;
				return;
			}
			var Coordinator = map.SelectedNodes;
			currentAction = ApplicableActions[0];
			Text = ApplicableActions[0].GetName(Coordinator);
			Enabled = Visible = true;

			// Extra actions get consecutive IDs after this command's; with three applicable
			// actions and base ID 0x100, the first is shown by this command and the others use
			// 0x101 and 0x102.
			int Offset = 1;
			foreach (var a in ApplicableActions.Skip(1))
			{
				var replacingCommand = new CodeMapSubCommand(new CommandID(this.CommandID.Guid, this.CommandID.ID + Offset++), map, a)
				{
					Visible = true,
					Enabled = true,
					Text = a.GetName(Coordinator),
				};
				try
				{
					mcs.AddCommand(replacingCommand);
					oldAdditional.Add(replacingCommand);
				}
				catch (Exception ae) { map.NodeIds.ReportError(ae); }
			}
		}

		class CodeMapSubCommand : OleMenuCommand
		{
			ICodeMapCommand command;
			private readonly CodeMapWindow map;

			public CodeMapSubCommand(CommandID cid, CodeMapWindow map, ICodeMapCommand command)
				: base(Handler, cid)
			{
				this.command = command;
				this.map = map;
			}

			static void Handler(object sender, EventArgs e)
			{
				var sc = (CodeMapSubCommand)sender;
				RunAction(sc.command, sc.map);
			}
		}

		static void RunAction(ICodeMapCommand command, CodeMapWindow map)
		{
			RunCommandClick(command, map);
		}

		/// <summary>
		/// currentAction is null when nothing applies, and RunCommandClick then returns without
		/// doing anything.
		/// </summary>
		static void Handler(object sender, EventArgs e)
		{
			var oc = (CodeMapMenuCommand)sender;
			RunAction(oc.currentAction, oc.map);
		}
	}

	public CodeMapProvider(IServiceProvider p, Guid PackageGuid, Guid CommandSet, int VisCommandId, CodeMapGoToHandler gotoHandler, ICodeMapCommand[] supportedActions, ErrorReporter logger)
	{
		codeMapCommandId = new CommandID(CommandSet, VisCommandId);
		this.logger = logger;
		// Registers for the graph Open action so that going to a node is handed to gotoHandler.
		Microsoft.VisualStudio.Progression.Actions.Open.ActionHandlers.Add(new Microsoft.VisualStudio.Progression.ActionHandler(HandleDocumentContextMenu));
		this.gotoHandler = gotoHandler;
		this.supportedActions = supportedActions;
		this.packageGuid = PackageGuid;
		this.services = p;
		var obj = p.GetService(typeof(IGraphDocumentManager)) as IGraphDocumentManager;
		docManager = obj;
		if (obj == null)
			throw new Exception("Failed to get an instance of IGraphDocumentManager");
		// Windows already open before the subscription do not raise a creation event, so the loop
		// below sets them up directly.
		obj.AdviseGraphDocumentEvents(this);

		foreach (IGraphDocumentWindowPane window in obj.Windows)
			OnGraphDocumentCreated(window);
	}

	void HandleDocumentContextMenu(Microsoft.VisualStudio.Progression.ActionContext context)
	{
		if (gotoHandler != null)
		{
			// When the handler returns true, every input node is marked handled, and the default
			// Open behaviour is then not needed for them.
			var result = gotoHandler(context.InputNodes.Select(n => new CodeMapNode(n)).ToArray());
			if (result)
				foreach (var node in context.InputNodes)
					context.AddHandled(node);
		}
	}

	public void OnGraphDocumentClosed(IGraphDocumentWindowPane document)
	{
		codemaps.Remove(document);
	}

	/// <summary>
	/// Returns the type of the first category that is Method, Field or Class, scanning in category
	/// order; any other categories are ignored, and a null node or no match gives Unknown.
	/// </summary>
	static internal CodeMapNodeType GetNodeType(GraphNode n)
	{
		if (n == null)
			return CodeMapNodeType.Unknown;
		foreach (var c in n.Categories)
		{
			if (c.Id == NodeCategories.Method.Id)
				return CodeMapNodeType.Method;
			if (c.Id == NodeCategories.Field.Id)
				return CodeMapNodeType.Data;
			if (c.Id == NodeCategories.Class.Id)
				return CodeMapNodeType.Type;
		}
		return CodeMapNodeType.Unknown;
	}

	public static string EscapeLabel(string id)
	{
		foreach (var a in specials)
			id = id.Replace(a.Key, a.Value);
		// The wrapping parentheses are the only raw ones left, because any in the label were
		// escaped above.
		return '(' + id + ')';
	}

	public static string UnescapeLabel(string id)
	{
		// Trim strips only the wrapping parentheses, since escaping left no raw ones inside the
		// label.
		id = id.Trim('(', ')');
		foreach (var a in ((IEnumerable<KeyValuePair<string, string>>)specials).Reverse())
			id = id.Replace(a.Value, a.Key);
		return id;
	}

	public void OnGraphDocumentCreated(IGraphDocumentWindowPane document)
	{
		try
		{
			var documentServices = ((IServiceProvider)document).GetService(typeof(IMenuCommandService)) as IMenuCommandService;
			if (documentServices == null)
				return;
			// Skips windows that already have the command, for example when both the constructor
			// loop and the creation event reach the same window, and does nothing without actions.
			if (documentServices.FindCommand(codeMapCommandId) != null || supportedActions == null)
				return;

			CodeMapWindow codeMap = new CodeMapWindow(document, this);
			codemaps[document] = codeMap;
			CodeMapMenuCommand command = new CodeMapMenuCommand(codeMapCommandId, codeMap, documentServices);

			try
			{
				// A failed registration is reported, but the window stays in codemaps.
				documentServices.AddCommand(command);
			}
			catch (Exception ex)
			{
				ReportError(ex);
			}
		}
		catch (Exception ex)
		{
			ReportError(ex);
		}
	}

	internal object GetService3(Type type)
	{
		return services.GetService(type);
	}
	readonly ErrorReporter logger;
	internal void ReportError(Exception ex)
	{
		if (logger != null)
			logger(ex);
	}

	#region Public interface

	public void SetEntityAtCursorLocation(string EntityName)
	{
		// ToArray copies the values so that changes to codemaps during the calls don't break the
		// enumeration.
		foreach (var kv in codemaps.Values.ToArray())
			kv.SetCursorLocation(EntityName);
	}

	#endregion
}

class CodeMapNode : ICodeMapNode
{
	public readonly GraphNode Node;

	public CodeMapNode(GraphNode node)
	{
		this.Node = node;
	}

	public Guid LanguageID
	{
		get
		{
			// A missing language property gives Guid.Empty, and an unparsable one also ends as
			// Empty because TryParse leaves res at its default.
			var LanguageIDString = Node[DgmlProperties.Language] as string;
			if (LanguageIDString == null)
				return Guid.Empty;
			Guid res;
			Guid.TryParse(LanguageIDString, out res);
			return res;
		}
		set
		{
			// Written in braced form; Guid.TryParse in the getter accepts this format.
			Node[DgmlProperties.Language] = '{' + value.ToString() + '}';
		}
	}

	public string Name
	{
		get
		{
			return Node[DgmlProperties.Label] as string;
		}
		set
		{
			Node[DgmlProperties.Label] = value;
		}
	}

	public string Description
	{
		get
		{
			return Node[DgmlProperties.Description] as string;
		}
		set
		{
			Node[DgmlProperties.Description] = value;
		}
	}

	public CodeMapNodeType Type
	{
		get
		{
			return CodeMapProvider.GetNodeType(Node);
		}
		set
		{
			// Replaces all existing categories with exactly one; Unknown and other values throw
			// before any category is removed.
			GraphCategory category;
			switch (value)
			{
				case CodeMapNodeType.Method: category = NodeCategories.Method; break;
				case CodeMapNodeType.Data: category = NodeCategories.Field; break;
				case CodeMapNodeType.Type: category = NodeCategories.Class; break;
				default: throw new ArgumentException("Invalid node category");
			}
			foreach (var c in Node.Categories.ToArray())
				Node.RemoveCategory(c);
			Node.AddCategory(category);
		}
	}

	public string UniqueID
	{
		get
		{
			// Node ids hold escaped, parenthesized labels, so the id string is unescaped back to
			// the raw name.
			return CodeMapProvider.UnescapeLabel(Node.Id.ToString());
		}
	}

	public string IDForLocationSearches
	{
		get
		{
			return Node[DgmlProperties.QueryPath] as string;
		}
		set
		{
			Node[DgmlProperties.QueryPath] = value;
		}
	}
}
