using System.Collections.Generic;
using System.IO;
using ZalmeZa.ELFParser.DwarfConstants;

/// <summary>
/// One abbreviation table of .debug_abbrev: for each code, the tag of the entries that use it,
/// whether they have children and the attributes with their forms.
/// </summary>
public class ArrangedDIEs
{
	public class Abbreviation
	{
		public uint Tag;
		public bool HasChildren;
		public AttributeSpec[] Attributes;
	}

	public struct AttributeSpec
	{
		public dwarf_attribute Attribute;
		public dwarf_form Form;
		/// <summary>
		/// The value of a DW_FORM_implicit_const attribute, kept in the table rather than the entry.
		/// </summary>
		public long ImplicitConst;
	}

	private readonly Dictionary<uint, Abbreviation> _byCode = new Dictionary<uint, Abbreviation>();

	/// <summary>
	/// The abbreviation with the given code, or null.
	/// </summary>
	public Abbreviation Find(uint code)
	{
		Abbreviation result;
		_byCode.TryGetValue(code, out result);
		return result;
	}

	/// <summary>
	/// Reads the table that starts at offset, up to its terminating zero code (or the end of the
	/// section).
	/// </summary>
	public static ArrangedDIEs EnumeratePossiblyRecursiveDIEs(ObjectFile.BinaryReadHelper r, ulong offset)
	{
		var result = new ArrangedDIEs();
		r.Position = (long)offset;
		while (!r.EndOfStream)
		{
			uint code = r.ReadULEB128();
			if (code == 0)
				break;
			var abbreviation = new Abbreviation { Tag = r.ReadULEB128(), HasChildren = r.ReadByte() != 0 };
			var attributes = new List<AttributeSpec>();
			for (;;)
			{
				uint attribute = r.ReadULEB128(), form = r.ReadULEB128();
				if (attribute == 0 && form == 0)
					break;
				// Vendor forms (GNU split DWARF) do not fit the standard form codes.
				if (form > byte.MaxValue)
					throw new InvalidDataException(string.Format("Unsupported DWARF form 0x{0:x} in abbreviation {1}", form, code));
				var spec = new AttributeSpec { Attribute = (dwarf_attribute)attribute, Form = (dwarf_form)form };
				if (spec.Form == dwarf_form.DW_FORM_implicit_const)
					spec.ImplicitConst = ReadSignedLEB128(r);
				attributes.Add(spec);
			}
			abbreviation.Attributes = attributes.ToArray();
			result._byCode[code] = abbreviation;
		}
		return result;
	}

	internal static long ReadSignedLEB128(ObjectFile.BinaryReadHelper r) => (long)ObjectFile.BinaryReadHelper.DecodeLEB128(r.ReadByte, true);
}
