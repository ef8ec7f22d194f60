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
        // The path is passed through SizeFormatter.z only when Version.e is false.
        if (!this.Version.IsTagged)
        {
            str = SizeFormatter.z(str);
        }
        MiResultParser.MiRecord record = this.ExecuteDoneCommand("-var-evaluate-expression {0}", new object[]
        {
            str
        });
        if (record == null)
        {
            return null;
        }
        return record.Results.e("value");
    }
}
