using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// A memory-mapped register of a device, as its register list describes it.
	/// </summary>
	public class HardwareRegister
	{
		public string Name;
		/// <summary>
		/// The address as hex text ("0x40021000").
		/// </summary>
		public string Address;
		public int SizeInBits;
		public bool ReadOnly;
		public HardwareSubRegister[] SubRegisters;
		/// <summary>
		/// How to read and write a register that is not memory-mapped (a CPU register).
		/// </summary>
		public HardwareRegisterExtension Extension;

		string _GDBExpression;

		/// <summary>
		/// The expression gdb reads the register with: the one set (e.g. by the register catalog
		/// with the target's type names), else a dereference of the address by the register size.
		/// </summary>
		[XmlIgnore]
		public string GDBExpression
		{
			set => _GDBExpression = value;
			get
			{
				if (_GDBExpression != null)
					return _GDBExpression;
				string type;
				if (SizeInBits <= 8)
					type = "unsigned char";
				else if (SizeInBits <= 16)
					type = "unsigned short";
				else if (SizeInBits <= 32)
					type = "unsigned int";
				else
					type = "unsigned long long";
				return $"*(({type} *){Address})";
			}
		}

		public override string ToString() => Name;
	}
}
