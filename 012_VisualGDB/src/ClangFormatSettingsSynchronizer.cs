/*
 * Keeps a .clang-format file in step with the editor's indentation and brace/new-line preferences.
 * SynchronizeSettings captures the inputs in a FormatSnapshot and returns early if they equal the
 * last ones. Otherwise it reads the file, or a minimal stub if the file is missing, and parses it
 * into keyed entries. The snapshot then overwrites or fills keys, the entries are sorted, and the
 * parser returns line-level differences against the original text. Only those differences are
 * patched into the original lines, lines with no difference are left as they were, and any
 * exception is reported rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CppEngine.Statements;
using CppLanguageService;
using static CppLanguageService.CppLanguageServiceObject;
using MeldeTia.Tools;

class ClangFormatSettingsSynchronizer : IClangFormatSettingsSynchronizer
{
    /// <summary>
    /// The last inputs seen, starting as the default struct. It is assigned before the file is
    /// read, so an identical call after a failed one returns without retrying.
    /// </summary>
    FormatSnapshot _cached;
    public string SettingsFile { get; }

    public ClangFormatSettingsSynchronizer(string path)
    {
        this.SettingsFile = path;
    }

    /// <summary>
    /// The language service passes the editor's view preferences: whether tabs are inserted, the
    /// tab size and the indent size, in the order the editor's preferences give them.
    /// </summary>
    void IClangFormatSettingsSynchronizer.SynchronizeSettings(ViewPreferences prefs, CppLanguageServiceSettings settings)
    {
        SynchronizeSettings(new IndentSettings { InsertTabs = prefs.IsEnabled, TabSize = prefs.Width, IndentSize = prefs.Height }, settings);
    }

    public void SynchronizeSettings(IndentSettings indentSettings, CppLanguageServiceSettings settings)
    {
        try
        {
            var newSettings = new FormatSnapshot(indentSettings, settings);
            // Equals on the struct compares field by field (ValueType.Equals), including the
            // nested NewLineSettings, so any changed preference forces a rebuild.
            if (newSettings.Equals(_cached))
                return;

            _cached = newSettings;

            // A missing file is seeded with a comment line plus the YAML document start '---' and
            // end '...' markers, which gives the parser an empty document to fill.
            var lines = File.Exists(this.SettingsFile) 
                ? File.ReadAllLines(this.SettingsFile).ToList()
                : (new[] {"#Generated from Visual Studio settings", "---", "..." }).ToList();

            var f = new ClangFormatYamlParser(lines.ToArray());
            var sections = f.ToDocument();
            // Keys match case-insensitively, so 'tabwidth' in the file and 'TabWidth' from ApplyTo
            // land in the same slot.
            var options = sections.Entries.ToOverridingDictionary(x => x.Key, StringComparer.InvariantCultureIgnoreCase);

            newSettings.ApplyTo(options);

            // Only a document with no BasedOnStyle gets the llvm base and a ColumnLimit of 0; this
            // assignment also replaces any ColumnLimit already present.
            if (!options.ContainsKey("BasedOnStyle"))
            {
                options["BasedOnStyle"] = new ClangFormatConfiguration.ConfigEntry.ScalarEntry() { Key = "BasedOnStyle", Value = "llvm" };
                options["ColumnLimit"] = new ClangFormatConfiguration.ConfigEntry.ScalarEntry() { Key = "ColumnLimit", Value = "0" };
            }

            // Entries are put back ordered by lower-cased key, the same ordering ApplyTo uses for
            // the BraceWrapping children.
            sections.Entries = options.Values.OrderBy(x => x.Key.ToLower()).ToList();

            // Validate yields edit operations against the original lines; an empty result means
            // the file already matches, and nothing is written.
            var diff = f.Validate(sections);
            if (diff.Length != 0)
            {
                var ops = Enumerable.Reverse(diff).OrderByDescending(x => x.Line).ThenBy(x => x.GetSortPriority()).ToArray();
                // Line of the last removal; it starts at -1, so the first Removed op is never
                // skipped.
                int idxLastRemove = -1;
                foreach (var op in ops)
                    switch (op.Kind)
                    {
                        case ClangFormatYamlParser.MessageKind.Added:
                            // An insert goes after the hinted line, which is why it uses
                            // Line + 1.
                            lines.Insert(op.Line + 1, op.Text);
                            break;
                        case ClangFormatYamlParser.MessageKind.Changed:
                            lines[op.Line] = op.Text;
                            break;
                        case ClangFormatYamlParser.MessageKind.Removed:
                            if (idxLastRemove == op.Line) //We can have multiple differences referring to the same position
                                continue;
                            lines.RemoveAt(op.Line);
                            idxLastRemove = op.Line;
                            break;
                    }

                File.WriteAllLines(this.SettingsFile, lines.ToArray());
            }
        }
        catch(Exception ex)
        {
            // Failures go to the diagnostics handler and are not rethrown, so callers never see an
            // exception from this method.
            Diagnostics2.Instance.HandleException(ex, "failed to synchronize clang-format settings");
        }
    }

    /// <summary>
    /// Value-type capture of the inputs that shape the output; two snapshots built from the same
    /// preferences compare equal, which drives the early return.
    /// </summary>
    public struct FormatSnapshot
    {
        public readonly IndentSettings Source;
        public bool IndentBraces;
        public bool IndentNamespaceContents;
        public NewLineSettings NewLines;

        public FormatSnapshot(IndentSettings source, CppLanguageServiceSettings settings)
        {
            Source = source;

            var statements = settings.Formatting;
            IndentBraces = statements.Indentation.IndentBraces;
            IndentNamespaceContents = statements.Indentation.IndentNamespaceContents;

            NewLines = new NewLineSettings
            {
                ControlBlocks = Convert(statements.NewLines.ControlBlocks),
                Types = Convert(statements.NewLines.Types),
                Namespaces = Convert(statements.NewLines.Namespaces),
                Functions = Convert(statements.NewLines.Functions),
                Else = statements.NewLines.Else,
                Catch = statements.NewLines.Catch,
            };
        }

        /// <summary>
        /// Keep maps to null, meaning leave the file's value alone; Add and Remove map to true and
        /// false; any other mode also yields null.
        /// </summary>
        private static bool? Convert(StatementFormattingSettings.NewLineMode mode)
        {
            switch (mode)
            {
                case StatementFormattingSettings.NewLineMode.Keep:
                    return null;
                case StatementFormattingSettings.NewLineMode.Add:
                    return true;
                case StatementFormattingSettings.NewLineMode.Remove:
                    return false;
            }
            return null;
        }


        /// <summary>
        /// Indentation scalars are overwritten outright, and BreakBeforeBraces is set to Custom
        /// only as an inconclusive value. Brace flags are merged into the BraceWrapping section, so
        /// child keys that this method does not touch stay in it.
        /// </summary>
        public void ApplyTo(Dictionary<string, ClangFormatConfiguration.ConfigEntry> sections)
        {
            Insert(sections, "TabWidth", Source.TabWidth.ToString());
            Insert(sections, "ConstructorInitializerIndentWidth", Source.IndentSize.ToString());
            Insert(sections, "ContinuationIndentWidth", Source.IndentSize.ToString());
            Insert(sections, "IndentWidth", Source.IndentSize.ToString());
            Insert(sections, "UseTab", Source.UseTabs ? "Always" : "Never");
            Insert(sections, "NamespaceIndentation", IndentNamespaceContents ? "All" : "None");

            Insert(sections, "BreakBeforeBraces", "Custom", true);
            // An existing BraceWrapping entry that is a section is reused; if it is missing or not
            // a section, a new empty section replaces it in the dictionary.
            var braces = (sections.TryGetValue("BraceWrapping", out var f) ? f as ClangFormatConfiguration.ConfigEntry.SectionEntry :  null) ?? (ClangFormatConfiguration.ConfigEntry.SectionEntry)(sections["BraceWrapping"] = new ClangFormatConfiguration.ConfigEntry.SectionEntry() { Key = "BraceWrapping" });
            var innerLines = braces.Children.ToOverridingDictionary(x => x.Key, StringComparer.InvariantCultureIgnoreCase);

            Insert(innerLines, "AfterControlStatement", NewLines.ControlBlocks);
            Insert(innerLines, "AfterClass", NewLines.Types); 
            Insert(innerLines, "AfterEnum", NewLines.Types);
            Insert(innerLines, "AfterStruct", NewLines.Types);
            Insert(innerLines, "AfterUnion", NewLines.Types);
            Insert(innerLines, "AfterNamespace", NewLines.Namespaces);
            Insert(innerLines, "AfterFunction", NewLines.Functions);
            Insert(innerLines, "BeforeElse", NewLines.Else);
            Insert(innerLines, "BeforeCatch", NewLines.Catch);
            Insert(innerLines, "IndentBraces", IndentBraces);

            braces.Children = innerLines.Values.OrderBy(x => x.Key.ToLower()).ToArray();
        }

        /// <summary>
        /// A null flag becomes an inconclusive 'true', written only when the key is absent or not a
        /// scalar. Example: Keep for control blocks with 'AfterControlStatement: false' in the file
        /// leaves false; with the key absent, it adds true.
        /// </summary>
        void Insert(Dictionary<string, ClangFormatConfiguration.ConfigEntry> options, string name, bool? value)
        {
            if (value == null)
                Insert(options, name, "true", true);
            else
                Insert(options, name, value.Value ? "true" : "false");
        }

        /// <summary>
        /// An existing scalar has its value replaced unless the value is inconclusive. A non-scalar
        /// entry under the name, or no entry at all, gets a new scalar, even when the value is
        /// inconclusive.
        /// </summary>
        void Insert(Dictionary<string, ClangFormatConfiguration.ConfigEntry> options, string name, string value, bool inconclusive = false)
        {
            ClangFormatConfiguration.ConfigEntry option;
            if (options.TryGetValue(name, out option))
            {
                if (option is ClangFormatConfiguration.ConfigEntry.ScalarEntry o)
                {
                    if (inconclusive) //We don't want to override conclusive settings with inconclusive ones
                        return;

                    o.Value = value;
                    return;
                }
                
            }

            options[name] = new ClangFormatConfiguration.ConfigEntry.ScalarEntry() { Key = name, Value = value };
        }

        public struct NewLineSettings
        {
            public bool? ControlBlocks;
            public bool? Types;
            public bool? Namespaces;
            public bool? Functions;
            public bool? Else;
            public bool? Catch;
        }
    }
}
