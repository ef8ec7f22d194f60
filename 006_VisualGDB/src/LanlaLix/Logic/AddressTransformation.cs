namespace LanlaLix.Logic
{
	/// <summary>
	/// Adjusts the address of an RTOS object before it is traced, e.g. from a handle to the
	/// control block that lies at a fixed offset from it.
	/// </summary>
	public class AddressTransformation
	{
		public long Offset;

		public void Apply(ref ulong address)
		{
			address = unchecked((ulong)((long)address + Offset));
		}
	}
}
