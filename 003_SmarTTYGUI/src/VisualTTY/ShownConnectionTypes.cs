namespace VisualTTY
{
	/// <summary>
	/// Which kinds of connections the connection list shows. A value type, so that each list
	/// keeps its own choice.
	/// </summary>
	public struct ShownConnectionTypes
	{
		public bool SSH;
		public bool Telnet;
		public bool Serial;
	}
}
