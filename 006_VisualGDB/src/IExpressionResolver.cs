/// <summary>
/// Checks whether an expression resolves for an install path, resolves it, and turns an expression
/// into a describable value.
/// </summary>
public interface IExpressionResolver
{
	bool CanResolve(InstallPath path, string expression);
	bool TryResolve(InstallPath path, string expression);
	IDescribable ResolveExpression(string expression);
	IBuildGraphService Resolver { get; }
}
