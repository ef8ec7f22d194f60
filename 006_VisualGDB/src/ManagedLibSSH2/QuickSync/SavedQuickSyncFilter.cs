/*
 * Holds one sync filter as a regular expression plus an include or exclude action. It converts to
 * and from a text form where a leading "-" marks exclusion, and it compiles into a PathMask for
 * matching paths.
 */
using System;
using System.Text.RegularExpressions;

namespace ManagedLibSSH2.QuickSync
{
    public class SavedQuickSyncFilter
    {
        public string RegularExpression;
        public QuickSyncAction Action;

        public SavedQuickSyncFilter()
        {
        }

        public override string ToString()
        {
            var prefix = Action == QuickSyncAction.Include ? "" : "-";
            return prefix + (this.RegularExpression ?? "");
        }

        /// <summary>
        /// Parsing: "-\.obj$" becomes Exclude with pattern "\.obj$", and "src/.*" becomes Include
        /// unchanged. A null argument returns early and leaves both fields at their defaults.
        /// </summary>
        public SavedQuickSyncFilter(string prefixedRegex)
        {
            if (prefixedRegex == null)
                return;
            var prefixStart = prefixedRegex.StartsWith("-");
            if (prefixStart)
            {
                prefixedRegex = prefixedRegex.Substring(1);
                this.Action = QuickSyncAction.Exclude;
            }
            else
                this.Action = QuickSyncAction.Include;
            this.RegularExpression = prefixedRegex;
        }

        /// <summary>
        /// A pattern that fails to compile, or a null pattern, has its exception swallowed, and a
        /// default PathMask is returned instead of a usable mask.
        /// </summary>
        public PathMask ToFilter(bool caseInsensitive)
        {
            try {
                return new PathMask(
                    new Regex(this.RegularExpression, caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None),
                    this.Action);
            } catch { }
            {
                return default(PathMask);
            }
        }

    }

}
