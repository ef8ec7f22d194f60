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
}
