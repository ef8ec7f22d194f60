/*
 * Strategies for choosing statements for a backtrace context. Each builds statement containers
 * through the factory's CreateStatement and returns what it picks, possibly nothing. Resolve is
 * shared by the line and file selectors. It maps a list of statement names, or no list at all, to
 * one backtrace entry. An entry with a null RawFilePath means nothing was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;

public abstract class StatementSelector
{
    public abstract IEnumerable<_Statement> SelectStatements<_Statement, _NewStatementArgs>(BacktraceContext target, StatementFactory<_Statement, _NewStatementArgs> merge, bool throwOnError) where _Statement : StatementBase;
    protected StatementSelector()
    {
    }

    private TargetBacktraceEntry Resolve(BacktraceContext context, string[] statementNames, bool throwOnError)
    {
        // With no names, only the primary target is used, and only when it is shared.
        if (statementNames == null)
        {
            if (context.PrimaryTarget.IsShared)
                return context.PrimaryTarget.Target;
            if (throwOnError)
                throw new Exception("Multiple targets defined at " + context.PrimaryTarget.Target.StatementName);
            return default(TargetBacktraceEntry);
        }

        TargetBacktraceEntry entry;
        if (context.Backtrace == null)
            entry = default(TargetBacktraceEntry);
        else
            entry = context.Backtrace.FirstOrDefault(e => e.StatementName != null && statementNames.Contains(e.StatementName, StringComparer.InvariantCultureIgnoreCase));

        if (entry.RawFilePath == null && throwOnError)
            throw new Exception(string.Format("{0} does not have '{1}' in the backtrace", context, string.Join("", statementNames)));
        return entry;
    }

    public sealed class BacktraceLineSelector : StatementSelector
    {
        public readonly string[] StatementNames;
        public BacktraceLineSelector(string[] statementNames)
        {
            // The names are required here, so Resolve's primary-target branch never applies to
            // this selector.
            this.StatementNames = statementNames ?? throw new System.ArgumentNullException(nameof(statementNames));
        }

        public override IEnumerable<_Statement> SelectStatements<_Statement, _NewStatementArgs>(BacktraceContext b, StatementFactory<_Statement, _NewStatementArgs> m, bool throwOnError)
        {
            var entry = Resolve(b, StatementNames, throwOnError);
            if (entry.RawFilePath == null)
                return new _Statement[0];
            var bsp = m.CreateStatement(entry.RawFilePath);
            var s = bsp.GetStatement(entry.ZeroBasedLineNumber);
            // A missing statement at the resolved line throws even when throwOnError is false.
            if (s == null)
                throw new MissingStatementException(entry.RawFilePath);
            return new[] { s };
        }
    }

    public sealed class FilePatternSelector : StatementSelector
    {
        public readonly string PathPattern;
        public FilePatternSelector(string pathPattern)
        {
            this.PathPattern = pathPattern;
        }

        public override IEnumerable<_Statement> SelectStatements<_Statement, _NewStatementArgs>(BacktraceContext b, StatementFactory<_Statement, _NewStatementArgs> m, bool throwOnError)
        {
            if (b.Variables == null)
                return new _Statement[0];
            // Brace-delimited variables in the pattern are filled from the context. Without
            // variables nothing is selected.
            var path = StringSubstitution.Substitute(this.PathPattern, StringSubstitution.Braces, b.Variables, null, null);
            try
            {
                // Any failure while loading the file, or a null container, yields an empty result.
                // Only statements whose OriginalBSP is null are kept.
                return m.CreateStatement(path)?.Statements.Where(s => s.OriginalBSP == null) ?? new _Statement[0];
            }
            catch
            {
                return new _Statement[0];
            }
        }
    }

    public sealed class BacktraceFileSelector : StatementSelector
    {
        public readonly string[] StatementNames;
        public BacktraceFileSelector(string[] statementNames)
        {
            // Null names are accepted here, and then Resolve uses the shared primary target's
            // file.
            StatementNames = statementNames;
        }

        public override IEnumerable<_Statement> SelectStatements<_Statement, _NewStatementArgs>(BacktraceContext b, StatementFactory<_Statement, _NewStatementArgs> m, bool throwOnError)
        {
            var entry = Resolve(b, StatementNames, throwOnError);
            if (entry.RawFilePath == null)
                return new _Statement[0];
            return m.CreateStatement(entry.RawFilePath).Statements.Where(s => s.OriginalBSP == null);
        }
    }

    public sealed class NamedBacktraceSelector : StatementSelector
    {
        public readonly string[] StatementNames;
        public NamedBacktraceSelector(string[] statementNames)
        {
            StatementNames = statementNames;
        }

        public override IEnumerable<_Statement> SelectStatements<_Statement, _NewStatementArgs>(BacktraceContext b, StatementFactory<_Statement, _NewStatementArgs> m, bool c)
        {
            var res = new List<_Statement>();
            // Unlike Resolve, this selector gathers one statement from every shared target whose
            // name matches, and silently skips files or lines that yield nothing.
            foreach (var t in b.AllTargets.EnsureNotNull())
            {
                if (!t.IsShared)
                    continue;
                if (t.Target.StatementName == null || !StatementNames.Contains(t.Target.StatementName, System.StringComparer.InvariantCultureIgnoreCase))
                    continue;
                var bsp = m.CreateStatement(t.Target.RawFilePath);
                if (bsp != null)
                {
                    var s = bsp.GetStatement(t.Target.ZeroBasedLineNumber);
                    if (s != null)
                        res.Add(s);
                }
            }
            return res;
        }
    }
}
