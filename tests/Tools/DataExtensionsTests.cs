/*
 * Checks the collection helpers: building a dictionary in which later items replace earlier ones,
 * a lower-bound binary search, insert-once lookups, and helpers that accept null or short
 * sequences.
 */
using System.Collections.Generic;
using MeldeTia.Tools;
using Xunit;

namespace Core.Tests.Tools
{
    public class DataExtensionsTests
    {
        [Fact]
        public void OverridingDictionaryKeepsTheLastEntryPerKey()
        {
            // With the case-insensitive comparer, "a" and "A" are one key, so "A=3" replaces "a=1"
            // and only two keys remain.
            var dict = new[] { "a=1", "B=2", "A=3" }.ToOverridingDictionary(s => s.Split('=')[0], System.StringComparer.InvariantCultureIgnoreCase);
            Assert.Equal(2, dict.Count);
            Assert.Equal("A=3", dict["a"]);
        }

        [Fact]
        public void LowerBoundFindsTheLastEntryNotAboveTheKey()
        {
            int[] lines = { 3, 7, 7, 12 };
            // The result is the last index whose value is not above the key. 7 occurs at indexes 1
            // and 2 and gives 2; 9 also gives 2; a key below every value gives -1, and one above
            // every value gives the last index, 3.
            Assert.Equal(2, lines.BinarySearchForLowerBound(7, (l, k) => l.CompareTo(k)));
            Assert.Equal(2, lines.BinarySearchForLowerBound(9, (l, k) => l.CompareTo(k)));
            Assert.Equal(-1, lines.BinarySearchForLowerBound(1, (l, k) => l.CompareTo(k)));
            Assert.Equal(3, lines.BinarySearchForLowerBound(100, (l, k) => l.CompareTo(k)));
        }

        [Fact]
        public void DictionaryHelpersInsertOnceAndTolerateMissingKeys()
        {
            var dict = new Dictionary<string, List<int>>();
            dict.GetOrInsertNew("x").Add(1);
            // The list is created on the first call only, so both additions land in it.
            dict.GetOrInsertNew("x").Add(2);
            Assert.Equal(new[] { 1, 2 }, dict["x"]);
            int calls = 0;
            var cache = new Dictionary<int, string>();
            cache.GetOrInsert(5, k => { calls++; return "v" + k; });
            Assert.Equal("v5", cache.GetOrInsert(5, k => { calls++; return "other"; }));
            // The factory runs only on a miss, so the second call returns "v5" and calls stays 1.
            Assert.Equal(1, calls);
            // A missing key gives null, and nothing is inserted.
            Assert.Null(cache.GetOrDefault(6));
        }

        [Fact]
        public void NullAndShortSequencesAreTolerated()
        {
            string[] none = null;
            Assert.Empty(none.EnsureNotNull());
            Assert.True(none.IsNullOrEmpty());
            // An index past the end gives null instead of throwing.
            Assert.Null(new[] { "a" }.TryGet(1));
            Assert.Equal("a", new[] { "a" }.TryGet(0));
            Assert.Equal(new[] { "a", "c" }, new[] { "a", null, "c" }.WhereNotNullArray());
            var kv = "42-generic".SplitToKeyValueAt('-');
            Assert.Equal("42", kv.Key);
            Assert.Equal("generic", kv.Value);
            // Leading whitespace followed by '#' counts as a comment, so the result is a default
            // pair with a null key.
            Assert.Null("  # x=1".TryGetKeyValuePairIfNotCommented('=').Key);
        }
    }
}
