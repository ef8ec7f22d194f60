using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SmarTTY.GUI.Backend;
using VisualTTY;
using Xunit;

namespace Core.Tests.Terminal
{
    // The terminal program's jobs against a local SSH server, through the classes under its main
    // window: the session the connection list signs in, the channels and transfers of its tabs.
    // The main window, its controller and SessionWrapper are WPF, which does not run under Mono.
    public class SshSessionTests : IClassFixture<LocalSshServer>
    {
        readonly LocalSshServer server;

        public SshSessionTests(LocalSshServer server)
        {
            this.server = server;
        }

        // The session as a tab sees it, as SessionWrapper hands it on (TerminalHost, ISSHCommandRunner).
        class Host : TerminalHost, ISSHCommandRunner
        {
            public Host(SshConnectionWorker session)
            {
                Session = session;
            }

            public SshConnectionWorker Session { get; }
            public string TitleWithUserName => "user@localhost";
            public ShellQuoting ProvideAnalyzer() => new ShellQuoting(this, Session);
            public VirtualTerminalSettings VTSettings { get; } = new VirtualTerminalSettings();
            public bool IsRoot => false;
            public string[] RunCommand(string command) => Session.RunCmd(command, true, null)?.ToArray();
            public SetenvSyntaxType SetenvSyntax => Session.SetenvSyntax;
        }

        [Fact]
        public void CommandTypedIntoATerminalTabPrintsItsOutput()
        {
            using (var session = server.Connect())
            {
                // As MainWindowController.CreateNewTerminal and SessionWrapper.AttachChannelToControl
                // open a tab: the shell's output goes to the terminal control, the keys typed to
                // the channel's input.
                var channel = session.OpenShellChannel(null, "xterm", TerminalColorMode.Default);
                channel.SetColorMode(TerminalColorMode.TrueColor);
                var terminal = new TerminalEmulatorControl2 { Width = 1200, Height = 600 };
                var decoder = new Utf8Decoder();
                channel.StdoutHandler = (s, data, offset, length, stream) =>
                {
                    terminal.AppendCaptureText(decoder.Decode(data, offset, length));
                    terminal.FeedData(data, offset, length);
                };
                // The tab closes when its shell ends.
                var exited = new ManualResetEvent(false);
                channel.ExitStatusHandler = status => exited.Set();
                channel.ExchangeStreamsOnChannel(true);
                channel.ResizeTerminal(terminal.GetSizeInChars().Width, terminal.GetSizeInChars().Height, 0, 0);
                byte[] keys = Encoding.UTF8.GetBytes("echo sum=$((40+2))\r");
                channel.In.Write(keys, 0, keys.Length);

                // The control shows queued output on its own thread, here the test's.
                string screen = "";
                for (int i = 0; i < 200 && !screen.Contains("sum=42"); i++)
                {
                    Thread.Sleep(100);
                    terminal.FlushOutput();
                    screen = string.Join("\n", Enumerable.Range(0, terminal.TopLine + terminal.CursorPosition.Y + 1).Select(terminal.GetLineText));
                }
                Assert.Contains("echo sum=$((40+2))\nsum=42\n", screen);

                keys = Encoding.UTF8.GetBytes("exit\r");
                channel.In.Write(keys, 0, keys.Length);
                Assert.True(exited.WaitOne(20000));
                channel.Dispose();
            }
        }

        [Fact]
        public void FileIsCopiedToTheServerAndBack()
        {
            string local = Path.Combine(server.Dir, "local.bin"), remote = Path.Combine(server.Dir, "remote.bin"), back = Path.Combine(server.Dir, "back.bin");
            var data = new byte[300000];
            new System.Random(1).NextBytes(data);
            File.WriteAllBytes(local, data);
            var finished = new BlockingCollection<scp.TransferManager.Context>();

            // As SessionWrapper.DoUploadFile and DoDownloadFile queue them.
            using (var session = server.Connect())
            using (var transfers = new scp.TransferManager { Session = session })
            {
                transfers.AddUploadRequest(local, remote, finished.Add, true);
                Assert.True(finished.TryTake(out var upload, 20000));
                Assert.Equal(scp.TransferManager.TransferStatus.Done, upload.Status);
                Assert.Equal(data, File.ReadAllBytes(remote));

                transfers.AddDownloadRequest(remote, back, finished.Add, false);
                Assert.True(finished.TryTake(out var download, 20000));
                Assert.Equal(scp.TransferManager.TransferStatus.Done, download.Status);
                Assert.Equal(data.Length, download.FullSize);
                Assert.Equal(data, File.ReadAllBytes(back));
            }
        }

        [Fact]
        public void FileExplorerListsTheFolderOfASmartTerminal()
        {
            string dir = Path.Combine(server.Dir, "listed");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a file.txt"), "abc");

            using (var session = server.Connect())
            {
                // As NormalTabContext gives a Smart Terminal tab opened in a folder its explorer,
                // which lists the folder once it is shown.
                var explorer = new FileExplorer(new SmartTerminal(new Host(session), dir));
                var listed = new ManualResetEvent(false);
                explorer.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(FileExplorer.FilteredItems))
                        listed.Set();
                };
                explorer.IsActive = true;
                Assert.True(listed.WaitOne(20000));

                Assert.Equal(new[] { "..", "sub", "a file.txt" }, explorer.FilteredItems.Select(i => i.Name));
                Assert.Equal(dir + "/sub", explorer.FilteredItems[1].FullPath);
                Assert.Equal("3 ", explorer.FilteredItems[2].Size);
            }
        }

        [Fact]
        public void PackageManagerListsTheServersPackages()
        {
            using (var session = server.Connect())
            {
                // As the package manager window's controller picks its client and queries the list.
                var host = new Host(session);
                var apt = new RF2LinuxPackageManager();
                Assert.Equal(10, apt.Probe(host));
                Assert.Equal(0, new KVLinuxPackageManager().Probe(host));

                var sshd = apt.QueryAllPackages(host, false).Single(p => p.Name == "openssh-server");
                Assert.NotEqual(LinuxPackageInfo.PackageState.Available, sshd.State);
                Assert.StartsWith("1:", sshd.Version);
            }
        }
    }
}
