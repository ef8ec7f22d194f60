/*
 * Shows the threads an RTOS thread provider reports to the debugger, and switches between them by
 * rewriting the target's CPU registers through GDB. The thread list is loaded lazily into a cache
 * on first use. A synthetic CPU thread is added when no reported thread is running. Selecting a
 * suspended thread records each live register once before overwriting it with that thread's saved
 * value. Selecting the running thread, or resetting, writes the recorded values back. Expression,
 * memory and disassembly helpers give the provider access to the same GDB session.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using static VisualGDB.VisualGDBUserPreferences;
using System.Windows;
using System.Collections;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

class VirtualThreadEvaluator : ThreadPluginBase, IGlobalExpressionEvaluator
{
	IVirtualThreadProvider threadProvider;
	/// <summary>
	/// Cache keyed by thread ID, where null means not loaded yet; every lookup refills it through
	/// EnsureThreadsLoaded, and ResetThreadState and InvalidateThreads clear it.
	/// </summary>
	Dictionary<int, IVirtualThread> threads;
	DebuggerSession session;
	readonly DebugSession debugSession;
	/// <summary>
	/// Thread whose registers are currently loaded into GDB, so SelectThread does nothing when
	/// asked for it again.
	/// </summary>
	IVirtualThread currentThread;
	/// <summary>
	/// Active thread ID from the provider, fetched at most once until ResetThreadState clears the
	/// queried flag.
	/// </summary>
	int? activeThreadId;
	bool activeThreadIdQueried;
	/// <summary>
	/// Stands for the code running on the CPU when no reported thread is executing; it has no saved
	/// registers because its state is the live register set.
	/// </summary>
	private class CpuVirtualThread : IVirtualThread
	{
		private int id;
		public CpuVirtualThread(int id) { this.id = id; }
		public string Name { get { return "CPU Thread"; } }
		public int UniqueID { get { return this.id; } }
		public bool IsCurrentlyExecuting { get { return true; } }
		public IEnumerable<KeyValuePair<string, ulong>> GetSavedRegisters() { return null; }
	}

	public VirtualThreadEvaluator(IVirtualThreadProvider provider, DebuggerSession session, DebugSession debugSession)
	{
		this.threadProvider = provider;
		this.session = session;
		this.debugSession = debugSession;
	}

	public int[] ThreadIds
	{
		get
		{
			Logger.Default.Log("Virtual thread IDs requested.");

			this.EnsureThreadsLoaded();
			if (threads == null)
				return new int[0];

			List<int> ids = new List<int>();
			foreach (KeyValuePair<int, IVirtualThread> entry in this.threads)
				ids.Add(entry.Key);
			return ids.ToArray();
		}
	}

	public IGDBSession GDBSession
	{
		get { return this.debugSession; }
	}

	/// <summary>
	/// Original values of CPU registers that were overwritten to show a suspended thread, keyed by
	/// register name. A register is recorded only the first time it is overwritten, so the values
	/// stay those of the real CPU across several thread switches.
	/// </summary>
	private Dictionary<string, ulong> savedRegisters = new Dictionary<string, ulong>();


	private void EnsureThreadsLoaded()
	{
		if (this.threads != null)
			return;

		IVirtualThread[] reported = null;
		var result = new Dictionary<int, IVirtualThread>();
		try
		{
			Logger.Default.Log("Querying thread list from the thread provider...");
			reported = this.threadProvider.GetVirtualThreads(this);
		}
		catch (Exception ex)
		{
			Logger.Default.LogException(ex, "failed to query thread list");
		}
		// A failed provider query is logged and treated as an empty list, so the cache still gets
		// at least the CPU thread.
		bool needCpuThread = true;
		int maxId = 0;
		if (reported != null)
			foreach (IVirtualThread thread in reported)
			{
				if (thread == null)
					continue;
				// Null entries are skipped, and a later thread with a repeated ID replaces the
				// earlier one.
				result[thread.UniqueID] = thread;
				if (thread.IsCurrentlyExecuting)
					needCpuThread = false;
				maxId = Math.Max(maxId, thread.UniqueID);
			}
		// The CPU thread takes the next free ID: if IDs 3 and 7 are reported and neither is
		// executing, it becomes thread 8, and with no threads at all it becomes thread 1.
		if (needCpuThread)
			result[maxId + 1] = new CpuVirtualThread(maxId + 1);
		this.threads = result;
	}

	public ulong? GetThreadProgramCounter(int threadId)
	{
		this.EnsureThreadsLoaded();
		IVirtualThread thread = null;
		if (this.threads == null || !this.threads.TryGetValue(threadId, out thread))
			return null;

		// For the running thread, live $pc is valid only while no registers are swapped out;
		// otherwise the recorded original pc, or r15, is returned.
		if (thread.IsCurrentlyExecuting)
		{
			if (this.savedRegisters.Count == 0)
				return SizeFormatter.ParseNumber(session.EvaluateExpression("$pc", -1, -1, true));

			ulong pc;
			if (!this.savedRegisters.TryGetValue("pc", out pc) && !this.savedRegisters.TryGetValue("r15", out pc))
				return null;
			return pc;
		}

		// A suspended thread's pc comes from its own saved registers, looked up case-insensitively
		// as pc and then r15.
		var registers = thread.GetSavedRegisters().ToOverridingDictionary(r => r.Key, r => (ulong?)r.Value, StringComparer.InvariantCultureIgnoreCase);
		var result = registers.GetOrDefault("pc");
		if (result == null)
			return registers.GetOrDefault("r15");
		return result;
	}


	public void SelectThread(int threadId)
	{
		// Shortcut taken before loading the thread list: if the provider's active thread is
		// requested and no registers are swapped out, GDB already shows that thread's state.
		if (threads == null && this.activeThreadIdQueried && this.savedRegisters.Count == 0)
			if (activeThreadId != null)
				if (threadId == activeThreadId.Value)
					return;

		this.EnsureThreadsLoaded();
		IVirtualThread thread = null;
		if (this.threads == null || !this.threads.TryGetValue(threadId, out thread))
			return;
		if (thread == currentThread)
			return;

		List<string> commands = new List<string>();
		// Switching to the running thread only needs the recorded registers written back.
		if (thread.IsCurrentlyExecuting)
			this.RestoreRegisters();
		else
		{
			try
			{
				IEnumerable<KeyValuePair<string, ulong>> registers = thread.GetSavedRegisters();
				// flushregs makes GDB drop its register cache before the new values are set.
				commands.Add("-interpreter-exec console flushregs");
				if (registers != null)
					foreach (var register in registers)
					{
						// Reads and records the live value before the first overwrite; a register
						// GDB cannot evaluate is skipped and left unchanged.
						if (!this.savedRegisters.ContainsKey(register.Key))
						{
							ulong? original = EvaluateIntegralExpression("$" + register.Key);
							if (original == null)
								continue;
							this.savedRegisters[register.Key] = original.Value;
						}
						commands.Add($"-gdb-set ${register.Key}=0x{register.Value:x}");
					}
				this.ExecuteRegisterCommands(commands);
			}
			catch { }
		}
		currentThread = thread;
	}

	/// <summary>
	/// Drops all cached thread data and writes the recorded CPU registers back, returning false if
	/// any restore command failed; the record is cleared even then.
	/// </summary>
	public bool ResetThreadState()
	{
		this.threads = null;
		activeThreadIdQueried = false;
		currentThread = null;
		bool result = this.RestoreRegisters();
		savedRegisters.Clear();
		return result;
	}

	/// <summary>
	/// Writes every recorded value back but keeps the record, so later switches to suspended
	/// threads still start from the real CPU values.
	/// </summary>
	private bool RestoreRegisters()
	{
		if (savedRegisters.Count == 0)
			return true;

		List<string> commands = new List<string>();
		commands.Add("-interpreter-exec console flushregs");
		foreach (var register in savedRegisters)
			commands.Add(($"-gdb-set ${register.Key}=0x{register.Value:x}"));
		return this.ExecuteRegisterCommands(commands);
	}

	private bool ExecuteRegisterCommands(List<string> commands)
	{
		// Stops the current WPF dispatcher from processing messages while the commands run; the
		// lock is released in finally.
		IDisposable processingLock = System.Windows.Threading.Dispatcher.CurrentDispatcher?.DisableProcessing();
		try
		{
			// Parallel mode returns false at the first missing or failed response, while
			// sequential mode runs every command and then reports whether all succeeded.
			if (HostHelpers.AppServices.AppSettings.Embedded.Other.ParallelizeRegisterUpdatingCommands)
			{
				var responses = this.session.ExecuteParallelCommands(commands.ToArray());
				if (responses == null)
					return false;
				foreach (var response in responses)
					if (response == null || !response.Succeeded)
						return false;
				return true;
			}

			bool allSucceeded = true;
			foreach (var command in commands)
			{
				MiResponse response = this.session.ExecuteUserCommand(command);
				if (response == null || !response.Succeeded)
					allSucceeded = false;
			}
			return allSucceeded;
		}
		finally
		{
			processingLock?.Dispose();
		}
	}

	public string EvaluateRawExpression(string expression)
	{
		return session.EvaluateExpression(expression, -1, -1, true);
	}


	public ulong? EvaluateIntegralExpression(string expression)
	{
		Logger.Log3.Log("Evaluating " + expression + " for virtual thread plugin...");
		string result = session.EvaluateExpression(expression, -1, -1, true);
		Logger.Log3.Log("Result: " + result);
		if (result == null)
			return null;
		// Only integral results are accepted; any other parsed value, or a parse failure, yields
		// null.
		var value = ExpressionEvaluator.ParseFromGDBValue(result, new TypeNameParser.ValueFormat.ExpressionParseOptions(), session.PrimitiveTypes.Settings) as VisualGDBExpressions.ExpressionValue.Integral;
		if (value == null)
		{
			Logger.Log3.Log("Failed to parse result");
			return null;
		}
		Logger.Log3.Log($"Parsed result: 0x{value.Value:x8}");
		return value.Value;
	}

	public string EvaluateStringExpression(string expression)
	{
		string result = session.EvaluateExpression(expression, -1, -1, true);
		if (result == null)
			return null;
		// A quoted result is unquoted directly; otherwise the text GDB prints after an integral
		// value is used.
		if (result.StartsWith("\"") && result.EndsWith("\""))
			return SizeFormatter.Unquote(result);

		var value = ExpressionEvaluator.ParseFromGDBValue(result, new TypeNameParser.ValueFormat.ExpressionParseOptions(), session.PrimitiveTypes.Settings) as VisualGDBExpressions.ExpressionValue.Integral;
		if (value?.Suffix == null)
			return null;
		// When that suffix begins with a part closed by '>', only the text after it is unquoted.
		if (value.Suffix.TrimStart().StartsWith("<"))
		{
			int end = value.Suffix.IndexOf(">");
			if (end != -1)
				return SizeFormatter.Unquote(value.Suffix.Substring(end + 1).Trim());
		}
		return SizeFormatter.Unquote(value.Suffix.Trim());
	}

	public SimpleInstruction[] DisassembleMemory(string expression, int count)
	{
		// An expression that does not evaluate to an address yields an empty array rather than
		// null.
		var address = EvaluateIntegralExpression(expression);
		if (address == null)
			return new SimpleInstruction[0];
		return session.GetSourceLines(address.Value, count).EnsureNotNull().Select(insn => new SimpleInstruction { Address = insn.Address, Text = insn.Function }).ToArray();
	}
	public byte[] ReadMemoryBlock(string expression, int size)
	{
		var address = EvaluateIntegralExpression(expression);
		if (address == null)
			return new byte[0];
		uint bytesRead;
		// The count of bytes read is discarded; the caller gets only the returned array.
		return session.ReadTrimmedMemory(address.Value, size, out bytesRead);
	}


	public int GetCurrentThreadId()
	{
		if (!activeThreadIdQueried)
		{
			// Only providers implementing IVirtualThreadProvider2 can name the active thread;
			// otherwise the first executing thread in the list is used, and 1 if none is found.
			activeThreadId = (threadProvider as IVirtualThreadProvider2)?.GetActiveVirtualThreadId(this);
			activeThreadIdQueried = true;
		}

		if (activeThreadId != null)
			return activeThreadId.Value;

		EnsureThreadsLoaded();
		if (this.threads != null)
			foreach (KeyValuePair<int, IVirtualThread> entry in this.threads)
				if (entry.Value.IsCurrentlyExecuting)
					return entry.Key;
		return 1;
	}

	public string GetThreadName(int thread)
	{
		EnsureThreadsLoaded();
		IVirtualThread found = null;
		if (this.threads == null || !this.threads.TryGetValue(thread, out found))
			return null;
		return found.Name;
	}

	public void InvalidateThreads()
	{
		// Unlike ResetThreadState, this leaves the recorded registers and the selected thread as
		// they are.
		Logger.Default.Log($"Resetting cached virtual threads ({this.threads != null})");
		this.threads = null;
	}

	public string GetThreadPriority(int thread)
	{
		EnsureThreadsLoaded();
		IVirtualThread found = null;
		if (this.threads == null || !this.threads.TryGetValue(thread, out found))
			return null;
		if (found is IVirtualThread2)
			return (found as IVirtualThread2).Priority;
		return null;
	}

	internal IEnumerable<FrameworkElement> CreateToolbarItems(DebugSession owner)
	{
		var provider = threadProvider as IVirtualThreadProvider2;
		if (provider == null)
			return null;

		// Stored plugin settings from the project's debug preferences are handed to the provider
		// before its toolbar is built.
		var config = (owner.Project?.ProjectSettings2?.GetDebugPreferences(false) as DebugPreferencesBase)?.RTOSThreadPluginSettings;
		if (config != null)
			provider.SetConfiguration(PropertyDictionary.ReadPropertyDictionary(config));

		// From then on, each program stop asks the provider for changed settings and saves them
		// per user.
		owner.ProgramStopped += OnDebugSessionEvent;
		var items = provider.CreateToolbarContents();
		if (items == null)
			return null;
		return items.OfType<FrameworkElement>();
	}

	private void OnDebugSessionEvent(object sender, EventArgs e)
	{
		var provider = threadProvider as IVirtualThreadProvider2;
		if (provider == null)
			return;
		// Null from the provider means nothing changed, so nothing is written.
		var changes = provider.GetConfigurationIfChanged();
		if (changes == null)
			return;

		var prefs = ((sender as DebugSession).Project.ProjectSettings2.GetDebugPreferences(true) as DebugPreferencesBase);
		if (prefs == null)
			return;
		prefs.RTOSThreadPluginSettings = PropertyDictionary.MakePropertyDictionary(changes);
		(sender as DebugSession).Project.ProjectSettings2.SavePerUserSettings();
	}
	public GDBSymbolWithOffset TryGetMeaningulSymbolName(ulong addr)
	{
		ulong offset;
		string name = session.GetSymbolName(addr, out offset);
		return new GDBSymbolWithOffset(name, offset);
	}
}
