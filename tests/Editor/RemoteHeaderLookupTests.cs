using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CppLanguageService;
using Core.Tests.Terminal;
using VisualTTY;
using Xunit;
using ZalmeZa.Commands;

namespace Core.Tests.Editor
{
    // The headers of a project built on another machine: the include completion list that the
    // language service builds for `#include <net/` lists a remote include folder through the file
    // access the project hands it (its RemoteFileIndex).
    public class RemoteHeaderLookupTests : IClassFixture<LocalSshServer>
    {
        readonly LocalSshServer server;

        public RemoteHeaderLookupTests(LocalSshServer server)
        {
            this.server = server;
        }

        [Fact]
        public void IncludeListHoldsTheHeadersOfARemoteIncludeFolder()
        {
            string include = Path.Combine(server.Dir, "include");
            Directory.CreateDirectory(Path.Combine(include, "net", "ipv6"));
            File.WriteAllText(Path.Combine(include, "net", "socket.h"), "int connect_to(const char *host);\n");
            File.WriteAllText(Path.Combine(include, "net", "socket.c"), "int connect_to(const char *host) { return 0; }\n");

            // The language service object's constructor needs the IDE; the list reads its settings
            // (sources excluded by default) and its supported extensions, set as the constructor does.
            var service = (CppLanguageServiceObject)FormatterServices.GetUninitializedObject(typeof(CppLanguageServiceObject));
            typeof(CppLanguageServiceObject).GetField("Settings").SetValue(service, new CppLanguageServiceSettings());
            typeof(CppLanguageServiceObject).GetField("SupportedFileExtensions").SetValue(service, new Dictionary<string, bool> { [".h"] = false, [".c"] = true });

            // The build machine's session, signed in and handed to the host's connection pool (its
            // own sign-in shows a WPF progress window, which Mono cannot show).
            var host = new RemoteHostSettings { Transport = TransportType.SSH, HostName = "localhost:" + server.Port, UserName = Environment.UserName };
            using (var session = server.Connect())
            {
                HostHelpers.AppServices.HostConnectionFactory.RegisterConnection(new SSHConnectionSettings { HostName = host.HostName, UserName = host.UserName }, session);

                // As ProjectBase.UpdateRemoteFileSystem creates the project's RemoteFSAccessor.
                using (var fileSystem = new RemoteFileIndex(host))
                {
                    var items = IncludeFileList.GetIncludeItems(fileSystem, new[] { fileSystem.UrlPrefix + include }, "net", service, null);
                    Assert.Equal(new[] { "ipv6/", "socket.h" }, items.Select(i => i.DisplayName + (i.IsFolder ? "/" : "")));
                }
            }
        }
    }
}
