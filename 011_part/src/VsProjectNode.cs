/*
 * Acts as a Visual Studio project hierarchy node backed by _SourceEntity. It relays source-control
 * notifications as query/after pairs, where the after half is held in a disposable. It schedules
 * builds through the solution build manager and parks the requested action so that
 * TakePendingBuildRequest can collect it. It fills the error list from parsed build messages and
 * answers persistence calls by delegating to the entity when it is a PersistentEntity. It maps
 * document paths to item ids, opening files locally or through remote file access. State shared
 * across these paths includes _ScheduledChange, _AddedDirectoriesForSourceControl, _SccProjectname
 * and _ErrorList.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using GalleRio.CppEngine;
using MeldeTia.Tools;
using Task = Microsoft.VisualStudio.Shell.Task;
using VisualGDB.Backend.Subsystems.Build.CMake;
using EnvDTE80;
using EnvDTE;


/// <summary>
/// Implementation of a host project node
/// </summary>
/// 
[System.Runtime.InteropServices.ComVisible(true)]
partial class VsProjectNode : ProjectHierarchyBase
	, IGenericBuildLogger, IVsProject2, IVsGetCfgProvider, IPersistFileFormat, IClangJalsaVioCompatibleProjectHost, IVsSccProject2
{
	/// <summary>
	/// Asks the track-documents service whether an add, rename or delete may proceed. A refusal or
	/// a failed HRESULT throws OperationCanceledException. On approval it returns an object whose
	/// Dispose sends the matching OnAfter notification. It returns null when the service is
	/// unavailable, when there are no files, for any other operation type, or after logging an
	/// unexpected exception.
	/// </summary>
	private IDisposable NotifySourceControlOfPendingStructuralChanges(AdditionalProjectFileOperation operation)
	{
		try
		{
			IVsTrackProjectDocuments2 track = GetService<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
			if (track == null)
				return null;
			if (operation.Files == null || operation.Files.Length == 0)
				return null;
			int count = operation.Files.Length;
			// Every file path is offered to directory registration first; paths already seen are
			// skipped there.
			foreach (string old in operation.Files)
				RegisterDirectoryWithSourceControl(old, track);
			switch (operation.Type)
			{
				case AdditionalProjectFileOperationType.Add:
					// The verdict is read from the first result slot; anything other than AddOK
					// cancels the add.
					VSQUERYADDFILERESULTS[] added = new VSQUERYADDFILERESULTS[1];
					if (ErrorHandler.Failed(track.OnQueryAddFiles(this, count, operation.Files, new VSQUERYADDFILEFLAGS[count], added, null)) || added[0] != VSQUERYADDFILERESULTS.VSQUERYADDFILERESULTS_AddOK)
						throw new OperationCanceledException();
					return new ActionDisposable(() => track.OnAfterAddFiles(this, count, operation.Files));
				case AdditionalProjectFileOperationType.Rename:
					// GetFileName() supplies the old name and Renamed the new one. A zero result
					// means the rename was refused.
					int qdRes;
					if (ErrorHandler.Failed(track.OnQueryRenameFile(this, operation.GetFileName(), operation.Renamed, VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags, out qdRes)) || qdRes == 0)
						throw new OperationCanceledException();
					return new ActionDisposable(() => track.OnAfterRenameFile(this, operation.GetFileName(), operation.Renamed ,VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags ));
				case AdditionalProjectFileOperationType.Delete:
					VSQUERYREMOVEFILERESULTS[] removed = new VSQUERYREMOVEFILERESULTS[1];
					if (ErrorHandler.Failed(track.OnQueryRemoveFiles(this, count, operation.Files, new VSQUERYREMOVEFILEFLAGS[count], removed, null)) || removed[0] != VSQUERYREMOVEFILERESULTS.VSQUERYREMOVEFILERESULTS_RemoveOK)
						throw new OperationCanceledException();
					return new ActionDisposable(() => track.OnAfterRemoveFiles(this, count, operation.Files, new VSREMOVEFILEFLAGS[count]));
			}
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch(Exception ex)
		{
			LogHub.General.LogError(ex, "failed to request an SCC-related operation");
		}
		return null;
	}

	/// <summary>
	/// Offers a directory to source control once per canonical name. The name is recorded in the
	/// set before the query runs, so it is not offered again even if the query fails or is refused.
	/// When no track service is passed in, it is fetched here.
	/// </summary>
	void RegisterDirectoryWithSourceControl(string dir, IVsTrackProjectDocuments2 track = null)
	{
		if (dir == null)
			return;
		string canonical = Utilities.GetCanonicalDirectoryName(dir);
		if (canonical == null)
			return;
		if (_AddedDirectoriesForSourceControl.Contains(canonical))
			return;
		_AddedDirectoriesForSourceControl.Add(canonical);
		try
		{
			track = track ?? GetService<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
			if (track != null)
			{
				string[] paths = new string[] { canonical };
				VSQUERYADDDIRECTORYRESULTS[] results = new VSQUERYADDDIRECTORYRESULTS[1];
				if (!ErrorHandler.Failed(track.OnQueryAddDirectories(this, paths.Length, paths, new VSQUERYADDDIRECTORYFLAGS[paths.Length], results, null)) && results[0] == VSQUERYADDDIRECTORYRESULTS.VSQUERYADDDIRECTORYRESULTS_AddOK)
					track.OnAfterAddDirectories(this, paths.Length, paths);
			}
		}
		catch (Exception ex)
		{
			LogHub.General.LogError(ex, string.Format("failed to report directory ({0}) to SCC", canonical));
		}
	}

	/// <summary>
	/// The atomic swap hands out the pending action and clears it in one step, so each scheduled
	/// action is returned at most once.
	/// </summary>
	public BuildAction TakePendingBuildRequest()
	{
		return Interlocked.Exchange(ref _ScheduledChange, null);
	}

	/// <summary>
	/// Maps the action type to solution update flags; Rebuild combines Clean and Build. The action
	/// is stored before the update starts so that TakePendingBuildRequest can pick it up. If
	/// starting the update fails, the action is cleared and the exception propagates.
	/// </summary>
	private void ScheduleStructuralBuild(object sender, BuildAction action)
	{
		IVsSolutionBuildManager2 mgr = GetService<SVsSolutionBuildManager, IVsSolutionBuildManager2>();
		VSSOLNBUILDUPDATEFLAGS flags = 0;
		switch (action.ActionType)
		{
			case BuildActionType.Build: flags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD; break;
			case BuildActionType.Clean: flags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN; break;
			case BuildActionType.Rebuild: flags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN | VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD; break;
			default:
				throw new Exception("Invalid build type requested");
		}
		try
		{
			_ScheduledChange = action;
			ErrorHandler.ThrowOnFailure(mgr.StartUpdateProjectConfigurations(1, new IVsUIHierarchy[] { this }, (uint)flags, 0));
		}
		catch
		{
			_ScheduledChange = null;
			throw;
		}
	}

	public void SaveProjectElement()
	{
		// Looks up the hierarchy cookie for the entity's full path and asks the solution to save
		// that element.
		uint cookie = _Hierarchy.GetCookieForPath(_SourceEntity.GetFullPath());
		IVsSolution sol = (IVsSolution)serviceProvider.GetService(typeof(SVsSolution));
		sol.SaveSolutionElement(0, this, cookie);
	}

	/// <summary>
	/// Handles compiler output parsed into the dictionary of errors
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="errors">parsed errors. Can be null to clear the list.</param>
	private void HandleErrorEvent(object sender, VisualGDB.Builder.ParsedBuildMessage[] errors)
	{
		// With no provider and nothing to show, no task provider is created just to stay empty.
		if(_ErrorList == null && errors == null)
			return;
		if(_ErrorList == null)
			_ErrorList = new TaskProvider(_TaskListServiceProvider);

		try
		{
			// Refresh is suspended while the list is cleared and refilled, and the finally block
			// resumes it even if adding a task throws.
			_ErrorList.SuspendRefresh();
			_ErrorList.Tasks.Clear();
			foreach (var miss in errors.EnsureNotNull())
			{
				this._ErrorList.Tasks.Add(new BuildMessageTask(this, miss));
			}
		}
		finally
		{
			_ErrorList.ResumeRefresh();
		}
		// The error pane is activated only when at least one task exists; a failure to activate it
		// is logged, not thrown.
		if (_ErrorList.Tasks.Count > 0)
		{
			try
			{
				DTE2 dte2 = GetService<DTE, DTE2>();
				dte2.ToolWindows.ErrorList.Parent.Activate();
			}
			catch (Exception ex)
			{
				LogHub.IDELog.LogError(ex, "Failed to activate error pane");
			}
		}
	}

	private void HandleDocumentSaveEvent(object sender, EventArgs e)
	{
		// Marks the entity's save target as dirty.
		MarkAsDirty(_SourceEntity.GetSaveTarget());
	}

	protected override Type ProjectFactoryType
	{
		get { return _SourceEntity?.GetProjectFactoryType(); }
	}

	/// <summary>
	/// Return the GUID value of the project ID property
	/// </summary>
	public override int GetGuidProperty(uint itemId, int propId, out Guid guid)
	{
		// Only the project ID GUID is answered from the entity; every other property goes to the
		// base class.
		__VSHPROPID id = (__VSHPROPID)propId;
		if (id == __VSHPROPID.VSHPROPID_ProjectIDGuid)
		{
			guid = _SourceEntity.GetProjectGuid();
			return VSConstants.S_OK;
		}
		return base.GetGuidProperty(itemId, propId, out guid);
	}

	/// <summary>
	/// Return the value of the specified property
	/// </summary>
	protected override object GetHierarchyProperty(__VSHPROPID id)
	{
		switch (id)
		{
			// Both values come from the entity's full path. For example, "C:\work\demo.proj" gives
			// the directory "C:\work" and the name "demo". Any identifier not listed here yields
			// null.
			case __VSHPROPID.VSHPROPID_ProjectDir: return System.IO.Path.GetDirectoryName(_SourceEntity.GetFullPath());
			case __VSHPROPID.VSHPROPID_Name: return System.IO.Path.GetFileNameWithoutExtension(_SourceEntity.GetFullPath());
			case __VSHPROPID.VSHPROPID_ExtObject: return new HostObject(GetService<DTE, DTE>(), this);
			case __VSHPROPID.VSHPROPID_ConfigurationProvider: return _ConfigProvider;
		}
		return null;
	}

	#region IVsProject2 Members

	public int IsDocumentInProject(string pszMkDocument, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid)
	{
		// Resolution can create a node: ParseCanonicalName assigns a new id when the entity
		// supports adding files.
		NormalizePath(ref pszMkDocument);

		int hr = this.ParseCanonicalName(pszMkDocument, out pitemid);

		if (ErrorHandler.Succeeded(hr))
		{
			pfFound = 1;
			if (pdwPriority != null)
				pdwPriority[0] = VSDOCUMENTPRIORITY.DP_Standard;
			return VSConstants.S_OK;
		}
		else if (_SourceEntity.GetRemoteFileAccess()?.FileExists(pszMkDocument) ?? false)
		{
			pfFound = 1;
			if (pdwPriority != null)
				pdwPriority[0] = VSDOCUMENTPRIORITY.DP_CanAddAsExternal;
			pitemid = EnsureFileNodeIDValid(new ProjectFileDirectory(pszMkDocument, ProjectFileDirectory.Types.RemoteFile));
			return VSConstants.S_OK;
		}
		else
		{
			// The lookup still returns S_OK when the document is not found. In that case pitemid
			// is 0, because ParseCanonicalName fails only when the id is zero.
			pfFound = 0;
			return VSConstants.S_OK;
		}
	}

	public int GetMkDocument(uint itemid, out string pbstrMkDocument)
	{
		// The file name comes first from the item's node and otherwise from the cookie lookup;
		// E_INVALIDARG is returned when neither yields one.
		pbstrMkDocument = GetProjectFileNodeTask(itemid, false)?.GetFileInfo().File;
		if (pbstrMkDocument != null)
			return VSConstants.S_OK;
		pbstrMkDocument = CookieToItemID(itemid).File;
		if (pbstrMkDocument != null)
			return VSConstants.S_OK;
		return VSConstants.E_INVALIDARG;
	}

	public int OpenItem(uint itemid, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
	{
		return OpenDocument(itemid, ref rguidLogicalView, punkDocDataExisting, VisualStudioIntegrationManager.ActionScope.User, out ppWindowFrame);
	}

	internal int OpenDocument(uint itemid, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, VisualStudioIntegrationManager.ActionScope scope, out IVsWindowFrame ppWindowFrame)
	{
		// An item without a node is opened through its cookie entry. An item with a node is opened
		// only when it is a local or remote file, so directories and other node types return
		// E_INVALIDARG.
		var node = GetProjectFileNodeTask(itemid, false);
		ProjectFileDirectory ci;
		if (node == null)
		{
			ci = CookieToItemID(itemid);
			if (ci.File != null)
			{
				ppWindowFrame = _Hierarchy.OpenFile(new ProjectFileItem(this, itemid), ci, scope, false, Guid.Empty);
				return VSConstants.S_OK;
			}
			ppWindowFrame = null;
			return VSConstants.E_INVALIDARG;
		}
		else
		{
			ci = node.GetFileInfo();
			if (ci.Type != ProjectFileDirectory.Types.File
				&& ci.Type != ProjectFileDirectory.Types.RemoteFile)
			{
				ppWindowFrame = null;
				return VSConstants.E_INVALIDARG;
			}

			ppWindowFrame = _Hierarchy.OpenFile(new ProjectFileItem(this, itemid), ci, scope, false, Guid.Empty);
			return VSConstants.S_OK;
		}
	}

	public int GetItemContext(uint itemid, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP)
	{
		// The same service provider is returned for every item id.
		ppSP = oleServiceProvider;
		return VSConstants.S_OK;
	}

	public int GenerateUniqueItemName(uint itemidLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName)
	{
		throw new NotSupportedException();
	}

	public int AddItem(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, VSADDRESULT[] pResult)
	{
		throw new NotSupportedException();
	}
#endregion

	#region IVsGetCfgProvider Members

	public int GetCfgProvider(out IVsCfgProvider ppCfgProvider)
	{
		ppCfgProvider = _ConfigProvider;
		return VSConstants.S_OK;
	}

	#endregion

	#region base overridden methods

	public override ProjectFileItem ItemIdentity
	{
		get
		{
			// A new identity object for the root item is built on each read.
			return new ProjectFileItem() { Project = this, ItemID = RootItemId };
		}
	}

	#endregion

	#region IClangJalsaVioCompatibleProjectHost Members

	IClangJalsaVioCompatibleProject IClangJalsaVioCompatibleProjectHost.Project
	{
		get
		{
			// Uses the entity itself if it is a jalsavio project, otherwise asks it as a host;
			// null if it is neither.
			IClangJalsaVioCompatibleProject p = _SourceEntity as IClangJalsaVioCompatibleProject;
			if (p == null)
			{
				IClangJalsaVioCompatibleProjectHost h = _SourceEntity as IClangJalsaVioCompatibleProjectHost;
				if (h == null)
					return null;
				p = h.Project;
			}
			return p;
		}
	}

	#endregion

	#region IOleServiceProvider Members

	private class NullServiceProvider : Microsoft.VisualStudio.OLE.Interop.IServiceProvider
	{
		readonly VsProjectNode _Hierarchy;

		public NullServiceProvider(VsProjectNode hierarchy)
		{
			_Hierarchy = hierarchy;
		}

		/// <summary>
		/// Every query fails with E_FAIL and a zero pointer, whatever service is asked for.
		/// </summary>
		public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
		{
			ppvObject = IntPtr.Zero;
			return VSConstants.E_FAIL;
		}
	}
	#endregion

	private class ActiveConfigSource : ProjectConfigurationSupport.IConfigurationSource
	{
		readonly VsProjectNode _Project;

		public ActiveConfigSource(VsProjectNode project)
		{
			_Project = project;
		}

		public ProjectConfiguration Configuration
		{
			get
			{
				// Reads the backend's active configuration at each access; null when there is no
				// backend.
				return _Project.ProjectBackend?.ActiveConfiguration;
			}
		}
	}

	private class ActionDisposable : IDisposable
	{
		readonly Action _Action;

		public ActionDisposable(Action action)
		{
			_Action = action;
		}

		/// <summary>
		/// Runs the stored action on every Dispose call. Exceptions are logged instead of thrown,
		/// so a failed after-notification does not abort the caller's cleanup.
		/// </summary>
		public void Dispose()
		{
			try
			{
				_Action();
			}
			catch (Exception ex)
			{
				LogHub.General.LogError(ex, "failed to complete an SCC-related operation");
			}
		}
	}

	private class BuildMessageTask : Task
	{
		readonly VsProjectNode _Project;
		readonly VisualGDB.Builder.ParsedBuildMessage _Message;

		public BuildMessageTask(VsProjectNode project, VisualGDB.Builder.ParsedBuildMessage message)
		{
			_Project = project;
			_Message = message;
			Text = message.EffectiveMessage;
			Line = message.Line - 1;
			Document = message.File;
			Priority = TaskPriority.High;
			IsTextEditable = false;
			IsCheckedEditable = false;
			CanDelete = false;
			Category = TaskCategory.BuildCompile;
		}

		protected override void OnNavigate(EventArgs e)
		{
			// Navigation uses the same zero-based line for both ends of the span.
			DocumentNavigator.Open(_Project.serviceProvider, _Message.File, new TextSpan { iStartLine = _Message.Line - 1, iEndLine = _Message.Line - 1 });
		}
	}

	public override int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider site)
	{
		// The base site is set first. Only a non-null site subscribes a listener to solution
		// update events, and the advise cookie is kept only in a local variable.
		int result = base.SetSite(site);

		if (site != null)
		{
			IVsSolutionBuildManager sol = GetService<SVsSolutionBuildManager, IVsSolutionBuildManager>();
			if (sol != null)
			{
				_EventReceiver = new SolutionUpdateListener(sol);
				uint cookie;
				sol.AdviseUpdateSolutionEvents(_EventReceiver, out cookie);
			}
		}

		return result;
	}

	public override int Close()
	{
		((IDisposable)_SourceEntity).Dispose();
		if (_ErrorList != null)
		{
			_ErrorList.SuspendRefresh();
			_ErrorList.Tasks.Clear();
			_ErrorList.ResumeRefresh();
			_ErrorList.Dispose();
			_ErrorList = null;
		}
		return base.Close();
	}

	private class SolutionUpdateListener : IVsUpdateSolutionEvents
	{
		private IVsSolutionBuildManager vsSolutionBuildManager;

		public SolutionUpdateListener(IVsSolutionBuildManager vsSolutionBuildManager)
		{
			this.vsSolutionBuildManager = vsSolutionBuildManager;
		}

		public int UpdateSolution_Begin(ref int pfCancelUpdate)
		{
			return VSConstants.S_OK;
		}

		public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
		{
			return VSConstants.S_OK;
		}

		public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
		{
			return VSConstants.S_OK;
		}

		public int UpdateSolution_Cancel()
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Only this handler does work; the other update events just return S_OK. For one of these
		/// project nodes, it finds the active configuration and notifies it of a property change
		/// when it is a ConfigurationNode. Any exception from that notification is swallowed.
		/// </summary>
		public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
		{
			VsProjectNode hierarchy = pIVsHierarchy as VsProjectNode;
			if (hierarchy != null)
			{
				IVsProjectCfg[] configs = new IVsProjectCfg[1];
				int hr = vsSolutionBuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, configs);
				if (ErrorHandler.Succeeded(hr))
				{
					try
					{
						(configs[0] as ProjectConfigurationSupport.ConfigurationNode)?.OnPropertiesChanged();
					}
					catch
					{
					}
				}
			}
			return VSConstants.S_OK;
		}
	}

	private static class SccArrayMarshaller
	{
		/// <summary>
		/// Allocates a task-memory block of pointers, each pointing to its own task-memory Unicode
		/// string. For example, two strings on a 64-bit process take 16 bytes, with entries at
		/// offsets 0 and 8. Null input leaves the count at zero and the pointer zero.
		/// </summary>
		public static CALPOLESTR ToCoTaskStringArray(string[] strings)
		{
			CALPOLESTR result = new CALPOLESTR();
			if (strings != null)
			{
				int pointerSize = Marshal.SizeOf(typeof(IntPtr));
				result.cElems = (uint)strings.Length;
				result.pElems = Marshal.AllocCoTaskMem(strings.Length * pointerSize);
				for (int i = 0; i < strings.Length; i++)
					Marshal.WriteIntPtr(result.pElems, i * pointerSize, Marshal.StringToCoTaskMemUni(strings[i]));
			}
			return result;
		}

		/// <summary>
		/// Writes each flag as a 4-byte value into one task-memory block; null input yields an
		/// empty structure.
		/// </summary>
		public static CADWORD ToCoTaskFlagArray(tagVsSccFilesFlags[] flags)
		{
			CADWORD result = new CADWORD();
			if (flags != null)
			{
				int elementSize = Marshal.SizeOf(typeof(uint));
				result.cElems = (uint)flags.Length;
				result.pElems = Marshal.AllocCoTaskMem(flags.Length * elementSize);
				for (int i = 0; i < flags.Length; i++)
					Marshal.WriteInt32(result.pElems, i * elementSize, (int)flags[i]);
			}
			return result;
		}
	}

	#region IPersistFileFormat Members

	public int GetClassID(out Guid pClassID)
	{
		pClassID = _ClassID;
		return VSConstants.S_OK;
	}

	int IPersistFileFormat.IsDirty(out int pfIsDirty)
	{
		// The dirty flag is reported as 1 or 0.
		pfIsDirty = IsDirty? 1: 0;
		return VSConstants.S_OK;
	}

	public int InitNew(uint nFormatIndex)
	{
		return VSConstants.S_OK;
	}

	public int Load(string pszFilename, uint grfMode, int fReadOnly)
	{
		(_SourceEntity as PersistentEntity)?.FileNameChanged(pszFilename);
		OnLoaded();
		return VSConstants.S_OK;
	}

	private void OnLoaded()
	{
		SccInformation scc = (_SourceEntity as SourceControlEntity)?.GetSccInformation();
		// Registration is skipped when the entity has no SCC information or when the field already
		// holds the SCC manager. If the service is missing, the field stays null and a later load
		// retries. After a registration failure the field stays set, so no retry happens.
		if (scc == null || _SccProjectname != null)
			return;
		try
		{
			_SccProjectname = GetService<SVsSccManager, IVsSccManager2>();
			if (_SccProjectname != null)
				ErrorHandler.ThrowOnFailure(_SccProjectname.RegisterSccProject(this, scc.ProjectName, scc.AuxPath, scc.LocalPath, scc.Provider));
		}
		catch(Exception ex)
		{
			LogHub.General.LogError(ex, "failed to register project with Source Control");
		}
	}

	public int Save(string pszFilename, int fRemember, uint nFormatIndex)
	{
		PersistentEntity entity = _SourceEntity as PersistentEntity;
		// Entities that are not persistent get UnsupportedResult; a nonzero fRemember is passed on
		// as true.
		if (entity == null)
			return UnsupportedResult;
		entity.Save(pszFilename, fRemember != 0);
		return VSConstants.S_OK;
	}

	public int SaveCompleted(string pszFilename)
	{
		return VSConstants.S_OK;
	}

	public int GetCurFile(out string ppszFilename, out uint pnFormatIndex)
	{
		ppszFilename = _SourceEntity.GetFullPath();
		// The format index is always 0, matching the empty format list.
		pnFormatIndex = 0;
		return VSConstants.S_OK;
	}

	public int GetFormatList(out string ppszFormatList)
	{
		ppszFormatList = "";
		return VSConstants.S_OK;
	}

	#endregion

	#region IComParameters Members

	/// <summary>
	/// A non-persistent entity is never dirty.
	/// </summary>
	public bool IsDirty => (_SourceEntity as PersistentEntity)?.IsModified() ?? false;

	public override RemoteFileAccessManager RemoteFileAccess => _SourceEntity.GetRemoteFileAccess();
	#endregion

	#region IVsProject Members

	public int RemoveItem(uint dwReserved, uint itemid, out int pfResult)
	{
		// Removal is always refused, with pfResult set to 0.
		pfResult = 0;
		return FailureResult;
	}

	public int ReopenItem(uint itemid, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr docDataExisting, out IVsWindowFrame ppWindowFrame)
	{
		// The root item reopens the project file itself through the path-based OpenItem; that
		// call's result is not passed on and S_OK is returned. Other items go through OpenDocument
		// with user scope.
		if (itemid == RootItemId)
		{
			OpenItem(_SourceEntity.GetFullPath(), 0, ref rguidEditorType, pszPhysicalView, ref rguidLogicalView, docDataExisting, out ppWindowFrame);
			return VSConstants.S_OK;
		}
		else return OpenItem(itemid, ref rguidLogicalView, docDataExisting, out ppWindowFrame);
	}
	#endregion

	public ProjectItem CreateNode(ProjectFileDirectory fileInfo, bool showErrorIfMissing)
	{
		return ProjectBackend.CreateNode(this, fileInfo, showErrorIfMissing);
	}

	public string ReadFileContent(ProjectFileDirectory fi)
	{
		try
		{
			// The file named by the moniker sink is read first; any failure there falls back to
			// reading the file directly.
			string mk = _Hierarchy.GetFileNameForMonikerSink(fi);
			if (mk != null)
				return System.IO.File.ReadAllText(mk);
		}
		catch
		{
		}

		if (fi.Type == ProjectFileDirectory.Types.File)
			return System.IO.File.ReadAllText(fi.File);
		else
		{
			if (RemoteFileAccess == null)
				throw new Exception("No remote file access manager to read " + fi.File);

			using (AppContext.TemporaryFile tf = AppContext.CreateTemporaryFile())
			{
				RemoteFileAccess.ReadFileIfExists(fi.File, tf.Path);
				return System.IO.File.ReadAllText(tf.Path);
			}
		}
	}

	public void RefreshMatching(Func<ProjectFileNode, bool> filter)
	{
		// A null filter selects every open file, including files without a node. Otherwise only
		// files whose node passes the filter are selected. The list is materialized before any
		// document is closed, and documents with a zero cookie are left open.
		var pairs = _Hierarchy.OpenFiles.Select(PairWithNode).Where(d => filter == null || (d.Second != null && filter(d.Second))).ToArray();
		foreach (var pair in pairs)
			if (pair.First.Cookie != 0)
				_Hierarchy.CloseDocument(this, pair.First);
	}

	protected override void OnItemChanged(uint itemid, ProjectFileNode node, ProjectFileDirectory fileInfo, string name)
	{
		// The base handling runs before the backend is told about the change.
		base.OnItemChanged(itemid, node, fileInfo, name);
		ProjectBackend.NotifyItemChanged(fileInfo, name);
	}

	public void ShowFile(ProjectFileDirectory fileInfo)
	{
		DocumentNavigator.Open(serviceProvider, fileInfo.File, null);
	}

	public int SccGlyphChanged(int cAffectedNodes, uint[] rgitemidAffectedNodes, VsStateIcon[] rgsiNewGlyphs, uint[] rgdwNewSccStatus)
	{
		// Relays the first cAffectedNodes entries, so all three arrays must hold at least that
		// many elements.
		for (int i = 0; i < cAffectedNodes; i++)
			RelayChildStateChangeToShell(rgitemidAffectedNodes[i], rgsiNewGlyphs[i], rgdwNewSccStatus[i]);
		return VSConstants.S_OK;
	}

	protected override VsStateIcon GetSccIcon(ProjectFileNode node)
	{
		// No glyph is shown without an SCC manager or for items that are not local files. The
		// file's path goes through directory registration before its glyph is queried.
		if (_SccProjectname == null)
			return 0;
		ProjectFileDirectory di = node.GetFileInfo();

		if (di.Type != ProjectFileDirectory.Types.File)
			return 0;

		string[] paths = new string[] { di.File };
		VsStateIcon[] glyphs = new VsStateIcon[1];
		uint[] ffs = new uint[1];
		RegisterDirectoryWithSourceControl(di.File, null);
		if (ErrorHandler.Succeeded(_SccProjectname.GetSccGlyph(1, paths, glyphs, ffs)))
			return glyphs[0];
		else
			return 0;
	}

	public int SetSccLocation(string pszSccProjectName, string pszSccAuxPath, string pszSccLocalPath, string pszProvider)
	{
		// The location is stored only on entities that handle source control, but S_OK is returned
		// either way.
		if(_SourceEntity is SourceControlEntity cm)
			cm.SetSccInformation(new SccInformation { ProjectName = pszSccProjectName, AuxPath = pszSccAuxPath, LocalPath = pszSccLocalPath, Provider = pszProvider });
		return VSConstants.S_OK;
	}

	public int GetSccFiles(uint itemid, CALPOLESTR[] pCaStringsOut, CADWORD[] pCaFlagsOut)
	{
		// A local file yields one path with flag 0; any other item yields zero-count arrays. Each
		// caller-supplied output array must have at least one element.
		ProjectFileDirectory fi = GetProjectFileNodeTask(itemid, true).GetFileInfo();
		if (fi.Type == ProjectFileDirectory.Types.File)
		{
			pCaStringsOut[0] = SccArrayMarshaller.ToCoTaskStringArray(new string[] { fi.File });
			pCaFlagsOut[0] = SccArrayMarshaller.ToCoTaskFlagArray(new tagVsSccFilesFlags[] { 0 });
		}
		else
		{
			pCaStringsOut[0] = SccArrayMarshaller.ToCoTaskStringArray(null);
			pCaFlagsOut[0] = SccArrayMarshaller.ToCoTaskFlagArray(null);
		}
		return VSConstants.S_OK;
	}

	public int GetSccSpecialFiles(uint itemid, string pszSccFile, CALPOLESTR[] pCaStringsOut, CADWORD[] pCaFlagsOut)
	{
		return UnsupportedResult;
	}

	public override int ParseCanonicalName(string name, out uint itemid)
	{
		// A known name returns its existing cookie. Otherwise, if the entity accepts new files, an
		// id is created: a name containing "://" becomes a remote file and a plain path a local
		// one. A zero id means failure.
		itemid = PotentialFileNameToCookie(name);
		if (itemid != 0)
			return VSConstants.S_OK;

		if (_SourceEntity.SupportsFileAddition())
			itemid = EnsureFileNodeIDValid(new ProjectFileDirectory(name, name.Contains("://") ? ProjectFileDirectory.Types.RemoteFile : ProjectFileDirectory.Types.File));

		if (itemid == 0)
			return FailureResult;

		return VSConstants.S_OK;
	}

	private void OnItemEvent(object sender, ItemEventArgs args)
	{
		ProcessItemEvent(args.Item, args.Value);
	}

	private void HandleSaveRequest(object sender, EventArgs e)
	{
		SaveProjectElement();
	}

	private Pair<VisualStudioIntegrationManager.OpenedFileInfo, ProjectFileNode> PairWithNode(VisualStudioIntegrationManager.OpenedFileInfo file)
	{
		// The paired node is null when the opened file's item has no node.
		return new Pair<VisualStudioIntegrationManager.OpenedFileInfo, ProjectFileNode>(file, GetProjectFileNodeTask(file.ItemID, false));
	}
}
