/*
 * Maps the IDE's program interface onto a gdb engine that the program is bound to through
 * TryAttachEngine. Most calls read m_EngineToAttachTo once into a local and forward to the engine
 * or its session. With no engine they return E_FAIL, S_OK, null or a base-class result, or they
 * throw, depending on the call. m_ID tells the engine which program a step, resume or module
 * request is for. EnumCodePaths and MaybeCachePath share a one-entry cache of code paths keyed by
 * code location. RegisterHandlers announces the process and then the program through the port.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;
using VisualGDBExtensibility;

internal class GdbDebugProgram : GdbProcessBase
{
    /// <summary>
    /// Starts at -1 and is passed as the program id to StepSession, ResumeSession, GetModules and
    /// ResolveAddress.
    /// </summary>
    internal int m_ID;
    /// <summary>
    /// The program's resume-on-stop flag: while Pending is set, the engine takes the next stop of the
    /// program silently (clearing Pending) and resumes it instead of reporting a break.
    /// </summary>
    internal readonly ResumeOnStop ResumeOnNextStop = new ResumeOnStop();

    internal class ResumeOnStop
    {
        /// <summary>
        /// volatile keeps threads from working on a cached copy of the flag when one thread sets it
        /// and another clears it.
        /// </summary>
        public volatile bool Pending;
    }

    /// <summary>
    /// Bound engine, or null; methods copy it to a local first so a rebind during a call does not
    /// change which engine that call uses.
    /// </summary>
    private GDBDebugEngine m_EngineToAttachTo;
    /// <summary>
    /// Code paths found for cachedOldCallstackLocation; an empty array means none were found, and
    /// null means nothing was cached yet.
    /// </summary>
    private CODE_PATH[] cachedOldCallstackAddr;
    private CodeLocation cachedOldCallstackLocation;

    protected GdbDebugProgram(CustomDebugPort port)
        : base(port)
    {
        m_ID = -1;
    }

    /// <summary>
    /// A non-null engine binds only if none is bound or it is the same one. E.g. with A bound,
    /// passing B returns false and A stays. Null always unbinds and returns true.
    /// </summary>
    public bool TryAttachEngine(GDBDebugEngine projectToAttachTo)
    {
        if (projectToAttachTo != null)
        {
            if (m_EngineToAttachTo != null && m_EngineToAttachTo != projectToAttachTo)
                return false;
            m_EngineToAttachTo = projectToAttachTo;
            return true;
        }
        else
        {
            m_EngineToAttachTo = null;
            return true;
        }
    }

    public override int Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT step)
    {
        // Next(21) yields 0 to 20, so one call in 21 on average is recorded; diagnostic mode
        // records every call.
        if (RandomHelper.Shared.Next(21) == 13 || ServiceLocator.Current.IsDiagnosticModeEnabled())
            Telemetry.Record(ProtocolHelper.SteppingFeature);

        GDBDebugEngine debugger = m_EngineToAttachTo;

        if (debugger == null)
            return VSConstants.E_FAIL;
        // -1 is passed when pThread is not a DebugThread.
        int threadID = -1;
        if (pThread is DebugThread threadContext)
            threadID = threadContext.ourDebuggerID;

        // Only STEP_INSTRUCTION selects the instruction variants. STEP_OUT ignores the unit, and
        // other step kinds throw instead of returning an HRESULT.
        bool isStepUnit = step == enum_STEPUNIT.STEP_INSTRUCTION;

        switch (sk)
        {
            case enum_STEPKIND.STEP_INTO:
                debugger.StepSession(isStepUnit ? StepKind.StepIntoInstruction : StepKind.StepInto, threadID, m_ID);
                break;
            case enum_STEPKIND.STEP_OVER:
                debugger.StepSession(isStepUnit ? StepKind.StepOverInstruction : StepKind.StepOver, threadID, m_ID);
                break;
            case enum_STEPKIND.STEP_OUT:
                debugger.StepSession(StepKind.StepOut, threadID, m_ID);
                break;
            default:
                throw new NotSupportedException();
        }
        return VSConstants.S_OK;
    }

    public override int Detach()
    {
        GDBDebugEngine debugger = m_EngineToAttachTo;
        // Shuts the session down with false, and returns S_OK even when no engine is bound.
        if (debugger != null)
            debugger.ShutdownSession(this, false);

        return VSConstants.S_OK;
    }

    public override int ExecuteOnThread(IDebugThread2 pThread)
    {
        GDBDebugEngine debugger = m_EngineToAttachTo;

        // pThread is ignored; the whole program is resumed by its m_ID.
        if (debugger != null)
            debugger.ResumeSession(m_ID);

        return VSConstants.S_OK;
    }

    public override int CauseBreak()
    {
        GDBDebugEngine debugger = m_EngineToAttachTo;
        if (debugger == null)
            return VSConstants.E_FAIL;
        return debugger.CauseBreak();
    }

    /// <summary>
    /// Returns true only for a precise match, but address is still set for an imprecise one. It is
    /// 0 when there is no resolver, and a null resolution gives a default location.
    /// </summary>
    public bool ResolveAddress(string fileName, int lineNumber, out ulong address, int threadId)
    {
        DebugSession session = m_EngineToAttachTo.Session;
        if (session?.GetCodePathResolver() == null)
        {
            address = 0;
            return false;
        }

        RawSourceFilePath file = session.GetRawFileName(fileName);
        CodeLocation location = session.GetCodePathResolver()?.ResolveSourceLocation(new RawSourceLocation(file, lineNumber)) ?? default(CodeLocation);
        address = location.Address;
        return location.IsPrecise();
    }

    public override int EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum)
    {
        // GetRange fills caller-supplied arrays, so one-element arrays receive the start and end.
        TEXT_POSITION[] startPosition = new TEXT_POSITION[1], endPosition = new TEXT_POSITION[1];
        ppEnum = null;

        var result = pDocPos.GetRange(startPosition, endPosition);
        // A negative HRESULT is a failure and is passed straight back to the IDE.
        if (result < 0)
            return result;

        string currentFile;
        result = pDocPos.GetFileName(out currentFile);
        if (result < 0)
            return result;

        DebugSession session = m_EngineToAttachTo?.Session;
        // With no session this returns GetFileName's success code, leaving ppEnum null.
        if (session == null)
            return result;

        ulong address;
        if (!ResolveAddress(currentFile, (int)startPosition[0].dwLine + 1, out address, m_ID))
        {
            var file = session.GetRawFileName(currentFile);

            // When no precise address exists, the session is asked for a precise location. If none
            // is found, an empty enumerator with S_OK tells the IDE there is no code there.
            IAbstractCodeLocation preciseLocation = session.GetPreciseCodeLocation(new RawSourceLocation(file, (int)startPosition[0].dwLine + 1));

            if (preciseLocation != null)
                ppEnum = new CodeContextEnumerator() { m_Objects = new IDebugCodeContext2[] { new CodeContext(session, preciseLocation) } };
            else
                ppEnum = new CodeContextEnumerator() { m_Objects = new IDebugCodeContext2[0] };
            return VSConstants.S_OK;
        }

        // The resolved address is wrapped in a context that builds the enumerator itself.
        return new DebugCodeContext(session, address, null, null, default(BreakpointLocationInfo)).EnumCodeContexts(out ppEnum);
    }

    private class CodeContextEnumerator : ComHelperBase.Enumerator<IDebugCodeContext2, IDebugCodeContext2, IEnumDebugCodeContexts2>, IEnumDebugCodeContexts2 { }

    /// <summary>
    /// The IDE's module object of a module the session reports (one per module, kept on the
    /// module); null while no engine is attached.
    /// </summary>
    public ModuleInfo ToAD7Module(VisualGDBExtensibility.IDebugModule module)
    {
        return m_EngineToAttachTo?.GetModuleInstanceFromBuddy(module);
    }

    public override int EnumModules(out IEnumDebugModules2 ppEnum)
    {
        GDBDebugEngine engine = m_EngineToAttachTo;
        // Unlike EnumThreads, a missing engine or module list throws instead of returning an
        // HRESULT.
        if (engine == null)
            throw new InvalidOperationException();

        VisualGDBExtensibility.IDebugModule[] modules = engine.GetModules(m_ID);
        if (modules == null)
            throw new InvalidOperationException();

        // Main-thread check before the engine's modules are turned into the IDE's module objects.
        ComGuard.EnsureMainThread(null);
        List<ModuleInfo> res = new List<ModuleInfo>();
        foreach (var module in modules)
            res.Add(engine.GetModuleInstanceFromBuddy(module));

        ppEnum = new ModuleEnumerator() { m_Objects = res.ToArray() };
        return VSConstants.S_OK;
    }
    private class ModuleEnumerator : ComHelperBase.Enumerator<IDebugModule2, ModuleInfo, IEnumDebugModules2>, IEnumDebugModules2 { };

    public override int EnumThreads(out IEnumDebugThreads2 ppEnum)
    {
        GDBDebugEngine engine = m_EngineToAttachTo;
        if (engine == null)
        {
            ppEnum = null;
            return VSConstants.E_FAIL;
        }
        IEnumerable<DebugThread> threads = engine.GetProcessThreads(this);
        if (threads == null)
        {
            ppEnum = null;
            return VSConstants.E_FAIL;
        }

        // The threads are copied into an array, so the enumerator is a snapshot taken at this
        // call.
        ppEnum = new ThreadEnumerator() { m_Objects = SequenceHelper.ToArray<DebugThread>(threads) };
        return VSConstants.S_OK;
    }
    private class ThreadEnumerator : ComHelperBase.Enumerator<IDebugThread2, DebugThread, IEnumDebugThreads2>, IEnumDebugThreads2 { };

    public override int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
    {
        CodePathResolver resolver = m_EngineToAttachTo?.Session?.GetCodePathResolver();
        // With no resolver this still returns S_OK, but ppMemoryBytes is null.
        if (resolver == null)
            ppMemoryBytes = null;
        else
            ppMemoryBytes = new MemoryBytes(resolver);
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Rebuilds the cache only when the location differs or nothing is cached yet. A null resolver
    /// leaves it unchanged. Any exception, a context of another type or null paths leave an empty
    /// array.
    /// </summary>
    private void MaybeCachePath(IDebugCodeContext2 pCodeContext, CodePathResolver resolver)
    {
        try
        {
            if (pCodeContext is DebugCodeContext nativePosition)
            {
                CodeLocation addr = nativePosition.ResolveDocumentPosition();
                var newCacheLocation = new CodeLocation(nativePosition.Address, addr.Hint);
                // The location is the context's address plus the hint from its resolved document
                // position, so the same address with another hint is a cache miss.
                if (cachedOldCallstackAddr != null && newCacheLocation.Equals(cachedOldCallstackLocation) || resolver == null)
                    return;

                cachedOldCallstackLocation = newCacheLocation;
                CodePathInfo[] codePaths = resolver.GetCodePaths(newCacheLocation);
                if (codePaths != null)
                {
                    cachedOldCallstackAddr = codePaths.Select(CreateCodePath).ToArray();
                    return;
                }
            }
        }
        catch { }

        // The empty array makes EnumCodePaths fall back to the base implementation.
        cachedOldCallstackAddr = new CODE_PATH[0];
    }

    public override int EnumCodePaths(string hint, IDebugCodeContext2 pStart, IDebugStackFrame2 pFrame, int fSource, out IEnumCodePaths2 ppEnum, out IDebugCodeContext2 ppSafety)
    {
        CodePathResolver resolver = m_EngineToAttachTo?.Session?.GetCodePathResolver();
        if (resolver != null)
        {
            MaybeCachePath(pStart, resolver);
            // Only a non-empty cache is served; otherwise the base class answers.
            if ((cachedOldCallstackAddr?.Length ?? 0) > 0)
            {
                ppEnum = new CodePathEnumerator() { m_Objects = cachedOldCallstackAddr };
                ppSafety = null;
                return VSConstants.S_OK;
            }
        }

        return base.EnumCodePaths(hint, pStart, pFrame, fSource, out ppEnum, out ppSafety);
    }
    private class CodePathEnumerator : ComHelperBase.Enumerator<CODE_PATH, CODE_PATH, IEnumCodePaths2>, IEnumCodePaths2 { };

    public override int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 disassemblyStream)
    {
        if (!(pCodeContext is DebugMemoryContext nativePosition))
        {
            disassemblyStream = null;
            return VSConstants.E_FAIL;
        }

        ComGuard.EnsureMainThread(null);

        DisassemblyFlags flags = DisassemblyFlags.None;
        // Only the exact combination DSS_HUGE|DSS_MODULE gives a whole-module listing; DSS_HUGE
        // alone, or with any other flag, gives None.
        if (dwScope == (enum_DISASSEMBLY_STREAM_SCOPE.DSS_HUGE | enum_DISASSEMBLY_STREAM_SCOPE.DSS_MODULE))
            flags = DisassemblyFlags.WholeModule;

        try
        {
            GDBDebugEngine engine = m_EngineToAttachTo;
            DisassemblyProvider dasm = engine?.Session?.GetCodePathResolver()?.GetDisassembler(nativePosition.Address, flags);
            if (dasm == null)
            {
                disassemblyStream = null;
                // E_NOTIMPL when no engine, session, resolver or disassembler is available;
                // exceptions are logged and return E_FAIL.
                return VSConstants.E_NOTIMPL;
            }

            disassemblyStream = new DisassemblyStream(engine.Session, dasm, dwScope);
            return VSConstants.S_OK;
        }
        catch (Exception e)
        {
            Diagnostics2.Logger.LogExceptionSuppressed(e, "failed to instantiate a disassembly reader");
            disassemblyStream = null;
            return VSConstants.E_FAIL;
        }
    }

    public override int WriteDump(enum_DUMPTYPE dumptype, string filename)
    {
        GDBDebugEngine engine = m_EngineToAttachTo;
        if (engine == null)
            return VSConstants.E_FAIL;

        DebugSession session = engine.Session;
        if (session == null)
            return VSConstants.E_FAIL;

        try
        {
            session.WriteDump(filename);
        }
        catch (Exception ex)
        {
            // A failed dump is shown to the user, and S_OK is still returned.
            ErrorReporter2.Report(ex);
        }
        return VSConstants.S_OK;
    }

    protected override bool StopsOnLaunch
    {
        get
        {
            GDBDebugEngine engine = m_EngineToAttachTo;
            if (engine == null)
                return false;

            // True only while the bound engine reports Stopped.
            return engine.State == SessionStatus.Stopped;
        }
    }

    protected override bool UsesSudo
    {
        get
        {
            // True from attachment until the session terminates, including while stopped.
            return (m_EngineToAttachTo != null) && (m_EngineToAttachTo.State != SessionStatus.Terminated);
        }
    }

    protected override string ProcessName
    {
        // Subclasses such as AttachDebugProgram and LaunchDebugProgram override this with a real
        // name.
        get { return null; }
    }

    public override int Terminate()
    {
        GDBDebugEngine engine = m_EngineToAttachTo;
        // S_OK is returned whether or not an engine was there to terminate the target.
        if (engine != null)
            engine.TerminateTarget(this);
        return VSConstants.S_OK;
    }

    public void RegisterHandler(DebugEventBase debugEvent)
    {
        // The program is passed twice, in both slots after the port.
        port.SendEvent(debugEvent, port, this, this);
    }

    public virtual void RegisterHandlers()
    {
        // The process-create event is sent before the program-create event.
        RegisterHandler(new ProcessCreateEvent(this));
        RegisterHandler(new ProgramCreateEvent(this));
    }

    /// <summary>
    /// Only called from MaybeCachePath after a resolver was found, so the engine and session are
    /// present. Each path becomes a context at its address, keeping its name and IsSelected flag.
    /// </summary>
    private CODE_PATH CreateCodePath(CodePathInfo pathInfo)
    {
        CODE_PATH codePath = default(CODE_PATH);
        codePath.bstrName = pathInfo.Name;
        DebugCodeContext context = new DebugCodeContext(m_EngineToAttachTo.Session, pathInfo.Address, null, null, default(BreakpointLocationInfo));
        context.IsSelected = pathInfo.IsSelected;
        codePath.pCode = context;
        return codePath;
    }
}
