namespace BSPEngine
{
	/// <summary>
	/// The command line of a debug method's tool (its GDB stub), as a debug package describes it:
	/// a template whose $$...$$ placeholders are filled from the configured properties, and the
	/// properties the user can set for it.
	/// </summary>
	public class DynamicToolArguments
	{
		public string Template;
		public PropertyList Properties;

		public override string ToString() => Template;
	}
}
