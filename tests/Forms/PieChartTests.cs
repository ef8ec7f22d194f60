using System.Drawing;
using Xunit;

namespace Core.Tests.Forms
{
    public class PieChartTests
    {
        static Bitmap Render(PieChart chart)
        {
            var bitmap = new Bitmap(chart.Width, chart.Height);
            chart.DrawToBitmap(bitmap, new Rectangle(0, 0, chart.Width, chart.Height));
            return bitmap;
        }

        static bool Near(Color actual, Color expected) => System.Math.Abs(actual.R - expected.R) < 30 && System.Math.Abs(actual.G - expected.G) < 30 && System.Math.Abs(actual.B - expected.B) < 30;

        [Fact]
        public void SlicesTakeTheirShareOfThePieBesideTheLegend()
        {
            using (var chart = new PieChart { Width = 300, Height = 200, BackColor = Color.White, LegendPlacement = PieChart.LegendSide.Right })
            {
                chart.SetSliceValue(chart.AddSlice("one", Color.Red), 1);
                chart.SetSliceValue(chart.AddSlice("three", Color.Blue), 3);
                using (var bitmap = Render(chart))
                {
                    // The legend is on the right, so the pie sits in the left part; the first
                    // slice sweeps the quarter clockwise from three o'clock.
                    int cx = 0, cy = 100, r = 0;
                    for (int x = 0; x < 300; x++)
                        if (!Near(bitmap.GetPixel(x, cy), Color.White)) { cx = x; break; }
                    for (int x = 299 - 100; x > cx; x--)
                        if (!Near(bitmap.GetPixel(x, cy), Color.White)) { r = (x - cx) / 2; break; }
                    cx += r;
                    Assert.InRange(r, 80, 100);
                    Assert.True(Near(bitmap.GetPixel(cx + r / 2, cy + r / 2), Color.Red));
                    Assert.True(Near(bitmap.GetPixel(cx - r / 2, cy - r / 2), Color.Blue));
                    Assert.True(Near(bitmap.GetPixel(cx + r / 2, cy - r / 2), Color.Blue));
                    // The legend keeps a margin to the right edge, so its longest label is whole.
                    for (int x = 296; x < 300; x++)
                        for (int y = 0; y < 200; y++)
                            Assert.True(Near(bitmap.GetPixel(x, y), Color.White), "legend at " + x + "," + y);
                }

                // With the legend on the left the pie moves right.
                chart.LegendPlacement = PieChart.LegendSide.Left;
                using (var bitmap = Render(chart))
                    Assert.True(Near(bitmap.GetPixel(240, 60), Color.Blue));

                // Without room for the pie nothing is drawn, the legend neither.
                chart.Width = 60;
                using (var bitmap = Render(chart))
                    for (int x = 0; x < 60; x += 5)
                        for (int y = 0; y < 200; y += 5)
                            Assert.True(Near(bitmap.GetPixel(x, y), Color.White));
            }
        }
    }
}
