namespace BSPEngine
{
	/// <summary>
	/// One place a package can be downloaded from. A package lists several of these; they are
	/// tried in order until one works.
	/// </summary>
	public class URLWithParameters
	{
		public string URL;

		public static URLWithParameters[] FromSingleURL(string url) => new[] { new URLWithParameters { URL = url } };

		public override string ToString() => URL;
	}
}
