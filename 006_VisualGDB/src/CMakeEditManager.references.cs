internal partial class CMakeEditManager
{
	/// <summary>
	/// The reference lists of a target (its target_link_libraries and similar statements) as the
	/// target's rule names them; the default value stands for a target whose references cannot be
	/// edited.
	/// </summary>
	public struct TargetReferenceSet
	{
		public ProjectModel.BuildTarget Target;
		public ArgumentModel.ICommandSet[] Properties;
	}
}
