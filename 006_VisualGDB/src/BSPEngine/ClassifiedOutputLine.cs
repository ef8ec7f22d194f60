namespace BSPEngine
{
	/// <summary>
	/// How a line of a tool's console output is shown (normal, info, warning or error).
	/// </summary>
	public struct ClassifiedOutputLine
	{
		public ClassifiedLineKind Kind;
	}
}
