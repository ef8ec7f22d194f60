/*
 * Checks Bounds2 as a growing rectangle: inverted bounds take the included points, width, height
 * and clamps follow from them, Union takes the outer edges, and NaN or undefined bounds stay
 * undefined.
 */
using Xunit;

namespace Core.Tests.Utilities
{
    public class Bounds2Tests
    {
        [Fact]
        public void BoundsGrowToTheIncludedPointsAndClampValues()
        {
            // Starting inverted, the first point sets the bounds.
            var b = Bounds2.Inverted();
            b.Include(2, -1);
            b.Include(5, 3);
            // Arguments run min X, max X, min Y, max Y, so points (2,-1) and (5,3) give width
            // 5-2=3 and height 3-(-1)=4.
            Assert.Equal(new Bounds2(2, 5, -1, 3), b);
            Assert.Equal(3, b.Width);
            Assert.Equal(4, b.Height);
            Assert.Equal(2, b.ClampX(-10));
            Assert.Equal(5, b.ClampX(10));
            Assert.Equal(0.5, b.ClampY(0.5));

            var u = Bounds2.Union(b, new Bounds2(0, 1, 0, 10));
            Assert.Equal(new Bounds2(0, 5, -1, 10), u);

            // An undefined rectangle stays undefined, and one NaN makes it so.
            var undefined = Bounds2.Undefined;
            undefined.Include(1, 1);
            Assert.False(undefined.IsDefined);
            Assert.False(new Bounds2(0, 1, double.NaN, 1).IsDefined);
            Assert.True(b.IsDefined);
        }
    }
}
