/*
 * Covers two connection pieces: PasswordProtector, which turns a password into bytes tied to a
 * named container and back, and BackgroundSessionInitiator. A failed Connect on the initiator must
 * both throw and report the same exception through ConnectionProgress, and it must never raise
 * SessionCreated.
 */
using System;
using System.Net;
using System.Net.Sockets;
using VisualTTY;
using VisualTTY.Backend;
using Xunit;

namespace Core.Tests.Connections
{
    public class SshConnectionTests
    {
        [Fact]
        public void SavedPasswordIsEncryptedAndReadBack()
        {
            const string container = "core.tests.ssh.passwords";
            byte[] saved = PasswordProtector.EncryptPassword("s3cret pässword", container);

            Assert.NotEqual("s3cret pässword", System.Text.Encoding.UTF8.GetString(saved));
            Assert.Equal("s3cret pässword", PasswordProtector.DecryptPassword(saved, container));
            // A null password gives null bytes, while a 201-character password is refused with an
            // exception.
            Assert.Null(PasswordProtector.EncryptPassword(null, container));
            Assert.Throws<Exception>(() => PasswordProtector.EncryptPassword(new string('x', 201), container));
        }

        [Fact]
        public void RefusedConnectionIsReportedAndThrown()
        {
            // Binding to port 0 lets the system choose a free port. Stopping the listener then
            // leaves that port closed, so the connect attempt is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var initiator = new BackgroundSessionInitiator();
            Exception reported = null;
            bool created = false;
            // Progress events that carry no exception keep the last reported one rather than
            // clearing it.
            initiator.ConnectionProgress += (s, text, ex) => reported = ex ?? reported;
            initiator.SessionCreated += (s, session, settings) => created = true;

            var settings = new SSHConnectionSettings { HostName = "localhost:" + port, UserName = "user" };
            var thrown = Assert.ThrowsAny<SocketException>(() => initiator.Connect(settings, "pw", false));
            Assert.Same(thrown, reported);
            Assert.False(created);
        }
    }
}
