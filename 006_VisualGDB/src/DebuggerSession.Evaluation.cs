/*
 * Lists a frame's local variables and evaluates expressions through gdb's machine interface.
 * Listing locals first deletes invalidated variable objects, then sends a stack-list command and
 * turns each returned name into a variable object; on frame 0 a pending result variable is put
 * first. All expression evaluation goes through EvaluateCore and reads the "value" field,
 * including the program-counter reads and writes via "$pc". A variable's type is queried once with
 * -var-info-type and then cached on its info.
 */
using GDBController;
using MeldeTia.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class DebuggerSession : GdbSessionBase
{
	public List<VariableObject> ListLocals(int threadId, int frame)
	{
		MiResultParser.MiNamedValue namedValue;
		string varId;
		this.DeletePendingVariables();
		// With the feature flag set, -stack-list-variables is sent, otherwise -stack-list-locals;
		// the same word is the result key read below.
		string text = (!this.Settings.Features.ListLocalsSupported ? "locals" : "variables");
		MiResultParser.MiRecord record = this.ExecuteFrameCommand($"-stack-list-{text} 0", GdbSession.ThreadContext.FromExplicitId(threadId), frame, false, false);
		if (record == null)
		{
			// A failed command returns null, which callers can tell apart from an empty list.
			return null;
		}
		IEnumerable<MiResultParser.MiValue> items = record.Results.GetItemsByPath(text);
		VariableObject resultVariable = null;
		// The pending result variable is attached only to the innermost frame of the thread it was
		// recorded for.
		if (frame == 0 && this.ResultVariable.Variable != null && this.ResultVariable.ThreadId == threadId)
		{
			resultVariable = this.CreateFromPending();
		}
		List<VariableObject> variableObjects = new List<VariableObject>();
		if (resultVariable != null)
		{
			variableObjects.Add(resultVariable);
		}
		foreach (MiResultParser.MiValue item in items.EnsureNotNull<MiResultParser.MiValue>())
		{
			string name = null;
			// A list item may be a bare name=value pair or a tuple with a name field, so both
			// shapes are read.
			if (item is MiResultParser.MiNamedValue)
			{
				namedValue = (MiResultParser.MiNamedValue)item;
				if (namedValue.Name == "name")
				{
					name = namedValue.Value.AsString();
				}
			}
			MiResultParser.MiTuple tuple = item as MiResultParser.MiTuple;
			if (tuple != null)
			{
				name = tuple.GetValueText("name");
			}
			if (name != null)
			{
				VariableObject variableObject = this.RunCommandWithCode(name, threadId, frame, out varId, null);
				if (variableObject != null)
				{
					variableObjects.Add(variableObject);
				}
			}
		}
		return variableObjects;
	}
	public string EvaluateExpression(string expression, int threadId, int frame, bool flag = true)
	{
		string varId = null;
		return this.EvaluateCore(expression, GdbSession.ThreadContext.FromExplicitId(threadId), frame, out varId, flag);
	}
	public string EvaluateExpressionInThread(string expression, ThreadId thread, int frame, bool flag = true)
	{
		string varId = null;
		return this.EvaluateCore(expression, GdbSession.ThreadContext.FromThreadRef(thread), frame, out varId, flag);
	}
	public string EvaluateExpressionRaw(string expression, int threadId, int frame, out string varId, bool flag = true)
	{
		return this.EvaluateCore(expression, GdbSession.ThreadContext.FromExplicitId(threadId), frame, out varId, flag);
	}
	internal string EvaluateCore(string expression, GdbSession.ThreadContext context, int frame, out string varId, bool flag = true)
	{
		MiResultParser.MiRecord record;
		if (!this.Version.IsTagged)
		{
			// Backslashes are escaped before quotes so the added quote escapes aren't doubled; for
			// example a"b\c becomes a\"b\\c inside the quoted argument.
			expression = expression.Replace("\\", "\\\\").Replace("\"", "\\\"");
		}
		if ((record = this.ExecuteFrameSensitiveCommand2(string.Format("-data-evaluate-expression \"{0}\"", expression), context, frame, out varId, flag, true)) != null)
		{
			return record.Results.GetValueText("value");
		}
		return null;
	}
	internal override ulong ResolvePc(GdbSession.ThreadContext context)
	{
		string str;
		// When the result can't be parsed as an address, 0 is returned.
		if (!GDBWorkaroundDatabase.ParseAddr(this.EvaluateCore("$pc", context, -1, out str, true), out ulong address))
		{
			return 0;
		}
		return address;
	}
	public ulong GetProgramCounterAt(int threadId)
	{
		return this.ResolvePc(GdbSession.ThreadContext.FromExplicitId(threadId));
	}
	/// <summary>
	/// Sets the current thread's next statement by writing the address to $pc; false when gdb
	/// refused the assignment.
	/// </summary>
	public bool WriteValueAt(ulong address)
	{
		return this.EvaluateExpression(string.Format("$pc=0x{0:x}", address), -1, -1) != null;
	}
	public void DeletePendingVariables()
	{
		List<string> list = new List<string>();
		lock (this.sourceEntries)
		{
			// The decrement after RemoveAt keeps the index on the element that shifted into the
			// removed slot.
			for (int i = 0; i < this.sourceEntries.Count; i++)
			{
				if (this.sourceEntries[i].Invalidated)
				{
					list.Add(this.sourceEntries[i].Name);
					this.sourceEntries.RemoveAt(i--);
				}
			}
		}
		// The delete commands run after the lock is released, so the gdb round trips don't hold
		// sourceEntries locked.
		string[] array = list.ToArray();
		foreach (string name in array)
		{
			ExecuteCommand("-var-delete {0}", new object[1] { name });
		}
	}
	public string GetVariableType(VariableObject v)
	{
		MiResultParser.MiRecord record;
		if (v.Info.DetailValue != null)
		{
			return v.Info.DetailValue;
		}
		record = this.ParseCommandResult(ExecuteCommand("-var-info-type {0}", new object[1] { v.DisplayName }), true, false);
		// Any payload other than "done" yields null and leaves the cache empty, so the next call
		// queries again.
		if (record == null || record.Results == null || !(record.Payload == "done"))
		{
			return null;
		}
		return v.Info.DetailValue = record.Results.GetValueText("type");
	}
}
