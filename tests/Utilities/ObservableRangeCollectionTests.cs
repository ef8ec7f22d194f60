/*
 * Checks that ObservableRangeCollection inserts or removes a range with a single CollectionChanged
 * event that carries all the items and the start index, and that it rejects a null range.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Xunit;

namespace Core.Tests.Utilities
{
    public class ObservableRangeCollectionTests
    {
        [Fact]
        public void RangesAreInsertedAndRemovedWithOneNotificationEach()
        {
            var list = new ObservableRangeCollection<string> { "a", "d" };
            var events = new List<NotifyCollectionChangedEventArgs>();
            list.CollectionChanged += (s, e) => events.Add(e);

            // Inserting at index 1 puts b and c between a and d and raises one Add event starting
            // at 1.
            list.InsertRange(1, new[] { "b", "c" });
            Assert.Equal(new[] { "a", "b", "c", "d" }, list);
            var added = Assert.Single(events);
            Assert.Equal(NotifyCollectionChangedAction.Add, added.Action);
            Assert.Equal(1, added.NewStartingIndex);
            Assert.Equal(new[] { "b", "c" }, added.NewItems);

            // Removing three items from index 0 raises one Remove event that lists all three.
            list.RemoveRange(0, 3);
            Assert.Equal(new[] { "d" }, list);
            Assert.Equal(2, events.Count);
            Assert.Equal(NotifyCollectionChangedAction.Remove, events[1].Action);
            Assert.Equal(new[] { "a", "b", "c" }, events[1].OldItems);
            Assert.Throws<ArgumentNullException>(() => list.InsertRange(0, null));
        }
    }
}
