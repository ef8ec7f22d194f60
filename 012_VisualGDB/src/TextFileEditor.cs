/*
 * Provides two document panes: one edits a project's configuration settings, the other edits
 * integration test sets. ProjectSettingsPane finds the solution project that owns the opened
 * settings file and builds an edit model from that project's configuration options. It commits the
 * model and saves the project when Visual Studio asks it to save. TestSetEditorPane reads and
 * writes a test set as XML. It registers with a shared list of test set files, so that when any
 * save of its file is announced, the file is loaded again on the main thread. It can also start
 * recording a new test for the project that contains the file.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Windows.Forms;
using System.IO;
using EnvDTE;

class ProjectSettingsPane : DocumentPane
{
	VisualGDB.Common_GUI.WPF.ProjectPropertiesControl3 _Editor;
	EnvDTE.DTE _DTE;
	VisualGDB.VSPackage.VisualGDBPackageCommon _Package;
	IWin32Window _owner;
	ProjectHandle _PropertiesHolder;
	string document;
	/// <summary>
	/// Depth of SaveDocData calls in progress; while it is nonzero, a nested SaveDocData returns at
	/// once without saving again.
	/// </summary>
	int _InPropertiesSave;

	public ProjectSettingsPane(System.IServiceProvider sp, VisualGDB.VSPackage.VisualGDBPackageCommon pkg) : base(sp, typeof(SimpleWindowPaneFactory), ".vkrnlsettings")
	{
		_Editor = new VisualGDB.Common_GUI.WPF.ProjectPropertiesControl3();
		_DTE = (EnvDTE.DTE)sp.GetService(typeof(EnvDTE.DTE));
		_Package = pkg;
		Content = _Editor;
		_owner = null;
	}

	/// <summary>
	/// Always returns the field set to null in the constructor, so OwnerWindow is null for this
	/// pane too.
	/// </summary>
	public override IWin32Window Window => _owner;

	protected override void LoadFile(string fileName)
	{
		var document = ProjectSettingsLocator.FindProjectByConfigSettingsFile(_DTE, fileName);
		if (document.Project == null)
			throw new Exception("No project in the current solution corresponds to " + fileName + ". Cannot edit settings visually.");

		_PropertiesHolder = _Package.EnsureAddInIsInitialized(false).WrapProject(document.Project, true);
		// Options are read for the configuration and platform pair that matched the settings file.
		var model = _PropertiesHolder.GetConfigOptions(new ConfigurationKey(document.Configuration.ConfigurationName, document.Configuration.PlatformName), true);
		_Editor.Model = new VisualGDB.Common_GUI.Configuration_editors.ProjectPropertiesEditModel(model, false, null, null, null);
		this.document = fileName;
	}

	public override int IsDocDataDirty(out int pfDirty)
	{
		pfDirty = (_Editor?.Model?.Unsaved ?? false) ? 1 : 0;
		return VSConstants.S_OK;
	}

	void Save(string dest)
	{
		// Nothing is saved until LoadFile has succeeded, since only then is the project wrapper
		// set.
		if (_PropertiesHolder == null)
			return;
		_Editor?.Model?.CommitChanges(false, null, dest, null);
		// The model's changes are committed before the project is saved, so the project save
		// writes the updated options.
		ServiceLocator.Package.GetSolutionService().SaveProject(_PropertiesHolder.GetProject());
	}

	public override int Save(string pszFilename, int fRemember, uint nFormatIndex)
	{
		Save(pszFilename);
		return base.Save(pszFilename, fRemember, nFormatIndex);
	}

	public override int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
	{
		// Reports the path stored by LoadFile as the document name.
		pbstrMkDocumentNew = document;
		pfSaveCanceled = 0;

		if (_InPropertiesSave != 0)
			return VSConstants.S_OK;

		try
		{
			_InPropertiesSave++;
			Save(document);
		}
		finally
		{
			_InPropertiesSave--;
		}
		return VSConstants.S_OK;
	}
}

class TestSetEditorPane : ActivatingDocumentPane<VisualGDB.WPF.IntegrationTests.TestSetEditControl>
{
	VisualGDB.VSPackage.VisualGDBPackageCommon _Package;

	public const string TestsExtension = ".vkrnltests";

	public TestSetEditorPane(System.IServiceProvider sp, VisualGDB.VSPackage.VisualGDBPackageCommon pkg) : base(sp, typeof(SimpleWindowPaneFactory), ".vkrnlsettings")
	{
		_Package = pkg;
		Control.RecordNewTest += _Control_RecordNewTest;
		ServiceLocator.TestSetFiles.AddSaveHandler(RecordIntegrationTest_OnTestFileSaved);
	}

	private void RecordIntegrationTest_OnTestFileSaved(string obj)
	{
		ServiceLocator.InvokeInMainThread(new Action(() =>
		{
			// Save handlers receive every saved test set path, so only a case-insensitive match
			// with this pane's file causes a reload.
			if (CurrentFile != null && StringComparer.InvariantCultureIgnoreCase.Compare(obj, CurrentFile) == 0)
				LoadFile(CurrentFile);
		}));
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// Unregisters the handler, so the shared file list no longer holds or calls this pane once
		// it is disposed.
		ServiceLocator.TestSetFiles.RemoveSaveHandler(RecordIntegrationTest_OnTestFileSaved);
	}

	private void _Control_RecordNewTest(object sender, EventArgs e)
	{
		// Unsaved edits are written first, so that the recording command works from the file as it
		// is on disk.
		if (Control.IsUnsaved)
			Save(CurrentFile);

		EnvDTE.DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
		Microsoft.VisualStudio.Shell.Interop.IVsUIHierarchy pHierarchy;
		uint itemid;
		Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame;

		if (Microsoft.VisualStudio.Shell.VsShellUtilities.IsDocumentOpen(new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte), CurrentFile,
			Guid.Empty, out pHierarchy, out itemid, out ppWindowFrame))
		{
			if (pHierarchy != null)
			{
				object val = null;
				// The root item's extension object is the EnvDTE project when the hierarchy is a
				// project; otherwise recording is skipped.
				pHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out val);
				if (val is Project project)
					AddInController.RecordIntegrationTest.DoExecute(_Package.EnsureAddInIsInitialized(false), project, CurrentFile);
			}
		}
	}

	protected override void LoadFile(string fileName)
	{
		Control.BaseDir = Path.GetDirectoryName(fileName);
		// Replaces the whole test set shown by the control with the one read from the file;
		// BaseDir is the file's folder.
		Control.TestSet = BSPEngine.XmlTools.LoadObject<VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet>(fileName);
	}

	public override int IsDocDataDirty(out int pfDirty)
	{
		pfDirty = Control.IsUnsaved ? 1 : 0;
		return VSConstants.S_OK;
	}

	void Save(string dest)
	{
		var ts = Control.TestSet;
		if (ts == null || dest == null)
			return;
		BSPEngine.XmlTools.SaveObject(ts, dest);
		// Announcing the save also reaches this pane's own handler, so the pane then loads the
		// file it has just written.
		ServiceLocator.TestSetFiles.NotifySaved(dest);
		Control.IsUnsaved = false;
	}

	public override int Save(string pszFilename, int fRemember, uint nFormatIndex)
	{
		Save(pszFilename);
		return base.Save(pszFilename, fRemember, nFormatIndex);
	}

	public override int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
	{
		pbstrMkDocumentNew = CurrentFile;
		pfSaveCanceled = 0;
		Save(CurrentFile);
		return VSConstants.S_OK;
	}
}
