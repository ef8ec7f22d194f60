using System.Diagnostics;
using Xunit;

namespace Core.Tests.Forms
{
	public class EngineInitDialogTests
	{
		[Fact]
		public void DialogClosesItselfOnceItsTimeIsUp()
		{
			using (var dialog = new EngineInitDialog(250))
			{
				var clock = Stopwatch.StartNew();
				dialog.ShowDialog();
				// Ticks of 100 ms count 250 down to below zero and close on the next one.
				Assert.InRange(clock.ElapsedMilliseconds, 300, 30000);
			}
		}
	}
}
