/*
 * Declares one method that evaluates a HardwareRegister into an ExpressionValue.
 */
using BSPEngine;
using VisualGDBExpressions;

public interface IExpressionEvaluator3
{
	ExpressionValue Evaluate(HardwareRegister reg);
}
