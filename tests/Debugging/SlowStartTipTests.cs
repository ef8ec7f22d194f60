using System;
using System.Collections.Generic;
using Xunit;

namespace Core.Tests.Debugging
{
    // A remote session's watcher hears of the launched program from gdb's
    // "=thread-group-started" record and of gdb's console timing; once loading took longer than
    // the threshold it hands one tip to the tip source that the GDB session window listens to.
    public class SlowStartTipTests
    {
        [Fact]
        public void SlowSharedLibraryLoadingGivesOneTip()
        {
            var tips = new TipSource();
            var received = new List<string>();
            tips.OnDebugTipReceived += received.Add;
            TipSource.SharedLibraryWatcher watcher = new JsonServerManager(tips).RemoteJsonServerManager.Connect(System.IO.Path.Combine("work", "demo", "demo.vgdbproj"), false);

            var gdb = GdbSessionCommandTests.Start();
            gdb.Session.OnLaunchedTargetProcess += watcher.OnLaunchedTargetProcess;
            gdb.Feed("=thread-group-started,id=\"i1\",pid=\"4242\"");
            Assert.Equal(4242, watcher.ProcessId);

            watcher.OnOutputProcessed(gdb.Session, new ConsoleTimingEventArgs { Duration = TimeSpan.FromSeconds(4) });
            Assert.Empty(received);
            watcher.OnOutputProcessed(gdb.Session, new ConsoleTimingEventArgs { Duration = TimeSpan.FromSeconds(7) });
            watcher.OnOutputProcessed(gdb.Session, new ConsoleTimingEventArgs { Duration = TimeSpan.FromSeconds(9) });

            string tip = Assert.Single(received);
            Assert.StartsWith("gdb spent 11 seconds loading shared library symbols for demo.", tip);
            Assert.Contains("Loading symbols only for the libraries you debug", tip);
        }
    }
}
