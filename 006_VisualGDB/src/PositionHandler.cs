using System;
using System.Linq;
using Dravidor.PropertyEngine;

/// <summary>
/// Where a rule set puts a statement it has to create because the target has none yet (the
/// "insert" condition of a statement definition): nowhere, with an error ("insert: error ..."),
/// or next to the statement of the target's backtrace that is one of the anchor statements
/// ("insert: before a|b" and "insert: after a|b").
/// </summary>
abstract class PositionHandler
{
	/// <summary>
	/// Creates the statement described by <paramref name="description"/> for the target of
	/// <paramref name="context"/> and gives its position among its file's statements.
	/// </summary>
	public abstract _Statement a_2<_Statement, _NewStatementArgs>(StatementFactory<_Statement, _NewStatementArgs> factory, IPackageResolver resolver, BacktraceContext context, _NewStatementArgs description, out int index) where _Statement : StatementBase;

	/// <summary>Creates nothing: the rule set cannot make new statements, and says why.</summary>
	public class RequirePositionHandler : PositionHandler
	{
		public readonly string Message;

		public RequirePositionHandler(string message)
		{
			Message = message;
		}

		public override _Statement a_2<_Statement, _NewStatementArgs>(StatementFactory<_Statement, _NewStatementArgs> factory, IPackageResolver resolver, BacktraceContext context, _NewStatementArgs description, out int index)
		{
			throw new Exception(Message);
		}
	}

	/// <summary>
	/// Inserts the statement at the first statement of the target's backtrace (innermost first)
	/// whose name is one of the anchors, in the way Mode gives (Sequential for "before",
	/// Parallel for "after"). A file that belongs to a read-only package is not edited.
	/// </summary>
	public class AnchorBasedHandler : PositionHandler
	{
		public readonly string[] Anchors;
		public readonly ExecutionMode Mode;

		public AnchorBasedHandler(string[] anchors, ExecutionMode mode)
		{
			Anchors = anchors ?? new string[0];
			Mode = mode;
		}

		public override _Statement a_2<_Statement, _NewStatementArgs>(StatementFactory<_Statement, _NewStatementArgs> factory, IPackageResolver resolver, BacktraceContext context, _NewStatementArgs description, out int index)
		{
			TargetBacktraceEntry entry = (context.Backtrace ?? new TargetBacktraceEntry[0])
				.FirstOrDefault(e => e.StatementName != null && Anchors.Contains(e.StatementName, StringComparer.InvariantCultureIgnoreCase));
			if (entry.RawFilePath == null)
				throw new Exception(string.Format("{0} has none of '{1}' in its backtrace", context, string.Join("|", Anchors)));

			resolver?.ResolvePackage(entry.RawFilePath).ThrowIfNonEditable("Cannot add a statement to " + entry.RawFilePath);

			IStatementContainer<_Statement, _NewStatementArgs> file = factory.CreateStatement(entry.RawFilePath) ?? throw new Exception("Cannot edit " + entry.RawFilePath);
			_Statement anchor = file.GetStatement(entry.ZeroBasedLineNumber);
			if (anchor == null)
				throw new Exception("No statement at " + entry + " to insert next to");
			return file.InsertStatement(Mode, anchor, description, out index);
		}
	}
}
