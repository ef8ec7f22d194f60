/*
 * One environment variable, passed in arrays with commands to custom targets.
 */
namespace VisualGDBExtensibility
{
	public struct EnvironmentVariableRecord
	{
		public string Key;
		public string Value;
	}
}
