using System;
using System.IO;
using VisualGDB;

namespace Core.Tests.Projects
{
    // Settings files read as the command-line program reads them: its host finds the subsystems in
    // the core library, and with no user there the licence notices go to the console, not to
    // message boxes.
    public abstract class UnattendedHost : IDisposable
    {
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "proj-" + Guid.NewGuid().ToString("N"));
        readonly IHostServices original = HostHelpers.DefaultContext;
        readonly string unattended = Environment.GetEnvironmentVariable("AGENT_WORKFOLDER");

        protected UnattendedHost()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("AGENT_WORKFOLDER", dir);
            HostHelpers.DefaultContext = new HostHelpers.HostContext(new VisualGDBHost.CommandLineHost());
        }

        public void Dispose()
        {
            HostHelpers.DefaultContext = original;
            Environment.SetEnvironmentVariable("AGENT_WORKFOLDER", unattended);
            Directory.Delete(dir, true);
        }
    }
}
