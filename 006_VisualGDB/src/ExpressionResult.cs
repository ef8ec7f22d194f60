/// <summary>
/// What a session factory opens together with its build cache and target controller, and what a
/// trace is started on. The contracts that hand it around read none of its members.
/// </summary>
public class ExpressionResult
{
}
