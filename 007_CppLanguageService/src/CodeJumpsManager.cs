/*
 * Keeps editor labels that summarize a symbol's code relations up to date, and runs the popup
 * searches that list those relations. Registered labels sit in a locked set. StartUpdate first
 * refreshes each label's text, then gathers the requests that still need answers into one
 * CodeJumpBatch and runs it on a new thread. When that run ends, completion is posted back to the
 * dispatcher captured at construction: the batch is cleared, completed, and StartUpdate runs again
 * to catch anything that changed meanwhile. The version, filter, current plane and popup flag are
 * shared by the labels, the popup starters and the searches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CppLanguageService;
using GalleRio.CppEngine;
using VisualGDB.Backend.JalsaVio;
using VisualGDB.Backend.JalsaVio.CodeJumps;
using GalleRio.IntelliSense;
using VelmeNex.WPF.Basics;
using VisualGDB;

public class CodeJumpsManager
{
	/// <summary>
	/// Planes named by their enum value. ResolvePlane may map a requested plane to another one for
	/// a given symbol context.
	/// </summary>
	const CodeJumpPlane ReferencesPlane = (CodeJumpPlane)0;
	const CodeJumpPlane BaseTypesPlane = (CodeJumpPlane)1;
	const CodeJumpPlane BaseMembersPlane = (CodeJumpPlane)2;
	const CodeJumpPlane ContainerPlane = (CodeJumpPlane)3;
	const CodeJumpPlane OverridesPlane = (CodeJumpPlane)4;
	const CodeJumpPlane CallsPlane = (CodeJumpPlane)5;
	const CodeJumpPlane SummaryPlane = (CodeJumpPlane)6;

	/// <summary>
	/// Icons given to relation entries; CreateEntity picks one by plane and by whether the entry is
	/// the root.
	/// </summary>
	const FoundRelations.IconType IconNone = (FoundRelations.IconType)0;
	const FoundRelations.IconType IconParent = (FoundRelations.IconType)1;
	const FoundRelations.IconType IconChild = (FoundRelations.IconType)2;
	const FoundRelations.IconType IconSelf = (FoundRelations.IconType)3;

	const HighlightBrushType DefaultBrush = HighlightBrushType.None;

	/// <summary>
	/// Set once a popup that has an owner starts a real search. Cleared when the Summary plane is
	/// chosen. While it is false, the next owned popup opens on SummaryPlane.
	/// </summary>
	private bool popupSearchActive;
	/// <summary>
	/// Builds the popup UI. When it is unset, CreatePopup returns null.
	/// </summary>
	public Func<ICodeJumpsSearchStarter, object, ICodeJumpsPopup> PopupFactory;
	private CodeJumpPlane currentPlane;
	/// <summary>
	/// Raised by IncrementVersion. A label whose stored Version differs from it shows "(outdated)"
	/// or "(updating...)".
	/// </summary>
	private int version;
	/// <summary>
	/// Only labels whose scope text passes GraphModel.s2 against this value are updated or
	/// searched.
	/// </summary>
	private string filter;
	private readonly CppLanguageEngine engine;
	private readonly IAdvancedControlHost controlHost;
	/// <summary>
	/// The batch now running on a worker thread, or null. While it is set, StartUpdate starts no
	/// new label-only batch.
	/// </summary>
	private CodeJumpBatch activeBatch;

	private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
	private readonly int ownerThreadId = Thread.CurrentThread.ManagedThreadId;
	/// <summary>
	/// Guarded by locking the set itself, because Detached handlers remove entries while update
	/// passes read a snapshot.
	/// </summary>
	private HashSet<CodeJumpLabel> labels = new HashSet<CodeJumpLabel>();

	public CodeJumpsManager(CppLanguageEngine engine, IAdvancedControlHost controlHost)
	{
		this.engine = engine;
		this.controlHost = controlHost;
	}

	/// <summary>
	/// Returns null for a null handle, otherwise the handle's ToString text.
	/// </summary>
	internal object FormatHandle(k71.ObjectHandle handle)
	{
		if (handle == null)
			return null;
		return handle.ToString();
	}

	/// <summary>
	/// The starter is told whether an owner was passed. That flag decides whether the popup may
	/// open on the Summary plane and whether it marks popupSearchActive.
	/// </summary>
	internal object CreatePopup(JalsaVioBackend sourceQueryObject, SearchTarget target, object expectedPopupOwner = null)
	{
		ICodeJumpsPopup newPopup = PopupFactory?.Invoke(new SearchStarter(this, sourceQueryObject, target, expectedPopupOwner != null), expectedPopupOwner);
		if (expectedPopupOwner != null && newPopup != null)
		{
			// No reference is stored. The popup's event subscriptions keep the positioner alive
			// for as long as the popup holds them.
			new PopupPositioner(newPopup);
		}
		return newPopup;
	}

	void CheckAccess()
	{
	}

	/// <summary>
	/// The label starts at the current version, with no result. The StartUpdate call at the end
	/// shows its initial text and queues a search for it.
	/// </summary>
	internal void RegisterLabel(JalsaVioBackend source, SearchTarget target, ILabelHost host)
	{
		CodeJumpLabel label = new CodeJumpLabel { Source = source, Scope = target, Host = host, Version = version };
		// Detaching the host drops the label, so later update passes neither set its text nor
		// search for it.
		host.Detached += (sender, e) =>
		{
			lock (labels)
				labels.Remove(label);
		};

		lock (labels)
			labels.Add(label);

		StartUpdate(null);
	}

	/// <summary>
	/// Copies the filtered labels under the lock, so the update loops can run over the copy while
	/// hosts detach.
	/// </summary>
	private CodeJumpLabel[] LabelsToUpdate
	{
		get
		{
			lock (labels)
				return labels.Where(l => GraphModel.s2(l.Scope.Text, filter)).ToArray();
		}
	}

	/// <summary>
	/// Marks every stored result as stale. StartUpdate then re-labels and re-queues labels whose
	/// Version no longer matches.
	/// </summary>
	public void IncrementVersion()
	{
		version++;
		StartUpdate(null);
	}

	/// <summary>
	/// Setting the same filter again does nothing. A new filter refreshes the labels it now admits.
	/// </summary>
	public void SetFilter(string value)
	{
		if (filter == value)
			return;

		filter = value;
		StartUpdate(null);
	}

	private CodeJumpBatch ActiveBatch
	{
		get
		{
			return activeBatch;
		}
		set
		{
			CheckAccess();
			activeBatch = value;
		}
	}

	/// <summary>
	/// Reads and writes the engine's CodeJump scope setting. The setter saves the settings at once.
	/// </summary>
	public bool UsesEntireSolutionScope
	{
		get
		{
			return engine.Settings.Indexing.Search.CodeJumpScope == CppLanguageServiceSettings.ProjectSearchMode.EntireSolution;
		}
		set
		{
			// False stores the enum's zero value, not another named mode.
			engine.Settings.Indexing.Search.CodeJumpScope = value ? CppLanguageServiceSettings.ProjectSearchMode.EntireSolution : 0;
			engine.Settings.Save();
		}
	}

	/// <summary>
	/// The search is passed to StartUpdate. That makes StartUpdate build a new batch even while
	/// another batch is active.
	/// </summary>
	internal ICodeJumpsSearchOperation CreateSearchOperation(JalsaVioBackend source, SearchTarget target)
	{
		CodeJumpSearch newSearch = new CodeJumpSearch(source, target, this);
		StartUpdate(newSearch);
		return newSearch;
	}

	/// <summary>
	/// Runs on the worker thread started by StartUpdate. A lookup failure is logged and handed to
	/// the batch, so the batch still reaches Complete.
	/// </summary>
	private void RunSearch(CodeJumpBatch batch)
	{
		using (EngineLogger.ILogScope scope = engine.logger.BeginScope(EngineLogger.Component.CodeJumps, null, false))
		{
			try
			{
				batch.RunLookup(this, scope);
			}
			catch (Exception ex)
			{
				scope.LogException(ex, "when querying CodeJumps data");
				batch.ReportError(ex);
			}
			finally
			{
				// Completion is posted to the captured dispatcher, so Complete and the label
				// updates run on the thread that created the manager.
				dispatcher.BeginInvoke(new Action(() =>
				{
					try
					{
						activeBatch = null;
						batch.Complete();
						// Restarts the cycle. Labels that were skipped while this batch was
						// active, for example after a filter or version change, are queued now.
						StartUpdate(null);
					}
					catch (Exception ex)
					{
						scope.LogException(ex, "when applying CodeJumps data");
					}
				}));
			}
		}
	}

	/// <summary>
	/// With no search argument, this only refreshes labels and starts a batch when none is active.
	/// A search argument always produces a new batch that replaces the active one.
	/// </summary>
	private void StartUpdate(CodeJumpSearch search = null)
	{
		CheckAccess();
		CodeJumpLabel[] labelsToUpdate = LabelsToUpdate;
		engine.logger.WriteEntry(EngineLogger.EntryType.Info, EngineLogger.Component.CodeJumps, string.Format("Updating CodeJumps labels for {0} objects...", labelsToUpdate.Length), null, null);

		// Texts are refreshed before any batch exists. They show "Loading" when an explicit search
		// is given or the running batch reports HasSink.
		foreach (CodeJumpLabel label in labelsToUpdate)
		{
			bool searching = search != null || (activeBatch?.HasSink ?? false);
			label.UpdateLabel(currentPlane, version, searching);
		}

		// The label-only request is dropped here, not queued. The restart after the active batch
		// completes picks it up.
		if (activeBatch != null && search == null)
		{
			engine.logger.WriteEntry(EngineLogger.EntryType.Info, EngineLogger.Component.CodeJumps, "Another CodeJumps search is already in progress.", null, null);
			return;
		}

		// Each label decides in QueueSearch whether it still needs data and registers its requests
		// and completion callback on this batch.
		CodeJumpBatch batch = new CodeJumpBatch(search);
		foreach (CodeJumpLabel label in labelsToUpdate)
			label.QueueSearch(batch, currentPlane, version);

		// When no label registered anything, no thread is started.
		if (batch.IsEmpty)
		{
			engine.logger.WriteEntry(EngineLogger.EntryType.Info, EngineLogger.Component.CodeJumps, "No CodeJumps labels need updating. Cancelling aggregate search.", null, null);
			return;
		}

		engine.logger.WriteEntry(EngineLogger.EntryType.Info, EngineLogger.Component.CodeJumps, "Starting a new CodeJumps search...", null, null);
		// The older batch is asked to cancel before it is replaced. Its own completion still runs
		// later through RunSearch.
		activeBatch?.Cancel2();
		activeBatch = batch;
		new Thread(() => RunSearch(batch)).Start();
	}

	/// <summary>
	/// One result row in a relations view. Clicking it navigates to the symbol's definition.
	/// </summary>
	public class CodeJumpEntry : FoundRelations.Entity, IClickableEntity
	{
		public readonly GraphModel.NodeIdentity Symbol;
		private JalsaVioBackend source;

		internal CodeJumpEntry(JalsaVioBackend source, GraphModel.NodeIdentity symbol, FoundRelations.IconType iconType)
		{
			this.Symbol = symbol;
			this.Icon = iconType;
			this.source = source;
			// Child entries are named with a different last argument to IdentifierName.i than
			// other entries.
			Name = CallGraph.IdentifierName.i(symbol.g(), null, iconType == IconChild ? 1 : 0);
			FullName = symbol.g();
		}

		/// <summary>
		/// Builds a definition lookup for this symbol, limited to the find-definition scope in
		/// settings. The navigation kind depends on Symbol.f.
		/// </summary>
		public void HandleClick()
		{
			GlobalSymbolSearch.SymbolGroup request = new GlobalSymbolSearch.SymbolGroup(new GlobalSymbolSearch.SymbolDefinition { Symbol = Symbol, Kind = CodeMapLinkKind.Definition }, null);
			GlobalSymbolSearch search = new GlobalSymbolSearch(source, source.HostInstance.Settings.Indexing.Search.FindDefinitionScope, new GlobalSymbolSearch.SymbolGroup[] { request });
			// The search is queued on the UI thread through the host's pending queue.
			source.HostInstance.PostToUi(() =>
			{
				NodeUpdate node = new NodeUpdate
				{
					k = Symbol.c,
					i = Symbol.f ? NavigationKind.MemberDefinition : NavigationKind.Definition,
					a = Name
				};
				source.HostInstance.pendingQueue.StartSearch(source, search, node, request, false, true);
			});
		}
	}

	/// <summary>
	/// Keeps a reopened popup's bottom edge where it was when a search started, so growing content
	/// extends the popup upward.
	/// </summary>
	private class PopupPositioner
	{
		ICodeJumpsPopup popup;
		Popup innerPopup;
		FrameworkElement placementTargetBaseCache;
		Point screenPosition;

		public PopupPositioner(ICodeJumpsPopup popup)
		{
			this.popup = popup;
			this.popup.VisualParentChanged += Popup_VisualParentChanged;
			this.popup.SearchStarting += Popup_SearchStarting;
			this.popup.RequestClosePopup += Popup_RequestClosePopup;
		}

		private void Popup_RequestClosePopup()
		{
			if (innerPopup != null)
				innerPopup.IsOpen = false;
		}

		/// <summary>
		/// Records the screen point at the bottom-left of the popup root and switches the popup to
		/// custom placement. Failures, such as an element not attached to a presentation source,
		/// are only logged.
		/// </summary>
		private void Popup_SearchStarting()
		{
			try
			{
				if (innerPopup != null && placementTargetBaseCache != null)
				{
					screenPosition = placementTargetBaseCache.PointToScreen(new Point(0, placementTargetBaseCache.ActualHeight));
					innerPopup.Placement = PlacementMode.Custom;
					innerPopup.CustomPopupPlacementCallback = InnerPopupCustomPopupPlacementCallback;
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.Logger2.m(ex, "failed to remember popup position when starting search");
			}
		}

		/// <summary>
		/// Places the top-left corner one popup height above the recorded point. For example, with
		/// a recorded point of (100, 250) and a new height of 120, the target is (100, 130), mapped
		/// into placement-target coordinates and shifted by the placement rectangle's offset.
		/// </summary>
		private CustomPopupPlacement[] InnerPopupCustomPopupPlacementCallback(Size popupSize, Size targetSize, Point offset)
		{
			Point desiredPos = Point.Add(screenPosition, new Vector(0, -popupSize.Height));
			var popupSize2 = innerPopup?.PlacementTarget?.PointFromScreen(desiredPos);
			var desiredPos2 = popupSize2 ?? desiredPos;
			desiredPos2.Offset(-innerPopup.PlacementRectangle.Left, -innerPopup.PlacementRectangle.Top);

			return new[] { new CustomPopupPlacement(desiredPos2, PopupPrimaryAxis.Vertical) };
		}

		/// <summary>
		/// Walks up the visual tree looking for an element whose type is named PopupRoot. Its
		/// logical parent Popup is the one that gets repositioned.
		/// </summary>
		private void Popup_VisualParentChanged(DependencyObject visualParent)
		{
			for (DependencyObject it = visualParent; it != null; it = VisualTreeHelper.GetParent(it))
				if (it is FrameworkElement fe)
				{
					if (it.GetType().Name == "PopupRoot")
					{
						if (LogicalTreeHelper.GetParent(it) is Popup p)
						{
							innerPopup = p;
							placementTargetBaseCache = fe;
						}
					}
				}
		}
	}

	/// <summary>
	/// Passed to the popup factory. It fixes the popup's first plane and its plane choices, and
	/// turns plane choices into searches.
	/// </summary>
	private class SearchStarter : ICodeJumpsSearchStarter
	{
		private CodeJumpsManager manager;
		private JalsaVioBackend source;
		private readonly bool hasPopupOwner;
		private SearchTarget target;
		private readonly CodeJumpPlane initialPlane;
		private readonly CodeJumpPlane[] availablePlanes;

		public SearchStarter(CodeJumpsManager manager, JalsaVioBackend source, SearchTarget target, bool hasPopupOwner)
		{
			this.manager = manager;
			this.source = source;
			this.hasPopupOwner = hasPopupOwner;
			this.target = target;
			// An owned popup opens on Summary unless an owned popup search is already active.
			// Otherwise it opens on the plane last used.
			if (hasPopupOwner && !manager.popupSearchActive)
				initialPlane = SummaryPlane;
			else
				initialPlane = manager.currentPlane;

			// Only planes that ResolvePlane leaves unchanged for this symbol context are offered.
			availablePlanes = Enum.GetValues(typeof(CodeJumpPlane)).OfType<CodeJumpPlane>().Where(p => CodeJumpHelpers.ResolvePlane(target.Context, p) == p).ToArray();
		}

		public CodeJumpPlane InitialPlane
		{
			get { return initialPlane; }
		}

		public CodeJumpPlane[] AvailablePlanes
		{
			get { return availablePlanes; }
		}

		/// <summary>
		/// Choosing Summary starts nothing and returns null. It also resets popupSearchActive, so
		/// the next owned popup opens on Summary again.
		/// </summary>
		public ICodeJumpsSearchOperation StartSearch(CodeJumpPlane? plane)
		{
			if (plane == SummaryPlane)
			{
				manager.popupSearchActive = false;
				return null;
			}

			// A null plane keeps the manager's current plane.
			if (plane.HasValue)
				manager.currentPlane = plane.Value;

			if (hasPopupOwner)
				manager.popupSearchActive = true;

			return manager.CreateSearchOperation(source, target);
		}

		public bool SearchEntireSolution
		{
			get { return manager.UsesEntireSolutionScope; }
			set { manager.UsesEntireSolutionScope = value; }
		}
	}

	/// <summary>
	/// Identifies the symbol and file a label or search is about. Text is the string the filter is
	/// checked against.
	/// </summary>
	public struct SearchTarget
	{
		public readonly FileIdentity File;
		public readonly string Text;
		public readonly SymbolKind Context;
		public readonly bool HasLocalId;
		public readonly string Caption;
		public readonly GraphModel.NodeIdentity Symbol;
		private readonly string name;

		public SearchTarget(CallGraph.IdentifierName identifier, FileIdentity file, uint flags, string text, SymbolKind context)
		{
			name = identifier.ToString();
			Caption = identifier.h(null);
			Symbol = identifier.b();
			File = file;
			// True only when neither of the two highest flag bits is set.
			HasLocalId = (flags & 0xC0000000u) == 0;
			Text = text;
			Context = context;
		}

		public SearchTarget(NodeUpdate node, FileIdentity file, string text)
		{
			name = node.b().ToString();
			Caption = CallGraph.IdentifierName.i(name, null, 0);
			Symbol = node.f();
			File = file;
			// Here the flag comes from the lowest bit of the node's navigation kind.
			HasLocalId = ((int)node.i & 1) == 1;
			Text = text;
			Context = node.c;
		}

		/// <summary>
		/// Needs non-null text, a non-zero context and a true result from File.b().
		/// </summary>
		public bool IsValid
		{
			get
			{
				return File.b() && Text != null && Context != 0;
			}
		}

		public override string ToString()
		{
			return name;
		}
	}

	/// <summary>
	/// Holds one host's label state. Stores the last result text together with the plane and
	/// version it was computed for.
	/// </summary>
	private class CodeJumpLabel
	{
		public ILabelHost Host;
		public JalsaVioBackend Source;
		public SearchTarget Scope;
		public int Version;
		private string displayedText;
		private bool outdated;
		private bool resultApplied;
		private string resultText;
		private CodeJumpPlane plane;

		/// <summary>
		/// Runs as a batch completion callback. Version is taken from the primary request's Depth,
		/// which holds the version that was current when the request was queued.
		/// </summary>
		public void ApplyResult(PlaneRequest primary, PlaneRequest secondary)
		{
			resultApplied = true;
			// No results plus a refresh flag leaves the label without text, so it shows "Loading"
			// or "Show" instead of a zero count.
			if ((primary.Results?.Length ?? 0) == 0 && primary.NeedsRefresh)
				resultText = null;
			else
				resultText = CodeJumpHelpers.DescribeResults(Scope.Context, primary.Plane2, primary.Results?.Length ?? 0, secondary?.Results?.Length ?? 0, false);

			outdated = primary.NeedsRefresh;
			plane = primary.Plane2;
			Version = primary.Depth;
		}

		/// <summary>
		/// A result for another plane is thrown away, because its count would describe the wrong
		/// relation.
		/// </summary>
		public void UpdateLabel(CodeJumpPlane plane, int version, bool searching)
		{
			plane = CodeJumpHelpers.ResolvePlane(Scope.Context, plane);
			if (plane != this.plane)
				resultText = null;

			string text;
			if (resultText == null)
			{
				if (searching)
					text = "Loading " + CodeJumpHelpers.GetPlaneName(plane, Scope.Context) + "...";
				else
					text = "Show " + CodeJumpHelpers.GetPlaneName(plane, Scope.Context);
			}
			else
			{
				text = resultText;
				// For example, a label that stored Version 3 after IncrementVersion moved the
				// version to 4 shows its old text plus " (updating...)" while searching, and "
				// (outdated)" otherwise.
				if (version != Version || outdated)
				{
					if (searching)
						text += " (updating...)";
					else
						text += " (outdated)";
				}
			}

			// The host is called only when the text actually changes.
			if (text != displayedText)
			{
				displayedText = text;
				Host.SetText(new LabelText { Text = text });
			}
		}

		/// <summary>
		/// When the batch reports HasSink, up-to-date results skip the request. Otherwise any label
		/// that has ever received a result is skipped.
		/// </summary>
		public void QueueSearch(CodeJumpBatch batch, CodeJumpPlane plane, int version)
		{
			if (batch.HasSink)
			{
				if (Version == version && resultText != null && !outdated)
					return;
			}
			else if (resultApplied)
				return;

			plane = CodeJumpHelpers.ResolvePlane(Scope.Context, plane);
			// Throws when HasLocalId is false. StartUpdate then exits before any worker thread
			// starts.
			if (!Scope.HasLocalId)
				throw new Exception("CodeJumps are not supported for objects with local IDs");

			PlaneRequest primary = new PlaneRequest(Source, Scope, CodeJumpHelpers.ToLinkKind(plane), version, plane);
			batch.Register(Source, primary);

			// Every plane except References and Calls also asks for the reverse link kind. Its
			// count becomes the second number in the label text.
			PlaneRequest secondary = null;
			if (plane != ReferencesPlane && plane != CallsPlane)
			{
				secondary = new PlaneRequest(Source, Scope, CodeJumpHelpers.ToLinkKind(plane) | CodeMapLinkKind.Reverse, version, plane);
				batch.Register(Source, secondary);
			}

			// The callback captures both requests, so the label reads their results only after the
			// batch completes.
			batch.OnComplete(() => ApplyResult(primary, secondary));
		}
	}

	/// <summary>
	/// A popup search operation. Exposes progress, a message, and either found references or
	/// relations through property-change notifications.
	/// </summary>
	public class CodeJumpSearch : NotifyPropertyChangedImpl, ICodeJumpsSearchOperation, INotifyPropertyChanged
	{
		internal readonly JalsaVioBackend Source;
		private readonly SearchTarget target;
		private readonly CodeJumpsManager manager;
		private PlaneRequest primaryRequest;
		private PlaneRequest secondaryRequest;
		private HighlightColors[] highlightColors;
		private bool cancelled;
		private bool background;
		private ProgressRecord _Progress;
		private bool _SearchCompleted;
		private MessageRecord _Message;
		private FoundReferences foundReferences;
		private readonly Typeface typeface;
		private readonly double fontSize;
		private readonly CodeJumpPlane plane;
		private FoundRelations relations;

		internal CodeJumpSearch(JalsaVioBackend source, SearchTarget target, CodeJumpsManager manager)
		{
			manager.CheckAccess();
			// The array grows to the largest enum value among the four brush types. Slots for
			// other values keep default colors.
			highlightColors = new HighlightColors[0];
			foreach (HighlightBrushType type in new HighlightBrushType[] { HighlightBrushType.Normal, HighlightBrushType.Write, HighlightBrushType.Macro, HighlightBrushType.MacroWrite })
			{
				int index = (int)type;
				if (index >= highlightColors.Length)
					Array.Resize(ref highlightColors, index + 1);

				System.Drawing.Color backgroundColor, foregroundColor;
				manager.controlHost.GetSymbolResultHighlightColors(type, out backgroundColor, out foregroundColor);
				highlightColors[index].Background = CodeJumpHelpers.ToMediaColor(backgroundColor);
				highlightColors[index].Foreground = CodeJumpHelpers.ToMediaColor(foregroundColor);
			}

			// Without an engine instance, the font comes from a default MemoryVisualSettings.
			MemoryVisualSettings memoryVisualSettings = source.HostInstance.EngineInstance?.GetMemoryVisualSettings() ?? default(MemoryVisualSettings);
			typeface = memoryVisualSettings.Font;
			fontSize = memoryVisualSettings.FontSize;
			Source = source;
			this.target = target;
			this.manager = manager;
			// The stored plane is resolved for the target's context. The progress text uses the
			// unresolved current plane.
			plane = CodeJumpHelpers.ResolvePlane(target.Context, manager.currentPlane);
			Progress = new ProgressRecord("Loading...", "Loading " + CodeJumpHelpers.GetPlaneName(manager.currentPlane, target.Context) + " for " + target.Caption + "...", -1);
		}

		public bool IsCancelled
		{
			get
			{
				return cancelled;
			}
			private set
			{
				cancelled = value;
			}
		}

		public bool IsBackground
		{
			get
			{
				return background;
			}
			private set
			{
				background = value;
			}
		}

		/// <summary>
		/// Setting a progress record also raises Message and References, because those getters hide
		/// their values while progress or a message is present.
		/// </summary>
		public ProgressRecord Progress
		{
			get
			{
				if (_Message != null)
					return null;

				return _Progress;
			}
			set
			{
				_Progress = value;
				OnPropertyChanged("Progress");
				OnPropertyChanged("Message");
				OnPropertyChanged("References");
			}
		}

		public bool SearchCompleted
		{
			get
			{
				return _SearchCompleted;
			}
			set
			{
				_SearchCompleted = value;
				OnPropertyChanged("SearchCompleted");
			}
		}

		public MessageRecord Message
		{
			get
			{
				return _Message;
			}
			set
			{
				_Message = value;
				OnPropertyChanged("Progress");
				OnPropertyChanged("Message");
				OnPropertyChanged("References");
			}
		}

		/// <summary>
		/// Hidden while progress or a message is set, so the view shows only one state at a time.
		/// </summary>
		public FoundReferences References
		{
			get
			{
				if (_Message != null || _Progress != null)
					return null;
				return foundReferences;
			}
			set
			{
				foundReferences = value;
				OnPropertyChanged("References");
			}
		}

		public Typeface SourceCodeFont
		{
			get { return typeface; }
		}

		public double SourceCodeFontSize
		{
			get { return fontSize; }
		}

		public CodeJumpPlane Plane
		{
			get { return plane; }
		}

		public FoundRelations Relations
		{
			get
			{
				if (_Message != null || _Progress != null)
					return null;
				return relations;
			}
			set
			{
				relations = value;
				OnPropertyChanged("Relations");
			}
		}

		public void Cancel()
		{
			IsCancelled = true;
		}

		public void SetError(Exception error)
		{
			Message = new MessageRecord(error);
		}

		internal void ReportCacheProgress(GlobalSymbolSearch.SearchProgress progress)
		{
			Progress = new ProgressRecord("Updating cache...", progress.Text, progress.Progress);
		}

		/// <summary>
		/// Makes this search's plane the manager's current plane, so labels follow the plane picked
		/// in the popup. It uses the same request pairing as CodeJumpLabel.QueueSearch.
		/// </summary>
		internal void ApplyPlaneSearch(CodeJumpBatch batch)
		{
			CodeJumpPlane searchPlane = manager.currentPlane = Plane;
			if (!target.HasLocalId)
				throw new Exception("CodeJumps are not supported for objects with local IDs");

			CodeMapLinkKind kind = CodeJumpHelpers.ToLinkKind(searchPlane);
			primaryRequest = new PlaneRequest(Source, target, kind, manager.version, manager.currentPlane);
			batch.Register(Source, primaryRequest);

			if (searchPlane == ReferencesPlane || searchPlane == CallsPlane)
				return;

			secondaryRequest = new PlaneRequest(Source, target, kind | CodeMapLinkKind.Reverse, manager.version, manager.currentPlane);
			batch.Register(Source, secondaryRequest);
		}

		/// <summary>
		/// Brush types without a color slot fall back to slot 0.
		/// </summary>
		protected ColoredTextBlock2 CreateHighlightedText(string text, HighlightBrushType type = DefaultBrush, bool highlight = false)
		{
			int index = (int)type;
			if (index >= highlightColors.Length)
				index = 0;

			return new ColoredTextBlock2(text, highlightColors[index].Background, highlightColors[index].Foreground, highlight);
		}

		/// <summary>
		/// The header shows a one-based line and column. It is built before an out-of-range span is
		/// reset to zero.
		/// </summary>
		private ColoredTextBlock2[] CreateQuote(string fileName, HighlightFlags flags, JalsaVioBackend.SourceRange range)
		{
			ColoredTextBlock2 line = CreateHighlightedText(string.Format("{0} ({1}, {2})", fileName, range.Line + 1, range.Start + 1));

			if (range.Start < 0 || range.Start >= range.Source.Length || range.Start + range.Length > range.Source.Length)
			{
				range.Start = 0;
				range.Length = 0;
			}

			try
			{
				string trimmed = range.Source.Trim();
				// Moves the start into the trimmed text. For example, "    foo(x);" with Start 4
				// and Length 3 has 4 leading spaces, so start is 0 and the pieces are "", "foo"
				// and "(x);".
				int start = range.Start - (range.Source.Length - range.Source.TrimStart().Length);
				return new ColoredTextBlock2[]
				{
					line,
					CreateHighlightedText(": "),
					CreateHighlightedText(trimmed.Substring(0, start), DefaultBrush, true),
					CreateHighlightedText(trimmed.Substring(start, range.Length), SymbolSearchPresenter.ToHighlightBrush(flags), true),
					CreateHighlightedText(trimmed.Substring(start + range.Length), DefaultBrush, true)
				};
			}
			catch
			{
				// Substring failures land here, such as a span that reaches into trimmed trailing
				// space. The whole untrimmed line is then shown with no symbol highlight.
				return new ColoredTextBlock2[] { line, CreateHighlightedText(": "), CreateHighlightedText(range.Source, DefaultBrush, true) };
			}
		}

		/// <summary>
		/// Without a primary request, the plane counts as References, so the icon is IconNone.
		/// </summary>
		private FoundRelations.Entity CreateEntity(GraphModel.NodeIdentity symbol, bool isRoot)
		{
			CodeJumpPlane resultPlane = primaryRequest?.Plane2 ?? ReferencesPlane;

			FoundRelations.IconType icon;

			switch (resultPlane)
			{
				case OverridesPlane:
				case CallsPlane:
					// For a callable target, a result row (isRoot false) gets IconParent and the
					// root gets IconChild. For a non-callable target, the two are swapped.
					if (CallHierarchyTree.IsCallableKind(target.Context) != isRoot)
						icon = IconParent;
					else
						icon = IconChild;
					break;
				case BaseTypesPlane:
				case BaseMembersPlane:
					icon = IconChild;
					break;
				case ContainerPlane:
					icon = IconSelf;
					break;
				default:
					icon = IconNone;
					break;
			}

			return new CodeJumpEntry(Source, symbol, icon);
		}

		/// <summary>
		/// Clearing Progress first lets the References and Relations getters return what is set
		/// below. SearchCompleted is raised after whichever branch ran, including when none set any
		/// output.
		/// </summary>
		public void CompleteSearch()
		{
			using (EngineLogger.ILogScope scope = manager.engine.logger.BeginScope(EngineLogger.Component.CodeJumps, null, false))
			{
				Progress = null;

				GlobalSymbolSearch.SymbolMatch[] primary = primaryRequest?.Results ?? new GlobalSymbolSearch.SymbolMatch[0];
				GlobalSymbolSearch.SymbolMatch[] secondary = secondaryRequest?.Results ?? new GlobalSymbolSearch.SymbolMatch[0];

				if (primary.Length == 0 && secondary.Length == 0)
				{
					Message = new MessageRecord("Could not find any " + CodeJumpHelpers.GetPlaneName(primaryRequest?.Plane2 ?? ReferencesPlane, target.Context) + " for " + target.Caption + ".");
				}
				else if (primaryRequest != null && primaryRequest.Plane2 == ReferencesPlane)
				{
					FoundReferences references = new FoundReferences();
					// References are grouped case-insensitively by the string later used as the
					// file path, so each file is quoted once.
					foreach (var group in primary.GroupBy(r => r.Symbol.b.ToLower()))
					{
						try
						{
							GlobalSymbolSearch.SymbolMatch[] sorted = group.OrderBy(r => r.Symbol.d).ToArray();
							JalsaVioBackend.SourceRange[] ranges = group.First().Source.GetLineRanges(group.First().Symbol.b, sorted.Select(r => r.Symbol.d).ToArray());
							string path = group.First().Symbol.b;
							string fileName = PathUtilities.l(path);
							FoundReferences.FileRecord record = references.AddFileRecord(path);

							for (int i = 0; i < ranges.Length; i++)
							{
								JalsaVioBackend.SourceRange range = ranges[i];
								// The ranges array is indexed alongside sorted, which is ordered
								// by the same values passed to GetLineRanges.
								record.AddQuote(range.Source, range.Line, CreateQuote(fileName, sorted[i].Symbol.a, range));
							}
						}
						catch (Exception ex)
						{
							scope.LogException(ex, "while trying to quote references from " + group.Key);
						}
					}

					// The count covers all primary matches, including those in groups whose
					// quoting failed and was only logged.
					references.Summary = string.Format("Found {0} reference(s) to {1}", primary.Length, target.Caption);
					references.ApplyFilter();
					References = references;
				}
				else if (primaryRequest != null && primaryRequest.Plane2 == CallsPlane && primaryRequest.Results != null)
				{
					FoundRelations.Entity[] entities = primaryRequest.Results.Select(r => CreateEntity(r.Symbol.g(), false)).ToArray();
					FoundRelations.Entity[] firstGroup = new FoundRelations.Entity[0];
					FoundRelations.Entity[] secondGroup = new FoundRelations.Entity[0];

					// All call results go into one group: the first for callable targets, the
					// second otherwise.
					if (CallHierarchyTree.IsCallableKind(target.Context))
						firstGroup = entities;
					else
						secondGroup = entities;

					Relations = new FoundRelations(firstGroup, secondGroup, CreateEntity(target.Symbol, true), CodeJumpHelpers.DescribeResults(target.Context, primaryRequest.Plane2, firstGroup.Length, secondGroup.Length, true), CodeJumpHelpers.IsCallsPlane(primaryRequest.Plane2));
				}
				else if (primaryRequest?.Results != null)
				{
					// Other planes produce relations only when both directions returned results.
					if (secondaryRequest?.Results != null)
					{
						GlobalSymbolSearch.SymbolMatch[] firstMatches;
						GlobalSymbolSearch.SymbolMatch[] secondMatches;

						// For Overrides, each group takes the declaration matches from one
						// direction and the non-declaration matches from the other.
						if (Plane == OverridesPlane)
						{
							firstMatches = primaryRequest.Results.Where(m => !m.Symbol.c(HighlightFlags.Declaration)).Concat(secondaryRequest.Results.Where(m => m.Symbol.c(HighlightFlags.Declaration))).ToArray();
							secondMatches = primaryRequest.Results.Where(m => m.Symbol.c(HighlightFlags.Declaration)).Concat(secondaryRequest.Results.Where(m => !m.Symbol.c(HighlightFlags.Declaration))).ToArray();
						}
						else
						{
							firstMatches = primaryRequest.Results.ToArray();
							secondMatches = secondaryRequest.Results.ToArray();
						}

						Relations = new FoundRelations(firstMatches.Select(r => CreateEntity(r.Symbol.g(), false)).ToArray(), secondMatches.Select(r => CreateEntity(r.Symbol.g(), false)).ToArray(), CreateEntity(target.Symbol, true), CodeJumpHelpers.DescribeResults(target.Context, primaryRequest.Plane2, firstMatches.Length, secondMatches.Length, true), CodeJumpHelpers.IsCallsPlane(primaryRequest.Plane2));
					}
				}
			}

			SearchCompleted = true;
		}

		public void ConvertToBackground()
		{
			IsBackground = true;
		}

		private struct HighlightColors
		{
			public Color Foreground;
			public Color Background;
		}
	}

	/// <summary>
	/// One link-kind query for the target symbol. Depth carries the manager version at queue time,
	/// and Plane2 the resolved plane the results belong to.
	/// </summary>
	private class PlaneRequest : GlobalSymbolSearch.SymbolGroup
	{
		public readonly int Depth;
		public readonly CodeJumpPlane Plane2;
		public readonly JalsaVioBackend Source;

		public PlaneRequest(JalsaVioBackend source, SearchTarget target, CodeMapLinkKind kind, int depth, CodeJumpPlane plane)
			: base(new GlobalSymbolSearch.SymbolDefinition { Symbol = target.Symbol, Kind = kind }, null)
		{
			Depth = depth;
			Plane2 = plane;
			Source = source;
		}
	}

	public struct LabelText
	{
		public string Text;
	}

	/// <summary>
	/// Implemented by the label's UI. SetText is called only when the text changes. Raising
	/// Detached removes the label from the manager.
	/// </summary>
	public interface ILabelHost
	{
		void SetText(LabelText text);
		event EventHandler Detached;
	}
}
