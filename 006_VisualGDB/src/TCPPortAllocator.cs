/*
 * Hands out TCP ports by keeping a started TcpListener on each one, so every port stays held until
 * Dispose stops all the listeners. When given a key, it also writes the port number into the
 * shared options dictionary.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Net;
using BSPEngine;

public class TcpPortAllocator : ITCPPortAllocator, IDisposable
{
    readonly Dictionary<string, string> m_Options;

    public TcpPortAllocator(Dictionary<string, string> options)
    {
        m_Options = options;
    }

    List<TcpListener> m_Listeners = new List<TcpListener>();

    public int AllocateUnusedTCPPort(string OptimalPortOption)
    {
        // Port 0 lets the OS choose a free port, and the real number is read from LocalEndpoint
        // after Start.
        var listener = new TcpListener(0);
        listener.Start();
        m_Listeners.Add(listener);
        int allocatedPort = ((IPEndPoint)listener.LocalEndpoint).Port;

        if ((!String.IsNullOrEmpty(OptimalPortOption)) && (m_Options != null))
            m_Options[OptimalPortOption] = allocatedPort.ToString();

        return allocatedPort;
    }

    public int AllocateUnusedTCPPort(string OptimalPortOption, int desiredPort)
    {
        try
        {
            // The desired port is first probed on loopback and then bound for real. Any failure,
            // such as the port being in use, falls back to an OS-chosen port.
            var test = new TcpListener(IPAddress.Parse("127.0.0.1"), desiredPort);
            test.Start();
            test.Stop();
            var listener = new TcpListener(desiredPort);
            listener.Start();
            m_Listeners.Add(listener);
            int allocatedPort = ((IPEndPoint)listener.LocalEndpoint).Port;

            if ((!String.IsNullOrEmpty(OptimalPortOption)) && (m_Options != null))
                m_Options[OptimalPortOption] = allocatedPort.ToString();

            return allocatedPort;
        }
        catch
        {
            return AllocateUnusedTCPPort(OptimalPortOption);
        }
    }

    public void Dispose()
    {
        foreach (var l in m_Listeners)
            l.Stop();
    }

    public static int AllocateEphemeralPort()
    {
        // Disposing releases the port at once, so the number is only known to have been free at
        // that moment.
        using (var allocator = new TcpPortAllocator(null))
        {
            return allocator.AllocateUnusedTCPPort(null);
        }
    }
}
