/*
 * Works out, for each host and gdbserver command, whether gdbserver passes a program's arguments
 * with single or double escaping, and caches the answer. GetEscapingMode checks the cache and
 * otherwise calls DetectGdbServerEscapingMode. That method starts gdbserver running an echo of a
 * quoted marker. Meanwhile PortProbe, on its own thread, connects to the gdbserver port and sends
 * a detach packet, so the echo can run and gdbserver can exit. The captured output then decides
 * the mode.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ZalmeZa.Commands;
using VisualGDBExtensibility;

partial class ConnectionFactory
{
    public VisualGDBProjectHelpers.GDBServerArgumentEscapingMode GetEscapingMode(TargetController c, string command, int port, ZalmeZa.Commands.RemoteHostSettings hostId)
    {
        // The key joins host name and command, e.g. "buildbox|gdbserver". A null hostId gives
        // "|gdbserver", so local runs share one entry per command.
        string uniqueCommand = (hostId?.HostName) + "|" + command;
        if (gdbServerEscapingModes.TryGetValue(uniqueCommand, out var res))
            return res;
        else
            return gdbServerEscapingModes[uniqueCommand] = DetectGdbServerEscapingMode(c, command, port, hostId);
    }

    static VisualGDBProjectHelpers.GDBServerArgumentEscapingMode DetectGdbServerEscapingMode(TargetController controller, string command, int port, RemoteHostSettings hostId)
    {
        // Only a controller opened here is disposed; a caller's controller stays open, and using
        // on null does nothing.
        TargetController ownedController = null;
        if (controller == null)
            controller = ownedController = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(hostId, AccessFlags8.None, null);

        using (ownedController)
        {
            var capture = new TargetController.CommandCapture(true);
            controller.StartProcess(capture, new CommandLineAction { Command = command, Arguments = string.Format(":{0} echo \"'{1}'\"", port, "dravidor_gdbserver_escaping_test") }, CommandFlags.None);

            var probe = new PortProbe(hostId, port);
            // The probe runs in parallel. Without its detach, gdbserver keeps waiting for a
            // debugger and never runs the echo.
            probe.Start6();

            if (!capture.TryWrite(10000))
                throw new Exception("Failed to determine the gdbserver argument escaping mode. GDBServer has not exited. Please try specifying it manually.");

            string line = capture.Entries.FirstOrDefault(l => l.Contains("dravidor_gdbserver_escaping_test")) ?? throw new Exception("Failed to determine the gdbserver argument escaping mode. Debugged command did not return expected output.");
            // If the single quotes survive into the output, gdbserver passed the argument through
            // unchanged, which is the Single mode. Any other line holding the marker means Double.
            if (line.Contains("'dravidor_gdbserver_escaping_test'"))
                return VisualGDBProjectHelpers.GDBServerArgumentEscapingMode.Single;

            return VisualGDBProjectHelpers.GDBServerArgumentEscapingMode.Double;
        }
    }

    class PortProbe
    {
        RemoteHostSettings hostSettings;
        int port;
        public Exception Error;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public PortProbe(RemoteHostSettings hostSettings, int port)
        {
            this.hostSettings = hostSettings;
            this.port = port;
        }

        void Run()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(hostSettings.HostName, port);
                    // This is a gdb remote protocol packet: the command D (detach) framed by $ and
                    // #, with checksum 0x44, the byte value of 'D'.
                    byte[] data = Encoding.UTF8.GetBytes("$D#44");
                    client.GetStream().Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Error = ex;
            }
            finally
            {
                Done.Set();
            }
        }

        public void Start6()
        {
            new Thread(Run).Start();
        }
    }
}
