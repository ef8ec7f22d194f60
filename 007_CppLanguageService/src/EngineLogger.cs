/*
 * Sends log entries to CppLanguageEngine.ActiveStatus, which turns each one into a set of lines.
 * When a stream was supplied and lines come back, it writes them to that stream under a lock and
 * ignores any write errors. BeginScope returns a LogScope bound to one component. If the scope has
 * a description, it logs "Entering context" when created and "Exiting context" when disposed, with
 * the elapsed time if tracking was requested. TrackOperation nests inside a scope: it logs a start
 * entry and a completion entry with the duration, and holds a parse tracker from ActiveStatus
 * until it is disposed.
 */
using System;
using System.IO;
using CppLanguageService;

internal class EngineLogger 
{
    /// <summary>
    /// May be null. WriteEntry then still hands the entry to ActiveStatus but writes nothing to a
    /// file.
    /// </summary>
    System.IO.StreamWriter stream;

    static NullScope disabledScope = new NullScope();

    public EngineLogger(StreamWriter stream)
    {
        this.stream = stream;
    }

    /// <summary>
    /// Lifecycle is what scopes emit on enter and exit. TimeTracking is what OperationTracker
    /// emits.
    /// </summary>
    public enum EntryType
    {
        Exception,
        Error,
        Warning,
        Info,
        Lifecycle,
        TimeTracking,
    }

    public enum Component
    {
        Unknown,
        ProjectLifetimeTracker,
        CppFileServiceHook,
        ProjectBackend,
        CppEngine,

        RemotingEngine,
        CodeDatabase,
        CppParser,
        CodeCompletion,
        FileOperations,

        Preprocessor,
        Formatting,
        SmartTags,
        CodeGeneration,
        CodeMap,
        External,
        HeaderDiscovery,
        CodeJumps
    }

    public void WriteEntry(EntryType type, Component component, string message, Exception exception = null, TimeSpan? operationElapced = null)
    {
        // When ActiveStatus is null, coll is null and the entry is dropped entirely.
        var coll = CppLanguageEngine.ActiveStatus?.LogLineFromArbitraryThread(type, component, message, DateTime.Now, operationElapced, exception);
        if (stream != null && coll != null)
        {
            // Locking on the stream keeps all lines of one entry together when several threads log
            // at once.
            lock (stream)
            {
                try
                {
                    foreach (var line in coll)
                    {
                        stream.WriteLine(line.ToString(true, true));
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Same path as WriteEntry, but the caller supplies the timestamp and there is no exception or
    /// elapsed time.
    /// </summary>
    public void WriteEntryAt(EntryType type, Component component, string message, DateTime time)
    {
        var coll = CppLanguageEngine.ActiveStatus?.LogLineFromArbitraryThread(type, component, message, time, null, null);
        if (stream != null && coll != null)
        {
            lock (stream)
            {
                try
                {
                    foreach (var line in coll)
                    {
                        stream.WriteLine(line.ToString(true, true));
                    }
                }
                catch { }
            }
        }
    }

    public ILogScope BeginScope(Component component, string operationDescription = null, bool trackTimeElapsed = false)
    {
        return new LogScope(component, this, operationDescription, trackTimeElapsed);
    }

    /// <summary>
    /// IsDisabled is true for NullScope and false for LogScope.
    /// </summary>
    public interface ILogScope : IDisposable
    {
        bool IsDisabled { get; }

        void LogInfo(string message);
        void LogInfoFormat(string message, params object[] args);
        void LogException(Exception ex, string extraInformation = null);
        void LogWarningFormat(string message, params object[] args);

        IDisposable TrackOperation(string message, params object[] args);
    }

    /// <summary>
    /// Every member does nothing. TrackOperation returns null, which a C# using statement accepts
    /// without calling Dispose.
    /// </summary>
    class NullScope : ILogScope
    {
        public bool IsDisabled => true;
        public void LogInfo(string message) { }
        public void LogInfoFormat(string message, params object[] args) { }
        public void Dispose() { }

        public void LogException(Exception ex, string extraInformation = null) { }

        public void LogWarningFormat(string message, params object[] args) { }

        public IDisposable TrackOperation(string message, params object[] args) { return null; }
    }

    class LogScope : ILogScope
    {
        EngineLogger logger;
        Component Component;
        string message;
        /// <summary>
        /// Keeps its default DateTime.MinValue unless time tracking is enabled. Dispose uses that
        /// value to decide whether to report elapsed time.
        /// </summary>
        DateTime startTime;

        public LogScope(Component component,
            EngineLogger logger,
            string operationDescription = null,
            bool enableTimeTracking = false)
        {
            this.Component = component;
            this.logger = logger;
            this.message = operationDescription;

            if (enableTimeTracking)
            {
                startTime = DateTime.Now;
            }

            // Only described scopes log entry. Dispose applies the same null check, so enter and
            // exit entries come in pairs.
            if (operationDescription != null)
                this.logger.WriteEntry(EntryType.Lifecycle, component, "Entering context: " + operationDescription);
        }

        public bool IsDisabled => false;

        public void LogInfo(string message)
        {
            try
            {
                logger.WriteEntry(EntryType.Info, this.Component, message);
            }
            catch
            {
            }
        }

        public void LogInfoFormat(string message, params object[] args)
        {
            LogEntryArgs(EntryType.Info, message, args);
        }

        /// <summary>
        /// Null arguments are replaced in the args array itself before formatting, so the text
        /// shows "(null)". If the format fails, for example "{2}" with only two arguments, the raw
        /// message is logged with the FormatException and each argument is logged on its own line.
        /// Any other exception is swallowed.
        /// </summary>
        void LogEntryArgs(EntryType type, string message, object[] args, TimeSpan? operationElapsed = null)
        {
            try
            {
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i] == null)
                            args[i] = "(null)";
                    }
                }

                logger.WriteEntry(type, this.Component, string.Format(message, args), null, operationElapsed);
            }
            catch (FormatException ex)
            {
                try
                {
                    logger.WriteEntry(type, this.Component, message, ex, operationElapsed);

                    if (args != null)
                    {
                        foreach (object o in args)
                        {
                            if (o != null)
                                logger.WriteEntry(type, this.Component, "arg: " + o.ToString(), null);
                        }
                    }
                }
                catch
                {
                }
            }
            catch { }
        }

        public void Dispose()
        {
            try
            {
                TimeSpan? elapsed = null;
                // An elapsed time is reported only for scopes created with time tracking.
                if (startTime != DateTime.MinValue)
                {
                    elapsed = DateTime.Now - startTime;
                }

                if (this.message != null)
                    this.logger.WriteEntry(EntryType.Lifecycle, this.Component, "Exiting context: " + this.message, null, elapsed);
            }
            catch
            {
            }
        }

        public void LogException(Exception ex, string extraInformation = null)
        {
            // Cancellations are not logged as exceptions. Unlike the other log methods, this one
            // does not catch errors from WriteEntry.
            if (ex == null || ex is OperationCanceledException)
                return;

            logger.WriteEntry(EntryType.Exception, this.Component, ex.Message + " " + extraInformation, ex);
        }

        public void LogWarningFormat(string message, params object[] args)
        {
            LogEntryArgs(EntryType.Warning, message, args);
        }

        public IDisposable TrackOperation(string message, params object[] args)
        {
            return new OperationTracker(this, message, args);
        }

        /// <summary>
        /// Tied to its parent scope, whose component and formatting it reuses for both the start
        /// and completion entries.
        /// </summary>
        class OperationTracker : IDisposable
        {
            LogScope whole;
            string message;
            object[] args;

            DateTime startTime;
            IDisposable parser;

            public OperationTracker(LogScope whole, string message, params object[] args)
            {
                this.parser = CppLanguageEngine.ActiveStatus?.CreateParseTracker();
                this.whole = whole;
                this.message = message;
                this.args = args;

                this.whole.LogEntryArgs(EntryType.TimeTracking, "Starting operation: " + message, args);

                // The start time is taken after the start entry is written, so the time spent
                // logging is left out of the measured duration.
                startTime = DateTime.Now;
            }

            public void Dispose()
            {
                this.whole.LogEntryArgs(EntryType.TimeTracking, "Operation completed: " + message, args, DateTime.Now - startTime);

                this.parser?.Dispose();
                // Clearing the field means a second Dispose logs completion again but does not
                // dispose the parse tracker twice.
                this.parser = null;
            }
        }
    }
}
