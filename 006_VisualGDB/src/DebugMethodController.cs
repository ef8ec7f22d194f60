/*
 * Connects a configured debug method's settings to a GDB session: it loads the method's
 * parameters, launches the stub tool locally or on a remote host, then drives GDB through the
 * method's startup commands. StartGDBStub merges the host's system variables with the method
 * parameters, expands the stub command line and wraps the launched tool in a GdbStubInstance that
 * keeps the merged variables. ConnectGDBToStub runs after that launch: it may switch parameters
 * for automatic programming, runs each startup command as a plain GDB command or as a custom
 * startup sequence from the method's extension, and reports successful firmware programming to the
 * start service.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

using BSPEngine;

using MeldeTia.Tools;
using ZalmeZa.Commands;

class DebugMethodController : IDebugMethodController
{
    public readonly ConfiguredDebugMethod Method;
    public Dictionary<string, string> ParameterOverrides;

    public ICustomSettingsTypeProvider TypeProvider
    {
        get
        {
            return null;
        }
    }

    public bool SupportsConnectionTesting
    {
        get { return false; }
    }

    public DebugMethodController(ConfiguredDebugMethod method)
    {
        Method = method;
        // Parameters are deserialized only when a configuration element exists and has no
        // schema-instance type attribute; any load or cast failure is swallowed and leaves
        // Parameters unchanged. Without a configuration, or when the type attribute is present,
        // Parameters starts as an empty dictionary.
        if (method.Context.Configuration != null && string.IsNullOrEmpty(method.Context.Configuration.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance")))
            try { method.Parameters = (Dictionary<string, string>) method.LoadConfigurationObject(method.Context.Configuration); }
            catch { }
        else
            method.Parameters = new Dictionary<string, string>();
    }

    public IGDBStubInstance StartGDBStub(IDebugStartService service, DebugStartContext context)
    {
        // The extension, if any, can adjust the method in the start context for the selected MCU
        // before any variable or command is computed.
        Method.Extension?.AdjustDebugMethod(service.MCU, context.Method);

        // Copying the system dictionary lets method parameters replace entries with the same key
        // without changing the service's own dictionary.
        var variables = new Dictionary<string, string>(service.SystemDictionary);
        foreach (var pair in Method.Parameters.EnsureNotNull())
            variables[pair.Key] = pair.Value;

        var cmd = CommandLineBuilder.FormatStubRunCommand(Method, variables);
        // An empty or missing command means there is no stub to start, so null is returned and no
        // tool is launched.
        if (string.IsNullOrEmpty(cmd?.Command))
            return null;

        var info = RemoteContext.ConvertToLaunchInfo(cmd);
        // The launch info is expanded once more against the method parameters alone, covering
        // command, arguments, working directory and environment.
        if (Method.Parameters != null)
        {
            info.Command = VariableHelper.ExpandVariables(info.Command, Method.Parameters, null);
            info.Arguments = VariableHelper.ExpandVariables(info.Arguments, Method.Parameters, null);
            info.WorkingDirectory = VariableHelper.ExpandVariables(info.WorkingDirectory, Method.Parameters, null);
            info.Environment = VariableHelper.ExpandVariables(info.Environment, Method.Parameters, null);
        }

        // The remote launch is used only when the service is a RemoteContext and the command names
        // a valid remote host; otherwise the tool starts through the service directly.
        if (service is RemoteContext session && RemoteHostSettings.IsValid(cmd.RemoteHost))
            return new GdbStubInstance(session.LaunchCommandLineToolOnRemoteHost(info, cmd.RemoteHost), Method, service, variables);
        else
            return new GdbStubInstance(service.LaunchCommandLineTool(info), Method, service, variables);
    }

    /// <summary>
    /// The generic controller has no settings control of its own; with null the host uses the
    /// method's extension, or a property list made from the method's definition.
    /// </summary>
    public ICustomDebugMethodConfigurator CreateConfigurator(LoadedBSP.LoadedDebugMethod method, IBSPConfiguratorHost host) => null;

    public object TryConvertLegacyConfiguration(IBSPConfiguratorHost host, string boardPackagePath, Dictionary<string, string> variables)
    {
        return variables;
    }

    /// <summary>
    /// Wraps the launched stub tool and keeps the method, the start service and the merged
    /// variables, so the later connection step can build custom startup sequences from them.
    /// </summary>
    class GdbStubInstance : IGDBStubInstance, IDisposable
    {
        IExternalToolInstance _Tool;
        public readonly ConfiguredDebugMethod method;
        private readonly IDebugStartService service;
        private readonly Dictionary<string, string> variables;

        public GdbStubInstance(IExternalToolInstance instance, ConfiguredDebugMethod method, IDebugStartService service, Dictionary<string, string> variables)
        {
            Tool = instance;
            this.method = method;
            this.service = service;
            this.variables = variables;
        }

        public IExternalToolInstance Tool
        {
            get
            {
                return _Tool;
            }
            private set { _Tool = value; }
        }

        public object LocalGDBEndpoint { get { return null; } }


        public IConsoleOutputClassifier OutputClassifier
        {
            get { return null; }
        }

        public void ConnectGDBToStub(IDebugStartService startService, ISimpleGDBSession gdbSession)
        {
            // progRegex stays null unless auto-programming applies and its pattern compiles; with
            // a null regex no startup command is reported as having programmed the firmware.
            Regex progRegex = null;
            if (method.Method?.AutoProgramProfile?.AutoProgramCondition?.IsTrue(startService.SystemDictionary, method.Parameters) == true && method.Method.AutoProgramProfile.ProgramCommandRegex != null)
            {
                // Parameters are switched before any startup command is expanded: VarsToProgram
                // when the current firmware is not yet on the target, VarsToSkip otherwise. The
                // entries are written into method.Parameters itself, so they remain after this
                // call.
                var shouldBeProgrammed = !startService.IsCurrentFirmwareAlreadyProgrammed();
                try { progRegex = new Regex(method.Method.AutoProgramProfile.ProgramCommandRegex); } catch { }
                var profileVars = shouldBeProgrammed ? method.Method.AutoProgramProfile.VarsToProgram : method.Method.AutoProgramProfile.VarsToSkip;
                if (profileVars != null)
                    foreach (var item in profileVars)
                        method.Parameters[item.Key] = item.Value;


            }

            // Keys take the form $$ID$$; a startup command that expands to exactly such a key runs
            // the matching custom sequence instead of being sent to GDB.
            var customCommandBuilders = new Dictionary<string, ICustomStartupSequenceBuilder>();

            if (method.Extension is IDebugMethodExtension2 extension2)
            {
                var sequences = extension2.StartupSequences;
                if (sequences != null)
                    foreach (var item in sequences)
                        customCommandBuilders["$$" + item.ID + "$$"] = item;
            }

            // Commands are expanded with the system variables and method parameters, after the
            // auto-program entries above have been applied.
            foreach (var cmd in method.Method.GDBStartupCommands.EnsureNotNull())
            {
                var expanded = VariableHelper.ExpandVariables(cmd, startService.SystemDictionary, method.Parameters);
                if (customCommandBuilders.TryGetValue(expanded, out var builder))
                {
                    object result = null;

                    // The reporter gets the builder's two step names; an exception from the
                    // sequence is reported there and leaves result null, so the firmware is not
                    // marked as programmed and the remaining startup commands still run.
                    using (var progress = gdbSession.CreateScopedProgressReporter(builder.Title, new[] { builder.FirstStepName, builder.SecondStepName }))
                    {
                        try
                        {
                            result = InvokeCustomStartupSequence(progress, builder, startService, gdbSession);
                        }
                        catch (Exception ex)
                        {
                            progress.ReportException(ex);
                        }
                    }
                    // Success needs both a command matching the program regex and a sequence that
                    // returned true; InvokeCustomStartupSequence returns null when no sequence was
                    // built.
                    if (progRegex != null && progRegex.IsMatch(expanded) && result is true)
                        startService.OnFirmwareProgrammedSuccessfully();
                }
                else
                {
                    var result = gdbSession.RunGDBCommand(expanded, true);
                    // For plain commands, success means a GDB main status of ^done.
                    if (progRegex != null && progRegex.IsMatch(expanded) && result.MainStatus == "^done")
                        startService.OnFirmwareProgrammedSuccessfully();
                }
            }
        }

        /// <summary>
        /// Builds the sequence from the target path, merged variables and method parameters,
        /// forwarding builder log lines to the reporter, then runs its steps and requests the
        /// optional initial breakpoint. Returns null if no sequence is built and true otherwise; a
        /// failing step throws to the caller.
        /// </summary>
        object InvokeCustomStartupSequence(ILoadProgressReporter reporter, ICustomStartupSequenceBuilder builder, IDebugStartService startService, ISimpleGDBSession gdbSession)
        {
            var sequence = builder.BuildSequence(startService.TargetPath, variables, method.Parameters, (line,err) => { if (line != null) reporter.AppendLogLine(line); });
            if (sequence == null)
                return null;

            // Marks the building stage done before the steps report their own progress.
            reporter.ReportTaskCompletion(true);

            if (sequence.Steps != null)
            {
                var startTime = DateTime.Now;
                // Progress is counted in step weights: with weights 1, 3 and 1 the total is 5, and
                // after the second step the reporter gets 4 of 5.
                var totalProgressWeight = 0;
                var achievedProgress = 0;

                foreach (var step in sequence.Steps)
                    totalProgressWeight += step.ProgressWeight;

                // Each pass reruns every step from the first. A RetryableStepException continues
                // the loop while nAttempts is 0 or 1 and is rethrown on the third pass, so a
                // retryable failure gets three runs in all; any other exception ends the loop at
                // once.
                for (var nAttempts = 0; ; nAttempts++)
                {
                    try
                    {
                        foreach (var step in sequence.Steps)
                        {
                            var result = new SimpleGDBCommandResult();

                            foreach (var cmd in step.Commands)
                            {
                                var expanded = VariableHelper.ExpandVariables(cmd, variables);
                                // Only the result of the step's last command is kept for the
                                // checks below.
                                result = gdbSession.RunGDBCommand(expanded, true);
                            }
                            var failed = false;
                            if (step.ResultCheckExpression != null)
                            {
                                // An expression starting with @ is a regex matched against the
                                // stub output of that last command: the step fails if no line
                                // matches; on the first match, capture group 1 becomes RESULT and
                                // the step fails only if a condition exists and is false for it.
                                if (step.ResultCheckExpression.StartsWith("@"))
                                {
                                    var re = new Regex(step.ResultCheckExpression.Substring(1));
                                    failed = true;
                                    foreach (var line in result.StubOutput)
                                    {
                                        var match = re.Match(line);
                                        if (match.Success)
                                        {
                                            var innerDic = new Dictionary<string, string> { { "RESULT", match.Groups[1].Value } };
                                            failed = step.ResultCheckCondition != null && !step.ResultCheckCondition.IsTrue(innerDic);
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Otherwise GDB evaluates the expression, and its value is
                                    // checked as RESULT only when a condition is given; without
                                    // one the step cannot fail here.
                                    var evaluatedResult = gdbSession.EvaluateExpression(step.ResultCheckExpression);
                                    if (step.ResultCheckCondition != null)
                                    {
                                        var innerDic = new Dictionary<string, string> { { "RESULT", evaluatedResult } };
                                        failed = !step.ResultCheckCondition.IsTrue(innerDic);
                                    }
                                }

                            }
                            // CheckResult adds a ^done requirement on the last command, looked at
                            // only when the earlier check passed.
                            if (step.CheckResult && !failed)
                                failed = result.MainStatus != "^done";

                            if (failed)
                            {
                                var msg = step.ErrorMessage ?? "Custom FLASH programming step failed";
                                // Only steps marked CanRetry lead to another pass; other failures
                                // end the whole sequence immediately.
                                if (step.CanRetry)
                                    throw new RetryableStepException(msg);
                                throw new Exception(msg);
                            }

                            achievedProgress += step.ProgressWeight;
                            reporter.ReportTaskProgress(achievedProgress, totalProgressWeight);
                        }
                    }
                    catch (RetryableStepException)
                    {
                        if (nAttempts < 2)
                            continue;
                        throw;
                    }
                    // Reached only after a pass in which every step succeeded.
                    break;
                }

                reporter.ReportTaskCompletion(true);
                // The time is measured from before the first attempt, so it includes any retries.
                gdbSession.SendInformationalOutput("Loaded image in " + ((int)(DateTime.Now - startTime).TotalMilliseconds) + " ms");
            }

            // Expanded with the merged variables captured when the stub was started, not with the
            // current method parameters.
            if (!string.IsNullOrEmpty(sequence.InitialHardBreakpointExpression))
                gdbSession.RequestInitialBreakpoint(VariableHelper.ExpandVariables(sequence.InitialHardBreakpointExpression, variables));
            return true;
        }

        class RetryableStepException : Exception
        {
            public RetryableStepException(string message) : base(message)
            {
            }
        }

        public ILiveMemoryEvaluator CreateLiveMemoryEvaluator(IDebugStartService startService)
        {
            // Uses the MCU of the service given when the stub was started, not the startService
            // argument; without a live memory engine the result is null.
            return method.LiveMemoryEngine?.CreateLiveMemoryEvaluator(service.MCU, method);
        }

        public bool WaitForToolToStart(ManualResetEvent stubReady)
        {
            return false;
        }

        public string TryGetMeaningfulErrorMessageFromStubOutput()
        {
            return null;
        }

        public void Dispose()
        {
        }
    }
}
