namespace VisualGDBExtensibility
{
	/// <summary>
	/// The project's $(Name) variables as a plugin sees them.
	/// </summary>
	public interface IVisualGDBVariables
	{
		/// <summary>
		/// Replaces every $(Name) reference in the text with the variable's value.
		/// </summary>
		string ExpandVariables(string text);

		string GetVariableValue(string name);

		void AddVariable(string name, string value);
	}
}
