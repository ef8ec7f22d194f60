/*
 * Wraps one editor text buffer for a language service: it lazily builds a parser and a completion
 * host over the buffer, attaches a per-path extension that supplies completions and suggestions,
 * and reports itself through a release callback once both the parser and the completion host have
 * gone away. Path changes rebuild the extension and request a new parse. A nested handler gives
 * the extension access to the buffer's code page and can normalize line breaks.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio;
using System;
using System.Runtime.InteropServices;

internal class SourceFile : IDisposable
{
    private readonly IVsTextLines textLines;
    private readonly LanguageServiceBridge bridge;
    private readonly LanguageService languageService;
    private SourceParser parser;
    private CompletionHost completionHost;
    private SourceExtension extension;
    private readonly SourceFile.ReleaseCallback releaseCallback;
    public SourceSegment[] segments;
    public readonly string filePath;
    public IVsTextLines TextLines
    {
        get
        {
            return textLines;
        }
    }

    /// <summary>
    /// The extension is optional; when it is null, completion and suggestion requests later return
    /// early. filePath can be null, which is only logged.
    /// </summary>
    public SourceFile(IVsTextLines d, LanguageServiceBridge a, LanguageService b, SourceFile.ReleaseCallback c)
    {
        textLines = d;
        bridge = a;
        languageService = b;
        releaseCallback = c;
        filePath = a.h(d);
        if (filePath == null)
            b.LogEvent("Created a source file object without a valid path. Possibly using unsupported WSL paths.");
        extension = b.CreateSourceFileExtension(filePath);
        if (extension != null)
        {
            extension.a_2(new SourceFile.TextBufferHandler(d));
            // Passes the buffer to the extension only when the document reports unsaved changes; a
            // failing dirty check is treated as clean.
            if (d is IVsPersistDocData && ErrorHandler.Succeeded((d as IVsPersistDocData).IsDocDataDirty(out var dd)) && dd != 0)
                extension.g1_2(d);
        }
    }

    public event EventHandler PathChanged;

    /// <summary>
    /// Disposes the extension and then clears its buffer handler, leaving the field null so that
    /// later completion calls do nothing.
    /// </summary>
    public void DetachExtension()
    {
        ((IDisposable)extension)?.Dispose();
        if (extension != null)
            extension.a_2(null);
        extension = null;
    }

    /// <summary>
    /// When newPath is null, the extension is rebuilt for the existing filePath, which itself never
    /// changes because it is readonly.
    /// </summary>
    public void ChangeFilePath(string newPath)
    {
        DetachExtension();
        extension = languageService.CreateSourceFileExtension(newPath ?? filePath);
        if (extension != null)
            extension.a_2(new SourceFile.TextBufferHandler(textLines));
        RequestParse();
        PathChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Creates the parser only once and caches it until OnParserDisposed clears the field.
    /// </summary>
    public SourceParser GetParser()
    {
        SourceParser dv = parser;
        if (dv != null)
            return dv;
        LineScanner dw = new LineScanner(textLines, languageService.GetTokenizer(), this, bridge);
        dv = new SourceParser(bridge, textLines, dw, OnParserDisposed, this, false);
        parser = dv;
        return dv;
    }

    /// <summary>
    /// Makes sure a parser exists first, because the completion host is built over it, and copies
    /// the language's comment markers into the host.
    /// </summary>
    public CompletionHost CreateCodeWindow()
    {
        if (parser == null)
            GetParser();
        CommentStyle ew = languageService.Commenter;
        completionHost = new CompletionHost(bridge, textLines, parser, new CommentInfo
        {
            BlockEnd = ew.b,
            BlockStart = ew.a,
            LineStart = ew.d,
            UseLineComments = ew.c
        }, this);
        var host = completionHost;
        host.m2 += OnCompletionHostClosed;
        return host;
    }

    /// <summary>
    /// This handler and OnParserDisposed each clear their own field and call the release callback
    /// only if the other object is already gone, so whichever closes second triggers the release.
    /// </summary>
    private void OnCompletionHostClosed(object sender, EventArgs e)
    {
        completionHost = null;
        if (parser == null && this.releaseCallback != null)
            this.releaseCallback(this);
    }

    private void OnParserDisposed(SourceParser disposedParser)
    {
        parser = null;
        if (completionHost == null && this.releaseCallback != null)
            this.releaseCallback(this);
    }

    public void Dispose()
    {
        if (parser != null)
        {
            parser.Dispose();
            parser = null;
        }
        if (extension != null)
        {
            ((IDisposable)extension).Dispose();
            extension = null;
        }
    }
    public SourceExtension Extension => extension;
    public void RequestParse()
    {
        completionHost?.BeginParse();
    }

    /// <summary>
    /// Asks the extension about the text of the caret line up to the caret, with trailing NUL
    /// characters removed. Caller flags are merged into the result. Bit 1 opens a member list, and
    /// any bit in 0xF0 opens a method tip; the member list wins, so combined flags 0x11 show only
    /// the list.
    /// </summary>
    public void ShowCompletion(tu1.EditContext context, CompletionFlags flags = default(CompletionFlags))
    {
        var host = completionHost;
        var ext = extension;
        if (host == null || ext == null)
            return;
        ErrorHandler.ThrowOnFailure(context.gk.GetCaretPos(out var line, out var column));
        ErrorHandler.ThrowOnFailure(context.gk.GetBuffer(out var buffer));
        ErrorHandler.ThrowOnFailure(buffer.GetLineText(line, 0, line, column, out var text));
        text = text?.TrimEnd('\0');
        CompletionResult2 result = ext.j1_2(new TextBufferSource(bridge, buffer), text);
        result.d |= flags;
        if ((result.d & (CompletionFlags)1) != 0)
        {
            bridge.m1(context.gk, context);
            host.Completion(context.gk, ResultFormatter.d(result), ParseReason.DisplayMemberList);
        }
        else if ((result.d & (CompletionFlags)240) != 0)
        {
            bridge.m1(context.gk, context);
            host.MethodTip(context.gk, line, column, ResultFormatter.d(result));
        }
    }

    /// <summary>
    /// Returns null when the completion host or the extension is missing, and also when the
    /// extension throws any exception.
    /// </summary>
    public string[] GetSuggestions(IVsTextLines b, int c, int d, int a)
    {
        var host = completionHost;
        var ext = extension;
        if (host == null || ext == null)
            return null;
        try
        {
            return ext.h_2(b, host, c, d, a);
        }
        catch
        {
            return null;
        }
    }

    public void OnLineColorized(LineColorizedArgs a)
    {
        completionHost?.t(a);
    }
    private class TextBufferHandler : ITextBufferClient
    {
        private IVsTextLines a;

        public TextBufferHandler(IVsTextLines a)
        {
            this.a = a;
        }

        /// <summary>
        /// Only the low 16 bits of the stored value hold the code page. For example, a stored value
        /// of 0x00020004 reads back as 4. When the buffer has no user data or the value is not a
        /// uint, the getter returns 0.
        /// </summary>
        public int CodePage
        {
            get
            {
                if (a is IVsUserData ab8)
                {
                    var ac7 = new Guid(373391161u, 42679, 19600, 137, 250, 119, 13, 44, 96, 68, 11);
                    ab8.GetData(ref ac7, out var ae6);
                    if (ae6 is uint u)
                    {
                        var uu10 = u;
                        return (int)(uu10 & 65535u);
                    }
                }
                return 0;
            }

            set
            {
                if (a is IVsUserData ab8)
                {
                    var ac7 = new Guid(373391161u, 42679, 19600, 137, 250, 119, 13, 44, 96, 68, 11);
                    ab8.GetData(ref ac7, out var ae6);
                    if (ae6 is uint u)
                    {
                        var uu10 = u;
                        // Keeps the high 16 bits and ORs in the new value, so setting 7 on
                        // 0x00020004 stores 0x00020007.
                        uu10 &= 4294901760u;
                        uu10 |= (uint)value;
                        var dw3 = ab8.SetData(ref ac7, uu10);
                        if (ErrorHandler.Succeeded(dw3))
                            OutputLog.d1("Encoding updated. Save the file to apply the changes.");
                    }
                }
            }
        }

        /// <summary>
        /// Every line except the last is checked. The span from the end of each line to the start
        /// of the next line is its line break, and a break made of only a carriage return is
        /// replaced by a line feed. The number of replaced breaks is then logged.
        /// </summary>
        public void FixLineEndings()
        {
            ErrorHandler.ThrowOnFailure(a.GetLineCount(out var v2));
            var ff3 = 0;
            for (var gao3 = 0; gao3 < v2 - 1; ++gao3)
            {
                ErrorHandler.ThrowOnFailure(a.GetLengthOfLine(gao3, out var u3));
                ErrorHandler.ThrowOnFailure(a.GetLineText(gao3, u3, gao3 + 1, 0, out var w3));
                if (w3 == "\r")
                {
                    var x3 = new TextSpan[1];
                    var z3 = "\n";
                    // ReplaceLines takes a BSTR, which is freed in the finally block even if the
                    // call throws.
                    var ac4 = Marshal.StringToBSTR(z3);
                    try
                    {
                        a.ReplaceLines(gao3, u3, gao3 + 1, 0, ac4, z3.Length, x3);
                    }
                    finally
                    {
                        Marshal.FreeBSTR(ac4);
                    }
                    ++ff3;
                }
            }
            OutputLog.d1($"Fixed {ff3} line endings.");
        }
    }
    public delegate void ReleaseCallback(SourceFile a);
}
