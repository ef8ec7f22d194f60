using System;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;

internal partial class RemoteContext
{
	/// <summary>
	/// A machine the debug method's tools run on, as the debug method settings see it while it is
	/// being configured (or the project's debug host, as the debug method's tools see it): the
	/// connection to it, the remote hosting parameters chosen for the method, file browsing and
	/// listing, and remote commands. With ownsController, disposing the context closes the connection.
	/// </summary>
	public class RemoteHostingContext : IRemoteHostingContext, IDisposable
	{
		readonly RemoteHostSettings _Host;
		readonly Func<TargetController> _Connect;
		TargetController _Controller;
		readonly bool _OwnsController;

		public RemoteHostingContext(TargetController controller, RemoteHostingParameters parameters, bool ownsController)
			: this((controller ?? throw new ArgumentNullException(nameof(controller))).RemoteSettings, () => controller, parameters, ownsController)
		{
			_Controller = controller;
		}

		/// <summary>A context that connects to the host the first time a command needs it.</summary>
		public RemoteHostingContext(RemoteHostSettings host, Func<TargetController> connect, RemoteHostingParameters parameters, bool ownsController)
		{
			_Host = host;
			_Connect = connect;
			Parameters = parameters ?? new RemoteHostingParameters { Mode = RemoteToolMode.Auto };
			_OwnsController = ownsController;
		}

		public TargetController Controller => _Controller ?? (_Controller = _Connect());

		public string HostName => _Host?.HostName;

		public RemoteHostingParameters Parameters { get; }

		/// <summary>
		/// Lets the user pick a file on the machine in the remote file browser; null when cancelled.
		/// </summary>
		public string BrowseForFiles(string initialDirectory, string title, string filter)
		{
			var request = new FileBrowseRequest { InitialDir = initialDirectory, Title = title ?? "Select a file on " + HostName, Filter = filter };
			return HostHelpers.InvokeWithResult(() => new RemoteFSAccessor(_Host).BrowseFile(request));
		}

		public string[] GetFilesInDirectory(string directory, bool recursive)
		{
			string args = "\"" + directory.Replace("\"", "\\\"") + "\"" + (recursive ? "" : " -maxdepth 1") + " -type f";
			var lines = Controller.ExecuteArray(out int code, "find", args);
			if (code != 0 || lines == null)
				throw new Exception("Cannot list " + directory + " on " + HostName);
			return lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
		}

		public RemoteCommandRunResult RunRemoteCommand(RemoteCommand command)
		{
			string[] output;
			int exitCode;
			switch (command)
			{
				case RemoteCommand.Shell shell:
					output = Controller.ExecuteArray(out exitCode, "sh", "-c \"" + shell.CommandLine.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
					break;
				case RemoteCommand.Script script:
					string path = Controller.UploadTempFile("debug-method-script.sh", script.Text);
					output = Controller.ExecuteArray(out exitCode, "sh", "\"" + path + "\"");
					break;
				default:
					throw new NotSupportedException("Unknown remote command: " + command);
			}
			return new RemoteCommandRunResult { ExitCode = exitCode, Output = output ?? new string[0], IsMatch = exitCode == 0 };
		}

		/// <summary>Runs the commands in order, stopping at the first that fails.</summary>
		public void RunRemoteCommandSequence(string title, RemoteCommand[] commands)
		{
			foreach (var command in commands.EnsureNotNull())
			{
				var result = RunRemoteCommand(command);
				if (result.ExitCode != 0)
					throw new Exception((title ?? "Remote command") + " failed on " + HostName + ":\r\n" + string.Join("\r\n", result.Output));
			}
		}

		public void Dispose()
		{
			if (_OwnsController)
				_Controller?.Dispose();
		}
	}
}
