using System.ComponentModel;

namespace VisualTTY
{
	/// <summary>
	/// The order of the saved connections in the connection list.
	/// </summary>
	public enum ConnectionSortMode
	{
		[Description("By name")]
		ByName,
		[Description("Most recently used first")]
		ByLastActivityTime,
	}
}
