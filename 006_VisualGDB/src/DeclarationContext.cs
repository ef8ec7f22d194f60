/// <summary>
/// Where a declaration or expression is parsed; decides how operators and "&lt;" are read.
/// </summary>
public enum DeclarationContext
{
    Statement,
    Expression,
    Template,
}
