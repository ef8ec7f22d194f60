/*
 * Holds three directory path strings in one value type; all are null by default.
 */
namespace BSPEngine
{
	public struct SystemDirectories
	{
		public string Base, TestFWBase, EFPBase;
	}
}
