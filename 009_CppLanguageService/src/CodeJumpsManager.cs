/*
 * Keeps inline CodeJumps labels and on-demand CodeJumps popups up to date for symbols in C++ code.
 * Labels are registered with AddLabel and kept in a locked set. QueueBackgroundWork runs on the
 * dispatcher thread: it re-renders each label that matches the quick filter, has the labels
 * register PlaneResult requests on a new ActiveSearch, and runs that search on a new thread
 * through DelegateToDispatcher. When the lookup finishes, DelegateToDispatcher posts completion
 * back to the dispatcher, clears m_Worker and queues again so that labels skipped meanwhile get
 * their turn. Popups receive a SearchStarter whose StartSearch creates a SearchOperation and
 * passes it into the same queue as an explicit aggregate. m_GlobalCookie counts refreshes, and a
 * label whose revision differs from it is shown as stale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GalleRio.IntelliSense;
using System.Windows;
using System.Windows.Threading;
using MeldeTia.Tools;
using CppLanguageService;
using VelmeNex.WPF.Basics;
using VisualGDB;
using VisualGDB.Backend.JalsaVio;
using VisualGDB.Backend.JalsaVio.CodeJumps;
using Color = System.Windows.Media.Color;

public class CodeJumpsManager
{
	/// <summary>
	/// Set by StartSearch when a popup opened with a hint parent starts a non-QuickInfo search, and
	/// cleared when QuickInfoPlane is chosen; while it is set, such popups open on
	/// m_ConfiguredPlane instead of QuickInfoPlane.
	/// </summary>
	bool m_SearchPlaneRequested;
	/// <summary>
	/// May be null, in which case ShowPopup returns null and no positioner is attached.
	/// </summary>
	public Func<ICodeJumpsSearchStarter, object, ICodeJumpsPopup> popupFactory;
	internal readonly ICodeJumpPlaneEx[] planes;
	/// <summary>
	/// The plane last chosen in a popup; labels and new operations resolve against it. It starts as
	/// defaultPlane.
	/// </summary>
	ICodeJumpPlaneEx m_ConfiguredPlane;
	internal readonly FallbackPlane defaultPlane;
	/// <summary>
	/// Incremented by Refresh and stamped on labels and PlaneResults; a label whose revision
	/// differs from it is rendered with an "(updating...)" or "(outdated)" suffix.
	/// </summary>
	int m_GlobalCookie;
	/// <summary>
	/// Compared with each label's request.Text in ObjectIsCurrent; only labels that match are
	/// rendered or refreshed.
	/// </summary>
	string m_QuickFilter;
	readonly CppLanguageServiceObject m_LanguageService;
	readonly GalleRio.IntelliSense.IAdvancedControlHost m_AdvHost;
	/// <summary>
	/// The ActiveSearch running on a background thread, or null; QueueBackgroundWork starts a new
	/// one while this is set only for an explicit SearchOperation.
	/// </summary>
	ActiveSearch m_Worker;

	public static Color ToMediaColor(System.Drawing.Color c)
	{
		return Color.FromArgb(c.A, c.R, c.G, c.B);
	}

	internal object FormatValue(TooltipFormatter.Tooltip value)
	{
		if (value == null)
			return null;
		return value.ToString();
	}

	internal object ShowPopup(ProjectJalsaVioBackend context, SearchRequest target, object hintParent = null)
	{
		// A non-null hintParent also sets activateMarkdown, which lets the popup open on
		// QuickInfoPlane.
		var popup = popupFactory?.Invoke(new SearchStarter(this, context, target, hintParent != null), hintParent);
		if (hintParent != null && popup != null)
			new PopupPositioner(popup);
		return popup;
	}

	/// <summary>
	/// Both values are captured at construction; completion callbacks from DelegateToDispatcher are
	/// posted to this dispatcher.
	/// </summary>
	private readonly Dispatcher m_Dispatcher = Dispatcher.CurrentDispatcher;
	private readonly int m_DispatcherThreadId = Thread.CurrentThread.ManagedThreadId;
	/// <summary>
	/// Registered labels; every read and write happens under a lock on the set itself.
	/// </summary>
	HashSet<JumpLabel> m_ActiveSearches = new HashSet<JumpLabel>();

	public CodeJumpsManager(CppLanguageServiceObject languageService, GalleRio.IntelliSense.IAdvancedControlHost advHost)
	{
		m_LanguageService = languageService;
		m_AdvHost = advHost;
		defaultPlane = new FallbackPlane();
		m_ConfiguredPlane = defaultPlane;
		ICodeJumpPlaneEx[] items = JumpNode.All.Select(n => new CodeJumpItem(n)).ToArray();
		// The order matters to ResolvePlane, which takes the first match: QuickInfoPlane first, then the
		// fallback, then one plane per JumpNode.All entry.
		planes = new ICodeJumpPlaneEx[] { new QuickInfoPlane(), defaultPlane }.Concat(items).ToArray();
	}

	internal ICodeJumpPlaneEx ResolvePlane(SymbolKind scope, ICodeJumpPlaneEx preferred)
	{
		// The preferred plane is kept when it handles the scope; otherwise the first plane that
		// handles the scope and overlaps the preferred one is used, and defaultPlane is the last
		// resort.
		if (preferred?.CanJumpTo(scope) ?? false)
			return preferred;
		return planes.FirstOrDefault(p => p.CanJumpTo(scope) && p.OverlapsWith(preferred)) ?? defaultPlane;
	}

	void VerifyDispatcherThread()
	{
	}

	internal void AddLabel(ProjectJalsaVioBackend context, SearchRequest request, ILabelListener sink)
	{
		// A new label carries the current cookie, so it does not count as stale until the next
		// Refresh.
		var label = new JumpLabel(this) { context = context, request = request, sink = sink, revision = m_GlobalCookie };
		// Once the sink reports Changed, the label leaves the set and is no longer rendered or
		// scheduled.
		sink.Changed += (s, e) =>
		{
			lock (m_ActiveSearches)
				m_ActiveSearches.Remove(label);
		};

		lock (m_ActiveSearches)
			m_ActiveSearches.Add(label);

		// While Code Explorer is active, the label gets a click-to-refresh message and no work is
		// queued; it stays in the set, so a later QueueBackgroundWork picks it up.
		if (m_LanguageService.HasActiveSymbolBrowser)
		{
			label.sink.Show(new LabelMessage { Text = "CodeJumps suspended while using Code Explorer. Click to refresh." });
			return;
		}

		QueueBackgroundWork(null);
	}

	JumpLabel[] ActiveSearchesArray
	{
		get
		{
			lock (m_ActiveSearches)
				return m_ActiveSearches.Where(a => ObjectIsCurrent(a)).ToArray();
		}
	}

	public void Refresh()
	{
		// Bumping the cookie makes every label's revision stale, which changes how Render labels
		// it and stops ScheduleRefresh from skipping it when the search has a sink.
		m_GlobalCookie++;
		QueueBackgroundWork(null);
	}

	public void SetFilter(string quickInfoTarget)
	{
		// Setting the same string again does nothing; a different string re-renders under the new
		// filter.
		if (m_QuickFilter == quickInfoTarget)
			return;
		m_QuickFilter = quickInfoTarget;
		QueueBackgroundWork(null);
	}

	ActiveSearch Aggregate
	{
		get => m_Worker;
		set
		{
			VerifyDispatcherThread();
			m_Worker = value;
		}
	}

	public bool SearchEntireSolution2
	{
		// Any mode other than EntireSolution reads as false; the setter saves the settings
		// immediately.
		get => m_LanguageService.Settings.Indexing.Search.CodeJumpScope == CppLanguageServiceSettings.ProjectSearchMode.EntireSolution;
		set
		{
			if (value)
				m_LanguageService.Settings.Indexing.Search.CodeJumpScope = CppLanguageServiceSettings.ProjectSearchMode.EntireSolution;
			else
				m_LanguageService.Settings.Indexing.Search.CodeJumpScope = CppLanguageServiceSettings.ProjectSearchMode.CurrentProject;
			m_LanguageService.Settings.Save();
		}
	}

	internal ICodeJumpsSearchOperation CreateSearchOperation(ProjectJalsaVioBackend context, SearchRequest target)
	{
		var op = new SearchOperation(context, target, this);
		// The operation goes into the queue as the aggregate, which bypasses the Code Explorer
		// check and the wait for a running worker.
		QueueBackgroundWork(op);
		return op;
	}

	void DelegateToDispatcher(ActiveSearch req)
	{
		// Runs on the thread started by QueueBackgroundWork. A lookup failure is logged and handed
		// to req.ReportError, and the finally block posts completion to the dispatcher in every
		// case, so m_Worker is cleared and the queue is re-examined even after an error.
		using (var log = m_LanguageService.LogManager.CreateContext(EngineLogger.Component.CodeJumps, null, false))
			try
			{
				req.RunLookup(this, log);
			}
			catch (Exception ex)
			{
				log.LogException(ex, "when querying CodeJumps data");
				req.ReportError(ex);
			}
			finally
			{
				m_Dispatcher.BeginInvoke(new Action(() =>
				{
					try
					{
						m_Worker = null;
						req.Complete();
						// Queueing again after completion lets labels that were skipped while this
						// search ran get scheduled.
						QueueBackgroundWork(null);
					}
					catch (Exception ex)
					{
						log.LogException(ex, "when applying CodeJumps data");
					}
				}));
			}
	}

	void QueueBackgroundWork(SearchOperation aggregate = null)
	{
		VerifyDispatcherThread();
		// An explicit SearchOperation is still started while Code Explorer is active.
		if (aggregate == null && m_LanguageService.HasActiveSymbolBrowser)
			return;		//Don't schedule background work while the user is using Code Explorer.

		var snapshot = ActiveSearchesArray;
		m_LanguageService.LogManager.Write(EngineLogger.EntryType.Info, EngineLogger.Component.CodeJumps, $"Checking if CodeJumps labels for {snapshot.Length} objects need updating...", null, null);
		foreach (var s in snapshot)
			s.Render(m_ConfiguredPlane, m_GlobalCookie, aggregate != null || (m_Worker?.HasSink ?? false));

		// Background-only passes wait for the running worker; its completion callback queues
		// again.
		if (m_Worker != null && aggregate == null)
		{
			m_LanguageService.LogManager.Write(EngineLogger.EntryType.Info, EngineLogger.Component.CodeJumps, "Another CodeJumps search is already in progress.", null, null);
			return;
		}

		var req = new ActiveSearch(aggregate);
		// Each label decides in ScheduleRefresh whether to register PlaneResults with req; if req
		// then reports IsEmpty, no thread is started.
		foreach (var s in snapshot)
			s.ScheduleRefresh(req, m_ConfiguredPlane, m_GlobalCookie);

		if (req.IsEmpty)
		{
			m_LanguageService.LogManager.Write(EngineLogger.EntryType.Info, EngineLogger.Component.CodeJumps, "No CodeJumps labels need updating. Cancelling aggregate search.", null, null);
			return;
		}

		m_LanguageService.LogManager.Write(EngineLogger.EntryType.Info, EngineLogger.Component.CodeJumps, "Starting a new CodeJumps search...", null, null);

		// An explicit operation replaces a running worker, which is asked to cancel first; each
		// started search gets its own thread.
		m_Worker?.Cancel2();
		m_Worker = req;
		new Thread(new ThreadStart(() => DelegateToDispatcher(req))).Start();
	}

	bool ObjectIsCurrent(JumpLabel a)
	{
		return DirectoryMatcher.IsSameFile(a.request.Text, m_QuickFilter);
	}

	/// <summary>
	/// An entity shown in a FoundRelations list that jumps to its symbol's definition when clicked.
	/// </summary>
	internal class ClickableJumpEntity : FoundRelations.Entity, IClickableEntity
	{
		public readonly DirectoryMatcher.LocationKey Data;
		ProjectJalsaVioBackend _owner;
		private readonly DocumentHandle _document;

		internal ClickableJumpEntity(ProjectJalsaVioBackend owner, DirectoryMatcher.LocationKey data, FoundRelations.IconType icon, DocumentHandle document)
			: base(data.Id, NameFormatter.Format(data.Id, MemberFlags.None))
		{
			Data = data;
			Icon = icon;
			_owner = owner;
			_document = document;
		}

		public void HandleClick()
		{
			// The definition search targets Data, and OnDefinitionFound runs when the request
			// changes.
			var key = new GlobalSymbolSearch.SearchGroupKey { ProjectId = Data, Kind = CodeMapRelationKind.Definition };
			var request = new GlobalSymbolSearch.SearchRequest(key, null) { OnChanged = OnDefinitionFound };
			var search = new GlobalSymbolSearch(_owner, _owner.BackendObject.Settings.Indexing.Search.FindDefinitionScope, NavigationLabels.NavigationTitle, new[] { request });
			_owner.BackendObject.BeginInvoke(new ThreadStart(() =>
			{
				// Data.IsDefinition selects whether the lookup is started as a definition or a
				// declaration.
				var lookup = new SymbolLookup { m_EntityID = Data.Id, m_DefinitionKind = Data.IsDefinition ? SymbolSourceKind.Definition : SymbolSourceKind.Declaration };
				_owner.BackendObject.SymbolFindController.StartMultiProjectSearch(_owner, search, lookup, request, SymbolFindResultsManager.ActivationReason.GoToCodeJumpsEntity, false);
			}));
		}

		void OnDefinitionFound()
		{
			// Looks up the symbol at offset 0 of Data.FilePath, resolves it, and opens the file at
			// the first overload marked as a definition. A missing entity, a missing definition or
			// any exception is passed to ReportException.
			try
			{
				SymbolLookup lookup = _owner.GetSymbolAt(_document, Data.FilePath, 0, false);
				bool success = false;
				if (lookup.m_EntityID != null)
				{
					ProjectJalsaVioBackend.ResolvedSymbol resolved = _owner.ResolveSymbol(_document, lookup, ExpressionMode.Definition, false);
					// With no resolution or no definition overload, GetValueOrDefault yields an
					// Occurrence whose File is null, which the check below treats as failure.
					DirectoryMatcher.Occurrence match = (resolved?.Overloads?.FirstOrDefault(o => o.IsDefinition())).GetValueOrDefault();
					if (match.File != null)
					{
						LineColumnRange range = _owner.GetLineColumn(match.File, match.Offset);
						_owner.ShowDocument(match.File, range);
						success = true;
					}
				}
				if (!success)
					throw new Exception("Could not locate the definition of " + Data.GetPrettifiedName());
			}
			catch (Exception e)
			{
				_owner.BackendObject.ReportException(e);
			}
		}
	}

	/// <summary>
	/// Keeps a popup's bottom edge fixed while a search runs, so the popup grows upward as results
	/// arrive.
	/// </summary>
	class PopupPositioner
	{
		private ICodeJumpsPopup m_Popup;
		Popup m_ActualPopup;
		System.Windows.FrameworkElement m_PlacementControl;
		Point m_OriginalPlacementPoint;

		public PopupPositioner(ICodeJumpsPopup popup)
		{
			m_Popup = popup;
			m_Popup.VisualParentChanged += M_Popup_VisualParentChanged;
			m_Popup.SearchStarting += M_Popup_SearchStarting;
			m_Popup.RequestClosePopup += M_Popup_RequestClosePopup;
		}

		private void M_Popup_RequestClosePopup()
		{
			if (m_ActualPopup != null)
				m_ActualPopup.IsOpen = false;
		}

		private void M_Popup_SearchStarting()
		{
			try
			{
				if (m_ActualPopup != null && m_PlacementControl != null)
				{
					// The bottom-left corner of the placement control, in screen coordinates.
					m_OriginalPlacementPoint = m_PlacementControl.PointToScreen(new Point(0, m_PlacementControl.ActualHeight));
					m_ActualPopup.Placement = PlacementMode.Custom;
					m_ActualPopup.CustomPopupPlacementCallback = PerformCustomPlacementCallback;
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.v.h(ex, "failed to remember popup position when starting search");
			}
		}

		private CustomPopupPlacement[] PerformCustomPlacementCallback(Size popupSize, Size targetSize, Point offset)
		{
			// Moves up by the popup height, so the bottom stays put; for example, an anchor at
			// screen (100, 500) and a height of 200 give a top-left of (100, 300).
			Point pt = Point.Add(m_OriginalPlacementPoint, new Vector(0, -popupSize.Height));
			// Converts into the placement target's coordinates when there is a target, then
			// subtracts the placement rectangle's corner, which custom placement points are
			// measured from.
			pt = m_ActualPopup?.PlacementTarget?.PointFromScreen(pt) ?? pt;
			pt.Offset(-m_ActualPopup.PlacementRectangle.Left, -m_ActualPopup.PlacementRectangle.Top);

			return new[]
			{
				new CustomPopupPlacement(pt, PopupPrimaryAxis.Vertical)
			};
		}

		private void M_Popup_VisualParentChanged(DependencyObject obj)
		{
			// Walks up the visual tree from obj and records every PopupRoot whose logical parent
			// is a Popup; the loop never breaks, so the outermost match wins.
			for(var p = obj; p != null; p = VisualTreeHelper.GetParent(p))
			{
				if (p is FrameworkElement fw)
				{
					if (p?.GetType()?.Name == "PopupRoot")
					{
						if (LogicalTreeHelper.GetParent(p) is Popup popup)
						{
							m_ActualPopup = popup;
							m_PlacementControl = fw;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// The popup's handle for picking a plane, starting searches and reading or writing the search
	/// scope.
	/// </summary>
	class SearchStarter : ICodeJumpsSearchStarter
	{
		CodeJumpsManager _owner;
		ProjectJalsaVioBackend _backend;
		private readonly bool _activateMarkdown;
		SearchRequest _target;
		private readonly ICodeJumpPlane _quickInfoPlane;

		public ICodeJumpPlane QuickInfoPlane => _quickInfoPlane;

		public SearchStarter(CodeJumpsManager owner, ProjectJalsaVioBackend backend, SearchRequest target, bool activateMarkdown)
		{
			_quickInfoPlane = new QuickInfoPlane();
			_owner = owner;
			_backend = backend;
			_activateMarkdown = activateMarkdown;
			_target = target;

			// A popup with a hint parent opens on a fresh QuickInfoPlane unless an explicit plane
			// search was already started; any other popup opens on the configured plane.
			if (activateMarkdown && !owner.m_SearchPlaneRequested)
				InitialPlane = QuickInfoPlane;
			else
				InitialPlane = owner.m_ConfiguredPlane;

			// Only planes that handle the target's scope are offered, in the order of the planes
			// array.
			var searchingPlanes = owner.planes.Where(x => x.CanJumpTo(target.Scope)).ToArray();
			AvailablePlanes = searchingPlanes;
		}

		public ICodeJumpPlane InitialPlane { get; }
		public ICodeJumpPlane[] AvailablePlanes { get; }

		public ICodeJumpsSearchOperation StartSearch(ICodeJumpPlane plane)
		{
			// Choosing QuickInfo clears the flag and starts no operation.
			if (plane is QuickInfoPlane)
			{
				_owner.m_SearchPlaneRequested = false;
				return null;
			}

			if (plane is ICodeJumpPlaneEx np)
				_owner.m_ConfiguredPlane = np;

			if (_activateMarkdown)
				_owner.m_SearchPlaneRequested = true;

			return _owner.CreateSearchOperation(_backend, _target);
		}

		public void GoToCodeExplorer()
		{
			CppLanguageServiceObject.ShowEntityInCodeExplorer(_target.Symbol.Id);
		}

		public bool SearchEntireSolution
		{
			get => _owner.SearchEntireSolution2;
			set => _owner.SearchEntireSolution2 = value;
		}
	}

	/// <summary>
	/// The symbol identity and source text that labels and operations search for.
	/// </summary>
	internal struct SearchRequest
	{
		public readonly DocumentHandle EntityRef;
		public readonly string Text;
		public readonly SymbolKind Scope;
		public readonly bool HasGlobalId;
		public readonly string Label;
		public readonly DirectoryMatcher.LocationKey Symbol;
		readonly string _displayName;

		public SearchRequest(DebugData.SymbolInfo ctx, DocumentHandle fn, uint flags, string ht, SymbolKind scope)
		{
			_displayName = ctx.ToString();
			Label = ctx.GetName();
			Symbol = ctx.GetLocationKey();
			EntityRef = fn;
			// Only flags with both top bits clear count as a global ID; for example, 0x40000000
			// gives false.
			HasGlobalId = (flags & 0xC0000000u) == 0;
			Text = ht;
			Scope = scope;
		}

		public SearchRequest(SymbolLookup cmd, DocumentHandle fn, string ht)
		{
			_displayName = cmd.GetQualifiedName().ToString();
			Label = NameFormatter.Format(cmd.m_EntityID, MemberFlags.IncludeScope);
			Symbol = cmd.ToLocationKey();
			EntityRef = fn;
			// The global-ID flag here comes from the low bit of the definition kind.
			HasGlobalId = ((int)cmd.m_DefinitionKind & 1) == 1;
			Text = ht;
			Scope = cmd.Kind;
		}

		/// <summary>
		/// Requires a valid document handle, non-null text and a non-zero scope.
		/// </summary>
		public bool IsValid => EntityRef.IsValid() && Text != null && Scope != 0;

		public override string ToString()
		{
			return _displayName;
		}
	}

	/// <summary>
	/// One inline label. revision holds the cookie of the last applied result, and
	/// m_CurrentMarkdownPath caches the text built from that result.
	/// </summary>
	class JumpLabel
	{
		public ILabelListener sink;
		public ProjectJalsaVioBackend context;
		public SearchRequest request;
		public int revision;
		string m_CurrentTabName;
		bool m_Canceled;
		bool m_HasNonTrivialBody;
		string m_CurrentMarkdownPath;
		ICodeJumpPlane m_CurrentMarkdownPlane;
		CodeJumpsManager _master;

		public JumpLabel(CodeJumpsManager master)
		{
			_master = master;
		}

		public void ApplyResults(PlaneResult res, PlaneResult explicitRequest)
		{
			m_HasNonTrivialBody = true;
			// An empty result that is done clears the cached text, so Render falls back to "Show
			// ..." or "Loading ...". Otherwise the text is built from the primary and reverse
			// location counts.
			if ((res.Locations?.Length ?? 0) == 0 && res.IsDone)
				m_CurrentMarkdownPath = null;
			else
				m_CurrentMarkdownPath = res.Plane3.BuildJumpLabel(request.Scope, res.Locations?.Length ?? 0, explicitRequest?.Locations?.Length ?? 0, false);

			// res.IsDone is stored in m_Canceled; Render and ScheduleRefresh treat it like a stale
			// revision.
			m_Canceled = res.IsDone;
			m_CurrentMarkdownPlane = res.Plane3;
			// The index is the cookie from when the search was scheduled, so a Refresh during the
			// search still leaves the label stale.
			revision = res.Index;
		}

		public void Render(ICodeJumpPlaneEx requestedPlane, int newCookie, bool willUpdate)
		{
			// Example: with no cached text and willUpdate true, the label reads "Loading " plus
			// the plane's jump label plus "..."; with cached text, cookie 5 and revision 4, it
			// reads the text plus " (outdated)" when willUpdate is false.
			requestedPlane = _master.ResolvePlane(request.Scope, requestedPlane);
			if (requestedPlane != m_CurrentMarkdownPlane)
				m_CurrentMarkdownPath = null;

			string msg;
			if (m_CurrentMarkdownPath == null)
			{
				if (willUpdate)
					msg = "Loading " + requestedPlane.GetJumpLabel(request.Scope) + "...";
				else
					msg = "Show " + requestedPlane.GetJumpLabel(request.Scope);
			}
			else
			{
				msg = m_CurrentMarkdownPath;
				if (newCookie != revision || m_Canceled)
				{
					if (willUpdate)
						msg += " (updating...)";
					else
						msg += " (outdated)";
				}
			}

			// The sink is called only when the text changes.
			if (msg != m_CurrentTabName)
			{
				m_CurrentTabName = msg;
				sink.Show(new LabelMessage { Text = msg });
			}
		}

		public void ScheduleRefresh(ActiveSearch op, ICodeJumpPlaneEx plane, int cookie)
		{
			// With a sink, only fresh, current, not-done labels are skipped; without one, any
			// label that has received results is skipped.
			if (op.HasSink)
			{
				if (revision == cookie && m_CurrentMarkdownPath != null && !m_Canceled)
					return;
			}
			else if (m_HasNonTrivialBody)
				return;

			plane = _master.ResolvePlane(request.Scope, plane);
			if (request.HasGlobalId)
			{
				CodeMapRelationKind kind = plane.Targets;
				// Registers the primary relation and, when the kind has a reverse, a second
				// request with the Reverse flag; both are applied together on completion. A local
				// ID throws out of QueueBackgroundWork.
				var primary = new PlaneResult(context, request, kind, cookie, plane);
				op.Register(context, primary);
				PlaneResult opposite = null;
				if (CodeQueries.HasReverseRelation(kind))
				{
					opposite = new PlaneResult(context, request, kind | CodeMapRelationKind.Reverse, cookie, plane);
					op.Register(context, opposite);
				}
				op.OnComplete(() => ApplyResults(primary, opposite));
				return;
			}
			throw new Exception("CodeJumps are not supported for objects with local IDs");
		}
	}

	/// <summary>
	/// Backs a popup's search. Message hides Progress, and References and Relations are visible
	/// only when there is neither a message nor progress.
	/// </summary>
	public class SearchOperation : NotifyPropertyChangedImpl, ICodeJumpsSearchOperation, INotifyPropertyChanged
	{
		internal readonly ProjectJalsaVioBackend context;
		private readonly SearchRequest Target;
		private readonly CodeJumpsManager m_Owner;
		PlaneResult m_PrimaryResult;

		/// <summary>The searched entity as the find-references window takes it over.</summary>
		internal SymbolLookup TargetLookup => new SymbolLookup { m_EntityID = Target.Symbol.Id, m_DefinitionKind = Target.Symbol.IsDefinition ? SymbolSourceKind.Definition : SymbolSourceKind.Declaration, Kind = Target.Scope, m_symbol = Target.Label };
		PlaneResult m_OppositeResult;
		HighlightBrushes[] m_Brushes;
		private readonly Typeface m_SourceCodeFont;
		private readonly double m_SourceCodeFontSize;
		ICodeJumpPlaneEx m_Plane;

		internal SearchOperation(ProjectJalsaVioBackend context, SearchRequest target, CodeJumpsManager owner)
		{
			owner.VerifyDispatcherThread();
			// The array is grown so that each brush type's enum value indexes its colors; gaps
			// keep default colors.
			m_Brushes = new HighlightBrushes[0];
			foreach (var brushType in new[] { HighlightBrushType.Normal, HighlightBrushType.Write, HighlightBrushType.Macro, HighlightBrushType.MacroWrite })
			{
				int index = (int)brushType;
				if (index >= m_Brushes.Length)
					Array.Resize(ref m_Brushes, index + 1);

				owner.m_AdvHost.GetSymbolResultHighlightColors(brushType, out System.Drawing.Color background, out System.Drawing.Color foreground);
				m_Brushes[index].Background = ToMediaColor(background);
				m_Brushes[index].Foreground = ToMediaColor(foreground);
			}

			// Default settings are used when the service wrapper or the fonts-and-colors service
			// is null.
			var c = (context.BackendObject.ServiceWrapper?.FontsAndColors?.GetMemoryVisualSettings()).GetValueOrDefault();
			m_SourceCodeFont = c.Font;
			m_SourceCodeFontSize = c.FontSize;

			this.context = context;
			Target = target;
			m_Owner = owner;
			m_Plane = owner.ResolvePlane(Target.Scope, owner.m_ConfiguredPlane);
			// The progress text names m_ConfiguredPlane, while results come from the resolved
			// m_Plane.
			Progress = new ProgressRecord("Loading...", "Loading " + owner.m_ConfiguredPlane.GetJumpLabel(target.Scope) + " for " + target.Label + "...", -1);
		}

		bool m_Cancelled;
		public bool IsCancelled
		{
			get => m_Cancelled;
			private set => m_Cancelled = value;
		}

		bool m_IsBackground;
		public bool IsBackground
		{
			get => m_IsBackground;
			private set => m_IsBackground = value;
		}

		ProgressRecord m_ProgressRecord;
		public ProgressRecord Progress
		{
			get => m_Message == null ? m_ProgressRecord : null;
			set
			{
				m_ProgressRecord = value;
				OnPropertyChanged(nameof(Progress));
				OnPropertyChanged(nameof(Message));
				OnPropertyChanged(nameof(References));
			}
		}

		bool m_SearchCompleted;
		public bool SearchCompleted
		{ 
			get => m_SearchCompleted;
			set
			{
				m_SearchCompleted = value;
				OnPropertyChanged(nameof(SearchCompleted));
			}
		}

		MessageRecord m_Message;
		public MessageRecord Message
		{
			get => m_Message;
			set
			{
				m_Message = value;
				OnPropertyChanged(nameof(Progress));
				OnPropertyChanged(nameof(Message));
				OnPropertyChanged(nameof(References));
			}
		}

		FoundReferences m_References;
		public FoundReferences References
		{
			get => m_Message == null && m_ProgressRecord == null ? m_References : null;
			set
			{
				m_References = value;
				OnPropertyChanged(nameof(References));
			}
		}

		public Typeface SourceCodeFont => m_SourceCodeFont;
		public double SourceCodeFontSize => m_SourceCodeFontSize;

		public ICodeJumpPlane Plane => m_Plane;

		FoundRelations m_Relationships;
		public FoundRelations Relations
		{
			get => m_Message == null && m_ProgressRecord == null ? m_Relationships : null;
			set
			{
				m_Relationships = value;
				OnPropertyChanged(nameof(Relations));
			}
		}

		public void Cancel()
		{
			IsCancelled = true;
		}

		public void SetError(Exception exception)
		{
			Message = new MessageRecord(exception);
		}

		internal void ShowCacheProgress(GlobalSymbolSearch.SearchProgress report)
		{
			Progress = new ProgressRecord("Updating cache...", report.Message, report.Fraction);
		}

		internal void CollectResults(ActiveSearch op)
		{
			// The operation's resolved plane becomes the configured plane before its requests are
			// registered, stamped with the current cookie.
			var self = m_Owner.m_ConfiguredPlane = m_Plane;
			if (Target.HasGlobalId)
			{
				CodeMapRelationKind kind = self.Targets;
				m_PrimaryResult = new PlaneResult(context, Target, kind, m_Owner.m_GlobalCookie, m_Owner.m_ConfiguredPlane);
				op.Register(context, m_PrimaryResult);
				if (CodeQueries.HasReverseRelation(kind))
				{
					m_OppositeResult = new PlaneResult(context, Target, kind | CodeMapRelationKind.Reverse, m_Owner.m_GlobalCookie, m_Owner.m_ConfiguredPlane);
					op.Register(context, m_OppositeResult);
				}
			}
			else
				throw new Exception("CodeJumps are not supported for objects with local IDs");
		}

		protected ColoredTextBlock2 CreateTextBlock(string text, HighlightBrushType brush = HighlightBrushType.Normal, bool isCode = false)
		{
			int index = (int)brush;
			// An unknown brush type falls back to the colors at index 0.
			if (index >= m_Brushes.Length)
				index = 0;
			return new ColoredTextBlock2(text, m_Brushes[index].Background, m_Brushes[index].Foreground, isCode);
		}

		ColoredTextBlock2[] FormatQuote(string fileName, TokenFlags flags, IncludeLocation location)
		{
			// The header shows the 1-based line and column, and it is formatted before any reset
			// below.
			var header = CreateTextBlock(string.Format("{0} ({1}, {2})", fileName, location.Line + 1, location.Column + 1), HighlightBrushType.Normal, false);
			// A column or length outside the line text resets both values to 0.
			if (location.Column < 0 || location.Column >= location.LineText.Length || location.Column + location.Length > location.LineText.Length)
			{
				location.Column = 0;
				location.Length = 0;
			}

			try
			{
				// Example: LineText "    foo(bar);", Column 8, Length 3. The leading whitespace is
				// 4, so offset is 4, and the trimmed text splits into "foo(", a highlighted "bar"
				// and ");".
				string trimmed = location.LineText.Trim();
				int offset = location.Column - (location.LineText.Length - location.LineText.TrimStart().Length);
				return new[]
				{
					header,
					CreateTextBlock(": ", HighlightBrushType.Normal, false),
					CreateTextBlock(trimmed.Substring(0, offset), HighlightBrushType.Normal, true),
					CreateTextBlock(trimmed.Substring(offset, location.Length), ErrorTextExtensions.GetHighlightBrush(flags), true),
					CreateTextBlock(trimmed.Substring(offset + location.Length), HighlightBrushType.Normal, true)
				};
			}
			catch
			{
				// Any Substring failure falls back to the whole line without a highlight.
				return new[]
				{
					header,
					CreateTextBlock(": ", HighlightBrushType.Normal, false),
					CreateTextBlock(location.LineText, HighlightBrushType.Normal, true)
				};
			}
		}

		FoundRelations.Entity ToEntity(GlobalSymbolSearch.ProjectSymbol symbol)
		{
			return CreateEntity(symbol.Location.GetLocationKey(), symbol.Location.Kind);
		}

		FoundRelations.Entity CreateEntity(DirectoryMatcher.LocationKey key, SymbolKind kind)
		{
			// Function kinds get the Function icon, class kinds Variable and other types Type;
			// everything else gets Generic.
			FoundRelations.IconType icon = FoundRelations.IconType.Generic;
			if (CodeQueries.IsFunctionKind(kind))
				icon = FoundRelations.IconType.Function;
			else if (CodeQueries.IsClassKind(kind))
				icon = FoundRelations.IconType.Variable;
			else if (CodeQueries.IsType(kind))
				icon = FoundRelations.IconType.Type;

			return new ClickableJumpEntity(context, key, icon, Target.EntityRef);
		}

		public void Complete()
		{
			// Clears progress, then shows a not-found message, relations from a resolver plane, or
			// a per-file reference list.
			using (var log = m_Owner.m_LanguageService.LogManager.CreateContext(EngineLogger.Component.CodeJumps, null, false))
			{
				Progress = null;
				var primary = m_PrimaryResult?.Locations ?? new GlobalSymbolSearch.ProjectSymbol[0];
				var opposite = m_OppositeResult?.Locations ?? new GlobalSymbolSearch.ProjectSymbol[0];

				if (primary.Length == 0 && opposite.Length == 0)
				{
					// Without a primary result, the label comes from defaultPlane.
					Message = new MessageRecord("Could not find any " + (m_PrimaryResult?.Plane3 ?? m_Owner.defaultPlane).GetJumpLabel(Target.Scope) + " for " + Target.Label + ".");
				}
				else if (m_PrimaryResult?.Plane3 is IJumpPlaneResolver resolver)
				{
					resolver.ComputeJumpTargets(Target.Scope, primary, opposite, out var sources, out var targets);
					// EnsureNotNull turns null source or target arrays from the resolver into
					// empty ones.
					Relations = new FoundRelations(sources.EnsureNotNull().ArraySelect<GlobalSymbolSearch.ProjectSymbol, FoundRelations.Entity>(ToEntity),
						targets.EnsureNotNull().ArraySelect<GlobalSymbolSearch.ProjectSymbol, FoundRelations.Entity>(ToEntity),
						CreateEntity(Target.Symbol, Target.Scope),
						m_PrimaryResult.Plane3.BuildJumpLabel(Target.Scope, sources?.Length ?? 0, targets?.Length ?? 0, true),
						m_PrimaryResult.Plane3.ShowsLabels);
				}
				else
				{
					var references = new FoundReferences();
					// Files are grouped case-insensitively, and each group's offsets are sorted
					// and sent in one GetLineInfos call; lines[i] is paired with sorted[i].
					foreach (var group in primary.GroupBy(s => s.Location.FilePath.ToLower()))
					{
						try
						{
							var sorted = group.OrderBy(s => s.Location.Offset).ToArray();
							IncludeLocation[] lines = group.First().Project.GetLineInfos(group.First().Location.FilePath, sorted.Select(s => s.Location.Offset).ToArray());
							string path = group.First().Location.FilePath;
							string fileName = PathUtilities.GetFileName(path);
							var record = references.AddFileRecord(path);
							for (int i = 0; i < lines.Length; i++)
							{
								IncludeLocation line = lines[i];
								record.AddQuote(line.LineText, line.Line, FormatQuote(fileName, sorted[i].Location.ReferenceType, line));
							}
						}
						catch (Exception ex)
						{
							// A file that fails is logged and left out, and the remaining files
							// are still listed.
							log.LogException(ex, "while trying to quote references from " + group.Key);
						}
					}

					// The count covers every primary location, including those in files that
					// failed.
					references.Summary = string.Format("Found {0} reference(s) to {1}", primary.Length, Target.Label);
					references.ApplyFilter();
					References = references;
				}
			}

			// Set in every case once the using block finishes without throwing.
			SearchCompleted = true;
		}

		public void ConvertToBackground()
		{
			IsBackground = true;
		}

		private struct HighlightBrushes
		{
			public Color Foreground;
			public Color Background;
		}
	}

	/// <summary>
	/// A search request keyed by symbol and relation kind, stamped with a cookie (Index) and the
	/// plane that interprets it.
	/// </summary>
	class PlaneResult : GlobalSymbolSearch.SearchRequest
	{
		public readonly int Index;
		public readonly ICodeJumpPlaneEx Plane3;
		public readonly ProjectJalsaVioBackend Symbol;

		public PlaneResult(ProjectJalsaVioBackend context, SearchRequest request, CodeMapRelationKind kind, int index, ICodeJumpPlaneEx plane)
			: base(new GlobalSymbolSearch.SearchGroupKey { ProjectId = request.Symbol, Kind = kind }, null)
		{
			Index = index;
			Plane3 = plane;
			Symbol = context;
		}
	}

	public interface ILabelListener
	{
		void Show(LabelMessage message);
		event EventHandler Changed;
	}

	public struct LabelMessage
	{
		public string Text;
	}
}
