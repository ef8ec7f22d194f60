/*
 * Forwards Visual Studio debugger requests for stepping, breaking, resuming, detaching,
 * terminating and writing dumps to a bound GDBDebugEngine. It also answers enumeration requests
 * for threads, modules, code contexts, code paths, memory and disassembly from that engine's
 * context and code-path resolver. The engine is attached and detached through SetEngine, and
 * members generally check for it first, reporting failure or null output when none is bound. The
 * program index starts at -1 and is passed to the engine with each step, resume and module query.
 * Code paths are cached by address and address space, so repeated queries at one location reuse
 * the last result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;
using VisualGDBExtensibility;

internal class DebugSessionBase : DebugSessionCore
{
	/// <summary>
	/// Engine this session forwards to; within this class it is assigned only by SetEngine.
	/// </summary>
	GDBDebugEngine _engine;
	/// <summary>
	/// Program index handed to the engine for stepping, resuming and module lookup; the constructor
	/// sets it to -1.
	/// </summary>
	int _programIndex;
	/// <summary>
	/// Address and address space of the last code-path query; together with _codePaths it forms a
	/// one-entry cache.
	/// </summary>
	SourceLocationKey _lastCodePathKey;
	/// <summary>
	/// Code paths cached for _lastCodePathKey; null until the first UpdateCodePaths call, and an
	/// empty array after a failed lookup.
	/// </summary>
	CODE_PATH[] _codePaths;

	protected DebugSessionBase(ComEnumeratorBase enumerator) : base(enumerator)
	{
		_programIndex = -1;
	}

	/// <summary>
	/// A non-null engine is refused (false) while a different engine is bound, so a session belongs
	/// to one engine at a time, and rebinding the same engine succeeds. Passing null always clears
	/// the binding and returns true.
	/// </summary>
	public bool SetEngine(GDBDebugEngine engine)
	{
		if (engine != null)
		{
			if (_engine != null && _engine != engine)
				return false;
			_engine = engine;
			return true;
		}
		_engine = null;
		return true;
	}

	public override int Step(IDebugThread2 pThread, enum_STEPKIND kind, enum_STEPUNIT step)
	{
		// Before stepping, the debugging license is verified when Next(21) returns 13 (about one
		// step in 21) or when the package reports that a check is due.
		if (RandomSource.Shared.Next(21) == 13 || VisualGDBPackage.Instance.IsLicenseCheckDue())
			LicenseVerifier.Verify(LicenseFeature.Debugging);

		// The field is read once, so the null check and the calls below use the same engine even
		// if SetEngine runs in between.
		var engine = _engine;
		if (engine == null)
			return VSConstants.E_FAIL;

		// A thread that is not a GDBDebugThread leaves the id at -1, which is passed to the engine
		// unchanged.
		int threadId = -1;
		if (pThread is GDBDebugThread)
			threadId = (pThread as GDBDebugThread).ThreadId;

		// STEP_INSTRUCTION selects the instruction-level variant for step into and step over only;
		// step out has one mode, and any other step kind throws.
		bool byInstruction = step == enum_STEPUNIT.STEP_INSTRUCTION;
		switch (kind)
		{
			case enum_STEPKIND.STEP_INTO:
				engine.ExecuteStep(byInstruction ? StepMode.StepIntoInstruction : StepMode.StepInto, threadId, _programIndex);
				return 0;
			case enum_STEPKIND.STEP_OVER:
				engine.ExecuteStep(byInstruction ? StepMode.StepOverInstruction : StepMode.StepOver, threadId, _programIndex);
				return 0;
			case enum_STEPKIND.STEP_OUT:
				engine.ExecuteStep(StepMode.StepOut, threadId, _programIndex);
				return 0;
			default:
				throw new NotSupportedException();
		}
	}
	/// <summary>
	/// Removes this session's program node from the engine and reports success even when no engine
	/// is bound.
	/// </summary>
	public override int Detach()
	{
		var engine = _engine;
		if (engine != null)
			engine.RemoveTransientProgramNode(this, false);
		return 0;
	}
	/// <summary>
	/// The whole program index is resumed; pThread itself is not consulted.
	/// </summary>
	public override int ExecuteOnThread(IDebugThread2 pThread)
	{
		var engine = _engine;
		if (engine != null)
			engine.ResumeExecution(_programIndex);
		return 0;
	}

	public override int CauseBreak()
	{
		var engine = _engine;
		if (engine != null)
			return engine.CauseBreak();
		return VSConstants.E_FAIL;
	}

	/// <summary>
	/// Maps a source line (callers pass 1-based lines) to an address through the context's
	/// code-path resolver. With no context or resolver it returns false and address 0; otherwise
	/// the resolved key's IsValid decides the result.
	/// </summary>
	public bool ResolveSourceLocation(string fileName, int line, out ulong address, int programIndex)
	{
		var context = _engine.Context;
		if (context?.GetCodePathResolver() == null)
		{
			address = 0;
			return false;
		}

		RawSourceFilePath path = context.GetRawPath(fileName);
		// A null resolver result falls back to the default key.
		SourceLocationKey key = context.GetCodePathResolver()?.ResolveLocation(new RawSourceLocation(path, line)) ?? default(SourceLocationKey);
		address = key.Address;
		return key.IsValid();
	}

	/// <summary>
	/// A position that resolves to an exact address yields an address-based context. Otherwise a
	/// source-level code location is tried, and an empty enumerator is produced when that also
	/// fails.
	/// </summary>
	public override int EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum)
	{
		var start = new TEXT_POSITION[1];
		var end = new TEXT_POSITION[1];
		ppEnum = null;
		int hr = pDocPos.GetRange(start, end);
		if (hr < 0)
			return hr;

		string fileName;
		hr = pDocPos.GetFileName(out fileName);
		if (hr < 0)
			return hr;

		// Without an engine context, ppEnum stays null and the non-negative HRESULT from
		// GetFileName is returned.
		var context = _engine?.Context;
		if (context == null)
			return hr;

		ulong address;
		if (!ResolveSourceLocation(fileName, (int)start[0].dwLine + 1, out address, _programIndex))
		{
			RawSourceFilePath path = context.GetRawPath(fileName);
			IAbstractCodeLocation location = context.ResolveCodeLocation(new RawSourceLocation(path, (int)start[0].dwLine + 1));
			if (location != null)
				ppEnum = new CodeContextEnumerator { Items = new SourceCodeContext[] { new SourceCodeContext(context, location) } };
			else
				ppEnum = new CodeContextEnumerator { Items = new DebugCodeContext[0] };
			return 0;
		}

		return new DebugCodeContext(context, address, null, null, default(CodeContextFlags)).EnumCodeContexts(out ppEnum);
	}

	/// <summary>
	/// Builds one DebugModule2 per module-load event the engine tracks for this program index. A
	/// missing engine or event list throws InvalidOperationException instead of returning an
	/// HRESULT.
	/// </summary>
	public override int EnumModules(out IEnumDebugModules2 ppEnum)
	{
		var engine = _engine;
		if (engine == null)
			throw new InvalidOperationException();

		var loadEvents = engine.GetModuleWaitForSymbolLoadForProcess(_programIndex);
		if (loadEvents == null)
			throw new InvalidOperationException();

		DebugModuleHack.SetCurrentContext(null);
		var modules = new List<DebugModule2>();
		foreach (var ev in loadEvents)
			modules.Add(engine.ModuleFromGDBModule(ev));

		ppEnum = new ModuleEnumerator { Items = modules.ToArray() };
		return 0;
	}

	public override int EnumThreads(out IEnumDebugThreads2 ppEnum)
	{
		var engine = _engine;
		if (engine == null)
		{
			ppEnum = null;
			return VSConstants.E_FAIL;
		}

		IEnumerable<GDBDebugThread> threads = engine.EnumUserThreads(this);
		if (threads == null)
		{
			ppEnum = null;
			return VSConstants.E_FAIL;
		}

		ppEnum = new ThreadEnumerator { Items = CollectionHelpers.ToArray(threads) };
		return 0;
	}

	/// <summary>
	/// Memory is read through the code-path resolver; with none, ppMemoryBytes is null yet S_OK is
	/// returned.
	/// </summary>
	public override int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
	{
		var resolver = _engine?.Context?.GetCodePathResolver();
		if (resolver == null)
			ppMemoryBytes = null;
		else
			ppMemoryBytes = new DebugMemoryBytes(resolver);
		return 0;
	}

	/// <summary>
	/// A start context at the same address and address space as the last query reuses the cached
	/// array, and a null resolver leaves the cache untouched. Inputs that are not DebugCodeContext,
	/// a null result from GetCodePaths, or any exception leave the cache as an empty array.
	/// </summary>
	void UpdateCodePaths(IDebugCodeContext2 codeContext, CodePathResolver resolver)
	{
		try
		{
			var context = codeContext as DebugCodeContext;
			if (context != null)
			{
				SourceLocationKey locationKey = context.GetLocationKey();
				// The key pairs the context's own address with the address space from its location
				// key.
				var key = new SourceLocationKey(context.Address, locationKey.AddressSpace);
				if (_codePaths != null && key.Equals(_lastCodePathKey) || resolver == null)
					return;

				_lastCodePathKey = key;
				CodePathInfo[] paths = resolver.GetCodePaths(key);
				if (paths != null)
				{
					_codePaths = paths.Select(CreateCodePath).ToArray();
					return;
				}
			}
		}
		catch
		{
		}
		_codePaths = new CODE_PATH[0];
	}

	/// <summary>
	/// Resolver-derived code paths are used when at least one exists; otherwise, including when no
	/// resolver is available, the base implementation answers.
	/// </summary>
	public override int EnumCodePaths(string pszHint, IDebugCodeContext2 pStart, IDebugStackFrame2 pFrame, int fSource, out IEnumCodePaths2 ppEnum, out IDebugCodeContext2 ppSafety)
	{
		var resolver = _engine?.Context?.GetCodePathResolver();
		if (resolver != null)
		{
			UpdateCodePaths(pStart, resolver);
			if ((_codePaths?.Length ?? 0) > 0)
			{
				ppEnum = new CodePathEnumerator { Items = _codePaths };
				ppSafety = null;
				return 0;
			}
		}
		return base.EnumCodePaths(pszHint, pStart, pFrame, fSource, out ppEnum, out ppSafety);
	}

	/// <summary>
	/// Only the exact scope DSS_HUGE | DSS_MODULE widens the range to the whole module; every other
	/// scope, DSS_HUGE alone included, disassembles just the current function.
	/// </summary>
	public override int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 ppDisassemblyStream)
	{
		var codeContext = pCodeContext as CodeContextBase;
		if (codeContext == null)
		{
			ppDisassemblyStream = null;
			return VSConstants.E_FAIL;
		}

		DebugModuleHack.SetCurrentContext(null);
		var range = DisassemblyRange.Function;
		if (dwScope == (enum_DISASSEMBLY_STREAM_SCOPE.DSS_HUGE | enum_DISASSEMBLY_STREAM_SCOPE.DSS_MODULE))
			range = DisassemblyRange.Module;

		try
		{
			var engine = _engine;
			var reader = engine?.Context?.GetCodePathResolver()?.CreateDisassemblyReader(codeContext.Address, range);
			// A missing engine, context or resolver, or a resolver that returns no reader, is
			// reported as E_NOTIMPL rather than E_FAIL.
			if (reader == null)
			{
				ppDisassemblyStream = null;
				return VSConstants.E_NOTIMPL;
			}

			ppDisassemblyStream = new DisassemblyStream(engine.Context, reader, dwScope);
			return 0;
		}
		catch (Exception ex)
		{
			// Exceptions while creating the reader are traced and turned into E_FAIL with a null
			// stream.
			VisualGDBPackage.TraceDisassemblyCategory.TraceException(ex, "failed to instantiate a disassembly reader");
			ppDisassemblyStream = null;
			return VSConstants.E_FAIL;
		}
	}

	/// <summary>
	/// E_FAIL is returned only for a missing engine or context; errors from writing the dump are
	/// shown to the user and S_OK is still returned.
	/// </summary>
	public override int WriteDump(enum_DUMPTYPE dumpType, string pszDumpUrl)
	{
		var engine = _engine;
		if (engine == null)
			return VSConstants.E_FAIL;

		var context = engine.Context;
		if (context == null)
			return VSConstants.E_FAIL;

		try
		{
			context.WriteDump(pszDumpUrl);
		}
		catch (Exception ex)
		{
			UserMessages.ReportException(ex);
		}
		return 0;
	}

	protected override bool IsRunning
	{
		get
		{
			var engine = _engine;
			if (engine == null)
				return false;
			return engine.State == EngineState.Running;
		}
	}

	protected override bool IsEngineBound
	{
		// Bound means an engine is set and has left the NotStarted state.
		get { return _engine != null && _engine.State != EngineState.NotStarted; }
	}

	protected override string ProgramName
	{
		get { return null; }
	}

	/// <summary>
	/// Asks the engine to end this session; S_OK is returned even with no engine.
	/// </summary>
	public override int Terminate()
	{
		var engine = _engine;
		if (engine != null)
			engine.TerminateSession(this);
		return 0;
	}

	public void RegisterComponent(ISessionComponent component)
	{
		Components.Register(component, Components, this, this);
	}

	/// <summary>
	/// Registers the state component and then the event component; subclasses can override this to
	/// change the default set.
	/// </summary>
	public virtual void RegisterDefaultComponents()
	{
		RegisterComponent(new SessionStateComponent(this));
		RegisterComponent(new SessionEventComponent(this));
	}

	/// <summary>
	/// Turns a resolver code path into the COM CODE_PATH struct: its name plus an address-based
	/// code context carrying the path's symbol.
	/// </summary>
	CODE_PATH CreateCodePath(CodePathInfo path)
	{
		return new CODE_PATH
		{
			bstrName = path.Name,
			pCode = new DebugCodeContext(_engine.Context, path.Address, null, null, default(CodeContextFlags)) { Symbol = path.Symbol }
		};
	}

	/// <summary>
	/// Each of these nested enumerators routes its IEnum*2 interface methods explicitly to the
	/// shared ArrayEnumerator base, which works over the Items array.
	/// </summary>
	private class CodeContextEnumerator : ComHelperBase.ArrayEnumerator<IDebugCodeContext2, IDebugCodeContext2, IEnumDebugCodeContexts2>, IEnumDebugCodeContexts2
	{
		public CodeContextEnumerator()
		{
		}

		int IEnumDebugCodeContexts2.Next(uint celt, IDebugCodeContext2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}
		int IEnumDebugCodeContexts2.Skip(uint celt)
		{
			return base.Skip(celt);
		}
		int IEnumDebugCodeContexts2.Reset()
		{
			return base.Reset();
		}
		int IEnumDebugCodeContexts2.Clone(out IEnumDebugCodeContexts2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}
		int IEnumDebugCodeContexts2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}

	private class ModuleEnumerator : ComHelperBase.ArrayEnumerator<IDebugModule2, DebugModule2, IEnumDebugModules2>, IEnumDebugModules2
	{
		public ModuleEnumerator()
		{
		}

		int IEnumDebugModules2.Next(uint celt, IDebugModule2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}
		int IEnumDebugModules2.Skip(uint celt)
		{
			return base.Skip(celt);
		}
		int IEnumDebugModules2.Reset()
		{
			return base.Reset();
		}
		int IEnumDebugModules2.Clone(out IEnumDebugModules2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}
		int IEnumDebugModules2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}

	private class ThreadEnumerator : ComHelperBase.ArrayEnumerator<IDebugThread2, GDBDebugThread, IEnumDebugThreads2>, IEnumDebugThreads2
	{
		public ThreadEnumerator()
		{
		}

		int IEnumDebugThreads2.Next(uint celt, IDebugThread2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}
		int IEnumDebugThreads2.Skip(uint celt)
		{
			return base.Skip(celt);
		}
		int IEnumDebugThreads2.Reset()
		{
			return base.Reset();
		}
		int IEnumDebugThreads2.Clone(out IEnumDebugThreads2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}
		int IEnumDebugThreads2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}

	private class CodePathEnumerator : ComHelperBase.ArrayEnumerator<CODE_PATH, CODE_PATH, IEnumCodePaths2>, IEnumCodePaths2
	{
		public CodePathEnumerator()
		{
		}

		int IEnumCodePaths2.Next(uint celt, CODE_PATH[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}
		int IEnumCodePaths2.Skip(uint celt)
		{
			return base.Skip(celt);
		}
		int IEnumCodePaths2.Reset()
		{
			return base.Reset();
		}
		int IEnumCodePaths2.Clone(out IEnumCodePaths2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}
		int IEnumCodePaths2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}
}
