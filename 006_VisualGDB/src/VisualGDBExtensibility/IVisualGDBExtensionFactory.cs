namespace VisualGDBExtensibility
{
	/// <summary>
	/// Marks the class of a project extension assembly that the project context creates, through
	/// its public parameterless constructor, when the project settings name that assembly.
	/// </summary>
	public interface IVisualGDBExtensionFactory
	{
	}
}
