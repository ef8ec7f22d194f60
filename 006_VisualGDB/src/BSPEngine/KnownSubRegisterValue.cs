namespace BSPEngine
{
	/// <summary>
	/// The name of one value of a bit field.
	/// </summary>
	public class KnownSubRegisterValue
	{
		public string Name;
	}
}
