/*
 * Starts a CMake server process that listens on a uniquely named Windows pipe, and uses that pipe
 * as the line transport for ServerClientBase. The constructor only configures the process.
 * WaitForInputDataInBackground starts it, connects the pipe and then ties the process to a job
 * object; after that, ReadLine and SynchronousWriteLine work. Console output goes to ReportOutput,
 * and an exit before Dispose or AbortWaitForInputData is reported through Failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using System.Text;

internal class CMakeServerClient2 : ServerClientBase, IDisposable
{
    private Process _cmake;
    private NamedPipeClientStream _pipe;
    private StreamReader _stream;
    private string _pipeName;
    private JobObject _jobObject;
    private bool _disposed;

    public event Action<Exception> Failed;

    public CMakeServerClient2(string cmakePath, ModifiedEnvirionment env)
    {
        _cmake = new Process();
        // A fresh GUID for each instance keeps the pipe names of concurrent servers apart.
        _pipeName = Guid.NewGuid().ToString();
        _cmake.StartInfo.FileName = cmakePath;
        _cmake.StartInfo.Arguments = "-E server --experimental --pipe=\\\\.\\pipe\\" + _pipeName;
        _cmake.StartInfo.UseShellExecute = false;
        _cmake.StartInfo.RedirectStandardError = true;
        _cmake.StartInfo.RedirectStandardOutput = true;
        _cmake.StartInfo.CreateNoWindow = true;
        _cmake.EnableRaisingEvents = true;
        using (var s = Logger.Logger4.StartAutonomousSection())
        {
            s?.Log($"Launching local CMake server...");
            s?.Log($"Executable: {_cmake.StartInfo.FileName}");
            s?.Log($"Arguments: {_cmake.StartInfo.Arguments}");
            s?.Log($"Environment:");
            foreach (var envRecord in (env?.Records).EnsureNotNull())
            {
                // Values are expanded against this process's environment before they are set for
                // the child.
                string value = Environment.ExpandEnvironmentVariables(envRecord.Value);
                _cmake.StartInfo.EnvironmentVariables[envRecord.VariableName] = value;
                s?.Log($"\t{envRecord.VariableName} = {value}");
            }
        }
        _cmake.OutputDataReceived += (_, e) => ReportOutput(e.Data ?? "", false);
        _cmake.ErrorDataReceived += (_, e) => ReportOutput(e.Data ?? "", true);
        _cmake.Exited += (_, __) =>
        {
            try
            {
                // _disposed separates a requested shutdown from an unexpected exit; only an
                // unexpected exit reaches Failed, as an exception carrying the exit code.
                if (!_disposed)
                    throw new Exception($"CMake server exited with code {_cmake.ExitCode}");
            }
            catch (Exception ex)
            {
                Failed?.Invoke(ex);
            }
        };
    }

    public override void Dispose()
    {
        _disposed = true;
        _pipe.Dispose();
    }

    public override void AbortWaitForInputData()
    {
        _disposed = true;
        _cmake.Kill();
    }

    public override void WaitForInputDataInBackground()
    {
        _cmake.Start();
        _cmake.BeginErrorReadLine();
        _cmake.BeginOutputReadLine();
        DateTime start = DateTime.Now;
        // Each attempt waits up to 100 ms and then sleeps 300 ms. If the process has exited, the
        // connect error is rethrown, and after 15 seconds without a connection a TimeoutException
        // is raised.
        while (true)
        {
            try
            {
                _pipe = new NamedPipeClientStream(_pipeName);
                _pipe.Connect(100);
                _stream = new StreamReader(_pipe);
                break;
            }
            catch
            {
                if (_cmake.HasExited)
                    throw;
                System.Threading.Thread.Sleep(300);
                if ((DateTime.Now - start).TotalSeconds > 15)
                    throw new TimeoutException("Failed to connect to CMake pipe");
                continue;
            }
        }
        _jobObject = new JobObject(true, new Process[] { _cmake });
    }
    public override void SynchronousWriteLine(string s)
    {
        // Sends the UTF-8 bytes of s as given; no line terminator is added here.
        byte[] b = System.Text.Encoding.UTF8.GetBytes(s);
        _pipe.Write(b, 0, b.Length);
    }
    public override string ReadLine() => _stream.ReadLine();
    public bool FileExists(string path)
    {
        return File.Exists(path);
    }
}
