/*
 * A unit test target with its paths and its test framework.
 */
namespace VisualGDB.Backend.Subsystems
{
	public class UnitTestTargetInfo
	{
		public string RawPath;
		public string ShortName;
		public string DeployedPath;
		public TestFrameworkReference TestFramework;
		/// <summary>
		/// For ShortName "app", Suffix is "-app".
		/// </summary>
		public string Suffix => "-" + ShortName;
		public override string ToString() => ShortName;
	}
}
