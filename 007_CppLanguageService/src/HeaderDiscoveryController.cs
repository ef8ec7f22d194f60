using CppLanguageService.SourceBars;
using MeldeTia.Tools;
using GalleRio.CppEngine;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

internal class HeaderDiscoveryController
{
	ITopSourceBarModel mCurrentTopBarModel;
	Thread mTargetThread;			//All external calls come into the constructor and the DoPeriodicUpdates from the main thread, and any other method through it
	readonly CppLanguageEngine mEngine;
	readonly EngineLogger.ILogScope log;
	HeaderDiscoveryBarModel mHeaderDiscoveryModel;
	SourceFileSession currentFile;
	IClangJalsaVioCompatibleProject[] mJalsaVioProjects;
	ITopSourceBarModel mGlobalTopBarModel;

	int mRecentDepth = 0;

	public event Action<HeaderDiscoveryController, ITopSourceBarModel> ActiveModelChanged;

	Dispatcher mTargetThreadDispatcher;

	public HeaderDiscoveryController(CppLanguageEngine engine)
	{
		mTargetThreadDispatcher = Dispatcher.CurrentDispatcher;
		mTargetThread = Thread.CurrentThread;
		mEngine = engine;
		log = mEngine.logger.BeginScope(EngineLogger.Component.HeaderDiscovery, null, false);
	}

	void AssertMainThread()
	{
#if DEBUG
		var current = Thread.CurrentThread;
		if (current != mTargetThread && current != mTargetThreadDispatcher.Thread)
			throw new InvalidOperationException("Unexpected thread");
#endif
	}

	public void RunPeriodicUpdates()
	{
		if(mRecentDepth > 0) return;
		try
		{
			mRecentDepth++;
			UpdateActiveTopBarModel();
			mCurrentTopBarModel?.DoPeriodicUpdates();
		}
		finally
		{
			mRecentDepth--;
		}
	}

	public ITopSourceBarModel ActiveModel
	{
		get { return mCurrentTopBarModel; }
		private set
		{
			AssertMainThread();
			if (value == mCurrentTopBarModel)
				return;
			mCurrentTopBarModel = value;
			log.LogInfo("Active top source bar model is now " + (ActiveModel?.GetType()?.ToString() ?? "(null)"));
			ActiveModelChanged?.Invoke(this, value);
		}
	}

	public IClangJalsaVioCompatibleProject[] Projects
	{
		get { return mJalsaVioProjects; }
		set
		{
			if (mJalsaVioProjects == value)
				return;
			if (mJalsaVioProjects != null && value != null && mJalsaVioProjects.SequenceEqual(value))
				return;
			foreach(var oldProject in mJalsaVioProjects.EnsureNotNull())
				oldProject.BackgroundSetupStatusUpdated -= ProjectProgressChanged;
			foreach (var newProject in value.EnsureNotNull())
				newProject.BackgroundSetupStatusUpdated += ProjectProgressChanged;
			mJalsaVioProjects = value;
		}
	}

	public VisualGDB.AutoTests.HeaderDiscoveryStateSnapshot HeaderDiscoveryState => mHeaderDiscoveryModel?.GetHeaderDiscoveryStateForTesting() ?? default;

	void ProjectProgressChanged(IntelliSenseSetupProgressObject arg)
	{
		mTargetThreadDispatcher.BeginInvoke(new Action(() => { try { UpdateActiveTopBarModel(); } catch { } }));
	}

	public void SetActiveSourceFile(SourceFileSession file)
	{
		AssertMainThread();
		currentFile = file;
		var proj = file.ParserBackend.ImplementingProject;
		Projects = proj != null ? new[] { proj } : null;
		log.LogInfo("Active source file for header discovery changed to " + file.FilePath + ".");
		UpdateActiveTopBarModel();
	}

	public void SetProjects(IClangJalsaVioCompatibleProject[] projects)
	{
		AssertMainThread();
		Projects = projects;
		UpdateActiveTopBarModel();
	}

	void UpdateMemberMissingHeadersModel()
	{
		var file = currentFile;
		var state = mEngine.LoadCachedData();
		var oldModel = mHeaderDiscoveryModel;
		string oldString = null;
		if (file != null && GraphModel.PathEquals(state.SourceFile, file.FilePath) && state.MissingHeaders.HasData())
		{
			oldString = $"Active source file has {state.MissingHeaders?.Length} missing header files";
			if (mHeaderDiscoveryModel != null)
			{
				if (mHeaderDiscoveryModel?.SourceFile != file)
				{
					mHeaderDiscoveryModel?.Dispose();
					mHeaderDiscoveryModel = null;
				}
			}
			if (mHeaderDiscoveryModel == null)
				mHeaderDiscoveryModel = new HeaderDiscoveryBarModel(file, state);
			else
				mHeaderDiscoveryModel?.UpdateIfNeeded(state);
		}
		else
		{
			mHeaderDiscoveryModel?.Dispose();
			mHeaderDiscoveryModel = null;
		}
		var updatedModel = mHeaderDiscoveryModel;
		if (oldModel != updatedModel)
		{
			if (oldModel != null)
				oldModel.PropertyChanged -= MemberModelChanged;
			if (updatedModel != null)
				updatedModel.PropertyChanged += MemberModelChanged;
			if (oldString != null)
				log.LogInfo(oldString);
			if (updatedModel == null)
				log.LogInfo("Destroyed missing header file model for the current file");
			else
				log.LogInfo("Created missing header file model for the current file");
		}
	}

	private void MemberModelChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(HeaderDiscoveryBarModel.RepairStatus))
			BackgroundDispatcher.RunOnMainThread(() => UpdateActiveTopBarModel());
	}

	void UpdateActiveTopBarModel()
	{
		AssertMainThread();
		UpdateMemberMissingHeadersModel();
		mGlobalTopBarModel = mEngine.GlobalTopBarModelProvider?.TryGetModelForSourceFile(currentFile?.FilePath);
		if (mGlobalTopBarModel != null)
		{
			ActiveModel = mGlobalTopBarModel;
			return;
		}
		var fix = currentFile?.TopBarFixModel;
		if (fix != null)
		{
			ActiveModel = fix;
			return;
		}
		var sense = Projects.EnsureNotNull().Select(x => x.IntelliSenseSetupStatus).FirstOrDefault(x => x != null && x.MillisecondsSinceStart > 200);
		if (sense != null)
		{
			ActiveModel = sense;
			return;
		}
		var repairs = mHeaderDiscoveryModel?.RepairStatus;
		if (repairs != null)
		{
			ActiveModel = repairs;
			return;
		}
		ActiveModel = mHeaderDiscoveryModel;
	}
}
