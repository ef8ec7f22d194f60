/*
 * Represents one GDB call-stack frame to the Visual Studio debugger in three roles: the frame
 * itself, the expression context for watch text typed against it, and the property whose children
 * are its locals or registers. EnumProperties picks locals or registers by the filter GUID. Locals
 * are wrapped from the frame and cached. Registers are sorted by name into display groups, and
 * NEON registers also get extra value views built by the static split-and-format helpers.
 * ParseText handles a few `$` pseudo-expressions and strips a trailing format specifier; other
 * text goes to the per-frame GdbExpressionEvaluator, which may call back into
 * PreprocessExpression. BuildFrameInfo fills only the FRAMEINFO fields whose flags were requested.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VisualGDBExtensibility;
using VisualGDBExpressions;
using System.Windows.Forms;
using MeldeTia.Tools;
using CppLanguageService;
using VisualGDB;
using System.Threading;
using System.Runtime.InteropServices;
using VisualGDB.VSPackage;

internal class DebugStackFrame : VisualGDB.ComHelperBase, IDebugStackFrame2, IDebugExpressionContext2, IDebugProperty2
{
	/// <summary>
	/// Filter GUIDs compared with the one passed to EnumProperties: the four Locals values select
	/// the locals list and the two Registers values select grouped registers.
	/// </summary>
	private static class PropertyGuids
	{
		public static Guid RegistersGuid = new Guid("223ae797-bd09-4f28-8241-2763bdc5f713");
		public static Guid LocalsGuid = new Guid("b200f725-e725-4c53-b36a-1ec27aef12ef");
		public static Guid LocalsStructGuid = new Guid("196db21f-5f22-45a9-b5a3-32cddb30db06");
		public static Guid DisassemblyGuid = new Guid("804bccea-0475-4ae7-8a46-1862688ab863");
		public static Guid LocalsBlockGuid = new Guid("e74721bb-10c0-40f5-807f-920d37f95419");
		public static Guid LocalsExtGuid = new Guid("939729a8-4cb0-4647-9831-7ff465240d5f");
		public static Guid RegistersAltGuid = new Guid("38fc3258-d4d8-401e-a638-779a0145e906");
	}

	private DebugSession _helperObjects;
	private DebugThread _thread;
	private readonly IStackFrame _frame;
	private int _frameID;
	/// <summary>
	/// Evaluator obtained from the session for this frame; locals, registers and parsed expressions
	/// of this frame are all wrapped with it.
	/// </summary>
	private readonly GdbExpressionEvaluator _variableFormatter;
	private readonly ThreadState _formatter;
	/// <summary>
	/// Null until the first successful locals enumeration, then returned as-is for every later
	/// locals request on this frame object; a failed fetch leaves it null so the next call tries
	/// again.
	/// </summary>
	List<DebugExpression> _cachedLocals;
	/// <summary>
	/// Source file and line of this frame, looked up on the first PreprocessExpression call and
	/// reused afterwards.
	/// </summary>
	private string _fileNameForPreprocessing;
	private int _lineNumberForPreprocessing;

	public DebugStackFrame(DebugSession helperObjects, DebugThread thread, IStackFrame frame, int frameID)
	{
		_helperObjects = helperObjects;
		_formatter = thread.FrameFormatter;
		_thread = thread;
		_frame = frame;
		_frameID = frameID;
		_variableFormatter = helperObjects.GetOrCreateCustomFormatter(frame);
	}

	/// <summary>
	/// The caption is only a display name, and several groups share one: three groups are all
	/// called "CPU".
	/// </summary>
	private RegisterGroup CreateVirtualProperty(string name)
	{
		return new RegisterGroup(name, this);
	}

	/// <summary>
	/// Breaks a register value into word strings for the NEON views, or returns null when the text
	/// has neither form it recognizes; any exception inside also ends in null.
	/// </summary>
	public static string[] SplitValueList(string input)
	{
		try
		{
			if (string.IsNullOrEmpty(input))
				return null;

			int val;
			if (ValueParser.ParseHexOrDec(input, out val))
			{
				// Small values are not split; the text itself is returned as the only element.
				if (val <= 16)
					return new[] { input };

				if (input.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
					input = input.Substring("0x".Length);

				// Pieces are 16 characters counted from the left, so an 18-character hex body
				// gives ceiling(18/16) = 2 pieces of 16 and 2 characters.
				var chunks = new string[(int)Math.Ceiling((double)input.Length / 16f)];
				int n = 0;
				for (int i = 0; i < input.Length; i += 16)
				{
					chunks[n] = input.Substring(i, Math.Min(16, input.Length - i));
					n++;
				}

				return chunks;
			}

			// Text that is not a number is searched for a "u64 = " member, and the words come from
			// what follows it.
			const string suffix = "u64 = ";
			int idx = input.IndexOf(suffix);
			if (idx < 0)
				return null;

			idx += suffix.Length;
			int start = input.IndexOf("{", idx);
			int sep = input.IndexOf(",", idx);

			// Without a comma after the marker the end of the value cannot be found, so nothing is
			// returned.
			if (sep < 0)
				return null;

			// A comma before any opening brace means a single value, e.g. "u64 = 0x5, ..." gives
			// just "0x5".
			if (start < 0 || sep < start)
				return new[] { input.Substring(idx, sep - idx) };

			int end = input.IndexOf("}", start);
			if (end < 0)
				return null;

			// Otherwise the items between the next braces are split on commas with or without a
			// space, so "u64 = {0x1, 0x2}" gives "0x1" and "0x2".
			return input.Substring(start + 1, end - start - 1).Split(new[] { ", ", "," }, StringSplitOptions.RemoveEmptyEntries);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Reverses the split: no words gives "", one word is returned bare, and more are wrapped as
	/// "{a, b, c}".
	/// </summary>
	public static string JoinValues(List<string> words)
	{
		if (words == null || words.Count < 1)
			return "";
		if (words.Count == 1)
			return words[0];
		return "{" + string.Join(", ", words.ToArray()) + "}";
	}

	/// <summary>
	/// Builds the 64-bit floating-point NEON view. Values that parse to 8 or less skip splitting
	/// and go straight to hex formatting. Otherwise each split word is passed through
	/// FormatSmallUnsignedValue and the results are rejoined, and input that cannot be split is
	/// returned unchanged.
	/// </summary>
	public static string FormatValue(string input)
	{
		int dummy;
		if (ValueParser.ParseHexOrDec(input, out dummy) && dummy <= 8)
			return ValueParser.FormatHexValue(input);

		var words = SplitValueList(input);
		if (words == null || words.Length < 1)
			return input;
		var converted = new List<string>();
		foreach (var w in words)
			converted.Add(ValueParser.FormatSmallUnsignedValue(w));
		return JoinValues(converted);
	}

	/// <summary>
	/// Same flow as FormatValue, but each word may expand into several entries from
	/// FormatSmallUnsignedValueForNeon, all added to one flat list before joining; this feeds the
	/// 32-bit floating-point view.
	/// </summary>
	public static string FormatValueBytes(string input)
	{
		int dummy;
		if (ValueParser.ParseHexOrDec(input, out dummy) && dummy <= 8)
			return ValueParser.FormatHexValue(input);

		var words = SplitValueList(input);
		if (words == null || words.Length < 1)
			return input;
		var converted = new List<string>();
		foreach (var w in words)
			converted.AddRange(ValueParser.FormatSmallUnsignedValueForNeon(w));
		return JoinValues(converted);
	}

	/// <summary>
	/// Feeds the 64-bit unsigned view; unlike the other two formatters it has no small-number
	/// shortcut, so even a single small value goes through SplitValueList and FormatHexAndDecInt64.
	/// </summary>
	public static string FormatValueWords(string input)
	{
		var words = SplitValueList(input);
		if (words == null || words.Length < 1)
			return input;
		var converted = new List<string>();
		foreach (var w in words)
			converted.Add(ValueParser.FormatHexAndDecInt64(w));
		return JoinValues(converted);
	}

	/// <summary>
	/// The thread's debugger seen as a register warning timer: EnumProperties marks a warning
	/// pending before reading registers, and each added register carries ClearPending as its
	/// callback.
	/// </summary>
	private GDBDebugEngine.RegisterWarningTimer WarningTimer
	{
		get { return _thread.Debugger; }
	}


	/// <summary>
	/// Serves both locals and registers, chosen by guidFilter; any other GUID returns E_NOTIMPL
	/// with no enumerator. On success actualCount is the number of top-level entries, which for
	/// registers are groups rather than single registers.
	/// </summary>
	public int EnumProperties(enum_DEBUGPROP_INFO_FLAGS enumFlags, uint addrFilter, ref Guid guidFilter, uint timeout, out uint actualCount, out IEnumDebugPropertyInfo2 enumerator)
	{
		List<DebugExpression> properties = new List<DebugExpression>();

		if (guidFilter == PropertyGuids.LocalsGuid || guidFilter == PropertyGuids.LocalsStructGuid || guidFilter == PropertyGuids.LocalsBlockGuid || guidFilter == PropertyGuids.LocalsExtGuid)
		{
			if (_cachedLocals != null)
				properties = _cachedLocals;
			else
			{
				// Locals are wrapped once; a null list is reported as E_FAIL and is not cached.
				var locals = _frame.GetLocals();
				if (locals == null)
				{
					actualCount = 0;
					enumerator = null;
					return VSConstants.E_FAIL;
				}

				foreach (IExpression var in locals)
					properties.Add(new DebugExpression(_helperObjects, null, var, _variableFormatter, _thread));
				_cachedLocals = properties;
			}
		}
		else if (guidFilter == PropertyGuids.RegistersGuid || guidFilter == PropertyGuids.RegistersAltGuid)
		{
			// A frame at level -1 gets no register list.
			if(_frame.Level == -1)
			{
				actualCount = 0;
				enumerator = null;
				return VSConstants.E_FAIL;
			}

			// addrFilter is forwarded as the argument of GetChildren; EnumChildren passes its
			// radix in this position.
			var registersV = _variableFormatter.GetChildren((int)addrFilter);

			WarningTimer?.MarkPending();

			if (registersV.registers == null)
			{
				actualCount = 0;
				enumerator = null;
				return VSConstants.E_FAIL;
			}

			// cpu_64b receives every register unsorted and is shown only when neither the x86 nor
			// the ARM grouping found anything; the other groups are filled by name below.
			RegisterGroup cpu_64b = CreateVirtualProperty("CPU");
			RegisterGroup cpu = CreateVirtualProperty("CPU");
			RegisterGroup cpu_segments_32b = CreateVirtualProperty("CPU Segments");
			RegisterGroup fpu = CreateVirtualProperty("FP");
			RegisterGroup mmx = CreateVirtualProperty("MMX");
			RegisterGroup xmm = CreateVirtualProperty("XMM");
			RegisterGroup cpu_control = CreateVirtualProperty("Control Registers");
			RegisterGroup cpu_debug = CreateVirtualProperty("Debug Registers");
			RegisterGroup cpu_protected = CreateVirtualProperty("Protected Mode Registers");
			RegisterGroup cpu_more = CreateVirtualProperty("Other Registers");
			RegisterGroup arm_user = CreateVirtualProperty("CPU");
			RegisterGroup neon_raw = CreateVirtualProperty("NEON (Raw)");
			RegisterGroup neon_d = CreateVirtualProperty("NEON (64-Bit Floating Point)");
			RegisterGroup neon_s = CreateVirtualProperty("NEON (32-Bit Floating Point)");
			RegisterGroup neon_u64 = CreateVirtualProperty("NEON (64-Bit Unsigned Integers)");

			// Each register goes first to the flat group, then to exactly one named group chosen
			// by the first matching rule; unmatched names fall to "Other Registers", and empty
			// names go only to the flat group.
			foreach (var reg in registersV.registers.EnsureNotNull())
			{
				cpu_64b.AddRegister(reg.Name, reg.Value, WarningTimer.ClearPending);
				var sink = cpu_more;

				var name = reg.Name;
				if (!string.IsNullOrEmpty(name))
				{
					// ARM rules: r-prefixed names, sp, lr, pc and the status registers go to the
					// user group before the s/q/d test, so "sp" is not taken as a NEON register.
					if (registersV.arch == MiSession.RegisterLayout.Arm)
					{
						if (name[0] == 'r' || (name[0] == 's' && name[1] == 'p') || (name[0] == 'l' && name[1] == 'r') ||
							(name[0] == 'p' && name[1] == 'c') || name == "cpsr" || name == "apsr" || name == "fpscr" || name == "fps")
							sink = arm_user;
						else if (name[0] == 's' || name[0] == 'q' || name[0] == 'd')
							sink = neon_raw;
					}
					else
					{
						// x86 rules are tested in order and the first match wins: three-letter e/r
						// names ending in x, i or p (eax, rsi, rip) are general registers, and
						// two-letter names ending in s are segments, checked before the f rule so
						// "fs" lands in segments, not FP.
						if (name.Length == 3 && (name[0] == 'e' || name[0] == 'r') && (name[2] == 'x' || name[2] == 'i' || name[2] == 'p'))
							sink = cpu;
						else if (name.Length == 3 && name[1] == 'f' && name[2] == 'l')
							sink = cpu;
						else if (name.Length == 2 && name[1] == 's')
							sink = cpu_segments_32b;
						else if (name.Length == 2 && name[0] == 't' && name[1] == 'r')
							sink = cpu_protected;
						else if (name.Length == 3 && name[0] == 'm' && name[1] == 'm')
							sink = mmx;
						else if (name.Length == 4 && name[0] == 'x' && name[1] == 'm' && name[2] == 'm')
							sink = xmm;
						else if (name.Length == 3 && name[0] == 'c' && name[1] == 'r')
							sink = cpu_control;
						else if (name.Length == 3 && name[0] == 'd' && name[1] == 'r')
							sink = cpu_debug;
						else if (name.Length == 4 && name[1] == 'd' && name[2] == 't')
							sink = cpu_protected;
						else if (name[0] == 'f' || (name.Length == 3 && name[0] == 's' && name[1] == 't'))
							sink = fpu;
						else if (name == "mxcsr")
							sink = mmx;
					}

					sink.AddRegister(reg.Name, reg.Value, WarningTimer.ClearPending);
					// NEON registers also get three reformatted copies, one for each numeric view.
					if (sink == neon_raw)
					{
						neon_d.AddRegister(reg.Name, FormatValue(reg.Value), WarningTimer.ClearPending);
						neon_s.AddRegister(reg.Name, FormatValueBytes(reg.Value), WarningTimer.ClearPending);
						neon_u64.AddRegister(reg.Name, FormatValueWords(reg.Value), WarningTimer.ClearPending);
					}
				}
			}

			// A non-empty CPU group marks an x86 layout; the list order below is the display
			// order.
			if (cpu.ChildCount > 0)
			{
				var propertyGroups = new List<RegisterGroup> { cpu, cpu_segments_32b, fpu, mmx, xmm, cpu_control, cpu_debug, cpu_protected, cpu_more };

				// The presence of "rax" decides whether the register set is treated as 64-bit.
				bool is64 = cpu.registers.FirstOrDefault(v => v.shortName == "rax") != null;

				if (is64)
				{
					// Numbered registers such as r8 or r8d fell to "Other Registers" under the
					// rules above; they are moved into CPU so the sub-register matching below can
					// see them.
					var high32bit = cpu_more.registers.Where(v => v.shortName.Length >= 2 && v.shortName[0] == 'r' && char.IsNumber(v.shortName[1])).ToArray();
					cpu.registers.AddRange(high32bit);
					foreach (var hi in high32bit)
						cpu_more.registers.Remove(hi);

					var small_regs = cpu.registers.Select(v => v.shortName).Where(v => v.StartsWith("r")).ToHashSet();
					// 32-bit views whose 64-bit register is present move to a separate group:
					// "eax" when "rax" exists, and "r8d" when "r8" exists.
					var to_move = cpu.registers.Where(r => (r.shortName.StartsWith("e") && small_regs.Contains("r" + r.shortName.Substring(1))) || (r.shortName.StartsWith("r") && r.shortName.EndsWith("d") && small_regs.Contains(r.shortName.Substring(0, r.shortName.Length - 1)))).ToArray();

					if (to_move.Length > 0)
					{
						var new32 = new RegisterGroup("CPU (32-bit)", this);
						foreach (var m in to_move)
						{
							cpu.registers.Remove(m);
							new32.registers.Add(m);
						}
						// The 32-bit group is shown right after CPU.
						propertyGroups.Insert(1, new32);
					}

					// Remaining byte, word and dword forms of a present 64-bit register, such as
					// r8l or r8w, are dropped from the grouped view; they stay only in the flat
					// group, which this branch does not show.
					var to_remove = cpu.registers.Where(r => (r.shortName.StartsWith("r")) && (r.shortName.EndsWith("l") || r.shortName.EndsWith("d") || r.shortName.EndsWith("w")) && small_regs.Contains(r.shortName.Substring(0, r.shortName.Length - 1))).ToArray();
					foreach (var r in to_remove)
						cpu.registers.Remove(r);
				}

				foreach (var g in propertyGroups)
				{
					if (g.ChildCount > 0)
						properties.Add(new DebugExpression(_helperObjects, null, g, _variableFormatter, _thread));
				}
			}
			else if (arm_user.ChildCount > 0)
			{
				// ARM display order: user registers, then the three NEON views, raw NEON and
				// everything else; empty groups are skipped.
				var propertyGroups = new[] { arm_user, neon_u64, neon_s, neon_d, neon_raw, cpu_more };
				foreach (var g in propertyGroups)
				{
					if (g.ChildCount > 0)
						properties.Add(new DebugExpression(_helperObjects, null, g, _variableFormatter, _thread));
				}
			}
			else
				properties.Add(new DebugExpression(_helperObjects, null, cpu_64b, _variableFormatter, _thread));
		}
		else
		{
			actualCount = 0;
			enumerator = null;
			return VSConstants.E_NOTIMPL;
		}

		actualCount = (uint)properties.Count;
		enumerator = DebugExpression.CreateEnumerator(properties, enumFlags, addrFilter);

		return VSConstants.S_OK;
	}

	/// <summary>
	/// Pseudo frames and frames at address 0 first try a source-based context from the file and
	/// line. If that fails, a pseudo frame gets E_FAIL, while a real frame at address 0 still gets
	/// an address-based context at address 0.
	/// </summary>
	public int GetCodeContext(out IDebugCodeContext2 ppCodeCxt)
	{
		if (_frame.IsPseudoFrame || _frame.Address == 0)
		{
			RawSourceLocation location = _frame.FileAndLine;
			IAbstractCodeLocation codeLocation = _helperObjects.ToAbstractCodeLocation(location);
			if(codeLocation != null)
			{
				ppCodeCxt = new CodeContext(_helperObjects, codeLocation);
				return VSConstants.S_OK;
			}
		}

		if (_frame.IsPseudoFrame)
		{
			ppCodeCxt = null;
			return VSConstants.E_FAIL;
		}

		ppCodeCxt = new DebugCodeContext(_helperObjects, _frame.Address, _frame, null, default(BreakpointLocationInfo));
		return VSConstants.S_OK;
	}

	/// <summary>
	/// The frame is its own debug property, so its locals and registers are reached through
	/// EnumChildren.
	/// </summary>
	public int GetDebugProperty(out IDebugProperty2 ppDebugProp)
	{
		ppDebugProp = this;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Always address-based, even for pseudo frames.
	/// </summary>
	public int GetDocumentContext(out IDebugDocumentContext2 ppCxt)
	{
		ppCxt = new DebugCodeContext(_helperObjects, _frame.Address, _frame, null, default(BreakpointLocationInfo));
		return VSConstants.S_OK;
	}

	public int GetExpressionContext(out IDebugExpressionContext2 ppExprCxt)
	{
		ppExprCxt = this;
		return VSConstants.S_OK;
	}

	public int GetInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, FRAMEINFO[] pFrameInfo)
	{
		// Only the first element of pFrameInfo is filled.
		pFrameInfo[0] = BuildFrameInfo(dwFieldSpec, (int)nRadix);
		return VSConstants.S_OK;

	}

	public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
	{
		DebugLanguageInfo info = _frame.GetLanguageNameAndGUID();
		pbstrLanguage = info.Name;
		pguidLanguage = info.GUID;
		return VSConstants.S_OK;
	}

	public int GetName(out string pbstrName)
	{
		// Without a function name the address is resolved through the symbol cache; a missing
		// session, cache or match gives "???".
		if (_frame.FunctionName != null)
			pbstrName = _frame.FunctionName;
		else
			pbstrName = _helperObjects?.GetOrCreateEmptySymbolCache()?.TryResolveAddress(_frame.Address, 0) ?? "???";
		return VSConstants.S_OK;
	}

	public int GetPhysicalStackRange(out ulong paddrMin, out ulong paddrMax)
	{
		// The range has no extent: both bounds are the frame address.
		paddrMin = paddrMax = _frame.Address;
		return VSConstants.S_OK;
	}

	public int GetThread(out IDebugThread2 ppThread)
	{
		ppThread = _thread;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Sets a field and its bit in m_dwValidFields only when the matching flag is in dwFieldSpec,
	/// so fields that were not requested keep their defaults.
	/// </summary>
	public FRAMEINFO BuildFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, int radix)
	{
		FRAMEINFO info = new FRAMEINFO();

		if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FRAME) != 0)
		{
			info.m_pFrame = this;
			info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FRAME;
		}

		IDebugModule module = _frame.OptionalModule;

		if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME) != 0)
		{
			if (_frame.FunctionName == null)
			{
				// For a frame without a symbol, a known module start gives module-relative text:
				// with start 0x400000 and address 0x401234 the name becomes the module's short
				// name followed by " + 0x1234".
				if(module != null && module.StartAddress != 0)
				{
					var offset = _frame.Address - module.StartAddress;
					info.m_bstrFuncName = string.Format("{0} + 0x{1:x}", module.ShortName, offset);
				}
				else if (_frame.ModuleName != null)
					info.m_bstrFuncName = _helperObjects.GetOrCreateEmptySymbolCache()?.TryResolveAddress(_frame.Address, 0) + string.Format(" (in {0})", _frame.ModuleName);
				else
					info.m_bstrFuncName = _helperObjects.GetOrCreateEmptySymbolCache()?.TryResolveAddress(_frame.Address, 0) ?? "???";
			}
			else
			{
				string name;
				// Module qualification produces "module!function" with StripExe applied to the
				// module name, unless the function name already contains "!".
				if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_MODULE) != 0 && _frame.ModuleName != null)
				{
					if (_frame.FunctionName.Contains("!"))
						name = string.Format("{0}", _frame.FunctionName);
					else
						name = string.Format("{0}!{1}", FileEditorResolver.StripExe(_frame.ModuleName), _frame.FunctionName);
				}
				else
				{
					name = _frame.FunctionName;
				}

				// Argument names and values are each included according to their own flag; an
				// empty hint adds no parentheses.
				var hint = _frame.BuildArgumentsHint((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_NAMES) != 0, (dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_VALUES) != 0);

				if (!string.IsNullOrEmpty(hint))
					name = name + "(" + hint + ")";

				info.m_bstrFuncName = name;
			}

			info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FUNCNAME;
		}

		if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_LANGUAGE) != 0)
		{
			// Only the language name is kept; the GUID is discarded, and the field is marked valid
			// only if a name came back.
			Guid unusedGuid = Guid.Empty;
			this.GetLanguageInfo(ref info.m_bstrLanguage, ref unusedGuid);
			if (info.m_bstrLanguage != null)
				info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_LANGUAGE;
		}


		if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO) != 0)
		{
			var finfo = _frame.FileAndLine.File;
			// The field is always marked valid; its value says whether the frame's file location
			// is valid.
			info.m_fHasDebugInfo = finfo.IsValid ? 1 : 0;
			info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO;
		}

		if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_MODULE) != 0)
		{
			info.m_bstrModule = _frame.ModuleName;
			info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_MODULE;
		}

		if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_DEBUG_MODULEP) != 0 && module != null)
		{
			info.m_pModule = _thread.DebuggerContext.ToAD7Module(module);
			info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUG_MODULEP;
		}

		// Pseudo frames are reported as annotated frames; other frames never set FIF_FLAGS.
		if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FLAGS) != 0 && _frame.IsPseudoFrame)
		{
			info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FLAGS;
			info.m_dwFlags = (uint)enum_FRAMEINFO_FLAGS_VALUES.FIFV_ANNOTATEDFRAME;
		}
		return info;
	}

	/// <summary>
	/// Runs an expression through the C++ language service at this frame's source position,
	/// returning null when no service is available.
	/// </summary>
	private string PreprocessExpression(string expr)
	{
		var service = VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.GetCppLanguageServiceInstance();
		if (service == null)
			return null;

		// The document position is fetched once and kept in fields; if no context comes back the
		// file name stays null and the lookup is tried again on the next call.
		if (_fileNameForPreprocessing == null)
		{
			IDebugDocumentContext2 ctx;
			GetDocumentContext(out ctx);
			if (ctx != null)
			{
				ctx.GetName(enum_GETNAME_TYPE.GN_FILENAME, out _fileNameForPreprocessing);
				TEXT_POSITION[] start = new TEXT_POSITION[1], end = new TEXT_POSITION[1];
				if (ctx.GetSourceRange(start, end) == VSConstants.S_OK)
					_lineNumberForPreprocessing = (int)start[0].dwLine;
			}
		}

		return service.TryPreprocessDebuggerExpression(expr, _fileNameForPreprocessing, _lineNumberForPreprocessing);
	}

	/// <summary>
	/// Pseudo-expressions are handled first and everything else is evaluated as code. Evaluation
	/// failures come back as a property carrying the error with S_OK; only a failed "$PREPROCESS:"
	/// returns E_FAIL.
	/// </summary>
	public int ParseText(string pszCode, enum_PARSEFLAGS dwFlags, uint dwRadix, out IDebugExpression2 ppExpr, out string pbstrError, out uint pichError)
	{
		if (pszCode?.StartsWith("$PREPROCESS:") == true)
		{
			try
			{
				pbstrError = null;
				pichError = 0;
				// 12 is the length of "$PREPROCESS:"; the rest is preprocessed and the result is
				// shown as a fixed value.
				var preprocessed = PreprocessExpression(pszCode.Substring(12));
				if (preprocessed == null)
					throw new Exception("Failed to preprocess expression");

				ppExpr = new DebugExpression(_helperObjects, null, new VirtualExpressionNode(pszCode, preprocessed), _variableFormatter, _thread);
				return VSConstants.S_OK;
			}
			catch (Exception ex)
			{
				pbstrError = ex.Message;
				pichError = (uint)pbstrError.Length;
				ppExpr = null;
				return VSConstants.E_FAIL;
			}
		}
		else if (pszCode == "$FRAMEANDTHREAD")
		{
			// Yields the frame level and the thread's FrameLevel joined by a colon, e.g. "2:1".
			ppExpr = new DebugExpression(_helperObjects, null, new VirtualExpressionNode(pszCode, string.Format("{0}:{1}", _frame.Level, _thread.FrameLevel)), _variableFormatter, _thread);
			pbstrError = null;
			pichError = 0;
			return VSConstants.S_OK;
		}
		else if (pszCode == "$TIMESTAMP")
		{
			// Yields the current local time of day as text.
			ppExpr = new DebugExpression(_helperObjects, null, new VirtualExpressionNode(pszCode, DateTime.Now.TimeOfDay.ToString()), _variableFormatter, _thread);
			pbstrError = null;
			pichError = 0;
			return VSConstants.S_OK;
		}

		string formatHint = null;
		// With format specifiers enabled, text after the first comma made only of letters and
		// spaces becomes the format hint: "x, hex" evaluates "x" with hint "hex", while "f(a, b)"
		// is left alone because ")" follows the comma.
		if (ServiceLocator.Instance.GetOptions().Common.Debug.SupportWatchFormatSpecifiers)
		{
			var comma = pszCode.IndexOf(',');
			if (comma != -1)
			{
				bool anyLetters = true;
				for (int i = comma + 1; i < pszCode.Length; i++)
					if (!char.IsLetter(pszCode[i]) && pszCode[i] != ' ')
						anyLetters = false;

				if (anyLetters)
				{
					formatHint = pszCode.Substring(comma + 1).Trim();
					pszCode = pszCode.Substring(0, comma).Trim();
				}
			}
		}

		try
		{
			// The evaluator receives PreprocessExpression as its fallback; a null result is turned
			// into an exception so it ends in the catch below.
			var expr = (_variableFormatter.CreateExpressionWithFallback(pszCode, (int)dwRadix, formatHint, PreprocessExpression)) ?? throw new Exception("Failed to evaluate " + pszCode);
			pbstrError = null;
			pichError = 0;

			ppExpr = new DebugExpression(_helperObjects, null, expr, _variableFormatter, _thread, formatHint);
			return VSConstants.S_OK;
		}
		catch (Exception ex)
		{
			// The error becomes the value of a DebugProperty so the watch entry can show it; the
			// call still returns S_OK with no error text.
			ppExpr = new DebugProperty(_thread, pszCode, ex.Message);
			pbstrError = null;
			pichError = 0;
			return VSConstants.S_OK;
		}
	}

	/// <summary>
	/// Used when the frame is treated as a property; the radix goes into EnumProperties' addrFilter
	/// position and the count is discarded.
	/// </summary>
	public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
	{
		uint dummy;
		return EnumProperties(dwFields, dwRadix, ref guidFilter, dwTimeout, out dummy, out ppEnum);
	}

	public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
	{
		ppDerivedMost = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
	{
		pExtendedInfo = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// Memory reads go through the session's symbol cache; without one, no memory object is
	/// returned.
	/// </summary>
	public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
	{
		var resolver = _helperObjects?.GetOrCreateEmptySymbolCache();
		if(resolver != null)
		{
			ppMemoryBytes = new MemoryBytes(resolver);
			return VSConstants.S_OK;
		}
		ppMemoryBytes = null;
		return VSConstants.E_FAIL;
	}

	public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
	{
		ppMemory = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetParent(out IDebugProperty2 ppParent)
	{
		ppParent = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// Only the type string "Stack frame" is supplied; other requested fields are left untouched.
	/// </summary>
	public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
	{
		if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
		{
			pPropertyInfo[0].bstrType = "Stack frame";
			pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
		}

		return VSConstants.S_OK;
	}

	public int GetReference(out IDebugReference2 ppReference)
	{
		ppReference = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetSize(out uint pdwSize)
	{
		pdwSize = 0;
		return VSConstants.E_NOTIMPL;
	}

	public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// Delegates the assignment to this frame's evaluator.
	/// </summary>
	public void SetExpressionValue(string expr, string format)
	{
		_variableFormatter.AssignValue(expr, format);
	}

	public int ThreadId { get { return _thread.FrameLevel; } }
	public int Level { get { return _frame.Level; } }
}
