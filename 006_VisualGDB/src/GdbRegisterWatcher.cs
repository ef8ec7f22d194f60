using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BSPEngine;
using VisualGDBExpressions;

/// <summary>
/// Reads and writes hardware registers through a gdb session: memory-mapped registers by gdb's
/// memory reads and writes at their address (little-endian), CPU registers (those with an
/// extension) by their gdb query and set commands. Values are cached until the next stop or Reset.
/// </summary>
public class GdbRegisterWatcher : IRegisterWatcher
{
	readonly DebuggerSession _Debugger;
	readonly Dictionary<HardwareRegister, ExpressionValue> _Cache = new Dictionary<HardwareRegister, ExpressionValue>();
	int _Generation;
	bool _Disposed;

	public GdbRegisterWatcher(DebuggerSession debugger)
	{
		_Debugger = debugger ?? throw new ArgumentNullException(nameof(debugger));
		_Debugger.AfterStop += OnAfterStop;
		_Debugger.CommandSending += OnCommandSending;
	}

	/// <summary>Raised after the target stops (cached values are dropped first).</summary>
	public event EventHandler DataReceived;

	/// <summary>Raised when a command that resumes the target is sent.</summary>
	public event EventHandler StatusChanged;

	/// <summary>True while the target is stopped, so registers can be read.</summary>
	public bool IsReady => !_Debugger.IsTargetRunning;

	/// <summary>The cache generation: it changes on every stop and Reset, so readers can tell stale values.</summary>
	public int RegisterCount => _Generation;

	/// <summary>True when gdb runs in non-stop mode, where memory can be read while the target runs (live mode).</summary>
	public bool IsLocked => _Debugger.IsNonStopMode;

	void OnAfterStop(GdbSession session, StopEvent stopEvent)
	{
		Reset();
		DataReceived?.Invoke(this, EventArgs.Empty);
	}

	void OnCommandSending(GdbSession session, ref string command, ref bool isStep)
	{
		// Every -exec- command except -exec-interrupt resumes the target.
		if (command != null && command.StartsWith("-exec-", StringComparison.Ordinal) && !command.StartsWith("-exec-interrupt", StringComparison.Ordinal))
			StatusChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Drops the cached values and starts a new cache generation.</summary>
	public void Reset()
	{
		lock (_Cache)
		{
			_Cache.Clear();
			_Generation++;
		}
	}

	/// <summary>The register's value (cached until the next stop or Reset); null when it cannot be read.</summary>
	public ExpressionValue ReadRegister(HardwareRegister register)
	{
		if (register == null)
			return null;
		int generation;
		lock (_Cache)
		{
			if (_Cache.TryGetValue(register, out var cached))
				return cached;
			generation = _Generation;
		}

		ExpressionValue value = null;
		try
		{
			ulong? raw = register.Extension != null ? QueryByCommand(register) : ReadFromMemory(register);
			if (raw.HasValue)
				value = new ExpressionValue.Integral(raw.Value);
		}
		catch
		{
			value = null;
		}

		if (value != null)
			lock (_Cache)
				if (generation == _Generation)
					_Cache[register] = value;
		return value;
	}

	/// <summary>Writes the register; false when gdb does not accept the write.</summary>
	public bool WriteRegister(HardwareRegister register, ulong value)
	{
		if (register == null || register.ReadOnly)
			return false;
		try
		{
			bool done;
			if (register.Extension != null)
			{
				if (string.IsNullOrEmpty(register.Extension.SetFormat))
					return false;
				done = _Debugger.ExecuteCommand("{0}", string.Format(register.Extension.SetFormat, value))?.Succeeded ?? false;
			}
			else
			{
				if (!TryGetAddress(register, out ulong address))
					return false;
				int size = ByteSize(register);
				byte[] data = new byte[size];
				for (int i = 0; i < size; i++)
					data[i] = (byte)(value >> (8 * i));
				done = _Debugger.WriteMemory(address, data, size);
			}
			lock (_Cache)
				_Cache.Remove(register);
			return done;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>The CPU registers gdb reports for the selected thread, each as wide as a pointer.</summary>
	public SymbolEntry2[] GetRegisterArray()
	{
		var values = _Debugger.GetRegisterValues(_Debugger.SelectedThreadId ?? 1, 0, 16);
		if (values == null)
			return new SymbolEntry2[0];
		int pointerSize = _Debugger.PrimitiveTypes?.PointerSize ?? 4;
		if (pointerSize <= 0)
			pointerSize = 4;
		var result = new List<SymbolEntry2>();
		foreach (var kv in values)
			if (!string.IsNullOrEmpty(kv.Key))
				result.Add(new SymbolEntry2 { SymbolName = kv.Key, SymbolSize = pointerSize * 8 });
		return result.ToArray();
	}

	/// <summary>Reads the given registers now and evaluates them from that one pass.</summary>
	public IExpressionEvaluator3 CreateWatch(IEnumerable<HardwareRegister> registers)
	{
		var snapshot = new Dictionary<HardwareRegister, ExpressionValue>();
		foreach (var register in registers ?? new HardwareRegister[0])
			if (register != null && !snapshot.ContainsKey(register))
				snapshot[register] = ReadRegister(register);
		return new Snapshot(snapshot);
	}

	class Snapshot : IExpressionEvaluator3
	{
		readonly Dictionary<HardwareRegister, ExpressionValue> _Values;

		public Snapshot(Dictionary<HardwareRegister, ExpressionValue> values)
		{
			_Values = values;
		}

		/// <summary>The value read for the register; null for a register that was not in the watch.</summary>
		public ExpressionValue Evaluate(HardwareRegister reg)
		{
			return reg != null && _Values.TryGetValue(reg, out var value) ? value : null;
		}
	}

	static int ByteSize(HardwareRegister register)
	{
		int size = (register.SizeInBits + 7) / 8;
		return Math.Max(1, Math.Min(8, size));
	}

	static bool TryGetAddress(HardwareRegister register, out ulong address)
	{
		address = 0;
		string text = register.Address?.Trim();
		if (string.IsNullOrEmpty(text))
			return false;
		if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			return ulong.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address);
		return ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out address);
	}

	static ulong Mask(ulong value, int bits)
	{
		return bits > 0 && bits < 64 ? value & ((1UL << bits) - 1) : value;
	}

	ulong? ReadFromMemory(HardwareRegister register)
	{
		if (!TryGetAddress(register, out ulong address))
			return null;
		int size = ByteSize(register);
		var data = _Debugger.ReadTrimmedMemory(address, size, out uint skipped);
		if (data == null || data.Length < size || skipped != 0)
			return null;
		ulong value = 0;
		for (int i = size - 1; i >= 0; i--)
			value = (value << 8) | data[i];
		return Mask(value, register.SizeInBits);
	}

	ulong? QueryByCommand(HardwareRegister register)
	{
		var ext = register.Extension;
		if (string.IsNullOrEmpty(ext.QueryCommand) || string.IsNullOrEmpty(ext.QueryRegex))
			return null;
		var response = _Debugger.ExecuteCliCommand("{0}", ext.QueryCommand);
		if (response == null)
			return null;
		var regex = new Regex(ext.QueryRegex);
		foreach (var line in response.OutputLines)
		{
			var m = regex.Match(line.TrimEnd('\r', '\n'));
			if (!m.Success || m.Groups.Count < 2)
				continue;
			string text = m.Groups[1].Value;
			ulong value;
			bool ok = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
				? ulong.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
				: ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
			if (ok)
				return Mask(value, register.SizeInBits);
		}
		return null;
	}

	public void Dispose()
	{
		if (_Disposed)
			return;
		_Disposed = true;
		_Debugger.AfterStop -= OnAfterStop;
		_Debugger.CommandSending -= OnCommandSending;
	}
}
