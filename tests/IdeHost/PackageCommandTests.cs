using System.ComponentModel.Design;
using IdeHost;
using Microsoft.VisualStudio.Shell;
using Xunit;

namespace Core.Tests.IdeHost
{
    // The package's commands as its Initialize registers them, with the example host's selection
    // monitor (under Mono, IdeHost.exe sees Initialize stop before this, at the package's first WPF
    // editor factory): the command watcher puts a placeholder for each id of the command table on
    // the package's command service; the first invocation raises CommandInvoking, on which the
    // package loads its add-in, whose commands replace the placeholders, and the call goes on to the
    // command that now has the id.
    public class PackageCommandTests
    {
        [Fact]
        public void ACommandIdInvokedThroughTheCommandServiceReachesTheHandlerRegisteredOnFirstUse()
        {
            var commands = new OleMenuCommandService(new IdeServiceProvider());
            var watcher = new ProjectSelectionWatcher(commands, new MonitorSelection(), CommandTable.Commands);
            var id = new CommandID(typeof(CommandGroupId).GUID, 4150);
            var handler = new ExecutableMenuCommand(null, id, null);
            int loads = 0, runs = 0;
            handler.Executed += (s, e) => runs++;
            watcher.CommandInvoking += () => { loads++; watcher.RegisterGuidCommand(handler); };

            Assert.NotNull(commands.FindCommand(id));
            Assert.True(commands.GlobalInvoke(id));
            Assert.Equal(1, runs);
            Assert.Same(handler, commands.FindCommand(id));

            Assert.True(commands.GlobalInvoke(id));
            Assert.Equal(2, runs);
            Assert.Equal(1, loads);
        }
    }
}
