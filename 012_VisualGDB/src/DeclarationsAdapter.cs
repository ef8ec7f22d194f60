/*
 * Adapts a DeclarationSet to the Declarations base class, forwarding the count and the per-index
 * name, glyph, display text and description to it. GetBestMatch and IsCommitChar ask the set first
 * and fall back to the base class when it declines. Dispose disposes the set before the base.
 */
using System;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using System.Diagnostics.CodeAnalysis;

internal class DeclarationsAdapter : Declarations
{
    /// <summary>
    /// Public, so CompletionSetSession can call the set directly for Invoke, OnCommit and context
    /// handling.
    /// </summary>
    public readonly DeclarationSet Source;

    public DeclarationsAdapter(DeclarationSet completionSession)
    {
        Source = completionSession;
    }

    public override int GetCount()
    {
        return Source.GetCount();
    }

    public override String GetName(int index)
    {
        return Source.GetText(index);
    }

    public override Int32 GetGlyph(int index)
    {
        return Source.GetImageIndex(index);
    }

    public override String GetDisplayText(int index)
    {
        return Source.GetDisplayText(index);
    }

    public override String GetDescription(int index)
    {
        return Source.GetDescription(index);
    }

    public override void GetBestMatch(string match, out int index, out bool unique)
    {
        // A false result from the set means it made no choice, and the base class's matching is
        // used.
        if ( !Source.GetBestMatch(match, out index, out unique) )
            base.GetBestMatch(match, out index, out unique);
    }

    public override void Dispose()
    {
        ((IDisposable)Source).Dispose();

        base.Dispose();
    }

    public override bool IsCommitChar(string textSoFar, int commitLength, char currentChar)
    {
        // Three-way answer: a value decides the question, while null passes it to the base class.
        bool? ret = Source.IsCommitChar(textSoFar, commitLength, currentChar);

        if ( ret != null  )
            return ret.Value;

        return base.IsCommitChar(textSoFar, commitLength, currentChar);
    }
}
