/*
 * Contracts for driving a Linux target in tests: running commands with an optional directory and
 * sudo, getting output lines and the exit code, reading and uploading files, and launching
 * processes that can be waited on or killed.
 */
using MeldeTia;
using System.Collections.Concurrent;
using Dravidor;
using System.Windows;
using System.Windows.Interop;


namespace VisualGDB.AutoTests
{
	public interface ILinuxTargetWrapper
	{
		bool RunCommand(string cmd, string args, string dir = null, bool sudo = false);
		/// <summary>
		/// Output comes back as lines, with the exit code in the out parameter; failOnBadExitCode
		/// defaults to true.
		/// </summary>
		string[] RunAndGetOutput(out int exitCode, string cmd, string args, string dir = null, bool failOnBadExitCode = true);
		string RetreiveFile(string fileName);
		void UploadFile(string file, string contents);
		IAsyncProcess LaunchProcessAsync(string exe, string dir);
		IAsyncProcess LaunchProcessAsyncEx(string exe, string args, string dir, string env);
	}
	
	public interface IAsyncProcess
	{
		void Kill();
		bool WaitForExit(int timeout);
		int ExitCode { get; }
		bool HasExited { get; }
	}
}
