namespace BSPEngine
{
	/// <summary>
	/// The registers of one peripheral.
	/// </summary>
	public class HardwareRegisterSet
	{
		public string UserFriendlyName;
		/// <summary>
		/// The expression of the peripheral's structure in the device headers (e.g. "GPIOA->"); a
		/// register is named by this prefix and its name.
		/// </summary>
		public string ExpressionPrefix;
		public HardwareRegister[] Registers;

		public override string ToString() => UserFriendlyName;
	}
}
