using System;
using MeldeTia.Tools;

public partial class DebuggerSession : GdbSessionBase
{
    /// <summary>
    /// Builds "&lt;parent expression&gt;.&lt;member&gt;" and asks the debugger to evaluate it;
    /// returns null when no done record comes back.
    /// </summary>
    public string GetExpressionValue(VariableObject variable, string text)
    {
        string str = variable.Expression + "." + text;
        // The path is has its quotes escaped only when Version.IsTagged is false.
        if (!this.Version.IsTagged)
        {
            str = str.Replace("\"", "\\\"");
        }
        MiResultParser.MiRecord record = this.ExecuteDoneCommand("-var-evaluate-expression {0}", new object[]
        {
            str
        });
        if (record == null)
        {
            return null;
        }
        return record.Results.GetValueText("value");
    }

    /// <summary>
    /// Gives the variable object a new value; on failure returns false with the debugger's
    /// message in error (null when it gave none).
    /// </summary>
    public bool TryAssign(VariableObject variable, string value, out string error)
    {
        string text = value;
        if (!this.Version.IsTagged)
        {
            text = text.Replace("\"", "\\\"");
        }
        if (this.ExecuteDoneCommandWithError("-var-assign {0} \"{1}\"", out error, new object[] { variable.Expression, text }) != null)
        {
            return true;
        }
        if (error == "")
        {
            error = null;
        }
        return false;
    }
}
