// Stand-in for the SSH library's bridge between a forwarded X11 channel and a local X server
// connection; that library is not in this tree. Sessions here have no native channels to
// bridge, so the forward is refused: the local connection is closed at once.
using System;
using System.Net.Sockets;

public class SessionConnection
{
	public SessionConnection(RemoteFileSystem session, IntPtr channel, TcpClient client)
	{
		client?.Close();
	}
}
