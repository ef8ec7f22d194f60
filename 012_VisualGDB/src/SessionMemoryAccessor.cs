using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using GalleRio;

/// <summary>
/// The memory of a debug session as the advanced memory windows read and write it: reads and
/// writes go through the session's gdb while the program is stopped; each stop makes the windows
/// re-read, and gdb's exit tells them the session is ending. Live reads (while running) and
/// region annotations are not offered.
/// </summary>
internal class SessionMemoryAccessor : IBackgroundMemoryAccessorEx
{
	readonly DebugSession _Session;
	readonly Dictionary<int, MemoryWindowPreferences> _Preferences = new Dictionary<int, MemoryWindowPreferences>();

	public event EventHandler ContentsInvalidated;
	public event EventHandler ContentsReadableChanged;
	public event EventHandler SessionExiting;

	public SessionMemoryAccessor(DebugSession session)
	{
		_Session = session;
		_Session.ProgramStopped += (s, e) =>
		{
			ContentsReadableChanged?.Invoke(this, EventArgs.Empty);
			ContentsInvalidated?.Invoke(this, EventArgs.Empty);
		};
		_Session.h_4((s, e) => SessionExiting?.Invoke(this, EventArgs.Empty));
	}

	DebuggerSession RequireDebugger()
	{
		return _Session.Debugger ?? throw new Exception("GDB Session is not started");
	}

	public bool SupportsLiveMode => false;

	public bool SupportsAnnotation => false;

	/// <summary>The target's pointer size as gdb reported it; 8 until gdb has told it.</summary>
	public int AddressSizeInBytes => _Session.Debugger?.PrimitiveTypes?.PointerSize ?? 8;

	/// <summary>Memory is readable while gdb runs and the program is stopped (no live reads).</summary>
	public bool IsContentsReadable(bool useLiveMode)
	{
		return !useLiveMode && _Session.Debugger != null && _Session.v_2() == SessionStatus.Stopped;
	}

	public IMemoryReadOperation ReadAsync(ulong address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations)
	{
		return new ReadOperation(this, address, byteCount);
	}

	/// <summary>Writes the bytes through gdb and has the windows re-read.</summary>
	public void WriteSync(ulong address, byte[] bytes, bool useLiveEngine)
	{
		if (!RequireDebugger().WriteMemory(address, bytes, bytes.Length))
			throw new Exception(string.Format("Failed to write {0} bytes at 0x{1:x}", bytes.Length, address));
		ContentsInvalidated?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Breaks into the running program so its memory can be read.</summary>
	public void RequestBreakIn(string message)
	{
		_Session.w_2();
	}

	public void AddToVisualWatch(ulong start, int count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
	{
		throw new NotSupportedException("Visual Watch is not available from this memory window");
	}

	public void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
	{
		throw new NotSupportedException("Live variables are not supported by this session");
	}

	public void GoToLocation(AnnotatedMemoryRegion annotation)
	{
		throw new NotSupportedException("This session provides no memory annotations");
	}

	/// <summary>No annotations are offered (SupportsAnnotation is false).</summary>
	public string AnnotateAddress(ulong start)
	{
		return null;
	}

	/// <summary>
	/// The value of the expression (or its address with takeAddressMode) as gdb evaluates it in
	/// the current frame; gdb's text starts with the number, e.g. "0x20000000 &lt;buf&gt;".
	/// </summary>
	public ulong EvaluateAddressExpression(string expr, bool takeAddressMode)
	{
		string text = RequireDebugger().EvaluateExpression(takeAddressMode ? "&(" + expr + ")" : expr, -1, -1);
		if (text == null)
			throw new Exception("Cannot evaluate " + expr);
		text = text.Trim();
		// A pointer value may start with its type in parentheses: "(char *) 0x2000 <buf>".
		if (text.StartsWith("("))
		{
			int close = text.IndexOf(')');
			if (close > 0)
				text = text.Substring(close + 1).TrimStart();
		}
		int end = text.IndexOf(' ');
		if (end > 0)
			text = text.Substring(0, end);
		ulong value;
		if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? ulong.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out value) : ulong.TryParse(text, out value))
			return value;
		throw new Exception("'" + expr + "' is not an address: " + text);
	}

	/// <summary>The preferences of a memory window by its number; new windows get defaults.</summary>
	public MemoryWindowPreferences GetPreferences(int number)
	{
		lock (_Preferences)
		{
			MemoryWindowPreferences result;
			if (!_Preferences.TryGetValue(number, out result))
				_Preferences[number] = result = new MemoryWindowPreferences();
			return result;
		}
	}

	public void SetPreferences(int number, MemoryWindowPreferences value)
	{
		lock (_Preferences)
			_Preferences[number] = value;
	}

	/// <summary>One read through gdb; Start runs it on the thread pool, RunSynchronously here.</summary>
	class ReadOperation : IMemoryReadOperation
	{
		readonly SessionMemoryAccessor _Owner;
		int _Cancelled;

		public ReadOperation(SessionMemoryAccessor owner, ulong address, int byteCount)
		{
			_Owner = owner;
			Address = address;
			RequestedLength = byteCount;
		}

		public event EventHandler Done;

		public byte[] Result { get; private set; }
		public ulong Address { get; }
		public int SkippedBytes { get; private set; }
		public int RequestedLength { get; }
		public object Tag { get; set; }
		public AnnotatedMemoryRegion[] RegionAnnotations => null;
		public EditableByteState[] ByteStates { get; private set; }

		public void Start()
		{
			ThreadPool.QueueUserWorkItem(_ => RunSynchronously());
		}

		public void Cancel()
		{
			Interlocked.Exchange(ref _Cancelled, 1);
		}

		/// <summary>
		/// Reads the bytes; what gdb cannot read is marked inaccessible. A cancelled read ends
		/// without raising Done.
		/// </summary>
		public void RunSynchronously()
		{
			byte[] data = null;
			try
			{
				var gdb = _Owner._Session.Debugger;
				uint code;
				if (gdb != null && _Owner.IsContentsReadable(false))
					data = gdb.ReadTrimmedMemory(Address, RequestedLength, out code);
			}
			catch
			{
				data = null;
			}

			var states = new EditableByteState[RequestedLength];
			var result = new byte[RequestedLength];
			int got = data == null ? 0 : Math.Min(data.Length, RequestedLength);
			for (int i = 0; i < RequestedLength; i++)
			{
				if (i < got)
				{
					result[i] = data[i];
					states[i] = EditableByteState.Normal;
				}
				else
					states[i] = EditableByteState.Inaccessible;
			}
			Result = result;
			ByteStates = states;
			SkippedBytes = 0;

			if (Volatile.Read(ref _Cancelled) == 0)
				Done?.Invoke(this, EventArgs.Empty);
		}
	}
}
