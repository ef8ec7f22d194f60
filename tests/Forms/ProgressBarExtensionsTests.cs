/*
 * Checks SetProgress. A fraction such as 0.25 or 1 switches the bar to Continuous and sets Value
 * to fraction times Maximum, so 0.25 of 200 is 50 and 1 gives 200. A value outside that range,
 * such as 1.5 or -0.1, switches the bar to Marquee.
 */
using System.Windows.Forms;
using Xunit;

namespace Core.Tests.Forms
{
    public class ProgressBarExtensionsTests
    {
        [Fact]
        public void FractionsInRangeFillTheBarAndOthersShowMarquee()
        {
            using (var bar = new ProgressBar { Maximum = 200 })
            {
                ProgressBarExtensions.SetProgress(bar, 1.5);
                Assert.Equal(ProgressBarStyle.Marquee, bar.Style);
                ProgressBarExtensions.SetProgress(bar, 0.25);
                Assert.Equal(ProgressBarStyle.Continuous, bar.Style);
                Assert.Equal(50, bar.Value);
                ProgressBarExtensions.SetProgress(bar, 1);
                Assert.Equal(200, bar.Value);
                ProgressBarExtensions.SetProgress(bar, -0.1);
                Assert.Equal(ProgressBarStyle.Marquee, bar.Style);
            }
        }
    }
}
