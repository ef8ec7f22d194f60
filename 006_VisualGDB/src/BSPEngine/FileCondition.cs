namespace BSPEngine
{
	/// <summary>
	/// A file of a BSP or framework that a project gets only when the condition holds.
	/// </summary>
	public class FileCondition
	{
		public string FilePath;
		public Condition ConditionToInclude;
	}
}
