/*
 * Records where a target statement was found (file path, one-based line, statement name);
 * ZeroBasedLineNumber subtracts one, clamped at zero, and ToStatementReference wraps the entry.
 */
using System;
using System.Linq;

namespace Dravidor.PropertyEngine
{
    public struct TargetBacktraceEntry
    {
        public string RawFilePath;
        public int LineNumber;

        public string StatementName;

        public int ZeroBasedLineNumber { get { return Math.Max(0, LineNumber - 1); } }
        public override string ToString()
        {
            return string.Format("{0}:{1}", RawFilePath, LineNumber);
        }

        public StatementReference2 ToStatementReference()
        {
            return new StatementReference2() { Target = this };
        }
    }

}
