/*
 * Checks how CompactArray grows and is read, and how LazyCompactArray creates slots. Buffers grow
 * by a ratio, while sorting, enumeration and TryGet cover only the used length. A lazy slot calls
 * its factory once and extends the array to reach the requested index.
 */
using System.Collections.Generic;
using MeldeTia.Collections;
using Xunit;

namespace Core.Tests.Utilities
{
    public class CompactArrayTests
    {
        [Fact]
        public void LazySlotsAreCreatedOnceEachAndTheArrayGrowsToReachThem()
        {
            var created = new List<int>();
            var locks = new LazyCompactArray<object>(1, 0, 3);

            // Asking for index 5 extends the array to length 6 and leaves the earlier slots null.
            var first = locks.GetOrCreate(5, i => { created.Add(i); return new object(); });

            // A second request returns the stored object without calling the factory again.
            Assert.Same(first, locks.GetOrCreate(5, i => { created.Add(i); return new object(); }));
            Assert.Equal(new[] { 5 }, created);
            Assert.Equal(6, locks.Length);
            Assert.Equal(new object[] { null, null, null, null, null, first }, locks);
        }

        [Fact]
        public void SlotsGrowByTheRatioAndOnlyTheUsedLengthIsSortedOrRead()
        {
            // The fourth Add overflows the first buffer, which grows to 6; by the time slot 8 is
            // provided, it has grown to 12.
            var array = new CompactArray<int>(3, 2, 1);
            array.Add(30); array.Add(10); array.Add(20); array.Add(40);
            Assert.Equal(6, array.GetUnderlyingBuffer().Length);
            // AddRange returns the index of its first added item, here 4.
            Assert.Equal(4, array.AddRange(new[] { 5, 6, 7 }));
            // ProvideSlot returns a reference, extending the used length to 9 and leaving slot 7
            // at zero.
            array.ProvideSlot(8) = 9;
            Assert.Equal(12, array.GetUnderlyingBuffer().Length);

            array[1] = 50;
            // Only the first four items are sorted, so 30, 50, 20, 40 become 20, 30, 40, 50.
            array.Sort(Comparer<int>.Default, 0, 4);
            Assert.Equal(new[] { 20, 30, 40, 50, 5, 6, 7, 0, 9 }, array);
            array.Sort(Comparer<int>.Default);
            Assert.Equal(new[] { 0, 5, 6, 7, 9, 20, 30, 40, 50 }, array);

            // TryGet refuses indexes past the used length of 9, and negative ones too.
            Assert.True(array.TryGet(8, out int last));
            Assert.Equal(50, last);
            Assert.False(array.TryGet(9, out _));
            Assert.False(array.TryGet(-1, out _));

            // A zero initial size is allowed, and the first Add still lands at index 0.
            var empty = new CompactArray<int>(0, 0, 3);
            Assert.Empty(empty);
            Assert.Equal(0, empty.Add(1));
            Assert.Equal(new[] { 1 }, empty);
        }
    }
}
