/*
 * Evaluates expressions, reads and writes target memory, lists registers and assigns values, all
 * for one stack frame of a debug session. The constructor captures the frame's thread ID and
 * level, and every debugger call passes them, so results refer to that frame. Evaluated values are
 * converted to expression values using the type parsed from the enclosing type name. Expression
 * creation first asks the session for an existing expression, then falls back to the debugger or
 * the frame, and may pass the result through the session's natvis processor.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using VisualGDBExpressions;

/// <summary>
/// Implements the interface used to evaluate expressions based on symbol information
/// </summary>
public class GdbExpressionEvaluator : ExpressionEvaluatorBase, IExpressionEvaluator, IExpressionEvaluator2
{
    private DebugSession m_owner;
    /// <summary>
    /// Copied from the frame at construction and only assigned there, so this evaluator stays bound
    /// to that thread and frame level.
    /// </summary>
    private int m_ThreadID;
    private int m_FrameIndex;
    private readonly VisualGDBExtensibility.IStackFrame m_Frame;

    public GdbExpressionEvaluator(DebugSession s, VisualGDBExtensibility.IStackFrame frame)
    {
        m_owner = s;
        m_ThreadID = frame.ThreadID;
        m_FrameIndex = frame.Level;
        m_Frame = frame;
    }

    public ExpressionValue EvaluateExpression(string expression, string enclosingType)
    {
        // A null value means evaluation failed and is passed on to the caller as null.
        var value = m_owner.Debugger.EvaluateExpression(expression, m_ThreadID, m_FrameIndex, true);
        if (value == null)
            return null;
        NoOpHandler.Handle(m_owner.Debugger);
        var moduleInfo = m_owner.m_Locator.Parse(enclosingType, m_owner.Debugger.PrimitiveTypes);
        return ExpressionEvaluator.ParseFromGDBValue(value, moduleInfo, m_owner.Debugger.PrimitiveTypes.Settings);
    }

    public ExpressionValue EvaluateSubExpression(IExpression expression, string subexpression, string enclosingType)
    {
        // Only an ExpressionEvaluator carries the path needed to resolve a subexpression; any
        // other implementation yields null.
        ExpressionEvaluator obj = expression as ExpressionEvaluator;
        if (obj == null)
            return null;
        var path = m_owner.Debugger.GetExpressionValue(obj.m_ExpressionPath, subexpression);
        if (path == null)
            return null;

        var moduleInfo = m_owner.m_Locator.Parse(enclosingType, m_owner.Debugger.PrimitiveTypes);
        return ExpressionEvaluator.ParseFromGDBValue(path, moduleInfo, m_owner.Debugger.PrimitiveTypes.Settings);
    }

    public string ExamineMemoryAsString(ulong address, BasicStringFormat format)
    {
        return m_owner.ExamineMemory(address, format);
    }

    public IExpression CreateExpression(string expression, bool useVirtualQuotes = false)
    {
        // A match from the session wins; otherwise a new variable object is created in this frame.
        var existing = m_owner.CreateExpression(expression);
        if (existing != null)
            return existing;

        DebuggerSession.VariableObject path;
        string error;
        path = m_owner.Debugger.RunCommandWithCode(expression, m_ThreadID, m_FrameIndex, out error, null);
        if (path == null)
            return null;

        IExpression result = new ExpressionEvaluator(this, m_owner, path, false, expression, null);
        // When filters are requested but no natvis processor exists, the unfiltered expression is
        // returned.
        if (useVirtualQuotes)
            result = m_owner.NatvisProcessor?.ApplyExpressionFilters(result, this) ?? result;

        return result;
    }

    public byte[] ReadMemory(ulong address, int length)
    {
        uint error;
        var contents = m_owner.Debugger.ReadTrimmedMemory(address, length, out error);
        // Any nonzero error code discards the data, so callers get null rather than a partial
        // buffer.
        if (error != 0)
            return null;

        return contents;
    }

    public void WriteMemory(ulong address, byte[] buffer)
    {
        m_owner.Debugger.WriteMemory(address, buffer, buffer.Length);
    }

    public string TryResolveTypedef(string typeName)
    {
        return m_owner.Debugger.ResolveTypedef(typeName);
    }

    public ChildrenResult GetChildren(int index)
    {
        var values = m_owner.Debugger.GetRegisterValues(m_ThreadID, m_FrameIndex, index);
        // A null register list yields a default ChildrenResult instead of an exception.
        if (values == null)
            return default(ChildrenResult);

        var stream = MiSession.RegisterLayout.Generic;
        // The ARM register layout is reported as such; every other layout counts as generic.
        if (m_owner.Debugger.ActiveLayout == MiSession.RegisterLayout.Arm)
            stream = MiSession.RegisterLayout.Arm;

        // Each key/value pair of the register values becomes one child entry, in enumeration
        // order.
        return new ChildrenResult(stream, values.Select(x => new ChildrenResult.ChildEntry(x.Key, x.Value)).ToArray());
    }

    public IExpression CreateExpressionWithFallback(string name, int size, String guids, Func<string, string> resolveExpression)
    {
        // This name never reaches the debugger: it reloads the natvis files and returns a node
        // with the count, e.g. "Reloaded 3 .natvis files", or 0 when no processor exists.
        if (name == ".natvisreload")
        {
            int count = m_owner?.NatvisProcessor?.ReloadStaticTypeResolver() ?? 0;
            string s = $"Reloaded {count} .natvis files";

            return new VirtualExpressionNode(name, s, null);
        }

        string errorCached;
        // A failure cached for this name, frame and thread is rethrown at once, so the expression
        // is not evaluated again; a cached null error gets a generic message.
        if (m_owner.Debugger.notifier.TryGet(name, m_FrameIndex, m_ThreadID, out errorCached))
        {
            if (errorCached == null)
                errorCached = $"Evaluation of '{name}' has previously failed";

            throw new Exception (errorCached);
        }

        // Register names get a '$' prefix before lookup, e.g. "r0" becomes "$r0".
        if (m_owner.Debugger.HasRegister(name))
            name = "$" + name;

        IExpression result = m_owner.CreateExpression(name);

        if (result == null)
        {
            string error;
            // When guids is given, the frame also receives the alternate form "name,guids".
            result = m_Frame.CreateExpressionObject(name, guids == null ? null : name + "," + guids, out error) as IExpression;

            if (result == null)
            {
                try
                {
                    // The resolver may map the name to another one; its exceptions are ignored,
                    // and an unchanged or null result is not retried.
                    var resolved = resolveExpression(name);
                    if (resolved != null && resolved != name)
                        result = m_Frame.CreateExpressionObject(resolved, guids == null ? name : name + "," + guids, out error) as IExpression;
                }
                catch { }
            }

            if (result == null)
            {
                // Only nonempty errors are cached, so a failure without a message is evaluated
                // again on the next request.
                if (!string.IsNullOrEmpty(error))
                    m_owner.Debugger.notifier.Store(name, m_Frame.Level, m_ThreadID, error);

                throw new Exception(error ?? "Failed to evaluate expression");
            }
        }

        // Filters apply to results from the session and the frame alike.
        return m_owner.NatvisProcessor?.ApplyExpressionFilters(result, this) ?? result;
    }

    public void AssignValue(string expression, string newValue)
    {
        var context = m_owner?.Debugger;
        if (context == null)
            throw new Exception("GDB Session not created");

        string error;

        DebuggerSession gdb = context;
        // A fresh variable object is created in the bound frame and then assigned; if either step
        // fails, it throws with the debugger's error or a fallback message.
        DebuggerSession.VariableObject path = gdb
            .RunCommandWithCode(expression, m_ThreadID, m_FrameIndex, out error, null);

        if (path == null)
            throw new Exception(error ?? ("Failed to create expression for " + expression));

        if (!gdb.TryAssign(path, newValue, out error))
            throw new Exception(error ?? ("Failed to change value for " + expression));
    }
}
