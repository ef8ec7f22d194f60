/*
 * Connects a debug session's trace stream to the real-time watch UI. Raw bytes arrive either
 * through Write on the registered channel or from an extension's custom data source on a worker
 * thread. They are fed into a record parser, and each decoded record is sent by type to tracked
 * function watches, the overflow timeline, the thread resolver, RTOS object providers or
 * calibration events. ParseExpression turns a watch request into a data provider: a thread, an
 * RTOS object or typed variable found through the debugger, or an instrumented function whose
 * profiler flag it switches on. Every access to trackedWatches is locked, because parsing and UI
 * calls share it, and a parse error stops all input until Flush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

    /// <summary>
    /// Real-time watch backend for one debug session. It also receives channel data as the buffer
    /// writer and serves as its own completion provider. The RTOS-specific helpers exist only when
    /// the profiler supports RTOS analysis.
    /// </summary>
    internal class RealTimeWatchBackend: global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.IRealTimeWatchBackend, global::IBufferWriter, VelmeNex.WPF.SmartTextEditors.IBasicCompletionProvider
    {
        /// <summary>
        /// Session whose debugger evaluates expressions and whose configuration supplies the
        /// profiler and the user preferences.
        /// </summary>
        private global::DebugSession session;
        /// <summary>
        /// Incremental decoder for the trace stream. ProcessData appends raw bytes and reads
        /// records until none is returned, and Flush resets it.
        /// </summary>
        private global::Numbers recordParser = new global::Numbers();

        /// <summary>
        /// Timeline that gets one record per overflow record. It is never added to trackedWatches,
        /// so its name, slot and address stay null and zero, and it only serves as
        /// OverflowEventDataSource.
        /// </summary>
        private TrackedWatch overflowEvents = new TrackedWatch(null, 0, 0);

        public global::VisualGDB.Backend.AdvancedAnalysis.IResourceOccupancyDataSource OverflowEventDataSource
        {
            get
            {
                return overflowEvents;
            }
        }

        /// <summary>
        /// Set by the first call to ProcessData and never cleared. It lets RealTimeWatchEnabled
        /// report true for sessions without a profiler once any data has arrived.
        /// </summary>
        private bool dataReceived;
 
        /// <summary>
        /// Preset whose watch list is replaced from the thread resolver each time a thread-name
        /// record arrives. It is null unless the profiler supports RTOS analysis.
        /// </summary>
        private global::VisualGDB.Backend.AdvancedAnalysis.DynamicRealTimeWatchPreset threadsPreset;

        /// <summary>
        /// Tracks RTOS threads named in the stream. It is null without RTOS support, which is why
        /// each use checks for null.
        /// </summary>
        private global::ThreadNameResolver threadResolver;

        /// <summary>
        /// Creates RTOS object providers and sends flagged records to them. It is created together
        /// with threadResolver.
        /// </summary>
        private global::RealtimeDataProviderRegistry providerRegistry;

       /// <summary>
       /// Handles variables whose type name it recognizes, with or without a profiler. It is
       /// created unconditionally at the end of the constructor.
       /// </summary>
       private global::RealtimeWatchRegistry watchRegistry;

        /// <summary>
        /// Data source supplied by the embedded debug extension, if any. While it is set, Write
        /// drops channel data, so this source is the only input.
        /// </summary>
        global::VisualGDBExtensibility.ICustomRealTimeWatchDataSource customDataSource;
        /// <summary>
        /// Worker thread that runs RunCustomReader for the custom data source.
        /// </summary>
        global::System.Threading.Thread readerThread;
        /// <summary>
        /// Time units for raw tick values. It defaults to the full and short tick units and can be
        /// replaced through RawTimeUnits.
        /// </summary>
        private global::VisualGDB.Backend.AdvancedAnalysis.IRealTimeTimeUnit[] rawTimeUnits = new global::VisualGDB.Backend.AdvancedAnalysis.IRealTimeTimeUnit[] { global::TickTimeUnit.FullTicks, global::TickTimeUnit.ShortTicks };

        /// <summary>
        /// Set on the first exception while parsing. ProcessData then drops all further data until
        /// Flush clears it.
        /// </summary>
        private bool parseFailed;
        /// <summary>
        /// Most recent overhead record. OverheadReport turns its X, Y and Z into overhead figures,
        /// and it stays null until one arrives.
        /// </summary>
        private global::Numbers.ReportRecord.PositionRecord lastOverheadRecord;
        /// <summary>
        /// Counts clock-sync records whose Sequence is zero, used with nonZeroTimeCount to detect a
        /// target that reports only zero durations.
        /// </summary>
        private int zeroTimeCount;
        private int nonZeroTimeCount;
        /// <summary>
        /// Keeps the zero-time warning to at most one per backend instance.
        /// </summary>
        private bool zeroTimeWarningShown;

        /// <summary>
        /// Wires the backend into the session. The null check on settings throws before any channel
        /// registration or event subscription, so a failed construction leaves nothing hooked to
        /// the session.
        /// </summary>
        public RealTimeWatchBackend(global::DebugSession debugSession, global::EspIdfDebugSettings settings)
        {
            session = debugSession;

            if (settings == null)
            {
                // Without these settings there is no channel to register or profiler to query.
                throw new global::System.Exception("Real-time watch can only be used with embedded projects");
            }

            // Routes channel 68 data to Write, which checks for the same number, so both must
            // change together.
            settings.RegisterChannel(68, this);
            // The cast yields null when the extension is missing or isn't an embedded debug
            // extension, and then no custom reader is started.
            customDataSource = (debugSession.Configuration.Extension as global::VisualGDBExtensibility.IVisualGDBEmbeddedDebugExtension)?.RealTimeWatchDataSource;

            if (customDataSource != null)
            {
                // RunCustomReader gets a dedicated thread, so RunFromWorkerThread runs off the
                // constructor's thread and ProcessData may run concurrently with UI calls.
                readerThread = new global::System.Threading.Thread(RunCustomReader);
                readerThread.Start();
            }

            // Debugger events are forwarded as this backend's events: stop reports raise
            // SessionStopped, a pause raises SessionEnded, and an intercepted command flushes
            // function flags and raises SessionResumed.
            debugSession.Debugger.StopReported += new global::PipeDataHandler(OnStopReported);
            debugSession.Debugger.TargetPaused += new global::ProjectLoadedHandler(OnTargetPaused);
            ((global::GdbSession)debugSession.Debugger).CommandIntercepted += new global::CommandInterceptHandler(OnCommandIntercepted);
            debugSession.Debugger.AfterStop += new global::GdbStopHandler(OnAfterStop);
            // Session save requests are passed on as ReadyToSavePreferences.
            debugSession.ReadyToSave += new global::System.EventHandler(OnReadyToSave);
            // Profiler is read from the session's debug settings. When those settings carry no
            // profiler, no clock or start events are hooked and the RTOS helpers stay null.
            if (this.Profiler != null)
            {
                Profiler.ClockFrequencyChanged += new global::ValueCallback<long>(OnClockFrequencyChanged);
                Profiler.Started += new global::System.EventHandler(OnProfilerStarted);
                if (Profiler.SupportsRTOSAnalysis)
                {
                    // Only RTOS-capable profilers get the thread preset, resolver and provider
                    // registry. The preset starts with no watches until thread-name records fill
                    // it.
                    DynamicPresets = new global::VisualGDB.Backend.AdvancedAnalysis.DynamicRealTimeWatchPreset[] {
                        threadsPreset = new global::VisualGDB.Backend.AdvancedAnalysis.DynamicRealTimeWatchPreset() {
                            Name = "Show RTOS threads",
                            UniqueID = "com.dravidor.rtos.threads",
                        }
                    };
                    threadResolver = new global::ThreadNameResolver(Profiler);
                    providerRegistry = new global::RealtimeDataProviderRegistry(Profiler, threadResolver);
                }
            }
            watchRegistry = new global::RealtimeWatchRegistry();
        }


        /// <summary>
        /// Runs on readerThread. It subscribes ProcessData and Flush to the custom source, then
        /// hands control to it. Any exception is logged and ends the thread, and it isn't reported
        /// through CriticalErrorDetected.
        /// </summary>
        public void RunCustomReader()
        {
            try
            {
                customDataSource.DataReceived += ProcessData;
                // A reset on the custom source clears parser state and collected data through
                // Flush, just as a manual flush does.
                customDataSource.ResetDetected += Flush;
                customDataSource.RunFromWorkerThread();
            }
            catch (global::System.Exception ex)
            {
                global::Logger.Log3.LogException(ex, "custom real-time watch read failed");
            }
        }

        /// <summary>
        /// Reacts only to a signal stop whose reported frame function is the scheduler-starting
        /// hook named below. On the event thread it begins a token on the stop's frame, then on a
        /// new thread raises ReparseFailedWatches and resumes with ResumeStep. Both calls happen
        /// inside the using block, so the token is disposed after resuming.
        /// </summary>
        private void OnAfterStop(global::GdbSession gdb, global::StopEvent stop)
        {
            // The null-conditional access on Origin and Results means stops without that result
            // data never match.
            if(stop.StopReason == global::GDBController.KnownStopReason.SignalReceived && stop.Origin?.Results?.GetValue("frame.func") == "DravidorRTOSHooks_FreeRTOS_SchedulerStarting")
            {
                // Begin runs before the worker thread starts. The worker takes over the returned
                // token and disposes it.
                var tt = stop.Frame.Begin(true);
                new global::System.Threading.Thread(() => {
                    try
                    {
                        using (tt)
                        {
                            // Subscribers get a chance to retry watches that failed to resolve
                            // before the target continues.
                            reparseFailedWatches?.Invoke(this);
                            ((global::DebuggerSession)(object)gdb).ResumeStep(global::MiSession.RegisterLayout.Arm);
                        }
                    }
                    catch
                    {
                    }
                }).Start();
            }
        }
        public global::VisualGDB.Backend.AdvancedAnalysis.IRealTimeTimeUnit[] RawTimeUnits
        {
            get { return this.rawTimeUnits; }
            set { this.rawTimeUnits = value; }
        }

        /// <summary>
        /// Backing delegates for the public events. Each is changed only through the
        /// compare-and-swap accessors below and is read once, with a null check, when raised.
        /// </summary>
        global::System.EventHandler sessionEnded;
        global::System.EventHandler sessionResumed;
        global::System.EventHandler sessionStopped;
        global::System.EventHandler readyToSavePreferences;
        global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler ticksCalibrated;
        global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler criticalErrorDetected;
        global::System.EventHandler initCompleted;
        global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler reparseFailedWatches;

        /// <summary>
        /// A target pause is treated as the end of the session: subscribers get SessionEnded, and
        /// the custom source, if any, is stopped.
        /// </summary>
        private void OnTargetPaused(global::GdbSession gdb)
        {
            sessionEnded?.Invoke(this, global::System.EventArgs.Empty);
            customDataSource?.Stop();
        }

        private void OnCommandIntercepted(global::GdbSession gdb, bool intercepted)
        {
            // Pending function flag changes are sent to the target before subscribers learn that
            // the session resumed.
            Profiler?.FlushFunctionFlags((global::DebuggerSession)(object)gdb);
            sessionResumed?.Invoke(this, global::System.EventArgs.Empty);
        }

        private void OnStopReported(global::GdbSession gdb, global::StopRecord record)
        {
            // Every stop report is forwarded, whatever its contents.
            sessionStopped?.Invoke(this, global::System.EventArgs.Empty);
        }

        /// <summary>
        /// True when a profiler is present, or once any data has been processed without one.
        /// </summary>
        public bool RealTimeWatchEnabled
        {
            get { return Profiler != null || dataReceived; }
        }

        public string TimeUnitName
        {
            get { return "ticks"; }
        }
        /// <summary>
        /// Subscribes without a lock. It takes a snapshot, builds the combined delegate, and stores
        /// it with CompareExchange only if the field still holds the snapshot. If another thread
        /// changed the field in between, CompareExchange returns the newer value and the loop
        /// retries with it, so no concurrent subscription is lost. Every accessor below repeats
        /// this for its own field.
        /// </summary>
        public event global::System.EventHandler SessionEnded
        {
            add
            {
                // This local is only the snapshot and shadows the field of the same name.
                global::System.EventHandler sessionEnded;
                global::System.EventHandler a = this.sessionEnded;
                do
                {
                    sessionEnded = a;
                    global::System.EventHandler equals = (global::System.EventHandler)global::System.Delegate.Combine(sessionEnded, value);
                    // CompareExchange returns the field's previous value, and equality with the
                    // snapshot means the store took place.
                    a = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler>(ref this.sessionEnded, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
            remove
            {
                global::System.EventHandler sessionEnded;
                global::System.EventHandler a = this.sessionEnded;
                do
                {
                    sessionEnded = a;
                    // Removing a handler that isn't subscribed leaves the delegate unchanged, and
                    // the swap still succeeds.
                    global::System.EventHandler equals = (global::System.EventHandler)global::System.Delegate.Remove(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler>(ref this.sessionEnded, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
        }
        /// <summary>
        /// Same compare-and-swap pattern on sessionResumed. The local still named sessionEnded is
        /// the snapshot of this event's field.
        /// </summary>
        public event global::System.EventHandler SessionResumed
        {
            add
            {
                global::System.EventHandler sessionEnded;
                global::System.EventHandler a = this.sessionResumed;
                do
                {
                    sessionEnded = a;
                    global::System.EventHandler equals = (global::System.EventHandler)global::System.Delegate.Combine(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler>(ref this.sessionResumed, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
            remove
            {
                global::System.EventHandler sessionEnded;
                global::System.EventHandler a = this.sessionResumed;
                do
                {
                    sessionEnded = a;
                    global::System.EventHandler equals = (global::System.EventHandler)global::System.Delegate.Remove(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler>(ref this.sessionResumed, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
        }
        /// <summary>
        /// Same pattern on sessionStopped.
        /// </summary>
        public event global::System.EventHandler SessionStopped
        {
            add
            {
                global::System.EventHandler sessionEnded;
                global::System.EventHandler a = this.sessionStopped;
                do
                {
                    sessionEnded = a;
                    global::System.EventHandler equals = (global::System.EventHandler)global::System.Delegate.Combine(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler>(ref this.sessionStopped, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
            remove
            {
                global::System.EventHandler sessionEnded;
                global::System.EventHandler a = this.sessionStopped;
                do
                {
                    sessionEnded = a;
                    global::System.EventHandler equals = (global::System.EventHandler)global::System.Delegate.Remove(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler>(ref this.sessionStopped, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
        }
        /// <summary>
        /// Same pattern on readyToSavePreferences.
        /// </summary>
        public event global::System.EventHandler ReadyToSavePreferences
        {
            add
            {
                global::System.EventHandler sessionEnded;
                global::System.EventHandler a = this.readyToSavePreferences;
                do
                {
                    sessionEnded = a;
                    global::System.EventHandler equals = (global::System.EventHandler)global::System.Delegate.Combine(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler>(ref this.readyToSavePreferences, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
            remove
            {
                global::System.EventHandler sessionEnded;
                global::System.EventHandler a = this.readyToSavePreferences;
                do
                {
                    sessionEnded = a;
                    global::System.EventHandler equals = (global::System.EventHandler)global::System.Delegate.Remove(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler>(ref this.readyToSavePreferences, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
        }
        /// <summary>
        /// Same pattern on ticksCalibrated. Both profiler clock changes and integer records from
        /// the stream raise this event.
        /// </summary>
        public event global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler TicksCalibrated
        {
            add
            {
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler sessionEnded;
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler a = this.ticksCalibrated;
                do
                {
                    sessionEnded = a;
                    global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler equals = (global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler)global::System.Delegate.Combine(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler>(ref this.ticksCalibrated, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
            remove
            {
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler sessionEnded;
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler a = this.ticksCalibrated;
                do
                {
                    sessionEnded = a;
                    global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler equals = (global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler)global::System.Delegate.Remove(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.TicksCalibratedHandler>(ref this.ticksCalibrated, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
        }
        /// <summary>
        /// Same pattern on criticalErrorDetected. This event carries parse errors, the zero-time
        /// warning and Flush's null message.
        /// </summary>
        public event global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler CriticalErrorDetected
        {
            add
            {
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler sessionEnded;
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler a = this.criticalErrorDetected;
                do
                {
                    sessionEnded = a;
                    global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler equals = (global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler)global::System.Delegate.Combine(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler>(ref this.criticalErrorDetected, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
            remove
            {
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler sessionEnded;
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler a = this.criticalErrorDetected;
                do
                {
                    sessionEnded = a;
                    global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler equals = (global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler)global::System.Delegate.Remove(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.CriticalErrorHandler>(ref this.criticalErrorDetected, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
        }
        /// <summary>
        /// Same pattern on initCompleted.
        /// </summary>
        public event global::System.EventHandler InitCompleted
        {
            add
            {
                global::System.EventHandler sessionEnded;
                global::System.EventHandler a = this.initCompleted;
                do
                {
                    sessionEnded = a;
                    global::System.EventHandler equals = (global::System.EventHandler)global::System.Delegate.Combine(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler>(ref this.initCompleted, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
            remove
            {
                global::System.EventHandler sessionEnded;
                global::System.EventHandler a = this.initCompleted;
                do
                {
                    sessionEnded = a;
                    global::System.EventHandler equals = (global::System.EventHandler)global::System.Delegate.Remove(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler>(ref this.initCompleted, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
        }

        /// <summary>
        /// Forwards the profiler start as InitCompleted. Without a profiler, ProcessData raises
        /// InitCompleted on the first data instead.
        /// </summary>
        private void OnProfilerStarted(object sender, global::System.EventArgs e)
        {
            initCompleted?.Invoke(this, e);
        }
        /// <summary>
        /// Same pattern on reparseFailedWatches. Thread-name records and the scheduler-start stop
        /// raise this event.
        /// </summary>
        public event global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler ReparseFailedWatches
        {
            add
            {
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler sessionEnded;
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler a = this.reparseFailedWatches;
                do
                {
                    sessionEnded = a;
                    global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler equals = (global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler)global::System.Delegate.Combine(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler>(ref this.reparseFailedWatches, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
            remove
            {
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler sessionEnded;
                global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler a = this.reparseFailedWatches;
                do
                {
                    sessionEnded = a;
                    global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler equals = (global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler)global::System.Delegate.Remove(sessionEnded, value);
                    a = global::System.Threading.Interlocked.CompareExchange<global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.ReparseFailedWatchesHandler>(ref this.reparseFailedWatches, equals, sessionEnded);
                }
                while ((object)a != (object)sessionEnded);
            }
        }

        /// <summary>
        /// Looked up on each access rather than cached. It is null if the session, configuration or
        /// settings are missing, or the settings are not EspIdfDebugSettings.
        /// </summary>
        private global::ProfilerSession Profiler
        {
            get
            {
                return (session?.Configuration?.DebugSettings as global::EspIdfDebugSettings)?.Profiler;
            }
        }
        /// <summary>
        /// The getter passes false and the setter passes true to GetDebugPreferences.
        /// </summary>
        public global::VisualGDB.Backend.AdvancedAnalysis.RealTimeWatchPreferences Preferences
        {
            get
            {
                return (session?.Configuration?.UserPreferences?.GetDebugPreferences(false) as global::VisualGDB.VisualGDBUserPreferences.DebugPreferencesBase)?.RealTimeWatchPreferences;
            }
            set
            {
                var prefs = session?.Configuration?.UserPreferences?.GetDebugPreferences(true) as global::VisualGDB.VisualGDBUserPreferences.DebugPreferencesBase;
                // Without a DebugPreferencesBase the new value is dropped silently.
                if (prefs == null)
                {
                    return;
                }
                prefs.RealTimeWatchPreferences = value;
                // Each assignment is saved to disk immediately.
                session.Configuration.UserPreferences.Save();
            }
        }
        /// <summary>
        /// Builds a report from the last overhead record and the profiler's totals. Check overhead
        /// is Y minus X and reporting overhead is Z minus X; for example, X=100, Y=130 and Z=170
        /// give 30 and 70. Both are null before any overhead record arrives.
        /// </summary>
        public global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RawOverheadReport OverheadReport
        {
            get
            {
                // Stays at the default zero counters when there is no profiler or GetTimeCounters
                // throws, so a report is still returned.
                global::ProfilerSession.TimeCounters totalUsage = default(global::ProfilerSession.TimeCounters);
                try
                {
                    if (Profiler != null)
                        totalUsage = Profiler.GetTimeCounters();
                }
                catch
                {
                }
                return new global::VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RawOverheadReport { CheckOverhead = lastOverheadRecord?.Y - lastOverheadRecord?.X, ReportingOverhead = lastOverheadRecord?.Z - lastOverheadRecord?.X, TotalAppTime = totalUsage.ApplicationClock, TotalOverhead = totalUsage.ProfilerOverhead };
            }
        }

        private global::System.Collections.Generic.IEnumerable<global::VisualGDB.Backend.AdvancedAnalysis.DynamicRealTimeWatchPreset> dynamicPresets;

        /// <summary>
        /// Function watches keyed by the instrumented function's address, the same value that
        /// clock-sync records carry in Value. Every access locks the dictionary, because
        /// ProcessData may run on the custom reader thread while UI calls add or remove watches.
        /// </summary>
        private global::System.Collections.Generic.Dictionary<ulong, TrackedWatch> trackedWatches = new global::System.Collections.Generic.Dictionary<ulong, TrackedWatch>();

        public global::System.Collections.Generic.IEnumerable<global::VisualGDB.Backend.AdvancedAnalysis.DynamicRealTimeWatchPreset> DynamicPresets
        {
            get
            {
                return dynamicPresets;
            }
            set
            {
                dynamicPresets = value;
            }
        }

        /// <summary>
        /// Write-only. It is ignored when there is no thread resolver.
        /// </summary>
        public ulong UtilizationMeasuringPeriod {
            set
            {
                if (threadResolver != null)
                {
                    threadResolver.MeasuringPeriod = value;
                }
            }
        }

        /// <summary>
        /// The backend is its own completion provider.
        /// </summary>
        global::VelmeNex.WPF.SmartTextEditors.IBasicCompletionProvider VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.IRealTimeWatchBackend.CompletionProvider { get { return this; } }

        /// <summary>
        /// Reads false and ignores writes when there is no profiler.
        /// </summary>
        public bool StopOnOverflow
        {
            get
            {
                return Profiler?.StopOnOverflow ?? false;
            }
            set
            {
                var gg = Profiler;
                if (gg != null)
                    gg.StopOnOverflow = value;
            }
        }
        /// <summary>
        /// Resolves a watch request to a data provider by request type. Thread names go to the
        /// thread resolver, and raw symbols and Clang IDs go straight to symbol registration. Other
        /// requests try a thread first and fall back to a symbol. When b is true, a failed thread
        /// lookup returns null instead of throwing or falling back.
        /// </summary>
        public global::VisualGDB.Backend.AdvancedAnalysis.IRealtimeDataProvider ParseExpression(global::VisualGDB.Backend.AdvancedAnalysis.AdvancedWatchRequest a, bool b)
        {
            if (a is global::VisualGDB.Backend.AdvancedAnalysis.RealtimeWatchRequest.ByThreadName byThread)
            {
                var result = threadResolver?.FindThreadProvider(byThread.Name);
                // With b true a null result is returned as is. Otherwise a missing thread is an
                // error, with a separate message for $CPU.
                if (result != null || b)
                    return result;
                if (a.Text == "$CPU")
                    throw new global::System.Exception("Idle thread not created yet. Cannot measure CPU utilization.");
                throw new global::System.Exception("Unknown RTOS thread: " + a.Text);
            }

            if (a is global::VisualGDB.Backend.AdvancedAnalysis.RealtimeWatchRequest.ByRawSymbolName raw)
                return RegisterFunctionOrEncoder(raw.RawSymbolName, a);

            if (a is global::VisualGDB.Backend.AdvancedAnalysis.RealtimeWatchRequest.ByClangID clang)
            {
                var rawSymbol = clang.ClangGlobalID;
                // An ID starting with "@Z" has its first character replaced; for example,
                // "@Z3foov" becomes "_Z3foov".
                if (rawSymbol.StartsWith("@Z"))
                    rawSymbol = "_" + rawSymbol.Substring(1);
                return RegisterFunctionOrEncoder(rawSymbol, a);
            }

            // A thread name takes priority over a symbol with the same text.
            global::VisualGDB.Backend.AdvancedAnalysis.IRealtimeDataProvider result2 = threadResolver?.FindThreadProvider(a.Text);
            if (result2 != null || b)
                return result2;
            
            return RegisterFunctionOrEncoder(a.Text, a);
        }

        /// <summary>
        /// Chooses between two paths. A symbol the profiler doesn't know, or one whose kind is
        /// neither Function nor None, is resolved through the debugger as a variable. Otherwise it
        /// must be an instrumented function. Without a profiler, info is the default with a null
        /// Name, so the function path, which uses Profiler directly, is reached only when a
        /// profiler exists.
        /// </summary>
        private global::VisualGDB.Backend.AdvancedAnalysis.IRealtimeDataProvider RegisterFunctionOrEncoder(string name, global::VisualGDB.Backend.AdvancedAnalysis.AdvancedWatchRequest request)
        {
            var info = Profiler?.FindSymbol(name) ?? default(global::SymbolEntry);
            if ((info.Name == null || (info.Kind != global::HttpStatusCode.Function && info.Kind != global::HttpStatusCode.None)))
            {
                // Expressions are evaluated in the thread and frame currently selected in the
                // project registry.
                global::FrameAndThread scope = global::HostHelpers.AppServices.ProjectRegistry.CurrentFrameAndThread;
                var symbol = session.Debugger.RunCommandWithCode(name, scope.Thread, scope.Frame, out _, null);
                if (symbol != null)
                {
                    // A symbol without a type, like an unresolved one, falls through to the error
                    // messages below.
                    var typeName = session.Debugger.GetVariableType(symbol);
                    if (typeName != null)
                    {
                        // found stays default when the type isn't a known RTOS object.
                        global::LanlaLix.Logic.RTOSObject found = default;
                        global::RealtimeWatchRegistry.WatchType mode = global::RealtimeWatchRegistry.WatchType.Unknown;
                        // The profiler's RTOS object types come first. The registry parses the
                        // type name only when there is no profiler or no match.
                        if (Profiler == null || !Profiler.rtosObjects.TryGetValue(typeName, out found))
                            mode = watchRegistry.ParseWatchType(typeName);
                        // Neither the profiler nor the registry recognized the type, so there is
                        // nothing to build a provider from.
                        if (found.PresentationForms == null && mode == global::RealtimeWatchRegistry.WatchType.Unknown)
                            throw new global::System.Exception("Don't know how to trace " + name + " of type '" + typeName + "'. Please ensure that you have all tracing options enabled on the Dynamic Analysis page of project properties");

                        ulong address;
                        // The address comes from the debugger's variable address or, failing that,
                        // from evaluating &(name). It is an error only when neither parses.
                        if (!global::GDBController.GDBWorkaroundDatabase.ParseAddr(session.Debugger.GetVariableAddress(symbol), out address) &&
                            !global::GDBController.GDBWorkaroundDatabase.ParseAddr(session.Debugger.EvaluateExpression("&(" + name + ")", scope.Thread, scope.Frame, true), out address))
                            throw new global::System.Exception("Failed to determine the address of " + name);

                        // Each transformation of the matched RTOS object adjusts the address in
                        // turn, before either kind of provider is created.
                        foreach (var t in found.Transformations.EnsureNotNull())
                            t.Apply(ref address);

                        // Registry-handled types return here, before the NULL check, with the
                        // address cast to uint.
                        if (mode != global::RealtimeWatchRegistry.WatchType.Unknown)
                        {
                            return watchRegistry.CreateProvider(session.Debugger, name, (uint)address, mode);
                        }
                        // A zero address is rejected only for RTOS objects, which are read through
                        // their presentation forms.
                        if (address == 0)
                            throw new global::System.Exception(name + " is NULL");

                        // Picks the first presentation form that applies. A form with no
                        // Expression always matches. Otherwise its expression, formatted with the
                        // address as argument 0, is evaluated and must equal Value or appear in
                        // OtherValues. For example, two forms testing the same expression with
                        // Values "1" and "2" cause one evaluation, and a result of "2" selects the
                        // second.
                        global::LanlaLix.Logic.RTOSObjectPresentation actualPresentation = null;
                        Dictionary<string, string> cachedValues = new Dictionary<string, string>();
                        foreach (global::LanlaLix.Logic.RTOSObjectPresentation pp in found.PresentationForms)
                        {
                            if (pp.Expression != null)
                            {
                                // Results are cached by expression text, so forms that share an
                                // expression evaluate it only once.
                                if (!cachedValues.TryGetValue(pp.Expression, out var val))
                                    cachedValues[pp.Expression] = val = session.Debugger.EvaluateExpression(string.Format(pp.Expression, address), scope.Thread, scope.Frame, true);
                                if (val != pp.Value)
                                {
                                    // A mismatch skips this form unless the value is listed among
                                    // its alternatives.
                                    if (pp.OtherValues == null || !pp.OtherValues.Contains(val))
                                        continue;
                                }
                            }
                            actualPresentation = pp;
                            break;
                        }

                        if (actualPresentation == null)
                            throw new global::System.Exception("Could not detect the presentation form for the RTOS object");

                        // The chosen presentation form decides how the object's data is read.
                        return providerRegistry.CreateDataProvider(session.Debugger, name, (uint)address, found, actualPresentation);
                    }
                }
                // ByName requests get a hint about other ways to add the watch. Every other
                // request is reported as not a global symbol.
                if (request is global::VisualGDB.Backend.AdvancedAnalysis.RealtimeWatchRequest.ByName)
                    throw new global::System.Exception("Could not resolve " + name + ". Please try adding it via context menu in code, via Code Map, or Embedded Memory Explorer");
                throw new global::System.Exception(name + " is not a global symbol and cannot be analyzed with real-time watch.");
            }

            // Function path: the symbol must be in the profiler's instrumented function list,
            // whose entry supplies both the flag slot and the address key.
            if ((info.Kind == global::HttpStatusCode.Function || info.Kind == global::HttpStatusCode.None))
            {
                var i = Profiler.FindFunction(name);
                if (i == null)
                {
                    // The message depends on whether the profiler has any function symbols at all.
                    if (!Profiler.HasSymbols)
                        throw new global::System.Exception("Real-time analysis for functions is not enabled. Please enable it on the Dynamic Analysis page of VisualKernel Project Properties.");

                    throw new global::System.Exception("Could not find " + name + " in the instrumented function list. Please ensure it is selected for instrumentation on the Dynamic Analysis page of VisualKernel Project Properties.");
                }

                // Each function can be tracked only once, so a second request for the same address
                // throws.
                lock (trackedWatches)
                {
                    if (trackedWatches.ContainsKey(i.Symbol.Address))
                        throw new global::System.Exception("'" + name + "' is already being tracked");
                }

                var point = new TrackedWatch(request.Text, i.Index, i.Symbol.Address);
                // Turns on reporting for this function on the target. The PausedChanged and
                // Disposed handlers keep the flag and the dictionary in step with the watch from
                // then on.
                Profiler.SetFunctionFlag(i.Index, true);
                point.PausedChanged += CollectionPointVisibilityChanged;
                point.Disposed += PointRemoved;
                lock (trackedWatches)
                    trackedWatches[i.Symbol.Address] = point;
                return point;
            }
            throw new global::System.Exception("Real-time watch only supports tracking function calls.");
        }

        /// <summary>
        /// Buffer writer entry point. It accepts only channel 68, the channel registered in the
        /// constructor, and drops channel data when a custom source supplies the stream.
        /// </summary>
        public void Write(int channel, byte[] data, int offset, int length)
        {
            if (channel != 68)
                return;
            if (customDataSource != null)
                return;
            ProcessData(data, offset, length);
        }

        /// <summary>
        /// Called from Write or from the custom source's thread. It appends the bytes to the parser
        /// and handles each record it yields until ReadRecord returns null, dispatching by type,
        /// and skips record types not listed. The first exception sets parseFailed and reports its
        /// message, and input is then ignored until Flush.
        /// </summary>
        private void ProcessData(byte[] data, int offset, int length)
        {
            if (parseFailed)
                return;

            // The first data marks real-time watch as enabled. Without a profiler, this is also
            // where InitCompleted is raised, since there is no profiler start to raise it.
            if (!dataReceived)
            {
                dataReceived = true;
                if (this.Profiler == null)
                    initCompleted?.Invoke(this, global::System.EventArgs.Empty); //For backends with real-time watch support other than DAS.
            }

            try
            {
                recordParser.AppendData(data, offset, length);
                for (; ; )
                {
                    var info = recordParser.ReadRecord();
                    if (info == null)
                        break;
                    // Timestamped records go to the watch registry without a continue, so the same
                    // record is still tested against the types below.
                    if (info is global::Numbers.ReportRecord.TimestampedRecord calib)
                        watchRegistry?.RouteRecord(calib);

                    // A clock-sync record carries one function timing: Value is the function
                    // address used as the dictionary key, Timestamp is the start, and Sequence is
                    // the length.
                    if (info is global::Numbers.ReportRecord.ClockSyncRecord timing)
                    {
                        if (timing.Sequence == 0)
                            zeroTimeCount++;
                        else
                            nonZeroTimeCount++;
                        // Warns once when more than ten zero-length timings have arrived and no
                        // non-zero one has. The eleventh zero triggers it, and a single earlier
                        // non-zero record prevents it, since the counters are never reset.
                        if (zeroTimeCount > 10 && nonZeroTimeCount == 0 && !zeroTimeWarningShown)
                        {
                            zeroTimeWarningShown = true;
                            this.ReportCriticalError("All times reported by the target are zero. Make sure the target supports instruction counter, or provide a custom performance counter function.");
                        }

                        lock (trackedWatches)
                        {
                            // Timings for addresses that are no longer tracked are dropped.
                            if (trackedWatches.TryGetValue(timing.Value, out var watch))
                                watch.AddRecord(new global::VisualGDB.Backend.AdvancedAnalysis.ResourceOccupancyRecord { Start = timing.Timestamp, Length = timing.Sequence });
                        }
                        continue;
                    }

                    if (info is global::Numbers.ReportRecord.CounterRecord ovf)
                    {
                        // Each overflow becomes a one-unit record placed at the record's count.
                        overflowEvents.AddRecord(new global::VisualGDB.Backend.AdvancedAnalysis.ResourceOccupancyRecord { Start = ovf.Count, Length = 1 });
                        continue;
                    }

                    if (info is global::Numbers.ReportRecord.PositionRecord overhead)
                    {
                        // Only the latest record is kept, for OverheadReport.
                        lastOverheadRecord = overhead;
                        continue;
                    }
                    if (info is global::Numbers.ReportRecord.TextRecord space)
                    {
                        // A thread name registers a thread, refreshes the RTOS preset with the new
                        // watch list, and asks subscribers to retry failed watches, since
                        // ParseExpression may now find the thread.
                        threadResolver?.AddThread(space.Code, space.Text);
                        if (threadsPreset != null)
                            threadsPreset.Watches = threadResolver?.GetWatches(true);
                        reparseFailedWatches?.Invoke(this);
                        continue;
                    }

                    if (info is global::Numbers.ReportRecord.TimedEventRecord un)
                    {
                        // Thread events are passed to the resolver as sequence and value. Without
                        // RTOS support they are dropped.
                        threadResolver?.RecordEvent(un.Sequence, un.Value);
                        continue;
                    }

                    if (info is global::Numbers.ReportRecord.FlaggedRecord record)
                    {
                        // Flagged records go to the RTOS object providers and are ignored without
                        // RTOS support.
                        providerRegistry?.DispatchRecord(record);
                        continue;
                    }

                    if (info is global::Numbers.ReportRecord.IntegerRecord cp)
                    {
                        // The number in an integer record becomes the tick calibration, the same
                        // event a profiler clock frequency change raises.
                        ticksCalibrated?.Invoke(this, cp.Number);
                        continue;
                    }
                }
            }
            catch (global::System.Exception ex)
            {
                // Set before reporting, so records that arrive while subscribers handle the error
                // are already dropped.
                parseFailed = true;
                ReportCriticalError(ex.Message);
            }
        }

        /// <summary>
        /// Restarts parsing from a clean state. Called directly, and also when the custom source
        /// detects a reset.
        /// </summary>
        public void Flush()
        {
            recordParser.Reset();
            // Clearing the flag lets ProcessData accept input again after an earlier parse error.
            this.parseFailed = false;
            // Raises CriticalErrorDetected with a null message after the flag is cleared.
            ReportCriticalError(null);
            Profiler?.MarkFlagsDirty();

            lock (trackedWatches)
            {
                // Every tracked watch drops its collected data, under the same lock that parsing
                // uses.
                foreach (var pair in trackedWatches)
                    pair.Value.DiscardCollectedData();
            }
        }

        private void ReportCriticalError(string message)
        {
            criticalErrorDetected?.Invoke(this, message);
        }

        /// <summary>
        /// Builds completion entries, or null without a profiler. If the resolver returns watches,
        /// a $CPU entry comes first, followed by one entry per thread. Then come all function
        /// names, sorted with the default string ordering.
        /// </summary>
        private global::System.Collections.Generic.List<global::VelmeNex.WPF.SmartTextEditors.BasicCompletionSuggestion> BuildCompletionList()
        {
            if (Profiler == null)
                return null;

            List<global::VelmeNex.WPF.SmartTextEditors.BasicCompletionSuggestion> dd = new List<global::VelmeNex.WPF.SmartTextEditors.BasicCompletionSuggestion>();
            var p = threadResolver?.GetWatches(false);
            if (p != null)
            {
                // $CPU is offered only alongside thread watches, matching ParseExpression, which
                // resolves it through the thread resolver.
                dd.Add(new global::VelmeNex.WPF.SmartTextEditors.BasicCompletionSuggestion { Icon = global::VisualGDB.GUI.AdvancedAnalysis.RealTimeWatch.Backend.CompletionPopupItemType.CPU, DisplayText = "$CPU", RawValue = "$CPU" });
                dd.AddRange(p.Select(r => new global::VelmeNex.WPF.SmartTextEditors.BasicCompletionSuggestion { Icon = global::VisualGDB.GUI.AdvancedAnalysis.RealTimeWatch.Backend.CompletionPopupItemType.Thread, DisplayText = r.Request.Text, RawValue = r.Request.Text }));
            }

            var NS = global::NameDemangler.Create();
            var q = Profiler.GetFunctionNames();
            // Functions are displayed demangled when a demangler exists and returns a name, but
            // the raw symbol is what gets inserted.
            if (q != null)
                dd.AddRange(q.OrderBy(a => a).Select(a => new global::VelmeNex.WPF.SmartTextEditors.BasicCompletionSuggestion { DisplayText = NS?.Demangle(a) ?? a, RawValue = a, Icon = global::VisualGDB.GUI.AdvancedAnalysis.RealTimeWatch.Backend.CompletionPopupItemType.Function }));
            return dd;
        }

        public global::VelmeNex.WPF.SmartTextEditors.IBasicCompletionSession TryStartCompletionSession(global::VelmeNex.WPF.SmartTextEditors.ICompletionProviderContext context, string text, ref int position, char typedChar)
        {
            // Starts a session on a null character or an identifier character, rebuilding the
            // whole list each time, and returns null for other characters.
            if (typedChar == '\0' || global::Lexer.IsIdentifierChar(typedChar))
                return new global::SuggestionCompletionSession(BuildCompletionList());
            return null;
        }

        private void OnReadyToSave(object sender, global::System.EventArgs e)
        {
            readyToSavePreferences?.Invoke(this, e);
        }

        /// <summary>
        /// The profiler's clock frequency is forwarded as the tick calibration.
        /// </summary>
        private void OnClockFrequencyChanged(long frequency)
        {
            ticksCalibrated?.Invoke(this, frequency);
        }

        /// <summary>
        /// Pausing a watch clears its function flag and resuming sets it again. The sender is
        /// always a TrackedWatch, because only those are subscribed.
        /// </summary>
        private void CollectionPointVisibilityChanged(object sender, EventArgs e)
        {
            Profiler.SetFunctionFlag(((TrackedWatch)sender).Slot, !((TrackedWatch)sender).Paused);
        }


        /// <summary>
        /// Runs when a watch is disposed. It removes the watch by address under the lock, then
        /// turns off its function flag.
        /// </summary>
        private void PointRemoved(object sender, EventArgs e)
        {
            lock (trackedWatches)
                trackedWatches.Remove(((TrackedWatch)sender).Address);
            Profiler?.SetFunctionFlag(((TrackedWatch)sender).Slot, false);
        }

        /// <summary>
        /// Function call timeline that also keeps the profiler slot used for its function flag and
        /// the address used as its key in trackedWatches.
        /// </summary>
        private class TrackedWatch : global::FunctionCallTimeline
        {
            public readonly int Slot;
            public readonly ulong Address;

            public TrackedWatch(string name, int slot, ulong address)
                : base(name)
            {
                // dataSourceName comes from the base class, and every tracked watch, the overflow
                // timeline included, gets the same label.
                dataSourceName = "Timing diagram";
                this.Slot = slot;
                this.Address = address;
            }
        }
    }
