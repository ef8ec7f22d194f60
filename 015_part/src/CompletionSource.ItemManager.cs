using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The item manager role: the list the editor shows is the completion list's own search for the
/// typed text (its options, kind filters, match order and best item), not the editor's default.
/// </summary>
internal partial class CompletionSource
{
    public Task<FilteredCompletionModel> UpdateCompletionListAsync(IAsyncCompletionSession session, AsyncCompletionSessionDataSnapshot data, CancellationToken token)
    {
        var ext = CompletionSession.GetFromSession(session) ?? throw new Exception("Missing session extension");
        var completionSet = ext.completionSet;
        // This runs off the main thread, so the typed text is read from the applicable span in the
        // snapshot given, not from the caret; leading colons are dropped as GetTypedText does.
        string typed = session.ApplicableToSpan.GetText(data.Snapshot)?.TrimStart(':') ?? "";
        IEntryCatalog catalog = (completionSet as CompletionListBase)?.Settings;

        // Filter buttons toggled in the list switch the list's own options and kinds before the
        // search, so the search already honours them.
        if (catalog != null && !data.SelectedFilters.IsDefault)
            foreach (var filter in data.SelectedFilters)
                catalog.Navigate(filter.Filter.DisplayText, filter.IsSelected);

        List<int> indices;
        int best, selectedRow;
        bool typedPrefix;
        if (catalog != null)
        {
            SearchResult found = catalog.FindEntry(typed);
            indices = found.MatchIndices?.ToList() ?? new List<int>();
            best = found.StartOffset;
            selectedRow = found.EndOffset;
            typedPrefix = found.IsMatch;
        }
        else
        {
            // A list without a catalogue is shown whole; its own match picks the item.
            indices = Enumerable.Range(0, completionSet.Count).ToList();
            completionSet.TryFindMatch(typed, out best, out bool unique);
            selectedRow = best;
            typedPrefix = best >= 0 && typed != "";
        }

        // A typed text with a non-word character in it is no name any more: nothing is selected,
        // so a commit now cancels and the character stays as typed.
        if (ContainsNonWordChar(typed))
            best = selectedRow = -1;

        ext.selectedIndex = best;
        // The best item is highlighted whole when it is exactly what was typed.
        var items = indices.Select(i => CreateCompletionItem(completionSet, i,
            i == best && string.Equals(completionSet.GetDisplayText(i), typed, StringComparison.OrdinalIgnoreCase))).ToImmutableArray();
        var filters = catalog != null && completionSet.SupportsFilters
            ? catalog.Entries.Select(GetFilterState).ToImmutableArray()
            : ImmutableArray<CompletionFilterWithState>.Empty;

        // The best item is selected outright only when the typed text is a prefix of it; otherwise
        // it is soft-selected, so typing on does not commit it.
        var hint = best >= 0 && typedPrefix ? UpdateSelectionHint.Selected : UpdateSelectionHint.SoftSelected;
        _usageCounter?.Log($"UpdateCompletionListAsync(\"{typed}\") -> {items.Length} items, best {best}");
        return Task.FromResult(new FilteredCompletionModel(items, selectedRow < 0 ? 0 : selectedRow, filters, hint, true, null));
    }
}
