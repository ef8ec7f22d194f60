/*
 * Wraps a caller-supplied list of CompletionItem records as a completion source that answers
 * index-based lookups from that list. Each getter checks the index and returns an empty string or
 * -1 when it is out of range. Matching, committing, filtering and completion-set building all
 * return neutral values (false, null or default), so an editor using this source falls back on its
 * own handling for those steps.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// One entry of the list. GetDisplayText reads Tooltip, not Text, so the label shown and the text
/// inserted come from different fields.
/// </summary>
public class CompletionItem
{
    public string Text;
    public string Description;
    public int ImageIndex;
    public string Tooltip;
}

public partial class CompletionListSource : ICompletionSource, IDisposable
{
    /// <summary>
    /// The caller's list is held by reference, not copied, so later changes to it show up in Count
    /// and the getters. If a null list is passed in, Count and every getter throw
    /// NullReferenceException.
    /// </summary>
    protected List<CompletionItem> Items;

    public CompletionListSource(List<CompletionItem> items)
    {
        Items = items;
    }

    public virtual int Count
    {
        get
        {
            return Items.Count;
        }
    }

    public virtual string GetInsertText(int index)
    {
        // An index below zero, or at or past Count, yields an empty string instead of an
        // exception. The other getters use the same guard.
        if (index >= 0 && index < Items.Count)
            return Items[index].Text;
        return string.Empty;
    }

    public virtual int GetImageIndex(int index)
    {
        if (index >= 0 && index < Items.Count)
            return Items[index].ImageIndex;
        // -1 stands for no image when the index is out of range.
        return -1;
    }

    public virtual string GetDisplayText(int index)
    {
        // Returns the item's Tooltip field, so an item with only Text set has a null display text.
        if (index >= 0 && index < Items.Count)
            return Items[index].Tooltip;
        return string.Empty;
    }

    public virtual string GetDescription(int index)
    {
        if (index >= 0 && index < Items.Count)
            return Items[index].Description;
        return string.Empty;
    }

    /// <summary>
    /// Never finds a match: for any text the out values are reset to 0 and false, and the call
    /// returns false.
    /// </summary>
    public virtual bool TryFindMatch(string text, out int index, out bool isUnique)
    {
        index = 0;
        isUnique = false;
        return false;
    }

    public virtual bool SupportsFilters
    {
        get
        {
            return false;
        }
    }

    public virtual void Dispose()
    {
    }

    public virtual bool TryComplete(IVsTextView view, string fileName, int line, int column, char keyPressed, out string completion)
    {
        completion = null;
        return false;
    }

    /// <summary>
    /// null gives no verdict on whether ch commits the text.
    /// </summary>
    public virtual bool? ShouldCommit(string text, int position, char ch)
    {
        return null;
    }

    /// <summary>
    /// A plain item list has no pop-up of its own: the editor's completion window shows its items
    /// (Count, GetDisplayText, GetImageIndex...) and commits them itself, so no session is started.
    /// </summary>
    public virtual CppLanguageService.CommitResult BuildCompletionSet(IVsTextView view, IVsCompletionSet completionSet, System.Drawing.Point location, int index, System.Windows.Forms.ImageList images, bool filtered)
    {
        return null;
    }

    /// <summary>
    /// Returns an all-default TextPair. ApplyText ignores both of its arguments.
    /// </summary>
    public TextPair GetCurrentEntry()
    {
        return default(TextPair);
    }

    public void ApplyText(string key, string value)
    {
    }
}
