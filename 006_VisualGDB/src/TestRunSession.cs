/*
 * Runs the tests discovered for one project and streams the runner's report bytes to a data
 * channel. The constructor opens a discovery context, keeps the project data and test list, and
 * builds an optional name filter. CreateRunner picks a runner, subscribes to the debugger-stop
 * event and prepares the debug session. Start must come after it: it opens the report stream and
 * starts a thread that copies bytes to the sink. Dispose sets the flag that this thread and the
 * stop handler check, unsubscribes, and disposes the runner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.TestEngine;
using VisualGDB.TestEngine.TestReportingProtocolReader;

public class TestRunSession : IDisposable
{
    public readonly DataChannel outputSink;

    private Thread _OutputForwarderThread;
    bool _IsDisposed;
    public readonly string projectPath;
    /// <summary>
    /// Null means no filtering, so every finished test is accepted.
    /// </summary>
    public readonly Dictionary<string, bool> testFilter;
    public readonly List<TestCaseInfo> testCases;
    public readonly UnitTestTargetInfo targetInfo;
    private TestRunnerBase _Engine;
    private IBasicStream _Reader;
    public readonly IDELevelProjectInfoForDebugging debugProjectInfo;

    public TestRunSession(DataChannel session, string projectPath, IEnumerable<string> groups)
    {
        outputSink = session;
        using (var instantiated = DiscoveryContext.Instantiate(projectPath, null, null, null))
        {
            this.projectPath = instantiated.Identifier;
            debugProjectInfo = instantiated.ProjectInfoForDebugging;
            testCases = instantiated.DiscoverUnitTests();
            targetInfo = instantiated.Project;
        }

        if (groups != null)
        {
            testFilter = new Dictionary<string, bool>();
            foreach (var g in groups)
            {
                testFilter[g] = true;

                // A "*" group drops the filter, including names already added, so all tests pass.
                if (g == "*")
                {
                    testFilter = null;
                    return;
                }
            }
        }
    }

    public void Dispose()
    {
        _IsDisposed = true;
        var eng = HostHelpers.AppServices.ProjectRegistry;
        if (eng != null)
            eng.DebugStopped -= AllTestsFinished;

        _Engine?.Dispose();
    }

    internal TestRunnerBase CreateRunner(ProjectContext4 context)
    {
        // True when some test case has a non-null TestDefinition.
        bool hasIntegrationTests = testCases.FirstOrDefault(t => t.TestDefinition != null).UniqueName != null;
        var ddk = context.ResolveUnitTestInfo(null, targetInfo);
        // With no framework definition and no integration tests there is nothing to run.
        if (ddk?.Definition == null && !hasIntegrationTests)
            throw new Exception("Test framework unknown or not compatible with this project type");
        // When both exist, the framework runner is used and the integration tests only produce a
        // log message.
        if (ddk?.Definition != null & hasIntegrationTests)
            HostHelpers.AppServices.Log("Integration tests inside a unit test project will be ignored. Please add them to a separate application project.");

        DiscoveryContext.InitializeCommonFirmware(targetInfo, context);

        var eng = HostHelpers.AppServices.ProjectRegistry;
        if (eng != null)
            eng.DebugStopped += AllTestsFinished;

        // The embedded runner is used without a framework definition; otherwise a GDB session is
        // built from it.
        if (ddk?.Definition == null)
            _Engine = new EmbeddedTestRunner(context, testCases, true);
        else
            _Engine = new GdbTestSession(context, ddk, testCases, true);
        _Engine.OnTestFinished += FilteringTestFinished;
        _Engine.PrepareDebugSession();
        return _Engine;
    }

    void AllTestsFinished()
    {
        try
        {
            if (_IsDisposed)
                return;

            // A null runner gives a null status, so the check below is false.
            var en = _Engine?.Status;

            if (en.HasValue && en.Value.PreviousLine > 0 && en.Value.PreviousFile != null)
            {
                string projectName = HostHelpers.AppServices.ProjectRegistry.CurrentFunctionName;
                // Parentheses are trimmed from both ends, so "(main)" and "main" both become
                // "main" and match.
                if (projectName?.Trim('(', ')') == en.Value.PreviousFile.Trim('(', ')'))
                    HostHelpers.AppServices.ProjectRegistry.SelectStackFrame(en.Value.PreviousLine);
            }
        }
        catch
        {
        }
    }

    internal void Start()
    {
        // Needs CreateRunner to have set _Engine first.
        _Reader = _Engine.CreateReportStream();
        if (_Reader == null)
            throw new Exception("Failed to create a test reporting stream");
        _OutputForwarderThread = new Thread(ForwardOutput);
        _OutputForwarderThread.Start();
    }

    void ForwardOutput()
    {
        try
        {
            var buf = new byte[65536];
            while (!_IsDisposed)
            {
                var len = _Reader.Read(buf, 0, buf.Length);
                // A zero or negative read ends forwarding, and the finally block completes the
                // sink.
                if (len <= 0)
                    break;

                while (len > 0)
                {
                    var written = outputSink.WriteOutputBytes(buf, len);

                    // A sink that accepts nothing ends the thread.
                    if (written <= 0)
                        return;

                    // On a partial write the unsent tail moves to the buffer start; e.g. len 100,
                    // written 60: bytes 60..99 move to 0..39 and len becomes 40.
                    if (written != len)
                    {
                        var toPreserve = len - written;
                        for (int i = 0; i < toPreserve; i++)
                            buf[i] = buf[written + i];
                        len = toPreserve;
                    }
                    else
                        len = 0;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Logger7.LogError(ex, "Exception while forwarding test output");
        }
        finally
        {
            try
            {
                // Runs however the loop ends, so the sink is completed once; its errors are
                // ignored.
                outputSink.Complete();
            }
            catch
            {
            }
        }
    }

    internal static TestFailedPacket.TestObject.CallStack BuildCallStack(MiSession.StackFrame2[] addresses, int skipFrames, ProjectContext4 session)
    {
        // Drops the first skipFrames frames and maps each frame's remote path to a local one,
        // which may download the file.
        return new TestFailedPacket.TestObject.CallStack(addresses.Skip(skipFrames).ArraySelect(a => new TestFailedPacket.TestObject.CodeLocation(a.Function, session.PathMapper.MapRemotePath(a.FullName, null, session.CommandTransformer, SourcePathMapper.SourceLookupMode.AllowDownload), a.Line)));
    }

    private bool FilteringTestFinished(TestCaseInfo arg)
    {
        return testFilter?.ContainsKey(arg.LookupName) ?? true;
    }
}
