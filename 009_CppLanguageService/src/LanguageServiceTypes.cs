/*
 * Declares the plain value types and enums that the language service contracts pass around: search
 * results, tokens, settings structs and code lists. The structs are field-only with no behaviour,
 * so a default instance has zero numbers, false flags and null references. Two enums are [Flags]
 * sets, and one enum carries a Mask member over four of its bits.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio;

public struct SearchResult
{
    /// <summary>
    /// A reference-typed field in a struct: copying a SearchResult copies the reference, so both
    /// copies share the same sequence.
    /// </summary>
    public IEnumerable<int> MatchIndices;
    public int EndOffset;
    public int StartOffset;
    public bool IsMatch;
}

public struct CodeReference
{
    public string Text;
    public CharClassifier.KeywordCategory Location;
}

public struct OpenDocument
{
    public string FilePath;
    public uint Cookie;
    public IVsTextLines TextLines;
}

internal enum CppCommandId : int
{
    /// <summary>
    /// Values run in steps of one from 32768 (0x8000) to 32777 (0x8009).
    /// </summary>
    Command01 = 32768,
    Command02 = 32769,
    Command03 = 32770,
    Command04 = 32771,
    Command05 = 32772,
    Command06 = 32773,
    Command07 = 32774,
    Command08 = 32775,
    Command09 = 32776,
    Command10 = 32777,
}

public enum FeatureState : int
{
    /// <summary>
    /// Default2 is 0, so a default FeatureState is Default2.
    /// </summary>
    Default2 = 0,
    CachedOnly = 1,
}

[Flags]
public enum ParseOptions : int
{
    None = 0,
    Incremental = 1,
    /// <summary>
    /// As a [Flags] set, Incremental|Forced is 3 and None (0) means neither.
    /// </summary>
    Forced = 2,
}

/// <summary>
/// How an error text names its file: not at all, by the file name or by the full path.
/// </summary>
public enum ListMode : int
{
    None = 0,
    FileNameOnly = 1,
    FullPath = 2,
}

public struct ReparseSettings
{
    public bool Enabled;
    public int DelayMs;
    public int MinLines;
    public int MinChars;
}

public enum SearchDirection : int
{
    Forward = 0,
    Backward = 1,
    /// <summary>The text came from the clipboard (formatting of pasted text).</summary>
    Paste = 2,
}

public struct DisplayOptions
{
    public bool ShowLineNumbers;
    public bool HighlightLine;
    public bool WordWrap;
}

public enum LayoutSize : int
{
    /// <summary>
    /// Members start at 1, so default(LayoutSize), which is 0, matches no name.
    /// </summary>
    Small = 1,
    Medium = 2,
    Large = 3,
    Wide = 4,
    Tall = 5,
}

public struct TextPair
{
    public string Key;
    public string Value;
}

internal struct SpanResult
{
    public FlatSpan Span;
}

public enum MarkerKind : int
{
    None = 0,
    Added = 1,
    Removed = 2,
    Modified = 3,
    Renamed = 4,
    Moved = 5,
    Unchanged = 6,
}

public partial struct ProjectDescriptor
{
    public string Title;
    public string Identifier;
    public string Location;
    /// <summary>
    /// An array field, so it is null in a default ProjectDescriptor rather than empty.
    /// </summary>
    public ProjectDescriptor.Dependency[] Dependencies;

    public struct Dependency
    {
        public string Id;
        public string Name;
        public string Path;
    }
}

[Flags]
internal enum ReloadOptions : int
{
    None = 0,
    Refresh = 1,
    Reparse = 2,
    Force = 4,
    /// <summary>
    /// Deferred (4096, bit 12) sits apart from the low bits, so Refresh|Force|Deferred is 4101 and
    /// masking with 4096 tests it alone.
    /// </summary>
    Deferred = 4096,
}

public enum ColorSlot : int
{
    Slot00 = 0,
    /// <summary>
    /// Alias members share values with the one above, so converting 0 to text may give either name,
    /// and comparisons cannot tell them apart.
    /// </summary>
    Slot00Alias = 0,
    Slot01 = 1,
    Slot01Alias = 1,
    Slot02 = 2,
    Slot02Alias = 2,
    Slot03 = 3,
    Slot04 = 4,
    Slot05 = 5,
    Slot06 = 6,
    Slot07 = 7,
    Slot08 = 8,
    Slot09 = 9,
    Slot10 = 10,
    Slot11 = 11,
    Slot12 = 12,
    Slot13 = 13,
    Slot14 = 14,
    Slot15 = 15,
    Slot16 = 16,
    Slot17 = 17,
    Slot17Alias = 17,
    Slot18 = 18,
    Slot19 = 19,
    Slot20 = 20,
    Slot21 = 21,
    Slot22 = 22,
    Slot23 = 23,
    Slot24 = 24,
    Slot25 = 25,
    Slot26 = 26,
}

public enum SmartTagAction : int
{
    None = 0,
    Navigate = 1,
    Insert = 2,
    Rename = 3,
}

public struct ViewPreferences
{
    public bool IsEnabled;
    public int Width;
    public int Height;
}

public struct LanguageInfo
{
    public string Title;
    public string Id;
    public string Description;
    public bool IsBuiltIn;
}

// TokenKind: the version in 006_VisualGDB/src/TokenKind.cs is built (it has every name used here but
// Directive, which nothing uses, and the ones its other users need).

public struct Token
{
    /// <summary>
    /// Kind and Modifiers are separate fields, so one token carries both its category and its
    /// modifier bits.
    /// </summary>
    public int Start;
    public int Length;
    public int Line;
    public uint Color;
    public TokenModifiers Modifiers;
    public TokenKind Kind;
}

public enum LanguageFeature : int
{
    Feature00 = 0,
    Feature01 = 1,
    Feature02 = 2,
    Feature03 = 3,
    Feature04 = 4,
    Feature05 = 5,
    Feature06 = 6,
    Feature07 = 7,
    Feature08 = 8,
    Feature09 = 9,
    Feature10 = 10,
    Feature11 = 11,
    Feature12 = 12,
    Feature13 = 13,
    Feature14 = 14,
    Feature15 = 15,
    Feature16 = 16,
    Feature17 = 17,
    Feature18 = 18,
    Feature19 = 19,
    Feature20 = 20,
    Feature21 = 21,
    Feature22 = 22,
    Feature23 = 23,
    Feature24 = 24,
    Feature25 = 25,
}

public enum TokenModifiers : int
{
    Const = 2,
    Static = 1,
    /// <summary>
    /// Mask 240 is 16+32+64+128, so modifiers &amp; Mask keeps Deprecated, Abstract, Virtual and
    /// Override and drops Static (1) and Const (2).
    /// </summary>
    Mask = 240,
    None = 0,
    Override = 128,
    Virtual = 64,
    Abstract = 32,
    Deprecated = 16,
}

public enum ExplorerSort : int
{
    None = 0,
    Ascending = 1,
    Descending = 2,
    Custom = 3,
}

public enum NavigationAction : int
{
    None = 0,
    Next = 1,
    Previous = 2,
    Definition = 3,
}
