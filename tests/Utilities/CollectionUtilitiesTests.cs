/*
 * Exercises CollectionUtilities: one test keeps a List<string> in step with an
 * ObservableCollection<int> through its CollectionChanged events, another checks how the array and
 * dictionary helpers handle nulls, case and matches, and a third checks FirstWhereOrDefault's
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xunit;

namespace Core.Tests.Utilities
{
    public class CollectionUtilitiesTests
    {
        [Fact]
        public void AListMirrorsEveryChangeOfAnObservableCollection()
        {
            var source = new ObservableCollection<int> { 1, 2, 3 };
            var target = new List<string> { "#1", "#2", "#3" };
            // Changes are applied by index, so the target has to start with one projected item per
            // source item.
            source.CollectionChanged += (s, e) => CollectionUtilities.ApplyCollectionChange(source, e, target, i => "#" + i);

            source.Add(4);
            source.Insert(0, 0);
            source.RemoveAt(2);
            source[1] = 10;
            source.Move(1, 3);
            source.Move(3, 0);
            // Trace: {1,2,3,4}, {0,1,2,3,4}, {0,1,3,4}, {0,10,3,4}, then Move(1,3) gives
            // {0,3,4,10} and Move(3,0) gives {10,0,3,4}.
            Assert.Equal(new[] { "#10", "#0", "#3", "#4" }, target);

            source.Clear();
            Assert.Empty(target);
        }

        [Fact]
        public void ArrayHelpersTreatNullAsEmptyWhereTheySaySo()
        {
            // Concat skips a null part, while ConcatArrays gives null only when both inputs are
            // null.
            Assert.Equal(new[] { 1, 2, 3 }, CollectionUtilities.Concat(new[] { 1 }, null, new[] { 2, 3 }));
            Assert.Null(CollectionUtilities.ConcatArrays<int>(null, null));
            Assert.Equal(new[] { 5 }, CollectionUtilities.ConcatArrays(null, new[] { 5 }));
            Assert.Null(CollectionUtilities.SelectToArray<int, string>(null, i => i.ToString()));
            Assert.Equal(new[] { "2", "4" }, CollectionUtilities.WhereSelectToArray(new[] { 1, 2, 3, 4 }, i => i.ToString(), i => i % 2 == 0));

            Assert.True(CollectionUtilities.ArraysEqual<string>(null, null));
            Assert.False(CollectionUtilities.ArraysEqual(new[] { "a" }, null));
            Assert.True(CollectionUtilities.ArraysEqual(new[] { "a" }, new[] { "A" }, StringComparer.OrdinalIgnoreCase));
            Assert.False(CollectionUtilities.BytesEqual(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
            Assert.Equal(2, CollectionUtilities.IndexOfBytes(new byte[] { 9, 8, 7, 6 }, new byte[] { 7, 6 }));
            Assert.Equal(-1, CollectionUtilities.IndexOfBytes(new byte[] { 7 }, new byte[] { 7, 6 }));
            // Both range ends are included, so 3 to 5 yields three values.
            Assert.Equal(new[] { 3, 4, 5 }, CollectionUtilities.RangeToArray(3, 5, i => i));

            // With false, keys match regardless of case, so "KEY" finds "Key", whose value is its
            // length 3; with true they do not.
            var byName = CollectionUtilities.ToDictionaryByName(new[] { "Key" }, false, k => k.Length);
            Assert.Equal(3, byName["KEY"]);
            Assert.False(CollectionUtilities.ToDictionaryByName<int>(new[] { "Key" }, true).ContainsKey("KEY"));
        }

        [Fact]
        public void FirstWhereOrDefaultGivesTheCallersFallbackWhenNothingMatches()
        {
            Assert.Equal("none", CollectionUtilities.FirstWhereOrDefault(new[] { "a", "b" }, s => s == "c", "none"));
        }
    }
}
