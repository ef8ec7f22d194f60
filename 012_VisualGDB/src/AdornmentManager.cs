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
internal interface AdornmentManager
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
}
