namespace BSPEngine
{
	/// <summary>
	/// Where a BSP lies, before its BSP.xml is read.
	/// </summary>
	public class BSPSummary
	{
		public readonly string Directory;

		public BSPSummary(string directory)
		{
			Directory = directory;
		}
	}
}
