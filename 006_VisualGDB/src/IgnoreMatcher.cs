/*
 * Decides whether a path is excluded by rule files of a given name placed in its ancestor
 * directories. IsIgnored normalizes the path, then for each ancestor directory loads that
 * directory's rule file once, through a case-insensitive cache, and tests the rest of the path
 * against it. Within a directory the first matching pattern sets the verdict, and the path counts
 * as ignored if any ancestor yields true. Passing a match list makes every level and every
 * matching rule get recorded instead of stopping early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using MeldeTia.Tools;

class IgnoreMatcher {
    public readonly string FileName;
    /// <summary>
    /// Loads a directory's rules at most once; a missing or unreadable file still caches an empty
    /// rule set, so it is not read again.
    /// </summary>
    private DirectoryRules LoadDirectoryRules(string directory) {
        DirectoryRules result;
        if (!cache.TryGetValue(directory, out result)) {
            List<DirectoryRules.Rule2> rules = new List<DirectoryRules.Rule2>();
            string rulesFile = Path.Combine(directory, FileName);
            try {
                if (File.Exists(rulesFile)) {
                    foreach (string line in File.ReadAllLines(rulesFile)) {
                        try {
                            // A line the glob conversion rejects is skipped without affecting the
                            // others, and every rule loaded here ignores.
                            rules.Add(new DirectoryRules.Rule2 {
                                Pattern = GlobPattern.ToGlobRegex(line, true, false),
                                Ignores = true,
                                RuleText = line,
                            });
                        } catch {}
                    }
                }
            } catch {}
            cache[directory] = result = new DirectoryRules(rulesFile, rules.ToArray());
        }
        return result;
    }

    Dictionary<string, DirectoryRules> cache = new Dictionary<string, DirectoryRules>(StringComparer.InvariantCultureIgnoreCase);

    public IgnoreMatcher(string fileName) {
        FileName = fileName;
    }

    public bool IsIgnored(string path, List<MatchInfo> matches = null) {
        // Backslashes become slashes so the separator walk below sees a single delimiter.
        path = System.IO.Path.GetFullPath(path).Replace('\\', '/');
        bool result = false;
        // Reversed, the deepest directory is tried first: for /a/b/c.txt, "/a/b" tests "c.txt",
        // then "/a" tests "b/c.txt".
        foreach (int separator in SizeFormatter.IndexesOf(path, '/').Reverse()) {
            string directory = path.Substring(0, separator);
            string relativePath = path.Substring(separator+1);
            if (LoadDirectoryRules(directory).Evaluate(relativePath, matches)) {
                result = true;
                // Without a match list the first ignoring ancestor settles the answer; with one,
                // every ancestor is still scanned.
                if (matches == null) {
                    break;
                }
            }
        }
        return result;
    }

    class DirectoryRules {
        public readonly string SourceFile;
        public readonly Rule2[] Rules;
        public DirectoryRules(string sourceFile, Rule2[] rules) {
            this.SourceFile = sourceFile;
            this.Rules = rules;
        }

        /// <summary>
        /// The first matching rule fixes the verdict and later matches only add list entries; with
        /// no match the result is false.
        /// </summary>
        public bool Evaluate(string relativePath, List<MatchInfo> matches) {
            bool? result;
            result = null;
            foreach (Rule2 rule in this.Rules) {
                if (rule.Pattern.IsMatch(relativePath)) {
                    if (!result.HasValue) {
                        result = rule.Ignores;
                    }
                    if (matches == null) {
                        break;
                    }
                    matches.Add(new MatchInfo {
                        SourceFile = this.SourceFile,
                        RuleText = rule.RuleText,
                    });
                }
            }
            return result.GetValueOrDefault();
        }

        public struct Rule2 {
            public Regex Pattern;
            public bool Ignores;
            public string RuleText;
        }
    }
    public struct MatchInfo {
        public string SourceFile;
        public string RuleText;
        public override string ToString() {
            return SourceFile;
        }
    }
}
