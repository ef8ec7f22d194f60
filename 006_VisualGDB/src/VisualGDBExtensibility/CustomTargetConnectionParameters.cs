namespace VisualGDBExtensibility
{
	/// <summary>
	/// What a custom target factory gets to connect with: the text that the remote host setting
	/// holds in place of a host name.
	/// </summary>
	public class CustomTargetConnectionParameters
	{
		public readonly string Parameter;

		public CustomTargetConnectionParameters(string parameter)
		{
			Parameter = parameter;
		}
	}
}
