/*
 * Implements AdornmentManager explicitly on the partial SourceFileSession, so these members are
 * reached only through an AdornmentManager reference, and each one passes its arguments to a
 * session method, usually under another name. Most calls pass straight through. A few translate on
 * the way: editor actions go through the s_EditorActions table, format options become a
 * SearchDirection, and the parse reason becomes a ParseReasonWrapper. a_2 keeps the host as
 * ChangeCounter only when the host implements IResettable, and stores null otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// The session as the package's editor reaches a file's language extension (AdornmentManager):
/// each member goes to the session's own member (ISourceFileHandler) that does the job.
/// </summary>
partial class SourceFileSession : AdornmentManager
{
	// EditorAction (SwitchHeader, Navigate, Comment, ShowCodeMap) as the session's actions: the
	// counterpart file, the #include file at the caret (open file), the rename at the caret and
	// adding the symbol to a code map.
	static readonly NavigationAction[] s_EditorActions = { NavigationAction.Next, NavigationAction.None, NavigationAction.Definition, NavigationAction.Previous };

	// The host's code page and line endings are the session's change counter (Revision, Reset).
	void AdornmentManager.a_2(IFileExtensionHost host) { ChangeCounter = host as IResettable; }
	void AdornmentManager.g1_2(IVsTextLines buffer) { OnTextLinesLoaded(buffer); }
	ColorSpan AdornmentManager.j1_2(TextSource source, string textBeforeCaret) { return (ColorSpan)GetTokenAt(source, textBeforeCaret); }
	string[] AdornmentManager.h_2(IVsTextLines lines, EditableBuffer buffer, int line, int start, int end) { return GetLineSymbols(lines, buffer, line, start, end); }
	void AdornmentManager.AttachToCodeWindow(IVsCodeWindow codeWindow, bool attach) { OnWindowActivated(codeWindow, attach); }
	void AdornmentManager.OnViewFocused(IVsTextView view) { OnViewClosed(view); }
	void AdornmentManager.OnCaretLineChanged(IVsTextView view, EditableBuffer buffer, int line) { OnCaretMoved(view, buffer, line); }
	void AdornmentManager.BeforeTypeChar(IVsTextView view, char ch, EditableBuffer buffer, ref bool handled) { OnBeforeCharTyped(view, ch, buffer, ref handled); }
	void AdornmentManager.AfterTypeChar(IVsTextView view, char ch, EditableBuffer buffer) { OnCharTyped(view, ch, buffer); }
	/// <summary>
	/// pasteDefault is passed on untouched, so RunWithLock alone decides whether the editor's own
	/// paste runs, and its bool result is returned as is.
	/// </summary>
	bool AdornmentManager.TryHandleClipboardCommand(IVsTextView view, EditableBuffer buffer, ThreadStart pasteDefault) { return RunWithLock(view, buffer, pasteDefault); }
	/// <summary>
	/// AfterCopy passes its copyState to SetContext unchanged, so the object GetContext produces
	/// here reaches SetContext only if the caller carries it from BeforeCopy to AfterCopy.
	/// </summary>
	void AdornmentManager.BeforeCopy(IVsTextView view, EditableBuffer buffer, out object copyState) { GetContext(view, buffer, out copyState); }
	void AdornmentManager.AfterCopy(IVsTextView view, EditableBuffer buffer, object copyState) { SetContext(view, buffer, copyState); }
	/// <summary>
	/// The action's integer value indexes s_EditorActions, so values 0 to 3 give Next, None,
	/// Definition and Previous, and any other value throws IndexOutOfRangeException. For example,
	/// an action with value 2 asks TryNavigate about Definition.
	/// </summary>
	bool AdornmentManager.IsActionAvailable(EditorAction action, IVsTextView view, EditableBuffer buffer) { return TryNavigate(s_EditorActions[(int)action], view, buffer); }
	/// <summary>
	/// This uses the same table as IsActionAvailable, so an action reported as available runs the
	/// same NavigationAction. The code map provider is used only here.
	/// </summary>
	void AdornmentManager.ExecuteAction(EditorAction action, IVsTextView view, EditableBuffer buffer, ICodeMapProvider codeMap) { ExecuteNavigation(s_EditorActions[(int)action], view, buffer, codeMap); }
	/// <summary>
	/// Commands are grouped under the session's LanguageId, while GetSnippetLanguage returns
	/// ServiceId instead.
	/// </summary>
	Guid AdornmentManager.GetCommandSetGuid() { return LanguageId; }
	int AdornmentManager.QueryOwnCommandStatus(IVsTextView view, EditableBuffer buffer, uint commandId) { return ComputeIndent(view, buffer, commandId); }
	int AdornmentManager.ExecuteOwnCommand(IVsTextView view, EditableBuffer buffer, uint commandId, uint options, IntPtr input, IntPtr output) { return ProcessCommand(view, buffer, commandId, options, input, output); }
	Guid AdornmentManager.GetSnippetLanguage() { return ServiceId; }

	// The engine tells only pasted text (the Default request, made after a paste) from the rest.
	IEnumerable<KeyValuePair<TextSpan, string>> AdornmentManager.ComputeFormattingEdits(IVsTextView view, EditableBuffer buffer, TextSpan span, FormatOptions options, out SourceRange? caretRange) { return GetHighlights(view, buffer, span, options == FormatOptions.Default ? SearchDirection.Paste : SearchDirection.Forward, out caretRange); }
	SourceRange AdornmentManager.GetWordRange(IVsTextView view, EditableBuffer buffer, SourceCoordinates position) { return ResolveLocation(view, buffer, position); }
	AnnotationCache AdornmentManager.d1_2() { return annotationCache; }
	IUniversalSmartTagManager AdornmentManager.b1_2() { return SmartTags; }
	bool AdornmentManager.e1_2(EditableBuffer buffer, ref TextSpan span, bool comment) { return TryAdjustSpan(buffer, ref span, comment); }
	void AdornmentManager.g_2(Microsoft.VisualStudio.Package.ParseReason reason, int changeCount, int line, int column, EditableBuffer buffer) { RequestParse((ParseReasonWrapper)reason, line, column, changeCount, buffer); }
	void AdornmentManager.y_2(EditableBuffer buffer, SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd, bool final) { ReportChange(buffer, start, oldEnd, newEnd, final); }
	void AdornmentManager.f_2(IVsTextView view, EditableBuffer buffer, SourceCoordinates position) { OnPositionChanged(view, buffer, position); }
	bool AdornmentManager.q_2() { return RequiresReparse; }
	string AdornmentManager.w_2(IVsTextView view, EditableBuffer buffer, int line, int indentSize, bool insertTabs, out string lineToInsert) { return GetTooltip(view, buffer, line, indentSize, insertTabs, out lineToInsert); }
	/// <summary>
	/// Only CheckDirty sets the out flag; this member neither reads nor changes it.
	/// </summary>
	void AdornmentManager.CheckExternalModifications(out bool rescheduled) { CheckDirty(out rescheduled); }
	void AdornmentManager.OnActivate(IVsTextView view, out bool changed) { ShouldHandle(view, out changed); }
	bool AdornmentManager.AllowShutdownOnTimeout() { return TryResume(); }
	/// <summary>
	/// Only change.Project reaches CanApply, so the rest of the SourceChangeInfo plays no part in
	/// the result.
	/// </summary>
	bool AdornmentManager.WarmupParser(SourceChangeInfo change) { return CanApply(change.Project); }
}
