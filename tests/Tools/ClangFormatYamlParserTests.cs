/*
 * Checks ClangFormatYamlParser and ClangFormatConfiguration. The parser reads the lines of a
 * .clang-format file into scalar and section entries. Validate compares an edited document with
 * the original lines and reports Changed, Removed and Added lines. Line numbers are 0-based and
 * include the "---" line. CreateOverlay and Resolve keep only the user values that differ from a
 * base style.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Entry = ClangFormatConfiguration.ConfigEntry;

namespace Core.Tests.Tools
{
    public class ClangFormatYamlParserTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "cfy" + Guid.NewGuid().ToString("N"));

        public ClangFormatYamlParserTests() => Directory.CreateDirectory(dir);
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Writing and reading a real file makes the parser see exactly what File.ReadAllLines
        /// returns.
        /// </summary>
        string[] WriteAndRead(params string[] lines)
        {
            string path = Path.Combine(dir, ".clang-format");
            File.WriteAllLines(path, lines);
            return File.ReadAllLines(path);
        }

        static Entry.ScalarEntry Scalar(string key, string value) => new Entry.ScalarEntry { Key = key, Value = value };

        [Fact]
        public void AnEditedFileIsReportedAsChangedRemovedAndAddedLines()
        {
            // "IndentWidth: 4 " has a trailing space, and the changed line is reported without it.
            var parser = new ClangFormatYamlParser(WriteAndRead("---", "BasedOnStyle: LLVM", "IndentWidth: 4 ",
                "BraceWrapping:", "  AfterClass: true", "  AfterEnum: false", "..."));
            var doc = parser.ToDocument();
            // A document that was not edited gives no messages.
            Assert.Empty(parser.Validate(doc));

            ((Entry.ScalarEntry)doc.Entries[1]).Value = "2";
            var braces = (Entry.SectionEntry)doc.Entries[2];
            Assert.Equal(new[] { "AfterClass", "AfterEnum" }, braces.Children.Select(c => c.Key));
            braces.Children = new Entry[] { braces.Children[0], Scalar("AfterStruct", "true") };
            doc.Entries.Add(Scalar("ColumnLimit", "100"));

            var messages = parser.Validate(doc).Select(m => m.Kind + "@" + m.Line + ":" + m.Text).ToArray();
            // IndentWidth is at index 2, and AfterEnum is removed at index 5. Both additions are
            // reported at 5, the last line inside the fences, with the nested one indented by two
            // spaces.
            Assert.Equal(new[] { "Changed@2:IndentWidth: 2", "Removed@5:", "Added@5:  AfterStruct: true", "Added@5:ColumnLimit: 100" }, messages);
        }

        [Fact]
        public void TheFenceLinesDecideWhereParsingStartsAndAdditionsGo()
        {
            // Without '---' parsing starts at the top; an empty last line stands in for '...'.
            var parser = new ClangFormatYamlParser(new[] { "UseTab: Never", "IncludeCategories:", "  - Regex: '^<'", "    Priority: 2", "" });
            var doc = parser.ToDocument();
            Assert.Equal(new[] { "UseTab", "IncludeCategories" }, doc.Entries.Select(e => e.Key));
            Assert.Equal(new[] { "Regex", "Priority" }, ((Entry.SectionEntry)doc.Entries[1]).Children.Select(c => c.Key));
            // Quotes are kept as part of the value.
            Assert.Equal("'^<'", ((Entry.ScalarEntry)((Entry.SectionEntry)doc.Entries[1]).Children[0]).Value);

            doc.Entries.Add(new Entry.SectionEntry { Key = "Empty" });
            doc.Entries.Add(new Entry.SectionEntry { Key = "SpaceBeforeParensOptions", Children = new Entry[] { Scalar("AfterFunctionDefinitionName", "true") } });
            // The section with no children gives no message. The other section is added at index
            // 3, after the last entry, as a "Key: " header followed by indented children.
            Assert.Equal(new[] { "3:SpaceBeforeParensOptions: ", "3:  AfterFunctionDefinitionName: true" },
                parser.Validate(doc).Select(m => m.Line + ":" + m.Text));

            // An opening "---" without a closing line throws.
            Assert.ThrowsAny<Exception>(() => new ClangFormatYamlParser(new[] { "---", "UseTab: Never" }));
        }

        [Fact]
        public void AHashInAQuotedValueStaysAndATrailingCommentIsKeptOnAChangedLine()
        {
            var parser = new ClangFormatYamlParser(WriteAndRead("---", "CommentPragmas: '^ #pragma'", "IndentWidth: 4 # four", "..."));
            var doc = parser.ToDocument();
            // A '#' inside quotes is part of the value, not a comment.
            Assert.Equal("'^ #pragma'", ((Entry.ScalarEntry)doc.Entries[0]).Value);

            ((Entry.ScalarEntry)doc.Entries[1]).Value = "2";
            // The original " # four" is kept after the new value.
            Assert.Equal(new[] { "Changed@2:IndentWidth: 2 # four" }, parser.Validate(doc).Select(m => m.Kind + "@" + m.Line + ":" + m.Text));
        }

        [Fact]
        public void AnOverlayKeepsOnlyValuesThatDifferFromTheBase()
        {
            var baseStyle = new ClangFormatYamlParser(WriteAndRead("---", "IndentWidth: 4", "UseTab: Never",
                "BraceWrapping:", "  AfterClass: true", "  AfterEnum: false", "...")).ToDocument();
            var user = new ClangFormatConfiguration();
            user.Entries.Add(Scalar("IndentWidth", "4"));
            user.Entries.Add(Scalar("UseTab", "Always"));
            user.Entries.Add(Scalar("NotInBase", "1"));
            user.Entries.Add(new Entry.SectionEntry { Key = "BraceWrapping", Children = new Entry[] { Scalar("AfterEnum", "true") } });

            var overlay = user.CreateOverlay(baseStyle);
            // The overlay keeps the base's keys in the base's order: NotInBase is dropped, and
            // IndentWidth is still listed even though its value did not change.
            Assert.Equal(new[] { "IndentWidth", "UseTab", "BraceWrapping" }, overlay.Entries.Select(e => e.Key));
            var resolved = overlay.Resolve().Entries;
            // Resolve keeps only entries that differ from the base, so IndentWidth is gone. The
            // user's BraceWrapping has one entry, AfterEnum set to true, while AfterClass, which
            // the user left out, is not carried over.
            Assert.Equal(new[] { "UseTab : Always", "BraceWrapping : 1 entries" }, resolved.Select(e => e.ToString()));
            Assert.Equal("AfterEnum : true", ((Entry.SectionEntry)resolved[1]).Children.Single().ToString());
            // A null base throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => user.CreateOverlay(null));
        }

        [Fact]
        public void ASectionInsideASectionTheUserLeftOutKeepsItsKey()
        {
            var baseStyle = new ClangFormatConfiguration();
            baseStyle.Entries.Add(new Entry.SectionEntry { Key = "Outer", Children = new Entry[] { new Entry.SectionEntry { Key = "Inner", Children = new Entry[] { Scalar("A", "1") } } } });
            var overlay = new ClangFormatConfiguration().CreateOverlay(baseStyle);
            // Even with an empty user configuration, the nested section in the overlay keeps its
            // key.
            Assert.Equal("Inner", ((Entry.SectionEntry)overlay.Entries.Single()).Children.Single().Key);
        }
    }
}
