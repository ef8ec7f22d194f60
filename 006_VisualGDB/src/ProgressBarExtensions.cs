/*
 * Scales a fraction to the bar's Maximum, so 0.25 of 200 gives 50; any result outside 0..Maximum
 * switches the bar to marquee.
 */
using System.Windows.Forms;

public static class ProgressBarExtensions
{
	public static void SetProgress(ProgressBar progressBar, double fraction)
	{
		int num = (int)(fraction * (double)progressBar.Maximum);
		if (num < 0 || num > progressBar.Maximum)
		{
			progressBar.Style = ProgressBarStyle.Marquee;
			return;
		}
		progressBar.Style = ProgressBarStyle.Continuous;
		progressBar.Value = num;
	}
}
