/*
 * Checks IgnoreMatcher, which reads a rule file from each folder on a path's way up to the root
 * and applies its rules to everything below it. It also checks that rule files are cached per
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.FilesAndLists
{
    public class IgnoreMatcherTests : IDisposable
    {
        const string RuleFile = ".testignore";
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
        /// deletes it.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "ign" + Guid.NewGuid().ToString("N"));

        public IgnoreMatcherTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllLines(Path.Combine(root, RuleFile), new[] { "*.o", "build" });
            // The subfolder's rules add a "?" pattern and an upper-case "*.O".
            File.WriteAllLines(Path.Combine(root, "sub", RuleFile), new[] { "secret?.txt", "*.O" });
        }

        public void Dispose() => Directory.Delete(root, true);

        string P(string relative) => Path.Combine(root, relative);

        [Fact]
        public void RulesInAFolderApplyToEverythingBelowIt()
        {
            var matcher = new IgnoreMatcher(RuleFile);
            Assert.True(matcher.IsIgnored(P("a.o")));
            // Root rules reach folders that have no rule file, and B.O matching "*.o" shows that
            // case is ignored.
            Assert.True(matcher.IsIgnored(P("src/deep/B.O")));
            Assert.True(matcher.IsIgnored(P("build")));
            Assert.True(matcher.IsIgnored(P("sub/secret1.txt")));
            // The rule from sub does not apply in the root, and "?" matches exactly one character,
            // so secret12 does not match.
            Assert.False(matcher.IsIgnored(P("secret1.txt")));
            Assert.False(matcher.IsIgnored(P("sub/secret12.txt")));
            Assert.False(matcher.IsIgnored(P("a.c")));
        }

        [Fact]
        public void WithAMatchListEveryFolderWhoseRulesMatchIsReported()
        {
            var matcher = new IgnoreMatcher(RuleFile);
            var matches = new List<IgnoreMatcher.MatchInfo>();
            // The match list is filled from the nearest folder outward: sub's "*.O" comes first,
            // then the root's "*.o".
            Assert.True(matcher.IsIgnored(P("sub/x.o"), matches));
            // Backslashes are turned into slashes so the comparison works on any OS.
            Assert.Equal(new[] { P("sub/" + RuleFile) + "|*.O", P(RuleFile) + "|*.o" }, matches.Select(m => m.SourceFile.Replace('\\', '/') + "|" + m.RuleText));

            // Rule files are read once per folder.
            File.Delete(P("sub/" + RuleFile));
            // The deleted sub rules still apply through the cached copy, while a new matcher reads
            // the disk again and no longer ignores the file.
            Assert.True(matcher.IsIgnored(P("sub/secret2.txt")));
            Assert.False(new IgnoreMatcher(RuleFile).IsIgnored(P("sub/secret2.txt")));
        }
    }
}
