/*
 * Supplies a Visual Studio editor for clang-format style files that shows a designer instead of
 * plain text. MapLogicalView sends the designer view and the default view to the one physical view
 * this factory accepts. CreateEditorInstance then wraps an existing or newly created text buffer
 * in a ClangFormatFrame. The built-in formatting style list is fetched lazily from the C++
 * language service and cached; while that list is missing, no designer is created.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using VisualGDB.Editors;
using VisualGDB.VSPackage;

[Guid("7C102884-7A6F-4CEE-B1F8-13788617EF8A")]
internal class ClangFormatEditorFactory : EditorFactoryBase
{
	public const string ClangFormatFileName = ".clang-format";
	/// <summary>
	/// Physical view name that MapLogicalView hands out and CreateEditorInstance requires, so the
	/// two must stay equal.
	/// </summary>
	const string _EditorCaption = "Designer";

	protected override Microsoft.VisualStudio.Shell.WindowPane CreateWindowPane2(Microsoft.VisualStudio.Shell.ServiceProvider sp)
	{
		throw new NotSupportedException();
	}

	public override int MapLogicalView(ref Guid logicalView, out string physicalView)
	{
		if(logicalView == VSConstants.LOGVIEWID_Designer || logicalView == default(Guid))
		{
			physicalView = _EditorCaption;
			return VSConstants.S_OK;
		}
		return base.MapLogicalView(ref logicalView, out physicalView);
	}


	/// <summary>
	/// Built-in style names mapped to their values, with keys compared case-insensitively; null
	/// until a query succeeds.
	/// </summary>
	Dictionary<string, string> _StyleNames;
	public ClangFormatEditorFactory(VisualGDBPackageCommon package) : base(package)
	{
	}

	private void EnsureStyleNamesAreObtained()
	{
		if (_StyleNames == null)
		{
			// A failed query is logged and leaves the field null, so the next editor request
			// queries again.
			try
			{
				var svc = ServiceLocator.Instance.GetLanguageServiceProvider()?.GetCppLanguageService();
				var names = svc.GetBuiltinFormattingStyles();
				_StyleNames = names?.ToOverridingDictionary(x => x.Key, x => x.Value, StringComparer.InvariantCultureIgnoreCase);
			}
			catch (Exception ex)
			{
				Diagnostics2.Root.LogException(ex, "failed to query clang-format styles");
			}
		}
	}

	public override int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView, IVsHierarchy pvHier, uint itemid, IntPtr punkDocDataExisting, out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption, out Guid pguidCmdUI, out int pgrfCDW)
	{
		EnsureStyleNamesAreObtained();
		// Any other physical view, or a missing style list, rejects the request with every out
		// value cleared.
		if (pszPhysicalView != _EditorCaption || _StyleNames == null)
		{
			ppunkDocView = ppunkDocData = IntPtr.Zero;
			pbstrEditorCaption = null;
			pguidCmdUI = default(Guid);
			pgrfCDW = 0;
			return VSConstants.VS_E_UNSUPPORTEDFORMAT;
		}

		ppunkDocView = IntPtr.Zero;
		ppunkDocData = IntPtr.Zero;
		pguidCmdUI = GetType().GUID;
		pgrfCDW = 0;
		pbstrEditorCaption = null;

		IVsTextLines lines;
		if (punkDocDataExisting != IntPtr.Zero)
		{
			// Reused document data must be a text buffer; anything else is reported to the shell
			// as incompatible document data.
			lines = Marshal.GetObjectForIUnknown(punkDocDataExisting) as IVsTextLines;
			if (lines == null)
				return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
		}
		else
		{
			var sls = ServiceProvider.GetService(typeof(SLocalRegistry)) as ILocalRegistry;
			lines = RemoteSourceFileEditorFactory.CreateInstance(sls, typeof(VsTextBufferClass).GUID) as IVsTextLines ?? throw new Exception("Failed to create a VS text buffer");
			(lines as IObjectWithSite)?.SetSite(oleServiceProvider);
		}

		var fw = new ClangFormatFrame(ServiceProvider, lines, _StyleNames);
		ppunkDocView = Marshal.GetIUnknownForObject(fw);
		ppunkDocData = Marshal.GetIUnknownForObject(lines);
		pgrfCDW = 0;

		pbstrEditorCaption = "";

		return VSConstants.S_OK;
	}


}
