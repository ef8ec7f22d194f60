using System;
using System.Diagnostics;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Runs an mbed command line ("compile --supported", ...) in a directory with the configured
	/// Python environment (asking to install Python or the mbed scripts when they are missing).
	/// Every line the command prints goes to the output as it arrives, and the output is told the
	/// exit code when the command ends; disposing the command stops it if it still runs.
	/// </summary>
	internal static class UnifiedCommand
	{
		public static IManagedCommand Create(string directory, string arguments, ITextOutput output)
		{
			var python = PythonEnvironments.EnsurePython(PythonEnvironments.PythonRequirements.MbedScripts);
			var action = python.RunMbedCommand(arguments, directory);
			return new ProcessCommand(action, output);
		}

		class ProcessCommand : IManagedCommand
		{
			readonly Process _Process;
			readonly ITextOutput _Output;
			int _OpenStreams = 2;
			bool _Disposed;

			public ProcessCommand(CommandLineAction action, ITextOutput output)
			{
				_Output = output;
				var info = new ProcessStartInfo(action.Command, action.Arguments ?? "")
				{
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					WorkingDirectory = action.WorkingDirectory ?? "",
				};
				_Process = new Process { StartInfo = info, EnableRaisingEvents = true };
				_Process.OutputDataReceived += (s, e) => OnLine(StandardStreamType.StdOut, e.Data);
				_Process.ErrorDataReceived += (s, e) => OnLine(StandardStreamType.StdError, e.Data);
				_Process.Start();
				_Process.BeginOutputReadLine();
				_Process.BeginErrorReadLine();
			}

			/// <summary>
			/// A null line marks the end of one stream; once both streams ended the process has
			/// exited and its exit code is reported.
			/// </summary>
			void OnLine(StandardStreamType stream, string line)
			{
				if (line != null)
				{
					_Output?.LineReceived(this, stream, line);
					return;
				}

				if (System.Threading.Interlocked.Decrement(ref _OpenStreams) != 0)
					return;

				int? exitCode = null;
				try
				{
					_Process.WaitForExit();
					if (!_Disposed)
						exitCode = _Process.ExitCode;
				}
				catch (InvalidOperationException)
				{
				}
				_Output?.SessionTerminated(this, exitCode);
			}

			public void Dispose()
			{
				_Disposed = true;
				try
				{
					if (!_Process.HasExited)
						_Process.Kill();
				}
				catch (InvalidOperationException)
				{
				}
			}
		}
	}
}
