using System;
using System.IO;
using Xunit;

namespace Core.Tests.Logging
{
    public class CodeWriterTests
    {
        // The outliner's debug log: each line carries its stage padded to one column, and each
        // open scope indents the text by four spaces until it is disposed.
        [Fact]
        public void ScopesIndentLinesUntilDisposedAndTheLogIsSaved()
        {
            var log = new CodeWriter();
            log.Write(LogLevel2.Blocks, "outer");
            using (log.BeginScope())
            {
                log.Write(LogLevel2.Tokens, "inner");
                using (log.BeginScope())
                    log.Write(LogLevel2.Merging, "deepest");
            }
            log.Write(LogLevel2.Blocks, "back");

            string path = Path.GetTempFileName();
            try
            {
                log.SaveTo(path);
                string nl = Environment.NewLine;
                Assert.Equal(
                    "Blocks              outer" + nl +
                    "Tokens                  inner" + nl +
                    "Merging                     deepest" + nl +
                    "Blocks              back" + nl,
                    File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
