/*
 * Whether an expression names data or code, as IExpression.DataOrCode reports.
 */
namespace VisualGDBExpressions
{
	public enum DataOrCode
	{
		Data,
		Code,
	}
}
