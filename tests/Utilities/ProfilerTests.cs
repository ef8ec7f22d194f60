/*
 * Checks that a profiler attached to named regexes keeps one entry per name, and that time spent
 * in Match is recorded apart from time spent in IsMatch.
 */
using System;
using System.Linq;
using MeldeTia;
using Xunit;

namespace Core.Tests.Utilities
{
    public class ProfilerTests
    {
        [Fact]
        public void MatchTimeIsKeptPerRegexApartFromIsMatchTime()
        {
            var profiler = new Profiler();
            var slow = new SerializableRegex("(a+)+b");
            var quick = new SerializableRegex("c");
            profiler.AttachProfiler(slow, "slow");
            profiler.AttachProfiler(quick, "quick");

            // The nested repetition backtracks long enough to be measured.
            slow.Match(new string('a', 18));
            quick.IsMatch("abc");
            quick.IsMatch("xyz");

            // Sorting by name makes entries[0] the quick regex and entries[1] the slow one,
            // whatever order the profiler stores them in.
            var entries = profiler.Entries.OrderBy(e => e.Name).ToArray();
            Assert.Equal(new[] { "quick", "slow" }, entries.Select(e => e.Name));
            Assert.True(entries[1].PrimaryTime > TimeSpan.Zero);
            // Only Match ran on the slow regex, so its secondary time stays zero and its total
            // equals its primary time.
            Assert.Equal(TimeSpan.Zero, entries[1].SecondaryTime);
            Assert.Equal(TimeSpan.Zero, entries[0].PrimaryTime);
            Assert.Equal(entries[1].PrimaryTime, entries[1].TotalTime);
        }
    }
}
