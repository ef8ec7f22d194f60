/*
 * Checks which borders of a 100 by 50 panel a point counts as touching with a 5-pixel margin.
 * (4,4) is within 5 of the top and left, and (96,46) within 5 of the right and bottom. (5,20) and
 * (95,45) lie exactly 5 away and count as no border, and a null control gives None.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Core.Tests.Forms
{
    public class EdgeHitTesterTests
    {
        [Theory]
        [InlineData(4, 4, EdgeHitTester.Edges.Top | EdgeHitTester.Edges.Left)]
        [InlineData(5, 20, EdgeHitTester.Edges.None)]
        [InlineData(96, 46, EdgeHitTester.Edges.Right | EdgeHitTester.Edges.Bottom)]
        [InlineData(95, 45, EdgeHitTester.Edges.None)]
        public void PointsNearABorderNameThatBorder(int x, int y, EdgeHitTester.Edges expected)
        {
            using (var panel = new Panel { Width = 100, Height = 50 })
                Assert.Equal(expected, EdgeHitTester.HitTestEdges(panel, new Point(x, y), 5));
            Assert.Equal(EdgeHitTester.Edges.None, EdgeHitTester.HitTestEdges(null, new Point(0, 0), 5));
        }
    }
}
