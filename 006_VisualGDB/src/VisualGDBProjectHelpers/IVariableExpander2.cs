namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Takes the build variables ($(Name)) that a project's settings define.
	/// </summary>
	public interface IVariableExpander2
	{
		void AddVariable(string name, string value);
	}
}
