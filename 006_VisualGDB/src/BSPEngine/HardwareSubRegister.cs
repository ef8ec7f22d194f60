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

		public override string ToString() => Name;
	}

}
