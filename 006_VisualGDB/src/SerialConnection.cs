using System;
using System.IO;
using System.IO.Ports;
using static VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings;

/// <summary>
/// A device terminal connection over a serial port. The port is opened by Save (with the port's
/// settings, or 115200 8N1 without flow control when none are given) and closed by Close.
/// </summary>
class SerialConnection : IContentSource, IDisposable
{
    readonly Serial Settings;

    /// <summary>
    /// The open port's stream; null while the port is closed.
    /// </summary>
    public SerialPortStream g;

    /// <summary>
    /// Name of the port (COM3 and the like).
    /// </summary>
    public string b;

    public SerialConnection(Serial settings)
    {
        Settings = settings;
        b = settings?.ComPortName;
    }

    /// <summary>
    /// Used as the progress caption while connecting.
    /// </summary>
    public string Name { get { return "Opening " + b + "..."; } }

    public void Save(IStringFormatter formatter)
    {
        // The port name may hold variables of the project, which the formatter expands.
        string portName = formatter?.Format(b) ?? b;
        var advanced = Settings?.AdvancedSettings ?? new Serial.AdvancedSerialPortSettings();
        var port = new SerialPort(portName, advanced.BaudRate, advanced.Parity, advanced.DataBits, advanced.StopBits) { Handshake = advanced.FlowControl };
        g = new SerialPortStream(port);
        b = portName;
    }

    public void Close()
    {
        g?.Dispose();
        g = null;
    }

    public Stream Open()
    {
        return g ?? throw new InvalidOperationException(b + " is not open");
    }

    public string ReadText(bool header)
    {
        return b;
    }

    public void Dispose()
    {
        Close();
    }
}
