using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Core.Tests.Terminal;
using VisualTTY;
using Xunit;
using ZalmeZa.Commands;

namespace Core.Tests.Editor
{
    // The headers of a project built on another machine: the language service's code backend finds
    // an #include's file in the remote include folders through the file access the project hands
    // it (its RemoteFileIndex, cached by the backend). The include completion list
    // (IncludeFileList.GetIncludeItems) reads the same listing but takes the language service object,
    // whose WPF fields Mono cannot load.
    public class RemoteHeaderLookupTests : IClassFixture<LocalSshServer>
    {
        readonly LocalSshServer server;

        public RemoteHeaderLookupTests(LocalSshServer server)
        {
            this.server = server;
        }

        [Fact]
        public void IncludedHeaderIsFoundInARemoteIncludeFolder()
        {
            string include = Path.Combine(server.Dir, "include");
            Directory.CreateDirectory(Path.Combine(include, "net"));
            File.WriteAllText(Path.Combine(include, "net", "socket.h"), "int connect_to(const char *host);\n");

            // The build machine's session, signed in and handed to the host's connection pool (its
            // own sign-in shows a WPF progress window, which Mono cannot load).
            var host = new RemoteHostSettings { Transport = TransportType.SSH, HostName = "localhost:" + server.Port, UserName = Environment.UserName };
            using (var session = server.Connect())
            {
                HostHelpers.AppServices.HostConnectionFactory.RegisterConnection(new SSHConnectionSettings { HostName = host.HostName, UserName = host.UserName }, session);

                // As ProjectBase.UpdateRemoteFileSystem creates the project's RemoteFSAccessor and
                // the backend's constructor caches the accessor that SolutionProjectManager hands it.
                using (var fileSystem = new RemoteFileIndex(host))
                {
                    // The backend's constructor takes the language service object (WPF-bound).
                    var backend = (ProjectJalsaVioBackend)FormatterServices.GetUninitializedObject(typeof(ProjectJalsaVioBackend));
                    typeof(ProjectJalsaVioBackend).GetField("remoteFileCache", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(backend, new bq1(fileSystem, 0));

                    string url = fileSystem.UrlPrefix + include;
                    Assert.Equal(url + "/net/socket.h", backend.i2(new[] { url }, "net/socket.h"));
                    Assert.Null(backend.i2(new[] { url }, "net/missing.h"));
                }
            }
        }
    }
}
