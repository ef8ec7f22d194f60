using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace VisualTTY
{
	/// <summary>
	/// Waits for a local X server (display :0, TCP port 6000) to accept connections, starting one
	/// when asked: VcXsrv, Xming or a program the user chose. Start begins waiting and starts the
	/// X server the settings name; when a connection succeeds it is kept in SuccessfulSocket and
	/// SignalCompletion is raised. Failures are shown through ErrorText.
	/// </summary>
	public abstract class XServerLaunchController : INotifyPropertyChanged
	{
		const int X11Port = 6000;
		/// <summary>How long the controller waits for a server before giving up.</summary>
		static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(2);

		readonly object _Lock = new object();
		TcpClient _InitialClient;
		IAsyncResult _PendingConnection;
		Thread _Poller;
		bool _Completed;
		string _ErrorText, _StatusText;

		protected XServerLaunchController(TcpClient initialClient, IAsyncResult pendingConnection)
		{
			_InitialClient = initialClient;
			_PendingConnection = pendingConnection;
		}

		/// <summary>The X server the settings name.</summary>
		protected abstract XServerType InitialXServer { get; }

		/// <summary>The path of the user's own X server program.</summary>
		protected abstract string InitialCustomXServer { get; }

		/// <summary>The window mode option given to the X server.</summary>
		protected virtual string XServerMode => "-multiwindow";

		/// <summary>Keeps the X server the user started for the next time; the base keeps nothing.</summary>
		protected virtual void DoSaveSettings(XServerType xServer, string customXServerPath)
		{
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>Raised once, when an X server accepts a connection.</summary>
		public event Action SignalCompletion;

		/// <summary>Why no X server could be reached or started; null while there is no error.</summary>
		public string ErrorText
		{
			get => _ErrorText;
			private set
			{
				_ErrorText = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorText)));
			}
		}

		/// <summary>What the controller is doing.</summary>
		public string StatusText
		{
			get => _StatusText;
			private set
			{
				_StatusText = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
			}
		}

		/// <summary>The connection to the X server, once one succeeded; null otherwise.</summary>
		public TcpClient SuccessfulSocket { get; private set; }

		/// <summary>
		/// Starts waiting for the X server in the background, and starts the X server the settings
		/// name when its program can be found.
		/// </summary>
		public void Start()
		{
			if (BeginWaiting())
				StatusText = "Waiting for an X server on display :0...";
		}

		/// <summary>Starts the background wait; false when one is running or has succeeded.</summary>
		bool BeginWaiting()
		{
			lock (_Lock)
			{
				// A wait that is still running, or that already found the server, is not started again.
				if (_Completed || (_Poller != null && _Poller.IsAlive))
					return false;
				_Poller = new Thread(PollForServer) { IsBackground = true, Name = "X server detection" };
				_Poller.Start();
				return true;
			}
		}

		/// <summary>
		/// Starts the given X server on display :0 and keeps the choice through DoSaveSettings. The
		/// connection is made by the background wait that Start began.
		/// </summary>
		public void StartXServer(XServerType type)
		{
			try
			{
				string customPath = InitialCustomXServer;
				if (type == XServerType.Custom && (string.IsNullOrEmpty(customPath) || !File.Exists(customPath)))
				{
					var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Locate the X server program", Filter = "Programs|*.exe|All files|*.*" };
					if (dlg.ShowDialog() != true)
						return;
					customPath = dlg.FileName;
				}

				string program = FindXServer(type, customPath);
				if (program == null)
					throw new FileNotFoundException($"{DescribeServer(type)} is not installed on this computer.");

				string arguments = ":0 " + (XServerMode ?? "") + " -clipboard -ac";
				if (type == XServerType.VCXSRV)
					arguments += " -wgl";
				Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(program) });
				ErrorText = null;
				StatusText = $"Starting {DescribeServer(type)}...";
				DoSaveSettings(type, type == XServerType.Custom ? customPath : InitialCustomXServer);
				BeginWaiting();
			}
			catch (Exception ex)
			{
				ErrorText = ex.Message;
			}
		}

		static string DescribeServer(XServerType type)
		{
			switch (type)
			{
				case XServerType.VCXSRV:
					return "VcXsrv";
				case XServerType.XMing:
					return "Xming";
				default:
					return "The X server";
			}
		}

		/// <summary>The program of the X server, or null when it is not installed.</summary>
		static string FindXServer(XServerType type, string customPath)
		{
			string relativePath;
			switch (type)
			{
				case XServerType.Custom:
					return !string.IsNullOrEmpty(customPath) && File.Exists(customPath) ? customPath : null;
				case XServerType.VCXSRV:
					relativePath = Path.Combine("VcXsrv", "vcxsrv.exe");
					break;
				case XServerType.XMing:
					relativePath = Path.Combine("Xming", "Xming.exe");
					break;
				default:
					return null;
			}
			foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
			{
				if (string.IsNullOrEmpty(root))
					continue;
				string candidate = Path.Combine(root, relativePath);
				if (File.Exists(candidate))
					return candidate;
			}
			return null;
		}

		/// <summary>
		/// Takes the connection already under way when there is one; when it fails, starts the X
		/// server the settings name (if its program is there), then tries display :0 every half
		/// second until a server answers or the wait limit passes.
		/// </summary>
		void PollForServer()
		{
			var deadline = DateTime.Now + WaitLimit;
			var client = TakePendingConnection();
			if (client == null)
			{
				var initial = InitialXServer;
				if (initial != XServerType.None && FindXServer(initial, InitialCustomXServer) != null)
					StartXServer(initial);
			}
			while (client == null && DateTime.Now < deadline)
			{
				var attempt = new TcpClient();
				try
				{
					var op = attempt.BeginConnect("localhost", X11Port, null, null);
					if (op.AsyncWaitHandle.WaitOne(500))
					{
						attempt.EndConnect(op);
						client = attempt;
						break;
					}
				}
				catch (SocketException)
				{
					// Nothing listens yet.
				}
				attempt.Close();
				Thread.Sleep(500);
			}

			if (client == null)
			{
				ErrorText = "No X server answered on display :0.";
				return;
			}

			lock (_Lock)
			{
				if (_Completed)
				{
					client.Close();
					return;
				}
				_Completed = true;
				SuccessfulSocket = client;
			}
			StatusText = "Connected to the X server.";
			SignalCompletion?.Invoke();
		}

		TcpClient TakePendingConnection()
		{
			var client = _InitialClient;
			var pending = _PendingConnection;
			_InitialClient = null;
			_PendingConnection = null;
			if (client == null || pending == null)
			{
				client?.Close();
				return null;
			}
			try
			{
				if (pending.AsyncWaitHandle.WaitOne(1000))
				{
					client.EndConnect(pending);
					return client;
				}
			}
			catch (SocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			client.Close();
			return null;
		}
	}
}
