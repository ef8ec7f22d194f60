/*
 * Turns expressions into GDB MI variable objects, asks the debugger for expression completions and
 * builds a variable from the pending result variable. CompleteExpression keeps a nullable
 * initialized flag: it is null until the first reply, then true if a matches list came back or
 * false otherwise, and once false it stops further -complete calls.
 */
using System;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using MeldeTia;

public partial class DebuggerSession : GdbSessionBase
{
	internal VariableObject CreateVariable(string c, GdbSession.ThreadContext a, int d, out string e, string b = null)
	{
		MiResultParser.MiRecord am;
		string ap;

		DeletePendingVariables();
		e = null;

		string ae = c;
		// Embedded double quotes are escaped only when Version.IsTagged is false, so the expression stays
		// inside the quoted MI argument.
		if (!Version.IsTagged)
			ae = ae.Replace("\"", "\\\"");

		if ((am = ExecuteFrameSensitiveCommand2(string.Format("-var-create - * \"{0}\"", ae), a, d, out e, true, true)) == null)
			return null;

		if (am.Payload == "done" && am.Results != null)
		{
			// The MI-assigned name identifies the object, while the shown name is b when given,
			// else the expression c.
			if ((ap = am.Results.GetValueText("name")) != null)
				return new VariableObject(this, ap, b != null ? b : c, true, a, d, am.Results)
				{
					Info = { Name = am.Results.GetValueText("value"), DetailValue = am.Results.GetValueText("type"), ChildInfo = new ChildCount(am.Results) }
				};

			return null;
		}

		// Any reply that is not done with results leaves the debugger's msg text in e and returns
		// null.
		if (am.Results != null)
			e = am.Results.GetValueText("msg");

		return null;
	}

	public string[] CompleteExpression(string a)
	{
		MiResponse ap;
		MiResultParser.MiList bb;
		if (initialized == false || (ap = ExecuteCommand("-complete \"{0}\"", a)) == null)
			return null;

		if ((bb = ParseCommandResult(ap, true, false)?.GetResult("matches") as MiResultParser.MiList) != null)
		{
			if (initialized == null)
				initialized = true;

			if (bb.Items == null)
				return null;

			return bb.Items.ArraySelect(x5 => x5.AsString());
		}
		else
		{
			if (initialized == null)
				initialized = false;
			return null;
		}
	}

	public VariableObject CreateFromPending()
	{
		var ae = ResultVariable;
		// Runs in the pending result's thread at frame 0 and passes ReturnedValueMarker.
		return ae.Variable == null ? null : RunCommandWithCode(ae.Variable, ae.ThreadId, 0, out var am, ReturnedValueMarker);
	}
}
