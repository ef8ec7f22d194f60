/*
 * Binds one editor text buffer to the language service. The constructor resolves the buffer's path
 * and asks the parser for an optional per-file extension, which it attaches through a buffer
 * adapter. A colorizer is built lazily, and a CodeSource is built on top of it. Parse, coloring,
 * completion and suggestion requests are routed to that source and the extension, and each does
 * nothing until both exist. The closed callback runs when one of the colorizer or source goes away
 * and the other is already null. The nested adapter reads and writes the buffer's code page and
 * rewrites lone CR line endings.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;
using GalleRio;

/// <summary>Encapsulates a source file.</summary>
class ColorizeContext : IDisposable
{
    public readonly string filePath; //may be null
    public ColorizeContext(IVsTextLines t, DravidorLanguageService editor, ILanguageService language, SourceBufferOptions closedCallback)
    {
        buffer = t;
        service = editor;
        parser = language;
        closed = closedCallback;
        filePath = editor.GetFilePath(t);
        if (filePath == null) language.LogEvent("Created a source file object without a valid path. Possibly using unsupported WSL paths.");
        // The extension may be null, and every later use checks for that.
        extension = (AdornmentManager)language.CreateSourceFileExtension(filePath);
        //initialize the language service if available
        if (extension != null)
        {
            extension.a_2(new TextBufferAdapter(t));
            var a = t as IVsPersistDocData;
            int documentDirty;
            // The extension gets the buffer's text only when the buffer reports itself dirty. A
            // failed dirty query counts as clean.
            if (a != null && ErrorHandler.Succeeded(a.IsDocDataDirty(out documentDirty)) && documentDirty != 0) extension.g1_2(t);
        }
    }
    public delegate void SourceBufferOptions(ColorizeContext context);
    readonly IVsTextLines buffer;
    readonly DravidorLanguageService service;
    readonly ILanguageService parser;
    CppColorizer colorizer;
    CodeSource source;
    AdornmentManager extension;
    readonly SourceBufferOptions closed;
    public ErrorItem[] auxiliaryHelpers;
    public IVsTextLines TextLines { get { return buffer; } }

    public event EventHandler PathChanged;
    public void DetachExtension()
    {
        // The extension is disposed first, then its buffer adapter is cleared, and the field is
        // nulled so later calls skip it.
        if (extension != null) extension.Dispose(); if (extension != null) extension.a_2(null); extension = null;
    }
    public void SetFilePath(string path)
    {
        // The old extension is torn down before a new one is made for the new path. A null path
        // falls back to the constructor's path, because filePath itself is readonly.
        DetachExtension();
        extension = (AdornmentManager)parser.CreateSourceFileExtension(path ?? filePath); if (extension != null) extension.a_2(new TextBufferAdapter(buffer));
        RequestParse();
        // The handler is copied to a local so an unsubscribe between the check and the call cannot
        // null it.
        var handler = PathChanged; if (handler != null) handler(this, EventArgs.Empty);
    }
    public CppColorizer GetParseSource()
    {
        // The colorizer is cached. OnColorizerClosed clears the cache, so the next call builds a
        // new one over the same buffer.
        if (colorizer != null) return colorizer;
        var store = new TokenScanner(buffer, parser.GetTokenizer(), this, service);
        colorizer = new CppColorizer(service, buffer, store, OnColorizerClosed, this, false); return colorizer;
    }
    public CodeSource CreateCommentHandler()
    {
        // The source needs an existing colorizer, so one is created first if absent.
        if (colorizer == null) GetParseSource();
        var cm = parser.Commenter;
        // Each call builds a new source and replaces the stored one. The comment settings are
        // copied field by field from the parser's commenter.
        var sfs = source = new CodeSource(service, buffer, colorizer, new CommentInfo { BlockEnd = cm.Title, BlockStart = cm.Id, LineStart = cm.Description, UseLineComments = cm.IsBuiltIn }, this);
        sfs.Disposed += OnSourceDisposed; return sfs;
    }
    /// <summary>
    /// Clearing the field lets RequestParse, ColorizeLine and the completion paths become no-ops
    /// once the source is gone.
    /// </summary>
    void OnSourceDisposed(object sender, EventArgs e) { source = null; if (colorizer == null && closed != null) closed(this); }
    void OnColorizerClosed(CppColorizer sender) { colorizer = null; if (source == null && closed != null) closed(this); }
    public void Dispose()
    {
        // Only the colorizer and extension are disposed here. The source is left alone and the
        // closed callback is not invoked directly.
        if (colorizer != null) { colorizer.Dispose(); colorizer = null; }
        if (extension != null) { extension.Dispose(); extension = null; }
    }
    public AdornmentManager SourceFileExtension { get { return extension; } }
    public void RequestParse() { if (source != null) source.BeginParse(); }
    public void ShowCompletionOrTip(CommandFilter.PendingContext context, FilterState trigger = 0)
    {
        // The fields are copied to locals so a close during the call cannot null them midway.
        var current = source; var ext = extension; if (current == null || ext == null) return;
        int line, column; ErrorHandler.ThrowOnFailure(context.View.GetCaretPos(out line, out column));
        IVsTextLines buf; ErrorHandler.ThrowOnFailure(context.View.GetBuffer(out buf));
        string text; ErrorHandler.ThrowOnFailure(buf.GetLineText(line, 0, line, column, out text));
        // The text runs from column 0 up to the caret, and trailing NUL characters are removed.
        if (text != null) text = text.TrimEnd(new char[] { '\0' });
        // The trigger flags are ORed in, so a caller can force a list or tip the extension did not
        // ask for.
        var reason = ext.j1_2(new TextSource(service, buf), text); reason.d |= trigger;
        // Bit 0 takes priority over bits 4–7 (mask 240). For example, d = 0x11 shows only the
        // member list, and d = 0x10 shows a method tip at the caret.
        if (((int)reason.d & 1) != 0) { service.StoreCompletionContext(context.View, context); current.Completion(context.View, TokenConverters.ToTokenInfo(reason), ParseReason.DisplayMemberList); }
        else if (((int)reason.d & 240) != 0) { service.StoreCompletionContext(context.View, context); current.MethodTip(context.View, line, column, TokenConverters.ToTokenInfo(reason)); }
    }

    /// <summary></summary>
    public string[] GetSuggestions(IVsTextLines lines, int line, int start, int end)
    {
        var current = source; var ext = extension; if (current == null || ext == null) return null;
        // Any exception is reported as null, the same result as when no source or extension
        // exists.
        try { return ext.h_2(lines, current, line, start, end); }
        catch { return null; }
    }
    public void ColorizeLine(LineColorizedArgs args) { if (source != null) source.ReportColors(args); }

    //docData argument is an IVsUserData-derived buffer
    class TextBufferAdapter : IFileExtensionHost, IResettable
    {
        readonly IVsTextLines buf;
        // The engine's session keeps the host as its change counter: the revision is the code page.
        int IResettable.Revision { get { return CodePage; } set { CodePage = value; } }
        void IResettable.Reset() { NormalizeLineEndings(); }
        public TextBufferAdapter(IVsTextLines buffer) { buf = buffer; }
        public int CodePage
        {
            // Only the low 16 bits of the stored uint are returned. For example, 0x00030042 yields
            // 0x42. A missing adapter or a non-uint value yields 0.
            get { IVsUserData a = buf as IVsUserData; if (a == null) return 0; Guid gd = new Guid(0x16417f39u, 0xa6b7, 0x4c90, 0x89, 0xfa, 0x77, 0x0d, 0x2c, 0x60, 0x44, 0x0b); object d; a.GetData(ref gd, out d); if (!(d is uint)) return 0; uint v = (uint)d; return (int)(v & 0xffff); }
            // The high 16 bits of the stored value are kept and the new value is ORed into the
            // cleared low half. Nothing is written when no uint is stored.
            set { IVsUserData a = buf as IVsUserData; if (a == null) return; Guid gd = new Guid(0x16417f39u, 0xa6b7, 0x4c90, 0x89, 0xfa, 0x77, 0x0d, 0x2c, 0x60, 0x44, 0x0b); object d; a.GetData(ref gd, out d); if (!(d is uint)) return; uint v = (uint)d; v &= 0xffff0000; v |= (uint)value; int res = a.SetData(ref gd, v); if (ErrorHandler.Succeeded(res)) ErrorReporter2.d1("Encoding updated. Save the file to apply the changes.", new object[0]); }
        }
        public void NormalizeLineEndings()
        {
            int lineCount;
            ErrorHandler.ThrowOnFailure(buf.GetLineCount(out lineCount));
            int cnt = 0;
            // The last line is skipped because it has no line ending after it.
            for (int c = 0; c < lineCount - 1; c++)
            {
                int ll;
                ErrorHandler.ThrowOnFailure(buf.GetLengthOfLine(c, out ll));
                string lineEnd;
                ErrorHandler.ThrowOnFailure(buf.GetLineText(c, ll, c + 1, 0, out lineEnd));
                // Only a lone CR between two lines matches, so CRLF and LF endings are left
                // unchanged.
                if (lineEnd == "\r")
                {
                    TextSpan[] span = new TextSpan[1];
                    string s = "\n"; IntPtr p = Marshal.StringToBSTR(s);
                    try { buf.ReplaceLines(c, ll, c + 1, 0, p, s.Length, span); } finally { Marshal.FreeBSTR(p); }
                    ++cnt;
                }
            }
            // The count is reported even when it is zero.
            ErrorReporter2.d1(string.Format("Fixed {0} line endings.", cnt), new object[0]);
        }
    }
}
