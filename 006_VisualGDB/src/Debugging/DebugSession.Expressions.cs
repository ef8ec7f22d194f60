using VisualGDBExpressions;

/// <summary>
/// The expressions the session itself holds, which the evaluators of its stack frames offer before
/// asking gdb for a new variable object.
/// </summary>
public partial class DebugSession
{
	/// <summary>
	/// "[returned value]": the value that the function the last step out of finished returned (gdb's
	/// result variable); null for any other name, or when no function has returned a value.
	/// </summary>
	public IExpression CreateExpression(string name)
	{
		if (name != DebuggerSession.ReturnedValueMarker || Debugger == null)
			return null;
		var variable = Debugger.CreateFromPending();
		return variable == null ? null : new ExpressionEvaluator(new TypedefResolver(this), this, variable, false, name, name);
	}

	/// <summary>Resolves the typedefs of the session's expressions through gdb.</summary>
	class TypedefResolver : IExpressionEvaluator2
	{
		readonly DebugSession _Session;

		public TypedefResolver(DebugSession session)
		{
			_Session = session;
		}

		public string TryResolveTypedef(string typeName) => _Session.Debugger?.ResolveTypedef(typeName);
	}
}
