/*
 * Offers a fixed list of objects as completion items. ToString gives both the inserted and the
 * displayed text, and every item shares one image index. Filtering is off, item 0 is preselected,
 * and a space commits. On commit, the ItemCommitted event can take over: if a handler sets cancel,
 * nothing is inserted and the commit still counts as handled.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

internal partial class ObjectCompletionSource : CompletionListBase
{
    private readonly List<object> Choices;
    /// <summary>
    /// Cast to int and returned as the image index for every item.
    /// </summary>
    private readonly SymbolKind imageTypeMask;

    public ObjectCompletionSource(CompletionSession controller, int maxPos, int startPos, List<object> Choices, SymbolKind itemsKind) : base(controller, maxPos, startPos)
    {
        this.Choices = Choices;
        imageTypeMask = itemsKind;
    }

    public override int ItemCount
    {
        get
        {
            return Choices.Count;
        }
    }
    public override string GetItemText(int index)
    {
        return Choices[index].ToString();
    }
    public override string GetDisplayText(int index)
    {
        return Choices[index].ToString();
    }
    public override int GetImageIndex(int index)
    {
        return (int)imageTypeMask;
    }
    public override bool ShowsSmartSuggestions
    {
        get
        {
            return true;
        }
    }
    public override bool IsSelectableItem(int index)
    {
        return true;
    }
    public override bool IsDeprecatedItem(int index)
    {
        return false;
    }
    public override int PreselectedIndex
    {
        get
        {
            return 0;
        }
    }
    protected override int GetItemKindCode(int index)
    {
        return 0;
    }
    public override string GetDescription(int index, bool full, out string info, out string language, out EventHandler goTo)
    {
        info = language = null;
        goTo = null;
        return null;
    }
    protected override bool SupportsFiltering
    {
        get
        {
            return false;
        }
    }
    public override bool? ShouldCommitOnChar(string selectionText, int pos, char ch)
    {
        // A space commits, and any other character returns null.
        if (ch == ' ')
            return true;
        return null;
    }

    public event CommitHandler ItemCommitted;

    public override bool TryCommitItem(IVsTextView includingView, string genericText, int selectedLine, int preferredCommitChar, char ch, out string insertedText)
    {
        // Tab forces a commit even when preferredCommitChar is 0.
        if (ch == '\t')
            preferredCommitChar = 1;
        insertedText = null;

        if (selectedLine < 0 || selectedLine >= Choices.Count || preferredCommitChar == 0)
            return false;

        bool cancel = false, moveCaret = false;
        // Handlers receive the chosen object and can set cancel and moveCaret by reference. With
        // no handler, both stay false.
        if (ItemCommitted != null)
            ItemCommitted(this, includingView, genericText, Choices[selectedLine], ch, ref cancel, ref moveCaret);

        if (cancel)
        {
            // When the commit is cancelled, moveCaret replays the typed character into the view.
            if (moveCaret)
                InvokeCompletionByChar(includingView, ch);
            return true; //We've handled the completion on our stage.
        }

        InsertSingleItem(includingView, Choices[selectedLine].ToString(), false, false);
        insertedText = Choices[selectedLine].ToString();
        return true;
    }

    /// <summary>
    /// Commits by simulating a Tab keystroke in the given view.
    /// </summary>
    internal void CommitSelectedItem(IVsTextView lv)
    {
        InvokeCompletionByChar(lv, '\t');
    }
}
