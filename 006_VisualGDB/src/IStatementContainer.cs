/*
 * Scoped session holding StatementBase-derived statements, read all together or by index, that
 * inserts new ones near an anchor and returns the new index through out.
 */
using System;
using System.Collections.Generic;

public interface IStatementContainer<_Statement, _NewStatementArgs> : IScopedSession, IDisposable where _Statement : StatementBase {
    IEnumerable<_Statement> Statements { get; }
    _Statement GetStatement(int index);
    _Statement InsertStatement(ExecutionMode mode, _Statement anchor, _NewStatementArgs args, out int index);
}
