/*
 * Shows the project settings of a ProjectDocumentHost in a document window and reports itself to
 * the shell as a document that is never dirty. The constructor builds the view model and registers
 * this pane as the project's editor, and OnClose unregisters it. Save does nothing, and
 * SaveDocData only reports the project's full path.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel;
using System.Windows.Forms;
using EnvDTE;
using VisualGDB.Common_GUI.WPF;

internal class ProjectPropertiesDesigner : DocumentPane, IProjectSettingsHost
{
	readonly ProjectPropertiesControl3 _Control = new ProjectPropertiesControl3();
	readonly DTE _Project;
	IWin32Window _WindowFrame;
	ProjectDocumentHost _BackendProject;

	public ProjectPropertiesDesigner(System.IServiceProvider serviceProvider, ProjectDocumentHost project, Type serializableClass, string fileExtension) : base(serviceProvider, serializableClass, fileExtension)
	{
		_Project = (DTE)serviceProvider.GetService(typeof(DTE));
		_BackendProject = project;
		var pcc = new ProjectPropertiesModelBuilder(_BackendProject, null);
		_Control.Model = pcc.GetViewModel();
		_BackendProject.SetEditor(this);
		Content = _Control;
		_WindowFrame = null;
	}

	public override IWin32Window OwnerWindow => _WindowFrame;

	private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// Only a change to unsaved notifies the backend project; a change back to saved is not
		// reported.
		if (e?.PropertyName == "Unsaved")
		{
			if (_Control.Model.Unsaved)
				_BackendProject.OnChanged();
		}
	}

	/// <summary>
	/// Uncommitted edits in the view model count as a pending reparse for the project host.
	/// </summary>
	bool IProjectSettingsHost.ReparsePending => _Control.Model.Unsaved;

	protected override void OnClose()
	{
		base.OnClose();
		_BackendProject.SetEditor(null);
	}

	protected override void LoadFile(string path)
	{
	}

	public override int IsDocDataDirty(out int pfDirty)
	{
		// Mark our document as not dirty, since we are always committing right away
		pfDirty = 0;
		return VSConstants.S_OK;
	}

	public override int Save(string pszFileName, int fRemember, uint nFormatIndex)
	{
		return VSConstants.S_OK;
	}

	public override int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
	{
		pbstrMkDocumentNew = _BackendProject.GetFullPath();
		pfSaveCanceled = 0;
		return VSConstants.S_OK;
	}

	void IProjectSettingsHost.PassLocationFilter(Action callback)
	{
		// Commits the pending model changes and passes the callback on to CommitChanges.
		_Control.Model.CommitChanges(false, null, null, callback);
	}
}
