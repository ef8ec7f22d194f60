using System;
using System.IO;
using System.Linq;
using VisualGDBExpressions;
using VisualGDBExtensibility;

/// <summary>
/// One frame of a thread's stack as gdb listed it.
/// </summary>
internal class GdbStackFrame : IStackFrame
{
    static readonly DebugLanguageInfo CppLanguage = new DebugLanguageInfo { Name = "C++", GUID = new Guid("3A12D0B7-C26C-11D0-B442-00A0244A1DD2") };

    readonly DebugSession session;
    readonly int threadId;
    readonly MiSession.StackFrame2 frame;

    public GdbStackFrame(DebugSession session, int threadId, MiSession.StackFrame2 frame)
    {
        this.session = session;
        this.threadId = threadId;
        this.frame = frame;
    }

    public ulong Address
    {
        get { return frame.Address; }
    }

    public string FunctionName
    {
        get { return frame.Function; }
    }

    /// <summary>
    /// The module gdb found the frame's code in; else the file name of the library it named.
    /// </summary>
    public string ModuleName
    {
        get { return frame.Symbol?.Name ?? (frame.FromLibrary == null ? null : Path.GetFileName(frame.FromLibrary)); }
    }

    public int Level
    {
        get { return frame.Level; }
    }

    /// <summary>
    /// gdb shows frames with no code of their own (e.g. "&lt;signal handler called&gt;") with the
    /// function name in angle brackets.
    /// </summary>
    public bool IsPseudoFrame
    {
        get { return frame.Function != null && frame.Function.StartsWith("<") && frame.Function.EndsWith(">"); }
    }

    public RawSourceLocation FileAndLine
    {
        get { return frame.FullName == null ? default(RawSourceLocation) : new RawSourceLocation(new RawSourceFilePath(frame.FullName), frame.Line); }
    }

    public IDebugModule OptionalModule
    {
        get { return frame.Symbol == null || session.Debugger == null ? null : new GdbSessionAdapter.DebugModule(session.Debugger, frame.Symbol); }
    }

    /// <summary>
    /// gdb debugs native code, so its frames are C++ frames.
    /// </summary>
    public DebugLanguageInfo GetLanguageNameAndGUID()
    {
        return CppLanguage;
    }

    public int ThreadID
    {
        get { return threadId; }
    }

    public IExpression[] GetLocals()
    {
        var locals = session.Debugger?.ListLocals(threadId, frame.Level);
        if (locals == null)
            return null;
        var evaluator = new GdbExpressionEvaluator(session, this);
        return locals.Select(v => evaluator.CreateExpression(v.Expression)).Where(e => e != null).ToArray();
    }

    /// <summary>
    /// "name = value" pairs, or only the names or only the values, separated by commas; empty when
    /// neither is asked for or gdb listed no arguments.
    /// </summary>
    public string BuildArgumentsHint(bool includeNames, bool includeValues)
    {
        if (frame.Arguments == null || (!includeNames && !includeValues))
            return "";
        return string.Join(", ", frame.Arguments.Select(a => includeNames && includeValues ? a.Name + " = " + a.Value : includeNames ? a.Name : a.Value));
    }

    public object CreateExpressionObject(string expression, string expressionID, out string error)
    {
        var result = new GdbExpressionEvaluator(session, this).CreateExpression(expression);
        error = result == null ? "Cannot evaluate " + expression : null;
        return result;
    }
}
