/*
 * Checks RealTimeWatchItem: it turns its request into a watch request, keeps the paused state of
 * the item, the request and the provider together, passes on the provider's change of selected
 * source as TimedDataSourceChanged, reports editability from any dynamic preset, and disposes its
 * provider with itself. Also checks the union and length of TimeBounds.
 */
using System.Collections.Generic;
using System.ComponentModel;
using VisualGDB.Backend.AdvancedAnalysis;
using Xunit;

namespace Core.Tests.LiveWatch
{
    public class RealTimeWatchItemTests
    {
        /// <summary>
        /// The provider starts paused so the test can see the item unpause it; Raise fires
        /// PropertyChanged on demand, and Disposed records the Dispose call.
        /// </summary>
        class Provider : IRealtimeDataProvider
        {
            public event PropertyChangedEventHandler PropertyChanged;
            public string OriginalExpression => "counter";
            public RealtimeDataSourceType[] SupportedSources => new RealtimeDataSourceType[0];
            public int SelectedSourceIndex { get; set; }
            public IRealTimeWatchDataSource SelectedDataSource => null;
            public bool Paused { get; set; } = true;
            public bool Disposed;
            public void DiscardCollectedData() { }
            public void Dispose() => Disposed = true;
            public void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        [Fact]
        public void WatchKeepsItsRequestAndProviderInStep()
        {
            // A plain request becomes a watch by name, and the provider starts unpaused with it.
            var provider = new Provider();
            // A plain AdvancedWatchRequest is turned into a RealtimeWatchRequest.ByName.
            var item = new RealTimeWatchItem(new AdvancedWatchRequest("counter"), provider);
            var byName = Assert.IsType<RealtimeWatchRequest.ByName>(item.OriginalRequest);
            Assert.Equal("counter", byName.Name);
            Assert.False(provider.Paused);
            Assert.Equal("counter", item.AlternateLabelText);

            var changes = new List<string>();
            item.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            int sourceChanges = 0;
            item.TimedDataSourceChanged += (s, e) => sourceChanges++;
            item.Paused = true;
            Assert.True(byName.IsPaused && provider.Paused);
            // Setting Paused on the item writes through to both the request and the provider, and
            // raises "Paused" alone.
            Assert.Equal(new[] { "Paused" }, changes);

            // Only a change of the selected source is passed on.
            provider.Raise(nameof(IRealtimeDataProvider.Paused));
            provider.Raise(nameof(IRealtimeDataProvider.SelectedDataSource));
            Assert.Equal(1, sourceChanges);

            // A restored request keeps its paused state; watches of a dynamic preset are fixed.
            var restored = new RealTimeWatchItem(new RealtimeWatchRequest.ByName { Name = "x", IsPaused = true }, provider = new Provider { Paused = false });
            Assert.True(provider.Paused);
            Assert.True(restored.IsEditable);
            restored.RelatedDynamicPreset = new DynamicRealTimeWatchPreset();
            // Setting a related dynamic preset turns IsEditable off.
            Assert.False(restored.IsEditable);
            restored.Dispose();
            // Disposing the item disposes the provider it was given.
            Assert.True(provider.Disposed);
        }

        [Fact]
        public void TimeBoundsUnionSkipsEmptyRanges()
        {
            // Overlapping ranges join into the range from the smaller start to the larger end.
            Assert.Equal(new TimeBounds(5, 20), new TimeBounds(5, 10).Union(new TimeBounds(8, 20)));
            // The range (3, 3) has zero length and is left out of the union.
            Assert.Equal(new TimeBounds(8, 20), new TimeBounds(3, 3).Union(new TimeBounds(8, 20)));
            // The range (9, 2) ends before it starts, so it counts as empty.
            Assert.Equal(new TimeBounds(5, 10), new TimeBounds(5, 10).Union(new TimeBounds(9, 2)));
            // Length is the end minus the start: 20 - 5 = 15.
            Assert.Equal(15UL, new TimeBounds(5, 20).Length);
        }
    }
}
