using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Where a variable lives, as worked out from its DWARF location: at a fixed address, in a
/// register, or at an offset from a register, optionally after the operations of a call frame
/// rule. IsLocal marks variables found relative to their function's frame.
/// </summary>
public class LocationDescription
{
	/// <summary>A step applied to the base before the offset (e.g. the CFA rule of a frame).</summary>
	public abstract class LocationOperation
	{
		/// <summary>Computes the call frame address by the rule of the CFI row for the code address.</summary>
		public class CfaRuleOperation : LocationOperation
		{
			/// <summary>The CFI row's CFA rule (register and offset).</summary>
			public readonly object Rule;

			public CfaRuleOperation(object rule)
			{
				Rule = rule;
			}

			public override string ToString() => "CFA(" + Rule + ")";
		}
	}

	/// <summary>
	/// Collects a location while it is translated: a DWARF expression sets the kind and values, and
	/// a frame-based location is then rewritten to a register-relative or CFA-based one.
	/// </summary>
	public class LocationBuilder
	{
		public enum FrameBaseKind
		{
			/// <summary>Nothing known yet.</summary>
			None,
			/// <summary>A fixed address (Address).</summary>
			Address,
			/// <summary>The value is in a register (Register).</summary>
			Register,
			/// <summary>At Offset from the value of Register.</summary>
			RegisterRelative,
			/// <summary>At Offset from the function's frame base, not resolved yet.</summary>
			FrameBase,
			/// <summary>At Offset from the call frame address, not resolved yet.</summary>
			CallFrameAddress,
		}

		readonly List<LocationOperation> _Operations = new List<LocationOperation>();

		public FrameBaseKind Type { get; private set; }
		public ulong Address;
		public int Register;
		public long Offset;
		/// <summary>Offset of a DWARF expression that computes the frame base, or 0 for none.</summary>
		public long FrameBaseEvaluator { get; private set; }

		public void Set(FrameBaseKind type)
		{
			Type = type;
		}

		public void SetFrameBaseEvaluator(long expression)
		{
			FrameBaseEvaluator = expression;
		}

		public void AddOperation(LocationOperation operation)
		{
			_Operations.Add(operation);
		}

		/// <summary>
		/// The final location, or null while it still depends on an unresolved frame base or CFA.
		/// </summary>
		public LocationDescription Build()
		{
			if (Type == FrameBaseKind.None || Type == FrameBaseKind.FrameBase || (Type == FrameBaseKind.CallFrameAddress && _Operations.Count == 0))
				return null;
			return new LocationDescription(Type, Address, Register, Offset, FrameBaseEvaluator, _Operations.ToArray());
		}

		public override string ToString() => Describe(Type, Address, Register, Offset, _Operations);
	}

	public readonly LocationBuilder.FrameBaseKind Kind;
	public readonly ulong Address;
	public readonly int Register;
	public readonly long Offset;
	public readonly long FrameBaseEvaluator;
	public readonly LocationOperation[] Operations;
	public bool IsLocal;

	LocationDescription(LocationBuilder.FrameBaseKind kind, ulong address, int register, long offset, long frameBaseEvaluator, LocationOperation[] operations)
	{
		Kind = kind;
		Address = address;
		Register = register;
		Offset = offset;
		FrameBaseEvaluator = frameBaseEvaluator;
		Operations = operations;
	}

	static string Describe(LocationBuilder.FrameBaseKind kind, ulong address, int register, long offset, IEnumerable<LocationOperation> operations)
	{
		string ops = string.Join("", operations.Select(o => o + " "));
		switch (kind)
		{
			case LocationBuilder.FrameBaseKind.Address:
				return $"[0x{address:x8}]";
			case LocationBuilder.FrameBaseKind.Register:
				return $"r{register}";
			case LocationBuilder.FrameBaseKind.RegisterRelative:
				return $"{ops}[r{register}{offset:+0;-0}]";
			case LocationBuilder.FrameBaseKind.FrameBase:
				return $"[fb{offset:+0;-0}]";
			case LocationBuilder.FrameBaseKind.CallFrameAddress:
				return $"{ops}[cfa{offset:+0;-0}]";
			default:
				return "(unknown)";
		}
	}

	public override string ToString() => Describe(Kind, Address, Register, Offset, Operations) + (IsLocal ? " (local)" : "");
}
