/// <summary>Options of the package's SSH sessions.</summary>
public static class SshOptions
{
	/// <summary>
	/// Timing of PTY requests, in milliseconds: an extra delay before each request (a) and the
	/// minimal delay between two consecutive requests (b).
	/// </summary>
	public class SshTimingOptions
	{
		public int a;
		public int b;

		/// <summary>The extra delay before each request (a), as the settings name it.</summary>
		public int FirstValue { get => a; set => a = value; }
		/// <summary>The minimal delay between two requests (b), as the settings name it.</summary>
		public int SecondValue { get => b; set => b = value; }
	}
}
