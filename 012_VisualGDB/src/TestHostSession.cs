/*
 * Runs a debug session for a separately started test host process. A socket opened from the
 * connection string waits for the host to send its run details, and BeginRun turns those details
 * into a new GDB session passed to the caller's callback. Special sessions also write the
 * NUL-terminated connection string to the host's input channel. Releasing the host goes through
 * the receiver, which defers the base release until a message arrives or receiving fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using VisualGDB;

class TestHostSession : UnderlyingGDBSession, ITestHostSession
{
    public TestHostSession(SessionLaunchParameters launchParameters, Process testHostProcess, string testHostConnectionString, bool isSpecialTestSession = false)
        : base(launchParameters)
    {
        m_testHostDescription = "Test host";
        ProcessMonitor = new ProcessExitMonitor(m_testHostDescription, testHostProcess.Id);
        m_testHostClient = new RunDetailsHandlers(testHostConnectionString);
        m_isSpecialTestSession = isSpecialTestSession;
        if (isSpecialTestSession)
        {
            m_testHostStdin = CommonHelpers.OpenProcessInputChannel(testHostProcess.Id);
            if (m_testHostStdin != null)
            {
                // The connection string is followed by one zero byte, the same terminator
                // ReceiveRunDetails looks for on the socket.
                byte[] initCommand = Encoding.ASCII.GetBytes(testHostConnectionString + (char)0);
                m_testHostStdin.Write(0, initCommand, 0, -1);
            }
        }
    }

    public TestHostProcessInfo WaitForRunDetails(int timeout)
    {
        // An error recorded by a failed receive is thrown before any wait, so callers see the
        // failure rather than a null result.
        if (m_testHostError != null)
            throw m_testHostError;

        return m_testHostClient.ParseRunDetails(timeout);
    }

    public override int Detach()
    {
        try
        {
            // Writes zeros as long as the channel's Length; a failure is ignored so the channel is
            // still disposed and the base detach still runs.
            if (m_testHostStdin != null)
                m_testHostStdin.Write(0, new byte[m_testHostStdin.Length], 0, -1);
        }
        catch { }

        if (m_testHostStdin != null)
        {
            m_testHostStdin.Dispose();
            m_testHostStdin = null;
        }

        return base.Detach();
    }

    protected override string DisplayName => m_testHostDescription;

    public override void ReleaseHost()
    {
        // The receiver may hold this session as pending and call ReleaseHostCore later.
        m_testHostClient.Release(this);
    }

    private void ReleaseHostCore()
    {
        base.ReleaseHost();
    }

    public void BeginRun(SessionLaunchCallback invokedCompletion)
    {
        // Ordinary sessions poll for 100 ms so that details already received complete
        // synchronously; special sessions always wait in the background, bounded by the configured
        // test process setup timeout.
        TestHostProcessInfo tryToReceiveProcessInfo = (!m_isSpecialTestSession) ? WaitForRunDetails(100) : null;
        if (tryToReceiveProcessInfo != null)
            invokedCompletion(GenerateInfo(tryToReceiveProcessInfo), null);
        else
            CommonHelpers.RunBackgroundOpWithInvokedCompleter<TestHostProcessInfo>(System.Windows.Threading.Dispatcher.CurrentDispatcher, () => WaitForRunDetails(CommonHelpers.CustomizationManager.GetCurrentCustomization().Common.Test.TestProcessSetupTimeout), p => invokedCompletion(GenerateInfo(p), null), ex => invokedCompletion(null, ex), null);
    }

    private IGDBSession GenerateInfo(TestHostProcessInfo info)
    {
        // A null result means the wait ended without a message.
        if (info == null)
            throw new Exception("The test host process did not send the test run details");

        var launchOptions = new TestHostLaunchOptions(info.BinaryFile)
        {
            MainSettingsFile = new ProjectSettingsFileInfo(info.StartupSettings),
            TestHost = info
        };

        return new GDBSession(launchOptions, launchOptions.EnterModel());
    }

    private class RunDetailsHandlers
    {
        public string Output { get; private set; }

        public ICommunicationSocket Stream { get; private set; }

        public RunDetailsHandlers(string connectionString)
        {
            m_timer = new ManualResetEvent(false);
            m_socket = new MonitorableSocket(connectionString, new MonitorableSocket.Callback(OnDataReceived), false)
            {
                m_closeSocketOnReadFailure = false
            };
        }

        private void ReceiveRunDetails(ICommunicationSocket sock)
        {
            try
            {
                // Chunks of up to 1024 bytes accumulate until the peer closes (zero bytes read) or
                // a zero byte appears; bytes a, b, 0, c give the message "ab".
                List<byte> received = new List<byte>();
                byte[] array = new byte[1024];
                for (;;)
                {
                    int num = sock.ReceiveData(array, array.Length);
                    if (num == 0)
                    {
                        break;
                    }
                    received.AddRange(array.Take(num));
                    int num2 = received.IndexOf(0);
                    if (num2 != -1)
                    {
                        received.RemoveRange(num2, received.Count - num2);
                        break;
                    }
                }
                string text = Encoding.UTF8.GetString(received.ToArray(), 0, received.Count);
                // Stream is assigned before ReceivedMessage, which callers treat as the sign that
                // details are ready.
                Stream = sock;
                ReceivedMessage = text;
            }
            catch (Exception ex)
            {
                // The flag lets later Release calls proceed at once, and the error stored on the
                // pending owner is rethrown by its next WaitForRunDetails.
                m_receiveFailed = true;
                CommonHelpers.SafeInvoke(() =>
                {
                    try
                    {
                        if (m_pendingOwner != null)
                        {
                            m_pendingOwner.m_testHostError = ex;
                            Release(m_pendingOwner);
                        }
                    }
                    catch { }
                }, false);
                return;
            }
            finally
            {
                // Set on success and failure alike, so ParseRunDetails waiters wake in both cases.
                m_timer.Set();
            }

            // Reached only after a successful receive, completing any release deferred while the
            // message was outstanding.
            CommonHelpers.SafeInvoke(ReleasePendingOwner, false);
        }

        public void Release(TestHostSession owner)
        {
            if (ReceivedMessage == null)
            {
                // Once a receive error has occurred, the release goes
                // ahead right away instead of waiting for a message that will not come.
                if (!m_receiveFailed && m_pendingOwner?.m_testHostError == null)
                {
                    // The socket stays open so the message can still arrive.
                    m_pendingOwner = owner;
                    return;
                }
            }

            try
            {
                m_socket.Dispose();
            }
            catch { }

            m_pendingOwner = null;
            owner.ReleaseHostCore();
        }

        public TestHostProcessInfo ParseRunDetails(int timeout)
        {
            // A timeout of zero or less skips the wait and only checks for a message already
            // received.
            if (ReceivedMessage == null && timeout > 0)
                m_timer.WaitOne(timeout);

            if (ReceivedMessage == null)
                return null;

            // For a message "x\ny\nz", the trimmed first line is "x" and the list is "y", "z".
            string[] linesInMessage = ReceivedMessage.Split('\n');
            var list = linesInMessage.Skip(1).Select(a => a.Trim()).ToArray();
            return new TestHostProcessInfo(Stream, linesInMessage[0].Trim(), list);
        }

        private void OnDataReceived(ICommunicationSocket sock)
        {
            ReceiveRunDetails(sock);
        }

        private void ReleasePendingOwner()
        {
            try
            {
                if (m_pendingOwner != null)
                    Release(m_pendingOwner);
            }
            catch { }
        }

        private ManualResetEvent m_timer;
        private MonitorableSocket m_socket;
        public string ReceivedMessage;

        private TestHostSession m_pendingOwner;

        /// <summary>
        /// Written in ReceiveRunDetails and read in Release.
        /// </summary>
        private volatile bool m_receiveFailed;
    }

    private bool m_isSpecialTestSession;

    private string m_testHostDescription;

    private Exception m_testHostError;

    private RunDetailsHandlers m_testHostClient;

    private TestHostInputChannel m_testHostStdin;
}
