/// <summary>
/// Creates a named container for statements derived from StatementBase.
/// </summary>
public interface StatementFactory<_Statement, _NewStatementArgs> where _Statement : StatementBase
{
	IStatementContainer<_Statement, _NewStatementArgs> CreateStatement(string name);
}
