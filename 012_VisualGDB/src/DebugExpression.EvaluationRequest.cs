/*
 * Completion event for an asynchronous expression evaluation, nested in DebugExpression. It holds
 * a single DebugExpression and returns that one object both as the evaluated expression and as its
 * result property. This works because DebugExpression implements IDebugExpression2 and
 * IDebugProperty2 alike.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio;
using VisualGDB;

internal partial class DebugExpression : ComHelperBase, IDebugExpression2, IDebugProperty3, IDebugProperty2
{
    class EvaluationRequest : CreateDebugEvent, IDebugExpressionEvaluationCompleteEvent2
    {
        private readonly DebugExpression expression;

        public EvaluationRequest(IDebugProgram2 client, DebugExpression expression) : base(client)
        {
            this.expression = expression;
        }

        public override Type EventInterface
        {
            get { return typeof(IDebugExpressionEvaluationCompleteEvent2); }
        }

        public int GetExpression(out IDebugExpression2 ppExpr)
        {
            ppExpr = expression;
            return VSConstants.S_OK;
        }

        public int GetResult(out IDebugProperty2 ppResult)
        {
            // The result is the expression object itself, read through its property interface.
            ppResult = expression;
            return VSConstants.S_OK;
        }
    }
}
