using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

/// <summary>
/// Makes the editor use the package's language services for the files they handle, whatever
/// language the IDE's own extension mapping gives them: makefiles get the makefile language
/// service, C/C++ files (by extension, and only those the C/C++ service's filter accepts) the C/C++
/// one. It sets the language of the documents already open and of every document as its first
/// window is shown.
/// </summary>
internal class LanguageServiceRegistry : IVsRunningDocTableEvents, IDisposable
{
	static LanguageServiceRegistry _Instance;

	Guid _MakefileLanguage, _DefaultLanguage, _CppLanguage;
	HashSet<string> _CppExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
	CppFilePathFilter _CppFilter;
	IVsRunningDocumentTable _Rdt;
	uint _RdtCookie;

	public static LanguageServiceRegistry GetInstance()
	{
		return _Instance ?? (_Instance = new LanguageServiceRegistry());
	}

	/// <summary>
	/// Sets the languages: makefileLanguage for makefiles, cppLanguage for files with one of the
	/// semicolon-separated cppExtensions that cppFilter (when given) accepts, and defaultLanguage
	/// for those it declines. Guid.Empty leaves such files to the IDE's own mapping.
	/// </summary>
	public void OverrideExtensionToLanguageGuids(IOleServiceProvider serviceProvider, Guid makefileLanguage, Guid defaultLanguage, Guid cppLanguage, string cppExtensions, CppFilePathFilter cppFilter)
	{
		_MakefileLanguage = makefileLanguage;
		_DefaultLanguage = defaultLanguage;
		_CppLanguage = cppLanguage;
		_CppFilter = cppFilter;
		_CppExtensions = new HashSet<string>((cppExtensions ?? "").Split(';').Select(e => e.Trim()).Where(e => e.Length > 0).Select(e => e.StartsWith(".") ? e : "." + e), StringComparer.InvariantCultureIgnoreCase);

		if (_Rdt == null && serviceProvider != null)
		{
			using (var provider = new ServiceProvider(serviceProvider))
				_Rdt = provider.GetService(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
			if (_Rdt != null)
				ErrorHandler.ThrowOnFailure(_Rdt.AdviseRunningDocTableEvents(this, out _RdtCookie));
		}

		ApplyToOpenDocuments();
	}

	void ApplyToOpenDocuments()
	{
		if (_Rdt == null || ErrorHandler.Failed(_Rdt.GetRunningDocumentsEnum(out var documents)) || documents == null)
			return;
		var cookies = new uint[1];
		while (documents.Next(1, cookies, out uint fetched) == VSConstants.S_OK && fetched == 1)
			ApplyToDocument(cookies[0]);
	}

	void ApplyToDocument(uint docCookie)
	{
		IntPtr docData = IntPtr.Zero;
		try
		{
			if (ErrorHandler.Failed(_Rdt.GetDocumentInfo(docCookie, out _, out _, out _, out string path, out _, out _, out docData)) || docData == IntPtr.Zero)
				return;
			var language = ChooseLanguage(path);
			if (language == null)
				return;

			object obj = Marshal.GetObjectForIUnknown(docData);
			var buffer = obj as IVsTextBuffer;
			if (buffer == null && obj is IVsTextBufferProvider provider && ErrorHandler.Succeeded(provider.GetTextBuffer(out var lines)))
				buffer = lines;
			if (buffer == null)
				return;

			Guid wanted = language.Value;
			if (ErrorHandler.Succeeded(buffer.GetLanguageServiceID(out var current)) && current == wanted)
				return;
			buffer.SetLanguageServiceID(ref wanted);
		}
		catch (Exception ex)
		{
			ErrorReporter2.LogHandledException(ex);
		}
		finally
		{
			if (docData != IntPtr.Zero)
				Marshal.Release(docData);
		}
	}

	/// <summary>The language the file should use, or null to leave it to the IDE.</summary>
	internal Guid? ChooseLanguage(string path)
	{
		if (string.IsNullOrEmpty(path))
			return null;
		string name = Path.GetFileName(path);
		string ext = Path.GetExtension(path);

		bool isMakefile = name.Equals("Makefile", StringComparison.InvariantCultureIgnoreCase)
			|| name.Equals("GNUmakefile", StringComparison.InvariantCultureIgnoreCase)
			|| name.EndsWith(Dravidor.LanguageServices.MakefileLanguageService.Extension1, StringComparison.InvariantCultureIgnoreCase)
			|| ext.Equals(Dravidor.LanguageServices.MakefileLanguageService.Extension2, StringComparison.InvariantCultureIgnoreCase)
			|| ext.Equals(Dravidor.LanguageServices.MakefileLanguageService.Extension3, StringComparison.InvariantCultureIgnoreCase);
		if (isMakefile)
			return _MakefileLanguage == Guid.Empty ? (Guid?)null : _MakefileLanguage;

		if (_CppLanguage == Guid.Empty || !_CppExtensions.Contains(ext))
			return null;
		if (_CppFilter == null || _CppFilter(path))
			return _CppLanguage;
		return _DefaultLanguage == Guid.Empty ? (Guid?)null : _DefaultLanguage;
	}

	public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
	{
		if (fFirstShow != 0)
			ApplyToDocument(docCookie);
		return VSConstants.S_OK;
	}

	public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining) => VSConstants.S_OK;
	public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining) => VSConstants.S_OK;
	public int OnAfterSave(uint docCookie) => VSConstants.S_OK;
	public int OnAfterAttributeChange(uint docCookie, uint grfAttribs) => VSConstants.S_OK;
	public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame) => VSConstants.S_OK;

	public void Dispose()
	{
		if (_Rdt != null && _RdtCookie != 0)
			_Rdt.UnadviseRunningDocTableEvents(_RdtCookie);
		_RdtCookie = 0;
		_Rdt = null;
	}
}
