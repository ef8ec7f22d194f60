/*
 * Checks that PointSeries keeps its points sorted by X with at most one point per X, and that
 * Tabulate samples a function over a range that excludes its end.
 */
using System.Linq;
using Xunit;

namespace Core.Tests.LiveWatch
{
    public class PointSeriesTests
    {
        [Fact]
        public void PointsComeSortedByXWithOnePointPerX()
        {
            var series = new PointSeries();
            series.Add(3, 30);
            series.AddTagged(1, 10, 7);
            // A second point at X=3 adds nothing, which is why Count stays 3.
            series.Add(3, 30);
            series.Add(2, 20);

            Assert.Equal(new[] { "(X=1, Y=10, tag=7)", "(X=2, Y=20)", "(X=3, Y=30)" }, series.Points.Select(p => p.ToString()));
            // GetPoint indexes by sorted position, so index 1 is the point at X=2.
            Assert.Equal(2, series.GetPoint(1).X);
            Assert.Equal(3, series.Count);

            // RemoveBelow(2) drops the point at X=1; a point added below 2 afterwards is still
            // accepted and sorted into place.
            series.RemoveBelow(2);
            series.Add(0.5, 5);
            Assert.Equal(new[] { 0.5, 2, 3 }, series.Points.Select(p => p.X));
        }

        [Fact]
        public void TabulateStopsBeforeTheEnd()
        {
            var row = PointSeries.Tabulate(x => x * x, 0, 1, 0.25);
            // The samples are 0, 0.25, 0.5 and 0.75, squared; 1 is left out.
            Assert.Equal(new[] { 0, 0.0625, 0.25, 0.5625 }, row.Points.Select(p => p.Y));
        }
    }
}
