using System;
using System.Collections.Concurrent;
using ZalmeZa.Commands;

/// <summary>
/// Runs CMake in server mode on the project's build machine, through the host's connection: the
/// requests go to its standard input, the lines of its standard output are the replies that
/// ReadLine hands out, and its error output is reported as side output.
/// </summary>
internal class RemoteCMakeServerConnection : ServerClientBase, ControllerBase
{
	readonly TargetController _Host;
	readonly string _Command;
	readonly ModifiedEnvirionment _Environment;
	readonly BlockingCollection<string> _Lines = new BlockingCollection<string>();
	IConnection _Connection;
	volatile bool _Closed;

	public RemoteCMakeServerConnection(TargetController host, string command, ModifiedEnvirionment environment)
	{
		_Host = host ?? throw new ArgumentNullException(nameof(host));
		_Command = command;
		_Environment = environment;
	}

	public override string ReadLine()
	{
		if (_Closed && _Lines.Count == 0)
			return null;
		try
		{
			// The null added when the pipe closes ends a pending read.
			return _Lines.Take();
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}

	public override void SynchronousWriteLine(string text)
	{
		var connection = _Connection;
		if (connection == null || _Closed)
			throw new InvalidOperationException("The CMake server on the build machine is not running");
		connection.Send(text);
	}

	public override void WaitForInputDataInBackground()
	{
		_Connection = _Host.StartRawProcess(this, _Command, "-E server --experimental --debug", null, _Environment);
		if (_Connection == null || !_Connection.TryOpen())
			throw new Exception("Failed to start the CMake server on " + _Host);
	}

	public override void AbortWaitForInputData()
	{
		if (_Closed)
			return;
		_Closed = true;
		try
		{
			_Connection?.Close();
		}
		catch
		{
		}
		_Lines.Add(null);
	}

	public override void Dispose()
	{
		AbortWaitForInputData();
		_Connection?.Dispose();
	}

	void ControllerBase.OnTextReceived(IConnection connection, ReceiveSource source, string line)
	{
		if (source == ReceiveSource.Stdout)
			_Lines.Add(line ?? "");
		else
			ReportOutput(line ?? "", true);
	}

	void ControllerBase.OnPipeClosed(IConnection connection, int? exitCode)
	{
		if (!_Closed && exitCode.HasValue && exitCode.Value != 0)
			ReportReadException(new Exception("CMake exited with code " + exitCode.Value));
		_Closed = true;
		_Lines.Add(null);
	}
}
