using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor;
using MeldeTia.Tools;

internal class ClangFormatYamlParser
{
    List<ConfigNode> parsed = new List<ConfigNode>();
    /// <summary>
    /// Holds the index of the last "..." line, because the search loop does not stop at the first
    /// match.
    /// </summary>
    int firstFenceLine = -1;
    /// <summary>
    /// One level of indentation, added in front of each nested key in generated lines.
    /// </summary>
    const string Space1 = "  ";

    public ClangFormatYamlParser(string[] lines)
    {
        int index = 0;
        for (index = 0; index < lines.Length; index++)
        {
            if (lines[index].Trim() == "---")
            {
                index++;
                break;
            }
        }

        // No "---" was found, so the whole file is parsed from its first line.
        if (index == lines.Length)
        {
            Logger.Logger5.Log("Warning: clang-format file is missing the '---' line");
            index = 0;
        }

        // A null prefix lets top-level lines have any indentation.
        ParseLines(lines, ref index, null, parsed);
        for (index = 0; index < lines.Length; index++)
        {
            if (lines[index].Trim() == "...")
            {
                firstFenceLine = index;
            }
        }

        // With no "..." line, the last line must be empty and is used as the end marker instead.
        // For an empty file the marker becomes -1.
        if (firstFenceLine == -1)
        {
            if (lines.Length != 0 && lines[lines.Length - 1] != "")
            {
                throw new Exception("clang-format file does not contain the '...' line or an empty line at the end");
            }
            firstFenceLine = lines.Length - 1;
        }
    }

    /// <summary>
    /// Reads lines from i into output until a line is not indented deeper than minPrefix, leaving i
    /// on that line. Lines with neither ':' nor a leading '-' are skipped, and so are blank lines.
    /// </summary>
    private static void ParseLines(string[] lines, ref int i, string minPrefix, List<ConfigNode> output)
    {
        while (i < lines.Length)
        {
            string line = lines[i];

            // Only a '#' with nothing but whitespace before it makes the whole line a comment.
            // Trailing comments are split off further down.
            int comIndex = line.IndexOf('#');
            if (comIndex >= 0 && line.Substring(0, comIndex).Trim() == "")
                line = line.Substring(0, comIndex);     //Ignore comment lines

            int valueSep = line.IndexOf(':');
            bool isListEntry = line.Trim().StartsWith("-");
            if (isListEntry || valueSep != -1)
            {
                string untrimmed = SizeFormatter.ExtractIndentation(line);
                if (minPrefix != null)
                {
                    // A child line must begin with its parent's indentation and be longer. For
                    // example, with the parent at "", a line at "  " is a child and a line at ""
                    // ends the block.
                    if (!untrimmed.StartsWith(minPrefix) || untrimmed.Length <= minPrefix.Length)
                        break;
                }

                string key, content;
                // The key is everything before the first colon. So "- Key: x" gives "- Key", and
                // the dash is stripped below.
                if (valueSep != -1)     //Entry
                {
                    key = line.Substring(0, valueSep).Trim();
                    content = line.Substring(valueSep + 1).Trim();
                    // "Key: # note" counts as having no value, so the line opens a nested mapping.
                    if (content.StartsWith("#"))
                        content = "";
                }
                else
                {
                    key = null;
                    // A plain list item such as "- value" has no key. It becomes an EmptyNode,
                    // which conversion and validation ignore.
                    content = line.Trim(' ', '\t', '-');
                }

                if (key != null && key.StartsWith("-"))
                {
                    isListEntry = true;
                    key = key.Substring(1).Trim();
                }

                ConfigNode node;
                if (key == null)
                {
                    node = new ConfigNode.EmptyNode()
                    {
                        LineNumber = i,
                        Text = content,
                        Indent = untrimmed,
                    };
                }
                else if (content == "")
                {
                    var nested = new ConfigNode.MappingNode()
                    {
                        LineNumber = i,
                        Key = key,
                        IsSequenceItem = isListEntry,
                        Indent = untrimmed,
                    };

                    // The child call stops with i on the first line that is not a child. Stepping
                    // back one lets the i + 1 at the end of the loop land on that line again, so
                    // the parent processes it.
                    i = i + 1;
                    ParseLines(lines, ref i, untrimmed, nested.Children);
                    i = i - 1;
                    node = nested;
                }
                else
                {
                    // Looks for the start of a trailing comment: a '#' that follows a space and
                    // lies outside quotes. A quote only toggles the quoted state when it is not
                    // escaped by an odd run of backslashes. For example, "'a # b' # c" gives the
                    // value "'a # b'" and the comment "# c".
                    bool inString = false;
                    int commentPos = -1;
                    int bsCount = 0;
                    for (int j = 0; j < content.Length; j++)
                    {
                        char ch = content[j];
                        int oldCount = bsCount;
                        if (ch == '\\')
                            bsCount++;
                        else
                            bsCount = 0;

                        if (ch == '\'' || ch == '"')
                        {
                            if (oldCount % 2 != 1)
                                inString = !inString;
                        }


                        if (!inString && ch == '#' && j > 0 && content[j - 1] == ' ')
                        {
                            commentPos = j;
                            break;
                        }
                    }

                    var value = new ConfigNode.ScalarNode()
                    {
                        LineNumber = i,
                        IsSequenceItem = isListEntry,
                        Key = key,
                        Indent = untrimmed,
                    };

                    if (commentPos == -1)
                        value.Value = content.Trim();
                    else
                    {
                        value.Value = content.Substring(0, commentPos).Trim();
                        value.Comment = content.Substring(commentPos).Trim();
                    }
                    node = value;

                }

                output.Add(node);
            }

            i = i + 1;
        }
    }

    public ClangFormatConfiguration ToDocument()
    {
        return new ClangFormatConfiguration() { Entries = parsed.Select(n => n.ToOption()).WhereNotNull().ToList() };
    }

    public ValidationMessage[] Validate(ClangFormatConfiguration root)
    {
        var result = new List<ValidationMessage>();
        UpdateNodes(parsed, root.Entries, result, firstFenceLine - 1, "");
        return result.ToArray();
    }

    /// <summary>
    /// Matches nodes to updated entries by key. Each entry whose node accepts it is removed from
    /// the dictionary. Entries still left, whether new or of a different kind, are reported as
    /// additions at line. Nodes without a key are skipped.
    /// </summary>
    private static void UpdateNodes(IEnumerable<ConfigNode> nodes, IEnumerable<ClangFormatConfiguration.ConfigEntry> updated, List<ValidationMessage> issues, int line, string issuePrefix)
    {
        var dict = updated.ToOverridingDictionary(val => val.Key ?? "");

        foreach (var node in nodes)
        {
            if (string.IsNullOrEmpty(node.Key))
                continue;

            var existingValue = dict.GetOrDefault(node.Key);
            if (existingValue == null)
                node.ReportMissing(issues);             //The value had been deleted
            else if (node.MatchOption(existingValue, issues))
                dict.Remove(node.Key);                  //The value has been updated
            else
                node.ReportMissing(issues);             //The value has not been updated
        }

        foreach (var entry in updated)
        {
            if (dict.ContainsKey(entry.Key))
                AppendOptionMessages(entry, issues, line, issuePrefix);
        }
    }

    /// <summary>
    /// Every message here gets the same line number, so their order gives the order of the lines.
    /// For example, a new section "BraceWrapping" holding "AfterClass: true" gives "BraceWrapping:
    /// " followed by "  AfterClass: true". A section with no children produces nothing.
    /// </summary>
    public static void AppendOptionMessages(ClangFormatConfiguration.ConfigEntry entry, List<ValidationMessage> issues, int line, string issuePrefix)
    {
        if (entry is ClangFormatConfiguration.ConfigEntry.ScalarEntry)
        {
            issues.Add(new ValidationMessage() { Line = line, Text = issuePrefix + entry.Key + ": " + (entry as ClangFormatConfiguration.ConfigEntry.ScalarEntry).Value, Kind = MessageKind.Added });
        }
        else if (entry is ClangFormatConfiguration.ConfigEntry.SectionEntry)
        {
            var cv = entry as ClangFormatConfiguration.ConfigEntry.SectionEntry;
            if (cv.Children.Length != 0)
            {
                issues.Add(new ValidationMessage() { Line = line, Text = issuePrefix + entry.Key + ": ", Kind = MessageKind.Added });

                foreach (var child in cv.Children)
                    AppendOptionMessages(child, issues, line, issuePrefix + ClangFormatYamlParser.Space1);
            }
        }
    }

    /// <summary>
    /// Indent holds the original indentation of the node's line, so changed lines can be rebuilt
    /// with the same indentation.
    /// </summary>
    abstract class ConfigNode
    {
        public int LineNumber;
        public string Key;
        public string Indent;
        public bool IsSequenceItem;

        /// <summary>
        /// The last file line the node covers. Keys added inside a mapping are reported at this
        /// line.
        /// </summary>
        public abstract int LastLine { get; }
        public abstract ClangFormatConfiguration.ConfigEntry ToOption();
        public abstract bool MatchOption(ClangFormatConfiguration.ConfigEntry value, List<ValidationMessage> issues);
        public abstract void ReportMissing(List<ValidationMessage> issues);

        public class ScalarNode : ConfigNode
        {
            public string Value;
            public string Comment;
            public string ExtraText;

            public override int LastLine => LineNumber;

            public override string ToString()
            {
                return Key + ": " + Value;
            }

            public override ClangFormatConfiguration.ConfigEntry ToOption()
            {
                return new ClangFormatConfiguration.ConfigEntry.ScalarEntry() { Key = Key, Value = Value };
            }

            /// <summary>
            /// Returns true for any scalar entry. When the value differs, it adds a Changed message
            /// that rebuilds the line and keeps the trailing comment. Returns false for a section
            /// entry, so the caller reports this line as removed and later reports the section as
            /// added.
            /// </summary>
            public override bool MatchOption(ClangFormatConfiguration.ConfigEntry value, List<ValidationMessage> issues)
            {
                var simple = value as ClangFormatConfiguration.ConfigEntry.ScalarEntry;
                if (simple != null)
                {
                    if (simple.Value == Value)
                        return true;

                    issues.Add(new ValidationMessage() { Line = LineNumber, Kind = MessageKind.Changed, Text = Indent + Key + ": " + simple.Value + (Comment == null ? "" : " " + Comment) });
                    return true;
                }
                else
                    return false;
            }

            /// <summary>
            /// A Removed message has no text; only its line number is used.
            /// </summary>
            public override void ReportMissing(List<ValidationMessage> issues)
            {
                issues.Add(new ValidationMessage() { Line = LineNumber, Kind = MessageKind.Removed });
            }
        }

        public class EmptyNode : ConfigNode
        {
            public string Text;

            public override int LastLine { get { return LineNumber; } }

            /// <summary>
            /// Never matched and never reported, so these lines are left unchanged.
            /// </summary>
            public EmptyNode()
            {
                IsSequenceItem = true;
            }

            public override bool MatchOption(ClangFormatConfiguration.ConfigEntry value, List<ValidationMessage> issues)
            {
                return false;
            }

            public override ClangFormatConfiguration.ConfigEntry ToOption()
            {
                return null;
            }

            public override void ReportMissing(List<ValidationMessage> issues)
            {
            }
        }

        public class MappingNode : ConfigNode
        {
            public List<ConfigNode> Children = new List<ConfigNode>();

            public override string ToString()
            {
                return string.Format("{0}: {1} values", Key, Children.Count);
            }

            public override ClangFormatConfiguration.ConfigEntry ToOption()
            {
                var value = new ClangFormatConfiguration.ConfigEntry.SectionEntry() { Key = Key, Children = Children.Select(c => c.ToOption()).WhereNotNull().ToArray() };
                return value;
            }

            public override int LastLine => Children.LastOrDefault()?.LastLine ?? LineNumber;

            /// <summary>
            /// New child keys are reported after the mapping's last line. They use the last child's
            /// indentation, or the mapping's own indentation plus two spaces if it has no children.
            /// </summary>
            public override bool MatchOption(ClangFormatConfiguration.ConfigEntry value, List<ValidationMessage> issues)
            {
                var container = value as ClangFormatConfiguration.ConfigEntry.SectionEntry;
                if (container != null)
                {
                    UpdateNodes(Children, container.Children, issues, LastLine, Children.LastOrDefault()?.Indent ?? Indent + ClangFormatYamlParser.Space1);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Removes the header line and then every line beneath it.
            /// </summary>
            public override void ReportMissing(List<ValidationMessage> issues)
            {
                issues.Add(new ValidationMessage() { Kind = MessageKind.Removed, Line = LineNumber });
                foreach (var child in Children)
                    child.ReportMissing(issues);
            }
        }
    }

    public struct ValidationMessage
    {
        public int Line;
        public MessageKind Kind;
        public string Text;
        /// <summary>
        /// Added and Changed give 1, Removed gives 2, and any other value gives 100.
        /// </summary>
        public int ExitCode => (Kind == MessageKind.Added || Kind == MessageKind.Changed) ? 1 : (Kind == MessageKind.Removed ? 2 : 100);

        /// <summary>
        /// Order of the edits that fall on one line when they are applied to the file: an added
        /// line goes in after the line before that line is changed or removed, so the line numbers
        /// of the other edits stay valid.
        /// </summary>
        public int GetSortPriority() => Kind == MessageKind.Added ? 0 : (Kind == MessageKind.Changed ? 1 : 2);


        public override string ToString()
        {
            return string.Format("{0} at line {1} : {2}", Kind, Line, Text);
        }
    }

    public enum MessageKind { Added, Changed, Removed };
}
