/*
 * Checks how a memory's use is shown after a build: used and total sizes in KB with the percentage
 * used, capped at 100, and the change from the previous build in bytes.
 */
using VisualGDB.Backend.Subsystems.Build;
using Xunit;

namespace Core.Tests.Build
{
	public class MemoryUtilizationReportTests
	{
		private static MemoryUtilizationReport.MemoryUtilization Memory(ulong used, ulong total)
			=> new MemoryUtilizationReport.MemoryUtilization { MemoryName = "FLASH", Used = used, Total = total };

		[Fact]
		public void UsageIsShownAsPercentageCappedAtFullAndComparedWithThePreviousBuild()
		{
			// 1536 of 2048 bytes is 1.5 KB of 2 KB, and 1536 / 2048 = 75 percent.
			Assert.Equal("1.5 KB out of 2 KB (75%)", Memory(1536, 2048).ToString());
			Assert.False(Memory(1536, 2048).Overflow);
			// 3000 of 2048 is about 146 percent, which shows as 100 with Overflow set.
			Assert.Equal(100, Memory(3000, 2048).UtilizationPercentage);
			Assert.True(Memory(3000, 2048).Overflow);
			// Without a known size only the used bytes are shown and nothing overflows.
			Assert.Equal("1.5 KB", Memory(1536, 0).ToString());
			Assert.False(Memory(1536, 0).Overflow);

			Assert.Equal(" [+512 ]", MemoryUtilizationReport.FormatDifference(Memory(1536, 2048), Memory(1024, 2048)));
			Assert.Equal(" [-512 ]", MemoryUtilizationReport.FormatDifference(Memory(1024, 2048), Memory(1536, 2048)));
			// Equal sizes give no difference text at all.
			Assert.Equal("", MemoryUtilizationReport.FormatDifference(Memory(1024, 2048), Memory(1024, 2048)));
		}
	}
}
