/*
 * Builds the completion list for a pending request. When code snippets are enabled and the request
 * is at global scope, snippet shortcuts are collected (skipping null ones and those starting with
 * "#") and merged into a new request. A shortcut-to-expansion map goes to CompletionListSource,
 * which uses it for tips and Tab or Enter expansion. Failures while merging are logged, and the
 * unmerged request is used.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

internal partial class CompletionSourceFactory
{
    private partial class MergingCompletionSource : PendingSource, CompletionBroker.ISessionSource
    {
        /// <summary>
        /// These stored values are used later by CreateSession; filtered is passed as
        /// CompletionListSource's autoCommit argument.
        /// </summary>
        public MergingCompletionSource(CompletionContext context, CompletionRequest source, int autocompleteLength, int additionalAutocompleteLength, CompletionListSource.DeclarationKind kind, DateTime timestamp, bool filtered)
            : base(context, autocompleteLength, additionalAutocompleteLength)
        {
            this.Source = source;
            this.Kind = kind;
            this.Timestamp = timestamp;
            this.Filtered = filtered;
        }

        public ICompletionList CreateSession(IVsTextView view, int line, int column, ExpansionSession expander)
        {
            // The object cast compares references, bypassing any overloaded equality on
            // CompletionRequest.
            if ((object)Source == null)
                return null;

            CompletionRequest request = Source;
            Dictionary<string, VsExpansion> snippets = new Dictionary<string, VsExpansion>();
            if (context.Package.GlobalOptions.CodeCompletion.EnableCodeSnippets)
            {
                SymbolInfo info = Source.Info;
                if (info.IsGlobalScope())
                {
                    try
                    {
                        using (context.Log.block("Merging code snippets into suggestion list"))
                        {
                            IEnumerable<VsExpansion> expansions = context.Package.GetExpansions(context);
                            List<string> shortcuts = new List<string>();
                            if (expansions != null)
                            {
                                foreach (VsExpansion expansion in expansions)
                                {
                                    if (expansion.shortcut != null && !expansion.shortcut.StartsWith("#"))
                                    {
                                        shortcuts.Add(expansion.shortcut);
                                        // A repeated shortcut overwrites the map entry, while the
                                        // shortcut list keeps both copies.
                                        snippets[expansion.shortcut] = expansion;
                                    }
                                }
                            }
                            // A new request is built only when at least one shortcut was found;
                            // otherwise the original is used.
                            if (shortcuts.Count > 0)
                                request = new CompletionRequest(request, shortcuts);
                        }
                    }
                    catch (Exception ex)
                    {
                        context.Log.HandleThrowableSilently(ex, "while trying to merge code snippets with code suggestions");
                    }
                }
            }
            // The snippet map is passed even when empty, so the list always receives a non-null
            // map from this path.
            return new CompletionListSource(context, request, autocompleteLength, additionalAutocompleteLength, Kind, Timestamp, snippets, expander, Filtered);
        }
    }
}
