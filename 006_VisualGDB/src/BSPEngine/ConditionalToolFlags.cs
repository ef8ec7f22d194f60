namespace BSPEngine
{
	/// <summary>
	/// Flags a BSP adds only when the condition holds.
	/// </summary>
	public class ConditionalToolFlags
	{
		public Condition FlagCondition;
		public ToolFlags Flags;
	}
}
