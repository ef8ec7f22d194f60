using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VisualTTY;
using VisualTTY.Backend;

namespace Core.Tests.Terminal
{
    // The machine's OpenSSH server (/usr/sbin/sshd) run as the current user for the tests, until
    // disposed: a temporary folder holds its host key, a client key pair whose public half is the
    // only authorized key, and its configuration; it listens on a free port of localhost.
    public class LocalSshServer : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly int port;
        public int Port => port;
        readonly Process sshd;

        public LocalSshServer()
        {
            Directory.CreateDirectory(Dir);
            // sshd does not start without its privilege separation folder.
            Directory.CreateDirectory("/run/sshd");
            KeyGen("host_key");
            KeyGen("client_key");
            File.Copy(Path.Combine(Dir, "client_key.pub"), Path.Combine(Dir, "authorized_keys"));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string config = Path.Combine(Dir, "sshd_config");
            File.WriteAllLines(config, new[]
            {
                "Port " + port,
                "ListenAddress localhost",
                "HostKey " + Path.Combine(Dir, "host_key"),
                "AuthorizedKeysFile " + Path.Combine(Dir, "authorized_keys"),
                "PidFile " + Path.Combine(Dir, "sshd.pid"),
                "UsePAM no",
                "StrictModes no",
                "Subsystem sftp /usr/lib/openssh/sftp-server",
            });
            sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -e -f \"" + config + "\"") { UseShellExecute = false, RedirectStandardError = true });
            sshd.BeginErrorReadLine();
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("localhost", port).Close();
                    break;
                }
                catch (SocketException) when (attempt < 100 && !sshd.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        void KeyGen(string name)
        {
            using (var keygen = Process.Start(new ProcessStartInfo("ssh-keygen", "-q -t ed25519 -N \"\" -f " + name) { WorkingDirectory = Dir, UseShellExecute = false }))
            {
                keygen.WaitForExit();
                if (keygen.ExitCode != 0)
                    throw new Exception("ssh-keygen failed for " + name);
            }
        }

        // Signs in as the current user with the client key, as the connection list does for a saved
        // connection with an OpenSSH key file; the server's new host key is trusted when asked.
        public SshConnectionWorker Connect()
        {
            var settings = new SSHConnectionSettings
            {
                HostName = "localhost:" + port,
                UserName = Environment.UserName,
                AuthenticationType = AuthType.OpenSSHKey,
                ExplicitKeyFile = Path.Combine(Dir, "client_key"),
            };
            var initiator = new BackgroundSessionInitiator();
            initiator.UnknownHostKeyFound += (sender, type, text) => true;
            return initiator.Connect(settings, null, false);
        }

        public void Dispose()
        {
            if (!sshd.HasExited)
                sshd.Kill();
            sshd.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
