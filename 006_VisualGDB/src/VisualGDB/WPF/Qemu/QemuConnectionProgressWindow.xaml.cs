using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using VirtualMachineController.Interfaces;
using VisualGDB.GUI.WPF;

namespace VisualGDB.WPF.Qemu
{
	/// <summary>
	/// Starts a QEMU machine when it is not running and waits, with a cancellable progress window,
	/// until the port forwarded to the guest's SSH server is allocated (and, when asked, until the
	/// SSH server answers on it).
	/// </summary>
	internal partial class QemuConnectionProgressWindow : Window
	{
		public class Parameters
		{
			public QemuVirtualMachineProvider VMManager;
			public IQemuSnapshotManager VM;
		}

		readonly Parameters _Parameters;
		readonly bool _WaitForSSH;
		volatile bool _Cancelled;
		int _Port;
		Exception _Error;

		QemuConnectionProgressWindow(Parameters parameters, bool waitForSSH)
		{
			_Parameters = parameters;
			_WaitForSSH = waitForSSH;
			InitializeComponent();
			txtStatus.Text = "Starting " + parameters.VM.Name + "...";
			AdvancedMessageBox.FixWindowParent(this);
			Loaded += (s, e) => new Thread(WaitThreadBody) { IsBackground = true, Name = "QEMU connection thread" }.Start();
		}

		/// <summary>
		/// The host port forwarded to the guest's SSH server. Cancelling throws
		/// OperationCanceledException; a machine that does not come up within the startup timeout
		/// throws TimeoutException.
		/// </summary>
		public static int Run(Parameters parameters, bool waitForSSH)
		{
			var wnd = new QemuConnectionProgressWindow(parameters, waitForSSH);
			HostHelpers.ShowWindowDialog(wnd);
			if (wnd._Error != null)
				throw wnd._Error;
			if (wnd._Cancelled || wnd._Port == 0)
				throw new OperationCanceledException();
			return wnd._Port;
		}

		void SetStatus(string text)
		{
			Dispatcher.BeginInvoke(new Action(() => txtStatus.Text = text));
		}

		void WaitThreadBody()
		{
			try
			{
				var vm = _Parameters.VM;
				if (vm.State != VirtualMachineState.Running)
					vm.Begin();

				var settings = HostHelpers.AppServices.AppSettings.Qemu;
				DateTime deadline = DateTime.Now.AddSeconds(settings.StartupTimeout);
				int port = 0;
				SetStatus("Waiting for " + vm.Name + " to start...");
				while (port == 0)
				{
					try
					{
						port = vm.GetSshPort(QemuVirtualMachineProvider.SshPortVariable);
					}
					catch
					{
						// The run state lists the forwarded ports only once QEMU is up.
						WaitOrThrow(deadline, vm);
					}
				}

				if (_WaitForSSH)
				{
					SetStatus("Waiting for the SSH server of " + vm.Name + " (port " + port + ")...");
					while (!SSHServerAnswers(settings.TcpHostName, port))
						WaitOrThrow(deadline, vm);
				}

				_Port = port;
			}
			catch (Exception ex)
			{
				if (!_Cancelled)
					_Error = ex;
			}

			Dispatcher.BeginInvoke(new Action(() => DialogResult = _Error == null && !_Cancelled));
		}

		void WaitOrThrow(DateTime deadline, IQemuSnapshotManager vm)
		{
			if (_Cancelled)
				throw new OperationCanceledException();
			if (vm.State == VirtualMachineState.Failed)
				throw new Exception(vm.Name + " failed to start. See " + vm.LogFilePath + " for details.");
			if (DateTime.Now > deadline)
				throw new TimeoutException(vm.Name + " did not become reachable in time");
			Thread.Sleep(1000);
		}

		/// <summary>An SSH server greets a new connection with a line starting with "SSH-".</summary>
		static bool SSHServerAnswers(string host, int port)
		{
			try
			{
				using (var client = new TcpClient())
				{
					var connect = client.BeginConnect(host, port, null, null);
					if (!connect.AsyncWaitHandle.WaitOne(2000) || !client.Connected)
						return false;
					client.EndConnect(connect);
					var stream = client.GetStream();
					stream.ReadTimeout = 5000;
					var buffer = new byte[4];
					int done = 0;
					while (done < buffer.Length)
					{
						int got = stream.Read(buffer, done, buffer.Length - done);
						if (got <= 0)
							return false;
						done += got;
					}
					return Encoding.ASCII.GetString(buffer) == "SSH-";
				}
			}
			catch (SocketException)
			{
				return false;
			}
			catch (IOException)
			{
				return false;
			}
		}

		void Cancel_Click(object sender, RoutedEventArgs e)
		{
			_Cancelled = true;
		}
	}
}
