/*
 * Provides document panes that Visual Studio can load, reload, close and query through its
 * document persistence interfaces. DocumentPane.LoadDocData calls the subclass's LoadFile and
 * records the file name only when loading succeeds; ReloadDocData loads that stored name again and
 * Close clears it. Saving and dirty tracking do nothing by default and are left to subclasses.
 * ControlDocumentPane shows a WPF control as the pane content, and ActivatingDocumentPane creates
 * that control itself. TextBufferDocData is separate: it passes every persistence call on to a
 * text buffer and hands that buffer out.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

public abstract class DocumentPane : WindowPane, IVsPersistDocData, IPersistFileFormat
{
	string _FileName;
	/// <summary>
	/// The GUID of this type is what GetClassID and GetGuidEditorType both report.
	/// </summary>
	Type _EditorType;
	/// <summary>
	/// File extension used to build the format list; null gives no format list.
	/// </summary>
	string _Filter;

	protected abstract void LoadFile(string fileName);

	public string CurrentFile => _FileName;

	public DocumentPane(IServiceProvider sp, Type editorGuidType, string filter) : base(sp)
	{
		_EditorType = editorGuidType;
		_Filter = filter;
	}

	public virtual IEditorView GetEditorView()
	{
		return null;
	}

	/// <summary>The window that dialogs opened from the pane are owned by: by default the pane's own window.</summary>
	public virtual System.Windows.Forms.IWin32Window OwnerWindow => Window;

	public int Close()
	{
		// OnClose runs before the file name is cleared, so overrides of OnClose can still read
		// CurrentFile.
		OnClose();
		_FileName = null;
		return VSConstants.S_OK;
	}

	public int GetClassID(out Guid pClassID)
	{
		pClassID = _EditorType.GUID;
		return VSConstants.S_OK;
	}

	public int GetCurFile(out string ppszFilename, out uint pnFormatIndex)
	{
		ppszFilename = _FileName;
		pnFormatIndex = 0;
		return VSConstants.S_OK;
	}

	public int GetFormatList(out string ppszFormatList)
	{
		if (_Filter == null)
			ppszFormatList = null;
		else
			ppszFormatList = string.Format("Test Editor (*{0}){1}*{0}{1}{1}", _Filter, '\n');
		return VSConstants.S_OK;
	}

	public int GetGuidEditorType(out Guid pClassID)
	{
		pClassID = _EditorType.GUID;
		return VSConstants.S_OK;
	}

	public int InitNew(uint nFormatIndex)
	{
		return VSConstants.S_OK;
	}

	public int IsDirty(out int pfIsDirty)
	{
		// Unlike IsDocDataDirty, this is not virtual, so it reports clean even in panes that track
		// changes.
		pfIsDirty = 0;
		return VSConstants.S_OK;
	}

	public virtual int IsDocDataDirty(out int pfDirty)
	{
		pfDirty = 0;
		return VSConstants.S_OK;
	}

	public int IsDocDataReloadable(out int pfReloadable)
	{
		// The pane reports itself reloadable, and ReloadDocData loads the current file again.
		pfReloadable = 1;
		return VSConstants.S_OK;
	}

	public int Load(string pszFilename, uint grfMode, int fReadOnly)
	{
		return LoadDocData(pszFilename);
	}

	public int LoadDocData(string pszMkDocument)
	{
		try
		{
			// The file name is stored only after LoadFile returns, so a failed load leaves the
			// previous CurrentFile in place.
			LoadFile(pszMkDocument);
			_FileName = pszMkDocument;
			return VSConstants.S_OK;
		}
		catch (DocumentLoadException)
		{
			return VSConstants.E_FAIL;
		}
		catch (Exception ex)
		{
			ErrorReporter2.ReportException(ex);
			return VSConstants.E_FAIL;
		}
	}

	public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
	{
		return VSConstants.S_OK;
	}

	public int ReloadDocData(uint grfFlags)
	{
		// Loads the last successfully loaded file again through the same path, so the same
		// exception handling applies.
		return LoadDocData(_FileName);
	}

	public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
	{
		return VSConstants.S_OK;
	}

	public virtual int Save(string pszFilename, int fRemember, uint nFormatIndex)
	{
		// The base pane writes nothing; subclasses that persist data override this and call it
		// last.
		return VSConstants.S_OK;
	}

	public virtual int SaveCompleted(string pszFilename)
	{
		return VSConstants.S_OK;
	}

	public virtual int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
	{
		pbstrMkDocumentNew = null;
		pfSaveCanceled = 0;
		return VSConstants.S_OK;
	}

	public int SetUntitledDocPath(string pszDocDataPath)
	{
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Document data that passes every IVsPersistDocData call on to the wrapped text lines object
	/// and exposes that object as its text buffer.
	/// </summary>
	public class TextBufferDocData : VisualGDB.ComHelperBase, IVsPersistDocData, IVsTextBufferProvider
	{
		public readonly IVsTextLines TextLines;

		/// <summary>
		/// The cast is repeated on every call; it throws if the text lines object does not
		/// implement IVsPersistDocData.
		/// </summary>
		private IVsPersistDocData PersistDocData => (IVsPersistDocData)TextLines;

		public TextBufferDocData(IVsTextLines textLines)
		{
			TextLines = textLines;
		}

		public virtual int GetGuidEditorType(out Guid pClassID)
		{
			return PersistDocData.GetGuidEditorType(out pClassID);
		}

		public int IsDocDataDirty(out int pfDirty)
		{
			return PersistDocData.IsDocDataDirty(out pfDirty);
		}

		public int SetUntitledDocPath(string pszDocDataPath)
		{
			return PersistDocData.SetUntitledDocPath(pszDocDataPath);
		}

		public virtual int LoadDocData(string pszMkDocument)
		{
			return PersistDocData.LoadDocData(pszMkDocument);
		}

		public virtual int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
		{
			return PersistDocData.SaveDocData(dwSave, out pbstrMkDocumentNew, out pfSaveCanceled);
		}

		public virtual int Close()
		{
			return PersistDocData.Close();
		}

		public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
		{
			return PersistDocData.OnRegisterDocData(docCookie, pHierNew, itemidNew);
		}

		public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
		{
			return PersistDocData.RenameDocData(grfAttribs, pHierNew, itemidNew, pszMkDocumentNew);
		}

		public int IsDocDataReloadable(out int pfReloadable)
		{
			return PersistDocData.IsDocDataReloadable(out pfReloadable);
		}

		public int ReloadDocData(uint grfFlags)
		{
			return PersistDocData.ReloadDocData(grfFlags);
		}

		public int GetTextBuffer(out IVsTextLines ppTextBuffer)
		{
			ppTextBuffer = TextLines;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// The buffer is fixed when the object is built, so replacing or locking it is not
		/// supported.
		/// </summary>
		public int SetTextBuffer(IVsTextLines pTextBuffer)
		{
			return VSConstants.E_NOTIMPL;
		}

		public int LockTextBuffer(int fLock)
		{
			return VSConstants.E_NOTIMPL;
		}

		internal void SetLanguageService(Guid languageServiceId)
		{
			TextLines.SetLanguageServiceID(ref languageServiceId);
		}
	}
}

/// <summary>
/// A pane consisting of standard WPF panel.
/// </summary>
/// <typeparam name="TControl"></typeparam>
public abstract class ControlDocumentPane<TControl> : DocumentPane where TControl : System.Windows.UIElement
{
	protected readonly TControl Control;

	protected ControlDocumentPane(System.IServiceProvider sp, Type editorType, string filter, TControl wnd)
		: base(sp, editorType, filter)
	{
		Control = wnd;
		// The control becomes the WPF content of the pane, so it is what the pane displays.
		Content = Control;
	}

	public override IEditorView GetEditorView()
	{
		// The view is found only when the control itself implements IEditorView; otherwise the
		// result is null, as in the base class.
		return Control as IEditorView;
	}
}

public abstract class ActivatingDocumentPane<TControl> : ControlDocumentPane<TControl> where TControl : System.Windows.UIElement, new()
{
	/// <summary>
	/// The control is created by its parameterless constructor while the base constructor runs,
	/// before the derived constructor body.
	/// </summary>
	protected ActivatingDocumentPane(System.IServiceProvider sp, Type editorType, string filter)
		: base(sp, editorType, filter, new TControl())
	{
	}
}
