/*
 * Shared data types and provider interfaces that the language service passes between its parts.
 * They cover annotated spans with value equality, a bundle of optional providers built from one
 * object, marker and location records, a parse request, colour-style definitions, a per-character
 * classifier and a line/column range. LanguageServiceProviders probes a single object for each
 * provider interface and leaves the ones it lacks null. AnnotatedSpan, MarkerEntry and
 * LineColumnRange override Equals so they compare by content rather than by reference.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ZalmeZa;
using Microsoft.VisualStudio.TextManager.Interop;

public struct AnnotatedSpan
{
    public string FilePath;
    public Microsoft.VisualStudio.TextManager.Interop.TextSpan Span;
    public uint Options;
    public int ErrorCode;
    public string Message;
    public ExplorerSort Owner;
    public object Tag;

    /// <summary>
    /// Hashes only Owner, FilePath, Message and Span. ErrorCode, Options and Tag are left out, so
    /// spans that differ only in those fields get the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = Owner.GetHashCode();
        if (FilePath != null)
            hash ^= FilePath.GetHashCode();
        if (Message != null)
            hash ^= Message.GetHashCode();
        hash ^= Span.GetHashCode();
        return hash;
    }

    /// <summary>
    /// Compares every field except Tag. A boxed value of any other type gives false, and strings
    /// are compared by value.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (!(obj is AnnotatedSpan))
            return false;
        AnnotatedSpan other = (AnnotatedSpan)obj;
        if (other.FilePath != FilePath)
            return false;
        if (other.Message != Message)
            return false;
        if (other.Owner != Owner)
            return false;
        if (!other.Span.Equals(Span))
            return false;
        if (!other.ErrorCode.Equals(ErrorCode))
            return false;
        if (!other.Options.Equals(Options))
            return false;
        return true;
    }
}

public struct LanguageServiceProviders
{
    public List<LineColumnRange[]> SpanGroups;
    public List<MarkerEntry> Markers;
    public AnnotatedSpan[] Items;
    public ITextViewFilter Source;
    public ICompletionSourceProvider CompletionProvider;
    public IHoverProvider HoverProvider;
    public IQuickInfoProvider QuickInfoProvider;
    public IScanSession ScanSession;

    /// <summary>
    /// Each provider field is filled by an 'as' cast, so one object can serve as completion, hover
    /// and quick-info provider at once. Any interface it does not implement stays null, and all
    /// data fields start null.
    /// </summary>
    public LanguageServiceProviders(object provider)
    {
        CompletionProvider = provider as ICompletionSourceProvider;
        HoverProvider = provider as IHoverProvider;
        QuickInfoProvider = provider as IQuickInfoProvider;
        SpanGroups = null;
        Markers = null;
        ScanSession = null;
        Items = null;
        Source = null;
    }

    public class MarkerEntry
    {
        public Microsoft.VisualStudio.TextManager.Interop.TextSpan Span;
        public string Text;
        public bool IsHidden;
        public bool IsDefault;

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is MarkerEntry))
                return false;
            MarkerEntry other = obj as MarkerEntry;
            bool textEqual = false;
            bool spanEqual = false;
            // Returns false when exactly one side has null Text. After this check, a null
            // other.Text means both texts are null. IsHidden and IsDefault take no part in the
            // comparison.
            if ((Text == null) != (other.Text == null))
                return false;
            if (other.Text == null)
                textEqual = true;
            else
                textEqual = Text == other.Text;
            spanEqual = other.Span.Equals(Span);
            return textEqual & spanEqual;
        }
    }

    public struct SourceLocation
    {
        public string FullPath;
        public LineColumnRange Position;
        public string FileName;

        /// <summary>
        /// position defaults to a new range with all four fields zero, and fileName defaults to the
        /// last path segment of fullPath.
        /// </summary>
        public SourceLocation(string fullPath, LineColumnRange position = null, string fileName = null)
        {
            FullPath = fullPath;
            Position = position ?? new LineColumnRange();
            // If Path.GetFileName throws for any reason, FileName is set to the placeholder "???"
            // instead.
            try
            {
                FileName = fileName ?? Path.GetFileName(fullPath);
            }
            catch
            {
                FileName = "???";
            }
        }
    }

    public interface ICompletionSourceProvider
    {
        ICompletionSource CreateCompletionSource(IVsTextView view, int line, int column, ITextBuffer buffer);
    }

    public enum TriggerKind
    {
        Typed,
        Hover,
        Automatic,
        Explicit,
        /// <summary>The user asked for the declaration rather than the definition.</summary>
        Declaration,
    }

    public interface IQuickInfoProvider
    {
        SourceLocation GetQuickInfo(TriggerKind kind, IVsTextView view, int line, int column, IProgressSink progress);
    }

    public interface IProgressSink
    {
        bool IsCancelled { get; }
        void ReportProgress(double progress);
    }

    public interface IHoverProvider
    {
        KeyValuePair<string, LineColumnRange> GetHover(IVsTextView view, int line, int column);
    }

    public struct DelimiterPair
    {
        public SourceCoordinates Coordinates;
        public char OpenChar;
        public char CloseChar;
    }

    public interface IScanSession : IDisposable
    {
        ProjectDescriptor[] Tokens { get; }
        DelimiterPair Delimiters { get; }
        int Depth { get; }
        bool TryAdvance(int line, int column, string text);
    }
}

public class ParseRequest
{
    public ITextBuffer Context;
    public int StartIndex;
    public int EndIndex;
    public int Depth;
    public ISourceFileHandler ParseState;
}

public struct ClassificationStyle
{
    public readonly string Key;
    public readonly string Label;
    public readonly ColorSlot ForegroundStyle;
    public readonly ColorSlot BackgroundStyle;
    public readonly Color ForegroundColor;
    public readonly Color BackgroundColor;
    public readonly ParseOptions Decoration;
    public readonly string Group;
    public readonly string Origin;

    public ClassificationStyle(string key, string label, ColorSlot foregroundStyle, ColorSlot backgroundStyle, Color foregroundColor, Color backgroundColor, ParseOptions decoration, string group = null, string origin = null, string comment = null)
    {
        Key = key;
        Label = label;
        ForegroundStyle = foregroundStyle;
        BackgroundStyle = backgroundStyle;
        ForegroundColor = foregroundColor;
        BackgroundColor = backgroundColor;
        Decoration = decoration;
        Group = group;
        Origin = origin;
    }

    /// <summary>
    /// Short form: the key is also used as the label, both explicit colours are Color.Empty,
    /// Decoration is ParseOptions.None and Origin is null.
    /// </summary>
    public ClassificationStyle(string key, ColorSlot foregroundStyle, ColorSlot backgroundStyle, string group = null, string comment = null)
    {
        Key = Label = key;
        ForegroundStyle = foregroundStyle;
        BackgroundStyle = backgroundStyle;
        ForegroundColor = Color.Empty;
        BackgroundColor = Color.Empty;
        Decoration = ParseOptions.None;
        Group = group;
        Origin = null;
    }
}

public struct CharInfo
{
    public bool IsTrivia;
    public bool IsNewLine;
    public bool IsBlank;

    /// <summary>
    /// Only tab, CR and LF count as blank; the space character does not.
    /// </summary>
    public static bool IsBlankChar(char ch)
    {
        return ch == '\t' || ch == '\r' || ch == '\n';
    }

    /// <summary>
    /// With keepNewLines false, CR and LF are flagged as both newline and trivia. With it true,
    /// they are only blank, and blank implies trivia. Example: '\n' with keepNewLines true gives
    /// IsBlank and IsTrivia true and IsNewLine false.
    /// </summary>
    public static CharInfo Classify(char ch, bool keepNewLines)
    {
        CharInfo info = new CharInfo { IsBlank = IsBlankChar(ch) };
        if (!keepNewLines && (ch == '\r' || ch == '\n'))
        {
            info.IsNewLine = true;
            info.IsTrivia = true;
        }
        else
            info.IsTrivia = info.IsBlank;
        return info;
    }
}

public class LineColumnRange
{
    public int EndLine;
    public int EndColumn;
    public int StartLine;
    public int StartColumn;

    /// <summary>The line the range is on (its start line).</summary>
    public int Line => StartLine;

    public LineColumnRange()
    {
    }

    /// <summary>
    /// Sets the line and column of each end to the same number. For example, (3, 7) gives StartLine
    /// = StartColumn = 3 and EndLine = EndColumn = 7.
    /// </summary>
    public LineColumnRange(int start, int end)
    {
        StartLine = StartColumn = start;
        EndLine = EndColumn = end;
    }

    /// <summary>
    /// Copies StartLine into StartColumn and sets EndColumn to EndLine plus length. Example:
    /// StartLine 2, EndLine 2 and length 5 give StartColumn 2 and EndColumn 7.
    /// </summary>
    public void SetColumnSpan(int length)
    {
        StartColumn = StartLine;
        EndColumn = EndLine + length;
    }

    /// <summary>
    /// XOR of the four fields, so ranges that hold the same numbers in other places, such as
    /// (1,2,3,4) and (4,3,2,1), hash alike. Equals still tells them apart.
    /// </summary>
    public override int GetHashCode()
    {
        return EndLine ^ EndColumn ^ StartLine ^ StartColumn;
    }

    public override bool Equals(object obj)
    {
        LineColumnRange other = obj as LineColumnRange;
        if (other == null)
            return false;
        return other.StartLine == StartLine && other.EndLine == EndLine && other.StartColumn == StartColumn && other.EndColumn == EndColumn;
    }
}
