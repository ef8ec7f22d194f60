/*
 * Holds completion data and options until a list is requested, then builds a SuggestionList. When
 * snippets are enabled and the source's e() check passes, it first merges the snippet shortcuts
 * into a copy of the data. Shortcuts starting with '#' are skipped. A later duplicate replaces the
 * earlier one in the map but is still added to the shortcut list again. Any failure while merging
 * is logged, and the list is built from the unmerged data.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

internal partial class SuggestionListProvider : ProviderBase, ICompletionSource
{
    private partial class SuggestionListFactory : SuggestionListProvider.h, y2.f
    {
        public SuggestionListFactory(ca1 host, er2 data, int startLine, int startColumn, SuggestionList.ak kind, DateTime lastRefreshTime, bool plainCommit) : base(host, startLine, startColumn)
        {
            c = data;
            d = kind;
            a = lastRefreshTime;
            b = plainCommit;
        }

        public hl CreateSuggestionList(IVsTextView view, int line, int column, s93 snippetSource)
        {
            // Returns no list when no data was supplied.
            if (c == null)
                return null;

            er2 data = c;
            Dictionary<string, VsExpansion> snippets = new Dictionary<string, VsExpansion>();
            if (dy.b4.Settings.CodeCompletion.EnableCodeSnippets)
            {
                nt1 source = c.a;
                if (source.e())
                {
                    try
                    {
                        using (dy.u2.a("Merging code snippets into suggestion list", Array.Empty<object>()))
                        {
                            IEnumerable<VsExpansion> expansions = dy.b4.GetVsExpansionList();
                            List<string> shortcuts = new List<string>();
                            if (expansions != null)
                            {
                                foreach (VsExpansion expansion in expansions)
                                {
                                    if (expansion.shortcut != null && !expansion.shortcut.StartsWith("#"))
                                    {
                                        shortcuts.Add(expansion.shortcut);
                                        snippets[expansion.shortcut] = expansion;
                                    }
                                }
                            }

                            // A new er2 is built only when at least one shortcut was found; the
                            // snippet map is passed on even when it is empty.
                            if (shortcuts.Count > 0)
                                data = new er2(data, shortcuts);
                        }
                    }
                    catch (Exception e)
                    {
                        dy.u2.c(e, "while trying to merge code snippets with code suggestions");
                    }
                }
            }

            // Host, line and column come from the base class fields set by the constructor.
            return new SuggestionList(dy, data, dz, ea, d, a, snippets, snippetSource, b);
        }
    }
}
