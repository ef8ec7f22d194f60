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
    public SerialPortStream PortStream;

    /// <summary>
    /// Name of the port (COM3 and the like).
    /// </summary>
    public string PortName;

    public SerialConnection(Serial settings)
    {
        Settings = settings;
        PortName = settings?.ComPortName;
    }

    /// <summary>
    /// Used as the progress caption while connecting.
    /// </summary>
    public string Name { get { return "Opening " + PortName + "..."; } }

    public void Save(IStringFormatter formatter)
    {
        // The port name may hold variables of the project, which the formatter expands.
        string portName = formatter?.Format(PortName) ?? PortName;
        var advanced = Settings?.AdvancedSettings ?? new Serial.AdvancedSerialPortSettings();
        var port = new SerialPort(portName, advanced.BaudRate, advanced.Parity, advanced.DataBits, advanced.StopBits) { Handshake = advanced.FlowControl };
        PortStream = new SerialPortStream(port);
        PortName = portName;
    }

    public void Close()
    {
        PortStream?.Dispose();
        PortStream = null;
    }

    public Stream Open()
    {
        return PortStream ?? throw new InvalidOperationException(PortName + " is not open");
    }

    public string ReadText(bool header)
    {
        return PortName;
    }

    public void Dispose()
    {
        Close();
    }
}
