/*
 * Presents a TCP connection as an output-only console session. The constructor starts a thread
 * that reads up to 512 bytes at a time, decodes them as UTF-8, turns each LF into CRLF and appends
 * the text as output. When the peer closes the stream or a read throws, the thread reports exit
 * with no exit code. Dispose and TerminateProgram close the client, which ends the loop the same
 * way.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using ZalmeZa.Commands;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Wizard;
using VisualGDB.Wizard.Toolchains;
using VisualGDBExtensibility;
using VisualGDB.Backend;

internal class GdbServerSession : ConsoleProcess, ITerminalSession, IDisposable
{
    TcpClient client;

    public GdbServerSession(TcpClient client)
    {
        this.client = client;
        new Thread(this.ReadLoop).Start();
    }

    private void ReadLoop()
    {
        try
        {
            byte[] buffer = new byte[512];
            while (true)
            {
                int cb = client.GetStream().Read(buffer, 0, buffer.Length);
                if (cb <= 0)
                    break;
                string text = Encoding.UTF8.GetString(buffer, 0, cb);
                text = text.Replace("\n", "\r\n");
                AppendOutput(text, false);
            }
        }
        catch
        {
        }

        NotifyExited(default(int?));
    }

    public void Dispose()
    {
        client.Close();
    }

    /// <summary>
    /// Breaks are not supported, and SendText discards its input.
    /// </summary>
    public bool SendBreak()
    {
        return false;
    }

    public bool HasInput
    {
        get { return true; }
    }

    public void SendText(string text)
    {
    }

    public void TerminateProgram()
    {
        client.Close();
    }

    public string OutputText
    {
        get { return "GDBServer"; }
    }


}
