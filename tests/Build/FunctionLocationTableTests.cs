/*
 * Builds a FunctionLocationTable from the .su stack usage files in a temporary folder and its
 * subfolder, then looks up sizes by source file and line. Each line reads
 * file:line:column:function, followed by the size and its kind separated by tabs. Lines of any
 * other shape are skipped.
 */
using System;
using System.IO;
using Xunit;

namespace Core.Tests.Build
{
	public class FunctionLocationTableTests : IDisposable
	{
		/// <summary>
		/// xunit creates a new instance for each test, so every test gets its own folder, which
		/// Dispose removes.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "su-" + Guid.NewGuid().ToString("N"));

		public FunctionLocationTableTests()
		{
			Directory.CreateDirectory(Path.Combine(_dir, "sub"));
			File.WriteAllLines(Path.Combine(_dir, "a.su"), new[] { "main.c:12:5:main\t16\tstatic", "util.c:3:6:helper\t8\tstatic" });
			File.WriteAllLines(Path.Combine(_dir, "sub", "b.su"), new[] { "main.c:12:5:main\t40\tdynamic", "not a stack usage line" });
		}

		public void Dispose() => Directory.Delete(_dir, true);

		[Fact]
		public void StackUsageIsFoundBySourceLocationOfTheFunction()
		{
			var table = new FunctionLocationTable(_dir);

			// Directories and case are ignored; the same location in two files keeps the larger size.
			Assert.Equal(40, table.GetFromLocation(@"C:\proj\src\Main.c", 12));
			Assert.Equal(8, table.GetFromLocation("/proj/util.c", 3));
			Assert.Null(table.GetFromLocation("/proj/util.c", 4));
		}

		[Fact]
		public void StackUsageIsFoundForSourcesListedWithADirectory()
		{
			File.WriteAllLines(Path.Combine(_dir, "c.su"), new[] { "src/drivers/uart.c:21:6:uart_init\t24\tstatic" });
			var table = new FunctionLocationTable(_dir);

			// The entry's path carries directories, yet it still matches an absolute path that
			// ends in the same file.
			Assert.Equal(24, table.GetFromLocation("/proj/src/drivers/uart.c", 21));
		}
	}
}
