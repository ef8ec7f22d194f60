/*
 * Wraps a TcpClient as a content source built from Tcp settings. Save connects to the configured
 * host and port, after which Open returns the network stream and Close or Dispose shut the client.
 */
using System;
using System.IO;
using System.Net.Sockets;
using static VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings;

class TcpConnection : IContentSource, IDisposable
{
    private TcpClient Client = new TcpClient();
    Tcp Settings;

    public TcpConnection(Tcp settings)
    {
        Settings = settings;
    }

    public string Name { get { return "Connecting to " + Settings.Host + ":" + Settings.Port + "..."; }}

    public void Save(IStringFormatter proxy)
    {
        // A null proxy, or a formatter returning null, falls back to the raw host name.
        Client.Connect(proxy?.Format(Settings.Host) ?? Settings.Host, Settings.Port);
    }

    public void Close()
    {
        Client.Close();
    }
    public Stream Open()
    {
        return Client.GetStream();
    }

    public string ReadText(bool header)
    {
        return Settings.Host + ":" + Settings.Port;
    }

    public void Dispose()
    {
        Client.Close();
    }
}
