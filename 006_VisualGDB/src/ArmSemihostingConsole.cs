/*
 * Emulates an ARM semihosting console for a debugged target. Each stop caused by a signal is
 * checked on a worker thread for a trap instruction at the stopped address. If one is found, the
 * call number and argument pointer are taken from r0 and r1, the call is handled, the result is
 * written to r0 and pc is moved past the trap. Text the target writes goes to the console output.
 * Typed text waits in pendingSendCharacters until a read call or the fast client takes it. The
 * extension init call starts a SemihostingFastClient, whose channel data goes to registered
 * writers or to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using VisualGDB.Backend.Embedded.Semihosting;
using VisualGDB.Backend.Subsystems.Debugging;

//Provides basic ARM semihosting support to implement partial printf()/getchar() support on embedded platforms
internal class ArmSemihostingConsole : ConsoleProcess, ITerminalSession, IDisposable
{
	/// <summary>
	/// Operation numbers the target passes in r0; any value not listed here reaches the default
	/// branch of HandleSemihostingCall.
	/// </summary>
	private enum SemihostingCallNumber
	{
		open = 0x01,			//Maps to open() libsyscall
		close = 0x02,			//Maps to close() libsyscall
		write = 0x05,			//Maps to write() libsyscall
		read = 0x06,			//Maps to read() libsyscall
		iserror = 0x08,			//Not directly supported
		isatty = 0x09,
		flen = 0x0C,
		errno = 0x13,			//Returns errno
		getcmdline = 0x15,		//Not supported
		getheapinfo = 0x16,		//Not supported
		DravidorExtensionsInit = 0x50535953,
		DravidorExtensionsControl = 0x50535954,
	};

	/// <summary>
	/// Moves one block of at most maxSemihostingMessageSize bytes between target memory at buf and
	/// the host, returning the bytes moved, 0 to stop early, or a negative error that
	/// ReadWriteCallback hands back to the target.
	/// </summary>
	private delegate int ChunkTransfer(int fd, ulong buf, int count, bool firstBlock);

	/// <summary>
	/// Auto asks the user on the first call and then becomes Enabled or Disabled; Disabled also
	/// makes GetInputBytes return null, so a blocked reader gives up.
	/// </summary>
	private SemihostingMode semihostingMode;
	private DebuggerSession gdb;
	private bool convertLfToCrLf;
	SemihostingResourceManagerSettings settings;
	readonly bool isUnitTest;
	private SemihostingFastClient fastSemihostingClient;

	//Holds the value corresponding to the last syscall and returned by errno()
	int lastSyscallError = 0;
	private EvaluationResult device;
	/// <summary>
	/// Caches the trap instruction length per stop address; 0 marks an address known not to hold a
	/// trap, which lets HandleStop skip it without starting a thread.
	/// </summary>
	private Dictionary<ulong, int> addressInstructionLength = new Dictionary<ulong, int>();
	/// <summary>
	/// When true, SendText echoes typed text to the output, drawing backspace as an erase.
	/// </summary>
	private bool localEcho = true;
	/// <summary>
	/// Maps an fd to a writer that takes fast-channel data for that fd instead of the console; a
	/// non-empty map also makes Auto mode enable itself without asking.
	/// </summary>
	private Dictionary<int, IBufferWriter> registeredChannels = new Dictionary<int, IBufferWriter>();

	public event ValueCallback<ITerminalSession> SemihostingEnabled;

	/// <summary>
	/// Bytes typed by the user and not yet consumed by the target; guarded by locking the list
	/// itself.
	/// </summary>
	private List<byte> pendingSendCharacters = new List<byte>();
	/// <summary>
	/// Largest block per single transfer, and the longest file name open() accepts.
	/// </summary>
	private const int maxSemihostingMessageSize = 4096;
	public readonly int PollInterval;
	/// <summary>
	/// Released once per SendText and once on Dispose; GetInputBytes waits on it when the queue is
	/// empty, and a waiter that wakes to an empty queue just loops.
	/// </summary>
	private Semaphore sendWaitEvent = new Semaphore(0, int.MaxValue);

	//@param gdb - processes GDB requests 
	//@param semihostingMode - semihosting mode (see the doc for SemihostingMode)
	public ArmSemihostingConsole(DebuggerSession gdb, SemihostingMode semihostingMode, EvaluationResult device, int pollInterval, bool convertLfToCrLf, SemihostingResourceManagerSettings settings, bool isUnitTest)
	{
		// Hooking AfterStop is what makes every GDB stop get inspected; with a null session no
		// stops are seen.
		if (gdb != null) gdb.AfterStop += HandleStop;
		this.semihostingMode = semihostingMode;
		this.gdb = gdb;
		this.device = device;
		this.isUnitTest = isUnitTest;
		this.PollInterval = pollInterval;
		this.convertLfToCrLf = convertLfToCrLf;
		this.settings = settings;
	}

	/// <summary>
	/// When set, a handled call leaves the target stopped, so that its stop reaches the session's
	/// stop handlers (a test run reads its report data there); CompletePendingCall lets the
	/// target go on.
	/// </summary>
	public bool StopAfterEachCall;

	/// <summary>
	/// Calls handled while StopAfterEachCall kept the target stopped; CompletePendingCall swaps it
	/// to zero, so one resume is issued however many calls piled up.
	/// </summary>
	int pendingCalls;

	/// <summary>
	/// Resumes a target that StopAfterEachCall left stopped after a call; does nothing when no
	/// call is pending.
	/// </summary>
	public void CompletePendingCall()
	{
		if (Interlocked.Exchange(ref pendingCalls, 0) == 0)
			return;
		gdb.ResumeContinue(out string error);
	}

	public void RegisterChannel(int fdToRegister, IBufferWriter writer)
	{
		lock (registeredChannels)
		{
			// A later registration for the same fd replaces the earlier writer.
			registeredChannels[fdToRegister] = writer;
		}
	}

	//Handler for the GDB's stop event - watches for breakpoints caused by ARM semihosting calls
	private void HandleStop(GdbSession sender, StopEvent args)
	{
		if (semihostingMode == SemihostingMode.Disabled)
			return;	//Don't bother

		// Semihosting traps surface as a signal stop; other stop reasons are left to the debugger.
		if (args.StopReason != GDBController.KnownStopReason.SignalReceived)
			return;

		// A missing frame address yields 0, and Process then reads $pc instead.
		ulong frameAddr = (args.Origin?.Results?.GetULong("frame.addr")).GetValueOrDefault();
		if (frameAddr != 0)
		{
			lock (addressInstructionLength)
			{
				if (addressInstructionLength.TryGetValue(frameAddr, out int previousLength))
				{
					if (previousLength == 0)
						return; //Not a semihosting breakpoint
				}
			}
		}

		// The work runs on a new thread so the stop handler returns at once; the command scope
		// from Begin is handed over and disposed by Process.
		Thread instructionRead = new Thread(scope => Process(frameAddr, (CommandScope)scope, args.Thread));
		instructionRead.Start(args.Frame.Begin(false));
	}

	private void Process(ulong frameAddr, CommandScope session, ThreadId threadInfo)
	{
		try
		{
			// The scope is disposed on every path, but Release is reached only after a handled
			// call with no exit request and StopAfterEachCall off.
			using (session)
			{
				if (frameAddr == 0 && !GDBController.GDBWorkaroundDatabase.ParseAddr(gdb.EvaluateExpressionInThread("$pc", threadInfo, 0, true), out frameAddr))
					return;

				int? lineAdvance;
				lock (addressInstructionLength)
				{
					if (addressInstructionLength.TryGetValue(frameAddr, out int instructionLength))
						lineAdvance = instructionLength;
					else
						lineAdvance = null;
				}

				// First stop at this address: the instruction is read once and its length, or 0,
				// is cached for later stops.
				if (!lineAdvance.HasValue)
				{
					lineAdvance = GetBreakpointInstructionLength(frameAddr);
					lock (addressInstructionLength)
						addressInstructionLength[frameAddr] = lineAdvance.Value;
				}

				if (lineAdvance.Value == 0)
					return;	//Instruction is not a breakpoint

				var backtrace = gdb.GetRegisterValuesById(threadInfo, 0, 0);
				if (backtrace == null)
					return;

				// Per the ARM semihosting convention, r0 holds the operation number and r1 a
				// pointer to its argument block.
				var r0 = backtrace.FirstOrDefault(x => x.Key == "r0");
				var r1 = backtrace.FirstOrDefault(x => x.Key == "r1");
				if (!GDBController.GDBWorkaroundDatabase.ParseAddr(r0.Value, out ulong callNumber) || !GDBController.GDBWorkaroundDatabase.ParseAddr(r1.Value, out ulong callArgsPtr))
					return;

				bool exitRequested = false;
				uint returnCode = HandleSemihostingCall((uint)callNumber, (uint)callArgsPtr, ref exitRequested);

				// flushregs drops GDB's cached register values, so the assignments below act on
				// the current target state.
				gdb.ExecuteCommand("-interpreter-exec console flushregs");
				gdb.ExecuteCommand("-gdb-set $r0=0x{0:x}", returnCode);
				// Moving pc by the trap length (2 for the 16-bit forms, 4 for the 32-bit svc) lets
				// the target resume after the trap instead of hitting it again.
				gdb.ExecuteCommand("-gdb-set $pc=$pc+{0}", lineAdvance.Value);
				// On an exit request the target is left stopped at the updated pc.
				if (!exitRequested)
				{
					if (StopAfterEachCall)
						Interlocked.Increment(ref pendingCalls);
					else
						session.Release();
				}
			}
		}
		catch (Exception ex)
		{
			Logger.Log3.LogException(ex, "failed to handle semihosting call");
		}
	}


	/// <summary>
	/// Returns null if fewer than count*4 bytes come back or the read reports a failure.
	/// </summary>
	private uint[] ReadWordsAtAddress(uint addr, int count)
	{
		var bytes = gdb.ReadTrimmedMemory(addr, count * 4, out uint readFailure);
		if (bytes == null || bytes.Length < count * 4 || readFailure != 0)
			return null;
		uint[] retVal = new uint[count];
		for (int i = 0; i < count; i++)
			retVal[i] = BitConverter.ToUInt32(bytes, i * 4);
		return retVal;
	}

	private uint HandleSemihostingCall(uint operation, uint parameters, ref bool exitRequested)
	{
		Logger.Log3.Log(string.Format("HandleSemihostingCall(0x{0:x8}, 0x{1:x8})", operation, parameters));

		//Handle on-demand switching to full mode
		SemihostingCallNumber call = (SemihostingCallNumber) operation;
		// Registered channels or a Yes answer enable handling for good; a No disables it and
		// leaves the target stopped with r0 = 0.
		if (semihostingMode == SemihostingMode.Auto)
		{
			bool hasRegisteredChannels;
			lock (registeredChannels)
				hasRegisteredChannels = registeredChannels.Count > 0;

			if (hasRegisteredChannels || HostHelpers.InvokeOnUiThread<bool>(() => MessageDialogs.AskYesNo("ARM semihosting system call detected. Do you want {0} to handle those calls and emulate a basic console?", "VisualKernel"), false))
			{
				semihostingMode = SemihostingMode.Enabled;
				SemihostingEnabled?.Invoke(this);
			}
			else
			{
				semihostingMode = SemihostingMode.Disabled;
				exitRequested = true;
				return 0;
			}
		}

		uint[] syscallData;
		switch (call)
		{
			case SemihostingCallNumber.open:
				// The open() argument block is name pointer, mode, name length, which is why words
				// 0, 2 and 1 are passed in that order.
				syscallData = ReadWordsAtAddress(parameters, 3);
				if (syscallData == null)
				{
					gdb.LogError("Cannot read open() arguments");
					exitRequested = true;
					return 0;
				}
				// A -1 result reaches r0 as 0xFFFFFFFF.
				return (uint)OpenCallback(syscallData[0], (int)syscallData[2], syscallData[1]);

			case SemihostingCallNumber.close:
				return 0;

			case SemihostingCallNumber.errno:
				return (uint)lastSyscallError;

			case SemihostingCallNumber.isatty:
				return 1;

			case SemihostingCallNumber.write:
			case SemihostingCallNumber.read:
				// The argument block is fd, buffer address and byte count; read and write share
				// the chunking loop and differ only in the transfer delegate.
				syscallData = ReadWordsAtAddress(parameters, 3);
				if (syscallData == null)
				{
					gdb.LogError("Cannot read write() arguments");
					exitRequested = true;
					return 0;
				}
				// r0 receives the count of bytes not transferred, so 0 means the whole request
				// completed.
				return (uint)ReadWriteCallback(call == SemihostingCallNumber.write ? new ChunkTransfer(WriteCallback) : new ChunkTransfer(ReadCallback), 
					(int)syscallData[0], syscallData[1], (int)syscallData[2]);

			case SemihostingCallNumber.flen:
				return 0;

			case SemihostingCallNumber.DravidorExtensionsInit:
				// For unit-test runs, IsRunningUnitTestsResourceName is looked up on the target
				// and, if found, assigned 1.
				if (isUnitTest)
				{
					var handle = gdb.RunCommandWithCode(IsRunningUnitTestsResourceName, -1, 0, out string error, null);
					if (handle != null)
						gdb.TryAssign(handle, "1", out error);
				}
				// The first init call creates the client with r1 as the base of its shared memory
				// block; later init calls reset the existing client and flush every registered
				// writer instead.
				if (fastSemihostingClient == null)
				{
					fastSemihostingClient = new SemihostingFastClient(device, parameters, PollInterval, settings, new DataProducer(GetInputBytes));
					fastSemihostingClient.PollRequested += FastSemihostingClient_PollRequested;
					fastSemihostingClient.DataReceived += FastSemihostingClient_DataReceived;
				}
				else
				{
					fastSemihostingClient.RequestReset();
					IBufferWriter[] itemsToRestart;
					lock (registeredChannels)
						itemsToRestart = registeredChannels.Values.ToArray();

					foreach (var item in itemsToRestart)
						item.Flush();
				}
				return 0;

			case SemihostingCallNumber.DravidorExtensionsControl:
				// A zero parameter pauses fast polling; any other value resumes it.
				fastSemihostingClient?.SetPaused(parameters == 0);
				return 0;

			case SemihostingCallNumber.getcmdline:
			case SemihostingCallNumber.getheapinfo:
				// uint.MaxValue is -1 as seen by the target.
				return uint.MaxValue;

			default:
				//Unsupported call
				gdb.LogError(string.Format("Unsupported semihosting syscall {0}.", call));
				if (HostHelpers.AppServices.AppSettings.Embedded.Other.StopOnUnsupportedSyscalls)
				{
					gdb.LogError("You can disable stopping on unsupported syscalls via Tools->Options->VisualKernel->Emebdded->Other->Stop on Unsupported Syscalls to ignore.");
					exitRequested = true;
				}
				return 0;
		};
	}

	const string IsRunningUnitTestsResourceName = "s_IsRunningUnitTests";

	private void FastSemihostingClient_PollRequested(object sender, SemihostingFastClient.PollEventArgs e)
	{
		// The client reads target memory only while this leaves ShouldPause true, that is, while
		// the target runs with no deferred stop; otherwise it sleeps 10 ms and asks again.
		e.ShouldPause = ((GdbSession)gdb).IsTargetRunning && !gdb.HasDeferredStop;
	}

	private void FastSemihostingClient_DataReceived(SemihostingFastClient self, int fd, byte[] data, int offset, int length)
	{
		IBufferWriter registeredWriter;
		lock (registeredChannels)
			registeredChannels.TryGetValue(fd, out registeredWriter);

		// Data for a registered fd goes to its writer; unregistered fds below 16 go to the console
		// as UTF-8, and higher ones are dropped.
		if (registeredWriter != null)
			registeredWriter.Write(fd, data, offset, length);
		else if (fd < 16)
			WriteOutput(Encoding.UTF8.GetString(data, offset, length));
	}

	/// <summary>
	/// Example: count 10000 with every block completing gives blocks of 4096, 4096 and 1808 and
	/// returns 0; a read that returns 0 after the first 4096 bytes returns 5904. firstBlock is true
	/// only for the first block, so a read waits for input only before anything has been returned.
	/// </summary>
	private int ReadWriteCallback(ChunkTransfer handler, int fd, ulong buf, int count)
	{
		int pos = 0;
		int originalCount = count;
		while (count > 0)
		{
			//We must limit the amount of written/read data per request
			int blockSize = Math.Min(maxSemihostingMessageSize, count);
			int valueOrError = handler(fd, buf, blockSize, pos == 0);
			if (valueOrError < 0)
				return valueOrError;

			if (valueOrError == 0)
				return originalCount - pos;
				
			pos += valueOrError;
			buf += (uint) valueOrError;
			count -= valueOrError;
		}
		return originalCount - pos;
	}

	private int ReadCallback(int fd, ulong buf, int count, bool firstBlock)
	{
		var response = GetInputBytes(count, firstBlock);
		// null means the console was disabled while waiting; -1 goes back to the target.
		if (response == null)
			return -1;

		gdb.WriteMemory(buf, response, response.Length);
		return response.Length;
	}

	/// <summary>
	/// Hands out up to count queued bytes. With an empty queue it returns an empty array, or, if
	/// waitIfNecessary, blocks until SendText or Dispose releases sendWaitEvent. The fast client
	/// also uses it as its input source.
	/// </summary>
	private byte[] GetInputBytes(int count, bool waitIfNecessary)
	{
		while (true)
		{
			if (semihostingMode == SemihostingMode.Disabled)
				return null;

			byte[] retVal;
			lock (pendingSendCharacters)
			{
				if (pendingSendCharacters.Count == 0)
					retVal = null;
				else
				{
					retVal = new byte[Math.Min(count, pendingSendCharacters.Count)];
					pendingSendCharacters.CopyTo(0, retVal, 0, retVal.Length);
					pendingSendCharacters.RemoveRange(0, retVal.Length);
				}
			}

			//Release the lock before checking 'waitIfNecessary'

			if (retVal != null)
				return retVal;

			if (!waitIfNecessary)
				return new byte[0];

			sendWaitEvent.WaitOne();
		}
	}

	private int WriteCallback(int fd, ulong buf, int count, bool firstBlock)
	{
		// Returning 0 makes ReadWriteCallback report all remaining bytes as not written.
		var data = gdb.ReadTrimmedMemory(buf, count, out uint readFailure);
		if (data == null || readFailure != 0 || data.Length < count)
		{
			gdb.LogError("ARM semihosting: failed to read data passed to write()");
			return 0;
		}

		WriteOutput(Encoding.UTF8.GetString(data));
		return count;
	}

	//Only the ":tt" console stream can be opened
	private int OpenCallback(uint fddata, int fdlen, uint mode)
	{
		// Over-long names are refused before any memory is read.
		if (fdlen > maxSemihostingMessageSize)
		{
			lastSyscallError = -1;
			return -1;
		}

		var fileName = gdb.ReadTrimmedMemory(fddata, fdlen, out uint readFailure);
		if (fileName == null || fileName.Length < fdlen || readFailure != 0)
		{
			lastSyscallError = -1;
			return -1;
		}

		// Success returns descriptor 1; the mode word is not examined.
		if (Encoding.UTF8.GetString(fileName) == ":tt")
		{
			lastSyscallError = 0;
			return 1;
		}
		lastSyscallError = -1;
		return -1;
	}

	private int GetBreakpointInstructionLength(ulong frameAddr)
	{
		var bytes = gdb.ReadTrimmedMemory(frameAddr, 4, out uint readFailure);
		if (readFailure != 0 || bytes == null || bytes.Length < 4)
			return 0;

		uint instruction = BitConverter.ToUInt32(bytes, 0);
		// A 4-byte read covers both 16-bit Thumb forms, matched on the low halfword, and the
		// 32-bit svc; a 0 result is cached by Process so the address is skipped later.
		if ((instruction & 0xFFFF) == 0xBEAB)	//bkpt 0xAB
			return 2;
		if (instruction == 0xEF123456)			//svc 0x123456
			return 4;
		if ((instruction & 0xFFFF) == 0xDFAB)	//svc 0xAB
			return 2;
		return 0;
	}

	private void WriteOutput(string text)
	{
		// Example: "a\nb" becomes "a\r\nb".
		if (convertLfToCrLf)
			text = text.Replace("\n", "\r\n");
		AppendOutput(text, false);
	}

	public string OutputText
	{
		get { return "ARM Semihosting Console"; }
	}

	public bool HasInput
	{
		get { return false; }
	}

	public void SendText(string text)
	{
		// Enter (\r) becomes \n and DEL becomes backspace before queueing, so the target sees \n
		// line ends.
		text = text.Replace('\r', '\n').Replace('\x7f', '\b');

		lock (pendingSendCharacters)
			pendingSendCharacters.AddRange(Encoding.UTF8.GetBytes(text));

		if (localEcho)
		{
			// Backspace is echoed as back, space, back so the erased character disappears from the
			// output.
			text = text.Replace("\b", "\b \b");
			WriteOutput(text);
		}

		// One release per call wakes a reader waiting in GetInputBytes.
		sendWaitEvent.Release();
	}

	public void TerminateProgram()
	{
		NotifyExited(null);
	}


	public bool SendBreak()
	{
		return false;
	}

	public void Dispose()
	{
		// Disabled is set before the semaphore is released, so a waiting GetInputBytes returns
		// null instead of waiting again.
		semihostingMode = SemihostingMode.Disabled;
		sendWaitEvent.Release();
		fastSemihostingClient?.Dispose();
	}

	public SemihostingFastClient.BufferStatistics? GetStatistics()
	{
		return fastSemihostingClient?.GetStatistics();
	}

	public void WaitForPoll()
	{
		fastSemihostingClient?.WaitForPollCycle();
	}
}
