using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// A bit field of a register.
	/// </summary>
	public class HardwareSubRegister
	{
		public string Name;
		public int FirstBit;
		public int SizeInBits;
		/// <summary>
		/// Names of the field's values, indexed by value.
		/// </summary>
		public KnownSubRegisterValue[] KnownValues;
		/// <summary>
		/// The register the field belongs to; set when the register's field list is assigned and when
		/// a register catalog is loaded, not stored.
		/// </summary>
		[XmlIgnore]
		[Newtonsoft.Json.JsonIgnore]
		[System.NonSerialized]
		public HardwareRegister ParentRegister;

		public override string ToString() => Name;
	}

}
