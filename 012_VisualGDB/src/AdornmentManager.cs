using System;
using System.Collections.Generic;
using GalleRio;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The language-specific extension attached to an open source file: it reacts to typing, copying
/// and caret moves, serves the language's own editor commands and actions, formats text and
/// supplies completion triggers and suggestions. a_2 attaches it to its buffer host (null
/// detaches it), g1_2 tells it that the buffer was loaded with unsaved changes, j1_2 reports the
/// completion trigger for the text before the caret and h_2 gives word suggestions.
/// </summary>
internal interface AdornmentManager : ISourceFileHandler
{
	void a_2(IFileExtensionHost host);

	void g1_2(IVsTextLines buffer);

	ColorSpan j1_2(TextSource source, string textBeforeCaret);

	string[] h_2(IVsTextLines lines, EditableBuffer buffer, int line, int start, int end);

	void AttachToCodeWindow(IVsCodeWindow codeWindow, bool attach);

	void OnViewFocused(IVsTextView view);

	void OnCaretLineChanged(IVsTextView view, EditableBuffer buffer, int line);

	/// <summary>Called before a character is typed; setting handled stops the default processing.</summary>
	void BeforeTypeChar(IVsTextView view, char ch, EditableBuffer buffer, ref bool handled);

	void AfterTypeChar(IVsTextView view, char ch, EditableBuffer buffer);

	/// <summary>True when the extension handled a paste itself; pasteDefault does the normal paste.</summary>
	bool TryHandleClipboardCommand(IVsTextView view, EditableBuffer buffer, System.Threading.ThreadStart pasteDefault);

	/// <summary>Called before copy or cut; the state is handed back to AfterCopy.</summary>
	void BeforeCopy(IVsTextView view, EditableBuffer buffer, out object copyState);

	void AfterCopy(IVsTextView view, EditableBuffer buffer, object copyState);

	bool IsActionAvailable(EditorAction action, IVsTextView view, EditableBuffer buffer);

	void ExecuteAction(EditorAction action, IVsTextView view, EditableBuffer buffer, ICodeMapProvider codeMap);

	/// <summary>The command set of the language's own editor commands.</summary>
	Guid GetCommandSetGuid();

	int QueryOwnCommandStatus(IVsTextView view, EditableBuffer buffer, uint commandId);

	int ExecuteOwnCommand(IVsTextView view, EditableBuffer buffer, uint commandId, uint options, IntPtr input, IntPtr output);

	/// <summary>The snippet language of the file, or Guid.Empty when snippets are not supported.</summary>
	Guid GetSnippetLanguage();

	/// <summary>The edits that format the span, and where the caret should go afterwards.</summary>
	IEnumerable<KeyValuePair<TextSpan, string>> ComputeFormattingEdits(IVsTextView view, EditableBuffer buffer, TextSpan span, FormatOptions options, out SourceRange? caretRange);

	SourceRange GetWordRange(IVsTextView view, EditableBuffer buffer, ZalmeZa.SourceCoordinates position);

	// The members below are called by the source object (CodeSource) and the language service
	// wrapper (DravidorLanguageService) under these names. The engine's per-file handler
	// (ISourceFileHandler) does the same jobs: d1_2/b1_2 its code map (the annotation cache) and smart tags, e1_2
	// TryAdjustSpan, g_2 RequestParse, y_2 ReportChange, f_2 OnPositionChanged,
	// CheckExternalModifications CheckDirty, OnActivate ShouldHandle, WarmupParser CanApply.

	/// <summary>The file's annotation cache (what the over-line adornments show), or null.</summary>
	AnnotationCache d1_2();

	/// <summary>The file's smart tag manager, or null when the extension offers no smart tags.</summary>
	IUniversalSmartTagManager b1_2();

	/// <summary>
	/// Adjusts the span that is about to be commented (comment set) or uncommented; false leaves
	/// the span to the editor's default handling.
	/// </summary>
	bool e1_2(EditableBuffer buffer, ref TextSpan span, bool comment);

	/// <summary>Tells the extension that a parse for the reason is starting at the position; changeCount is the buffer's change count.</summary>
	void g_2(Microsoft.VisualStudio.Package.ParseReason reason, int changeCount, int line, int column, EditableBuffer buffer);

	/// <summary>Reports an edit as start, old end and new end; final is false while more parts of the same edit follow.</summary>
	void y_2(EditableBuffer buffer, ZalmeZa.SourceCoordinates start, ZalmeZa.SourceCoordinates oldEnd, ZalmeZa.SourceCoordinates newEnd, bool final);

	/// <summary>The caret has moved to the position (reported once per command that moved it).</summary>
	void f_2(IVsTextView view, EditableBuffer buffer, ZalmeZa.SourceCoordinates position);

	/// <summary>True when the extension matches braces itself (through a background parse).</summary>
	bool q_2();

	/// <summary>
	/// The indentation for the line when Enter was pressed, or null to leave it to the editor;
	/// lineToInsert is a line to insert at the caret first (null for none).
	/// </summary>
	string w_2(IVsTextView view, EditableBuffer buffer, int line, int indentSize, bool insertTabs, out string lineToInsert);

	/// <summary>Called after the file was saved; rescheduled tells whether the extension wants a reparse.</summary>
	void CheckExternalModifications(out bool rescheduled);

	/// <summary>The view became active; changed tells whether the file must be parsed again.</summary>
	void OnActivate(IVsTextView view, out bool changed);

	/// <summary>True when the file may be re-attached to its backend (a reparse of all files asks each).</summary>
	bool AllowShutdownOnTimeout();

	/// <summary>True when the change (of project settings or sources) concerns this file, so it must be parsed again.</summary>
	bool WarmupParser(SourceChangeInfo change);
}
