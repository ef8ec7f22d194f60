/*
 * Hosts the clang-format style designer in a document window and keeps it in step with the text
 * buffer underneath. A timer polls until the buffer reports a file path, then parses the text into
 * a configuration object for the editor control; later buffer edits only mark a reparse as
 * pending. When the user changes a setting, the controller's configuration is validated against
 * the current lines and the resulting edits are written back into the buffer. A counter stops
 * those writes from marking a reparse. The frame also lists open C/C++ documents so a style can be
 * applied to them.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using CppLanguageService;
using VisualGDB.Common_GUI.WPF;
using ZalmeZa;
using System.Windows.Threading;

internal class ClangFormatFrame : DocumentPane, IVsTextLinesEvents, ClangFormatEditorControl.IBackend
{
    readonly IVsTextLines _TextLines;
    readonly IVsPersistDocData _PersistDocData;
    readonly DispatcherTimer _FileReloadMonitor;
    readonly System.IServiceProvider _ServiceProvider;
    ClangFormatEditorControl _EditorControl;

    /// <summary>
    /// Subscribes this frame to the buffer's line events through its COM connection point, and
    /// starts a 100 ms timer that keeps firing until the buffer has a file behind it.
    /// </summary>
    public ClangFormatFrame(System.IServiceProvider serviceProvider, IVsTextLines textLines, Dictionary<string, string> builtInStyles) : base(serviceProvider, typeof(ClangFormatEditorFactory), ClangFormatEditorFactory.ClangFormatFileName)
    {
        _TextLines = textLines ?? throw new Exception("Cannot create clang-format frame without a lines object");
        Guid g = typeof(IVsTextLinesEvents).GUID;
        ((IConnectionPointContainer)textLines).FindConnectionPoint(ref g, out var cp);
        cp.Advise(this, out var dwCookie);
        _PersistDocData = textLines as IVsPersistDocData
            ?? throw new Exception("Cannot create clang-format frame without a document data object");

        _FileReloadMonitor = new DispatcherTimer();
        _FileReloadMonitor.Interval = TimeSpan.FromMilliseconds(100);
        _FileReloadMonitor.Tick += CheckFileReloadedOrNewLoaded;
        _FileReloadMonitor.Start();

        _BuiltInStyles = builtInStyles;
        _ServiceProvider = serviceProvider;
        _EditorControl = new ClangFormatEditorControl(this);
        _EditorControl.OpenAsTextClicked += _EditorControl_OpenAsTextClicked;
        _EditorControl.ReparseRequested += _EditorControl_ReparseRequested;
        _EditorControl.Controller.SettingChanged += Controller_SettingChanged;
        Content = _EditorControl;
        _WindowFrame = null;
	}

	private void Controller_SettingChanged(object sender, EventArgs e)
	{
        try
        {
            // Raised while writing back so that OnChangeLineText does not mark a reparse for this
            // frame's own edits; the finally block lowers it again even when an edit throws.
            _SkipUpdatesCount++;
            var re = _EditorControl.Controller.GetConfigurationObjectForSaving();
            var oldLines = LineEndings.EnumerateLines(_TextLines);
            _EditorControl.Controller.ReparsePending = false;
            var edits = new ClangFormatYamlParser(oldLines).Validate(re);
            var ops1 = Enumerable.Reverse(edits).OrderByDescending(x => x.Line).ThenBy(x => x.GetSortPriority()).ToArray();
            int lastDeletedLine = -1;
            // New keys copy the indentation of the buffer's first line.
            var leadingSpace = LineEndings.GetLeadingSpace(_TextLines, 0);
            foreach (var x in ops1)
            {
                switch (x.Kind)
                {
                    case ClangFormatYamlParser.MessageKind.Removed:
                        {
                            // A second removal of the line just deleted is skipped; applying it
                            // would delete the line that moved up into that position.
                            if (lastDeletedLine == x.Line)
                                continue;

                            LineEndings.ReplaceLines(_TextLines, new SourceCoordinates(x.Line, 0), new SourceCoordinates(x.Line + 1, 0), "");
                            lastDeletedLine = x.Line;
                            break;
                        }
                    case ClangFormatYamlParser.MessageKind.Changed:
                        {
                            // Replaces all of the old text on the line and leaves its line ending
                            // in place.
                            LineEndings.ReplaceLines(_TextLines, new SourceCoordinates(x.Line, 0), new SourceCoordinates(x.Line, oldLines[x.Line].Length), x.Text);
                            break;
                        }
                    case ClangFormatYamlParser.MessageKind.Added:
                        {
                            // Appends a line break, the indentation and the new text at the end of
                            // the line, so the new entry lands on its own line right after x.Line.
                            LineEndings.ReplaceLines(_TextLines, new SourceCoordinates(x.Line, oldLines[x.Line].Length), new SourceCoordinates(x.Line, oldLines[x.Line].Length), LineEndings.GetLineEnding(_TextLines, x.Line) + leadingSpace + x.Text);
                            break;
                        }
                }
            }
        }
        catch (Exception ex)
		{
            ErrorReporter2.ReportException(ex);
		}
        finally
        {
            _SkipUpdatesCount--;
        }
	}

	/// <summary>
	/// Runs on each timer tick and on each reparse request. If the buffer lacks IPersistFileFormat,
	/// or has no current file yet, it returns and the timer keeps polling. Once a path exists, the
	/// text is parsed and polling stops, so later calls only reparse.
	/// </summary>
	private void CheckFileReloadedOrNewLoaded(object sender, EventArgs e)
    {
        Microsoft.VisualStudio.Shell.Interop.IPersistFileFormat persistFileFormat = _TextLines as Microsoft.VisualStudio.Shell.Interop.IPersistFileFormat;
        string currentFilePath = null;
        uint currentFormat = 0;
        if (!ErrorHandler.Succeeded(persistFileFormat != null ? persistFileFormat.GetCurFile(out currentFilePath, out currentFormat) : -1))
            return;

        if (currentFilePath != null)
        {
            OnFileLoaded(currentFilePath, _TextLines);
            _FileReloadMonitor.Stop();
        }
    }

    private void OnFileLoaded(string path, IVsTextLines lines)
    {
        try
        {
            // Parsing reads the buffer's text rather than the file on disk, so unsaved edits are
            // included.
            var oldLines = LineEndings.EnumerateLines(_TextLines);
            _EditorControl.Controller.ReparsePending = false;
            ClangFormatYamlParser engine = new ClangFormatYamlParser(oldLines);
            var go = engine.ToDocument();
            _EditorControl.Controller.AttachConfigurationObject(go);
        }
        catch (Exception ex)
		{
            ErrorReporter2.ReportException(ex);
		}
    }

    private void _EditorControl_OpenAsTextClicked(object sender, EventArgs e)
    {
        try
        {
            // Opens the same file in the standard code view.
            var path = DravidorLanguageService.GetDocumentPath(_TextLines);
            VsShellUtilities.OpenDocument(_ServiceProvider, path, VSConstants.LOGVIEWID_Code, out IVsUIHierarchy hierarchy, out uint itemId, out IVsWindowFrame frame);
        }
        catch (Exception ex)
        {
            ErrorReporter2.ReportException(ex);
        }
    }

    private void _EditorControl_ReparseRequested(object sender, EventArgs e)
    {
        try
        {
            CheckFileReloadedOrNewLoaded(null, null);
        }
        catch (Exception ex)
        {
            ErrorReporter2.ReportException(ex);
        }
    }

    protected override void LoadFile(string path) { throw new NotSupportedException(); }

    readonly System.Windows.Forms.IWin32Window _WindowFrame;
    public override System.Windows.Forms.IWin32Window OwnerWindow => _WindowFrame;

    readonly Dictionary<string, string> _BuiltInStyles;
    public Dictionary<string, string> BuiltInStyles => _BuiltInStyles;

    public string StyleFilePath => DravidorLanguageService.GetDocumentPath(_TextLines);

    public void OnChangeLineAttributes(int iLine, int iNewState)
    {
    }

    /// <summary>
    /// Nesting depth of this frame's own buffer edits; buffer changes request a reparse only while
    /// it is zero.
    /// </summary>
    int _SkipUpdatesCount;
    public void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
    {
        if (_SkipUpdatesCount == 0)
            _EditorControl.Controller.ReparsePending = true;
    }

    /// <summary>
    /// Adapter that lets the editor control apply a style to one open document.
    /// </summary>
    class RunningDocument : ClangFormatEditorControl.IRunningDocument
    {
        readonly DravidorLanguageService _ServiceWrapper;
        readonly CppLanguageServiceObject _LanguageService;
        readonly RunningDocumentEntry _Document;

        public override string ToString()
        {
            return _Document.FilePath;
        }

        public RunningDocument(DravidorLanguageService serviceWrapper, CppLanguageServiceObject languageService, RunningDocumentEntry document)
        {
            _ServiceWrapper = serviceWrapper;
            _LanguageService = languageService;
            _Document = document;
        }


        /// <summary>
        /// Asks the language service to format the whole file with the given style text and applies
        /// the returned edits through the document's primary text view. A null result leaves the
        /// document untouched, while a missing source or code window manager throws.
        /// </summary>
        public void ApplyStyle(string text)
        {
            var source = (_ServiceWrapper.GetSource(_Document.TextLines) as CodeSource) ?? throw new Exception("Failed to locate the source object for the text buffer");
            var ccm = _ServiceWrapper.GetCodeWindowManagerForSource(source) ?? throw new Exception("Failed to get the code window manager for " + _Document.FilePath);
            ErrorHandler.ThrowOnFailure(ccm.CodeWindow.GetPrimaryView(out var textView));
            var edits = _LanguageService.FormatSourceFileUsingCustomStyle(source, _Document.FilePath, text);
            if (edits == null)
                return;
            source.ApplyTextEdits(edits, textView, null);
        }
    }


    public ClangFormatEditorControl.IRunningDocument[] GetRunningDocuments()
    {
        try
        {
            var languageService = (CppLanguageServiceObject)ServiceLocator.Instance.GetLanguageServiceProvider().GetCppLanguageService();
            var serviceWrapper = (DravidorLanguageService)languageService.ServiceWrapper;
            // Keeps only documents whose extension the C++ language service supports; a document
            // without a path is checked against an empty extension.
            var documents = serviceWrapper.EnumerateRunningDocuments().Where(d => languageService.IsSupportedFileExtension(Path.GetExtension(d.FilePath ?? ""))).ToArray();
            return documents.Select(d => (ClangFormatEditorControl.IRunningDocument)new RunningDocument(serviceWrapper, languageService, d)).ToArray();
        }
        catch (Exception ex)
        {
            ErrorReporter2.ReportException(ex);
            // After the report, callers receive null rather than an empty array.
            return null;
        }
    }

    public string GetStyleAsText()
    {
        // Lines are joined with CRLF, whatever endings the buffer itself uses.
        return string.Join("\r\n", LineEndings.EnumerateLines(_TextLines));
    }
}
