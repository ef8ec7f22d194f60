/*
 * Prepares an ELF file for instrumentation. It copies the file next to the original, then reads
 * the original (not the copy) to record the machine type, all symbols by name and the reserved
 * stack size. When bindings are given, it also records the offsets of the struct fields they name.
 * A file that already has a .profiler_stubs section is rejected, but only after the copy has been
 * made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanlaLix.Logic;
using MeldeTia.Tools;

public partial class InstrumentedBinary
{
	protected DwarfReader.SymbolIndex symbolResolver;
	private readonly ushort machine;
	protected readonly ulong stackReservedSize;
	protected readonly NonInstrumentableFunctionCollection nonInstrumentableFunctions;
	protected readonly InstrumentationEngine.IInstrumentationSink host;

	protected bool IsArm
	{
		get
		{
			return this.machine == 40;
		}
	}

	/// <summary>
	/// Keyed by symbol name; a later symbol with the same name replaces an earlier one.
	/// </summary>
	protected Dictionary<string, SymbolEntry> symbolsByName = new Dictionary<string, SymbolEntry>();
	private string instrumentedPath;

	/// <exception cref="T:System.Exception">File already instrumented: please rebuild your project</exception>
	public InstrumentedBinary(string path, InstrumentationEngine.IInstrumentationSink host, NonInstrumentableFunctionCollection nonInstrumentableFunctions, bool loadSymbolIndex = false, DebugInfoBinding[] bindings = null)
	{
		this.host = host;
		this.nonInstrumentableFunctions = nonInstrumentableFunctions;
		// For "out/app.elf", ChangeExtension gives "out/app." and TrimEnd removes the dot, so the
		// copy is "out/app_instrumented.elf"; an existing copy is overwritten.
		InstrumentedPath = System.IO.Path.ChangeExtension(path, "").TrimEnd('.') + "_instrumented.elf";
		System.IO.File.Copy(path, InstrumentedPath, true);
		using (var f = new DwarfReader(path, null, null))
		{
			machine = f.Header.Machine;
			if (f.FindSection(".profiler_stubs") != null)
				throw new System.Exception("File already instrumented: please rebuild your project");
			if (loadSymbolIndex)
				symbolResolver = f.CreateSymbolIndex();
			foreach (var k in f.ReadSymbols(ReadOptions.Default))
				symbolsByName[k.Name] = k;
			// A .reserved_for_stack section gives the size directly. Otherwise the distance from
			// __StackLimit up to __StackTop is used, and with neither, stackReservedSize stays 0.
			var j = f.FindSection(".reserved_for_stack");
			if (j != null)
				stackReservedSize = j.Size;
			else
			{
				SymbolEntry stackTop, stackLimit;
				if (symbolsByName.TryGetValue("__StackTop", out stackTop) && symbolsByName.TryGetValue("__StackLimit", out stackLimit))
					stackReservedSize = stackTop.Address - stackLimit.Address;
			}
			if (bindings != null)
			{
				var debugInfo = f.ReadDebugData((CacheFlags.Basic | CacheFlags.DebugInfo), null);
				var types = new Dictionary<string, DataType>();
				foreach (var t in debugInfo.Types)
				{
					// Struct types with no members are skipped so they never replace a complete
					// definition of the same name; all unnamed types share one key.
					if (!(t is DataType.DebugStructType) || (t as DataType.DebugStructType).Members.Count != 0)
						types[t.Name ?? ""] = t;
				}
				foreach (var q in bindings)
				{
					if (q is DebugInfoBinding.DebugInfoFieldOffsetBinding)
					{
						var h = q as DebugInfoBinding.DebugInfoFieldOffsetBinding;
						DataType type;
						if (!types.TryGetValue(h.StructName, out type))
							throw new System.Exception("Could not find debug information for the following type: " + h.StructName);
						DataType.DebugStructType s = type as DataType.DebugStructType;
						if (s == null)
							throw new System.Exception(h.StructName + " is not a structure type");
						var n = s.Members.FirstOrDefault(l => l.Name == h.Field);
						if (n.Name == null)
							throw new System.Exception(h.StructName + " does not contain a member called " + h.Field);
						// The resolved offset is written into the caller's binding object, so the
						// bindings array carries the results out of the constructor.
						h.ResolvedOffset = n.Offset;
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the default SymbolEntry when the name is unknown.
	/// </summary>
	public SymbolEntry GetSymbol(string name)
	{
		SymbolEntry value;
		symbolsByName.TryGetValue(name, out value);
		return value;
	}

	public string InstrumentedPath
	{
		get
		{
			return this.instrumentedPath;
		}
		private set
		{
			this.instrumentedPath = value;
		}
	}
}
