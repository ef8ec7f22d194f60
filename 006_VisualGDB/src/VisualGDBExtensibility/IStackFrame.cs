namespace VisualGDBExtensibility
{
	/// <summary>
	/// One frame of a thread's call stack.
	/// </summary>
	public interface IStackFrame
	{
		ulong Address { get; }
		string FunctionName { get; }
		string ModuleName { get; }

		/// <summary>
		/// 0 is the innermost frame; -1 marks a frame that is not part of the real stack.
		/// </summary>
		int Level { get; }

		/// <summary>
		/// A frame shown for information (e.g. a marker between stacks) that has no code behind it.
		/// </summary>
		bool IsPseudoFrame { get; }

		RawSourceLocation FileAndLine { get; }

		/// <summary>
		/// The module the frame's code is in, when known.
		/// </summary>
		IDebugModule OptionalModule { get; }

		DebugLanguageInfo GetLanguageNameAndGUID();
	}
}
