/*
 * Checks TimedLogWriter's line format: an entry timed at DateTime.MinValue is padded without a
 * stamp, and the others carry the milliseconds since the first timed entry, right-aligned in
 * brackets.
 */
using System;
using System.IO;
using Xunit;

namespace Core.Tests.Logging
{
    public class TimedLogWriterTests
    {
        [Fact]
        public void LinesCarryTheTimeSinceTheFirstTimedLine()
        {
            string file = Path.GetTempFileName();
            // The file is filled first; the expected text shows that the writer replaces the old
            // contents.
            File.WriteAllText(file, "old contents\n");
            try
            {
                var start = new DateTime(2026, 1, 1, 12, 0, 0);
                using (var log = new TimedLogWriter(file))
                {
                    // The untimed entry is indented by 14 spaces, the width of "[       0 ms] ",
                    // and does not set the start time.
                    log.WriteEntry(null, default(ToggleState), default(TokenKind), "untimed", null, DateTime.MinValue);
                    log.WriteEntry(null, default(ToggleState), default(TokenKind), "-gdb-version", null, start);
                    // 12349000 ticks is 1234.9 ms, written as 1234, so the fraction is cut off
                    // rather than rounded.
                    log.WriteEntry(null, default(ToggleState), default(TokenKind), "^done", null, start.AddTicks(12349000));

                    // The log can be read while it is still being written.
                    using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        Assert.Equal(new[] { "              untimed", "[       0 ms] -gdb-version", "[    1234 ms] ^done", "" },
                            reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
