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

		int ThreadID { get; }

		/// <summary>
		/// The local variables of the frame; null when the debugger could not list them.
		/// </summary>
		VisualGDBExpressions.IExpression[] GetLocals();

		/// <summary>
		/// The argument list shown after the function name in the call stack, with names, values or
		/// both.
		/// </summary>
		string BuildArgumentsHint(bool includeNames, bool includeValues);

		/// <summary>
		/// Creates an expression object evaluated in this frame; expressionID tells apart objects made
		/// from the same text. Returns null and sets error when the expression is invalid.
		/// </summary>
		object CreateExpressionObject(string expression, string expressionID, out string error);
	}
}
