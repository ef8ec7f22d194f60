/*
 * Checks that LoggingRouter passes entries from several log channels to every registered listener,
 * with each ErrorRecord keeping its channel, message and exception.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Core.Tests.Logging
{
    public class LoggerTests
    {
        /// <summary>
        /// Locks the list so that concurrent HandleLogEntry calls cannot corrupt it.
        /// </summary>
        class Collector : ILogSink
        {
            public readonly List<ErrorRecord> Records = new List<ErrorRecord>();
            public void HandleLogEntry(ErrorRecord entry)
            {
                lock (Records)
                    Records.Add(entry);
            }
        }

        [Fact]
        public void ChannelsReachEveryListenerThroughTheRouter()
        {
            var first = new Collector();
            var second = new Collector();
            // The listeners are added to a static router and never removed, so entries from other
            // tests may arrive as well; that is why the assertions use Contains.
            LoggingRouter.AddListener(first);
            LoggingRouter.AddListener(second);

            var ex = new InvalidOperationException("boom");
            Logger.ErrorLog.ReportException(ex, "failed to load");
            Logger.ReportError("Cannot attach: {0}", "denied");
            // An autonomous section's entries are recorded under the channel that started it,
            // Logger4.
            using (var log = Logger.Logger4.StartAutonomousSection())
                log.Log("inside a section");

            foreach (var c in new[] { first, second })
            {
                Assert.Contains(c.Records, r => r.Logger == Logger.ErrorLog && r.Exception == ex && r.Message == "failed to load");
                // ReportError formats its arguments, prefixes "Error: " and logs on ErrorLog.
                Assert.Contains(c.Records, r => r.Logger == Logger.ErrorLog && r.Message == "Error: Cannot attach: denied");
                Assert.Contains(c.Records, r => r.Logger == Logger.Logger4 && r.Message == "inside a section");
            }
        }
    }
}
