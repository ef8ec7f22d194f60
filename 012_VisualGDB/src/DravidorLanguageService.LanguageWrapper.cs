using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio.CppEngine;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// The service as the engine's language services reach their host (ILanguageWrapper): each member
/// goes to the service's own member that does the job under its package name.
/// </summary>
internal partial class DravidorLanguageService : ILanguageWrapper
{
	ILanguageService ILanguageWrapper.Language { get { return m_SourceTreeWrapper; } }
	bool ILanguageWrapper.IsOwnedWindow(IntPtr hwnd) { return ApplyWindowTheme(hwnd); }
	IFontsAndColorsReader ILanguageWrapper.FontsAndColors { get { return fontsAndColorsReader; } }
	string ILanguageWrapper.GetFilePathForLines(IVsTextLines lines) { return GetFilePath(lines); }

	// The display switches are the error list's filter: errors, warnings and messages.
	void ILanguageWrapper.SetViewOptions(DisplayOptions options) { ApplyErrorListOptions(new ErrorListOptions { ShowErrors = options.ShowLineNumbers, ShowWarnings = options.HighlightLine, ShowMessages = options.WordWrap }); }

	IVsTextView ILanguageWrapper.CreateTextView(string filePath, LineColumnRange range, bool activate)
	{
		// The engine's ranges hold the start column in EndLine and the end line in StartColumn, as
		// the LineColumnRange(line, column) constructor and GetLineColumn fill them.
		var span = range == null ? null : new CommentSpanState { StartLine = range.StartLine, StartIndex = range.EndLine, EndLine = range.StartColumn, EndIndex = range.EndColumn };
		return OpenDocumentAt(filePath, span, activate);
	}

	// Switches the open buffers of the filter's files from the old language service to the new one.
	void ILanguageWrapper.RegisterCommandHandler(Guid commandSet, Guid languageService, FileFilter filter, FileEventHandler handler)
	{
		ChangeLanguageServiceForBuffers(commandSet, languageService, filter == null ? null : new BufferFilter(filter), handler == null ? null : new BufferAction(handler));
	}

	void ILanguageWrapper.SetFilterHandler(FileFilter filter, FileEventHandler handler) { ForEachMatchingSource(filter == null ? null : new BufferFilter(filter), handler == null ? null : new BufferAction(handler)); }
	ISourceFileHandler ILanguageWrapper.GetDefaultFileHandler() { return GetActiveSource(); }
	ISourceFileHandler ILanguageWrapper.CreateFileHandler(string filePath) { return GetOpenDocumentState(filePath); }
	ITextBuffer ILanguageWrapper.GetTextAccessor(IVsTextView view) { return GetSourceFor(view); }
	bool ILanguageWrapper.IsInitialized { get { return Site != null; } }

	IEnumerable<OpenDocument> ILanguageWrapper.GetOpenDocuments()
	{
		return EnumerateRunningDocuments().Select(d => new OpenDocument { FilePath = d.Moniker, Cookie = d.ItemId, TextLines = d.Buffer });
	}

	GalleRio.GUI.ISmartNavigationBar ILanguageWrapper.CreateNavigationBar(IVsTextView view, IVsCodeWindow codeWindow, out IDisposable cleanup) { return CreateSmartNavigationBar(view, codeWindow, out cleanup); }

	// Paths compare as the service's own path set does: ignoring case.
	bool ILanguageWrapper.ArePathsEqual(string first, string second) { return StringComparer.InvariantCultureIgnoreCase.Equals(first, second); }

	GalleRio.IntelliSense.IImageListHolder ILanguageWrapper.GetImageListHolder() { return CreateImageListHolder(); }

	// The caret column in the last active view, and whether there is such a view.
	void ILanguageWrapper.GetCursorState(out int position, out bool visible)
	{
		int line;
		position = 0;
		visible = m_LastPreferredView != null && ErrorHandler.Succeeded(m_LastPreferredView.GetCaretPos(out line, out position));
	}

	void ILanguageWrapper.GetIndentationSettings(out int indentSize, out bool useTabs) { GetIndentAndTabs(out indentSize, out useTabs); }
	bool ILanguageWrapper.IsCompleting { get { return (GetSource(LastActiveTextView) as CodeSource)?.IsAnySessionActive() == true; } }

	// The service keeps no per-owner registrations; the open files are parsed again so that none stays with the owner's backend.
	void ILanguageWrapper.RemoveHandlers(object owner) { ReparseAll(false); }

	void ILanguageWrapper.RefreshState() { RefreshActiveSource(); }
	object ILanguageWrapper.GetPropertyValue(string name) { return GetDocumentExtensibilityObject(name); }
	void ILanguageWrapper.ReportTasks(string filePath, CommentBasedTaskCollection[] tasks) { UpdateCommentTasks(filePath, tasks); }
	void ILanguageWrapper.SetActiveState(bool active) { ReparseAll(active); }

	// The editor's tab settings: IsEnabled is "insert tabs", Width the tab size and Height the indent size.
	ViewPreferences ILanguageWrapper.Preferences { get { var prefs = Preferences; return new ViewPreferences { IsEnabled = prefs.InsertTabs, Width = prefs.TabSize, Height = prefs.IndentSize }; } }

	void ILanguageWrapper.ApplyProjectSettings(ProjectSettings settings) { ReparseMatching(new SourceChangeInfo()); }
	ISimpleSelectableEntity ILanguageWrapper.SelectEntityAt(System.Drawing.Point location, ISimpleSelectableEntity[] entities) { return SelectEntity(location, entities); }
}
