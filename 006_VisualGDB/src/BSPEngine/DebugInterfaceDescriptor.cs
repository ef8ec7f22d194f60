namespace BSPEngine
{
	/// <summary>
	/// A kind of debug interface (a probe model) that a debug method can work through, as the
	/// debug package lists it: the ID that settings remember and the name shown to the user.
	/// </summary>
	public class DebugInterfaceDescriptor
	{
		public string ID;
		public string Name;

		public override string ToString() => Name ?? ID;
	}
}
