/*
 * Runs a debug session over a TCP connection and translates source paths between the local machine
 * and the remote side using the project context. On Dispose, it saves the breakpoint list supplied
 * by BreakpointsProvider into the debug preferences when it differs from the stored list, and then
 * disposes the context. Engine output is surfaced through the OutputReceived event.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using VisualGDB;
using VisualGDBExtensibility;

internal partial class RemoteDebugSession : o13
{
	readonly string host;
	readonly int port;
	readonly ProjectContext4 context;

	protected override ch1 CreateTransport()
	{
		return new TcpTransport(host, port);
	}

	public RemoteDebugSession(ProjectContext4 context, string host, int port)
	{
		this.host = host;
		this.port = port;
		this.context = context;
	}

	public override string ToLocalPath(RawSourceFilePath path)
	{
		return context.a.e_2(path.Path, context.k2, ((DebugContext)context).o, PathMapperBase.PathMappingMode.b);
	}

	public override DebugLanguageInfo LanguageInfo
	{
		get { return default(DebugLanguageInfo); }
	}

	/// <summary>
	/// Without valid remote host settings, and unless the path style is CygwinCygdrive, the path is
	/// only converted to forward slashes. For example, "C:\src\a.c" becomes "C:/src/a.c". A null
	/// path yields a RawSourceFilePath wrapping null.
	/// </summary>
	public override RawSourceFilePath ToRemotePath(string path)
	{
		if(!ZalmeZa.Commands.RemoteHostSettings.IsValid(((DebugContext)context).f) && context.r1.PathStyle != VisualGDBProjectHelpers.GDBPathStyle.CygwinCygdrive)
			return new RawSourceFilePath(path?.Replace('\\', '/'));

		return new RawSourceFilePath(context.a.d_2(path, ((DebugContext)context).o));
	}

	public event Action Changed;

	public event Func<VisualGDBUserPreferences.CMakeBreakpoint[]> BreakpointsProvider;

	public override void NotifyChanged()
	{
		base.NotifyChanged();
		Changed?.Invoke();
	}

	public override void Dispose()
	{
		base.Dispose();
		// Failures while saving breakpoints are swallowed so that the context below is still
		// disposed.
		try
		{
			VisualGDBUserPreferences.DebugPreferencesBase preferences = context.x.e(true) as VisualGDBUserPreferences.DebugPreferencesBase;
			if(preferences != null)
			{
				// A missing provider counts as an empty list. The stored list is replaced only
				// when the contents differ element by element.
				VisualGDBUserPreferences.CMakeBreakpoint[] breakpoints = BreakpointsProvider?.Invoke() ?? new VisualGDBUserPreferences.CMakeBreakpoint[0];
				if(!breakpoints.SequenceEqual(preferences.CMakeBreakpoints ?? new VisualGDBUserPreferences.CMakeBreakpoint[0]))
				{
					preferences.CMakeBreakpoints = breakpoints;
					context.x.g();
					context.p();
				}
			}
		}
		catch
		{
		}
		context.Dispose();
	}

	public VisualGDBUserPreferences.CMakeBreakpoint[] GetCMakeBreakpoints()
	{
		return (context.x.e(false) as VisualGDBUserPreferences.DebugPreferencesBase)?.CMakeBreakpoints;
	}

	public event EventHandler<OutputEventArgs> OutputReceived;

	protected override void OnOutput(int channel, string text)
	{
		OutputReceived?.Invoke(this, new OutputEventArgs { Text2 = text });
	}

	public rx SendRequest(aqo kind, string argument)
	{
		return base.k(new aqp { c = kind, a = argument });
	}

	private class TcpTransport : ch1, IDisposable
	{
		readonly TcpClient client;

		/// <summary>
		/// Retries the connection for about five seconds after construction starts. Once that time
		/// has passed, the last connection error is rethrown.
		/// </summary>
		public TcpTransport(string host, int port)
		{
			DateTime start = DateTime.Now;
			while(true)
			{
				try
				{
					client = new TcpClient(host, port);
				}
				catch
				{
					if((DateTime.Now - start).TotalSeconds < 5)
						continue;
					throw;
				}
				break;
			}
		}

		public void Dispose()
		{
			client.Close();
		}

		public void Receive(byte[] buffer, int count, int timeout)
		{
			// The timeout is applied on every call, so each Receive can use its own limit.
			client.ReceiveTimeout = timeout;
			int total = 0;
			// Reads until count bytes have arrived or Read returns 0. It throws unless the total equals
			// count.
			while(total < count)
			{
				int done = client.GetStream().Read(buffer, total, count - total);
				if(done <= 0)
					break;
				total += done;
			}

			if(total != count)
				throw new Exception(string.Format("Failed to read {0} bytes from socket", count));
		}

		public void Send(byte[] data)
		{
			client.GetStream().Write(data, 0, data.Length);
		}
	}

	public class OutputEventArgs : EventArgs
	{
		public string Text2;
	}
}
