/*
 * Chooses the one model shown in the top source bar for the active source file and raises
 * ActiveTopSourceBarModelChanged when that choice changes. UpdateActiveModel recomputes the
 * choice. It runs on an active file change, a project list change, periodic ticks, background
 * setup status events and header discovery repair status changes. Status events from projects are
 * marshalled to the dispatcher captured at construction. The manager owns the header discovery
 * model: it creates it, disposes it and moves its PropertyChanged subscription.
 */
using CppLanguageService.HeaderDiscovery;
using CppLanguageService.SourceBars;
using MeldeTia.Tools;
using GalleRio.CppEngine;
using System;
using System.Linq;
using System.Windows.Threading;

class TopSourceBarManager
{
	private ITopSourceBarModel activeModel;

	public ITopSourceBarModel ActiveTopSourceBarModel
	{
		get
		{
			return activeModel;
		}
		private set
		{
			CheckThread();
			// The change event fires only when the reference differs, so repeated recomputation
			// stays silent.
			if (value == activeModel)
			{
				return;
			}
			activeModel = value;
			log.Info2("Active top source bar model is now " + (ActiveTopSourceBarModel?.GetType()?.ToString() ?? "(null)"));
			ActiveTopSourceBarModelChanged?.Invoke(this, value);
		}
	}

	public event Action<TopSourceBarManager, ITopSourceBarModel> ActiveTopSourceBarModelChanged;

	private System.Threading.Thread creationThread;

	private readonly CppLanguageService.CppLanguageServiceObject languageService;

	private readonly EngineLogger.ILogScope log;

	private Dispatcher dispatcher;

	private int updateDepth;

	public TopSourceBarManager(CppLanguageService.CppLanguageServiceObject service)
	{
		dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
		creationThread = System.Threading.Thread.CurrentThread;
		languageService = service;
		log = languageService.LogManager.CreateContext(EngineLogger.Component.HeaderDiscovery, null, false);
	}

	public void PerformPeriodicUpdates()
	{
		// updateDepth blocks reentry, for example from a change handler that triggers another
		// periodic update.
		if (updateDepth > 0)
		{
			return;
		}
		try
		{
			updateDepth++;
			UpdateActiveModel();
			ActiveTopSourceBarModel?.DoPeriodicUpdates();
		}
		finally
		{
			updateDepth--;
		}
	}

	private HeaderDiscoveryBarModel headerDiscoveryModel;

	private void CheckThread()
	{
	}

	private SourceFileSession activeSourceFile;

	private IClangJalsaVioCompatibleProject[] targetProjects;

	private ITopSourceBarModel globalModel;

	public IClangJalsaVioCompatibleProject[] TargetProjects
	{
		get
		{
			return targetProjects;
		}
		set
		{
			// A new array with the same elements counts as unchanged, so subscriptions are not
			// churned. Otherwise handlers move from the old projects to the new ones.
			if (targetProjects == value || (targetProjects != null && value != null && targetProjects.SequenceEqual(value)))
			{
				return;
			}
			foreach (IClangJalsaVioCompatibleProject item in targetProjects.EnsureNotNull())
			{
				item.BackgroundSetupStatusUpdated -= OnBackgroundSetupStatusUpdated;
			}
			foreach (IClangJalsaVioCompatibleProject item2 in value.EnsureNotNull())
			{
				item2.BackgroundSetupStatusUpdated += OnBackgroundSetupStatusUpdated;
			}
			targetProjects = value;
		}
	}

	public VisualGDB.AutoTests.HeaderDiscoveryStateSnapshot HeaderDiscoveryState
	{
		get
		{
			return headerDiscoveryModel?.GetHeaderDiscoveryStateForTesting() ?? default(VisualGDB.AutoTests.HeaderDiscoveryStateSnapshot);
		}
	}

	private void OnBackgroundSetupStatusUpdated(IntelliSenseSetupProgressObject status)
	{
		// The event can arrive off the UI thread; BeginInvoke queues the update on the creation
		// dispatcher.
		dispatcher.BeginInvoke(new Action(UpdateActiveModelSafe), Array.Empty<object>());
	}

	public void OnActiveSourceFileChanged(SourceFileSession session)
	{
		CheckThread();
		activeSourceFile = session;
		// session must be non-null; a session without a clang project clears TargetProjects.
		IClangJalsaVioCompatibleProject project = session.CodeEngine.clangProject;
		TargetProjects = ((project != null) ? new IClangJalsaVioCompatibleProject[1] { project } : null);
		log.Info2("Active source file for header discovery changed to " + session.FilePath + ".");
		UpdateActiveModel();
	}

	private void UpdateHeaderDiscoveryModel()
	{
		SourceFileSession sourceFile = activeSourceFile;
		HeaderDiscoveryState headerDiscoveryStatus = languageService.GetHeaderDiscoveryStatus();
		HeaderDiscoveryBarModel oldModel = headerDiscoveryModel;
		string text = null;
		// A model exists only while the status's b names the active file and its f has data.
		// Otherwise any model is disposed and cleared.
		if (sourceFile != null && DirectoryMatcher.IsSameFile(headerDiscoveryStatus.b, sourceFile.FilePath) && headerDiscoveryStatus.f.HasData())
		{
			text = $"Active source file has {headerDiscoveryStatus.f?.Length} missing header files";
			// A model built for another session is disposed and rebuilt; one for the same session
			// is updated in place.
			if (headerDiscoveryModel != null && headerDiscoveryModel?.SourceFile != sourceFile)
			{
				headerDiscoveryModel?.Dispose();
				headerDiscoveryModel = null;
			}
			if (headerDiscoveryModel == null)
			{
				headerDiscoveryModel = new HeaderDiscoveryBarModel(sourceFile, headerDiscoveryStatus);
			}
			else
			{
				headerDiscoveryModel?.UpdateIfNeeded(headerDiscoveryStatus);
			}
		}
		else
		{
			headerDiscoveryModel?.Dispose();
			headerDiscoveryModel = null;
		}
		HeaderDiscoveryBarModel newModel = headerDiscoveryModel;
		// The subscription moves only when the model instance changes, so a disposed model stops
		// triggering updates.
		if (oldModel != newModel)
		{
			if (oldModel != null)
			{
				oldModel.PropertyChanged -= OnHeaderDiscoveryModelPropertyChanged;
			}
			if (newModel != null)
			{
				newModel.PropertyChanged += OnHeaderDiscoveryModelPropertyChanged;
			}
			if (text != null)
			{
				log.Info2(text);
			}
			if (newModel == null)
			{
				log.Info2("Destroyed missing header file model for the current file");
			}
			else
			{
				log.Info2("Created missing header file model for the current file");
			}
		}
	}

	private void OnHeaderDiscoveryModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only RepairStatus changes matter, and they are handled on the UI thread.
		if (e.PropertyName == "RepairStatus")
		{
			ServiceHost.PostToUIThread(OnRepairStatusChanged);
		}
	}

	private void UpdateActiveModel()
	{
		CheckThread();
		UpdateHeaderDiscoveryModel();
		// The priority order is: global provider model, then the session's own model, then project
		// setup status, then a project's top bar model, then the header discovery repair status,
		// then the header discovery model itself.
		globalModel = languageService.GlobalTopBarModelProvider?.TryGetModelForSourceFile(activeSourceFile?.FilePath);
		if (globalModel != null)
		{
			ActiveTopSourceBarModel = globalModel;
			return;
		}
		ITopSourceBarModel sessionModel = activeSourceFile?.CurrentTopBarModel;
		if (sessionModel != null)
		{
			ActiveTopSourceBarModel = sessionModel;
			return;
		}
		// A setup status counts only after it has run more than 200 ms. Before that the first
		// non-null project TopSourceBarModel is used.
		ITopSourceBarModel projectModel = (from project in TargetProjects.EnsureNotNull()
			select project.IntelliSenseSetupStatus).FirstOrDefault((IntelliSenseSetupProgressObject status) => status != null && status.MillisecondsSinceStart > 200.0) ?? (from project in TargetProjects.EnsureNotNull()
			select project.TopSourceBarModel).WhereNotNull().FirstOrDefault();
		if (projectModel != null)
		{
			ActiveTopSourceBarModel = projectModel;
			return;
		}
		IntelliSenseSetupProgressObject repairStatus = headerDiscoveryModel?.RepairStatus;
		if (repairStatus != null)
		{
			ActiveTopSourceBarModel = repairStatus;
		}
		else
		{
			// This may be null, which leaves the bar with no model.
			ActiveTopSourceBarModel = headerDiscoveryModel;
		}
	}

	public void UpdateProjects(IClangJalsaVioCompatibleProject[] projects)
	{
		CheckThread();
		TargetProjects = projects;
		UpdateActiveModel();
	}

	private void UpdateActiveModelSafe()
	{
		try
		{
			// Exceptions are swallowed because this runs from a queued dispatcher callback.
			UpdateActiveModel();
		}
		catch
		{
		}
	}

	private void OnRepairStatusChanged()
	{
		UpdateActiveModel();
	}
}
