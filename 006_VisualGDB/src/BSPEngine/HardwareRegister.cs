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
		HardwareSubRegister[] _SubRegisters;

		/// <summary>
		/// The register's fields; each field given here gets this register as its ParentRegister.
		/// </summary>
		public HardwareSubRegister[] SubRegisters
		{
			get { return _SubRegisters; }
			set
			{
				_SubRegisters = value;
				if (value != null)
					foreach (var subRegister in value)
						if (subRegister != null)
							subRegister.ParentRegister = this;
			}
		}
		/// <summary>
		/// How to read and write a register that is not memory-mapped (a CPU register).
		/// </summary>
		public HardwareRegisterExtension Extension;

		string _GDBExpression;

		/// <summary>
		/// The expression GDB reads the register with. Unless one was set (a register catalog sets
		/// its own, with the type names the target's debug info uses), it is the address cast to an
		/// unsigned type of the register's size.
		/// </summary>
		[XmlIgnore]
		public string GDBExpression
		{
			set { _GDBExpression = value; }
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
