/*
 * Runs a CMake configure pass and collects its file-based API replies. Attach writes query files
 * for the code model, CMake files and cache, then runs RunInner inline or on a new thread.
 * RunInner serialises runs through the optional shared mutex, launches the command with a
 * ConfigureSession as callback target, and waits for exit, disposal or cancellation. After exit,
 * OnCMakeQueryCompleted hands the reply directory to a snapshot from the reply handler and reports
 * the newest index file. Failures are logged, not thrown, and Dispose wakes any waiting run so it
 * ends.
 */
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using VisualGDB.Interactive_Common;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

internal class CMakeApiClient : IDebugEventSource, IDisposable
{
    public const int ApiVersion = 1;
    public const int CodeModelVersion = 2;
    public const int CmakeFilesVersion = 1;
    public const int CacheVersion = 2;
    const int MutexTimeoutMs = 500;
    private readonly Mutex m_Mutex;
    private readonly ICommandRunner m_Launcher;
    /// <summary>
    /// Set by Dispose; after that Attach throws and completed runs skip reading replies.
    /// </summary>
    private bool m_Closed;
    /// <summary>
    /// The running session, disposed by the next Attach and cleared when a run finishes.
    /// </summary>
    private ConfigureSession m_Instance;
    /// <summary>
    /// Set only by Dispose; every wait in RunInner includes it, so disposal ends a pending run.
    /// </summary>
    private readonly ManualResetEvent m_ManualCompletedEvent = new ManualResetEvent(false);

    public CMakeApiClient(ICommandRunner launcher, IReplyHandler channel, Mutex mutex, bool b)
    {
        if (launcher == null)
            throw new ArgumentNullException(nameof(launcher));
        m_Launcher = launcher;
        m_Mutex = mutex;
        Session = channel;
        m_IsTemporaryInstance = b;
    }

    public IReplyHandler Session { get; }

    public event CommandCallback StatusChanged;
    public event EventHandler<CMakeErrorEventArgs> LineReceived;
    public event EventHandler<ProgressEventArgs> DataReceived;

    public void Attach(EventWaitHandle cancellationEvent, bool hasPulsed, object completionHint)
    {
        // Disposing the previous session closes its connection and makes it ignore further output.
        m_Instance?.Dispose();

        if (m_Closed)
            throw new ObjectDisposedException("This CMake client instance has been disposed");

        // With ApiVersion 1 and CodeModelVersion 2 the first path is
        // ".cmake/api/v1/query/codemodel-v2"; the files are empty because only their names request
        // the replies.
        m_Launcher.RunBatch(new[]
        {
            new QueryFileSpec
            {
                Path = String.Format(".cmake/api/v{0}/query/codemodel-v{1}", ApiVersion, CodeModelVersion),
                Content = ""
            }, new QueryFileSpec
            {
                Path = String.Format(".cmake/api/v{0}/query/cmakeFiles-v{1}", ApiVersion, CmakeFilesVersion),
                Content = ""
            }, new QueryFileSpec
            {
                Path = String.Format(".cmake/api/v{0}/query/cache-v{1}", ApiVersion, CacheVersion),
                Content = ""
            }
        });

        // When hasPulsed is true the whole run, including the mutex wait, blocks the caller's
        // thread.
        if (hasPulsed)
            RunInner(cancellationEvent, completionHint);
        else
            new Thread(() => RunInner(cancellationEvent, completionHint)).Start();
    }

    /// <summary>
    /// Waits up to 500 ms for the mutex, then reports waiting and also wakes on disposal or
    /// cancellation. Any handle other than the mutex logs an OperationCanceledException and ends
    /// the run.
    /// </summary>
    private void RunInner(EventWaitHandle cancellationEvent, object completionHint)
    {
        Mutex mutex = m_Mutex;
        if (mutex != null && !mutex.WaitOne(MutexTimeoutMs))
        {
            DoCallStatus("Waiting for the previous configuration run to complete...", false, null);
            // The mutex is first and non-null in this branch, so case 0 means it was acquired.
            switch (WaitHandle.WaitAny(DataExtensions.WhereNotNullArray(new WaitHandle[] { mutex, m_ManualCompletedEvent, cancellationEvent })))
            {
                case 0:
                    break;
                default:
                    Logger.Logger4.LogException(new OperationCanceledException(), "failed to query CMake code model");
                    return;
            }
        }

        // The finally releases the mutex even on failure. If the wait above ended early, the run
        // returned before this point, so the mutex it never took is not released.
        try
        {
            using (var activeInstance = new ConfigureSession(this))
            {
                m_Instance = activeInstance;

                // The session is passed as the callback target, so output and exit arrive through
                // OnTextReceived and OnPipeClosed.
                activeInstance.QueryHandle = m_Launcher.Execute(activeInstance, out activeInstance.CommandAction);
                // Subscribers receive the launched command action with this status.
                DoCallStatus("Running CMake", false, activeInstance.CommandAction);

                Logger.Logger4.FixCommandAction(activeInstance.CommandAction, null);

                // Index 0 is ReplyReceived, set only by OnPipeClosed, so the reply is read only after
                // CMake has exited.
                switch (WaitHandle.WaitAny(DataExtensions.WhereNotNullArray(new WaitHandle[] { activeInstance.ReplyReceived, m_ManualCompletedEvent, cancellationEvent })))
                {
                    case 0:
                        break;
                    default:
                        throw new OperationCanceledException();
                }

                // The connection is closed before the replies are read.
                activeInstance.QueryHandle.Close();
                OnCMakeQueryCompleted(activeInstance, completionHint);
            }
        }
        catch (Exception ex)
        {
            Logger.Logger4.LogException(ex, "failed to query CMake code model");
        }
        finally
        {
            // Cleared so a later Attach does not dispose a finished session.
            m_Instance = null;
            mutex?.ReleaseMutex();
        }
    }

    /// <summary>
    /// Subscriber exceptions are swallowed so they cannot abort the run or the output callback that
    /// calls this.
    /// </summary>
    private void DoCallStatus(string id, bool b, CommandLineAction c = null)
    {
        try
        {
            StatusChanged?.Invoke(id, b, c);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        m_Closed = true;
        // Wakes a RunInner blocked on the mutex or on CMake's exit, which then treats the run as
        // cancelled.
        m_ManualCompletedEvent.Set();
        m_Launcher?.Dispose();
    }

    private void OnCMakeQueryCompleted(ConfigureSession instance, object completionHint)
    {
        // A disposal during the run skips reply handling.
        if (m_Closed)
            return;

        try
        {
            using (var transfer = Session.GetSnapshot())
            {
                // The reply directory is passed along with the snapshot's output path, which is
                // then searched for index files.
                m_Launcher.SetArgument(String.Format(".cmake/api/v{0}/reply", ApiVersion), transfer.OutputPath);

                // Descending order puts the greatest name first, e.g. "index-b.json" before
                // "index-a.json".
                string[] indexFile = Directory.GetFiles(transfer.OutputPath).Where(x => Path.GetFileName(x).StartsWith("index-", StringComparison.InvariantCultureIgnoreCase)).OrderByDescending(x => x).ToArray();
                if (indexFile.Length == 0)
                {
                    // A successful exit without any index file becomes a configuration error
                    // carrying CMake's output; a null exit code takes the second branch with an
                    // empty code.
                    if (instance.ExitCode == 0)
                        throw new CMakeConfigurationException(true, instance.OutputLines, instance.CommandAction, null);
                    else
                        throw new Exception("CMake exited with code " + instance.ExitCode);
                }

                transfer.WriteReport(Path.GetFileName(indexFile[0]), instance.ExitCode, completionHint);
            }
        }
        catch (Exception ex)
        {
            // A missing reply directory is reported as a configuration error with CMake's output,
            // not as a bare file-system error.
            if (ex is DirectoryNotFoundException)
                ex = new CMakeConfigurationException(true, instance.OutputLines, instance.CommandAction, ex.Message);

            Session.LogError(ex, null, false);
        }
    }

    /// <summary>
    /// Temporary instances never count as active.
    /// </summary>
    public bool IsActive => !m_Closed && !m_IsTemporaryInstance;

    /// <summary>
    /// Per-run callback target that collects output lines and the exit code and signals when the
    /// pipe closes.
    /// </summary>
    private class ConfigureSession : ControllerBase, IDisposable
    {
        private CMakeApiClient m_Client;

        public ConfigureSession(CMakeApiClient client)
        {
            m_Client = client;
        }
        public readonly ManualResetEvent ReplyReceived = new ManualResetEvent(false);
        private readonly List<string> m_LogOutput = new List<string>();
        private bool m_Closed;
        public IConnection QueryHandle;
        public CommandLineAction CommandAction;
        /// <summary>
        /// Stays null until the pipe closes, and may stay null if no code is reported.
        /// </summary>
        public int? ExitCode { get; private set; }

        public void Dispose()
        {
            m_Closed = true;
            QueryHandle?.Dispose();
        }

        public void OnTextReceived(IConnection sender, ReceiveSource streamType, string strOutput)
        {
            // Output arriving after disposal is dropped.
            if (m_Closed || strOutput == null)
                return;

            // The lock guards the list shared with OutputLines, which returns a copy.
            lock (m_LogOutput)
                m_LogOutput.Add(strOutput);
            // The boolean flags lines that came from stderr.
            m_Client.DoCallStatus(strOutput, streamType == ReceiveSource.Stderr2, null);
        }

        public string[] OutputLines
        {
            get
            {
                lock (m_LogOutput)
                    return m_LogOutput.ToArray();
            }
        }

        public void OnPipeClosed(IConnection sender, int? code)
        {
            // The code is stored before the event is set, so the run woken by the event can read
            // it.
            this.ExitCode = code;
            ReplyReceived.Set();
        }
    }

    /// <summary>
    /// Set from the constructor's last argument; when true, IsActive is always false.
    /// </summary>
    private bool m_IsTemporaryInstance;
}

namespace VisualGDB.Core.CMakeClient
{
    public struct CMakeInstanceInfo
    {
        public RemoteHostSettings RemoteHost;
        public string CMakePath;
        public string[] ErrorDetails;
        public CommandLineAction CMakeAction;
        public string ExtraStatus;

        /// <summary>
        /// Instances match on remote host and CMake path only; the other fields are ignored, and a
        /// null right gives false.
        /// </summary>
        public bool IsSameInstance(CMakeInstanceInfo? right)
        {
            return right != null && RemoteHostSettings.AreEqual(RemoteHost, right.Value.RemoteHost) && CMakePath == right.Value.CMakePath;
        }
    }
}
